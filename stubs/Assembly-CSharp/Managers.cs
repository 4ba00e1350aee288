// Stand-in for the game's Assembly-CSharp: the managers the plugin reads (items, effects, ammunition, game),
// materials, projectiles, level loading, and Game.Boot, which starts the stand-in game in its main menu.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FistVR
{
    public enum FireArmRoundType { a556 = 13, a762 = 16, a9mm = 18 }

    public enum FireArmRoundClass { FMJ, AP, JHP }

    public enum ImpactEffectMagnitude { Small, Medium, Large, FullDupe, None }

    public enum BallisticImpactEffectType { Generic, FleshySplatter, Metal, Cloth, Ground }

    public enum MatBallisticType { None, Flesh, Cloth, Metal, BallisticWrap, BallisticVest, BallisticPlate, BallisticMask }

    public class MatDef : ScriptableObject
    {
        public MatBallisticType BallisticType;
        public BallisticImpactEffectType ImpactEffectType;
    }

    public class PMaterialDefinition : ScriptableObject
    {
    }

    // A surface's physical material: what a bullet's hit plays and how armor reads it.
    public class PMat : MonoBehaviour
    {
        public MatDef MatDef;
        public PMaterialDefinition Def;
    }

    public class ManagerSingleton<T> : MonoBehaviour where T : ManagerSingleton<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake() { Instance = (T)this; }
    }

    // The item manager: every enemy template by its ID.
    public class IM : ManagerSingleton<IM>
    {
        public Dictionary<SosigEnemyID, SosigEnemyTemplate> odicSosigObjsByID = new Dictionary<SosigEnemyID, SosigEnemyTemplate>();

        protected override void Awake()
        {
            base.Awake();
            foreach (SosigEnemyTemplate template in Content.Templates()) odicSosigObjsByID[template.SosigEnemyID] = template;
        }
    }

    // The effects manager: an impact effect per surface type and magnitude.
    public class FXM : ManagerSingleton<FXM>
    {
        public GameObject[] VFX_Impact_BotMeat;
        public GameObject[] ImpactEffects;

        protected override void Awake()
        {
            base.Awake();
            VFX_Impact_BotMeat = Content.MeatImpacts();
            ImpactEffects = Content.ImpactEffects();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnImpactEffect(Vector3 pos, Vector3 lookDir, int mat, ImpactEffectMagnitude mag,
            bool forceSpawn, bool isSilent, Color col, Transform parent)
        {
            GameObject[] effects = Instance != null ? Instance.ImpactEffects : null;
            if (mag == ImpactEffectMagnitude.None || effects == null || mat < 0 || mat >= effects.Length || effects[mat] == null) return;
            GameObject effect = effects[mat].FastInstantiate(pos, Quaternion.LookRotation(lookDir, Vector3.up), parent);
            effect.transform.localScale = Vector3.one * (1f + (int)mag * 0.5f);
        }
    }

    public static class FastPoolExtensions
    {
        public static GameObject FastInstantiate(this GameObject prefab, Vector3 position, Quaternion rotation, Transform parent)
        {
            return parent != null ? Object.Instantiate(prefab, position, rotation, parent) : Object.Instantiate(prefab, position, rotation);
        }
    }

    // The ammunition manager: the round of each type and class, and the layers bullets hit.
    public class AM : ManagerSingleton<AM>
    {
        public static LayerMask PLM;

        private readonly Dictionary<FireArmRoundType, FVRObject> _rounds = new Dictionary<FireArmRoundType, FVRObject>();

        protected override void Awake()
        {
            base.Awake();
            PLM = LayerMask.GetMask("Default", "Environment", "AgentBody");
            foreach (FVRObject round in Content.Rounds()) _rounds[round.Asset.GetComponent<FVRFireArmRound>().RoundType] = round;
        }

        // Each type's one round carries its class.
        public static FireArmRoundClass GetDefaultRoundClass(FireArmRoundType type)
        {
            return Instance._rounds[type].Asset.GetComponent<FVRFireArmRound>().RoundClass;
        }

        public static FVRObject GetRoundSelfPrefab(FireArmRoundType type, FireArmRoundClass roundClass)
        {
            return Instance._rounds.TryGetValue(type, out FVRObject round)
                && round.Asset.GetComponent<FVRFireArmRound>().RoundClass == roundClass ? round : null;
        }
    }

    public class GameOptions
    {
        public class SimulationOptionsSet
        {
            public bool SosigClownMode, SosigPMode;
        }

        public SimulationOptionsSet SimulationOptions = new SimulationOptionsSet();
    }

    public class FVRPlayerBody : MonoBehaviour
    {
    }

    // The game manager: options and the player's body, which stands at the origin facing +Z.
    public class GM : ManagerSingleton<GM>
    {
        public static GameOptions Options = new GameOptions();
        public static FVRPlayerBody CurrentPlayerBody;

        protected override void Awake()
        {
            base.Awake();
            var body = new GameObject("PlayerBody");
            DontDestroyOnLoad(body);
            CurrentPlayerBody = body.AddComponent<FVRPlayerBody>();
        }
    }

    // Stand-in only: the game's start, what its executable does before any mod runs.
    public static class Game
    {
        public const string MainMenu = "MainMenu3";

        public static void Boot()
        {
            Content.Made.Clear();
            // The project's layer collision matrix: the spare layer collides with nothing by default.
            Physics.IgnoreLayerCollision(LayerMask.NameToLayer("ReservedForLater"), LayerMask.NameToLayer("Default"), true);
            var managers = new GameObject("_GameManager");
            Object.DontDestroyOnLoad(managers);
            managers.AddComponent<GM>();
            managers.AddComponent<AM>();
            managers.AddComponent<FXM>();
            managers.AddComponent<IM>();
            SteamVR_LoadLevel.Begin(MainMenu);
        }
    }

    public class FVRFireArm : MonoBehaviour
    {
    }

    public class FVRFireArmRound : MonoBehaviour
    {
        public FireArmRoundType RoundType;
        public FireArmRoundClass RoundClass;
        public GameObject BallisticProjectilePrefab;
    }

    // A bullet flies straight at its velocity, one raycast over each frame's travel; what it strikes takes a
    // projectile hit of the round's kinetic energy and plays the impact of its surface, and the bullet is gone.
    public class BallisticProjectile : MonoBehaviour
    {
        public float Mass = 0.008f;
        public float MuzzleVelocityBase = 360f;
        public Vector3 m_velocity;
        public Vector3 m_origin;
        public bool m_isMoving;

        public void Fire(float muzzleVelocity, Vector3 direction, FVRFireArm firearm, bool startMoving)
        {
            m_velocity = direction.normalized * muzzleVelocity;
            m_origin = transform.position;
            m_isMoving = startMoving;
        }

        private void Update()
        {
            if (m_isMoving) MoveBullet(Time.deltaTime);
        }

        public void MoveBullet(float t)
        {
            Vector3 step = m_velocity * t;
            RaycastHit hit;
            if (Physics.Raycast(transform.position, m_velocity.normalized, out hit, step.magnitude, AM.PLM, QueryTriggerInteraction.Collide))
            {
                m_isMoving = false;
                Strike.Hit(hit, m_velocity, Mass, m_origin);
                Destroy(gameObject);
                return;
            }
            transform.position += step;
            if (Vector3.Distance(transform.position, m_origin) > Strike.MaxRange) Destroy(gameObject);
        }
    }

    public class FVRProjectile : MonoBehaviour
    {
        public float Mass = 0.01f;
        public Vector3 m_velocity;
        public Vector3 m_origin;

        private void Update()
        {
            if (m_velocity != Vector3.zero) MoveBullet(Time.deltaTime);
        }

        public void MoveBullet(float t)
        {
            Vector3 step = m_velocity * t;
            RaycastHit hit;
            if (Physics.Raycast(transform.position, m_velocity.normalized, out hit, step.magnitude, AM.PLM, QueryTriggerInteraction.Collide))
            {
                Strike.Hit(hit, m_velocity, Mass, m_origin);
                m_velocity = Vector3.zero;
                Destroy(gameObject);
                return;
            }
            transform.position += step;
        }
    }

    internal static class Strike
    {
        internal const float MaxRange = 1000f;

        internal static void Hit(RaycastHit hit, Vector3 velocity, float mass, Vector3 source)
        {
            float speed = velocity.magnitude;
            float kinetic = 0.5f * mass * speed * speed;
            Rigidbody body = hit.collider.attachedRigidbody;
            IFVRDamageable target = hit.collider.GetComponent<IFVRDamageable>();
            if (target == null && body != null) target = body.GetComponent<IFVRDamageable>();
            if (target != null)
                target.Damage(new Damage
                {
                    Class = Damage.DamageClass.Projectile,
                    Dam_Piercing = kinetic * 0.75f,
                    Dam_Blunt = kinetic * 0.25f,
                    Dam_TotalKinetic = kinetic,
                    point = hit.point,
                    hitNormal = hit.normal,
                    strikeDir = velocity / speed,
                    damageSize = 0.01f,
                    Source_Point = source,
                });
            PMat pmat = hit.collider.GetComponent<PMat>();
            if (pmat == null && body != null) pmat = body.GetComponent<PMat>();
            if (pmat != null && pmat.MatDef != null)
                FXM.SpawnImpactEffect(hit.point, hit.normal, (int)pmat.MatDef.ImpactEffectType,
                    kinetic < 600f ? ImpactEffectMagnitude.Small : kinetic < 2000f ? ImpactEffectMagnitude.Medium : ImpactEffectMagnitude.Large,
                    false, false, Color.white, null);
        }
    }
}

// Loads a level at once: the scene's objects go (managers and the player stay), and the level is a ground to stand on.
public class SteamVR_LoadLevel : MonoBehaviour
{
    /// <summary>
    /// Here the grid, fade time and colour arguments are ignored and the scene loads directly.
    /// SteamVR's own Begin instead adds a loader object that fades out with those settings and
    /// loads the level asynchronously.
    /// </summary>
    public static void Begin(string levelName, bool showGrid = false, float fadeOutTime = 0.5f,
        float r = 0f, float g = 0f, float b = 0f, float a = 1f)
    {
        SceneManager.LoadScene(levelName);
        FistVR.Content.Ground();
    }
}
