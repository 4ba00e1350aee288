/*
 * Builds trigger colliders on the AgentBody layer for the body parts and passes the damage they
 * receive to the sosig. Wrap makes a flesh capsule along a bone plus, when armour is worn, a
 * slightly larger shell; Plate copies one armour collider's shape and placement. Both end in Init,
 * which binds the box to the part's link, its wearable and tier, and a copied PMat. Damage drops
 * explosive hits, scales limb hits, sends the rest to the wearable if there is one or else the
 * link, then has SoldierBody react.
 */
using FistVR;
using UnityEngine;

namespace HumanoidSoldier.Soldier
{
  // A trigger collider that routes hits into the sosig's link, or into the wearable worn over it.
  internal class SoldierHitbox : MonoBehaviour, IFVRDamageable
  {
    public enum Kind
    {
      Flesh,    // the body itself
      Shell,    // slightly proud of the flesh where a wearable covers it
      Plate,    // one piece of armour, copied from the wearable's collider
    }

    public Collider Collider { get; private set; }
    public Kind Layer { get; private set; }
    public ArmorLayers.Tier Tier { get; private set; }
    // What a hit lands on: the wearable over the part, else the part's link.
    public UnityEngine.Object Target { get { return _wearable != null ? (UnityEngine.Object)_wearable : _link; } }

    private const float ShellGap = 0.015f;   // how far a shell stands off the flesh

    private static readonly int AgentBody = LayerMask.NameToLayer("AgentBody");

    private SosigLink _link;
    private SosigWearable _wearable;
    private bool _limb;
    private float _radius;

    // A flesh capsule along the bone, and a shell just outside it when the part wears armour.
    public static SoldierHitbox Wrap(Transform bone, Vector3 start, Vector3 end, float radius, Sosig sosig, SosigLink.SosigBodyPart part, SoldierArmor.Worn armor, bool limb)
    {
      // Flesh never carries armour, so its Target is the link; the shell is made only when the
      // flesh box was, that is when the part has a link.
      SoldierHitbox flesh = Capsule(bone, start, end, radius, sosig, part, default(SoldierArmor.Worn), limb, Kind.Flesh);
      if (flesh != null) Shell(bone, start, end, radius + ShellGap, sosig, part, armor, limb);
      return flesh;
    }

    public static void Shell(Transform bone, Vector3 start, Vector3 end, float radius, Sosig sosig, SosigLink.SosigBodyPart part, SoldierArmor.Worn armor, bool limb)
    {
      // Without a wearable there is no shell, and the shell's box is never returned.
      if (armor.Wearable != null) Capsule(bone, start, end, radius, sosig, part, armor, limb, Kind.Shell);
    }

    // One plate's collider, carried over from its link's space into the given parent's.
    public static void Plate(Transform parent, SoldierArmor.Plate plate, Sosig sosig, SosigLink.SosigBodyPart part)
    {
      // The collider's transform in the link's space; giving the new object the same local values
      // under parent places it there as it sat on its link.
      Matrix4x4 local = plate.Link.worldToLocalMatrix * plate.Collider.transform.localToWorldMatrix;
      var go = new GameObject("Plate") { layer = AgentBody };
      go.transform.SetParent(parent, false);
      // Column 3 is the position, columns 2 and 1 the forward and up axes, and the column lengths
      // the scale, so a mirrored axis comes out positive.
      go.transform.localPosition = local.GetColumn(3);
      go.transform.localRotation = Quaternion.LookRotation(local.GetColumn(2), local.GetColumn(1));
      go.transform.localScale = new Vector3(local.GetColumn(0).magnitude, local.GetColumn(1).magnitude, local.GetColumn(2).magnitude);
      Collider collider = CopyShape(plate.Collider, go);
      // An unsupported collider type leaves no object behind.
      if (collider == null) { Destroy(go); return; }
      Init(go, collider, sosig, part, plate.Armor, false, Kind.Plate);
    }

    public void Pad(float padding)
    {
      ((CapsuleCollider)Collider).radius = _radius + padding;
    }

    private static SoldierHitbox Capsule(Transform bone, Vector3 start, Vector3 end, float radius, Sosig sosig, SosigLink.SosigBodyPart part, SoldierArmor.Worn armor, bool limb, Kind kind)
    {
      var go = new GameObject(kind == Kind.Flesh ? "Hitbox" : "Shell") { layer = AgentBody };
      go.transform.SetParent(bone, false);
      go.transform.position = start;
      // Local z runs from start to end, with the bone's up fixing the roll.
      go.transform.rotation = Quaternion.LookRotation(end - start, bone.up);
      float length = Vector3.Distance(start, end);
      var col = go.AddComponent<CapsuleCollider>();
      // 2 selects the Z axis.
      col.direction = 2;
      col.radius = radius;
      // Capsule height includes both caps, so it never goes below the diameter. Example: length
      // 0.3 with radius 0.1 gives height 0.3 centred 0.15 ahead, spanning start to end; length 0.1
      // gives height 0.2, reaching 0.05 behind start.
      col.height = Mathf.Max(length, radius * 2f);
      col.center = Vector3.forward * length * 0.5f;
      SoldierHitbox box = Init(go, col, sosig, part, armor, limb, kind);
      if (box != null) box._radius = radius;
      return box;
    }

    // Flesh borrows the body part's PMat and a shell or plate its armour's, so impacts play the right material.
    private static SoldierHitbox Init(GameObject box, Collider collider, Sosig sosig, SosigLink.SosigBodyPart part, SoldierArmor.Worn armor, bool limb, Kind kind)
    {
      SosigLink link = sosig.Links[(int)part];
      // A part with no link gets no hitbox, and the caller receives null.
      if (link == null) { Destroy(box); return null; }
      collider.isTrigger = true;
      var hitbox = box.AddComponent<SoldierHitbox>();
      hitbox._link = link;
      hitbox._wearable = armor.Wearable;
      hitbox._limb = limb;
      hitbox.Collider = collider;
      hitbox.Layer = kind;
      hitbox.Tier = armor.Tier;
      // Flesh takes the PMat on the body part's mesh, shell and plate the armour's; none is added
      // when the source has none.
      PMat source = kind == Kind.Flesh ? (sosig.Meshes[(int)part] != null ? sosig.Meshes[(int)part].GetComponent<PMat>() : null) : armor.Material;
      if (source != null)
      {
        PMat pmat = box.AddComponent<PMat>();
        pmat.MatDef = source.MatDef;
        pmat.Def = source.Def;
      }
      return hitbox;
    }

    private static Collider CopyShape(Collider source, GameObject target)
    {
      if (source is CapsuleCollider capsule)
      {
        var copy = target.AddComponent<CapsuleCollider>();
        copy.center = capsule.center;
        copy.radius = capsule.radius;
        copy.height = capsule.height;
        copy.direction = capsule.direction;
        return copy;
      }
      if (source is SphereCollider sphere)
      {
        var copy = target.AddComponent<SphereCollider>();
        copy.center = sphere.center;
        copy.radius = sphere.radius;
        return copy;
      }
      if (source is BoxCollider box)
      {
        var copy = target.AddComponent<BoxCollider>();
        copy.center = box.center;
        copy.size = box.size;
        return copy;
      }
      if (source is MeshCollider mesh && mesh.sharedMesh != null)
      {
        var copy = target.AddComponent<MeshCollider>();
        copy.sharedMesh = mesh.sharedMesh;
        // Unity supports only convex mesh colliders as triggers.
        copy.convex = true;
        return copy;
      }
      return null;
    }

    // A copy of the damage with every component scaled.
    private static Damage Scale(Damage d, float scale)
    {
      var damage = new Damage(d) { Class = d.Class };
      damage.Dam_Blunt *= scale;
      damage.Dam_Piercing *= scale;
      damage.Dam_Cutting *= scale;
      damage.Dam_TotalKinetic *= scale;
      damage.Dam_Thermal *= scale;
      damage.Dam_Chilling *= scale;
      damage.Dam_EMP *= scale;
      damage.Dam_TotalEnergetic *= scale;
      damage.Dam_Stunning *= scale;
      damage.Dam_Blinding *= scale;
      return damage;
    }

    public void Damage(Damage d)
    {
      // Explosive damage is dropped entirely, with no reaction either.
      if (d.Class == FistVR.Damage.DamageClass.Explosive) return;
      Damage scaled = _limb ? Scale(d, SoldierSettings.LimbDamage.Value) : d;
      if (_wearable != null) _wearable.Damage(scaled);
      else if (_link != null) _link.Damage(scaled);
      // The reaction gets the unscaled damage, the box's parent and whether armour rather than
      // flesh was struck.
      if (_link != null) SoldierBody.React(_link, d, transform.parent, Layer != Kind.Flesh);
    }
  }
}
