// Stand-in for Ricimi's modular popup (Ricimi UI asset packs): a popup prefab's parts (title, texts, image, buttons)
// that the presenter fills in; Open shows it, Close takes it away. Gradient is the packs' two-colour tint of a graphic.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ricimi
{
    public class ModularPopup : MonoBehaviour
    {
        public TextMeshProUGUI Title;
        public TextMeshProUGUI Subtitle;
        public TextMeshProUGUI Message;
        public TextMeshProUGUI Caption;
        public Image Image;
        public GameObject ButtonGroup;
        public List<Button> Buttons = new List<Button>();

        /// <summary>The colour of the backdrop behind the open popup.</summary>
        public Color backgroundColor = new Color(0f, 0f, 0f, 0.5f);

        public void Open() => gameObject.SetActive(true);

        /// <summary>Closes the popup: its object is destroyed at the end of the frame.</summary>
        public void Close() => Destroy(gameObject);
    }

    public class Gradient : MonoBehaviour
    {
        public Color Color1 = Color.white;
        public Color Color2 = Color.white;
    }
}
