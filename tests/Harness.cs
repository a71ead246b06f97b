using System;
using System.IO;
using System.Linq;
using System.Reflection;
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
        private static System.Collections.Generic.Dictionary<FieldInfo, object> s_initial;
        private readonly StringWriter m_out = new StringWriter();
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "ph-" + Guid.NewGuid().ToString("N"));
        public readonly World World;
        public readonly Commands Commands;

        public Harness(string name = "Builder", string mods = null, string config = null)
        {
            new Harmony("com.prefabhammer").UnpatchAll("com.prefabhammer");
            s_initial ??= typeof(PrefabHammerPlugin).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters)
                .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(f => !f.IsLiteral && !f.IsInitOnly).ToDictionary(f => f, f => f.GetValue(null));
            foreach (var field in s_initial)
            {
                field.Key.SetValue(null, field.Value);
                field.Value?.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(field.Value, null);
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

        public string Output => m_out.ToString();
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

        /// <summary>Builds a wood floor at the origin and a wall beside it turned 90 degrees, and saves them as a blueprint.</summary>
        public string SaveHut(string name = "Hut")
        {
            return Run("build wood_floor 0 0 0", "build wood_wall 1 1 0 90", "hover 1", "press K", "type " + name, "press Return", "click Close", "hover none");
        }

        public void Dispose()
        {
            Console.SetOut(s_console);
            Directory.Delete(Dir, true);
        }
    }
}
