/*
 * Turns a building piece's colliders and material into a beam-like frame body with mass, stiffness
 * and strength, and maps the frame's solved utilization back onto the game's support scale.
 * BenchmarkRecorder compares the game's support value with the frame result for each node. It
 * stores only readings that changed and rolls them into lifetime and per-window totals, plus text
 * summaries that SnapshotAndResetWindow returns before it clears the window. BoundedListPool hands
 * out and takes back lists under count and capacity limits. ContactDetector probes around a
 * collider with a box overlap, growing its shared result buffer when it fills, and builds
 * directional support contacts between nodes; one query's results stay in that buffer until the
 * next query or ClearResults.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TelmeVia.Config;
using TelmeVia.Core;
using UnityEngine;

namespace TelmeVia.Runtime
{
    /// <summary>
    /// Stateless helpers on either side of the frame solve: TryCapture builds the input body and
    /// EncodeSupport turns the solved utilization into a support value.
    /// </summary>
    internal static class FrameIntegration
    {
        /// <summary>
        /// Fills body from the node's solid, non-rigidbody colliders and returns false only when
        /// none of them count, leaving body at its default. Mass sums every collider's box volume,
        /// but the cross-section (area, inertia, radius) comes from the single largest collider
        /// alone.
        /// </summary>
        internal static bool TryCapture(IntegrityNode node, BetterBuildConfig config, out FrameBody body)
        {
            body = default(FrameBody);

            // These defaults apply to any material type the switch does not list. Density is per
            // cubic metre of collider box volume and the other three values are in pascals.
            double density = 500.0;
            double young = 8.0e9;
            double tensionStrength = 1.2e7;
            double compressionStrength = 2.0e7;
            switch (WearNTearAccess.GetMaterialType(node.Instance))
            {
                case WearNTear.MaterialType.HardWood:
                case WearNTear.MaterialType.Ashwood:
                    density = 650.0; young = 1.1e10; tensionStrength = 1.8e7; compressionStrength = 2.8e7;
                    break;
                case WearNTear.MaterialType.Iron:
                    density = 7800.0; young = 2.0e11; tensionStrength = 1.2e8; compressionStrength = 1.2e8;
                    break;
                case WearNTear.MaterialType.Stone:
                case WearNTear.MaterialType.Marble:
                case WearNTear.MaterialType.Ashstone:
                case WearNTear.MaterialType.Ancient:
                case WearNTear.MaterialType.Grausten:
                    density = 2400.0; young = 2.0e10; tensionStrength = 3.0e5; compressionStrength = 3.0e7;
                    break;
            }

            double totalMass = 0.0, largestMass = 0.0;
            // Fallback section is a 0.1 by 0.1 square: area 0.01, inertia 0.1 * 0.1^3 / 12 =
            // 8.333e-6, radius 0.05. The first counted collider always has a volume above 0 and
            // replaces it, so these values only remain when nothing counts and the method returns
            // false.
            double area = 0.01, inertia = 8.333333333333e-6, radius = 0.05;

            foreach (Collider collider in node.Colliders)
            {
                // Triggers and colliders on a rigidbody are skipped, the same filter as
                // IsStructuralCollider in ContactDetector.
                if (collider == null || collider.isTrigger || collider.attachedRigidbody != null) continue;
                BoxCollider box = collider as BoxCollider;
                MeshCollider mesh = collider as MeshCollider;
                Vector3 size;
                // Box and mesh sizes are local sizes scaled by lossyScale, so rotation does not
                // inflate them. Other collider types fall back to world-space bounds, which grow
                // when the piece is rotated.
                if (box != null) size = Vector3.Scale(box.size, box.transform.lossyScale);
                else if (mesh != null && mesh.sharedMesh != null) size = Vector3.Scale(mesh.sharedMesh.bounds.size, mesh.transform.lossyScale);
                else size = collider.bounds.size;

                // Each side is made positive, because negative scale mirrors, and is floored at
                // 0.01, so even a flat collider adds a volume of at least 1e-6.
                double x = Math.Max(0.01, Math.Abs(size.x));
                double y = Math.Max(0.01, Math.Abs(size.y));
                double z = Math.Max(0.01, Math.Abs(size.z));
                double mass = x * y * z;
                totalMass += mass;
                // Only a collider strictly larger than every earlier one redefines the section; on
                // a tie the first one wins.
                if (mass <= largestMass) continue;

                largestMass = mass;
                // These three compare-and-swaps sort the sides in ascending order, leaving x the
                // thinnest and z the length. Example 2 x 0.2 x 0.3 becomes 0.2, 0.3, 2, which
                // gives area 0.06, inertia 0.3 * 0.2^3 / 12 = 2e-4 and radius 0.1.
                if (x > y) { double t = x; x = y; y = t; }
                if (y > z) { double t = y; y = z; z = t; }
                if (x > y) { double t = x; x = y; y = t; }
                area = x * y;
                // Second moment of a rectangle y wide and x deep, so bending is taken across the
                // thinnest side; radius is half that thickness.
                inertia = y * x * x * x / 12.0;
                radius = x * 0.5;
            }
            if (totalMass <= 0.0) return false;

            // Both user multipliers are clamped to 0.01..100 before use; the strength multiplier
            // scales tension and compression alike.
            double strength = Mathf.Clamp(config.FrameStrengthMultiplier.Value, 0.01f, 100f);
            Vector3 com = node.CenterOfMass;
            // Shear = Young / 2.6 matches G = E / (2(1 + ν)) with ν = 0.3. Anchors and pieces that
            // need no support become fixed, and pieces that cannot pass support on become payload
            // only. Example: a hard wood box of volume 0.08 with weight multiplier 1 gets mass
            // 0.08 * 650 = 52.
            body = new FrameBody
            {
                Position = new FrameVector(com.x, com.y, com.z),
                Fixed = node.IsAnchor || !node.RequiresSupport,
                PayloadOnly = !node.CanTransmitSupport,
                Mass = totalMass * density * Mathf.Clamp(config.FrameWeightMultiplier.Value, 0.01f, 100f),
                Young = young,
                Shear = young / 2.6,
                Area = area,
                Inertia = inertia,
                Radius = radius,
                TensionStrength = tensionStrength * strength,
                CompressionStrength = compressionStrength * strength
            };
            return true;
        }

        /// <summary>
        /// Maps utilization onto the node's support range. At or below 1 it falls linearly from
        /// MaxSupport (utilization 0) to MinSupport; above 1 it keeps shrinking as MinSupport /
        /// utilization, so both branches give MinSupport at exactly 1. Example with Min 10 and Max
        /// 100: 0.25 gives 10 + 90 * 0.75 = 77.5, and 2 gives 5.
        /// </summary>
        internal static float EncodeSupport(IntegrityNode node, bool grounded, double utilization)
        {
            // Fixed nodes report full support and ungrounded ones report zero without reading
            // utilization, so an invalid value only throws for a grounded node that needs support.
            if (node.IsAnchor || !node.RequiresSupport) return node.Material.MaxSupport;
            if (!grounded) return 0f;
            if (double.IsNaN(utilization) || double.IsInfinity(utilization) || utilization < 0.0)
                throw new InvalidOperationException("Invalid frame utilization.");
            double lower = node.Material.MinSupport;
            double upper = node.Material.MaxSupport;
            return (float)(utilization <= 1.0 ? lower + (upper - lower) * (1.0 - utilization) : lower / utilization);
        }
    }

    /// <summary>
    /// Compares the game's support value with the frame result node by node. latestByNode holds the
    /// last recorded comparison per node id and drives the current-state counts. lifetime
    /// accumulates every recorded change since the last Reset; window accumulates only since the
    /// last snapshot.
    /// </summary>
    internal sealed class BenchmarkRecorder
    {
        private readonly Dictionary<int, NodeComparison> latestByNode = new Dictionary<int, NodeComparison>();
        private readonly ComparisonAccumulator lifetime = new ComparisonAccumulator();
        private readonly ComparisonAccumulator window = new ComparisonAccumulator();
        /// <summary>
        /// Fixed tolerance for degenerate support spans and for the squared position distance in
        /// IsEquivalentTo; the caller's change epsilon covers only the two support values.
        /// </summary>
        private const float Epsilon = 1e-4f;

        /// <summary>
        /// Per-change figures added to both accumulators, taken from the same values a
        /// NodeComparison stores.
        /// </summary>
        private struct ComparisonSample
        {
            internal readonly float RawDifference;
            internal readonly float NormalizedDifference;
            internal readonly float VisualDifference;
            internal readonly bool StabilityMismatch;
            internal readonly bool VisualMismatch;

            internal ComparisonSample(float rawDifference, float normalizedDifference, float visualDifference,
                bool stabilityMismatch, bool visualMismatch)
            {
                RawDifference = rawDifference;
                NormalizedDifference = normalizedDifference;
                VisualDifference = visualDifference;
                StabilityMismatch = stabilityMismatch;
                VisualMismatch = visualMismatch;
            }
        }

        /// <summary>
        /// Running counts, sums and maxima of samples. Snapshot divides the sums by the count and
        /// reports 0 averages when empty. Maxima start at 0, which holds because every difference
        /// fed in is an absolute value or a visual value of 0 to 1.
        /// </summary>
        private sealed class ComparisonAccumulator
        {
            private long comparisons;
            private long stabilityMismatches;
            private long visualMismatches;
            private double rawDifferenceSum;
            private double normalizedDifferenceSum;
            private double visualDifferenceSum;
            private float maximumRawDifference;
            private float maximumNormalizedDifference;
            private float maximumVisualDifference;

            internal void Add(ComparisonSample sample)
            {
                comparisons++;
                if (sample.StabilityMismatch) stabilityMismatches++;
                if (sample.VisualMismatch) visualMismatches++;
                rawDifferenceSum += sample.RawDifference;
                normalizedDifferenceSum += sample.NormalizedDifference;
                visualDifferenceSum += sample.VisualDifference;
                maximumRawDifference = Math.Max(maximumRawDifference, sample.RawDifference);
                maximumNormalizedDifference = Math.Max(maximumNormalizedDifference, sample.NormalizedDifference);
                maximumVisualDifference = Math.Max(maximumVisualDifference, sample.VisualDifference);
            }

            internal ComparisonTotals Snapshot()
            {
                return new ComparisonTotals(
                    comparisons,
                    stabilityMismatches,
                    visualMismatches,
                    comparisons == 0 ? 0.0 : rawDifferenceSum / comparisons,
                    maximumRawDifference,
                    comparisons == 0 ? 0.0 : normalizedDifferenceSum / comparisons,
                    maximumNormalizedDifference,
                    comparisons == 0 ? 0.0 : visualDifferenceSum / comparisons,
                    maximumVisualDifference);
            }

            internal void Reset()
            {
                comparisons = 0;
                stabilityMismatches = 0;
                visualMismatches = 0;
                rawDifferenceSum = 0.0;
                normalizedDifferenceSum = 0.0;
                visualDifferenceSum = 0.0;
                maximumRawDifference = 0.0f;
                maximumNormalizedDifference = 0.0f;
                maximumVisualDifference = 0.0f;
            }
        }

        /// <summary>
        /// One node's latest reading with its context (zone, distance, anchor, link count), used
        /// both for change detection and for the top-differences text.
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

            internal NodeComparison(int nodeId, string name, WearNTear.MaterialType materialType, float vanillaSupport,
                float graphSupport, float vanillaNormalized, float graphNormalized, float visualDifference,
                bool stabilityMismatch, bool visualMismatch, Vector3 position, int zoneX, int zoneY,
                float distanceFromReference, bool outsideActiveArea, AnchorKind anchor, int linkCount)
            {
                NodeId = nodeId;
                // A null or empty name is replaced so every summary segment has a label.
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

            internal float NormalizedDifference
            {
                get { return Math.Abs(VanillaNormalized - GraphNormalized); }
            }

            /// <summary>
            /// Ranking key for the top list: the larger of the two differences, both within 0..1,
            /// plus 2 on a stability mismatch, so any stability mismatch outranks every node
            /// without one.
            /// </summary>
            internal float Score
            {
                get
                {
                    float normalized = Math.Max(NormalizedDifference, VisualDifference);
                    return StabilityMismatch ? normalized + 2.0f : normalized;
                }
            }

            /// <summary>
            /// Two readings count as the same when every categorical field matches, both support
            /// values are within epsilon, and the positions are within a squared distance of
            /// Epsilon. Name and distance from reference are not compared, so a change in only
            /// those does not produce a new sample.
            /// </summary>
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
        /// Returns true and adds one sample to both accumulators when the node is new or its
        /// reading differs from the stored one. An equivalent repeat returns false and changes
        /// nothing, so the totals count changes rather than calls.
        /// </summary>
        internal bool Record(int nodeId, string nodeName, WearNTear.MaterialType materialType,
            MaterialProfile material, float vanilla, float graph, bool vanillaStable, bool graphStable,
            float visualMismatchThreshold, float changeEpsilon, Vector3 position, int zoneX, int zoneY,
            float distanceFromReference, bool outsideActiveArea, AnchorKind anchor, int linkCount)
        {
            float rawDifference = Math.Abs(vanilla - graph);
            float vanillaNormalized = NormalizeSupport(vanilla, material);
            float graphNormalized = NormalizeSupport(graph, material);

            float vanillaVisual;
            bool vanillaBlue;
            GetVisualValue(vanilla, material, out vanillaVisual, out vanillaBlue);
            float graphVisual;
            bool graphBlue;
            GetVisualValue(graph, material, out graphVisual, out graphBlue);
            // Visual difference is 1 when exactly one side is at full support, 0 when both are,
            // and otherwise the gap between the two ramp values. Example with Min 10 and Max 100:
            // 30 against 50 gives 0.5 against 1, so 0.5.
            float visualDifference = vanillaBlue != graphBlue
                ? 1f
                : (vanillaBlue ? 0f : Math.Abs(vanillaVisual - graphVisual));

            bool stabilityMismatch = vanillaStable != graphStable;
            // The threshold is clamped to 0..1, so a threshold of 0 or below marks every
            // comparison as a visual mismatch.
            bool visualMismatch = visualDifference >= Mathf.Clamp01(visualMismatchThreshold);

            var node = new NodeComparison(nodeId, nodeName, materialType, vanilla, graph, vanillaNormalized, graphNormalized,
                visualDifference, stabilityMismatch, visualMismatch,
                position, zoneX, zoneY, distanceFromReference, outsideActiveArea, anchor, linkCount);
            NodeComparison previous;
            // Change epsilon is clamped to 0.00001..10 before the equivalence test.
            float epsilon = Mathf.Clamp(changeEpsilon, 0.00001f, 10f);
            if (latestByNode.TryGetValue(nodeId, out previous) && previous.IsEquivalentTo(node, epsilon))
            {
                return false;
            }

            var sample = new ComparisonSample(rawDifference, Math.Abs(vanillaNormalized - graphNormalized),
                visualDifference, stabilityMismatch, visualMismatch);
            lifetime.Add(sample);
            window.Add(sample);
            // Stored only after the samples are added, so the next call compares against this
            // reading.
            latestByNode[nodeId] = node;
            return true;
        }

        /// <summary>
        /// Forgets a node, so it drops out of current-state figures and its next reading is
        /// recorded as new; lifetime and window totals keep its past samples.
        /// </summary>
        internal void RemoveNode(int nodeId)
        {
            latestByNode.Remove(nodeId);
        }

        /// <summary>
        /// Builds current-state counts and summaries from latestByNode, captures both accumulators,
        /// and then clears only the window. The top list holds at most 20 entries, and only nodes
        /// with a mismatch or a difference above 0.0005 qualify.
        /// </summary>
        internal BenchmarkSnapshot SnapshotAndResetWindow(int topDifferenceCount)
        {
            int currentStability = 0, currentVisual = 0;
            var materials = new MaterialSummaryAccumulator();
            int keepCount = Mathf.Clamp(topDifferenceCount, 0, 20);
            // With keepCount 0 both arrays stay null, InsertTop is never reached, and
            // BuildTopSummary returns an empty string.
            var topNodes = keepCount > 0 ? new NodeComparison[keepCount] : null;
            var topScores = keepCount > 0 ? new float[keepCount] : null;
            int used = 0;
            foreach (var latest in latestByNode.Values)
            {
                if (latest.StabilityMismatch) currentStability++;
                if (latest.VisualMismatch) currentVisual++;
                materials.Add(latest);
                if (keepCount > 0 && (latest.StabilityMismatch || latest.VisualMismatch || latest.NormalizedDifference > 0.0005f || latest.VisualDifference > 0.0005f))
                {
                    InsertTop(topNodes, topScores, ref used, latest, latest.Score);
                }
            }

            var snapshot = new BenchmarkSnapshot(lifetime.Snapshot(), window.Snapshot(), latestByNode.Count,
                currentStability, currentVisual, materials.BuildSummary(), BuildTopSummary(topNodes, used));
            window.Reset();
            return snapshot;
        }

        /// <summary>
        /// Clears everything, including per-node history, so the next reading for every node is
        /// recorded as new.
        /// </summary>
        internal void Reset()
        {
            latestByNode.Clear();
            lifetime.Reset();
            window.Reset();
        }

        /// <summary>
        /// Keeps top and scores sorted by descending score, with used live entries. The candidate
        /// goes before the first strictly lower score, so equal scores keep arrival order. When the
        /// array is full and nothing is lower, index equals capacity and the candidate is dropped.
        /// Example with capacity 3, scores 5, 3, 1 and a new 4: index is 1, entries shift right
        /// from slot 2, the 1 falls off, and the result is 5, 4, 3.
        /// </summary>
        private static void InsertTop(NodeComparison[] top, float[] scores, ref int used, NodeComparison candidate, float score)
        {
            int capacity = top.Length;
            int index = used;
            for (int i = 0; i < used; i++)
            {
                if (score <= scores[i]) continue;
                index = i;
                break;
            }

            if (index >= capacity) return;
            // When the array is full, end is capacity - 1, so the shift overwrites the last entry
            // instead of writing past the array.
            int end = Math.Min(used, capacity - 1);
            for (int i = end; i > index; i--)
            {
                top[i] = top[i - 1];
                scores[i] = scores[i - 1];
            }
            top[index] = candidate;
            scores[index] = score;
            if (used < capacity) used++;
        }

        /// <summary>
        /// Writes one segment per entry, joined by " | ": name#id[material], then v and g support,
        /// n and c differences, anchor, link count, zone x/y, distance, outside flag 1 or 0,
        /// position, and STABLE! on a stability mismatch.
        /// </summary>
        private static string BuildTopSummary(NodeComparison[] top, int count)
        {
            if (top == null || count <= 0) return string.Empty;
            var builder = new StringBuilder(512);
            for (int i = 0; i < count; i++)
            {
                if (i > 0) builder.Append(" | ");
                NodeComparison entry = top[i];
                builder.Append(entry.Name);
                builder.Append('#');
                builder.Append(entry.NodeId);
                builder.Append('[');
                builder.Append(entry.MaterialType);
                builder.Append("]:v=");
                builder.Append(entry.VanillaSupport.ToString("F1"));
                builder.Append(",g=");
                builder.Append(entry.GraphSupport.ToString("F1"));
                builder.Append(",n=");
                builder.Append(entry.NormalizedDifference.ToString("F3"));
                builder.Append(",c=");
                builder.Append(entry.VisualDifference.ToString("F3"));
                builder.Append(",a=");
                builder.Append(entry.Anchor);
                builder.Append(",e=");
                builder.Append(entry.LinkCount);
                builder.Append(",z=");
                builder.Append(entry.ZoneX);
                builder.Append('/');
                builder.Append(entry.ZoneY);
                builder.Append(",d=");
                builder.Append(entry.DistanceFromReference.ToString("F1"));
                builder.Append(",out=");
                builder.Append(entry.OutsideActiveArea ? '1' : '0');
                builder.Append(",p=");
                AppendPosition(builder, entry.Position);
                if (entry.StabilityMismatch) builder.Append(",STABLE!");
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
        /// Place of support within Min..Max, clamped to 0..1. When the span is at most Epsilon, the
        /// result is a step at MinSupport.
        /// </summary>
        private static float NormalizeSupport(float support, MaterialProfile material)
        {
            float span = material.MaxSupport - material.MinSupport;
            if (span <= Epsilon) return support >= material.MinSupport ? 1f : 0f;
            return Mathf.Clamp01((support - material.MinSupport) / span);
        }

        /// <summary>
        /// Support at or above MaxSupport is flagged blue with value -1. Below that, the value
        /// ramps from 0 at MinSupport to 1 at half of MaxSupport and stays 1 up to MaxSupport. A
        /// ramp no wider than Epsilon becomes a step at MinSupport.
        /// </summary>
        private static void GetVisualValue(float support, MaterialProfile material, out float value, out bool blue)
        {
            blue = support >= material.MaxSupport;
            if (blue) { value = -1f; return; }
            float redSpan = material.MaxSupport * 0.5f - material.MinSupport;
            if (redSpan <= Epsilon) value = support >= material.MinSupport ? 1f : 0f;
            else value = Mathf.Clamp01((support - material.MinSupport) / redSpan);
        }

        /// <summary>
        /// Per-material totals over the current latestByNode entries, built fresh for each
        /// snapshot.
        /// </summary>
        private sealed class MaterialSummaryAccumulator
        {
            private struct MaterialCurrentStats
            {
                internal int Nodes;
                internal int StabilityMismatches;
                internal int VisualMismatches;
                internal double NormalizedDifferenceSum;
                internal double VisualDifferenceSum;
            }

            private readonly Dictionary<WearNTear.MaterialType, MaterialCurrentStats> values =
                new Dictionary<WearNTear.MaterialType, MaterialCurrentStats>();

            internal void Add(NodeComparison comparison)
            {
                MaterialCurrentStats stats;
                // On a miss TryGetValue leaves stats at default, so a new material starts from
                // zero. The struct is a copy and must be written back below.
                values.TryGetValue(comparison.MaterialType, out stats);
                stats.Nodes++;
                stats.NormalizedDifferenceSum += comparison.NormalizedDifference;
                stats.VisualDifferenceSum += comparison.VisualDifference;
                if (comparison.StabilityMismatch) stats.StabilityMismatches++;
                if (comparison.VisualMismatch) stats.VisualMismatches++;
                values[comparison.MaterialType] = stats;
            }

            internal string BuildSummary()
            {
                if (values.Count == 0) return string.Empty;
                var materials = new List<WearNTear.MaterialType>(values.Keys);
                // Materials are sorted by numeric enum value so the summary order does not depend
                // on dictionary order.
                materials.Sort(delegate(WearNTear.MaterialType left, WearNTear.MaterialType right) { return ((int)left).CompareTo((int)right); });
                var builder = new StringBuilder(192);
                for (int i = 0; i < materials.Count; i++)
                {
                    if (i > 0) builder.Append(" | ");
                    WearNTear.MaterialType material = materials[i];
                    MaterialCurrentStats stats = values[material];
                    builder.Append(material);
                    builder.Append(':');
                    builder.Append(stats.Nodes);
                    builder.Append(" n=");
                    // Each material segment reads name:nodes, then the mean normalized (n) and
                    // visual (c) differences and the two mismatch counts. Max(1, ...) only guards
                    // the division, since every stored material has at least one node.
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
        }
    }

    /// <summary>
    /// Copy of one accumulator's figures at snapshot time; averages are per comparison and 0 when
    /// there were none.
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

        internal ComparisonTotals(long comparisons, long stabilityMismatches, long visualMismatches,
            double averageRawDifference, float maximumRawDifference, double averageNormalizedDifference,
            float maximumNormalizedDifference, double averageVisualDifference, float maximumVisualDifference)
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
    /// Result of SnapshotAndResetWindow: lifetime and window totals, plus counts and text built
    /// from the current per-node readings. Both strings are empty when there is nothing to list.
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

        internal BenchmarkSnapshot(ComparisonTotals lifetime, ComparisonTotals window, int uniqueComparedNodes,
            int currentStabilityMismatchNodes, int currentVisualMismatchNodes, string materialSummary, string topDifferences)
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

    /// <summary>
    /// Reuses lists, holding at most maximumCount at once. Returned lists are cleared and their
    /// capacity is cut to maximumRetainedCapacity. A list returned while the pool is full is not
    /// kept and is counted in discarded; allocated counts lists created because the pool was empty.
    /// </summary>
    internal sealed class BoundedListPool<T>
    {
        private readonly Stack<List<T>> pool = new Stack<List<T>>();
        private readonly int initialCapacity;
        private int maximumCount;
        private int maximumRetainedCapacity;
        private long allocated;
        private long discarded;

        internal BoundedListPool(int initialListCapacity, int maximumPooledLists, int maximumListCapacity)
        {
            initialCapacity = Math.Max(0, initialListCapacity);
            SetLimits(maximumPooledLists, maximumListCapacity);
        }

        internal int Count { get { return pool.Count; } }
        internal long Allocated { get { return allocated; } }
        internal long Discarded { get { return discarded; } }

        /// <summary>
        /// Can be called at any time. Lowering the count pops surplus lists at once, but the
        /// capacity limit only applies to lists returned afterwards. The retained capacity never
        /// falls below the initial capacity.
        /// </summary>
        internal void SetLimits(int maximumPooledLists, int maximumListCapacity)
        {
            maximumCount = Math.Max(0, maximumPooledLists);
            maximumRetainedCapacity = Math.Max(initialCapacity, maximumListCapacity);
            TrimToLimit();
        }

        internal List<T> Rent()
        {
            if (pool.Count > 0) return pool.Pop();
            allocated++;
            return new List<T>(initialCapacity);
        }

        /// <summary>
        /// After Return the pool owns the list and may hand it to the next Rent, so the caller must
        /// drop its reference. Null is ignored, and the list is cleared even when it is then
        /// discarded.
        /// </summary>
        internal void Return(List<T> list)
        {
            if (list == null) return;
            list.Clear();
            if (maximumCount <= 0 || pool.Count >= maximumCount)
            {
                discarded++;
                return;
            }
            if (list.Capacity > maximumRetainedCapacity) list.Capacity = maximumRetainedCapacity;
            pool.Push(list);
        }

        /// <summary>
        /// Drops pooled lists without counting them as discarded.
        /// </summary>
        internal void Clear() { pool.Clear(); }

        /// <summary>
        /// Pops down to targetCount, clamped to 0..maximumCount, counting each popped list as
        /// discarded.
        /// </summary>
        internal void TrimToCount(int targetCount)
        {
            int target = Math.Max(0, Math.Min(targetCount, maximumCount));
            while (pool.Count > target) { pool.Pop(); discarded++; }
        }

        private void TrimToLimit()
        {
            while (pool.Count > maximumCount) { pool.Pop(); discarded++; }
        }
    }

    /// <summary>
    /// Finds colliders touching a piece and turns a touching pair into a StructuralContact. One
    /// overlap buffer serves every query, so each QueryCollider call overwrites the previous
    /// results; read them with GetResult before the next query, then call ClearResults to drop the
    /// references.
    /// </summary>
    internal sealed class ContactDetector
    {
        private const int InitialOverlapCapacity = 128;
        private const float HalfPi = 1.57079632679f;

        private readonly int supportMask;
        private readonly int terrainLayer;
        private Collider[] overlapBuffer = new Collider[InitialOverlapCapacity];
        private long overlapRetries;
        private long overlapOverflows;

        internal ContactDetector()
        {
            // Overlaps only consider colliders on these named layers; terrainLayer lets IsTerrain
            // tell ground hits apart.
            supportMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
            terrainLayer = LayerMask.NameToLayer("terrain");
        }

        internal long OverlapRetries { get { return overlapRetries; } }
        internal long OverlapOverflows { get { return overlapOverflows; } }
        internal int OverlapCapacity { get { return overlapBuffer.Length; } }

        /// <summary>
        /// Returns the number of overlapping colliders written to the buffer, or 0 for a null,
        /// trigger or rigidbody collider. A full buffer may hide further hits, so the query repeats
        /// with a doubled buffer until it comes back short of full or reaches the cap. The cap is
        /// configuredMaximum clamped to 128..16384; with 300, the buffer grows 128, 256, 300, and
        /// 300 hits throws.
        /// </summary>
        internal int QueryCollider(Collider collider, float padding, int configuredMaximum)
        {
            if (!IsStructuralCollider(collider)) return 0;
            Vector3 center;
            Quaternion rotation;
            Vector3 halfExtents;
            BuildProbe(collider, Mathf.Max(0f, padding), out center, out rotation, out halfExtents);

            int maximum = Mathf.Clamp(configuredMaximum, InitialOverlapCapacity, 16384);
            int count;
            while (true)
            {
                count = Physics.OverlapBoxNonAlloc(center, halfExtents, overlapBuffer, rotation,
                    supportMask, QueryTriggerInteraction.Ignore);
                // A count below the buffer length proves the result is complete.
                if (count < overlapBuffer.Length || overlapBuffer.Length >= maximum) break;

                int increased = Mathf.Min(maximum, overlapBuffer.Length * 2);
                // The grown buffer is kept for later queries and never shrinks.
                overlapBuffer = new Collider[increased];
                overlapRetries++;
            }

            if (count >= overlapBuffer.Length && overlapBuffer.Length >= maximum)
            {
                // A saturated result cannot prove that no structural piece exists behind the first
                // maximum entries.
                overlapOverflows++;
                // References are cleared before throwing, so a failed query leaves no colliders in
                // the buffer.
                ClearResults(count);
                throw new InvalidOperationException("Structural overlap buffer saturated at " +
                    overlapBuffer.Length + " results. Replacement must fall back instead of dropping contacts.");
            }
            return count;
        }

        /// <summary>
        /// Indexes outside the buffer give null. Slots at or above the last count may hold entries
        /// from an earlier query unless they were cleared.
        /// </summary>
        internal Collider GetResult(int index)
        {
            return index >= 0 && index < overlapBuffer.Length ? overlapBuffer[index] : null;
        }

        internal void ClearResults(int count)
        {
            int clear = Mathf.Min(count, overlapBuffer.Length);
            for (int i = 0; i < clear; i++) overlapBuffer[i] = null;
        }

        internal bool IsTerrain(Collider collider)
        {
            return collider != null && collider.gameObject.layer == terrainLayer;
        }

        /// <summary>
        /// Describes how source supports target. distance is the center-of-mass gap plus 0.1, or
        /// the gap to source's origin plus 0.1 when that is shorter, unless target forces
        /// center-of-mass distances. angleLoss is set only when the support point lies below
        /// target's center of mass (with 0.05 slack) and points downward: acos(1 - |dy|) / (pi/2).
        /// Straight down gives 1, dy -0.5 gives 0.667, and near-horizontal gives near 0.
        /// </summary>
        internal StructuralContact CreateDirectionalContact(IntegrityNode target, IntegrityNode source, Collider sourceCollider)
        {
            Vector3 targetCom = target.CenterOfMass;
            float distance = Vector3.Distance(targetCom, source.CenterOfMass) + 0.1f;
            float originDistance = Vector3.Distance(targetCom, source.OriginPosition) + 0.1f;
            if (!target.ForceCorrectComCalculation && originDistance < distance) distance = originDistance;

            Vector3 supportPoint = FindSupportPoint(targetCom, source, sourceCollider);
            Vector3 point = supportPoint - targetCom;
            // Offsets shorter than 0.001 give a zero direction instead of normalizing a near-zero
            // vector, which also leaves angleLoss at 0.
            Vector3 direction = point.sqrMagnitude > 1e-6f ? point.normalized : Vector3.zero;
            bool belowCom = supportPoint.y < targetCom.y + 0.05f;
            float angleLoss = 0f;
            if (belowCom && direction.y < 0f)
            {
                angleLoss = Mathf.Acos(1f - Mathf.Abs(direction.y)) / HalfPi;
            }

            var data = new SupportPointData(point, distance);
            return new StructuralContact(distance, angleLoss, belowCom, data);
        }

        /// <summary>
        /// Box colliders get an oriented probe matching their transform, with padding added to each
        /// half extent; TransformVector applies scale and rotation to the local center. Other
        /// colliders use their world axis-aligned bounds with identity rotation, which cover more
        /// space when the piece is rotated.
        /// </summary>
        private static void BuildProbe(Collider collider, float padding, out Vector3 center, out Quaternion rotation, out Vector3 halfExtents)
        {
            BoxCollider box = collider as BoxCollider;
            if (box != null)
            {
                Transform t = box.transform;
                Vector3 scale = t.lossyScale;
                center = t.position + t.TransformVector(box.center);
                rotation = t.rotation;
                halfExtents = new Vector3(
                    Mathf.Abs(scale.x * box.size.x) * 0.5f + padding,
                    Mathf.Abs(scale.y * box.size.y) * 0.5f + padding,
                    Mathf.Abs(scale.z * box.size.z) * 0.5f + padding);
                return;
            }

            Bounds bounds = collider.bounds;
            center = bounds.center;
            rotation = Quaternion.identity;
            halfExtents = bounds.extents + Vector3.one * padding;
        }

        /// <summary>
        /// Collider.ClosestPoint accepts box, sphere, capsule and convex mesh colliders, and
        /// returns the query point itself when that point is inside. Concave meshes instead cast a
        /// ray straight down from the target's center of mass, reaching at most 10 units.
        /// </summary>
        private static Vector3 FindSupportPoint(Vector3 targetCom, IntegrityNode source, Collider sourceCollider)
        {
            MeshCollider mesh = sourceCollider as MeshCollider;
            if (mesh == null || mesh.convex) return sourceCollider.ClosestPoint(targetCom);

            RaycastHit hit;
            if (mesh.Raycast(new Ray(targetCom, Vector3.down), out hit, 10f)) return hit.point;

            // Deterministic fallback for concave meshes the downward ray misses.
            return (targetCom + source.CenterOfMass) * 0.5f;
        }

        /// <summary>
        /// Solid means present, not a trigger, and not moved by a rigidbody.
        /// </summary>
        private static bool IsStructuralCollider(Collider collider)
        {
            return collider != null && !collider.isTrigger && collider.attachedRigidbody == null;
        }
    }
}
