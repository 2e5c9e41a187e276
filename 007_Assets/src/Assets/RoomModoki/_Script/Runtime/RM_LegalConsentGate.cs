/*
 * Shows a modal consent panel for the terms and privacy policy, in either a first-use mode or a
 * revision mode. Start hides the panel if the required version is already accepted and shows it
 * otherwise. It then starts an asynchronous refresh of RM_TermsConsentService, whose Updated event
 * can later reopen the panel or close it. The _reconsentMode flag drives the title, body, button
 * labels, the visibility of the later button and the panel heights. ShowForCurrentState must
 * therefore set the flag before it refreshes and shows the panel.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Consent panel for the terms of use and the privacy policy. On first use it asks for consent;
/// after a terms revision it shows a revision notice that can be put off with "later".
/// </summary>
public sealed class RM_LegalConsentGate : MonoBehaviour
{
    [Header("パネル")]
    [SerializeField] private GameObject root;
    [SerializeField] private RectTransform panelRect;
    [SerializeField] private RectTransform shadowRect;

    [Header("文言")]
    [SerializeField] private TMP_Text titleText;
    [SerializeField] private TMP_Text bodyText;

    [Header("ボタン")]
    [SerializeField] private Button termsButton;
    [SerializeField] private TMP_Text termsButtonLabel;
    [SerializeField] private Button privacyButton;
    [SerializeField] private TMP_Text privacyButtonLabel;
    [SerializeField] private Button agreeButton;
    [SerializeField] private TMP_Text agreeButtonLabel;
    [SerializeField] private Button laterButton;
    [SerializeField] private TMP_Text laterButtonLabel;

    private bool _listenersBound;

    /// <summary>
    /// Written only in ShowForCurrentState from NeedsReconsent, and false until the panel is first
    /// shown, so an earlier Refresh renders the first-use texts.
    /// </summary>
    private bool _reconsentMode;

    /// <summary>
    /// Static, so other code can check consent without a reference to this panel.
    /// </summary>
    public static bool HasAccepted
    {
        get { return RM_TermsConsentService.HasAcceptedRequired; }
    }

    private void Awake()
    {
        EnsureListeners();
        // Keep the consent panel above its siblings.
        transform.SetAsLastSibling();
    }

    private void OnEnable()
    {
        RM_Locale.Changed -= HandleLanguageChanged;
        RM_Locale.Changed += HandleLanguageChanged;
        RM_TermsConsentService.Updated -= HandleTermsUpdated;
        RM_TermsConsentService.Updated += HandleTermsUpdated;
        // Runs before Start on the first enable, when _reconsentMode is still false, and so
        // renders first-use text.
        Refresh();
    }

    private void OnDisable()
    {
        RM_Locale.Changed -= HandleLanguageChanged;
        RM_TermsConsentService.Updated -= HandleTermsUpdated;
    }

    private void OnDestroy()
    {
        RM_Locale.Changed -= HandleLanguageChanged;
        RM_TermsConsentService.Updated -= HandleTermsUpdated;
    }

    private void Start()
    {
        bool asked = RM_TermsConsentService.HasAcceptedRequired;
        if (asked)
        {
            SetVisible(false);
        }
        else
        {
            ShowForCurrentState();
        }
        // Fire-and-forget with no cancellation; the outcome arrives through Updated, which can
        // show the panel even after the check above hid it.
        RM_TermsConsentService.RefreshAsync(CancellationToken.None).Forget();
    }

    public void Accept()
    {
        // The recorded source uses the same labels as the shown telemetry event.
        RM_TermsConsentService.AcceptRequiredVersion(_reconsentMode ? "reconsent" : "first");
        SetVisible(false);
    }

    public void Later()
    {
        // Nothing is recorded here, so HasAcceptedRequired stays false and the next Updated event
        // or the next Start shows the panel again.
        SetVisible(false);
        RM_Telemetry.Track(
            "legal.consent.deferred",
            ("version", RM_TermsConsentService.EffectiveRequiredVersion));
    }

    public void OpenTerms()
    {
        RM_LegalLinks.OpenTerms();
    }

    public void OpenPrivacy()
    {
        RM_LegalLinks.OpenPrivacy();
    }

    private void ShowForCurrentState()
    {
        // The mode is read first so that the Refresh below picks the matching texts and layout.
        _reconsentMode = RM_TermsConsentService.NeedsReconsent;
        Refresh();
        // Shown after Refresh, so the panel never appears with the previous mode's text or sizes.
        SetVisible(true);
        RM_Telemetry.Track(
            "legal.consent.shown",
            ("version", RM_TermsConsentService.EffectiveRequiredVersion),
            ("mode", _reconsentMode ? "reconsent" : "first"));
    }

    private void HandleTermsUpdated()
    {
        if (RM_TermsConsentService.HasAcceptedRequired)
        {
            // When the required version is accepted, only an open revision notice is closed; a
            // first-use panel is left as it is.
            if (_reconsentMode && root != null && root.activeSelf)
            {
                SetVisible(false);
            }
            return;
        }
        // Not accepted, so the panel is shown again with the mode recomputed; if NeedsReconsent is
        // now true, the revision texts and the later button appear.
        ShowForCurrentState();
    }

    private void SetVisible(bool visible)
    {
        // Without a root the panel state is unchanged, but Accept and Later still record or track.
        if (root == null)
        {
            return;
        }
        root.SetActive(visible);
    }

    private void EnsureListeners()
    {
        if (_listenersBound)
        {
            return;
        }
        _listenersBound = true;

        if (termsButton != null)
        {
            termsButton.onClick.AddListener(OpenTerms);
        }
        if (privacyButton != null)
        {
            privacyButton.onClick.AddListener(OpenPrivacy);
        }
        if (agreeButton != null)
        {
            agreeButton.onClick.AddListener(Accept);
        }
        if (laterButton != null)
        {
            laterButton.onClick.AddListener(Later);
        }
    }

    private void Refresh()
    {
        if (titleText != null)
        {
            titleText.text = _reconsentMode
                ? RM_Loc.T("利用規約改定のお知らせ")
                : RM_Loc.T("ご利用の前に");
        }
        if (bodyText != null)
        {
            bodyText.text = _reconsentMode
                ? RM_Loc.T(
                    "利用規約を改定しました。変更点は次の4つで、生成の仕組み自体に変更はありません。\n\n・アップロードされたイラストを、当方と、生成を担当する外部サービスが「3Dモデルなどを作る作業に必要な範囲でだけ」取り扱うことを明文化しました。\n・当方がイラストをAIの学習に使わないこと、外部サービスによる学習利用も許可しないことを、当方の約束として明記しました。\n・すでにインターネット上で公開されている画像（ご自身が公開したものを含む）は生成に使えないことを明記しました。\n・3Dモデルに含まれるモーション（待機・歩行などのアニメーション）は、モデルに組み込んだ状態でのみ販売・再配布でき、モーション単体では配布できないことを明記しました。\n\n改定後の全文をご確認のうえ、同意してお進みください。")
                : RM_Loc.T(
                    "本ソフトウェアのご利用には、利用規約とプライバシーポリシーへの同意が必要です。\n内容をご確認のうえ、同意してお進みください。");
        }
        if (termsButtonLabel != null)
        {
            termsButtonLabel.text = RM_Loc.T("利用規約を読む");
        }
        if (privacyButtonLabel != null)
        {
            privacyButtonLabel.text = RM_Loc.T("プライバシーポリシーを読む");
        }
        if (agreeButtonLabel != null)
        {
            agreeButtonLabel.text = _reconsentMode ? RM_Loc.T("同意する") : RM_Loc.T("同意してはじめる");
        }
        if (laterButtonLabel != null)
        {
            laterButtonLabel.text = RM_Loc.T("あとで確認");
        }
        if (laterButton != null)
        {
            // The later option is offered only for a revision; first-use consent can only be
            // agreed to.
            laterButton.gameObject.SetActive(_reconsentMode);
        }
        // Heights are applied after the texts so that the longer revision body gets the taller
        // layout.
        ApplyLayoutForMode();
    }

    private void ApplyLayoutForMode()
    {
        if (bodyText != null)
        {
            LayoutElement layout = bodyText.GetComponent<LayoutElement>();
            if (layout != null)
            {
                // Revision mode gives a body of 260, a panel of 630 and a shadow of 670; first-use
                // mode gives 78, 440 and 480, so the shadow stays 40 taller than the panel in
                // both.
                layout.preferredHeight = _reconsentMode ? 260f : 78f;
            }
        }
        if (panelRect != null)
        {
            // Only the height changes; the width set in the scene is kept.
            panelRect.sizeDelta = new Vector2(
                panelRect.sizeDelta.x,
                _reconsentMode ? 630f : 440f);
        }
        if (shadowRect != null)
        {
            shadowRect.sizeDelta = new Vector2(
                shadowRect.sizeDelta.x,
                _reconsentMode ? 670f : 480f);
        }
    }

    private void HandleLanguageChanged(RM_Language language)
    {
        // Re-renders the texts in the new language without changing the mode or visibility.
        Refresh();
    }
}
