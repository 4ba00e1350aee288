using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FistVR;
using HumanoidSoldier.Dev;
using HumanoidSoldier.Soldier;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The engine state is global: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HumanoidSoldier.Tests
{
    // Starts the game stand-in with the plugin the way its start command does, in a fresh game folder, and steps frames.
    internal static class Game
    {
        public const float Frame = 1f / 60f;

        private static readonly StringWriter Output = new StringWriter();

        public static string Folder { get; private set; }
        public static GameObject Host { get; private set; }
        public static string Log { get { return Output.ToString(); } }
        public static string ConfigFile { get { return Path.Combine(Folder, "BepInEx", "config", Plugin.Guid + ".cfg"); } }

        // A new session: every object gone, the session's once-only dumps forgotten, and settings taken from
        // "Section.Key = value" lines written into the config file before the plugin loads.
        public static void Start(params string[] settings)
        {
            Engine.Reset();
            Engine.Errors.Clear();
            UnityEngine.Random.InitState(1);
            if (Folder != null) Directory.Delete(Folder, true);
            foreach (Type type in new[] { typeof(HierarchyDumper), typeof(EffectsDumper) })
                ((HashSet<string>)type.GetField("DumpedPrefabs", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            Folder = Path.Combine(Path.GetTempPath(), "hs-" + Guid.NewGuid().ToString("N"));
            if (settings.Length > 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
                File.WriteAllLines(ConfigFile, settings.SelectMany(s =>
                    new[] { "[" + s.Substring(0, s.IndexOf('.')) + "]", s.Substring(s.IndexOf('.') + 1) }));
            }
            Output.GetStringBuilder().Clear();
            Console.SetOut(TextWriter.Synchronized(Output));
            Host = Program.Start(Folder);
            Step();
        }

        public static void Step(int frames = 1, float delta = Frame)
        {
            for (int i = 0; i < frames; i++) Engine.Step(delta);
            Assert.Empty(Engine.Errors);
        }

        // Spawns the template's Sosig as Autopilot does and lets its Start run.
        public static Sosig Spawn(SosigEnemyID id, Vector3 position)
        {
            Sosig sosig = SosigSpawning.Spawn(IM.Instance.odicSosigObjsByID[id], position, Quaternion.LookRotation(Vector3.back), 1);
            Step();
            return sosig;
        }

        public static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-4f)
        {
            Assert.True(Vector3.Distance(expected, actual) <= tolerance, "expected " + expected.ToString("F4") + ", got " + actual.ToString("F4"));
        }

        public static T[] All<T>() where T : Object
        {
            return Object.FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        }

        public static SoldierPiece[] Pieces()
        {
            return All<SoldierPiece>();
        }

        public static SoldierPiece Piece(Sosig sosig)
        {
            return Pieces().Single(p => p.Carries(SosigLink.SosigBodyPart.Torso) && Vector3.Distance(p.transform.position, sosig.transform.position) < 0.01f);
        }

        public static Transform Bone(SoldierPiece piece, string name)
        {
            return piece.Bone(name);
        }

        // A setting saved into the config file while the game runs; the plugin reloads it on a frame after the
        // file watcher saw the change.
        public static void Save(string section, string key, string value, Func<bool> applied)
        {
            string[] lines = File.ReadAllLines(ConfigFile);
            string current = "";
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].StartsWith("[")) current = lines[i].Trim('[', ']');
                else if (current == section && lines[i].StartsWith(key + " =")) lines[i] = key + " = " + value;
            }
            File.WriteAllLines(ConfigFile, lines);
            for (int tries = 0; tries < 300 && !applied(); tries++)
            {
                System.Threading.Thread.Sleep(10);
                Step();
            }
            Assert.True(applied(), section + "." + key + " = " + value + " did not apply");
        }
    }
}
