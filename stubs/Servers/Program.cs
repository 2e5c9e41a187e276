// The stand-in servers as one console program: `dotnet run --project stubs/Servers -- [--port N] [--llm-port N]
// [--stt-port N] [--notices file.json] [--terms-version V]` serves the backend, Cognito, Meshy and the voice presets on
// 127.0.0.1, and llama-server and whisper-server on the ports RM_LocalAiSettings names (58081, 58082), until it is
// stopped (Ctrl+C), printing the settings that point the app at it, then each request it answers.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0, llmPort = 58081, sttPort = 58082;
            string noticesFile = null, termsVersion = null;
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--llm-port": llmPort = int.Parse(args[i + 1]); break;
                    case "--stt-port": sttPort = int.Parse(args[i + 1]); break;
                    case "--notices": noticesFile = args[i + 1]; break;
                    case "--terms-version": termsVersion = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine($"unknown option {args[i]}; options: --port N, --llm-port N, --stt-port N, --notices file.json, --terms-version V");
                        return 2;
                }
            }
            using var backend = new Backend(port > 0 ? port : FreePort());
            if (termsVersion != null) backend.TermsVersion = termsVersion;
            if (noticesFile != null) backend.AddNotices(JArray.Parse(File.ReadAllText(noticesFile)));
            backend.ServeLocalAi("127.0.0.1", llmPort, sttPort);
            backend.Logged += line => Console.WriteLine(line);
            Console.WriteLine($"backend on {backend.BaseUrl}; point the app at it with:");
            Console.WriteLine($"  ORIGIN_CLOUD_API_BASE_URL={backend.BaseUrl}");
            Console.WriteLine($"  ORIGIN_COGNITO_DOMAIN={backend.BaseUrl} ORIGIN_COGNITO_APP_CLIENT_ID=<any>");
            Console.WriteLine($"  ORIGIN_VOICE_PRESET_BASE_URL={backend.BaseUrl}/voice-presets/v1/");
            Console.WriteLine($"  RM_MeshySettings.baseUrl={backend.BaseUrl} MESHY_API_KEY=<any>");
            Console.WriteLine($"llama-server on 127.0.0.1:{llmPort}, whisper-server on 127.0.0.1:{sttPort} (RM_LocalAiSettings serverHost, llmPort, sttPort)");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }

        /// <summary>A loopback port no one listens on now.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
