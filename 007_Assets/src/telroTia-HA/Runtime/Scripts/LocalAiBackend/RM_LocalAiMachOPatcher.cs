/*
 * Patches macOS binaries in place and runs the helper tools around that patching.
 * RewriteHomebrewPrefixes and ValidateMacOsMinimumVersionTree both walk a file through
 * EnumerateSlices, which finds each 64-bit Mach-O header in a thin or fat file, and
 * EnumerateLoadCommands, which steps through that header's load commands with bounds checks. The
 * rewrite edits dylib path strings inside their existing command space, and AdHocCodesign re-signs
 * through RunTool, which captures tool output under a timeout. Files that are not Mach-O yield no
 * slices, so both walkers pass over them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Debug = UnityEngine.Debug;

/// <summary>
/// macOS 向けローカルAIバイナリの後処理。Homebrew bottle の Mach-O に埋め込まれた
/// <c>@@HOMEBREW_PREFIX@@</c> / <c>@@HOMEBREW_CELLAR@@</c> の参照を同梱配置（bin/ と lib/）向けの
/// <c>@loader_path</c> 相対に書き換え、ad-hoc 署名・実行権付与・最小 OS 版数の検証を行う。
/// </summary>
public static class RM_LocalAiMachOPatcher
{
    private const uint MhMagic64 = 0xFEEDFACF;
    private const uint FatMagic = 0xCAFEBABE;
    private const uint LcIdDylib = 0x0D;
    private const uint LcLoadDylib = 0x0C;
    private const uint LcLoadWeakDylib = 0x80000018;
    private const uint LcReexportDylib = 0x8000001F;
    private const uint LcVersionMinMacOsx = 0x24;
    private const uint LcBuildVersion = 0x32;
    private const string HomebrewPlaceholder = "@@HOMEBREW_";
    private const int DefaultToolTimeoutMs = 600000;

    /// <summary>ファイルに実行権（u+x g+x o+x）を付与する。Windows では何もしない。</summary>
    public static void EnsureExecutableBit(string path)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || !File.Exists(path))
        {
            return;
        }

        // The current mode is OR-ed with the three execute bits, so existing read and write
        // permissions are kept.
        UnixFileMode mode = File.GetUnixFileMode(path);
        File.SetUnixFileMode(path, mode | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
    }

    /// <summary>
    /// Mach-O（fat を含む）の dylib 参照と自身の install name のうち Homebrew プレフィックスを指すものを、
    /// bin 配下なら <c>@loader_path/../lib/</c>、lib 配下なら <c>@loader_path/</c> + ファイル名へ書き換える。
    /// 書き換えた参照の数を返す（Mach-O でなければ 0）。
    /// </summary>
    public static int RewriteHomebrewPrefixes(string path, bool isBin)
    {
        byte[] bytes = File.ReadAllBytes(path);
        int rewritten = 0;
        foreach (int sliceOffset in EnumerateSlices(bytes))
        {
            foreach ((uint cmd, int cmdOffset, int cmdSize) in EnumerateLoadCommands(bytes, sliceOffset))
            {
                if (cmd != LcIdDylib && cmd != LcLoadDylib && cmd != LcLoadWeakDylib && cmd != LcReexportDylib)
                {
                    continue;
                }

                // The dylib name's offset is stored at byte 8 of the command, relative to its
                // start; capacity is the room from the name to the command's end.
                int nameOffset = cmdOffset + (int)ReadUInt32(bytes, cmdOffset + 8, false);
                int capacity = cmdOffset + cmdSize - nameOffset;
                string name = ReadCString(bytes, nameOffset, capacity);
                if (!name.StartsWith(HomebrewPlaceholder, StringComparison.Ordinal))
                {
                    continue;
                }

                // Example: "@@HOMEBREW_PREFIX@@/opt/foo/lib/libfoo.1.dylib" in a bin file becomes
                // "@loader_path/../lib/libfoo.1.dylib"; only the file name is kept.
                string replacement = (isBin ? "@loader_path/../lib/" : "@loader_path/") + Path.GetFileName(name);
                byte[] encoded = Encoding.UTF8.GetBytes(replacement);
                // The new string plus its terminating zero must fit in the old space, because the
                // command cannot grow without shifting every later byte.
                if (encoded.Length + 1 > capacity)
                {
                    Debug.LogWarning($"[LocalAI] Mach-O 参照を書き換える領域が足りません: {path} : {name}");
                    continue;
                }

                // The whole old field is zeroed first so no tail of a longer old path survives
                // after the new terminator.
                Array.Clear(bytes, nameOffset, capacity);
                Buffer.BlockCopy(encoded, 0, bytes, nameOffset, encoded.Length);
                rewritten++;
            }
        }

        if (rewritten > 0)
        {
            // Files with nothing to rewrite are not written, so they are left exactly as they
            // were.
            File.WriteAllBytes(path, bytes);
        }
        return rewritten;
    }

    /// <summary>書き換えで無効になった署名を ad-hoc 署名で付け直す（macOS のみ）。</summary>
    public static void AdHocCodesign(string path)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return;
        }

        // "--sign -" asks codesign for an ad-hoc identity, and --force replaces the signature the
        // rewrite invalidated.
        if (!RunTool("/usr/bin/codesign", $"--force --sign - \"{path}\"", out string output))
        {
            Debug.LogWarning($"[LocalAI] ad-hoc 署名に失敗: {path} : {output}");
        }
    }

    public static bool RunTool(string exe, string args, out string output)
    {
        return RunTool(exe, args, null, DefaultToolTimeoutMs, out output);
    }

    /// <summary>外部ツールを実行し、終了コード 0 なら true。output は標準出力と標準エラーを合わせたもの。</summary>
    public static bool RunTool(string exe, string args, string workDir, int timeoutMs, out string output)
    {
        var log = new StringBuilder();
        try
        {
            var info = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = string.IsNullOrEmpty(workDir) ? string.Empty : workDir
            };
            using (var process = new Process { StartInfo = info })
            {
                // Output and error lines arrive on separate threads, so every append and the final
                // read lock the shared builder.
                process.OutputDataReceived += (_, e) => { if (e.Data != null) { lock (log) { log.AppendLine(e.Data); } } };
                process.ErrorDataReceived += (_, e) => { if (e.Data != null) { lock (log) { log.AppendLine(e.Data); } } };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (!process.WaitForExit(timeoutMs))
                {
                    // Kill(true) also ends the process's child processes, and the returned output
                    // gets a timeout note appended.
                    process.Kill(true);
                    lock (log) { output = log.ToString() + $"\n(timeout {timeoutMs} ms)"; }
                    Debug.LogWarning($"[LocalAI] ツールがタイムアウトしました: {exe} {args}");
                    return false;
                }
                // The untimed WaitForExit waits until the redirected streams are read to the end,
                // so the last lines are in the log.
                process.WaitForExit();
                lock (log) { output = log.ToString(); }
                if (process.ExitCode != 0)
                {
                    Debug.LogWarning($"[LocalAI] ツールが失敗しました (exit={process.ExitCode}): {exe} {args}\n{output}");
                    return false;
                }
                return true;
            }
        }
        catch (Exception e)
        {
            // Start failures, such as a missing executable, come back as false with the exception
            // message as output instead of throwing.
            output = e.Message;
            Debug.LogWarning($"[LocalAI] ツールを起動できません: {exe} : {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// dir 配下の全 Mach-O について、LC_BUILD_VERSION / LC_VERSION_MIN_MACOSX の最小 OS 版数が minimum 以下かを検証する。
    /// 違反があれば problems に 1 行ずつ列挙して false。
    /// </summary>
    public static bool ValidateMacOsMinimumVersionTree(string dir, Version minimum, out string problems)
    {
        var report = new StringBuilder();
        // Version(11, 0) has Build -1, which would make a binary with minos 11.0.0 compare
        // greater; clamping Build to 0 turns the floor into 11.0.0.
        var floor = new Version(minimum.Major, minimum.Minor, Math.Max(0, minimum.Build));
        foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
        {
            byte[] bytes = File.ReadAllBytes(file);
            foreach (int sliceOffset in EnumerateSlices(bytes))
            {
                foreach ((uint cmd, int cmdOffset, _) in EnumerateLoadCommands(bytes, sliceOffset))
                {
                    if (cmd != LcBuildVersion && cmd != LcVersionMinMacOsx)
                    {
                        continue;
                    }

                    // build_version_command: cmd, cmdsize, platform, minos / version_min_command: cmd, cmdsize, version
                    uint packed = ReadUInt32(bytes, cmdOffset + (cmd == LcBuildVersion ? 12 : 8), false);
                    // The version is packed as 16 bits major, 8 bits minor, 8 bits patch; example:
                    // 0x000D0300 reads as 13.3.0.
                    var minOs = new Version((int)(packed >> 16), (int)((packed >> 8) & 0xFF), (int)(packed & 0xFF));
                    if (minOs > floor)
                    {
                        report.AppendLine($"{Path.GetFileName(file)}: minos {minOs} > {floor}");
                    }
                }
            }
        }

        problems = report.ToString();
        return problems.Length == 0;
    }

    /// <summary>64bit Mach-O 本体の先頭オフセット。fat なら各アーキテクチャ分、Mach-O でなければ無し。</summary>
    private static IEnumerable<int> EnumerateSlices(byte[] bytes)
    {
        if (bytes.Length < 32)
        {
            yield break;
        }

        // The 64-bit magic is read in the host's byte order, the fat magic and fat table as
        // big-endian.
        if (ReadUInt32(bytes, 0, false) == MhMagic64)
        {
            yield return 0;
        }
        else if (ReadUInt32(bytes, 0, true) == FatMagic)
        {
            uint count = ReadUInt32(bytes, 4, true);
            for (int i = 0; i < count; i++)
            {
                // fat_arch: cputype, cpusubtype, offset, size, align（ビッグエンディアン）
                int offset = (int)ReadUInt32(bytes, 8 + i * 20 + 8, true);
                // Each fat_arch entry is 20 bytes after the 8-byte fat header, with offset as its
                // third field, so entry 1's offset is read at byte 36; offsets not pointing at a
                // 64-bit header are skipped.
                if (offset + 32 <= bytes.Length && ReadUInt32(bytes, offset, false) == MhMagic64)
                {
                    yield return offset;
                }
            }
        }
    }

    private static IEnumerable<(uint cmd, int offset, int size)> EnumerateLoadCommands(byte[] bytes, int sliceOffset)
    {
        // mach_header_64: magic, cputype, cpusubtype, filetype, ncmds, sizeofcmds, flags, reserved
        uint ncmds = ReadUInt32(bytes, sliceOffset + 16, false);
        // Load commands start right after the 32-byte header; ncmds comes from byte 16 of that
        // header.
        int offset = sliceOffset + 32;
        for (int i = 0; i < ncmds && offset + 8 <= bytes.Length; i++)
        {
            uint cmd = ReadUInt32(bytes, offset, false);
            int size = (int)ReadUInt32(bytes, offset + 4, false);
            // A command shorter than its own 8-byte cmd and cmdsize, or one running past the file,
            // ends the walk for this slice rather than throwing.
            if (size < 8 || offset + size > bytes.Length)
            {
                yield break;
            }
            yield return (cmd, offset, size);
            offset += size;
        }
    }

    private static uint ReadUInt32(byte[] bytes, int offset, bool bigEndian)
    {
        // BitConverter follows the host's byte order, so little-endian fields read correctly only
        // on a little-endian host.
        return bigEndian
            ? (uint)(bytes[offset] << 24 | bytes[offset + 1] << 16 | bytes[offset + 2] << 8 | bytes[offset + 3])
            : BitConverter.ToUInt32(bytes, offset);
    }

    private static string ReadCString(byte[] bytes, int offset, int capacity)
    {
        // Stops at the first zero within capacity; with no zero, the whole capacity is decoded as
        // the name.
        int end = Array.IndexOf(bytes, (byte)0, offset, capacity);
        return Encoding.UTF8.GetString(bytes, offset, (end < 0 ? offset + capacity : end) - offset);
    }
}
