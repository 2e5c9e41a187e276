// Stand-in for TextMeshPro (Unity package com.unity.textmeshpro): text components that hold their text and the settings
// the code gives them (font, size, style, wrapping, auto-size, margins); font assets with their face metrics.
using System;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, MidlineLeft = 4097, MidlineRight = 4100, CaplineLeft = 8193,
    }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool richText { get; set; } = true;
        public float lineSpacing { get; set; }

        /// <summary>The colour's alpha.</summary>
        public float alpha
        {
            get => color.a;
            set => color = new Color(color.r, color.g, color.b, value);
        }

        /// <summary>Left, top, right, bottom.</summary>
        public Vector4 margin { get; set; }

        /// <summary>The older name of wrapping on or off.</summary>
        public bool enableWordWrapping
        {
            get => textWrappingMode != TextWrappingModes.NoWrap;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        /// <summary>The width the text would take on one line (see GetPreferredValues).</summary>
        public float preferredWidth => GetPreferredValues(text, 0f, 0f).x;

        /// <summary>Lays the text out at once: nothing is drawn.</summary>
        public void ForceMeshUpdate() { }

        /// <summary>The size the text would take, estimated with each character a font size wide and each line 1.2
        /// font sizes high, wrapped at the width when it is positive.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float widest = 0f;
            var lines = 0;
            foreach (var line in (text ?? string.Empty).Split('\n'))
            {
                var lineWidth = line.Length * fontSize;
                // Lines wrap at the width even with NoWrap and mid-word, and margins and auto-size
                // are ignored, unlike TextMeshPro's layout.
                widest = Mathf.Max(widest, width > 0f ? Mathf.Min(lineWidth, width) : lineWidth);
                lines += width > 0f && lineWidth > width ? Mathf.CeilToInt(lineWidth / width) : 1;
            }
            return new Vector2(widest, lines * fontSize * 1.2f);
        }
    }

    /// <summary>Text in the world.</summary>
    public class TextMeshPro : TMP_Text { }

    /// <summary>Text on a canvas.</summary>
    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>A font for TextMeshPro, with its face metrics (as its asset serializes them).</summary>
    public class TMP_FontAsset : ScriptableObject
    {
        [SerializeField] private FaceInfo m_FaceInfo;

        public FaceInfo faceInfo => m_FaceInfo;
        /// <summary>
        /// Every asset gets its own blank material here, not a font atlas material.
        /// </summary>
        public Material material { get; } = new Material();
    }

    public class TMP_Settings : ScriptableObject
    {
        /// <summary>The font of the project's TMP Settings asset: none ships in Resources.</summary>
        public static TMP_FontAsset defaultFontAsset => null;
    }
}

namespace UnityEngine.TextCore
{
    /// <summary>A font face's metrics: the size it was sampled at, its scale and line height.</summary>
    [Serializable]
    public struct FaceInfo
    {
        [SerializeField] private float m_PointSize;
        [SerializeField] private float m_Scale;
        [SerializeField] private float m_LineHeight;

        public float pointSize => m_PointSize;
        public float scale => m_Scale;
        public float lineHeight => m_LineHeight;
    }
}
