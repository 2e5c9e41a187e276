/*
 * Lists output devices through two native calls, a count and then a per-index fetch into UTF-8
 * buffers, and always puts a default entry with an empty Id first. The chosen device is saved as
 * both Id and name in PlayerPrefs. ResolvePreferredOutputDeviceId matches by Id first, then by
 * name, and falls back to the empty Id. A monitor flag is stored separately as 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

/// <summary>
/// ボイスチェンジャーの変換音声の出力先。一覧は音声を鳴らすネイティブライブラリ（ait_rvc_vc）から取り、
/// 先頭に「既定の出力デバイス」（Id 空）を置く。選んだ出力先と自分用試聴の ON/OFF は PlayerPrefs に保存する。
/// </summary>
public static class RM_AudioOutputDeviceManager
{
    private const string NativeLibName = "ait_rvc_vc";
    private const string PrefsDeviceIdKey = "RM_AudioOutputDevice_Id";
    private const string PrefsDeviceNameKey = "RM_AudioOutputDevice_Name";
    private const string PrefsMonitorEnabledKey = "RM_AudioOutputDevice_MonitorEnabled";

    // OBS へ音声を渡す仮想オーディオケーブルの名前に含まれる語
    private static readonly string[] VirtualCableNameHints = { "CABLE", "VB-Audio", "VoiceMeeter", "BlackHole", "Loopback", "Virtual" };

    // ReSharper disable InconsistentNaming
    [DllImport(NativeLibName, CallingConvention = CallingConvention.Cdecl)] private static extern int ait_vc_get_output_device_count();
    /// <summary>
    /// Fills the caller's buffers with zero-terminated UTF-8 text up to the given capacities.
    /// GetOutputDevices skips the index when this returns non-zero.
    /// </summary>
    [DllImport(NativeLibName, CallingConvention = CallingConvention.Cdecl)] private static extern int ait_vc_get_output_device(int index, [Out] byte[] idUtf8, int idCapacity, [Out] byte[] nameUtf8, int nameCapacity);
    // ReSharper restore InconsistentNaming

    public struct OutputDeviceInfo
    {
        public string Id;
        public string Name;
        /// <summary>
        /// Set when the device name contains any entry of VirtualCableNameHints, ignoring case. The
        /// default entry leaves it false.
        /// </summary>
        public bool IsVirtualCableHint;
    }

    public static List<OutputDeviceInfo> GetOutputDevices()
    {
        var devices = new List<OutputDeviceInfo>
        {
            new OutputDeviceInfo { Id = string.Empty, Name = RM_Loc.T("既定の出力デバイス") }
        };

        try
        {
            // The same buffers are reused for every index. ReadUtf8 stops at the first zero byte,
            // so leftovers from a longer earlier name are not read.
            var idBuffer = new byte[512];
            var nameBuffer = new byte[512];
            int count = ait_vc_get_output_device_count();
            for (int i = 0; i < count; i++)
            {
                if (ait_vc_get_output_device(i, idBuffer, idBuffer.Length, nameBuffer, nameBuffer.Length) != 0) continue;
                string id = ReadUtf8(idBuffer);
                // Entries without an Id are dropped, so the empty Id stays unique to the default
                // entry. A missing name falls back to the Id.
                if (string.IsNullOrEmpty(id)) continue;
                string name = ReadUtf8(nameBuffer);
                if (string.IsNullOrEmpty(name)) name = id;
                devices.Add(new OutputDeviceInfo { Id = id, Name = name, IsVirtualCableHint = IsVirtualCableName(name) });
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is BadImageFormatException)
        {
            // ネイティブライブラリを使えない環境では既定の出力だけを出す
            Debug.LogWarning("[AudioOutput] 出力デバイスを列挙できません: " + ex.Message);
        }

        return devices;
    }

    /// <summary>
    /// 保存した出力先の Id を返す。Id が見つからなければ同じ名前のデバイス（抜き差しで Id が変わる場合）、
    /// それもなければ既定の出力（空文字）。devices が null なら一覧を取り直す。
    /// </summary>
    public static string ResolvePreferredOutputDeviceId(List<OutputDeviceInfo> devices)
    {
        string savedId = PlayerPrefs.GetString(PrefsDeviceIdKey, string.Empty);
        if (string.IsNullOrEmpty(savedId)) return string.Empty;

        // Passing null triggers a fresh native enumeration. Passing the list already shown avoids
        // it.
        devices ??= GetOutputDevices();
        foreach (var device in devices)
        {
            if (string.Equals(device.Id, savedId, StringComparison.Ordinal)) return device.Id;
        }

        string savedName = PlayerPrefs.GetString(PrefsDeviceNameKey, string.Empty);
        if (string.IsNullOrEmpty(savedName)) return string.Empty;
        foreach (var device in devices)
        {
            // The default entry is excluded so a saved name never resolves to it. For example, if
            // saved Id "A" is gone but a device "B" has the saved name, "B" is returned.
            if (!string.IsNullOrEmpty(device.Id) && string.Equals(device.Name, savedName, StringComparison.Ordinal)) return device.Id;
        }

        return string.Empty;
    }

    public static void SavePreferredOutputDevice(string deviceId, string deviceName)
    {
        PlayerPrefs.SetString(PrefsDeviceIdKey, deviceId ?? string.Empty);
        // The name is kept only alongside a non-empty Id, so choosing the default stores empty
        // values under both keys.
        PlayerPrefs.SetString(PrefsDeviceNameKey, string.IsNullOrEmpty(deviceId) ? string.Empty : deviceName ?? string.Empty);
        PlayerPrefs.Save();
    }

    public static bool GetSavedMonitorEnabled()
    {
        return PlayerPrefs.GetInt(PrefsMonitorEnabledKey, 0) == 1;
    }

    public static void SaveMonitorEnabled(bool enabled)
    {
        PlayerPrefs.SetInt(PrefsMonitorEnabledKey, enabled ? 1 : 0);
        PlayerPrefs.Save();
    }

    private static bool IsVirtualCableName(string name)
    {
        foreach (var hint in VirtualCableNameHints)
        {
            if (name.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }

        return false;
    }

    private static string ReadUtf8(byte[] nullTerminated)
    {
        int length = Array.IndexOf(nullTerminated, (byte)0);
        // With no zero byte, the whole buffer is decoded. A terminator at index 3 yields the first
        // three bytes.
        return Encoding.UTF8.GetString(nullTerminated, 0, length < 0 ? nullTerminated.Length : length);
    }
}
