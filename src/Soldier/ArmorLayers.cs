using System.Collections.Generic;
using UnityEngine;

namespace HumanoidSoldier.Soldier
{
    // Resolving overlapping armor into what a link is wearing, and where per
    // region. Best piece per probe spot, so highest tier wins; a region counts
    // once the required share of its probes have it.
    internal static class ArmorLayers
    {
        /// <summary>
        /// Order matters: tiers are compared and cast to int, so they must stay ascending from None
        /// to Heavy.
        /// </summary>
        public enum Tier { None, Mask, Light, Medium, Heavy }

        public struct Coverage
        {
            public bool Covered;
            public Tier Tier;
        }

        public struct Piece
        {
            public Vector3 Min, Max;
            public Tier Tier;

            public Piece(Vector3 min, Vector3 max, Tier tier)
            {
                Min = min;
                Max = max;
                Tier = tier;
            }
        }

        // "Covered" tolerates a little slack around each piece's bounds.
        private const float WrapShare = 0.8f;
        /// <summary>
        /// The share of probes needed is fractional and compared against whole counts. Around has
        /// 24 probes, so 0.8 needs 20; Crown has 9, so 0.5 needs 5; a single probe needs 1.
        /// </summary>
        private const float ZoneShare = 0.5f;
        /// <summary>
        /// Per axis, so a probe up to 2 cm outside a piece's box still counts as inside.
        /// </summary>
        private const float Slack = 0.02f;

        // Pieces whose far edge lies behind this depth count as back gear.
        private const float BackEdge = -0.05f;

        /// <summary>
        /// 8 probes at 45-degree steps on a 0.15 radius, at three heights, make 24 probes. Angle 0
        /// lies on +z.
        /// </summary>
        public static readonly Vector3[] Around = Ring(0.15f, 8, -0.2f, 0f, 0.2f);
        /// <summary>
        /// A top probe plus a ring of 8, which makes 9.
        /// </summary>
        public static readonly Vector3[] Crown = Join(
            new[] { new Vector3(0f, 0.29f, 0f) },
            Ring(0.13f, 8, 0.22f));
        public static readonly Vector3[] Brim = Ring(0.2f, 8, 0.17f);
        /// <summary>
        /// Three probes at -35, 0 and 35 degrees at two heights, which makes 6. For example, x =
        /// ±0.086 and z = 0.123.
        /// </summary>
        public static readonly Vector3[] Face = Front(0.15f, 35f, -0.12f, -0.04f);
        public static readonly Vector3[] Eyes = Front(0.15f, 35f, 0.07f);
        public static readonly Vector3[] LeftShoulder = { new Vector3(-0.15f, 0.15f, 0f) };
        public static readonly Vector3[] RightShoulder = { new Vector3(0.15f, 0.15f, 0f) };
        /// <summary>
        /// A single probe behind the torso. Any piece containing it covers the back.
        /// </summary>
        public static readonly Vector3[] Back = { new Vector3(0f, 0.05f, -0.25f) };

        // True only when the piece closes around the region at the probed heights.
        public static bool Wraps(Piece piece)
        {
            // Tests one piece alone, so two pieces that only close the ring together do not count
            // as wrapping.
            return Reach(new[] { piece }, Around, WrapShare).Covered;
        }

        // The highest tier that closes around the region.
        public static Tier Shell(IList<Piece> pieces)
        {
            return Reach(pieces, Around, WrapShare).Tier;
        }

        // Gear left after removing every wrapping piece.
        public static List<Piece> Partial(IList<Piece> pieces)
        {
            // Pieces that wrap only in combination stay in the result.
            var result = new List<Piece>();
            foreach (var piece in pieces)
                if (!Wraps(piece))
                    result.Add(piece);
            return result;
        }

        // Worn gear split at the torso's middle: front pieces are plate carriers
        // and the like, back pieces are rigs and backpacks.
        public static void SplitBack(IList<Piece> pieces, out List<Piece> front, out List<Piece> back)
        {
            front = new List<Piece>();
            back = new List<Piece>();
            foreach (var piece in pieces)
                (piece.Max.z < BackEdge ? back : front).Add(piece);
        }

        /// <summary>
        /// Inclusive of `tier`.
        /// </summary>
        public static List<Piece> AtLeast(IList<Piece> pieces, Tier tier)
        {
            var result = new List<Piece>();
            foreach (var piece in pieces)
                if (piece.Tier >= tier)
                    result.Add(piece);
            return result;
        }

        // Peak protection, not where it reaches: that is Shell.
        public static Tier Strongest(IList<Piece> pieces)
        {
            // Stays None for an empty list.
            var tier = Tier.None;
            foreach (var piece in pieces)
                if (piece.Tier > tier)
                    tier = piece.Tier;
            return tier;
        }

        // Coverage of the given probe spots.
        public static Coverage Zone(IList<Piece> pieces, Vector3[] spots)
        {
            return Reach(pieces, spots, ZoneShare);
        }

        // The highest tier that reaches `share` of the probes.
        private static Coverage Reach(IList<Piece> pieces, Vector3[] spots, float share)
        {
            var best = new int[spots.Length];
            for (var i = 0; i < spots.Length; i++)
            {
                // -1 marks a probe no piece contains. 0 marks a probe held only by Tier.None
                // pieces.
                best[i] = -1;
                foreach (var piece in pieces)
                    if ((int)piece.Tier > best[i] && Contains(piece, spots[i]))
                        best[i] = (int)piece.Tier;
            }
            var need = share * spots.Length;
            // Covered counts probes holding any piece, including Tier.None. So Covered can be true
            // while Tier stays None.
            var coverage = new Coverage { Covered = Count(best, 0) >= need };
            // Counts only shrink as the tier rises, so the last tier that passes is the highest.
            // Tier stays None when even Mask falls short.
            for (var tier = Tier.Mask; tier <= Tier.Heavy; tier++)
                if (Count(best, (int)tier) >= need)
                    coverage.Tier = tier;
            return coverage;
        }

        private static int Count(int[] best, int atLeast)
        {
            var count = 0;
            foreach (var tier in best)
                count += tier >= atLeast ? 1 : 0;
            return count;
        }

        private static bool Contains(Piece piece, Vector3 spot)
        {
            return spot.x >= piece.Min.x - Slack && spot.x <= piece.Max.x + Slack
                && spot.y >= piece.Min.y - Slack && spot.y <= piece.Max.y + Slack
                && spot.z >= piece.Min.z - Slack && spot.z <= piece.Max.z + Slack;
        }

        private static Vector3[] Ring(float radius, int count, params float[] heights)
        {
            var result = new List<Vector3>();
            foreach (var height in heights)
                for (var i = 0; i < count; i++)
                {
                    // i = 0 gives (0, height, radius), straight ahead on +z.
                    var angle = i * Mathf.PI * 2f / count;
                    result.Add(new Vector3(
                        Mathf.Sin(angle) * radius, height, Mathf.Cos(angle) * radius));
                }
            return result.ToArray();
        }

        // Probes across the face, in degrees either side of straight ahead.
        private static Vector3[] Front(float radius, float spread, params float[] heights)
        {
            var result = new List<Vector3>();
            foreach (var height in heights)
                foreach (var degrees in new[] { -spread, 0f, spread })
                {
                    var angle = degrees * Mathf.Deg2Rad;
                    result.Add(new Vector3(
                        Mathf.Sin(angle) * radius, height, Mathf.Cos(angle) * radius));
                }
            return result.ToArray();
        }

        private static Vector3[] Join(Vector3[] first, Vector3[] second)
        {
            var result = new List<Vector3>(first);
            result.AddRange(second);
            return result.ToArray();
        }
    }
}
