using System;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static Player.WiseFelineScene;

namespace Player
{
    /// <summary>The prototype screen `MeshyPrototype`: the one-click generation button on its own (`pick` an
    /// image, `click runButton`; its expression buttons appear under `expressionUiRoot`) beside RM_MeshyPrototypeStaticUi,
    /// whose model list loads a saved character (`click Load`) and whose expression list shows its expressions and mouth
    /// frames. The rows are instances of the two list-item templates; Share is loaded with it for the popups and saves.</summary>
    internal static class PrototypeScene
    {
        internal static void Build()
        {
            // Share is loaded once, only when absent, because the popups and saves live there.
            if (!SceneManager.GetSceneByName("Share").isLoaded) SceneManager.LoadScene("Share", LoadSceneMode.Additive);
            var canvas = new GameObject("PrototypeCanvas", typeof(RectTransform)).AddComponent<Canvas>().transform;
            var oneClick = Scenes.AddWithLinks<RM_OneClickImageToHumanoidButton>(UI("OneClick", canvas).gameObject);
            var settings = ScriptableObject.CreateInstance<RM_MeshySettings>();
            settings.baseUrl = Environment.GetEnvironmentVariable("MESHY_BASE_URL") is { Length: > 0 } url ? url : settings.baseUrl;
            Set(oneClick, "settings", settings);
            Link(oneClick, "spawnParent", new GameObject("GeneratedCharacters").transform);
            // The run and resume buttons are links of the one-click component, so they are found
            // among its children.
            Label(oneClick.transform.Find("runButton"), "Generate");
            Label(oneClick.transform.Find("resumeExpressionsButton"), "Resume Expressions");

            var ui = Scenes.AddWithLinks<RM_MeshyPrototypeStaticUi>(UI("PrototypePanel", canvas).gameObject);
            Link(ui, "controller", oneClick);
            Label(ui.transform.Find("generateExpressionButton"), "Generate Expression");
            Label(ui.transform.Find("refreshExpressionsButton"), "Refresh Expressions");
            Label(ui.transform.Find("refreshModelsButton"), "Refresh Models");

            // The row templates as their prefabs hold them: each button carries its label.
            var model = Scenes.AddWithLinks<RM_MeshyPrototypeModelListItem>(UI("ModelRow", ui.transform).gameObject);
            Nest(model, ("loadButtonLabel", "loadButton"));
            Link(ui, "modelItemTemplate", model);
            var expression = Scenes.AddWithLinks<RM_MeshyPrototypeExpressionListItem>(UI("ExpressionRow", ui.transform).gameObject);
            // Labels move into their buttons first, and then the buttons, carrying their labels,
            // move into previewVariantsRoot. Reversed, the button would no longer be a direct
            // child of the row, and the label would go to the scene root.
            Nest(expression, ("closeButtonLabel", "closeButton"), ("generateLipSyncButtonLabel", "generateLipSyncButton"),
                ("previewAButtonLabel", "previewAButton"), ("previewIButtonLabel", "previewIButton"), ("previewUButtonLabel", "previewUButton"),
                ("previewEButtonLabel", "previewEButton"), ("previewOButtonLabel", "previewOButton"),
                ("previewAButton", "previewVariantsRoot"), ("previewIButton", "previewVariantsRoot"), ("previewUButton", "previewVariantsRoot"),
                ("previewEButton", "previewVariantsRoot"), ("previewOButton", "previewVariantsRoot"));
            // The delete button stays directly on the row and gets only a label.
            Label(expression.transform.Find("deleteButton"), "Delete");
            Link(ui, "expressionItemTemplate", expression);
        }

        /// <summary>
        /// Both names must be direct children of the row when their move runs. A missing child
        /// throws, and a missing parent moves the child to the scene root.
        /// </summary>
        private static void Nest(Component row, params (string child, string parent)[] moves)
        {
            foreach (var (child, parent) in moves) row.transform.Find(child).SetParent(row.transform.Find(parent), false);
        }

        private static void Label(Transform button, string text) =>
            UI("Label", button).gameObject.AddComponent<TextMeshProUGUI>().text = text;
    }
}
