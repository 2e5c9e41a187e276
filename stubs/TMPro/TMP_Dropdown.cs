// Stand-in for TextMeshPro's dropdown and its default controls (Unity package com.unity.textmeshpro): the dropdown
// holds its options and value, shows the chosen option's text on its caption and fires onValueChanged when the value
// changes (the console's `type <dropdown> <option text or index>` chooses one). The option list is never opened.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData(string text) => this.text = text;

            public string text { get; set; }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int> { }

        private int valueField;

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public TMP_Text captionText { get; set; }
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        /// <summary>The chosen option (kept within the options); setting a new one fires onValueChanged.</summary>
        public int value
        {
            get => valueField;
            set
            {
                if (!SetValue(value)) return;
                onValueChanged.Invoke(valueField);
            }
        }

        public void SetValueWithoutNotify(int input) => SetValue(input);

        private bool SetValue(int input)
        {
            input = Mathf.Clamp(input, 0, Mathf.Max(0, options.Count - 1));
            if (input == valueField) return false;
            valueField = input;
            RefreshShownValue();
            return true;
        }

        public void ClearOptions()
        {
            options.Clear();
            valueField = 0;
            RefreshShownValue();
        }

        public void AddOptions(List<OptionData> added)
        {
            options.AddRange(added);
            RefreshShownValue();
        }

        public void AddOptions(List<string> added) => AddOptions(added.ConvertAll(text => new OptionData(text)));

        /// <summary>Writes the chosen option's text on the caption.</summary>
        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = valueField < options.Count ? options[valueField].text : string.Empty;
        }

        /// <summary>Closes the option list: it is never open here.</summary>
        public void Hide() { }
    }

    public static class TMP_DefaultControls
    {
        /// <summary>The sprites the default controls are drawn with.</summary>
        public struct Resources
        {
            public Sprite standard;
            public Sprite background;
            public Sprite inputField;
            public Sprite knob;
            public Sprite checkmark;
            public Sprite dropdown;
            public Sprite mask;
        }

        /// <summary>A dropdown as the editor's menu makes it: a "Dropdown" with its caption "Label" and its "Arrow".</summary>
        public static GameObject CreateDropdown(Resources resources)
        {
            var root = new GameObject("Dropdown", typeof(RectTransform), typeof(Image), typeof(TMP_Dropdown));
            ((RectTransform)root.transform).sizeDelta = new Vector2(160f, 30f);
            var label = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            label.transform.SetParent(root.transform, false);
            new GameObject("Arrow", typeof(RectTransform), typeof(Image)).transform.SetParent(root.transform, false);
            var dropdown = root.GetComponent<TMP_Dropdown>();
            dropdown.targetGraphic = root.GetComponent<Image>();
            dropdown.captionText = label.GetComponent<TextMeshProUGUI>();
            dropdown.AddOptions(new List<string> { "Option A", "Option B", "Option C" });
            return root;
        }
    }
}
