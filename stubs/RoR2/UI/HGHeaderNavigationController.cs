// Stand-in for the game's header tab navigation (not the game's code): choosing a header activates its root and hides the others.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace RoR2.UI
{
    public class HGHeaderNavigationController : MonoBehaviour
    {
        [Serializable]
        public struct Header
        {
            public MPButton headerButton;
            public string headerName;
            public TextMeshProUGUI tmpHeaderText;
            public GameObject headerRoot;
            public bool AreConsolePlatformsSupported;
            public bool isPrimaryPlayerOnly;
        }

        public List<Header> headers = new();
        public int currentHeaderIndex;
        public GameObject headerHighlightObject;
        public Color selectedTextColor = Color.white;
        public Color unselectedTextColor = new(0.5f, 0.5f, 0.5f, 1f);

        void Start() => RebuildHeaders();

        public void ChooseHeader(string headerName)
        {
            int index = headers.FindIndex(h => h.headerName == headerName);
            if (index < 0) return;
            currentHeaderIndex = index;
            RebuildHeaders();
        }

        public void ChooseHeaderByButton(MPButton mpButton)
        {
            int index = headers.FindIndex(h => h.headerButton == mpButton);
            if (index < 0) return;
            currentHeaderIndex = index;
            RebuildHeaders();
        }

        public void ChooseFirstHeader()
        {
            currentHeaderIndex = 0;
            RebuildHeaders();
        }

        // The chosen header's root is shown and its caption lit; every other root is hidden.
        public void RebuildHeaders()
        {
            for (int i = 0; i < headers.Count; i++)
            {
                var header = headers[i];
                bool selected = i == currentHeaderIndex;
                if (header.headerRoot) header.headerRoot.SetActive(selected);
                if (header.tmpHeaderText) header.tmpHeaderText.color = selected ? selectedTextColor : unselectedTextColor;
                if (selected && header.headerButton && headerHighlightObject)
                {
                    headerHighlightObject.SetActive(true);
                    headerHighlightObject.transform.SetParent(header.headerButton.transform, false);
                }
            }
        }
    }
}
