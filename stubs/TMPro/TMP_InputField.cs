// Stand-in for TextMeshPro's input field and its TMP_InputValidator (Unity package com.unity.textmeshpro): it holds its
// text (cut to the character limit) and fires onValueChanged when the text changes, by code as by the console's `type`,
// which then fires onEndEdit. A pointer press (or Select) focuses it, with the caret after the text, and fires
// onSelect; DeactivateInputField ends the editing with onEndEdit. The caret and selection are string positions.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, IPointerDownHandler
    {
        public enum CharacterValidation { None = 0, Integer = 1, Decimal = 2, Alphanumeric = 3, Name = 4, EmailAddress = 5, CustomValidator = 6 }

        public enum ContentType { Standard = 0, DecimalNumber = 3 }

        public enum LineType { SingleLine = 0, MultiLineNewline = 2 }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }

        [Serializable]
        public class SelectionEvent : UnityEvent<string> { }

        private string textValue = string.Empty;
        private int anchor;
        private int focus;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public OnValidateInput onValidateInput { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public bool onFocusSelectAll { get; set; } = true;
        public bool resetOnDeActivation { get; set; } = true;
        public bool richText { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public RectTransform textViewport { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public TMP_InputValidator inputValidator { get; set; }
        public int characterLimit { get; set; }
        public bool readOnly { get; set; }
        public bool multiLine { get; set; }
        public bool isFocused { get; private set; }

        public string text
        {
            get => textValue;
            set
            {
                if (SetText(value)) onValueChanged.Invoke(textValue);
            }
        }

        /// <summary>Sets the text (cut to the limit) without firing onValueChanged.</summary>
        public void SetTextWithoutNotify(string input) => SetText(input);

        private bool SetText(string value)
        {
            value ??= string.Empty;
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == textValue) return false;
            textValue = value;
            anchor = Math.Min(anchor, value.Length);
            focus = Math.Min(focus, value.Length);
            return true;
        }

        /// <summary>Where the selection starts (the caret when nothing is selected).</summary>
        public int selectionStringAnchorPosition
        {
            get => anchor;
            set => anchor = Math.Clamp(value, 0, textValue.Length);
        }

        /// <summary>Where the selection ends.</summary>
        public int selectionStringFocusPosition
        {
            get => focus;
            set => focus = Math.Clamp(value, 0, textValue.Length);
        }

        /// <summary>The caret: setting it clears the selection.</summary>
        public int stringPosition
        {
            get => focus;
            set => selectionStringAnchorPosition = selectionStringFocusPosition = value;
        }

        /// <summary>
        /// Focus comes at once here, while TextMeshPro takes it on the next update, so isFocused is
        /// already true after this call.
        /// </summary>
        public void ActivateInputField()
        {
            if (IsInteractable() && isActiveAndEnabled) isFocused = true;
        }

        /// <summary>Ends editing: a focused field loses the focus and fires onEndEdit.</summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(textValue);
        }

        /// <summary>Selected (by Select or a pointer press): it takes the focus and fires onSelect.</summary>
        public override void OnSelect(BaseEventData eventData)
        {
            ActivateInputField();
            if (isFocused) onSelect.Invoke(textValue);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            Select();
            if (isFocused) stringPosition = textValue.Length;
        }
    }

    /// <summary>A field's own character check (CustomValidator): it puts the character into the text itself.</summary>
    public abstract class TMP_InputValidator : ScriptableObject
    {
        public abstract char Validate(ref string text, ref int pos, char ch);
    }
}
