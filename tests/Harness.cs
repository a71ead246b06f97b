using System;
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using PrefabHammer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A fresh world from the start program, as a new user gets it: the plug-in's static state and
    /// patches from an earlier world are reset first, and the output is captured.
    /// </summary>
    public sealed class Harness : IDisposable
    {
        private static readonly TextWriter s_console = Console.Out;
        private readonly StringWriter m_out = new StringWriter();
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "ph-" + Guid.NewGuid().ToString("N"));
        public readonly World World;
        public readonly Commands Commands;

        public Harness(string name = "Builder", string mods = null, string config = null)
        {
            new Harmony("com.prefabhammer").UnpatchAll("com.prefabhammer");
            foreach (Type t in typeof(PrefabHammerPlugin).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters))
            {
                t.TypeInitializer?.Invoke(null, null);
            }
            if (config != null)
            {
                Directory.CreateDirectory(ConfigDir);
                File.WriteAllText(Path.Combine(ConfigDir, "com.prefabhammer.cfg"), config);
            }
            Console.SetOut(m_out);
            World = new World(Dir, name, mods?.Split(','));
            Commands = new Commands(World);
        }

        public string ConfigDir => Path.Combine(Dir, "BepInEx", "config");
        public string BlueprintsDir => Path.Combine(ConfigDir, "PrefabHammer", "Blueprints");

        /// <summary>Runs the command lines and returns what they printed.</summary>
        public string Run(params string[] lines)
        {
            int start = m_out.GetStringBuilder().Length;
            foreach (string line in lines)
            {
                Commands.Run(line);
            }
            return m_out.ToString().Substring(start);
        }

        public void Dispose()
        {
            Console.SetOut(s_console);
            Directory.Delete(Dir, true);
        }
    }
}
