/*
 * Holds inspector references to the designer overlay's canvas, panels, buttons and status text.
 * Any empty reference is filled by searching this object's children for an object with a fixed
 * name. The filling runs from the editor's Reset and OnValidate callbacks. References set by hand
 * are kept, and a reference stays null when no child has the expected name.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RM_RuntimeDesignerOverlayRefs : MonoBehaviour
{
    public Canvas canvas;
    public RM_RuntimeRectSelectionOverlay rectDeleteOverlay;
    public GameObject topPanel;
    public GameObject floorMapPanel;
    public Button openFloorMapButton;
    public Button openHomeDesignerButton;
    public Button floorMapButton;
    public Button homeDesignerButton;
    public Button saveButton;
    public Button closeButton;
    public Button deleteButton;
    public Button rectDeleteButton;
    public Button roomButton;
    public Button doorButton;
    public Button windowButton;
    public Button openingButton;
    public Button outsideButton;
    public Button stopDrawButton;
    public TMP_Text statusText;

    private void Reset()
    {
        AutoAssign();
    }

    private void OnValidate()
    {
        AutoAssign();
    }

    private void AutoAssign()
    {
        // The canvas is looked up on this same GameObject, not among the children.
        if (canvas == null)
        {
            canvas = GetComponent<Canvas>();
        }

        // Each field keeps its current value when set; by Unity's equality, a destroyed reference
        // counts as empty and is searched for again.
        rectDeleteOverlay = rectDeleteOverlay != null ? rectDeleteOverlay : FindByName<RM_RuntimeRectSelectionOverlay>("RuntimeRectDeleteOverlay");
        // Panels are found through their RectTransform and stored as GameObjects; the
        // null-conditional leaves the field null when nothing matches.
        topPanel = topPanel != null ? topPanel : FindByName<RectTransform>("RuntimeTopPanel")?.gameObject;
        floorMapPanel = floorMapPanel != null ? floorMapPanel : FindByName<RectTransform>("RuntimeFloorToolsPanel")?.gameObject;
        openFloorMapButton = openFloorMapButton != null ? openFloorMapButton : FindByName<Button>("OpenFloorMapButton");
        openHomeDesignerButton = openHomeDesignerButton != null ? openHomeDesignerButton : FindByName<Button>("OpenHomeDesignerButton");
        floorMapButton = floorMapButton != null ? floorMapButton : FindByName<Button>("FloorMapButton");
        homeDesignerButton = homeDesignerButton != null ? homeDesignerButton : FindByName<Button>("HomeDesignerButton");
        saveButton = saveButton != null ? saveButton : FindByName<Button>("SaveButton");
        closeButton = closeButton != null ? closeButton : FindByName<Button>("CloseButton");
        deleteButton = deleteButton != null ? deleteButton : FindByName<Button>("DeleteButton");
        rectDeleteButton = rectDeleteButton != null ? rectDeleteButton : FindByName<Button>("RectDeleteButton");
        roomButton = roomButton != null ? roomButton : FindByName<Button>("RoomButton");
        doorButton = doorButton != null ? doorButton : FindByName<Button>("DoorButton");
        windowButton = windowButton != null ? windowButton : FindByName<Button>("WindowButton");
        openingButton = openingButton != null ? openingButton : FindByName<Button>("OpeningButton");
        outsideButton = outsideButton != null ? outsideButton : FindByName<Button>("OutsideButton");
        stopDrawButton = stopDrawButton != null ? stopDrawButton : FindByName<Button>("StopDrawButton");
        statusText = statusText != null ? statusText : FindByName<TMP_Text>("StatusText");
    }

    private T FindByName<T>(string objectName) where T : Component
    {
        // The search includes this object itself and inactive children; the name comparison is
        // exact and case-sensitive, and the first match in hierarchy order is returned.
        return GetComponentsInChildren<T>(true)
            .FirstOrDefault(component => component != null && component.name == objectName);
    }
}
