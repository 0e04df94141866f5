/*
 * Runs the plug-in in the stand-in game as the example does, one world a test: a fresh
 * configuration folder (with any cfg text the test gives), the plug-in loaded by World, the
 * console captured, and everything unloaded afterwards, which removes the plug-in's patches.
 * Harmony patches, the game's singletons and Launch.Instance are process-wide, so tests run one
 * at a time.
 */
using System;
using System.IO;
using System.Threading;
using BepInEx;
using TelmeVia.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelmeVia.Tests
{
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// The test runner blocks pool threads while a test runs; enough of them keep the
        /// plug-in's frame solves from waiting for the pool to grow.
        /// </summary>
        static Host()
        {
            ThreadPool.SetMinThreads(8, 8);
        }

        private readonly TextWriter console = Console.Out;
        private readonly StringWriter log = new StringWriter();

        public Host(string config = "")
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "telmevia-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Paths.ConfigPath);
            if (config.Length > 0) File.WriteAllText(ConfigFile, config);
            Console.SetOut(log);
            World = new World(TextWriter.Null);
        }

        public World World { get; }
        internal Config.BetterBuildConfig Settings { get { return World.Plugin.Settings; } }
        public string Log { get { return log.ToString(); } }
        public string ConfigFile { get { return Path.Combine(Paths.ConfigPath, Launch.PluginGuid + ".cfg"); } }

        public void Run(params string[] lines)
        {
            World.Run(lines);
        }

        public void Dispose()
        {
            World.Dispose();
            Console.SetOut(console);
            Directory.Delete(Paths.ConfigPath, true);
        }
    }
}
