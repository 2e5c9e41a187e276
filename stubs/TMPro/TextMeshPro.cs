// Stand-in for TextMeshPro (Unity package com.unity.textmeshpro): text components that hold their text and colour.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = string.Empty;
        public Color color { get; set; } = Color.white;
    }

    /// <summary>Text in the world.</summary>
    public class TextMeshPro : TMP_Text { }

    /// <summary>Text on a canvas.</summary>
    public class TextMeshProUGUI : TMP_Text { }
}
