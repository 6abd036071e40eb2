// Stand-in for Unity's UI (UnityEngine.UI) and TextMeshPro (TMPro): just the members the launcher calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UI
{
    public class Button : Component
    {
        public bool interactable = true;
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public class ButtonClickedEvent
        {
            readonly List<Action> listeners = new List<Action>();

            public void AddListener(Action call) => listeners.Add(call);

            public void Invoke() => Array.ForEach(listeners.ToArray(), call => call());
        }
    }

    public class Slider : Component
    {
        public float value;
    }
}

namespace TMPro
{
    public class TMP_Text : Component
    {
        public string text;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_Dropdown : Component
    {
        /// <summary>
        /// Setting this runs no onValueChanged listeners, unlike TMP_Dropdown, whose value setter
        /// calls them.
        /// </summary>
        public int value;
    }
}
