/*
 * On Windows, checks whether vcruntime140.dll is absent from the system directory. Only the first
 * detection logs a warning and sends telemetry; a static flag blocks repeats. A global popup
 * asking the user to install the runtime appears on every call made with notifyUi set.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>
/// ネイティブプラグイン（ファイルダイアログなど）が使う Visual C++ ランタイムの有無を確かめる。
/// Windows で見つからないときは一度だけ記録し、画面から呼ばれたときは導入を案内する。
/// </summary>
public static class RM_NativeRuntimeCheck
{
    private static bool _reported;

    /// <summary>
    /// On any platform other than Windows this is false, so nothing is logged or shown there.
    /// </summary>
    public static bool IsRuntimeMissing =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
        && !File.Exists(Path.Combine(Environment.SystemDirectory, "vcruntime140.dll"));

    public static void NotifyIfMissing(bool notifyUi)
    {
        if (!IsRuntimeMissing)
        {
            return;
        }

        if (!_reported)
        {
            _reported = true;
            Debug.LogWarning("[NativeRuntimeCheck] Visual C++ ランタイム (vcruntime140.dll) が見つかりません。");
            RM_Telemetry.TrackWarning("app.native_runtime_missing");
        }

        if (notifyUi)
        {
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("必要なランタイムが見つかりません"),
                RM_Loc.T("ファイルの選択などに必要な Microsoft Visual C++ 再頒布可能パッケージ（x64）をインストールしてから、アプリを起動し直してください。"));
        }
    }
}
