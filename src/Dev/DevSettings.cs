/*
 * Holds the BepInEx config entries for debugging and autopilot options, created by Bind in the Dev
 * and Autopilot sections of the given config file. The fields stay null until Bind runs, and other
 * code reads their Value directly, so Bind has to come first.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace HumanoidSoldier.Dev
{
    // Development-only settings.
    internal static class DevSettings
    {
        /// <summary>
        /// Turns dump writing on; DumpDirectory chooses the folder, and empty means the default
        /// named in its description.
        /// </summary>
        public static ConfigEntry<bool> EnableDumps;
        public static ConfigEntry<string> DumpDirectory;
        /// <summary>
        /// Display toggles for comparing the soldier with the Sosig underneath it; their
        /// descriptions say most apply live.
        /// </summary>
        public static ConfigEntry<bool> ShowSosig;
        public static ConfigEntry<bool> ShowBody;
        public static ConfigEntry<bool> ShowBodyHitboxes;
        public static ConfigEntry<bool> ShowSosigHitboxes;
        public static ConfigEntry<bool> LooseJoints;
        /// <summary>
        /// Turning this off affects only Sosigs spawned afterwards, according to its description.
        /// </summary>
        public static ConfigEntry<bool> Soldiers;

        /// <summary>
        /// Autopilot.Start reads these entries as it reaches each step of the run.
        /// </summary>
        public static ConfigEntry<string> AutopilotScene;
        public static ConfigEntry<string> AutopilotEnemyIds;
        public static ConfigEntry<Vector3> AutopilotSpawnOffset;
        public static ConfigEntry<float> AutopilotRunSeconds;
        public static ConfigEntry<bool> AutopilotScreenshots;
        public static ConfigEntry<string> AutopilotInjuries;

        /// <summary>
        /// The section and key strings here are the names stored in the config file, so renaming
        /// one starts that entry back at its default.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            EnableDumps = config.Bind("Dev", "EnableDumps", false,
                "Write the armor census and Sosig hierarchy dumps");
            DumpDirectory = config.Bind("Dev", "DumpDirectory", "",
                "Folder for dumps; empty uses BepInEx/HumanoidSoldier/dumps");
            ShowSosig = config.Bind("Dev", "ShowSosig", false,
                "Draw the Sosig's own body and wearables see-through inside the soldier; applies live");
            ShowBody = config.Bind("Dev", "ShowBody", true,
                "Draw the soldier's body; turn off to see the hitboxes inside it; applies live");
            ShowBodyHitboxes = config.Bind("Dev", "ShowBodyHitboxes", false,
                "Draw the soldier's hitboxes see-through: flesh in green, armor shells in blue darkening with their tier, and copied armor plates in purple; applies live");
            ShowSosigHitboxes = config.Bind("Dev", "ShowSosigHitboxes", false,
                "Draw the Sosig's own solid colliders see-through, links in red and wearables in yellow; applies live");
            Soldiers = config.Bind("Dev", "Soldiers", true,
                "Show soldiers over eligible Sosigs; turn off to compare against vanilla Sosigs spawned after the change");
            LooseJoints = config.Bind("Dev", "LooseJoints", false,
                "Let soldier Sosigs' joints stretch and their hips and lower legs twist as far as vanilla allows, to compare against the limits; applies live");

            // Must name a loadable scene; the autopilot waits until that name becomes the active
            // scene.
            AutopilotScene = config.Bind("Autopilot", "Scene", "",
                "Scene to load and test in unattended, then quit; empty disables");
            // Each name must parse as a SosigEnemyID, or Autopilot.Start throws at that name.
            AutopilotEnemyIds = config.Bind("Autopilot", "EnemyIds", "M_Swat_Scout",
                "Comma-separated SosigEnemyIDs to spawn");
            // Added to the point in front of the player before the row is dropped to the ground
            // and the navmesh.
            AutopilotSpawnOffset = config.Bind("Autopilot", "SpawnOffset", Vector3.zero,
                "World offset in meters of the spawned row from in front of the player, dropped onto the ground there; moves Sosigs clear of structures for clean screenshots");
            // Split into two equal waits around the injuries and used as the divisor for fps, so
            // zero means no waiting and an infinite fps reading.
            AutopilotRunSeconds = config.Bind("Autopilot", "RunSeconds", 10f,
                "Seconds to let spawned Sosigs run before quitting");
            AutopilotScreenshots = config.Bind("Autopilot", "Screenshots", false,
                "Write a front and a side screenshot of each spawned Sosig before quitting");
            // Injuries are matched to EnemyIds by position.
            AutopilotInjuries = config.Bind("Autopilot", "Injuries", "",
                "Comma-separated injury per spawned Sosig, dealt halfway through the run: None, Kill, Sever<Part>, Destroy<Part>, Shoot<Part>, or Fire<Part>:<Caliber>, where Part is Head, Torso, UpperLink, or LowerLink and Caliber is Pistol, Intermediate, or Rifle");
        }
    }
}
