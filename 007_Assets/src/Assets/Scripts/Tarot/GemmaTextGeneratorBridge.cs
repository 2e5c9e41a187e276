/*
 * Runs a text-generation executable from StreamingAssets with a model file and a prompt, and
 * returns the text it produced. GenerateAsync builds a quoted command line, deletes any old output
 * file and awaits ExternalProcessRunner. It then reads the output file, or the last non-blank line
 * of the process's stdout log when that file is missing or empty.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
public static class GemmaTextGeneratorBridge
{
    public sealed class TextGenResult
    {
        public string OutputText;
        public string OutputFilePath;
        public ExternalProcessRunner.ProcessResult Process;
    }
    public static async Task<TextGenResult> GenerateAsync(string prompt, string exeRelativePath = "gemma_textgen.exe", string modelRelativePath = "gemma-3n-E4B-it-Q4_K_M.gguf", int maxTokens = 256, float temperature = 0.70f, string outputFileName = "out_text.txt", int timeoutMs = 0, CancellationToken cancellation = default)
    {
        // A null, empty or whitespace-only prompt throws before any process starts.
        if (string.IsNullOrWhiteSpace(prompt)) throw new ArgumentNullException("prompt");
        string exePath = Path.Combine(Application.streamingAssetsPath, exeRelativePath);
        string workDir = Path.GetDirectoryName(exePath);
        // The model and output files sit beside the executable; StreamingAssets is used if the exe
        // path has no directory part.
        string modelPath = Path.Combine(workDir ?? Application.streamingAssetsPath, modelRelativePath);
        string outPath = Path.Combine(workDir ?? Application.streamingAssetsPath, outputFileName);
        // Temperature is clamped to 0..1 and printed with invariant culture, so the decimal
        // separator is always '.'. The paths only escape quotes, while the prompt goes through
        // EscapeForCli.
        string args = $"--mode text --model \"{modelPath.Replace("\"", "\\\"")}\" --max_tokens {Mathf.Max(1, maxTokens)} --temperature {Mathf.Clamp01(temperature).ToString(CultureInfo.InvariantCulture)} --out \"{outPath.Replace("\"", "\\\"")}\" --prompt \"{EscapeForCli(prompt)}\"";
        // Deleting the previous output keeps a stale result from being returned when this run
        // writes nothing.
        if (File.Exists(outPath)) File.Delete(outPath);
        var proc = await ExternalProcessRunner.RunAsync(exePath, args, workingDirectory: workDir, timeoutMs: timeoutMs, cancellation: cancellation);
        string text = TryReadOutFile(outPath);
        if (string.IsNullOrEmpty(text))
        {
            text = TryReadTail(proc.StdOutPath, maxLines: 64) ?? string.Empty;
        }
        return new TextGenResult { OutputText = text, OutputFilePath = File.Exists(outPath) ? outPath : null, Process = proc };
    }
    private static string EscapeForCli(string s)
    {
        // Line breaks become spaces so the prompt stays on one command line.
        s = s.Replace("\r", " ").Replace("\n", "  ");
        var sb = new StringBuilder(s.Length + 8);
        int backslashes = 0;
        foreach (char ch in s)
        {
            if (ch == '\\') { backslashes++; continue; }
            // Uses Windows command-line quoting: a backslash run before a quote is doubled plus
            // one, so one backslash then a quote becomes three backslashes then the quote. Other
            // backslashes pass through unchanged.
            if (ch == '"') sb.Append('\\', backslashes * 2 + 1);
            else sb.Append('\\', backslashes);
            backslashes = 0;
            sb.Append(ch);
        }
        // Trailing backslashes are doubled because the caller puts a closing quote right after
        // them.
        sb.Append('\\', backslashes * 2);
        return sb.ToString();
    }
    private static string TryReadOutFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            return File.ReadAllText(path, Encoding.UTF8);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[GemmaBridge] read out file failed: " + e.Message);
            return null;
        }
    }
    private static string TryReadTail(string logPath, int maxLines)
    {
        try
        {
            if (!File.Exists(logPath)) return null;
            var lines = File.ReadAllLines(logPath, Encoding.UTF8);
            if (lines.Length == 0) return string.Empty;
            // Scans from the end and returns only the last non-blank line, trimmed.
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                string t = lines[i].Trim();
                if (!string.IsNullOrEmpty(t)) return t;
            }
            return string.Empty;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[GemmaBridge] read log tail failed: " + e.Message);
            return null;
        }
    }
}
