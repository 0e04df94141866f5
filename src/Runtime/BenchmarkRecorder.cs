/*
 * Compares two support values for each structural node, one named vanilla and one named graph, and
 * keeps running statistics on how far apart they are. Record turns each pair into a
 * NodeComparison. If the pair barely differs from that node's last recorded comparison, Record
 * skips it; otherwise it feeds a ComparisonSample into both a lifetime accumulator and a window
 * accumulator. SnapshotAndResetWindow combines the two accumulators with per-node current state, a
 * per-material summary and a ranked list of the worst nodes, then clears only the window.
 * ComparisonTotals and BenchmarkSnapshot carry those results out to callers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using WearNTear = global::WearNTear;

namespace TelmeVia.Runtime
{
    /// <summary>
    /// Holds three pieces of state: the latest stored comparison for each node id, totals over
    /// every recorded sample since the last Reset, and totals since the last snapshot.
    /// </summary>
    internal sealed class BenchmarkRecorder
    {
        /// <summary>
        /// Tolerance for both span checks and for the squared position distance in IsEquivalentTo.
        /// Because it is compared against a squared distance, positions within 0.01 units count as
        /// the same.
        /// </summary>
        private const float Epsilon = 0.0001f;

        /// <summary>
        /// Stores only the most recent accepted comparison for each node. A rejected near-duplicate
        /// leaves the older entry in place, so each new value is measured against the last one that
        /// was recorded, not the last one seen.
        /// </summary>
        private readonly Dictionary<int, NodeComparison> latestByNode = new Dictionary<int, NodeComparison>();
        private readonly ComparisonAccumulator lifetime = new ComparisonAccumulator();
        private readonly ComparisonAccumulator window = new ComparisonAccumulator();

        /// <summary>
        /// Returns true when the comparison was counted and false when it matched the stored one
        /// for this node. Each call that returns true adds exactly one sample to both accumulators.
        /// </summary>
        internal bool Record(
            int nodeId,
            string nodeName,
            WearNTear.MaterialType materialType,
            Core.MaterialProfile material,
            float vanilla,
            float graph,
            bool vanillaStable,
            bool graphStable,
            float visualMismatchThreshold,
            float changeEpsilon,
            Vector3 position,
            int zoneX,
            int zoneY,
            float distanceFromReference,
            bool outsideActiveArea,
            AnchorKind anchor,
            int linkCount)
        {
            float rawDifference = Math.Abs(vanilla - graph);
            float vanillaNormalized = NormalizeSupport(vanilla, material);
            float graphNormalized = NormalizeSupport(graph, material);
            GetVisualValue(vanilla, material, out float vanillaVisual, out bool vanillaBlue);
            GetVisualValue(graph, material, out float graphVisual, out bool graphBlue);
            // Two values on the blue side agree fully (0), a blue and a non-blue value disagree
            // fully (1), and two non-blue values differ by their visual fractions. With min 10 and
            // max 100, supports 30 and 50 give fractions 0.5 and 1, so the difference is 0.5.
            float visualDifference = vanillaBlue == graphBlue
                ? (vanillaBlue ? 0f : Math.Abs(vanillaVisual - graphVisual))
                : 1f;
            bool stabilityMismatch = vanillaStable != graphStable;
            // The threshold is clamped into 0..1. A threshold of 0 marks every comparison as a
            // visual mismatch; a threshold of 1 marks only blue/non-blue disagreements.
            bool visualMismatch = visualDifference >= Mathf.Clamp01(visualMismatchThreshold);

            NodeComparison comparison = new NodeComparison(
                nodeId,
                nodeName,
                materialType,
                vanilla,
                graph,
                vanillaNormalized,
                graphNormalized,
                visualDifference,
                stabilityMismatch,
                visualMismatch,
                position,
                zoneX,
                zoneY,
                distanceFromReference,
                outsideActiveArea,
                anchor,
                linkCount);

            // Equivalence ignores the name, the distance and the visual difference, and compares
            // supports within changeEpsilon clamped to 0.00001..10. A match returns before any
            // accumulator or the stored entry changes.
            if (latestByNode.TryGetValue(nodeId, out NodeComparison previous) &&
                previous.IsEquivalentTo(comparison, Mathf.Clamp(changeEpsilon, 0.00001f, 10f)))
            {
                return false;
            }

            ComparisonSample sample = new ComparisonSample(
                rawDifference,
                Math.Abs(vanillaNormalized - graphNormalized),
                visualDifference,
                stabilityMismatch,
                visualMismatch);
            // The raw difference is the absolute gap in support units, while the other two
            // differences stay within 0..1.
            lifetime.Add(sample);
            window.Add(sample);
            latestByNode[nodeId] = comparison;
            return true;
        }

        /// <summary>
        /// Forgets only the node's stored comparison, so its next Record is always counted. Samples
        /// already in the lifetime and window totals stay.
        /// </summary>
        internal void RemoveNode(int nodeId)
        {
            latestByNode.Remove(nodeId);
        }

        /// <summary>
        /// Node counts, the material summary and the top list come from the stored per-node
        /// comparisons, so they describe current state. Lifetime and window totals come from every
        /// accepted sample. Only the window is cleared, after both totals have been captured.
        /// </summary>
        internal BenchmarkSnapshot SnapshotAndResetWindow(int topDifferenceCount)
        {
            int stabilityMismatchNodes = 0;
            int visualMismatchNodes = 0;
            MaterialSummaryAccumulator materialSummary = new MaterialSummaryAccumulator();
            // At most 20 nodes are ranked. Zero or less skips the ranking and yields an empty
            // top-list string.
            int retained = Mathf.Clamp(topDifferenceCount, 0, 20);
            NodeComparison[] topDifferences = retained > 0 ? new NodeComparison[retained] : null;
            float[] topScores = retained > 0 ? new float[retained] : null;
            int topCount = 0;

            foreach (NodeComparison comparison in latestByNode.Values)
            {
                if (comparison.StabilityMismatch)
                {
                    stabilityMismatchNodes++;
                }

                if (comparison.VisualMismatch)
                {
                    visualMismatchNodes++;
                }

                materialSummary.Add(comparison);

                // A node with no mismatch and both differences at or below 0.0005 is left out of
                // the ranking, even when slots are free.
                if (retained > 0 &&
                    (comparison.StabilityMismatch ||
                     comparison.VisualMismatch ||
                     comparison.NormalizedDifference > 0.0005f ||
                     comparison.VisualDifference > 0.0005f))
                {
                    InsertTop(topDifferences, topScores, ref topCount, comparison, comparison.Score);
                }
            }

            BenchmarkSnapshot snapshot = new BenchmarkSnapshot(
                lifetime.Snapshot(),
                window.Snapshot(),
                latestByNode.Count,
                stabilityMismatchNodes,
                visualMismatchNodes,
                materialSummary.BuildSummary(),
                BuildTopSummary(topDifferences, topCount));
            window.Reset();
            return snapshot;
        }

        /// <summary>
        /// Clears every stored comparison and both accumulators, so the next snapshot starts from
        /// zero.
        /// </summary>
        internal void Reset()
        {
            latestByNode.Clear();
            lifetime.Reset();
            window.Reset();
        }

        /// <summary>
        /// Keeps top sorted by descending score and inserts in place. The candidate goes before the
        /// first entry with a strictly lower score, so on a tie earlier arrivals stay first.
        /// Example with capacity 3 and scores 5, 3, 1: score 2 lands at index 2 and replaces 1,
        /// while used stays 3; score 0.5 finds insertAt 3, which equals capacity, and is dropped.
        /// </summary>
        private static void InsertTop(
            NodeComparison[] top,
            float[] scores,
            ref int used,
            NodeComparison candidate,
            float score)
        {
            int capacity = top.Length;
            int insertAt = used;
            for (int i = 0; i < used; i++)
            {
                if (score > scores[i])
                {
                    insertAt = i;
                    break;
                }
            }

            if (insertAt >= capacity)
            {
                return;
            }

            // When the array is full, the shift overwrites the last entry rather than moving it
            // past the end.
            int last = Math.Min(used, capacity - 1);
            for (int i = last; i > insertAt; i--)
            {
                top[i] = top[i - 1];
                scores[i] = scores[i - 1];
            }

            top[insertAt] = candidate;
            scores[insertAt] = score;
            if (used < capacity)
            {
                used++;
            }
        }

        /// <summary>
        /// Joins entries with " | " in ranked order. Each entry reads name#id[material] followed by
        /// the v, g, n, c, a, e, z, d, out and p fields, with ",STABLE!" appended when the
        /// stability flags differ.
        /// </summary>
        private static string BuildTopSummary(NodeComparison[] top, int count)
        {
            if (top == null || count <= 0)
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder(512);
            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                {
                    builder.Append(" | ");
                }

                NodeComparison comparison = top[i];
                builder.Append(comparison.Name);
                builder.Append('#');
                builder.Append(comparison.NodeId);
                builder.Append('[');
                builder.Append(comparison.MaterialType);
                builder.Append("]:v=");
                builder.Append(comparison.VanillaSupport.ToString("F1"));
                builder.Append(",g=");
                builder.Append(comparison.GraphSupport.ToString("F1"));
                builder.Append(",n=");
                builder.Append(comparison.NormalizedDifference.ToString("F3"));
                builder.Append(",c=");
                builder.Append(comparison.VisualDifference.ToString("F3"));
                builder.Append(",a=");
                builder.Append(comparison.Anchor);
                builder.Append(",e=");
                builder.Append(comparison.LinkCount);
                builder.Append(",z=");
                builder.Append(comparison.ZoneX);
                builder.Append('/');
                builder.Append(comparison.ZoneY);
                builder.Append(",d=");
                builder.Append(comparison.DistanceFromReference.ToString("F1"));
                builder.Append(",out=");
                builder.Append(comparison.OutsideActiveArea ? '1' : '0');
                builder.Append(",p=");
                AppendPosition(builder, comparison.Position);
                if (comparison.StabilityMismatch)
                {
                    builder.Append(",STABLE!");
                }
            }

            return builder.ToString();
        }

        private static void AppendPosition(StringBuilder builder, Vector3 position)
        {
            builder.Append('(');
            builder.Append(position.x.ToString("F1"));
            builder.Append(',');
            builder.Append(position.y.ToString("F1"));
            builder.Append(',');
            builder.Append(position.z.ToString("F1"));
            builder.Append(')');
        }

        /// <summary>
        /// Maps support onto 0..1 between the material's minimum and maximum; with min 10 and max
        /// 100, support 55 gives 0.5. When the span is 0.0001 or less, the result becomes a step at
        /// the minimum.
        /// </summary>
        private static float NormalizeSupport(float support, Core.MaterialProfile material)
        {
            float span = material.MaxSupport - material.MinSupport;
            if (span <= Epsilon)
            {
                return support >= material.MinSupport ? 1f : 0f;
            }

            return Mathf.Clamp01((support - material.MinSupport) / span);
        }

        /// <summary>
        /// Support at or above MaxSupport sets blue and a value of -1. Below that, the fraction
        /// runs from MinSupport up to half of MaxSupport: with min 10 and max 100, support 30 gives
        /// 0.5 and 60 or more gives 1. A span of 0.0001 or less, including a half-maximum at or
        /// below the minimum, becomes a step at the minimum.
        /// </summary>
        private static void GetVisualValue(
            float support,
            Core.MaterialProfile material,
            out float value,
            out bool blue)
        {
            blue = support >= material.MaxSupport;
            if (blue)
            {
                value = -1f;
                return;
            }

            float span = material.MaxSupport * 0.5f - material.MinSupport;
            if (span <= Epsilon)
            {
                value = support >= material.MinSupport ? 1f : 0f;
                return;
            }

            value = Mathf.Clamp01((support - material.MinSupport) / span);
        }

        /// <summary>
        /// One accepted comparison, reduced to the values the accumulators sum, count and take
        /// maxima of.
        /// </summary>
        private struct ComparisonSample
        {
            internal readonly float RawDifference;
            internal readonly float NormalizedDifference;
            internal readonly float VisualDifference;
            internal readonly bool StabilityMismatch;
            internal readonly bool VisualMismatch;

            internal ComparisonSample(
                float rawDifference,
                float normalizedDifference,
                float visualDifference,
                bool stabilityMismatch,
                bool visualMismatch)
            {
                RawDifference = rawDifference;
                NormalizedDifference = normalizedDifference;
                VisualDifference = visualDifference;
                StabilityMismatch = stabilityMismatch;
                VisualMismatch = visualMismatch;
            }
        }

        /// <summary>
        /// Sums are kept in double and counts in long, so long runs do not lose the average to
        /// float rounding or overflow an int.
        /// </summary>
        private sealed class ComparisonAccumulator
        {
            private long comparisons;
            private long stabilityMismatches;
            private long visualMismatches;
            private double rawDifferenceSum;
            private double normalizedDifferenceSum;
            private double visualDifferenceSum;
            /// <summary>
            /// Maxima start at 0, which is the lowest possible value because every difference fed
            /// in is an absolute value.
            /// </summary>
            private float maximumRawDifference;
            private float maximumNormalizedDifference;
            private float maximumVisualDifference;

            internal void Add(ComparisonSample sample)
            {
                comparisons++;
                if (sample.StabilityMismatch)
                {
                    stabilityMismatches++;
                }

                if (sample.VisualMismatch)
                {
                    visualMismatches++;
                }

                rawDifferenceSum += sample.RawDifference;
                normalizedDifferenceSum += sample.NormalizedDifference;
                visualDifferenceSum += sample.VisualDifference;
                maximumRawDifference = Math.Max(maximumRawDifference, sample.RawDifference);
                maximumNormalizedDifference = Math.Max(
                    maximumNormalizedDifference,
                    sample.NormalizedDifference);
                maximumVisualDifference = Math.Max(maximumVisualDifference, sample.VisualDifference);
            }

            /// <summary>
            /// Each average is its sum divided by the count, with 0 in place of the division when
            /// nothing was added.
            /// </summary>
            internal ComparisonTotals Snapshot()
            {
                return new ComparisonTotals(
                    comparisons,
                    stabilityMismatches,
                    visualMismatches,
                    comparisons == 0 ? 0d : rawDifferenceSum / comparisons,
                    maximumRawDifference,
                    comparisons == 0 ? 0d : normalizedDifferenceSum / comparisons,
                    maximumNormalizedDifference,
                    comparisons == 0 ? 0d : visualDifferenceSum / comparisons,
                    maximumVisualDifference);
            }

            internal void Reset()
            {
                comparisons = 0;
                stabilityMismatches = 0;
                visualMismatches = 0;
                rawDifferenceSum = 0d;
                normalizedDifferenceSum = 0d;
                visualDifferenceSum = 0d;
                maximumRawDifference = 0f;
                maximumNormalizedDifference = 0f;
                maximumVisualDifference = 0f;
            }
        }

        /// <summary>
        /// Stored state of a node's latest accepted comparison, also used for ranking and for the
        /// per-material summary.
        /// </summary>
        private struct NodeComparison
        {
            internal readonly int NodeId;
            internal readonly string Name;
            internal readonly WearNTear.MaterialType MaterialType;
            internal readonly float VanillaSupport;
            internal readonly float GraphSupport;
            internal readonly float VanillaNormalized;
            internal readonly float GraphNormalized;
            internal readonly float VisualDifference;
            internal readonly bool StabilityMismatch;
            internal readonly bool VisualMismatch;
            internal readonly Vector3 Position;
            internal readonly int ZoneX;
            internal readonly int ZoneY;
            internal readonly float DistanceFromReference;
            internal readonly bool OutsideActiveArea;
            internal readonly AnchorKind Anchor;
            internal readonly int LinkCount;

            internal NodeComparison(
                int nodeId,
                string name,
                WearNTear.MaterialType materialType,
                float vanillaSupport,
                float graphSupport,
                float vanillaNormalized,
                float graphNormalized,
                float visualDifference,
                bool stabilityMismatch,
                bool visualMismatch,
                Vector3 position,
                int zoneX,
                int zoneY,
                float distanceFromReference,
                bool outsideActiveArea,
                AnchorKind anchor,
                int linkCount)
            {
                NodeId = nodeId;
                // A null or empty name is stored as "WearNTear", so the summary text always has a
                // label.
                Name = string.IsNullOrEmpty(name) ? "WearNTear" : name;
                MaterialType = materialType;
                VanillaSupport = vanillaSupport;
                GraphSupport = graphSupport;
                VanillaNormalized = vanillaNormalized;
                GraphNormalized = graphNormalized;
                VisualDifference = visualDifference;
                StabilityMismatch = stabilityMismatch;
                VisualMismatch = visualMismatch;
                Position = position;
                ZoneX = zoneX;
                ZoneY = zoneY;
                DistanceFromReference = distanceFromReference;
                OutsideActiveArea = outsideActiveArea;
                Anchor = anchor;
                LinkCount = linkCount;
            }

            internal float NormalizedDifference => Math.Abs(VanillaNormalized - GraphNormalized);

            /// <summary>
            /// Both differences lie in 0..1, so adding 2 for a stability mismatch ranks every such
            /// node above every node without one. Among nodes in the same group, the larger of the
            /// normalized and visual differences decides.
            /// </summary>
            internal float Score
            {
                get
                {
                    float difference = Math.Max(NormalizedDifference, VisualDifference);
                    return StabilityMismatch ? difference + 2f : difference;
                }
            }

            internal bool IsEquivalentTo(NodeComparison other, float epsilon)
            {
                return MaterialType == other.MaterialType
                    && Math.Abs(VanillaSupport - other.VanillaSupport) <= epsilon
                    && Math.Abs(GraphSupport - other.GraphSupport) <= epsilon
                    && StabilityMismatch == other.StabilityMismatch
                    && VisualMismatch == other.VisualMismatch
                    && Anchor == other.Anchor
                    && LinkCount == other.LinkCount
                    && ZoneX == other.ZoneX
                    && ZoneY == other.ZoneY
                    && OutsideActiveArea == other.OutsideActiveArea
                    && Vector3.SqrMagnitude(Position - other.Position) <= Epsilon;
            }
        }

        /// <summary>
        /// Built fresh on each snapshot from the stored comparisons, grouped by material type.
        /// </summary>
        private sealed class MaterialSummaryAccumulator
        {
            private readonly Dictionary<WearNTear.MaterialType, MaterialCurrentStats> values =
                new Dictionary<WearNTear.MaterialType, MaterialCurrentStats>();

            internal void Add(NodeComparison comparison)
            {
                // A missing key yields a zeroed struct, so the first node of a material starts its
                // counts at zero. Because the stats are a copy of a value type, the write-back
                // after the updates is required.
                values.TryGetValue(comparison.MaterialType, out MaterialCurrentStats stats);
                stats.Nodes++;
                stats.NormalizedDifferenceSum += comparison.NormalizedDifference;
                stats.VisualDifferenceSum += comparison.VisualDifference;
                if (comparison.StabilityMismatch)
                {
                    stats.StabilityMismatches++;
                }

                if (comparison.VisualMismatch)
                {
                    stats.VisualMismatches++;
                }

                values[comparison.MaterialType] = stats;
            }

            internal string BuildSummary()
            {
                if (values.Count == 0)
                {
                    return string.Empty;
                }

                // Materials are listed in order of their underlying integer value, so the summary
                // text keeps a stable order between snapshots.
                List<WearNTear.MaterialType> keys = new List<WearNTear.MaterialType>(values.Keys);
                keys.Sort(delegate(WearNTear.MaterialType left, WearNTear.MaterialType right)
                {
                    return ((int)left).CompareTo((int)right);
                });

                StringBuilder builder = new StringBuilder(192);
                for (int i = 0; i < keys.Count; i++)
                {
                    if (i > 0)
                    {
                        builder.Append(" | ");
                    }

                    WearNTear.MaterialType material = keys[i];
                    MaterialCurrentStats stats = values[material];
                    // Each segment reads material:count n=mean normalized difference c=mean visual
                    // difference s=stability mismatches v=visual mismatches.
                    builder.Append(material);
                    builder.Append(':');
                    builder.Append(stats.Nodes);
                    builder.Append(" n=");
                    // A key exists only after at least one Add, so Nodes is at least 1 here and
                    // the Math.Max call only guards the division.
                    builder.Append((stats.NormalizedDifferenceSum / Math.Max(1, stats.Nodes)).ToString("F3"));
                    builder.Append(" c=");
                    builder.Append((stats.VisualDifferenceSum / Math.Max(1, stats.Nodes)).ToString("F3"));
                    builder.Append(" s=");
                    builder.Append(stats.StabilityMismatches);
                    builder.Append(" v=");
                    builder.Append(stats.VisualMismatches);
                }

                return builder.ToString();
            }

            private struct MaterialCurrentStats
            {
                internal int Nodes;
                internal int StabilityMismatches;
                internal int VisualMismatches;
                internal double NormalizedDifferenceSum;
                internal double VisualDifferenceSum;
            }
        }
    }

    /// <summary>
    /// Totals reported by an accumulator: counts of samples and mismatches, plus the average and
    /// maximum of each kind of difference.
    /// </summary>
    internal struct ComparisonTotals
    {
        internal long Comparisons;
        internal long StabilityMismatches;
        internal long VisualMismatches;
        internal double AverageRawDifference;
        internal float MaximumRawDifference;
        internal double AverageNormalizedDifference;
        internal float MaximumNormalizedDifference;
        internal double AverageVisualDifference;
        internal float MaximumVisualDifference;

        internal ComparisonTotals(
            long comparisons,
            long stabilityMismatches,
            long visualMismatches,
            double averageRawDifference,
            float maximumRawDifference,
            double averageNormalizedDifference,
            float maximumNormalizedDifference,
            double averageVisualDifference,
            float maximumVisualDifference)
        {
            Comparisons = comparisons;
            StabilityMismatches = stabilityMismatches;
            VisualMismatches = visualMismatches;
            AverageRawDifference = averageRawDifference;
            MaximumRawDifference = maximumRawDifference;
            AverageNormalizedDifference = averageNormalizedDifference;
            MaximumNormalizedDifference = maximumNormalizedDifference;
            AverageVisualDifference = averageVisualDifference;
            MaximumVisualDifference = maximumVisualDifference;
        }
    }

    /// <summary>
    /// Result of one snapshot: lifetime and window totals, current per-node counts, and two
    /// preformatted text summaries, each of which is empty when there is nothing to list.
    /// </summary>
    internal struct BenchmarkSnapshot
    {
        internal ComparisonTotals Lifetime;
        internal ComparisonTotals Window;
        internal int UniqueComparedNodes;
        internal int CurrentStabilityMismatchNodes;
        internal int CurrentVisualMismatchNodes;
        internal string MaterialSummary;
        internal string TopDifferences;

        internal BenchmarkSnapshot(
            ComparisonTotals lifetime,
            ComparisonTotals window,
            int uniqueComparedNodes,
            int currentStabilityMismatchNodes,
            int currentVisualMismatchNodes,
            string materialSummary,
            string topDifferences)
        {
            Lifetime = lifetime;
            Window = window;
            UniqueComparedNodes = uniqueComparedNodes;
            CurrentStabilityMismatchNodes = currentStabilityMismatchNodes;
            CurrentVisualMismatchNodes = currentVisualMismatchNodes;
            MaterialSummary = materialSummary;
            TopDifferences = topDifferences;
        }
    }
}
