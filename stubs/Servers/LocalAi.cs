// Stand-in for the local AI servers that RM_LocalAiProcessManager starts: llama.cpp's llama-server (OpenAI-compatible
// /v1/chat/completions) and whisper.cpp's whisper-server (/inference), both with GET /health, served by the backend's
// listener on the host and ports RM_LocalAiSettings names (serverHost, llmPort, sttPort). No model runs: whisper
// "hears" the WAV it is sent (its length and its voiced parts), llama picks from the lists in the prompt it is sent.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public sealed partial class Backend
    {
        /// <summary>The port answered as llama-server (0: none).</summary>
        public int LlmPort { get; private set; }

        /// <summary>The port answered as whisper-server (0: none).</summary>
        public int SttPort { get; private set; }

        /// <summary>Also answers as llama-server on llmPort and as whisper-server on sttPort of that host.</summary>
        public void ServeLocalAi(string host, int llmPort, int sttPort)
        {
            LlmPort = llmPort;
            SttPort = sttPort;
            listener.Prefixes.Add($"http://{host}:{llmPort}/");
            listener.Prefixes.Add($"http://{host}:{sttPort}/");
        }

        private Reply HandleLocalAi(Request request)
        {
            if (request.Method == "GET" && request.Path == "/health") return Reply.Json(200, new JObject { ["status"] = "ok" });
            if (request.Port == SttPort && request.Method == "POST" && request.Path == "/inference") return Transcribe(request);
            if (request.Port == LlmPort && request.Method == "POST" && request.Path == "/v1/chat/completions") return Complete(request);
            return Reply.Json(404, new JObject { ["error"] = new JObject { ["code"] = 404, ["message"] = "File Not Found", ["type"] = "not_found_error" } });
        }

        // ---- whisper-server ---------------------------------------------------------------------------------

        /// <summary>
        /// POST /inference (multipart/form-data: file, language...): {"text": ...}. The transcript is what the WAV holds:
        /// its length and the number of voiced parts (20 ms frames at or above -34 dBFS RMS; a pause of 200 ms or more
        /// starts a new part), in Japanese when the language field is "ja", else in English; silence gives "".
        /// </summary>
        private static Reply Transcribe(Request request)
        {
            var fields = FormParts(request);
            if (!fields.TryGetValue("file", out var wav)) return Reply.Json(400, new JObject { ["error"] = "no 'file' field in the request" });
            var samples = MonoPcm16(wav, out var rate);
            if (samples == null) return Reply.Json(400, new JObject { ["error"] = "failed to read audio data" });

            const int gapFrames = 10;
            int frame = Math.Max(1, rate / 50), parts = 0, quiet = gapFrames;
            for (var at = 0; at + frame <= samples.Length; at += frame)
            {
                double energy = 0;
                for (var i = at; i < at + frame; i++) energy += samples[i] * samples[i];
                if (Math.Sqrt(energy / frame) < 0.02) { quiet++; continue; }
                if (quiet >= gapFrames) parts++;
                quiet = 0;
            }
            var seconds = (samples.Length / (double)rate).ToString("0.0", CultureInfo.InvariantCulture);
            var language = fields.TryGetValue("language", out var value) ? Encoding.UTF8.GetString(value) : "en";
            var text = parts == 0 ? "" : language == "ja" ? $"{seconds}秒の発話（{parts}区間）" : $"{seconds} seconds of speech in {parts} part(s)";
            return Reply.Json(200, new JObject { ["text"] = text });
        }

        /// <summary>The parts of a multipart/form-data body by field name.</summary>
        private static Dictionary<string, byte[]> FormParts(Request request)
        {
            var parts = new Dictionary<string, byte[]>();
            var type = request.Headers["Content-Type"] ?? "";
            var at = type.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (at < 0) return parts;
            var delimiter = Encoding.ASCII.GetBytes("\r\n--" + type.Substring(at + 9).Trim('"'));
            var raw = Encoding.ASCII.GetBytes("\r\n").Concat(request.Raw).ToArray();
            for (var start = raw.AsSpan().IndexOf(delimiter); start >= 0;)
            {
                var headerStart = start + delimiter.Length + 2;
                var length = headerStart < raw.Length ? raw.AsSpan(headerStart).IndexOf(delimiter) : -1;
                if (length < 0) break;
                var headerLength = raw.AsSpan(headerStart, length).IndexOf("\r\n\r\n"u8);
                if (headerLength < 0) break;
                var name = Regex.Match(Encoding.UTF8.GetString(raw, headerStart, headerLength), "name=\"([^\"]*)\"").Groups[1].Value;
                parts[name] = raw.AsSpan(headerStart + headerLength + 4, length - headerLength - 4).ToArray();
                start = headerStart + length;
            }
            return parts;
        }

        /// <summary>The samples of a PCM16 WAV, channels averaged, or null when it is not one.</summary>
        private static float[] MonoPcm16(byte[] wav, out int rate)
        {
            rate = 0;
            int channels = 0, bits = 0;
            if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE") return null;
            for (var at = 12; at + 8 <= wav.Length;)
            {
                var id = Encoding.ASCII.GetString(wav, at, 4);
                int size = BitConverter.ToInt32(wav, at + 4), body = at + 8;
                if (id == "fmt " && size >= 16)
                {
                    channels = BitConverter.ToInt16(wav, body + 2);
                    rate = BitConverter.ToInt32(wav, body + 4);
                    bits = BitConverter.ToInt16(wav, body + 14);
                }
                else if (id == "data" && bits == 16 && channels > 0 && rate > 0)
                {
                    var samples = new float[Math.Min(size, wav.Length - body) / (2 * channels)];
                    for (var i = 0; i < samples.Length; i++)
                    {
                        for (var c = 0; c < channels; c++) samples[i] += BitConverter.ToInt16(wav, body + (i * channels + c) * 2) / 32768f / channels;
                    }
                    return samples;
                }
                at = body + size + (size & 1);
            }
            return null;
        }

        // ---- llama-server -----------------------------------------------------------------------------------

        /// <summary>
        /// POST /v1/chat/completions: one choice whose content is the JSON the system prompt asks for, chosen from the
        /// prompt's own lists by the longest text they share with the user's words. An expression prompt ("- key: meaning"
        /// under a header naming キー, "- id: usage" under one naming ID) gives {"expression","video"}: the expression that
        /// shares most with the latest utterance, else the first; the video likewise, else "", never one whose usage
        /// shares text with the 「terms」 of a rule that says 選ばない. A classification prompt ("X: description" lines,
        /// the user's 用途「...」) gives {"choice": the letter whose line shares most with the usage, else D}.
        /// </summary>
        private static Reply Complete(Request request)
        {
            var messages = (request.Json?["messages"] as JArray)?.OfType<JObject>().ToList();
            if (messages == null || messages.Count == 0)
            {
                return Reply.Json(400, new JObject { ["error"] = new JObject { ["code"] = 400, ["message"] = "'messages' is required", ["type"] = "invalid_request_error" } });
            }
            var system = string.Join("\n", messages.Where(m => (string)m["role"] == "system").Select(m => (string)m["content"]));
            var user = messages.LastOrDefault(m => (string)m["role"] == "user")?["content"]?.ToString() ?? "";
            var usage = Regex.Match(user, "用途「(.*)」");
            var categories = Regex.Matches(system, @"^([A-Z]): (.+)$", RegexOptions.Multiline);
            JObject answer;
            if (usage.Success && categories.Count > 0)
            {
                var best = Best(categories.Select(c => (c.Groups[1].Value, c.Groups[2].Value)), usage.Groups[1].Value);
                answer = new JObject { ["choice"] = best ?? (categories.Any(c => c.Groups[1].Value == "D") ? "D" : categories[0].Groups[1].Value) };
            }
            else
            {
                var latest = Regex.Match(user, "最新の発話:\n(.*?)(\n\n|$)", RegexOptions.Singleline);
                var utterance = latest.Success ? latest.Groups[1].Value : user;
                var expressions = ListUnder(system, "キー");
                var avoided = system.Split('\n').Where(line => line.Contains("選ばない"))
                    .SelectMany(line => Regex.Matches(line, "「([^」]+)」").Select(m => m.Groups[1].Value)).ToList();
                var videos = ListUnder(system, "ID").Where(v => avoided.All(term => Shared(v.Text, term) == 0));
                answer = new JObject
                {
                    ["expression"] = Best(expressions, utterance) ?? expressions.Select(e => e.Key).FirstOrDefault() ?? "",
                    ["video"] = Best(videos, utterance) ?? "",
                };
            }
            return Reply.Json(200, new JObject
            {
                ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                ["object"] = "chat.completion",
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["model"] = (string)request.Json["model"] ?? "llama-server",
                ["choices"] = new JArray(new JObject
                {
                    ["index"] = 0,
                    ["message"] = new JObject { ["role"] = "assistant", ["content"] = answer.ToString(Newtonsoft.Json.Formatting.None) },
                    ["finish_reason"] = "stop",
                }),
            });
        }

        /// <summary>The "- key: text" lines of the prompt section whose header line names the word.</summary>
        private static List<(string Key, string Text)> ListUnder(string prompt, string headerWord)
        {
            var items = new List<(string, string)>();
            var inSection = false;
            foreach (var line in prompt.Split('\n'))
            {
                if (!line.StartsWith("- ")) inSection = line.Contains(headerWord);
                else if (inSection)
                {
                    var colon = line.IndexOf(": ", StringComparison.Ordinal);
                    items.Add(colon < 0 ? (line.Substring(2).Trim(), "") : (line.Substring(2, colon - 2).Trim(), line.Substring(colon + 2).Trim()));
                }
            }
            return items;
        }

        /// <summary>The key of the first item that shares the most text (its key and text) with the words, or null when none shares any.</summary>
        private static string Best(IEnumerable<(string Key, string Text)> items, string words)
        {
            string best = null;
            var bestScore = 0;
            foreach (var (key, text) in items)
            {
                var score = Shared(key + " " + text, words);
                if (score > bestScore) (best, bestScore) = (key, score);
            }
            return best;
        }

        /// <summary>
        /// The length of the longest text both share (case aside) that means something on its own: two characters or more
        /// of which one is not hiragana, a space or punctuation (particles alone do not count), or one kanji followed by
        /// hiragana in both (a word's stem whatever its ending: 怒る, 怒りたい); 0 when there is none.
        /// </summary>
        private static int Shared(string a, string b)
        {
            static bool Hiragana(char c) => c >= '\u3040' && c <= '\u309F';
            a = a.ToLowerInvariant();
            b = b.ToLowerInvariant();
            var run = new int[b.Length + 1];
            var best = 0;
            for (var i = 1; i <= a.Length; i++)
            {
                for (var j = b.Length; j >= 1; j--)
                {
                    run[j] = a[i - 1] == b[j - 1] ? run[j - 1] + 1 : 0;
                    if (run[j] <= best) continue;
                    if (run[j] >= 2 ? a.Substring(i - run[j], run[j]).Any(c => char.IsLetterOrDigit(c) && !Hiragana(c))
                        : a[i - 1] >= '\u4E00' && a[i - 1] <= '\u9FFF' && i < a.Length && Hiragana(a[i]) && j < b.Length && Hiragana(b[j])) best = run[j];
                }
            }
            return best;
        }
    }
}
