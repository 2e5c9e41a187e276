using System.Collections.Generic;
using System.Linq;
using Ricimi;
using StandIn;
using TelreNix.Platform;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Player.WiseFelineScene;

namespace Player
{
    /// <summary>The app's scenes (area D): Boot holds the object tagged "SceneManager" (Co_SceneManager), which loads
    /// Share; Share holds what every screen shares (popups, the generation overlay, saved data, sounds, the event
    /// system); VTuberHome holds the home screen's panels (and the point shop).</summary>
    internal static class AppScenes
    {
        internal static void BuildBoot()
        {
            new GameObject("SceneManager") { tag = "SceneManager" }.AddComponent<Co_SceneManager>();
        }

        internal static void BuildShare()
        {
            new GameObject("AudioListener").AddComponent<AudioListener>();
            new GameObject("EventSystem").AddComponent<EventSystem>();
            new GameObject("UserData").AddComponent<SHA_UserData>();
            var sound = new GameObject("Sound").AddComponent<Co_Sound>();
            Set(sound, "seSource", sound.gameObject.AddComponent<AudioSource>());
            Set(sound, "seClips", System.Enum.GetValues(typeof(Co_Sound.SoundName)).Cast<Co_Sound.SoundName>()
                .ToDictionary(name => name, name => AudioClip.Create(name.ToString(), 4410, 1, 44100, false)));

            var canvas = Canvas("ShareCanvas");
            var presenter = UI("ModularPopupPresenter", canvas.transform).AddComponent<Co_ModularPopupPresenter>();
            Set(presenter, "targetCanvas", canvas);
            Set(presenter, "popupPrefab", PopupPrefab(presenter.transform));
            Panel<Co_GenerationOverlay>("GenerationOverlay", canvas.transform, "overlayGroup");
        }

        internal static void BuildHome()
        {
            MainCamera().gameObject.AddComponent<AudioListener>();
            var canvas = Canvas("HomeCanvas").transform;
            var options = Panel<RM_HomeOptionsPanel>("OptionsPanel", canvas);
            var optionsRoot = options.transform.Find("root");
            Set(options, "resolutionButtons", RM_DisplaySettings.Presets.Select((p, i) => Button("resolution" + i, optionsRoot)).ToArray());
            Set(options, "resolutionButtonLabels", options.transform.GetComponentsInChildren<Button>(true)
                .Where(b => b.name.StartsWith("resolution")).Select((b, i) => Text("Label", b.transform, RM_DisplaySettings.Presets[i].Label)).ToArray());
            var confirmation = optionsRoot.Find("displayConfirmationRoot");
            foreach (var name in new[] { "displayConfirmationMessageText", "displayConfirmButton", "displayCancelButton" })
                optionsRoot.Find(name).SetParent(confirmation, false);
            foreach (var name in new[] { "chromaKeyGuidePanel", "noticesPanel" }) Object.Destroy(optionsRoot.Find(name).gameObject);
            Set(options, "chromaKeyGuidePanel", Panel<RM_ObsChromaKeyGuidePanel>("ChromaKeyGuidePanel", canvas));
            Set(options, "noticesPanel", Panel<RM_ThirdPartyNoticesPanel>("ThirdPartyNoticesPanel", canvas));
            Title(optionsRoot, "オプション");

            var language = Panel<RM_LanguagePanel>("LanguagePanel", canvas);
            var languageRoot = language.transform.Find("root");
            var languageButtons = RM_Locale.Selectable.Select(l => Button(l.ToString(), languageRoot)).ToArray();
            Set(language, "languageButtons", languageButtons);
            Set(language, "languageButtonLabels", languageButtons.Select(b => Text("Label", b.transform, string.Empty)).ToArray());
            Title(languageRoot, "言語");

            Title(Panel<RM_HomeNoticePanel>("NoticePanel", canvas).transform.Find("root"), "お知らせ");
            Panel<RM_AituberModalWindow>("ModalWindow", canvas);
            Panel<RM_SteamShopController>("ShopPanel", canvas);
            Panel<RM_LegalConsentGate>("LegalConsentGate", canvas).transform.Find("root").gameObject.SetActive(true);
        }

        /// <summary>A panel as the scene holds it: the component on an object that stays active, its serialized links
        /// made by the scene helper, all of them under the panel's `root` (closed at first) or other root link; a
        /// "...Label" text sits on its button, and each button shows its Image and plays the button sounds.</summary>
        private static T Panel<T>(string name, Transform parent, string rootField = "root") where T : Component
        {
            var panel = Scenes.AddWithLinks<T>(UI(name, parent));
            var root = panel.transform.Find(rootField);
            var links = panel.transform.Cast<Transform>().Where(t => t != root).ToList();
            foreach (var link in links) link.SetParent(links.FirstOrDefault(b => b.name + "Label" == link.name) ?? root, false);
            foreach (var button in panel.GetComponentsInChildren<Button>(true)) Dress(button);
            root.gameObject.SetActive(rootField != "root");
            return panel;
        }

        private static GameObject UI(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        private static Canvas Canvas(string name)
        {
            var canvas = new GameObject(name, typeof(RectTransform)).AddComponent<Canvas>();
            canvas.gameObject.AddComponent<CanvasScaler>();
            canvas.gameObject.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        private static Button Button(string name, Transform parent) => Dress(UI(name, parent).AddComponent<Button>());

        private static Button Dress(Button button)
        {
            button.targetGraphic = button.GetComponent<Image>() ?? button.gameObject.AddComponent<Image>();
            if (button.GetComponent<ButtonSE>() == null) button.gameObject.AddComponent<ButtonSE>();
            return button;
        }

        private static TextMeshProUGUI Text(string name, Transform parent, string text)
        {
            var label = UI(name, parent).AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        /// <summary>A heading the scene holds in Japanese, translated by RM_LocalizedText.</summary>
        private static void Title(Transform parent, string ja)
        {
            var title = Text("Title", parent, ja);
            title.transform.SetAsFirstSibling();
            Set(title.gameObject.AddComponent<RM_LocalizedText>(), "sourceJa", ja);
        }

        /// <summary>The Ricimi modular popup prefab (kept inactive): title, subtitle, message, caption, an image and a
        /// button group whose buttons the presenter labels, clones and wires.</summary>
        private static GameObject PopupPrefab(Transform parent)
        {
            var prefab = UI("ModularPopup", parent);
            prefab.SetActive(false);
            prefab.AddComponent<Image>();
            prefab.AddComponent<VerticalLayoutGroup>();
            prefab.AddComponent<LayoutElement>();
            var popup = prefab.AddComponent<ModularPopup>();
            popup.Title = Text("Title", prefab.transform, string.Empty);
            popup.Subtitle = Text("Subtitle", prefab.transform, string.Empty);
            popup.Message = Text("Message", prefab.transform, string.Empty);
            popup.Caption = Text("Caption", prefab.transform, string.Empty);
            popup.Image = UI("Image", prefab.transform).AddComponent<Image>();
            popup.ButtonGroup = UI("ButtonGroup", prefab.transform);
            popup.ButtonGroup.AddComponent<HorizontalLayoutGroup>();
            popup.Buttons = new List<Button>();
            for (var i = 0; i < 2; i++)
            {
                var button = Button("Button" + i, popup.ButtonGroup.transform);
                button.gameObject.AddComponent<LayoutElement>();
                Text("Label", button.transform, string.Empty);
                popup.Buttons.Add(button);
            }
            return prefab;
        }
    }
}
