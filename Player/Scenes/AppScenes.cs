/*
 * Builds the app's scene object trees in code, one builder per scene, giving each component the
 * children, fields and links it expects. Panels are made through Panel<T>, which lets the scene
 * helper create a component's linked children and then files them under the panel's root or their
 * button. Home wires the home controller to those panels and its buttons to its methods. Buttons
 * pass through Dress so each gets an Image target and a ButtonSE, and texts holding Japanese
 * source strings get RM_LocalizedText.
 */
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
    /// <summary>The app's scenes: Boot holds the object tagged "SceneManager" (Co_SceneManager), which loads
    /// Share; Share holds what every screen shares (popups, the generation overlay, saved data, sounds, the event
    /// system); VTuberHome holds the home screen and its panels (and the point shop).</summary>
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
            // One placeholder clip per Co_Sound.SoundName value: 4410 samples, mono, at 44100 Hz,
            // so each lasts 0.1 s, and none is streamed.
            Set(sound, "seClips", System.Enum.GetValues(typeof(Co_Sound.SoundName)).Cast<Co_Sound.SoundName>()
                .ToDictionary(name => name, name => AudioClip.Create(name.ToString(), 4410, 1, 44100, false)));

            // The popup presenter and the generation overlay share this canvas, which is also the
            // presenter's target.
            var canvas = Canvas("ShareCanvas");
            var presenter = UI("ModularPopupPresenter", canvas.transform).AddComponent<Co_ModularPopupPresenter>();
            Set(presenter, "targetCanvas", canvas);
            Set(presenter, "popupPrefab", PopupPrefab(presenter.transform));
            // Passing "overlayGroup" as the root field makes Panel leave that root active, unlike
            // panels rooted at "root".
            Panel<Co_GenerationOverlay>("GenerationOverlay", canvas.transform, "overlayGroup");
        }

        internal static void BuildHome()
        {
            MainCamera().gameObject.AddComponent<AudioListener>();
            var canvas = Canvas("HomeCanvas").transform;
            var options = Panel<RM_HomeOptionsPanel>("OptionsPanel", canvas);
            var optionsRoot = options.transform.Find("root");
            // One button per display preset, in preset order, named resolution0, resolution1 and
            // so on.
            Set(options, "resolutionButtons", RM_DisplaySettings.Presets.Select((p, i) => Button("resolution" + i, optionsRoot)).ToArray());
            // The i-th button whose name starts with "resolution" gets a label with the i-th
            // preset's text, so labels line up only while no other button under the panel uses
            // that prefix.
            Set(options, "resolutionButtonLabels", options.transform.GetComponentsInChildren<Button>(true)
                .Where(b => b.name.StartsWith("resolution")).Select((b, i) => Text("Label", b.transform, RM_DisplaySettings.Presets[i].Label)).ToArray());
            var confirmation = optionsRoot.Find("displayConfirmationRoot");
            // The confirmation message and its two buttons are moved into displayConfirmationRoot
            // so that root holds them together.
            foreach (var name in new[] { "displayConfirmationMessageText", "displayConfirmButton", "displayCancelButton" })
                optionsRoot.Find(name).SetParent(confirmation, false);
            // The placeholder children under root are destroyed and the fields pointed at full
            // panels on the canvas instead.
            foreach (var name in new[] { "chromaKeyGuidePanel", "noticesPanel" }) Object.Destroy(optionsRoot.Find(name).gameObject);
            Set(options, "chromaKeyGuidePanel", Panel<RM_ObsChromaKeyGuidePanel>("ChromaKeyGuidePanel", canvas));
            Set(options, "noticesPanel", Panel<RM_ThirdPartyNoticesPanel>("ThirdPartyNoticesPanel", canvas));
            Title(optionsRoot, "オプション");

            var language = Panel<RM_LanguagePanel>("LanguagePanel", canvas);
            var languageRoot = language.transform.Find("root");
            // One button per selectable locale, named by the locale value; their labels start
            // empty.
            var languageButtons = RM_Locale.Selectable.Select(l => Button(l.ToString(), languageRoot)).ToArray();
            Set(language, "languageButtons", languageButtons);
            Set(language, "languageButtonLabels", languageButtons.Select(b => Text("Label", b.transform, string.Empty)).ToArray());
            Title(languageRoot, "言語");

            var notice = Panel<RM_HomeNoticePanel>("NoticePanel", canvas);
            Title(notice.transform.Find("root"), "お知らせ");
            var modal = Panel<RM_AituberModalWindow>("ModalWindow", canvas);
            var shop = Panel<RM_SteamShopController>("ShopPanel", canvas);
            // The consent gate's root is switched back on right after Panel closed it, so this
            // panel alone starts open.
            Panel<RM_LegalConsentGate>("LegalConsentGate", canvas).transform.Find("root").gameObject.SetActive(true);
            // Argument order must match the field order in Home: modal, shop, options, notice,
            // language.
            Home(canvas, modal, shop, options, notice, language);
        }

        /// <summary>The home screen (RM_VtuberHomeController) beneath the panels: its two mode cards (a background
        /// holding the button and its label), the point balance, the account, options, notices (with the unread badge),
        /// language, contact and shop buttons and the status line; its panel links are the panels above, and the
        /// scene wires each button to the controller's public method.</summary>
        private static void Home(Transform canvas, params Component[] panels)
        {
            // Moved to first sibling so the home screen draws beneath every panel that follows it
            // on the canvas.
            var home = Scenes.AddWithLinks<RM_VtuberHomeController>(UI("VtuberHome", canvas));
            home.transform.SetAsFirstSibling();
            var fields = new[] { "modalWindow", "shopController", "optionsPanel", "noticePanel", "languagePanel" };
            // Pairs by index: fields[i] is linked to panels[i].
            for (var i = 0; i < fields.Length; i++) Link(home, fields[i], panels[i]);
            // Each pair moves a child into its parent: labels into their buttons, the two mode
            // buttons into their card backgrounds and the badge onto the notice button.
            foreach (var (child, parent) in new[] { ("modelSetupButtonLabel", "modelSetupButton"), ("streamingButtonLabel", "streamingButton"),
                ("accountButtonLabel", "accountButton"), ("modelSetupButton", "modelSetupCardBackground"),
                ("streamingButton", "streamingCardBackground"), ("noticeBadge", "noticeButton") })
                home.transform.Find(child).SetParent(home.transform.Find(parent), false);
            Localized("Title", home.transform.Find("modelSetupCardBackground"), "モデル生成/設定").transform.SetAsFirstSibling();
            Localized("Title", home.transform.Find("streamingCardBackground"), "配信").transform.SetAsFirstSibling();
            Button("shopButton", home.transform);
            // One font asset, named as the scene's font, is given to every TMP text under home,
            // including inactive ones.
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = "irohamaru-Medium SDF";
            foreach (var text in home.GetComponentsInChildren<TMP_Text>(true)) text.font = font;
            // ToDictionary throws on a repeated name, so button names under home must be unique,
            // and every name in the table below must exist.
            var buttons = home.GetComponentsInChildren<Button>(true).ToDictionary(b => b.name);
            foreach (var (name, call, label) in new (string, UnityEngine.Events.UnityAction, string)[]
            {
                ("modelSetupButton", home.ShowModelSetupEntryWindow, null), ("streamingButton", home.ShowStreamingCharactersWindow, null),
                ("accountButton", home.ToggleAccountSignIn, null), ("optionsButton", home.ShowOptionsPanel, "オプション"),
                ("noticeButton", home.ShowNoticePanel, "お知らせ"), ("languageButton", home.OpenLanguagePanel, "言語"),
                ("contactButton", home.OpenContactForm, "お問い合わせ"), ("shopButton", home.OpenShop, "ポイントの購入"),
            })
            {
                Dress(buttons[name]);
                buttons[name].onClick.AddListener(call);
                // Label is null for the first three because their ...Label texts came from the
                // links and were moved onto them above.
                if (label != null) Localized("Label", buttons[name].transform, label);
            }
        }

        /// <summary>A panel as the scene holds it: the component on an object that stays active, its serialized links
        /// made by the scene helper, all of them under the panel's `root` (closed at first) or other root link; a
        /// "...Label" text sits on its button, and each button shows its Image and plays the button sounds.</summary>
        private static T Panel<T>(string name, Transform parent, string rootField = "root") where T : Component
        {
            var panel = Scenes.AddWithLinks<T>(UI(name, parent));
            var root = panel.transform.Find(rootField);
            // Every direct child except root is a link to be rehomed.
            var links = panel.transform.Cast<Transform>().Where(t => t != root).ToList();
            // Example: a child named okButtonLabel goes under its sibling okButton; any child
            // without a matching button goes under root.
            foreach (var link in links) link.SetParent(links.FirstOrDefault(b => b.name + "Label" == link.name) ?? root, false);
            foreach (var button in panel.GetComponentsInChildren<Button>(true)) Dress(button);
            // The default root starts hidden; any other root field stays active.
            root.gameObject.SetActive(rootField != "root");
            return panel;
        }

        private static GameObject UI(string name, Transform parent)
        {
            // Created with a RectTransform so it lays out as UI under a canvas; SetParent with
            // false keeps local values rather than world position.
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
            // Reuses an existing Image as the click target, adding one only when missing.
            button.targetGraphic = button.GetComponent<Image>() ?? button.gameObject.AddComponent<Image>();
            // Checked first so a button dressed twice, as happens to shopButton via Button and
            // then Home, gets one ButtonSE.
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
        private static void Title(Transform parent, string ja) => Localized("Title", parent, ja).transform.SetAsFirstSibling();

        /// <summary>A text the scene holds in Japanese, translated by RM_LocalizedText.</summary>
        private static TextMeshProUGUI Localized(string name, Transform parent, string ja)
        {
            var text = Text(name, parent, ja);
            // The same Japanese string is both shown and stored as sourceJa.
            Set(text.gameObject.AddComponent<RM_LocalizedText>(), "sourceJa", ja);
            return text;
        }

        /// <summary>The Ricimi modular popup prefab (kept inactive): title, subtitle, message, caption, an image and a
        /// button group whose buttons the presenter labels, clones and wires.</summary>
        private static GameObject PopupPrefab(Transform parent)
        {
            var prefab = UI("ModularPopup", parent);
            // Deactivated before its components are added, so their Awake and OnEnable do not run
            // on the template.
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
            // Two buttons, each with a LayoutElement and an empty Label child.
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
