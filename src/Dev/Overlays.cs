/*
 * Builds see-through visual copies of colliders so hitboxes can be seen in the scene. BodyHitboxes
 * covers a soldier's SoldierHitbox colliders, tinting each by layer and, for shells, by tier,
 * while SosigHitboxes colours a sosig's link and wearable colliders. Both first call Materials,
 * which lazily creates the shared tinted materials once. Each copy is a child of its collider, so
 * it moves with it. The caller keeps the returned list and passes it to Show to toggle visibility
 * or Clear to destroy the copies.
 */
using System.Collections.Generic;
using FistVR;
using HumanoidSoldier.Soldier;
using UnityEngine;
using UnityEngine.Rendering;

namespace HumanoidSoldier.Dev
{
    // Translucent copies of a hitbox's own collider, tinted by the layer it stands for and parented to the
    // collider so they follow it.
    internal static class Overlays
    {
        /// <summary>
        /// The name given to every overlay GameObject, letting other code recognise overlay objects
        /// by name.
        /// </summary>
        public const string ShapeName = "OverlayShape";

        /// <summary>
        /// These materials are created once on first use and shared by all overlays. Clear destroys
        /// only the shape objects, never these.
        /// </summary>
        private static Material FleshMaterial;
        private static Material PlateMaterial;
        private static Material[] ShellMaterials;
        private static Material SosigFleshMaterial;
        private static Material SosigArmorMaterial;

        private static readonly Color FleshColor = new Color(0.2f, 1.0f, 0.3f, 0.3f);
        private static readonly Color PlateColor = new Color(0.75f, 0.3f, 1.0f, 0.4f);
        /// <summary>
        /// Indexed by shell tier minus two, as Tinted clamps it.
        /// </summary>
        private static readonly Color[] ShellColors =
        {
            new Color(0.5f, 0.8f, 1.0f, 0.3f),   // tier 2
            new Color(0.2f, 0.5f, 1.0f, 0.35f),  // tier 3
            new Color(0.05f, 0.15f, 0.7f, 0.45f) // tier 4 and up
        };

        private static readonly Color SosigFleshColor = new Color(1.0f, 0.15f, 0.15f, 0.3f);
        private static readonly Color SosigArmorColor = new Color(1.0f, 0.9f, 0.1f, 0.35f);

        public static Material SeeThrough(Color color)
        {
            // The Material(Material) constructor copies the glass asset, so tinting and gloss
            // changes touch only the copy.
            Material material = new Material(SoldierAssets.Material("Glass")) { color = color };
            material.SetFloat("_Glossiness", 0.2f);
            return material;
        }

        public static List<GameObject> BodyHitboxes(Transform soldier)
        {
            Materials();
            List<GameObject> shapes = new List<GameObject>();
            // Counts are indexed by the hitbox layer's numeric value and logged in that order as
            // flesh, shell and plate.
            int[] counts = new int[3];
            // Passing true includes hitboxes on inactive objects, so overlays exist for them too
            // and appear when the hitbox is activated.
            foreach (SoldierHitbox hitbox in soldier.GetComponentsInChildren<SoldierHitbox>(true))
            {
                counts[(int) hitbox.Layer]++;
                Add(shapes, hitbox.Collider, Tinted(hitbox));
            }
            Plugin.Log.LogInfo(string.Format("Overlay: {0} flesh, {1} shell, and {2} plate hitboxes",
                counts[0], counts[1], counts[2]));
            return shapes;
        }

        public static List<GameObject> SosigHitboxes(Sosig sosig)
        {
            Materials();
            List<GameObject> shapes = new List<GameObject>();
            foreach (Collider collider in SosigColliders.Links(sosig))
                Add(shapes, collider, SosigFleshMaterial);
            foreach (Collider collider in SosigColliders.Wearables(sosig))
                Add(shapes, collider, SosigArmorMaterial);
            return shapes;
        }

        public static void Show(List<GameObject> shapes, bool shown)
        {
            // Entries can already be null here because destroying a collider's object also
            // destroys its child overlay.
            foreach (GameObject shape in shapes)
                if (shape != null)
                    shape.SetActive(shown);
        }

        public static void Clear(List<GameObject> shapes)
        {
            foreach (GameObject shape in shapes)
                if (shape != null)
                    Object.Destroy(shape);
            // The list is emptied after the objects are destroyed, so it can be reused for the
            // next set of overlays.
            shapes.Clear();
        }

        private static void Materials()
        {
            // All materials are created together, so a non-null FleshMaterial means the rest exist
            // as well.
            if (FleshMaterial != null)
                return;
            FleshMaterial = SeeThrough(FleshColor);
            PlateMaterial = SeeThrough(PlateColor);
            ShellMaterials = new Material[ShellColors.Length];
            for (int i = 0; i < ShellColors.Length; i++)
                ShellMaterials[i] = SeeThrough(ShellColors[i]);
            SosigFleshMaterial = SeeThrough(SosigFleshColor);
            SosigArmorMaterial = SeeThrough(SosigArmorColor);
        }

        private static Material Tinted(SoldierHitbox hitbox)
        {
            switch (hitbox.Layer)
            {
                case SoldierHitbox.Kind.Shell:
                    // The tier is shifted so tier 2 maps to index 0. Lower tiers clamp to 0, and
                    // anything above tier 4 clamps to the last colour. For example, tier 3 gives
                    // index 1 and tier 6 gives 4, which clamps to 2.
                    return ShellMaterials[Mathf.Clamp((int) hitbox.Tier - 2, 0, ShellMaterials.Length - 1)];
                case SoldierHitbox.Kind.Plate:
                    return PlateMaterial;
                default:
                    return FleshMaterial;
            }
        }

        /// <summary>
        /// Colliders of any unsupported type give no shape, so the returned list can be shorter
        /// than the number of hitboxes.
        /// </summary>
        private static void Add(List<GameObject> shapes, Collider collider, Material material)
        {
            GameObject shape = Shape(collider, material);
            if (shape != null)
                shapes.Add(shape);
        }

        private static GameObject Shape(Collider collider, Material material)
        {
            Mesh mesh;
            Vector3 center = Vector3.zero;
            Quaternion rotation = Quaternion.identity;
            Vector3 size = Vector3.one;

            if (collider is CapsuleCollider)
            {
                CapsuleCollider capsule = (CapsuleCollider) collider;
                mesh = SoldierAssets.Primitive(PrimitiveType.Capsule);
                center = capsule.center;
                rotation = Quaternion.FromToRotation(Vector3.up, Axis(capsule.direction));
                // Unity's primitive capsule is 1 unit across and 2 tall, so the scale is the
                // diameter across and half the height along the axis. For example, radius 0.1 and
                // height 0.6 give a scale of (0.2, 0.3, 0.2).
                size = new Vector3(
                    capsule.radius * 2f, capsule.height * 0.5f, capsule.radius * 2f);
            }
            else if (collider is SphereCollider)
            {
                SphereCollider sphere = (SphereCollider) collider;
                mesh = SoldierAssets.Primitive(PrimitiveType.Sphere);
                center = sphere.center;
                // The primitive sphere has diameter 1, so scaling by twice the radius matches the
                // collider.
                size = Vector3.one * (sphere.radius * 2f);
            }
            else if (collider is BoxCollider)
            {
                BoxCollider box = (BoxCollider) collider;
                mesh = SoldierAssets.Primitive(PrimitiveType.Cube);
                center = box.center;
                size = box.size;
            }
            else if (collider is MeshCollider && ((MeshCollider) collider).sharedMesh != null)
            {
                // A mesh collider's mesh is already in the collider's local space, so the default
                // zero offset, no rotation and unit scale are kept.
                mesh = ((MeshCollider) collider).sharedMesh;
            }
            else
            {
                return null;
            }

            GameObject shape = new GameObject(ShapeName);
            // Passing false keeps the local values set below relative to the collider's transform.
            // This matches how collider centre and size are defined, so the copy inherits the
            // collider's scale and follows it.
            shape.transform.SetParent(collider.transform, false);
            shape.transform.localPosition = center;
            shape.transform.localRotation = rotation;
            shape.transform.localScale = size;
            shape.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = shape.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // Shadows are turned off so the overlays do not darken the model they cover.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return shape;
        }

        private static Vector3 Axis(int direction)
        {
            // The axis follows CapsuleCollider.direction, where 0 is X, 1 is Y and 2 is Z. Any
            // other value falls back to up.
            return direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
        }
    }
}
