/*
 * Forwards diagnostic messages and capture events to sinks that other code may assign. While a
 * sink is null its call does nothing, so callers need no null checks.
 */
using System;
using UnityEngine;

namespace RiskOfInvincible.Core;

public static class CoreDiagnostics
{
    public static Action<string> RecordSink { get; set; }
    public static void Record(string message) => RecordSink?.Invoke(message);

    public static Action<MonoBehaviour, float> CaptureChargeSink { get; set; }
    public static Action<GameObject> CaptureHeldSink { get; set; }

    public static void CaptureCharge(MonoBehaviour owner, float charge) =>
        CaptureChargeSink?.Invoke(owner, charge);

    public static void CaptureHeld(GameObject owner) => CaptureHeldSink?.Invoke(owner);
}
