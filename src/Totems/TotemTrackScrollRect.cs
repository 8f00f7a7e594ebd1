/*
 * Scroll view that ignores scroll-wheel input and keeps the other ScrollRect behaviour.
 */
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RiskOfInvincible.Totems;

public sealed class TotemTrackScrollRect : ScrollRect
{
    public override void OnScroll(PointerEventData eventData)
    {
    }
}
