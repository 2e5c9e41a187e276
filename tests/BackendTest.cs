using System;
using System.IO;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>A Player test with the stand-in servers on a loopback port of its own, the app's settings pointed at
    /// them, and what the program prints (OpenURL...) kept.</summary>
    public abstract class BackendTest : PlayerTest
    {
        /// <summary>
        /// Each test instance gets its own port, so a backend left over from an earlier test cannot
        /// answer this one's requests.
        /// </summary>
        protected readonly Servers.Backend backend = new Servers.Backend(Servers.Program.FreePort());
        protected readonly StringWriter console = new StringWriter();
        /// <summary>
        /// Captured before the Console.SetOut below, so that Dispose can put the real stdout back.
        /// </summary>
        private readonly TextWriter standardOutput = Console.Out;

        protected BackendTest()
        {
            // These are set before any test starts the app, because the settings take the backend
            // from the environment.
            Environment.SetEnvironmentVariable("ORIGIN_CLOUD_API_BASE_URL", backend.BaseUrl);
            Environment.SetEnvironmentVariable("ORIGIN_COGNITO_DOMAIN", backend.BaseUrl);
            Environment.SetEnvironmentVariable("ORIGIN_COGNITO_APP_CLIENT_ID", "app-client");
            // From here on, what the app prints, such as its OpenURL lines, lands in console for
            // the tests to search.
            Console.SetOut(console);
            // The tests click buttons by their Japanese labels, for example "同意してはじめる".
            RM_Locale.Set(RM_Language.Japanese);
        }

        public override void Dispose()
        {
            // The app's services keep their state for the process: let a notice fetch in flight end first.
            Engine.RunUntil(() => !RM_NoticeService.IsFetching, 10f);
            // The session, wallet and support ID are static and would otherwise carry into the
            // next test.
            RM_CognitoAuthSession.SignOut(false);
            RM_PointWallet.ClearForSignOut();
            RM_SupportId.Clear();
            // Stdout and the environment are restored before the backend stops and before the base
            // class tears down.
            Console.SetOut(standardOutput);
            foreach (var name in new[] { "ORIGIN_CLOUD_API_BASE_URL", "ORIGIN_COGNITO_DOMAIN", "ORIGIN_COGNITO_APP_CLIENT_ID" })
                Environment.SetEnvironmentVariable(name, null);
            backend.Dispose();
            base.Dispose();
        }

        /// <summary>Starts the app as `dotnet run --project Player` does; once the gate knows the backend's terms
        /// version, agrees to it.</summary>
        protected void StartApp(bool agree = true)
        {
            Player.Program.Start("Boot");
            // Both must hold: clicking before the gate knows the backend's terms version would
            // agree to the wrong version or find no button.
            Until(() => RM_TermsConsentService.EffectiveRequiredVersion == backend.TermsVersion && GameObject.Find("HomeCanvas/LegalConsentGate") != null);
            if (agree) Type("click 同意してはじめる");
        }

        /// <summary>Serves the local AI servers (llama-server, whisper-server) on free ports and points the shared
        /// RM_LocalAiSettings at them.</summary>
        protected void ServeLocalAi()
        {
            var settings = ScriptableObject.CreateInstance<RM_LocalAiSettings>();
            (settings.llmPort, settings.sttPort) = (Servers.Program.FreePort(), Servers.Program.FreePort());
            backend.ServeLocalAi(settings.serverHost, settings.llmPort, settings.sttPort);
            // The app reads the shared settings, so the servers started here are the ones it
            // calls.
            RM_LocalAiSettings.OverrideShared(settings);
        }

        /// <summary>Signs in through the stand-in Cognito, as the account button does.</summary>
        protected static void SignIn() => Assert.True(Await(RM_CognitoAuthSession.SignInAsync(Config(), default)));

        /// <summary>The app's backend settings, as its screens build them.</summary>
        protected static RM_CloudStreamingApiConfig Config() => RM_CloudStreamingSettings.Load().BuildApiConfig();

        /// <summary>Runs frames until the condition holds: 60 game seconds, and at least 30 real ones, for what the
        /// app waits on outside its frames (servers, files, threads).</summary>
        protected static void Until(Func<bool> condition)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // This first run covers up to 60 game seconds; the loop below keeps running in
            // 1-second slices until 30 real seconds have passed since the start.
            var held = Engine.RunUntil(condition, 60f);
            while (!held && clock.Elapsed.TotalSeconds < 30 && !Engine.QuitRequested) held = Engine.RunUntil(condition, 1f);
            // The test fails here if neither the game-time nor the real-time budget was enough, or
            // if the app asked to quit first.
            Assert.True(held, "timed out");
        }

        /// <summary>Runs frames until the task is done.</summary>
        protected static void Await(Cysharp.Threading.Tasks.UniTask task)
        {
            var awaiter = task.GetAwaiter();
            Until(() => awaiter.IsCompleted);
            // Rethrows the task's exception, so a failed task fails the test.
            awaiter.GetResult();
        }

        /// <summary>Runs frames until the task is done and returns its result.</summary>
        protected static T Await<T>(Cysharp.Threading.Tasks.UniTask<T> task)
        {
            var awaiter = task.GetAwaiter();
            Until(() => awaiter.IsCompleted);
            return awaiter.GetResult();
        }
    }
}
