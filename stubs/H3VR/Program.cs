// Stand-in for the game's executable with BepInEx in it: it boots the stand-in game in its main menu, loads each
// plugin beside it as BepInEx's chainloader does, and runs frames in real time until Application.Quit is called
// or the given seconds have passed. Usage: h3vr [game folder, default "game"] [seconds, default 60]
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using FistVR;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Program
{
    public static int Main(string[] args)
    {
        Start(args.Length > 0 ? args[0] : "game");
        Engine.Run(args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 60f);
        return Engine.Errors.Count == 0 ? 0 : 1;
    }

    // Everything before the first frame: BepInEx's paths set to the game folder, the game booted, and each plugin
    // added to one GameObject that stays loaded, so its Awake runs now and its Start before the first Update.
    public static GameObject Start(string gameFolder)
    {
        Paths.SetGameRoot(gameFolder);
        Game.Boot();
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        foreach (string dll in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
        {
            Type[] types;
            try { types = Assembly.LoadFrom(dll).GetTypes(); }
            catch (Exception) { continue; }
            foreach (Type type in types)
                if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.IsDefined(typeof(BepInPlugin), false))
                    manager.AddComponent(type);
        }
        return manager;
    }
}
