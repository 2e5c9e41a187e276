/*
 * Keeps the player's window size and fullscreen choice in PlayerPrefs and applies it to the screen
 * before the first scene loads. On first launch it picks the largest of the first three presets
 * that fits the main display, stores it and marks settings as initialized; later launches read the
 * stored values back. A settings screen can list presets filtered to the display, read the stored
 * or current selection, then call Persist and Apply. In the editor nothing is applied to the
 * screen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 解像度・全画面はアプリ内設定。FullScreenMode + SetResolution で選択する。
/// </summary>
public static class RM_DisplaySettings
{
    public const string WidthKey = "RM_DisplaySettings_Width";
    public const string HeightKey = "RM_DisplaySettings_Height";
    public const string FullscreenKey = "RM_DisplaySettings_Fullscreen";
    public const string InitializedKey = "RM_DisplaySettings_Initialized";

    /// <summary>
    /// Makes ApplyAtStartup run once per play session. ResetProcessState clears it at subsystem
    /// registration, so a new session starts from false even when static fields were kept.
    /// </summary>
    private static bool _startupApplied;

    public readonly struct ResolutionPreset
    {
        public ResolutionPreset(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }
        public string Label => $"{Width}x{Height}";
    }

    /// <summary>低スペックでも「選べない」回帰防止のため、列挙だけで起動時に弾かない。</summary>
    public static readonly ResolutionPreset[] Presets =
    {
        new ResolutionPreset(1280, 720),
        new ResolutionPreset(1600, 900),
        new ResolutionPreset(1920, 1080),
        new ResolutionPreset(2560, 1440),
        new ResolutionPreset(3840, 2160),
    };

    /// <summary>
    /// Equality covers width, height and fullscreen together; two selections that differ only in
    /// mode are unequal.
    /// </summary>
    public readonly struct DisplaySelection : IEquatable<DisplaySelection>
    {
        public DisplaySelection(int width, int height, bool fullscreen)
        {
            Width = width;
            Height = height;
            Fullscreen = fullscreen;
        }

        public int Width { get; }
        public int Height { get; }
        public bool Fullscreen { get; }

        /// <summary>
        /// Fullscreen maps to the borderless FullScreenWindow mode, never to exclusive fullscreen.
        /// </summary>
        public FullScreenMode Mode => Fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;

        public bool Equals(DisplaySelection other) => Width == other.Width && Height == other.Height && Fullscreen == other.Fullscreen;

        public override bool Equals(object obj) => obj is DisplaySelection other && Equals(other);

        public override int GetHashCode() => (Width * 397 ^ Height) * 397 ^ (Fullscreen ? 1 : 0);

        public static bool operator ==(DisplaySelection left, DisplaySelection right) => left.Equals(right);

        public static bool operator !=(DisplaySelection left, DisplaySelection right) => !left.Equals(right);
    }

    /// <summary>エディタはウィンドウを尊重するため除外。初回起動前に Screen を触るとエディタのゲームビュー設定を壊し得る。</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetProcessState() =>
        _startupApplied = false;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void ApplyAtStartup()
    {
        if (_startupApplied)
            return;
        _startupApplied = true;

        if (Application.isEditor)
            return;

        DisplaySelection selection;
        // The flag is 1 only after Persist has run at least once.
        if (PlayerPrefs.GetInt(InitializedKey, 0) == 1)
        {
            selection = LoadPersistedSelection();
        }
        else
        {
            selection = ResolveFirstLaunchSelection();
            // The first-launch choice is stored at once, so later launches take the stored branch
            // even if settings are never opened.
            Persist(selection);
        }

        Apply(selection);
    }

    /// <summary>
    /// メインディスプレイのシステム解像度を超えるプリセットを除いたリスト。最小(720p)は常に含める。
    /// </summary>
    public static IReadOnlyList<ResolutionPreset> GetAvailablePresets()
    {
        GetMainDisplaySize(out var maxWidth, out var maxHeight);
        var list = new List<ResolutionPreset>(Presets.Length);
        for (var i = 0; i < Presets.Length; i++)
        {
            var p = Presets[i];
            // Index 0 (1280x720) is kept even on a smaller display, so the list is never empty.
            // Example: a 1920x1080 display gets 720p, 900p and 1080p.
            if (i == 0 || (p.Width <= maxWidth && p.Height <= maxHeight))
                list.Add(p);
        }

        return list;
    }

    public static DisplaySelection GetPersistedOrCurrentSelection()
    {
        if (PlayerPrefs.GetInt(InitializedKey, 0) == 1)
            return LoadPersistedSelection();

        // Before anything is stored, this reflects the live screen; Max(1, …) keeps the size
        // positive.
        var fullscreen = Screen.fullScreenMode == FullScreenMode.FullScreenWindow;
        return new DisplaySelection(Mathf.Max(1, Screen.width), Mathf.Max(1, Screen.height), fullscreen);
    }

    public static void Apply(DisplaySelection selection)
    {
        if (Application.isEditor)
            return;

        // A failure is only logged, so startup continues at the current size.
        try
        {
            Screen.SetResolution(Mathf.Max(1, selection.Width), Mathf.Max(1, selection.Height), selection.Mode);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[DisplaySettings] 画面サイズを適用できませんでした: {ex.Message}");
        }
    }

    public static void Persist(DisplaySelection selection)
    {
        // Values are clamped to at least 1. InitializedKey is written last, and Save flushes
        // everything to disk.
        PlayerPrefs.SetInt(WidthKey, Mathf.Max(1, selection.Width));
        PlayerPrefs.SetInt(HeightKey, Mathf.Max(1, selection.Height));
        PlayerPrefs.SetInt(FullscreenKey, selection.Fullscreen ? 1 : 0);
        PlayerPrefs.SetInt(InitializedKey, 1);
        PlayerPrefs.Save();
    }

    private static DisplaySelection LoadPersistedSelection()
    {
        // Missing keys give 1920x1080 windowed.
        var width = Mathf.Max(1, PlayerPrefs.GetInt(WidthKey, 1920));
        var height = Mathf.Max(1, PlayerPrefs.GetInt(HeightKey, 1080));
        var fullscreen = PlayerPrefs.GetInt(FullscreenKey, 0) == 1;
        return new DisplaySelection(width, height, fullscreen);
    }

    /// <summary>
    /// フルスクリーンは窓より重い。低スペックで 2K/4K にしてフレームレート低下を避け、
    /// 収まるプリセットが無くても 720p まで必ず指定する（ハードを弾かない）。
    /// </summary>
    private static DisplaySelection ResolveFirstLaunchSelection()
    {
        GetMainDisplaySize(out var maxWidth, out var maxHeight);
        // Only presets 2 down to 0 (1080p, 900p, 720p) are tried, so first launch never picks
        // 1440p or 4K and is always windowed. Example: a 1600x900 display fails 1920x1080 and gets
        // 1600x900.
        for (var i = 2; i >= 0; i--)
        {
            var p = Presets[i];
            if (p.Width <= maxWidth && p.Height <= maxHeight)
                return new DisplaySelection(p.Width, p.Height, fullscreen: false);
        }

        // When nothing fits, 720p is used anyway.
        var last = Presets[0];
        return new DisplaySelection(last.Width, last.Height, fullscreen: false);
    }

    private static void GetMainDisplaySize(out int width, out int height)
    {
        // Uses the display's native size, then Screen.currentResolution, then 1920x1080, each time
        // the size reported so far is zero or negative.
        width = Display.main != null ? Display.main.systemWidth : 0;
        height = Display.main != null ? Display.main.systemHeight : 0;
        if (width <= 0 || height <= 0)
        {
            width = Screen.currentResolution.width;
            height = Screen.currentResolution.height;
        }

        if (width <= 0 || height <= 0)
        {
            width = 1920;
            height = 1080;
        }
    }
}
