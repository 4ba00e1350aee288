/*
 * Hides dismembered body parts on a skinned soldier without changing its meshes, by pointing the
 * skinning of each hidden section's bones at a zero-scaled anchor. The constructor records the
 * seven section roots, their rest poses and every renderer's built bone array. Carry maps the
 * carried body parts onto sections and finds where each hidden section meets carried ones. It then
 * rebuilds the bone arrays from the built ones, toggles hitboxes and replaces the stumps. Follow
 * moves the anchors onto those joints, Section caches which section each transform falls under,
 * and Wear and Show set the stump material and visibility, which later stumps also take.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace HumanoidSoldier.Soldier
{
  internal class SoldierCuts
  {
    private const float StumpBulge = 0.5f;

    /// <summary>
    /// Section roots, indexed in step with Parts, Parents and StumpRadii; a transform belongs to
    /// the nearest of these above it.
    /// </summary>
    private static readonly string[] Roots = { "head", "spine_01", "pelvis", "thigh_l", "thigh_r", "calf_l", "calf_r" };
    /// <summary>
    /// Pelvis and both thighs share UpperLink and the calves share LowerLink, so Carry always shows
    /// or hides those sections together.
    /// </summary>
    private static readonly SosigLink.SosigBodyPart[] Parts =
      { SosigLink.SosigBodyPart.Head, SosigLink.SosigBodyPart.Torso, SosigLink.SosigBodyPart.UpperLink,
        SosigLink.SosigBodyPart.UpperLink, SosigLink.SosigBodyPart.UpperLink,
        SosigLink.SosigBodyPart.LowerLink, SosigLink.SosigBodyPart.LowerLink };
    /// <summary>
    /// Head sits under spine_01, spine_01 and both thighs under pelvis, and each calf under its
    /// thigh; pelvis alone has no parent and holds -1.
    /// </summary>
    private static readonly int[] Parents = { 1, 2, -1, 2, 2, 3, 4 };                                 // into Roots
    /// <summary>
    /// Read by child section index; pelvis is never a child, so its zero is never used.
    /// </summary>
    private static readonly float[] StumpRadii = { 0.06f, 0.14f, 0f, 0.08f, 0.08f, 0.06f, 0.06f };

    private readonly Transform _soldier;
    private readonly Material _flesh;
    private readonly Transform[] _roots;
    private readonly Vector3[] _restPositions;
    private readonly Quaternion[] _restRotations;
    private readonly SkinnedMeshRenderer[] _renderers;
    private readonly Transform[][] _bones;                          // each renderer's bones as built
    private readonly Transform[] _anchors;                          // per section, parented with no rotation
    private readonly List<int>[] _cuts;                             // per section, the carried sections it borders
    private readonly bool[] _shown;
    private readonly Dictionary<Transform, int> _sections = new Dictionary<Transform, int>();
    private readonly List<GameObject> _stumps = new List<GameObject>();
    private Material _worn;
    private bool _visible = true;

    public SoldierCuts(Transform soldier, Material flesh)
    {
      _soldier = soldier;
      _flesh = flesh;
      _roots = new Transform[Roots.Length];
      _restPositions = new Vector3[Roots.Length];
      _restRotations = new Quaternion[Roots.Length];
      for (int s = 0; s < Roots.Length; s++)
      {
        _roots[s] = SoldierRig.Find(soldier, Roots[s]);
        _restPositions[s] = _roots[s].localPosition;
        _restRotations[s] = _roots[s].localRotation;
      }
      _renderers = soldier.GetComponentsInChildren<SkinnedMeshRenderer>(true);
      _bones = new Transform[_renderers.Length][];
      for (int r = 0; r < _renderers.Length; r++) _bones[r] = _renderers[r].bones;
      _anchors = new Transform[Roots.Length];
      _cuts = new List<int>[Roots.Length];
      _shown = new bool[Roots.Length];
      for (int s = 0; s < Roots.Length; s++)
      {
        _cuts[s] = new List<int>();
        _shown[s] = true;
      }
    }

    // Which body part an animation bone belongs to; null for a bone outside every section.
    public SosigLink.SosigBodyPart? PartOf(Transform bone)
    {
      int section = Section(bone);
      return section < 0 ? (SosigLink.SosigBodyPart?)null : Parts[section];
    }

    // Shows or hides each section. The skinning of a hidden section is pinned to its anchor, whose zero scale collapses
    // the section's vertices onto it, and its hitboxes are switched off.
    public void Carry(bool[] carried)
    {
      // carried is indexed by body part value, so it must be long enough for every part in Parts.
      for (int s = 0; s < Roots.Length; s++) _shown[s] = carried[(int)Parts[s]];
      for (int s = 0; s < Roots.Length; s++) FindCuts(s);
      for (int r = 0; r < _renderers.Length; r++)
      {
        // Starts from the built bone array each time, so a section carried again gets its own
        // bones back.
        Transform[] bones = (Transform[])_bones[r].Clone();
        for (int b = 0; b < bones.Length; b++)
        {
          int section = Section(bones[b]);
          if (section >= 0 && !_shown[section]) bones[b] = Anchor(section);
        }
        _renderers[r].bones = bones;
      }
      foreach (SoldierHitbox box in _soldier.GetComponentsInChildren<SoldierHitbox>(true))
      {
        int section = Section(box.transform);
        box.gameObject.SetActive(section < 0 || _shown[section]);
      }
      CapCuts();
      // New anchors start at the soldier's origin, so they are placed at once rather than waiting
      // for the next Follow.
      Follow();
    }

    public void Wear(Material special)
    {
      _worn = special;
      foreach (GameObject stump in _stumps) stump.GetComponent<MeshRenderer>().sharedMaterial = special != null ? special : _flesh;
    }

    public void Show(bool visible)
    {
      _visible = visible;
      foreach (GameObject stump in _stumps) stump.GetComponent<MeshRenderer>().enabled = visible;
    }

    // Each hidden section's anchor rides the middle of the carried sections it borders.
    public void Follow()
    {
      for (int s = 0; s < Roots.Length; s++)
      {
        if (_shown[s] || _anchors[s] == null || _cuts[s].Count == 0) continue;
        Vector3 sum = Vector3.zero;
        foreach (int i in _cuts[s]) sum += _roots[i].position;
        // Example: spine_01 hidden with head and pelvis carried gives cuts {1, 0}, so the anchor
        // sits midway between the spine_01 and head roots.
        _anchors[s].position = sum / _cuts[s].Count;
      }
    }

    // The nearest carried sections reached from a hidden section, searched breadth-first through the hierarchy.
    private void FindCuts(int section)
    {
      _cuts[section].Clear();
      if (_shown[section]) return;
      List<int> front = new List<int> { section };
      var seen = new HashSet<int> { section };
      // Stops after the first ring that reaches any carried section and keeps every carried
      // section in that ring; if nothing is carried the list stays empty and Follow leaves the
      // anchor where it is.
      while (front.Count > 0 && _cuts[section].Count == 0)
      {
        var next = new List<int>();
        foreach (int current in front)
          foreach (int other in Neighbors(current))
            if (seen.Add(other))
            {
              // The cut point is the root of whichever of the two is the child, since a child's
              // root sits on their shared joint: a carried child adds itself, a carried parent
              // adds the hidden current. Example: head hidden under a carried spine_01 adds 0, the
              // neck end of the head.
              if (_shown[other]) _cuts[section].Add(Parents[other] == current ? other : current);
              next.Add(other);
            }
        front = next;
      }
    }

    private static IEnumerable<int> Neighbors(int section)
    {
      if (Parents[section] >= 0) yield return Parents[section];
      for (int s = 0; s < Parents.Length; s++)
        if (Parents[s] == section) yield return s;
    }

    // One stump for each joint where a shown section meets a hidden one, on the shown side of the cut.
    private void CapCuts()
    {
      foreach (GameObject stump in _stumps) Object.Destroy(stump);
      _stumps.Clear();
      for (int s = 0; s < Roots.Length; s++)
      {
        int parent = Parents[s];
        // Joints whose two sides are both carried or both hidden get no stump.
        if (parent < 0 || _shown[s] == _shown[parent]) continue;
        // The child's rest offset in its parent's space, so outward points from the parent's joint
        // toward the child.
        Vector3 outward = _restPositions[s].normalized;
        // A carried child is capped at its own root facing back toward the missing parent, with
        // the direction turned into the child's frame by its inverse rest rotation; otherwise the
        // carried parent is capped at the child's rest position facing the missing child.
        if (_shown[s])
          _stumps.Add(Stump(_roots[s], Vector3.zero, Quaternion.Inverse(_restRotations[s]) * -outward, StumpRadii[s]));
        else
          _stumps.Add(Stump(_roots[s].parent, _restPositions[s], outward, StumpRadii[s]));
      }
    }

    private GameObject Stump(Transform bone, Vector3 position, Vector3 outward, float radius)
    {
      var stump = new GameObject("Stump");
      stump.transform.SetParent(bone, false);
      stump.transform.localPosition = position;
      // Turns the sphere's local up onto outward, so the flattened axis points out of the cut.
      stump.transform.localRotation = Quaternion.FromToRotation(Vector3.up, outward);
      // Divides out the bone's world x scale so the world width is twice the radius: radius 0.06
      // on an unscaled bone gives a cap 0.12 wide and 0.06 deep along outward.
      float s = radius * 2f / bone.lossyScale.x;
      stump.transform.localScale = new Vector3(s, s * StumpBulge, s);
      stump.AddComponent<MeshFilter>().sharedMesh = SoldierAssets.Primitive(PrimitiveType.Sphere);
      var renderer = stump.AddComponent<MeshRenderer>();
      renderer.sharedMaterial = _worn != null ? _worn : _flesh;
      renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      // Stumps made while hidden stay hidden.
      renderer.enabled = _visible;
      return stump;
    }

    private Transform Anchor(int section)
    {
      // Made on first hide and kept; parented to the soldier rather than a bone, so only Follow
      // moves it.
      if (_anchors[section] == null)
      {
        _anchors[section] = new GameObject("Cut_" + Roots[section]).transform;
        _anchors[section].SetParent(_soldier, false);
        _anchors[section].localScale = Vector3.zero;   // collapses every vertex skinned to it onto the anchor
      }
      return _anchors[section];
    }

    private int Section(Transform bone)
    {
      if (bone == null) return -1;
      if (_sections.TryGetValue(bone, out int cached)) return cached;
      int section = System.Array.IndexOf(_roots, bone);
      // Walks up the parents until a root or the soldier itself and caches every transform it
      // passes, so a bone below thigh_l but not calf_l resolves to 3 and anything outside the rig
      // to -1.
      if (section < 0 && bone.parent != null && bone != _soldier) section = Section(bone.parent);
      _sections[bone] = section;
      return section;
    }
  }
}
