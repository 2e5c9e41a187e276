/*
 * Plays sound effects for pointer events on a UI element: one on hover, and on click a different
 * one depending on whether the Button on the same object is interactable. Each sound has its own
 * toggle and plays through the shared Co_Sound.Instance.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TelreNix.Platform;

public class ButtonSE : MonoBehaviour, IPointerEnterHandler,  IPointerClickHandler
{
    [Header("Hover SE")]
    [SerializeField] private bool enableHoverSE = true;
    [SerializeField] private Co_Sound.SoundName hoverSE = Co_Sound.SoundName.SE_cursor;

    [Header("Click SE")]
    [SerializeField] private bool enableClickSE = true;
    [SerializeField] private Co_Sound.SoundName clickSE = Co_Sound.SoundName.SE_OK_Big;

    [Header("Disabled Click SE")]
    [SerializeField] private bool enableDisabledClickSE = true;
    [SerializeField] private Co_Sound.SoundName disabledClickSE = Co_Sound.SoundName.SE_notouch;   
   
    private Button _button;

    public void Awake() {
        // GetComponent yields null when the object has no Button. In that case hover sounds still
        // play, because the interactable check is skipped, but clicks play nothing.
        _button = GetComponent<Button>();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (!enableHoverSE) return;
        if (_button != null && !_button.interactable) return;
        Co_Sound.Instance.SoundPlay(hoverSE);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (_button == null) return;
        if (_button.interactable)
        {
            if (!enableClickSE) return;
            Co_Sound.Instance.SoundPlay(clickSE);
        }
        else
        {
            if (!enableDisabledClickSE) return;
            Co_Sound.Instance.SoundPlay(disabledClickSE);
        }
    }
}
