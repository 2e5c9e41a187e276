using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// TMP_Text の autosize（下限は基準サイズに対する比率）と、ボタンラベルの余白を実行時に補正する。
/// TMP_InputField のテキスト本体は autosize をオフにするだけで補正しない。
/// </summary>
public static class RM_UiTextAutoSize
{
    // 共通ボタンラベルの基準フォントサイズと、autosize の下限比率。
    public const float ButtonLabelFontSize = 16f;
    public const float ButtonLabelMinRatio = 0.6f;
    private const float AbsoluteMinFontSize = 8f;

    /// <summary>
    /// 大きめボタンラベルの判定しきい値。
    /// このサイズを超えるラベルは意図的な大文字指定とみなして、
    /// ButtonLabelFontSize=16 への一律キャップから除外する。
    /// </summary>
    public const float LargeButtonLabelThreshold = 20f;

    /// <summary>
    /// ボタンラベルとして扱う TMP_Text の GameObject 名。
    /// </summary>
    private const string ButtonLabelObjectName = "Label";

    /// <summary>
    /// 1 行収まる前提の高さ見積りで使う、フォント行高に対するフォールバック倍率。
    /// TMP_FontAsset の faceInfo が取れないなどのフォールバック時にのみ用いる。
    /// </summary>
    private const float FallbackLineHeightRatio = 1.5f;

    /// <summary>
    /// 親いっぱいに広がったボタンラベルへ付ける余白（左・上・右・下）。
    /// </summary>
    public static readonly Vector4 ButtonLabelMargin = new Vector4(10f, 4f, 10f, 4f);

    /// <summary>
    /// root 配下の TMP_Text に autosize 補正を適用する。
    /// </summary>
    public static void ApplyRecursively(GameObject root, float minSizeRatio = 0.5f, float absoluteMinSize = AbsoluteMinFontSize)
    {
        if (root == null)
        {
            return;
        }

        foreach (var text in root.GetComponentsInChildren<TMP_Text>(true))
        {
            if (IsInputFieldBodyText(text))
            {
                // TMP_InputField のテキスト本体には補正を当てず、autosize をオフにするだけにする。
                text.enableAutoSizing = false;
                continue;
            }
            Apply(text, minSizeRatio, absoluteMinSize);
        }
    }

    /// <summary>
    /// テキストが TMP_InputField のテキストエリアに属するかを判定する。
    /// 見出し・ボタン上の文字・ドロップダウンは InputField に属さないので対象外となる。
    /// </summary>
    private static bool IsInputFieldBodyText(TMP_Text text)
    {
        if (text == null)
        {
            return false;
        }
        var inputField = text.GetComponentInParent<TMP_InputField>(true);
        return inputField != null && ReferenceEquals(inputField.textComponent, text);
    }

    public static void Apply(TMP_Text text, float minSizeRatio = 0.5f, float absoluteMinSize = AbsoluteMinFontSize)
    {
        if (text == null)
        {
            return;
        }
        float baseSize = ResolveBaseFontSize(text);

        text.enableAutoSizing = false;
        text.fontSize = baseSize;
        text.fontSizeMax = baseSize;
        text.fontSizeMin = Mathf.Max(absoluteMinSize, baseSize * minSizeRatio);
        text.enableAutoSizing = true;
    }

    /// <summary>
    /// 指定フォント・フォントサイズでの 1 行分の高さを、Unity の FaceInfo（行高・pointSize・scale）から見積もる。
    /// 取得できない場合は <see cref="FallbackLineHeightRatio"/> を用いた近似にフォールバックする。
    /// </summary>
    public static float ResolveLineHeight(TMP_FontAsset font, float fontSize)
    {
        if (font != null)
        {
            var faceInfo = font.faceInfo;
            if (faceInfo.pointSize > 0f)
            {
                return (faceInfo.lineHeight / faceInfo.pointSize) * Mathf.Max(faceInfo.scale, 1f) * fontSize;
            }
        }
        return fontSize * FallbackLineHeightRatio;
    }

    /// <summary>
    /// ボタンラベル（Label）の 1 行分の行高に、<see cref="ButtonLabelMargin"/> の上下余白を足した高さを返す（切り上げ）。
    /// autosize で縮小済みの fontSize を避けたい場合は fontSize に設計値を渡す。
    /// </summary>
    public static float ResolveButtonLabelBoxHeight(TMP_FontAsset font, float fontSize = ButtonLabelFontSize)
    {
        return Mathf.Ceil(ResolveLineHeight(font, fontSize) + ButtonLabelMargin.y + ButtonLabelMargin.w);
    }

    /// <summary>
    /// ラベルに付いた LayoutElement の preferredHeight を、「1 行分の行高以上の値」で下限ガードする。
    /// LayoutElement が無い場合は何もしない。
    /// </summary>
    public static void EnsureLineFits(TMP_Text text, float requestedHeight)
    {
        if (text == null)
        {
            return;
        }
        var element = text.GetComponent<LayoutElement>();
        if (element == null)
        {
            return;
        }
        float oneLine = Mathf.Ceil(ResolveLineHeight(text.font, text.fontSize));
        element.preferredHeight = Mathf.Max(requestedHeight, oneLine);
    }

    /// <summary>
    /// root 配下の Button に含まれた「Label」テキストへ、ボタンラベルのサイズ規約
    /// （16pt + 60% 下限の auto-size）と余白を適用する。
    /// </summary>
    /// <param name="root">走査対象のルート GameObject。null の場合は何もしない。</param>
    public static void ApplyButtonLabelsRecursively(GameObject root)
    {
        if (root == null)
        {
            return;
        }

        foreach (var button in root.GetComponentsInChildren<Button>(true))
        {
            ApplyButtonLabels(button);
        }
    }

    /// <summary>
    /// 単一ボタン配下の「Label」テキストを <see cref="ApplyButtonLabel"/> で統一する。
    /// </summary>
    /// <param name="button">対象ボタン。null の場合は何もしない。</param>
    public static void ApplyButtonLabels(Button button)
    {
        if (button == null)
        {
            return;
        }

        foreach (var text in button.GetComponentsInChildren<TMP_Text>(true))
        {
            if (string.Equals(text.gameObject.name, ButtonLabelObjectName, System.StringComparison.Ordinal))
            {
                ApplyButtonLabel(text);
            }
        }
    }

    /// <summary>
    /// ボタンラベル（名称 "Label"）を共通の規約へ揃える。
    /// 基準 16pt（ButtonLabelFontSize）+ 60% 下限（ButtonLabelMinRatio）の autosize。
    /// 枠が親いっぱいに広がっている場合のみ余白（ButtonLabelMargin）を付ける。
    ///
    /// 例外: 元フォントサイズが LargeButtonLabelThreshold を超えるラベルはそのサイズを基準にし、
    /// 超えていなければ 16pt へ揃える。preferredWidth は枠を越えないよう -1（自動）へ戻す。
    /// </summary>
    public static void ApplyButtonLabel(TMP_Text label)
    {
        if (label == null)
        {
            return;
        }
        float sourceFontSize = ResolveButtonLabelBaseFontSize(label);
        float targetFontSize = sourceFontSize > LargeButtonLabelThreshold ? sourceFontSize : ButtonLabelFontSize;

        label.enableAutoSizing = false;
        label.fontSize = targetFontSize;

        var element = label.GetComponent<LayoutElement>();
        if (element != null && element.preferredWidth > 0f)
        {
            element.minWidth = 0f;
            element.preferredWidth = -1f;
        }
        if (IsStretchedToParent(label.rectTransform))
        {
            label.margin = ButtonLabelMargin;
        }

        label.fontSizeMax = targetFontSize;
        label.fontSizeMin = Mathf.Max(AbsoluteMinFontSize, targetFontSize * ButtonLabelMinRatio);
        label.enableAutoSizing = true;
    }

    /// <summary>
    /// ラベルの「元のフォントサイズ」を返す。autosize が有効なラベルは fontSize と fontSizeMax の小さい方を採用する。
    /// </summary>
    private static float ResolveButtonLabelBaseFontSize(TMP_Text text)
    {
        if (text.enableAutoSizing && text.fontSizeMax > 0f)
        {
            return Mathf.Min(text.fontSize, text.fontSizeMax);
        }
        return text.fontSize;
    }

    /// <summary>
    /// text が autosize を使用している場合、<see cref="TMP_Text.fontSizeMax"/>（最大値）を基準フォントサイズとして採用する。
    /// <see cref="TMP_Text.fontSize"/> は autosize で縮小済みである場合があるため。
    /// </summary>
    private static float ResolveBaseFontSize(TMP_Text text)
    {
        if (text.enableAutoSizing && text.fontSizeMax > 0f)
        {
            return text.fontSizeMax;
        }

        return text.fontSize;
    }

    /// <summary>
    /// ラベルの anchor が親いっぱいに広がっているかを判定する（余白を付けるかの判定に使う）。
    /// </summary>
    private static bool IsStretchedToParent(RectTransform rect)
    {
        return rect != null
            && Mathf.Approximately(rect.anchorMin.x, 0f)
            && Mathf.Approximately(rect.anchorMax.x, 1f)
            && Mathf.Approximately(rect.anchorMin.y, 0f)
            && Mathf.Approximately(rect.anchorMax.y, 1f);
    }
}
