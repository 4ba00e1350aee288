/*
 * Loads the mod under BepInEx. Awake binds both settings groups, loads assets, switches the
 * ragdoll layers on, watches the config file, applies every Harmony patch in this assembly and, if
 * the dev settings ask for it, starts the armor census and the autopilot. FileSystemWatcher events
 * arrive on a worker thread, so the handler only sets a volatile flag, and Update reloads the
 * config on the main thread. OnDestroy undoes the setup: patches, watcher, bodies, layers, gore
 * and assets.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FistVR;
using HarmonyLib;
using HumanoidSoldier.Dev;
using HumanoidSoldier.Soldier;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace HumanoidSoldier
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "jalvetia.humanoidsoldier";
        public const string Name = "Humanoid Soldier";
        public const string Version = "1.0.0";

        internal static Plugin Instance;
        internal static ManualLogSource Log;

        private Harmony _harmony;
        private FileSystemWatcher _configWatcher;
        private volatile bool _configChanged;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            DevSettings.Bind(Config);
            SoldierSettings.Bind(Config);
            SoldierAssets.Load();
            SoldierRagdoll.Layers(true);

            // Watches the config file's folder, filtered to that one file name.
            _configWatcher = new FileSystemWatcher(
                Path.GetDirectoryName(Config.ConfigFilePath),
                Path.GetFileName(Config.ConfigFilePath));
            // Only raises the flag here; the reload itself waits for Update.
            _configWatcher.Changed += (sender, args) => { _configChanged = true; };
            _configWatcher.EnableRaisingEvents = true;

            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);

            if (DevSettings.EnableDumps.Value)
                StartCoroutine(ArmorCensus.Run());
            // An empty scene name turns the autopilot off.
            if (DevSettings.AutopilotScene.Value != "")
                gameObject.AddComponent<Autopilot>();

            Log.LogInfo(Name + " " + Version + " loaded");
        }

        private void Start()
        {
            // GetPatchInfo returns null for an unpatched method, which is logged as zero
            // postfixes.
            var start = Harmony.GetPatchInfo(AccessTools.Method(typeof(Sosig), "Start"));
            Log.LogInfo("Sosig.Start postfixes: " + (start != null ? start.Postfixes.Count : 0));
        }

        private void Update()
        {
            if (_configChanged)
            {
                // The flag is cleared before reloading, so a change that lands during the reload
                // still triggers one more reload.
                _configChanged = false;
                Config.Reload();
            }
        }

        private void OnDestroy()
        {
            // The null checks cover an Awake that threw before these objects were created.
            _harmony?.UnpatchSelf();
            _configWatcher?.Dispose();
            SoldierBody.DestroyAll();
            SoldierRagdoll.Layers(false);
            SoldierGore.Unload();
            SoldierAssets.Unload();
        }
    }
}
