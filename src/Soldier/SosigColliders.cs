/*
 * Gathers a Sosig's non-trigger colliders, either from each link's mesh object or from the
 * wearables those links carry. Each method is a lazy iterator that reads the Sosig's lists only
 * when enumerated. The per-link wearable overload pairs each collider with its wearable, and the
 * per-Sosig overload flattens that over every non-null link.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace HumanoidSoldier.Soldier
{
    /**
     * The solid colliders on a Sosig's link meshes and on the wearables its
     * links carry.
     */
    internal static class SosigColliders
    {
        public static IEnumerable<Collider> Links(Sosig sosig)
        {
            for (var i = 0; i < sosig.Links.Count; i++)
            {
                // Links and Meshes are read at the same index, so they are treated as parallel
                // lists, and a null in either skips that link.
                if (sosig.Links[i] == null || sosig.Meshes[i] == null)
                {
                    continue;
                }

                // GetComponents looks only at the mesh object itself, unlike the wearables, whose
                // inactive children are searched too.
                foreach (var collider in sosig.Meshes[i].GetComponents<Collider>())
                {
                    if (!collider.isTrigger)
                    {
                        yield return collider;
                    }
                }
            }
        }

        public static IEnumerable<KeyValuePair<SosigWearable, Collider>> Wearables(SosigLink link)
        {
            foreach (var wearable in link.m_wearables)
            {
                if (wearable == null)
                {
                    continue;
                }

                foreach (var collider in wearable.GetComponentsInChildren<Collider>(true))
                {
                    if (!collider.isTrigger)
                    {
                        yield return new KeyValuePair<SosigWearable, Collider>(wearable, collider);
                    }
                }
            }
        }

        public static IEnumerable<Collider> Wearables(Sosig sosig)
        {
            foreach (var link in sosig.Links)
            {
                if (link == null)
                {
                    continue;
                }

                foreach (var wearable in Wearables(link))
                {
                    yield return wearable.Value;
                }
            }
        }
    }
}
