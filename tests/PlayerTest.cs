using System;
using System.IO;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Each test starts the engine afresh, with a data folder of its own and the Player's scenes in the build.</summary>
    public abstract class PlayerTest : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so every test gets a fresh temporary
        /// folder.
        /// </summary>
        protected readonly string DataFolder = Directory.CreateTempSubdirectory("standin-test-").FullName;

        protected PlayerTest()
        {
            // The engine is reset before the scenes are registered, so they go into the fresh
            // engine.
            Engine.Reset(DataFolder);
            Player.Program.RegisterScenes();
        }

        /// <summary>Types console commands and returns what the console printed.</summary>
        protected static string Type(params string[] commands)
        {
            var output = new StringWriter();
            foreach (var command in commands) StandIn.Terminal.Execute(command, output);
            return output.ToString();
        }

        public virtual void Dispose()
        {
            Engine.Reset();
            // The folder is deleted recursively, along with everything the test wrote.
            Directory.Delete(DataFolder, true);
        }
    }
}
