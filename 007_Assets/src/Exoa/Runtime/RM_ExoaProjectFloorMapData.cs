/*
 * Shows this popup when an editor event requests the new-project action, unless a runtime override
 * suppresses it. The handler is attached in Awake and detached in OnDestroy, so the static event
 * never reaches a destroyed popup.
 */
using System;
using Cysharp.Threading.Tasks;
using Exoa.Designer;
using Exoa.Events;
using Newtonsoft.Json;
using TelreNix.Platform;
using UnityEngine;

public class FloorMapSelectorPopup : BaseStaticPopup
{
    private void OnDestroy()
    {
        GameEditorEvents.OnRequestButtonAction -= OnRequestButtonAction;
    }

    protected override void Awake()
    {
        base.Awake();
        GameEditorEvents.OnRequestButtonAction += OnRequestButtonAction;
    }

    private void OnRequestButtonAction(GameEditorEvents.Action action, bool active)
    {
        if (RM_ExoaRuntimeOverrides.SuppressNewProjectPopup)
            return;
        if (action != GameEditorEvents.Action.NewProject)
            return;

        Show();
    }
}
