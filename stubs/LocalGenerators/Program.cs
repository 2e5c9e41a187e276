// Stand-in for the local generator executables that StreamingAssets would ship: tarot_sd15_lora.exe (a Stable
// Diffusion 1.5 + LoRA tarot image generator) and gemma_textgen.exe (a Gemma text model). Installed under those names,
// it does the plain work from its arguments: the tarot mode writes base_/hq_ PNGs (through StbImageWriteSharp) with
// their JSON metadata into ./out_tarot_vocab, or a fail_*.json for bad arguments; `--mode text` writes the --out file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using StbImageWriteSharp;

/// <summary>
/// Dispatches on --mode after reading each --name and the value that follows it; a flag followed by
/// another flag gets an empty value, which Get treats as unset. Unlike a Gemma model, text mode
/// writes back only the first max_tokens words of the prompt. Unlike a diffusion model, tarot mode
/// fills each card with one flat colour, hashed from the prompt, palette and seed plus index,
/// inside a dark border, and saves that same image as both base and hq.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith("--")) options[args[i].Substring(2)] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "";
        }
        return Get(options, "mode", "t2i") == "text" ? Text(options) : Tarot(options);
    }

    private static string Get(Dictionary<string, string> options, string key, string fallback) =>
        options.TryGetValue(key, out var value) && value.Length > 0 ? value : fallback;

    private static int Text(Dictionary<string, string> options)
    {
        var maxTokens = int.Parse(Get(options, "max_tokens", "256"));
        var words = Get(options, "prompt", "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(maxTokens);
        var text = "Gemma stand-in: " + string.Join(" ", words);
        File.WriteAllText(Get(options, "out", "out_text.txt"), text);
        Console.WriteLine(text);
        return 0;
    }

    private static int Tarot(Dictionary<string, string> options)
    {
        var outDir = Directory.CreateDirectory("out_tarot_vocab").FullName;
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmssfff");
        var seed = int.Parse(Get(options, "seed", Random.Shared.Next().ToString()));
        var size = Get(options, "size", "512x768").Split('x');
        if (size.Length != 2 || !int.TryParse(size[0], out var w) || !int.TryParse(size[1], out var h) || w <= 0 || h <= 0)
        {
            var fail = new Dictionary<string, object>
            {
                ["status"] = "error", ["error_stage"] = "args", ["seed"] = seed, ["index"] = 0,
                ["exception_type"] = "ValueError", ["exception_message"] = "bad --size: " + Get(options, "size", ""), ["device"] = "stand-in",
            };
            File.WriteAllText(Path.Combine(outDir, $"fail_{stamp}_0.json"), JsonSerializer.Serialize(fail));
            Console.Error.WriteLine("bad --size: " + Get(options, "size", ""));
            return 2;
        }
        var title = Get(options, "title", "");
        var prompt = string.Join(", ", new[] { "tarot card", title, Get(options, "adjectives", "") + " " + Get(options, "noun", ""), Get(options, "tails", "") }
            .Select(p => p.Trim()).Where(p => p.Length > 0));
        var batch = int.Parse(Get(options, "batch", "1"));
        for (var index = 0; index < batch; index++)
        {
            // The card: a field coloured from the prompt and seed, inside a dark frame.
            var hash = (uint)HashCode.Combine(prompt, Get(options, "palette", ""), seed + index);
            var pixels = new byte[w * h * 4];
            for (var y = 0; y < h; y++)
            {
                for (var x = 0; x < w; x++)
                {
                    var edge = x < w / 16 || y < w / 16 || x >= w - w / 16 || y >= h - w / 16;
                    var p = (y * w + x) * 4;
                    pixels[p] = edge ? (byte)20 : (byte)(hash & 0xff);
                    pixels[p + 1] = edge ? (byte)20 : (byte)(hash >> 8 & 0xff);
                    pixels[p + 2] = edge ? (byte)20 : (byte)(hash >> 16 & 0xff);
                    pixels[p + 3] = 255;
                }
            }
            foreach (var variant in new[] { "base", "hq" })
            {
                var png = Path.Combine(outDir, $"{variant}_{stamp}_{index}.png");
                using (var stream = File.Create(png)) new ImageWriter().WritePng(pixels, w, h, ColorComponents.RedGreenBlueAlpha, stream);
                var meta = new Dictionary<string, object>
                {
                    ["image_path"] = png, ["variant"] = variant, ["seed"] = seed + index, ["index"] = index, ["prompt"] = prompt,
                    ["title"] = title, ["numeral"] = Get(options, "numeral", ""), ["frame"] = Get(options, "frame", ""),
                    ["palette"] = Get(options, "palette", ""), ["subject_mode"] = Get(options, "subject_mode", ""),
                    ["noun"] = Get(options, "noun", ""), ["size_w"] = w, ["size_h"] = h, ["upscale"] = 1, ["device"] = "stand-in",
                };
                File.WriteAllText(Path.ChangeExtension(png, ".json"), JsonSerializer.Serialize(meta));
                Console.WriteLine("saved: " + png);
            }
        }
        return 0;
    }
}
