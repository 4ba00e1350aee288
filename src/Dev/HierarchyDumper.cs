/*
 * Writes one JSON snapshot per sosig prefab, taken two seconds after the sosig starts. Each
 * snapshot holds the sosig's state, its layer masks, the collision settings, and a recursive tree
 * of every transform under its root, its de-parented spawn root and anything its hands hold.
 * OnSosigStarted filters out repeats and starts a coroutine on the plugin. After the wait,
 * DumpWhenSettled builds the document from Summary and Node. Node recurses depth-first and turns
 * each component into JSON through ComponentJson, which writes type-specific fields, and
 * MinMaxGradient handles particle colours.
 */
using System.Collections;
using System.Collections.Generic;
using FistVR;
using HumanoidSoldier.Soldier;
using UnityEngine;
using Valve.Newtonsoft.Json.Linq;

namespace HumanoidSoldier.Dev
{
    // Dumps a sosig's whole scene-graph subtree: every child, every component (per type, with the handful of
    // properties that describe it), and where nodes are parented and which layers they use.
    internal static class HierarchyDumper
    {
        /// <summary>
        /// The wait before reading anything. It lets spawn-time setup such as de-parenting and
        /// equipping finish, so the dump shows the settled state.
        /// </summary>
        private const float SettleSeconds = 2f;

        /// <summary>
        /// Holds prefab names already dumped for the life of the process. Sosigs that share a
        /// prefab name therefore produce only one file.
        /// </summary>
        private static readonly HashSet<string> DumpedPrefabs = new HashSet<string>();

        // Runs once per sosig prefab per session.
        public static void OnSosigStarted(Sosig sosig)
        {
            string prefab = Eligibility.PrefabName(sosig);
            // HashSet.Add returns false for a name that is already present, so the second and
            // later sosigs of a prefab return here without starting a coroutine.
            if (!DumpedPrefabs.Add(prefab))
                return;

            // A static class cannot run a coroutine itself, so it borrows the plugin's
            // MonoBehaviour. The coroutine stops if that behaviour is disabled or destroyed.
            Plugin.Instance.StartCoroutine(DumpWhenSettled(sosig, prefab));
        }

        private static IEnumerator DumpWhenSettled(Sosig sosig, string prefab)
        {
            yield return new WaitForSeconds(SettleSeconds);
            // Unity's overloaded equality makes a sosig destroyed during the wait compare equal to
            // null. That ends the coroutine without writing a file, and the prefab stays marked as
            // dumped.
            if (sosig == null)
                yield break;

            // Dump the root of the sosig, the de-parented spawn root, and whatever the hands are holding.
            JArray roots = new JArray { Node(sosig.transform.root) };
            // The de-parented root and held items sit outside the sosig's transform tree after
            // spawn, so Node on the root alone would miss them.
            if (sosig.DeParentOnSpawn != null)
                roots.Add(Node(sosig.DeParentOnSpawn));
            foreach (SosigHand hand in sosig.Hands)
                if (hand.HeldObject != null)
                    roots.Add(Node(hand.HeldObject.transform));

            // The "enemyId" and "sightLayers" keys are still written with a null value when their
            // source is missing, so every file has the same keys.
            JObject dump = new JObject
            {
                ["prefab"] = prefab,
                ["enemyId"] = sosig.EnemyTemplate != null ? sosig.EnemyTemplate.SosigEnemyID.ToString() : null,
                ["sosig"] = Summary(sosig),
                ["projectileLayers"] = DumpWriter.Layers(AM.PLM),
                ["sightLayers"] = sosig.E != null ? DumpWriter.Layers(sosig.E.LM_VisualOcclusionCheck) : null,
                ["collisions"] = DumpWriter.Collisions(),
                ["roots"] = roots
            };

            // The prefab name becomes part of the file name through FileSafe.
            DumpWriter.Write("hierarchy_" + DumpWriter.FileSafe(prefab) + ".json", dump);
        }

        private static JObject Summary(Sosig sosig)
        {
            // A null link still adds a null entry rather than being skipped, so each array index
            // matches the same position in sosig.Links.
            JArray links = new JArray();
            foreach (SosigLink link in sosig.Links)
                links.Add(link == null ? null : new JObject
                {
                    ["bodyPart"] = link.BodyPart.ToString(),
                    ["name"] = link.name,
                    ["wearables"] = link.m_wearables.Count
                });

            JArray hands = new JArray();
            foreach (SosigHand hand in sosig.Hands)
                hands.Add(new JObject
                {
                    ["isRightHand"] = hand.IsRightHand,
                    ["pose"] = hand.Pose.ToString(),
                    ["held"] = hand.HeldObject != null ? hand.HeldObject.name : null,
                    ["root"] = hand.Root != null
                        ? DumpWriter.PathFrom(hand.Root, sosig.transform.root) : null,
                    ["target"] = hand.Target != null
                        ? DumpWriter.Pose(hand.Target, null) : null
                });

            // Holds the sosig-level state as strings and numbers, plus the navigation agent's
            // radius, height and base offset, next to the per-link and per-hand arrays built
            // above.
            return new JObject
            {
                ["config"] = sosig.ConfigTemplate != null ? sosig.ConfigTemplate.name : null,
                ["bodyState"] = sosig.BodyState.ToString(),
                ["bodyPose"] = sosig.BodyPose.ToString(),
                ["movementState"] = sosig.MovementState.ToString(),
                ["order"] = sosig.CurrentOrder.ToString(),
                ["agentRadius"] = sosig.Agent.radius,
                ["agentHeight"] = sosig.Agent.height,
                ["agentBaseOffset"] = sosig.Agent.baseOffset,
                ["links"] = links,
                ["hands"] = hands
            };
        }

        // A node is its local transform, its world pose, its components and its children.
        public static JObject Node(Transform t)
        {
            // Recurses through every child with no depth limit. The JSON tree mirrors the
            // transform tree exactly, in child order, including inactive objects.
            JArray components = new JArray();
            foreach (Component c in t.GetComponents<Component>())
            {
                // Transform is skipped because its data already appears under "local" and "world".
                // Null entries come from components whose script cannot be loaded.
                if (c == null || c is Transform)
                    continue;
                components.Add(ComponentJson(c));
            }

            JArray children = new JArray();
            foreach (Transform child in t)
                children.Add(Node(child));

            return new JObject
            {
                ["name"] = t.name,
                ["active"] = t.gameObject.activeSelf,
                ["layer"] = LayerMask.LayerToName(t.gameObject.layer),
                ["local"] = new JObject
                {
                    ["position"] = DumpWriter.Vec(t.localPosition),
                    ["rotation"] = DumpWriter.Vec(t.localEulerAngles),
                    ["scale"] = DumpWriter.Vec(t.localScale)
                },
                ["world"] = DumpWriter.Pose(t, null),
                ["components"] = components,
                ["children"] = children
            };
        }

        /// <summary>
        /// The checks are ordered so that Collider and SosigWearable components go to DumpWriter's
        /// dedicated formats and skip the generic type/enabled object. Every other component gets
        /// its type name, and an else-if chain adds fields for the first type that matches.
        /// </summary>
        private static JObject ComponentJson(Component c)
        {
            if (c is Collider)
                return DumpWriter.Collider((Collider) c, null);
            if (c is SosigWearable)
                return DumpWriter.Wearable((SosigWearable) c, c.transform);

            JObject json = new JObject { ["type"] = c.GetType().Name };
            Behaviour behaviour = c as Behaviour;
            // Only Behaviour-derived components have an enabled flag. Renderer derives from
            // Component directly, which is why the renderer branch writes "enabled" itself.
            if (behaviour != null)
                json["enabled"] = behaviour.enabled;

            Rigidbody rigidBody = c as Rigidbody;
            CharacterJoint joint = c as CharacterJoint;
            Renderer renderer = c as Renderer;
            MeshFilter meshFilter = c as MeshFilter;
            SosigLink link = c as SosigLink;
            SosigWeapon weapon = c as SosigWeapon;
            ParticleSystem particles = c as ParticleSystem;

            if (particles != null)
            {
                ParticleSystem.MainModule main = particles.main;
                ParticleSystem.ColorOverLifetimeModule colour = particles.colorOverLifetime;
                json["startColor"] = MinMaxGradient(main.startColor);
                json["colorOverLifetime"] = colour.enabled ? MinMaxGradient(colour.color) : null;
                // Only the constant value of each MinMaxCurve is recorded. A curve or random-range
                // setting shows up as that single number.
                json["startSize"] = main.startSize.constant;
                json["startLifetime"] = main.startLifetime.constant;
                json["gravityModifier"] = main.gravityModifier.constant;
                json["maxParticles"] = main.maxParticles;
                json["collision"] = particles.collision.enabled;
            }
            else if (rigidBody != null)
            {
                json["mass"] = rigidBody.mass;
                json["isKinematic"] = rigidBody.isKinematic;
                json["useGravity"] = rigidBody.useGravity;
            }
            else if (joint != null)
            {
                json["connectedBody"] = joint.connectedBody != null ? joint.connectedBody.name : null;
                json["anchor"] = DumpWriter.Vec(joint.anchor);
                json["connectedAnchor"] = DumpWriter.Vec(joint.connectedAnchor);
                json["axis"] = DumpWriter.Vec(joint.axis);
                json["swingAxis"] = DumpWriter.Vec(joint.swingAxis);
                // Each limit pair is packed into a Vector2, low then high twist, and swing1 then
                // swing2.
                json["twistLimits"] = DumpWriter.Vec(new Vector2(joint.lowTwistLimit.limit, joint.highTwistLimit.limit));
                json["swingLimits"] = DumpWriter.Vec(new Vector2(joint.swing1Limit.limit, joint.swing2Limit.limit));
            }
            else if (renderer != null)
            {
                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                json["enabled"] = renderer.enabled;
                json["worldBounds"] = DumpWriter.Bounds(renderer.bounds);
                // Each shared material becomes one JSON entry, in slot order, so index i matches
                // submesh i.
                json["materials"] = new JArray(System.Array.ConvertAll(renderer.sharedMaterials,
                    m => DumpWriter.Material(m)));
                if (skinned != null)
                {
                    json["mesh"] = skinned.sharedMesh != null ? skinned.sharedMesh.name : null;
                    json["bones"] = skinned.bones.Length;
                }
            }
            else if (meshFilter != null && meshFilter.sharedMesh != null)
            {
                json["mesh"] = meshFilter.sharedMesh.name;
                json["meshBounds"] = DumpWriter.Bounds(meshFilter.sharedMesh.bounds);
            }
            else if (link != null)
            {
                json["bodyPart"] = link.BodyPart.ToString();
                json["damMult"] = link.DamMult;
                json["damMultAVG"] = link.DamMultAVG;
                json["staggerMagnitude"] = link.StaggerMagnitude;
            }
            else if (weapon != null)
            {
                json["weaponType"] = weapon.Type.ToString();
                json["meleeType"] = weapon.MeleeType.ToString();
                json["ammoType"] = weapon.AmmoType.ToString();
                // Null when the weapon has no physical object or that object has no wrapper.
                json["itemId"] = weapon.O != null && weapon.O.ObjectWrapper != null
                    ? weapon.O.ObjectWrapper.ItemID : null;
                json["muzzle"] = weapon.Muzzle != null
                    ? DumpWriter.PathFrom(weapon.Muzzle, weapon.transform) : null;
            }

            return json;
        }

        /// <summary>
        /// Every colour and gradient field is written whatever the mode, so the reader must use
        /// "mode" to tell which of them the system actually uses.
        /// </summary>
        private static JObject MinMaxGradient(ParticleSystem.MinMaxGradient gradient)
        {
            return new JObject
            {
                ["mode"] = gradient.mode.ToString(),
                ["color"] = DumpWriter.Color(gradient.color),
                ["colorMin"] = DumpWriter.Color(gradient.colorMin),
                ["colorMax"] = DumpWriter.Color(gradient.colorMax),
                ["gradient"] = DumpWriter.Gradient(gradient.gradient),
                ["gradientMin"] = DumpWriter.Gradient(gradient.gradientMin),
                ["gradientMax"] = DumpWriter.Gradient(gradient.gradientMax)
            };
        }
    }
}
