// Stand-in for the game's Assembly-CSharp: the Sosig, its links, hands, inventory, wearables and weapons. No AI
// runs here: a Sosig stands guard where it spawns, holds what it is given and takes damage as below.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace FistVR
{
    public interface IFVRDamageable
    {
        void Damage(Damage dam);
    }

    public class Damage
    {
        public enum DamageClass { Abstract, Projectile, Melee, Explosive, Environment }

        public DamageClass Class;
        public float Dam_Blunt, Dam_Piercing, Dam_Cutting, Dam_TotalKinetic;
        public float Dam_Thermal, Dam_Chilling, Dam_EMP, Dam_TotalEnergetic, Dam_Stunning, Dam_Blinding;
        public Vector3 point, hitNormal, strikeDir, Source_Point;
        public float damageSize;

        public Damage() { }

        public Damage(Damage d) { CopyFrom(d); }

        private void CopyFrom(Damage d)
        {
            foreach (System.Reflection.FieldInfo field in typeof(Damage).GetFields())
                field.SetValue(this, field.GetValue(d));
        }
    }

    public class Sosig : MonoBehaviour
    {
        public enum SosigBodyState { InControl, Incapacitated, Dead }
        public enum SosigBodyPose { Standing, Crouching, Prone }
        public enum SosigMovementState { Idle, Moving }
        public enum SosigOrder { Disabled, GuardPoint, Wander, Assault }
        public enum MaterialType { Physical, Frozen }

        // Parallel per link: Head, Torso, UpperLink, LowerLink.
        public List<SosigLink> Links = new List<SosigLink>();
        public MeshFilter[] Meshes;
        public Renderer[] Renderers;
        public bool[] m_linksDestroyed = new bool[4];
        public bool[] m_jointsSevered = new bool[4];

        public List<SosigHand> Hands = new List<SosigHand>();
        public SosigHand Hand_Primary;
        public SosigInventory Inventory = new SosigInventory();
        public NavMeshAgent Agent;
        public Rigidbody CoreRB;
        public AIEntity E;
        public SosigTargetPrioritySystem Priority = new SosigTargetPrioritySystem();
        public Transform Pose_Prone;
        public Vector3 m_poseLocalEulers_Prone;
        public Transform DeParentOnSpawn;
        public SosigEnemyTemplate EnemyTemplate;
        public SosigConfigTemplate ConfigTemplate;

        public GameObject DamageFX_SmallMustardBurst, DamageFX_LargeMustardBurst, DamageFX_MustardSpoutSmall, DamageFX_MustardSpoutLarge, DamageFX_Explosion;
        public GameObject[] HitDecalPrefabs;
        public List<GameObject> GibPrefabs = new List<GameObject>();
        public Material GibMaterial;
        public List<Transform> m_spawnedHitDecals = new List<Transform>();

        public SosigBodyState BodyState;
        public SosigBodyPose BodyPose;
        public SosigMovementState MovementState;
        public SosigOrder CurrentOrder, FallbackOrder;
        public MaterialType CurMat;
        public bool m_recoveringFromBallisticState;
        public float Mustard = 100f;
        public float DamMult_Projectile = 1f, DamMult_Explosive = 1f, DamMult_Melee = 1f, DamMult_Piercing = 1f, DamMult_Blunt = 1f,
            DamMult_Cutting = 1f, DamMult_Thermal = 1f, DamMult_Chilling = 1f, DamMult_EMP = 1f;
        public Vector3 m_guardPoint, m_guardDominantDirection;

        // Each link joint's own limits (low and high twist, swing 1 and 2), which UpdateJoints goes back to.
        [NonSerialized] private readonly List<float[]> m_jointLimits = new List<float[]>();

        private void Awake()
        {
            Hand_Primary = Hands.Count > 0 ? Hands[0] : null;
            foreach (SosigLink link in Links)
                m_jointLimits.Add(link.J == null ? null : new[] { link.J.lowTwistLimit.limit, link.J.highTwistLimit.limit, link.J.swing1Limit.limit, link.J.swing2Limit.limit });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            foreach (SosigHand hand in Hands) hand.S = this;
        }

        private void Update()
        {
            foreach (SosigHand hand in Hands) hand.Hold();
        }

        public void Configure(SosigConfigTemplate t)
        {
            ConfigTemplate = t;
            Mustard = t.TotalMustard;
            DamMult_Projectile = t.DamMult_Projectile;
            DamMult_Explosive = t.DamMult_Explosive;
            DamMult_Melee = t.DamMult_Melee;
            DamMult_Piercing = t.DamMult_Piercing;
            DamMult_Blunt = t.DamMult_Blunt;
            DamMult_Cutting = t.DamMult_Cutting;
            DamMult_Thermal = t.DamMult_Thermal;
            DamMult_Chilling = t.DamMult_Chilling;
            DamMult_EMP = t.DamMult_EMP;
            float average = 0f;
            foreach (float m in t.LinkDamageMultipliers) average += m / t.LinkDamageMultipliers.Count;
            for (int i = 0; i < Links.Count; i++)
            {
                Links[i].DamMult = t.LinkDamageMultipliers[i];
                Links[i].DamMultAVG = average;
                Links[i].StaggerMagnitude = t.LinkStaggerMultipliers[i];
                Links[i].m_integrity = Random.Range(t.StartingLinkIntegrity[i].x, t.StartingLinkIntegrity[i].y);
            }
        }

        public void InitHands()
        {
            foreach (SosigHand hand in Hands)
            {
                hand.S = this;
                hand.Pose = SosigHand.SosigHandPose.AtRest;
            }
        }

        public void ForceEquip(SosigWeapon w)
        {
            SosigHand hand = Hand_Primary;
            if (hand.HeldObject != null) hand.DropHeldObject();
            hand.HeldObject = w;
            hand.IsHoldingObject = true;
            hand.Pose = w.Type == SosigWeapon.SosigWeaponType.Gun ? SosigHand.SosigHandPose.HipFire : SosigHand.SosigHandPose.AtRest;
            hand.Hold();
        }

        public void SetIFF(int iff) { E.IFFCode = iff; }
        public void UpdateGuardPoint(Vector3 point) { m_guardPoint = point; }
        public void SetDominantGuardDirection(Vector3 direction) { m_guardDominantDirection = direction; }

        public void KillSosig()
        {
            BodyState = SosigBodyState.Dead;
        }

        // Each joint back to its own limits, scaled.
        public void UpdateJoints(float scale)
        {
            for (int i = 0; i < Links.Count; i++)
            {
                CharacterJoint j = Links[i] != null ? Links[i].J : null;
                float[] limits = m_jointLimits[i];
                if (j == null || limits == null) continue;
                j.lowTwistLimit = new SoftJointLimit { limit = limits[0] * scale };
                j.highTwistLimit = new SoftJointLimit { limit = limits[1] * scale };
                j.swing1Limit = new SoftJointLimit { limit = limits[2] * scale };
                j.swing2Limit = new SoftJointLimit { limit = limits[3] * scale };
            }
        }

        // A hit shakes the body: its core is pushed along a random direction.
        public void Shudder(float strength)
        {
            if (CoreRB != null) CoreRB.AddForce(Random.onUnitSphere * strength, ForceMode.Impulse);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RequestHitDecal(Vector3 point, Vector3 normal, float scale, SosigLink l)
        {
            SpawnDecal(point, Quaternion.LookRotation(normal), scale, l);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RequestHitDecal(Vector3 point, Vector3 normal, Vector3 edgeNormal, float scale, SosigLink l)
        {
            SpawnDecal(point, Quaternion.LookRotation(normal, edgeNormal), scale, l);
        }

        private void SpawnDecal(Vector3 point, Quaternion rotation, float scale, SosigLink l)
        {
            if (HitDecalPrefabs == null || HitDecalPrefabs.Length == 0 || l == null) return;
            GameObject decal = Instantiate(HitDecalPrefabs[Random.Range(0, HitDecalPrefabs.Length)], point, rotation, l.transform);
            decal.transform.localScale = Vector3.one * scale;
            m_spawnedHitDecals.Add(decal.transform);
        }

        internal float ClassMultiplier(Damage.DamageClass c)
        {
            return c == Damage.DamageClass.Projectile ? DamMult_Projectile
                : c == Damage.DamageClass.Explosive ? DamMult_Explosive
                : c == Damage.DamageClass.Melee ? DamMult_Melee : 1f;
        }
    }

    public class SosigLink : MonoBehaviour, IFVRDamageable
    {
        // The link's index in Sosig.Links; the census names the last three UpperBody, Lowerbody and Legs.
        public enum SosigBodyPart { Head = 0, Torso = 1, UpperLink = 2, LowerLink = 3, UpperBody = 1, Lowerbody = 2, Legs = 3 }

        // Damage points to mustard and integrity per unit of weighted damage.
        private const float DamageScale = 0.1f;

        public Sosig S;
        public SosigBodyPart BodyPart;
        public CharacterJoint J;
        public Rigidbody R;
        public FVRPhysicalObject O;
        public List<SosigWearable> m_wearables = new List<SosigWearable>();
        public float m_integrity = 100f;
        public float DamMult = 1f, DamMultAVG = 1f, StaggerMagnitude = 1f;

        // Lowers the link's integrity and the Sosig's mustard by the weighted damage, marks the hit, shakes the
        // Sosig, and kills it when its mustard runs out.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Damage(Damage d)
        {
            float amount = (d.Dam_Piercing * S.DamMult_Piercing + d.Dam_Cutting * S.DamMult_Cutting + d.Dam_Blunt * S.DamMult_Blunt
                + d.Dam_Thermal * S.DamMult_Thermal + d.Dam_Chilling * S.DamMult_Chilling + d.Dam_EMP * S.DamMult_EMP)
                * S.ClassMultiplier(d.Class) * DamMult * DamageScale;
            m_integrity = Mathf.Max(0f, m_integrity - amount);
            S.Mustard -= amount;
            S.RequestHitDecal(d.point, d.hitNormal, Mathf.Max(d.damageSize * 10f, 0.05f), this);
            S.Shudder(amount * DamageScale);
            if (S.Mustard <= 0f && S.BodyState != Sosig.SosigBodyState.Dead) S.KillSosig();
        }

        public void SeverJoint(Damage.DamageClass damClass, bool isPullApart)
        {
            if (J == null) return;
            S.m_jointsSevered[(int)BodyPart] = true;
            Destroy(J);
        }

        public void LinkExplodes(Damage.DamageClass damClass)
        {
            S.m_linksDestroyed[(int)BodyPart] = true;
            Destroy(gameObject);
        }
    }

    [Serializable]
    public class SosigHand
    {
        public enum SosigHandPose { AtRest, HipFire, Aimed }

        public Sosig S;
        public bool IsRightHand;
        public Transform Root, Target, Point_AtRest, Point_HipFire;
        public SosigHandPose Pose;
        public bool IsHoldingObject;
        public SosigWeapon HeldObject;

        // The hand's target sits on the point of its pose, and what it holds goes with it.
        internal void Hold()
        {
            Transform point = Pose == SosigHandPose.AtRest ? Point_AtRest : Point_HipFire;
            if (point == null || Target == null) return;
            Target.position = point.position;
            Target.rotation = point.rotation;
            if (HeldObject == null) return;
            HeldObject.transform.position = Target.position;
            HeldObject.transform.rotation = Target.rotation;
        }

        public void DropHeldObject()
        {
            if (HeldObject == null) return;
            SosigWeapon dropped = HeldObject;
            HeldObject = null;
            IsHoldingObject = false;
            Pose = SosigHandPose.AtRest;
            if (dropped.m_autoDestroy) UnityEngine.Object.Destroy(dropped.gameObject, SosigWeapon.AutoDestroyDelay);
        }
    }

    [Serializable]
    public class SosigInventory
    {
        [Serializable]
        public class Slot
        {
            public SosigWeapon HeldObject;
        }

        private const int FullAmmo = 300;

        public List<Slot> Slots = new List<Slot>();
        public List<FireArmRoundType> AmmoTypes = new List<FireArmRoundType>();
        public List<int> Ammo = new List<int>();

        public void FillAmmoWithType(FireArmRoundType type)
        {
            if (AmmoTypes.Contains(type)) return;
            AmmoTypes.Add(type);
            Ammo.Add(FullAmmo);
        }

        // Every carried round type starts empty.
        public void Init()
        {
            Ammo = new List<int>(new int[AmmoTypes.Count]);
        }

        public void FillAllAmmo()
        {
            for (int i = 0; i < Ammo.Count; i++) Ammo[i] = FullAmmo;
        }
    }

    [Serializable]
    public class SosigTargetPrioritySystem
    {
        // No AI picks a target here: the Sosig holds one only where one is set.
        public bool m_hasTarget;
        public Vector3 m_targetPoint;

        public bool HasFreshTarget() { return m_hasTarget; }
        public Vector3 GetTargetPoint() { return m_targetPoint; }
    }

    public class AIEntity : MonoBehaviour
    {
        public LayerMask LM_VisualOcclusionCheck;
        public int IFFCode;
    }

    public class SosigWearable : MonoBehaviour, IFVRDamageable
    {
        public Sosig S;
        public SosigLink L;
        public float BluntDamageTransmission = 1f;

        public void RegisterWearable(SosigLink l)
        {
            L = l;
            S = l.S;
            l.m_wearables.Add(this);
            Show();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show()
        {
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = true;
        }

        public void Hide()
        {
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        }

        // Worn gear stops what pierces and cuts; its link takes the blunt part, scaled by the transmission.
        public void Damage(Damage d)
        {
            if (L == null) return;
            var passed = new Damage(d) { Dam_Piercing = 0f, Dam_Cutting = 0f, Dam_Blunt = d.Dam_Blunt * BluntDamageTransmission };
            L.Damage(passed);
        }
    }

    public class FVRInteractiveObject : MonoBehaviour
    {
        public Transform PoseOverride;
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public bool IsHeld;
        public FVRObject ObjectWrapper;
    }

    public class FVRAlternateGrip : FVRInteractiveObject
    {
    }

    public class SosigWeaponPlayerInterface : FVRPhysicalObject
    {
        public FVRAlternateGrip Foregrip;
    }

    public class SosigWeapon : MonoBehaviour
    {
        public enum SosigWeaponType { Gun, Melee, Grenade }
        public enum SosigMeleeWeaponType { Bladed, Blunt, Stabbing }

        internal const float AutoDestroyDelay = 10f;

        public SosigWeaponType Type;
        public SosigMeleeWeaponType MeleeType;
        public FireArmRoundType AmmoType;
        public FVRPhysicalObject O;
        public Transform Muzzle;
        public bool m_autoDestroy;

        // A weapon set to destroy itself goes a while after it is dropped.
        public void SetAutoDestroy(bool b) { m_autoDestroy = b; }
    }
}
