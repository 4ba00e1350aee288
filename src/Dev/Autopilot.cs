/*
 * Runs one unattended pass through a level and then quits. A coroutine waits for the main menu and
 * the Sosig definitions, loads the configured scene, and spawns a row of Sosigs on the ground in
 * front of the player. It disarms those due to be fired at, injures each Sosig halfway through the
 * run, and at the end logs each Sosig and can screenshot it. Every setting comes from DevSettings,
 * so DevSettings.Bind must have run before Start. Injure sends each injury string to the kill,
 * sever, destroy, Fire or Shoot path, while Body, Health and Armor only build the final report.
 */
using System.Collections;
using System.Collections.Generic;
using FistVR;
using HumanoidSoldier.Soldier;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace HumanoidSoldier.Dev
{
    // Drives a level, spawns Sosigs on its ground, injures them, screenshots them, logs their state, and quits.
    // Development only: an unattended check of soldiers in a real level.
    internal class Autopilot : MonoBehaviour
    {
        /// <summary>
        /// Scene that must be active, with IM holding its Sosig definitions, before the test level
        /// is loaded.
        /// </summary>
        private const string MainMenuScene = "MainMenu3";
        /// <summary>
        /// Meters ahead of the player where the spawn row is centered.
        /// </summary>
        private const float SpawnDistance = 5f;
        /// <summary>
        /// Meters between neighbouring Sosigs, measured along the player's right.
        /// </summary>
        private const float SpawnSpacing = 4f;
        /// <summary>
        /// The ground ray starts this far above the point and runs twice as far down, so ground up
        /// to 500 m above or below the point is found.
        /// </summary>
        private const float GroundSearch = 500f;

        /// <summary>
        /// Prefixes of link injuries, tried in this order by Array.Find; the matched prefix is
        /// stripped and the rest names the body part.
        /// </summary>
        private static readonly string[] LinkInjuries = { "Sever", "Destroy", "Shoot", "Fire" };
        /// <summary>
        /// Maps the caliber word of a Fire injury to the round type whose default class is fired;
        /// an unlisted word throws KeyNotFoundException in Fire.
        /// </summary>
        private static readonly Dictionary<string, FireArmRoundType> Calibers = new Dictionary<string, FireArmRoundType>
        {
            { "Pistol", (FireArmRoundType)18 },
            { "Intermediate", (FireArmRoundType)13 },
            { "Rifle", (FireArmRoundType)16 },
        };

        // Distance in front of the Sosig, along its own facing, that a fired round starts from.
        private const float FireDistance = 2f;
        // Sideways offset of the aim point on either leg link.
        private const float LegAim = 0.08f;

        /// <summary>
        /// Shoot starts its ray this far in front of the link, and the 1.2 m cast is twice this, so
        /// the ray reaches 0.6 m past the link center.
        /// </summary>
        private const float ShotDistance = 0.6f;
        /// <summary>
        /// A Shoot hit deals these as piercing and blunt damage, and their sum, 800, as total
        /// kinetic damage.
        /// </summary>
        private const float ShotPiercing = 600f;
        private const float ShotBlunt = 200f;

        private IEnumerator Start()
        {
            string sceneName = DevSettings.AutopilotScene.Value;
            float runSeconds = DevSettings.AutopilotRunSeconds.Value;

            // Polls once a frame, because the spawn lookup below indexes odicSosigObjsByID and
            // needs it filled.
            while (SceneManager.GetActiveScene().name != MainMenuScene
                || ManagerSingleton<IM>.Instance == null
                || ManagerSingleton<IM>.Instance.odicSosigObjsByID.Count == 0)
            {
                yield return null;
            }

            Plugin.Log.LogInfo("Autopilot: loading " + sceneName);
            // The load finishes over later frames, so the next loop waits for the active scene
            // name to change.
            SteamVR_LoadLevel.Begin(sceneName, false, 0.5f, 0f, 0f, 0f, 1f);

            while (SceneManager.GetActiveScene().name != sceneName)
            {
                yield return null;
            }
            yield return new WaitForSeconds(2f); // let the level settle

            // Without a player body, the row centers on the world origin plus the offset, is
            // spaced along world X, and faces -Z.
            Transform player = GM.CurrentPlayerBody == null ? null : GM.CurrentPlayerBody.transform;
            Vector3 center = (player == null ? Vector3.zero : player.position + player.forward * SpawnDistance)
                + DevSettings.AutopilotSpawnOffset.Value;
            Vector3 right = player == null ? Vector3.right : player.right;
            // Spawned Sosigs face back toward the player.
            Quaternion rotation = Quaternion.LookRotation(player == null ? Vector3.back : -player.forward);

            // Each id, trimmed, must be a SosigEnemyID name; an unknown name throws from
            // Enum.Parse and ends the coroutine at that id.
            string[] ids = DevSettings.AutopilotEnemyIds.Value.Split(',');
            List<Sosig> spawned = new List<Sosig>();
            for (int i = 0; i < ids.Length; i++)
            {
                SosigEnemyID id = (SosigEnemyID)System.Enum.Parse(typeof(SosigEnemyID), ids[i].Trim());
                // Centers the row on the point: with 3 ids, i = 0, 1, 2 gives -4, 0 and 4 m along
                // the right vector, and with 2 ids it gives -2 and 2 m.
                Vector3 position = Ground(center + right * ((i - (ids.Length - 1) * 0.5f) * SpawnSpacing));
                Plugin.Log.LogInfo($"Autopilot: spawning {id} at {position}");
                spawned.Add(SosigSpawning.Spawn(ManagerSingleton<IM>.Instance.odicSosigObjsByID[id], position, rotation, 1));
            }

            // Apply the injury to the whole row at once, halfway through the run, then have a look after it settles.
            yield return null;
            // Injuries pair with spawned Sosigs by index, so extra entries on either side are
            // ignored; an empty setting splits into one empty entry, which Injure treats as no
            // injury.
            string[] injuries = DevSettings.AutopilotInjuries.Value.Split(',');
            for (int k = 0; k < spawned.Count && k < injuries.Length; k++)
            {
                // Sosigs whose injury starts with Fire lose their weapons right after spawning,
                // half a run before the shot.
                if (spawned[k] != null && injuries[k].Trim().StartsWith("Fire"))
                {
                    Disarm(spawned[k]);
                }
            }

            // Frames are counted from here across both halves, so fps is that count over
            // runSeconds; for example, 900 frames over 10 s logs 90.
            int startFrame = Time.frameCount;
            yield return new WaitForSeconds(runSeconds * 0.5f);

            for (int j = 0; j < spawned.Count && j < injuries.Length; j++)
            {
                if (spawned[j] != null)
                {
                    // Entries are trimmed here because Injure compares the string exactly.
                    Injure(spawned[j], injuries[j].Trim());
                }
            }
            yield return new WaitForSeconds(runSeconds * 0.5f);

            float fps = (Time.frameCount - startFrame) / runSeconds;
            for (int i = 0; i < spawned.Count; i++)
            {
                Sosig sosig = spawned[i];
                // A destroyed Sosig compares equal to null through Unity's overload, so it is
                // reported and skipped.
                if (sosig == null)
                {
                    Plugin.Log.LogInfo("Autopilot: a Sosig is gone");
                    continue;
                }

                if (DevSettings.AutopilotScreenshots.Value)
                {
                    // The file name is the row index plus the prefab name made file-safe, framed
                    // on the first remaining link, at the Sosig's base height and along its
                    // facing.
                    Screenshots.CaptureSubject(i + "_" + DumpWriter.FileSafe(Eligibility.PrefabName(sosig)),
                        Body(sosig), sosig.transform.position.y, sosig.transform.forward);
                }

                Plugin.Log.LogInfo($"Autopilot: {sosig.transform.root.name} state {sosig.BodyState}, order {sosig.CurrentOrder}, pose {sosig.BodyPose}, onNavMesh {sosig.Agent.isOnNavMesh}, core at {(sosig.CoreRB == null ? "gone" : sosig.CoreRB.position.ToString())}, holds {(sosig.Hand_Primary.HeldObject == null ? "nothing" : sosig.Hand_Primary.HeldObject.name)}, {Health(sosig)}, armor {Armor(sosig)}");
            }

            // FindObjectsOfType returns only active objects, so inactive soldier pieces are not
            // counted.
            Plugin.Log.LogInfo($"Autopilot: {Object.FindObjectsOfType(typeof(SoldierPiece)).Length} soldier pieces in the scene");
            Plugin.Log.LogInfo($"Autopilot: {fps:F0} fps, quitting");
            Application.Quit();
        }

        // Link injuries name a link as SosigLink.SosigBodyPart: Head, Torso, UpperLink, LowerLink.
        private static void Injure(Sosig sosig, string injury)
        {
            // Empty and None leave the Sosig untouched, without a log line.
            if (injury == "" || injury == "None")
            {
                return;
            }
            Plugin.Log.LogInfo($"Autopilot: injuring {sosig.transform.root.name} with {injury}");
            if (injury == "Kill")
            {
                sosig.KillSosig();
                return;
            }

            // For example, "FireTorso:Rifle" matches Fire and leaves "Torso:Rifle", which splits
            // into Torso and Rifle, while "SeverHead" leaves just Head.
            string link = System.Array.Find(LinkInjuries, prefix => injury.StartsWith(prefix));
            if (link == null)
            {
                Plugin.Log.LogWarning($"Autopilot: unknown injury {injury}");
                return;
            }
            string[] args = injury.Substring(link.Length).Split(':');
            // The part must be a SosigBodyPart name, or Enum.Parse throws; its numeric value
            // indexes Links, and a null entry there is reported and skipped.
            SosigLink.SosigBodyPart part = (SosigLink.SosigBodyPart)System.Enum.Parse(typeof(SosigLink.SosigBodyPart), args[0]);
            SosigLink target = sosig.Links[(int)part];
            if (target == null)
            {
                Plugin.Log.LogWarning($"Autopilot: no {part} link to injure");
                return;
            }

            if (link == "Sever")
            {
                // Severing works only on a link that has a joint; a link without one is reported
                // instead.
                if (target.J == null)
                {
                    Plugin.Log.LogWarning($"Autopilot: {part} has no joint to sever");
                    return;
                }
                target.SeverJoint(Damage.DamageClass.Explosive, false);
                return;
            }
            if (link == "Destroy")
            {
                target.LinkExplodes(Damage.DamageClass.Projectile);
                return;
            }
            // A round at one link, the injury being "Fire<Part>:<Pistol|Intermediate|Rifle>".
            if (link == "Fire")
            {
                Fire(sosig, target, args.Length > 1 ? args[1] : "Pistol");
                return;
            }
            // Shoot is the only prefix left once Sever, Destroy and Fire are handled.
            Shoot(sosig, target);
        }

        // Drops and destroys the weapons in hand and in the inventory.
        private static void Disarm(Sosig sosig)
        {
            foreach (SosigHand hand in sosig.Hands)
            {
                SosigWeapon weapon = hand.HeldObject;
                if (weapon == null)
                {
                    continue;
                }
                // The hand lets go of the weapon before the weapon's object is destroyed.
                hand.DropHeldObject();
                Object.Destroy(weapon.gameObject);
            }
            // Inventory items are destroyed in place, since no hand holds them.
            foreach (SosigInventory.Slot slot in sosig.Inventory.Slots)
            {
                if (slot.HeldObject != null)
                {
                    Object.Destroy(slot.HeldObject.gameObject);
                }
            }
        }

        // Fires a real projectile of the caliber's default round at the link, from in front of the Sosig along its facing.
        private static void Fire(Sosig sosig, SosigLink link, string caliber)
        {
            // An unlisted caliber word throws here.
            FireArmRoundType round = Calibers[caliber];
            FVRFireArmRound projectile = AM.GetRoundSelfPrefab(round, AM.GetDefaultRoundClass(round))
                .GetGameObject().GetComponent<FVRFireArmRound>();

            // Leg shots aim 0.08 m along the link's local X axis instead of at its center.
            bool leg = link.BodyPart == SosigLink.SosigBodyPart.LowerLink || link.BodyPart == SosigLink.SosigBodyPart.UpperLink;
            Vector3 local = leg ? Vector3.right * LegAim : Vector3.zero;
            // When a soldier is attached, the aim point goes through BodyHitboxes for that part;
            // otherwise it stays in the Sosig link's own space.
            Vector3 origin = SoldierBody.HasSoldier(sosig)
                ? BodyHitboxes.Map(link.transform, link.BodyPart, local)
                : link.transform.TransformPoint(local);
            // The round starts FireDistance ahead along the Sosig's facing and travels back toward
            // the aim point, so it strikes from the front.
            Vector3 start = origin + sosig.transform.forward * FireDistance;
            Vector3 direction = (origin - start).normalized;
            BallisticProjectile bullet = Object.Instantiate(projectile.BallisticProjectilePrefab, start,
                Quaternion.LookRotation(direction)).GetComponent<BallisticProjectile>();
            bullet.Fire(bullet.MuzzleVelocityBase, direction, null, true);
            Plugin.Log.LogInfo($"Autopilot: fired {round} at {link.BodyPart}");
        }

        private static void Shoot(Sosig sosig, SosigLink link)
        {
            // Aims at the raw link center, without the soldier mapping that Fire uses.
            Vector3 at = link.transform.position;
            Vector3 start = at + sosig.transform.forward * ShotDistance;
            Vector3 direction = (at - start).normalized;
            // Casts against AM.PLM and includes triggers; a miss only logs a warning.
            if (!SoldierRays.Cast(start, direction, out RaycastHit hit, 1.2f, AM.PLM, QueryTriggerInteraction.Collide))
            {
                Plugin.Log.LogWarning($"Autopilot: shot at {link.BodyPart} hit nothing");
                return;
            }
            // The damageable and the material are looked up on the hit collider first, then on its
            // rigidbody.
            Rigidbody body = hit.collider.attachedRigidbody;
            IFVRDamageable damageable = hit.collider.GetComponent<IFVRDamageable>();
            if (damageable == null && body != null)
            {
                damageable = body.GetComponent<IFVRDamageable>();
            }
            PMat material = hit.collider.GetComponent<PMat>();
            if (material == null && body != null)
            {
                material = body.GetComponent<PMat>();
            }
            Plugin.Log.LogInfo($"Autopilot: shot at {link.BodyPart} hit {hit.collider.name}, material {(material == null || material.MatDef == null ? "none" : material.MatDef.name)}");
            if (damageable != null)
            {
                // Deals fixed damage directly at the hit point instead of simulating a projectile.
                damageable.Damage(new Damage
                {
                    Class = Damage.DamageClass.Projectile,
                    Dam_Piercing = ShotPiercing,
                    Dam_Blunt = ShotBlunt,
                    Dam_TotalKinetic = ShotPiercing + ShotBlunt,
                    point = hit.point,
                    hitNormal = hit.normal,
                    strikeDir = direction,
                    damageSize = 0.01f,
                    Source_Point = start,
                });
            }
            // The impact effect needs a material definition; without one, the hit deals damage
            // with no effect.
            if (material != null && material.MatDef != null)
            {
                FXM.SpawnImpactEffect(hit.point, hit.normal, (int)material.MatDef.ImpactEffectType,
                    ImpactEffectMagnitude.Large, false, false, Color.white, null);
            }
        }

        // The first remaining link to frame the screenshots on, torso first.
        private static Vector3 Body(Sosig sosig)
        {
            // Falls back to the Sosig's own position when none of these links remains.
            SosigLink.SosigBodyPart[] order = { SosigLink.SosigBodyPart.Torso, SosigLink.SosigBodyPart.UpperLink,
                                                 SosigLink.SosigBodyPart.Head, SosigLink.SosigBodyPart.LowerLink };
            foreach (SosigLink.SosigBodyPart part in order)
            {
                SosigLink link = sosig.Links[(int)part];
                if (link != null)
                {
                    return link.transform.position;
                }
            }
            return sosig.transform.position;
        }

        private static string Health(Sosig sosig)
        {
            string[] links = new string[sosig.Links.Count];
            for (int i = 0; i < links.Length; i++)
            {
                // One integrity value per Links entry, rounded by F0, with a dash for a null link;
                // for example, 100/-/80/75.
                links[i] = sosig.Links[i] == null ? "-" : sosig.Links[i].m_integrity.ToString("F0");
            }
            // The folds part is appended only when SoldierBody.Folds returns non-null.
            string folds = SoldierBody.Folds(sosig);
            return $"mustard {sosig.Mustard:F0}, integrity {string.Join("/", links)}" + (folds == null ? "" : $", folds {folds}");
        }

        private static string Armor(Sosig sosig)
        {
            // Builds a new SoldierArmor for the Sosig only to print its Reading.
            return new SoldierArmor(sosig).Reading.ToString();
        }

        // Ground under the point, snapped onto the navmesh.
        private static Vector3 Ground(Vector3 point)
        {
            // Casts 1000 m down from 500 m above the point; with no floor hit, the point is kept
            // as it is.
            if (Floor.Cast(point + Vector3.up * GroundSearch, Vector3.down, GroundSearch * 2f, out RaycastHit hit))
            {
                point = hit.point;
            }
            // Snaps to the nearest navmesh point within 20 m on all areas (mask -1); with none
            // found, the point is returned unsnapped.
            if (NavMesh.SamplePosition(point, out NavMeshHit navMeshHit, 20f, -1))
            {
                return navMeshHit.position;
            }
            return point;
        }
    }
}
