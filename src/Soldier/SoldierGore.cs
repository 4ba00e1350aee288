/*
 * Builds red copies of a sosig's stock effect prefabs, materials and fleshy material definitions,
 * each made once and kept in two static maps linking a copy to its source and back. Apply and
 * Restore walk the same sosig fields through Map, which either swaps in the copy or, given a copy,
 * returns its source, so each undoes the other. Prefab copies live under one inactive holder kept
 * across scene loads, and Unload destroys the copies and empties both maps.
 */
using System.Collections.Generic;
using FistVR;
using HumanoidSoldier;
using UnityEngine;

namespace HumanoidSoldier.Soldier
{
  // Red copies of a sosig's particles, decals, gibs and materials, made once per asset and swapped in and out.
  internal static class SoldierGore
  {
    public const BallisticImpactEffectType BloodImpact = (BallisticImpactEffectType)100;   // own material type → its own hit sounds
    private static readonly Color BloodColor = new Color(0.32f, 0.02f, 0.02f, 1f);
    private static readonly Color MeatTint = new Color(0.8f, 0.22f, 0.2f, 1f);             // scales a texture's own colouring into red
    /// <summary>
    /// Source to red copy; an asset that cannot be recoloured maps to itself.
    /// </summary>
    private static readonly Dictionary<Object, Object> Reds = new Dictionary<Object, Object>();
    private static readonly Dictionary<Object, Object> Sources = new Dictionary<Object, Object>();  // recoloured asset → the asset it was copied from
    private static GameObject _holder;

    // Swaps the sosig's stock effects for red copies.
    public static void Apply(Sosig sosig)
    {
      // Clown and P modes keep their stock effects.
      if (GM.Options.SimulationOptions.SosigClownMode || GM.Options.SimulationOptions.SosigPMode) return;
      Swap(sosig, true);
    }

    // Puts the stock effects back.
    public static void Restore(Sosig sosig) { Swap(sosig, false); }

    // The sosig's gib material recoloured red.
    public static Material Flesh(Sosig sosig) { return Red(sosig.GibMaterial); }

    // The red meat impact for a magnitude, or null when no effect plays at that magnitude.
    public static GameObject Impact(ImpactEffectMagnitude magnitude)
    {
      GameObject[] effects = ManagerSingleton<FXM>.Instance.VFX_Impact_BotMeat;
      // FullDupe reuses the first effect; other magnitudes index the array by their value.
      int index = magnitude == ImpactEffectMagnitude.FullDupe ? 0 : (int)magnitude;
      return magnitude == ImpactEffectMagnitude.None || index >= effects.Length ? null : Red(effects[index]);
    }

    private static void Swap(Sosig sosig, bool red)
    {
      sosig.DamageFX_SmallMustardBurst = Map(sosig.DamageFX_SmallMustardBurst, red);
      sosig.DamageFX_LargeMustardBurst = Map(sosig.DamageFX_LargeMustardBurst, red);
      sosig.DamageFX_MustardSpoutSmall = Map(sosig.DamageFX_MustardSpoutSmall, red);
      sosig.DamageFX_MustardSpoutLarge = Map(sosig.DamageFX_MustardSpoutLarge, red);
      sosig.DamageFX_Explosion = Map(sosig.DamageFX_Explosion, red);
      for (int i = 0; i < sosig.HitDecalPrefabs.Length; i++) sosig.HitDecalPrefabs[i] = Map(sosig.HitDecalPrefabs[i], red);
      for (int i = 0; i < sosig.GibPrefabs.Count; i++) sosig.GibPrefabs[i] = Map(sosig.GibPrefabs[i], red);
      foreach (MeshFilter mesh in sosig.Meshes)
      {
        PMat pmat = mesh != null ? mesh.GetComponent<PMat>() : null;
        if (pmat != null) pmat.MatDef = Map(pmat.MatDef, red);
      }
    }

    private static T Map<T>(T asset, bool red) where T : Object
    {
      if (red) return Red(asset);
      // Assets that are not red copies come back unchanged.
      return asset != null && Sources.TryGetValue(asset, out Object source) ? (T)source : asset;
    }

    private static T Red<T>(T source) where T : Object
    {
      // A red copy passed in is returned as is, so recolouring twice makes no second copy.
      if (source == null || Sources.ContainsKey(source)) return source;
      if (!Reds.TryGetValue(source, out Object red))
      {
        red = MakeRed(source);
        Reds[source] = red;
        Sources[red] = source;
      }
      return (T)red;
    }

    private static Object MakeRed(Object source)
    {
      if (source is GameObject prefab) return RedPrefab(prefab);
      if (source is Material material) return RedMaterial(material);
      if (source is MatDef def && def.ImpactEffectType == BallisticImpactEffectType.FleshySplatter)
      {
        MatDef copy = Object.Instantiate(def);
        copy.name = def.name + "_Blood";
        copy.ImpactEffectType = BloodImpact;
        return copy;
      }
      // Anything else, such as a MatDef that is not FleshySplatter, maps to itself; Unload skips
      // such pairs so the stock asset is not destroyed.
      return source;
    }

    private static GameObject RedPrefab(GameObject prefab)
    {
      if (_holder == null)
      {
        _holder = new GameObject("HumanoidSoldier_Gore");
        // An inactive parent keeps every clone inactive in the hierarchy, so its components do not
        // run while stored.
        _holder.SetActive(false);
        Object.DontDestroyOnLoad(_holder);
      }
      GameObject clone = Object.Instantiate(prefab, _holder.transform);
      clone.name = prefab.name;
      foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
      {
        Material[] materials = renderer.sharedMaterials;
        // Materials go through Red, so one material shared by several prefabs gets a single red
        // copy.
        for (int i = 0; i < materials.Length; i++) materials[i] = Red(materials[i]);
        renderer.sharedMaterials = materials;
      }
      foreach (PMat pmat in clone.GetComponentsInChildren<PMat>(true)) pmat.MatDef = Red(pmat.MatDef);
      return clone;
    }

    private static Material RedMaterial(Material material)
    {
      var copy = new Material(material);
      copy.name = material.name + "_Red";
      if (copy.HasProperty("_Color"))
      {
        bool textured = copy.HasProperty("_MainTex") && copy.GetTexture("_MainTex") != null;
        // A textured material keeps its texture, its colour multiplied by MeatTint: white becomes
        // (0.8, 0.22, 0.2). An untextured one becomes flat BloodColor.
        copy.color = textured ? MeatTint * material.color : BloodColor;
      }
      return copy;
    }

    public static void Unload()
    {
      foreach (KeyValuePair<Object, Object> pair in Sources)
        if (pair.Key != null && pair.Key != pair.Value && !(pair.Key is GameObject)) Object.Destroy(pair.Key);
      Reds.Clear();
      Sources.Clear();
      if (_holder != null) Object.Destroy(_holder);
    }
  }
}
