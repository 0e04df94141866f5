/*
 * Holds the numeric kernels behind the support graph. SupportKernel collects horizontal offsets
 * with values and returns the best average of two values whose offsets point to roughly opposite
 * sides. FrameSolver takes bodies and connections and returns per-body displacements (six unknowns
 * each: three translations, then three rotations), grounding and utilization. Solve validates its
 * inputs and builds one beam per connection between structural bodies. It groups bodies by
 * union-find to decide grounding and spreads each payload-only body's load over its grounded
 * neighbours. It then solves the stiffness system by Jacobi-preconditioned conjugate gradients
 * with a matrix-free product. Every failure, including timeout and cancellation, is returned in
 * FrameResult rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace TelmeVia.Core
{
    internal sealed class SupportKernel
    {
        private struct Point
        {
            internal float X;
            internal float Z;
            /// <summary>
            /// The squared length of the offset is cached so the pair loop can skip origin points
            /// and build the length product without recomputing it.
            /// </summary>
            internal float Squared;
            internal float Value;
        }

        private readonly List<Point> points = new List<Point>(32);

        internal void Clear() => points.Clear();
        /// <summary>
        /// Unlike Clear, this also trims the backing storage to 32 entries. Capacity can be set
        /// because the list is emptied first.
        /// </summary>
        internal void Release() { points.Clear(); points.Capacity = 32; }

        internal void Add(float x, float z, float value)
        {
            points.Add(new Point { X = x, Z = z, Squared = x * x + z * z, Value = value });
        }

        /// <summary>
        /// Each unordered pair is tested once. A pair qualifies when its dot product is at most
        /// opposedCosine times the product of the lengths, so the cosine of the angle between the
        /// offsets must be at or below that constant. The candidate is the mean of the two values,
        /// and the result is clamped to maximum. Example: (1,0) with value 10 and (-1,0) with value
        /// 6 give dot -1 against limit -0.17, so the pair qualifies with 8. With best 5 and maximum
        /// 7 the result is 7. Fewer than two points return min(best, maximum).
        /// </summary>
        internal float Evaluate(float best, float maximum)
        {
            const float opposedCosine = -0.17364818f;
            for (int i = 0; i < points.Count; i++)
            {
                var a = points[i];
                // Points at the origin have no direction, so they never pair.
                if (a.Squared <= 0.000001f) continue;
                for (int j = i + 1; j < points.Count; j++)
                {
                    var b = points[j];
                    float candidate = (a.Value + b.Value) * 0.5f;
                    // The cheap candidate test comes first so the square root is computed only for
                    // pairs that could raise best.
                    if (candidate <= best || b.Squared <= 0.000001f) continue;
                    float limit = opposedCosine * (float)Math.Sqrt(a.Squared * b.Squared);
                    if (a.X * b.X + a.Z * b.Z > limit) continue;
                    best = Math.Max(best, candidate);
                }
            }
            return Math.Min(best, maximum);
        }
    }

    internal struct FrameVector
    {
        internal double X, Y, Z;
        internal FrameVector(double x, double y, double z) { X = x; Y = y; Z = z; }
        internal double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        internal static FrameVector Sub(FrameVector a, FrameVector b) => new FrameVector(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        internal static FrameVector Scale(FrameVector a, double s) => new FrameVector(a.X * s, a.Y * s, a.Z * s);
        internal static FrameVector Cross(FrameVector a, FrameVector b) =>
            new FrameVector(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    }

    internal struct FrameConnection
    {
        internal int A, B;
        internal FrameConnection(int a, int b) { A = a; B = b; }
    }

    /// <summary>
    /// The arrays are allocated as soon as the body count is known. A result that fails later still
    /// carries them, zeroed or partly filled. Ungrounded bodies have infinite utilization.
    /// </summary>
    internal sealed class FrameResult
    {
        internal bool Success;
        internal string Failure;
        internal double[] Displacements;
        internal double[] Utilization;
        internal bool[] Grounded;
        internal int Iterations;
        internal double RelativeResidual;
        internal double Milliseconds;
    }

    internal static class FrameSolver
    {
        /// <summary>
        /// X, Y and Z are the beam's unit local axes, with X along A to B. Axial is EA/L, Torsion
        /// is G·2I/L, and Bend is EI; the stress check uses the section values and the weaker of
        /// the two strengths.
        /// </summary>
        private struct Beam
        {
            internal int A, B;
            internal FrameVector X, Y, Z;
            internal double L, Axial, Torsion, Bend, Area, Inertia, Radius, Tension, Compression;
        }

        internal static FrameResult Solve(FrameBody[] bodies, FrameConnection[] connections,
            int maximumIterations, double relativeTolerance, double maximumMilliseconds,
            CancellationToken cancellation)
        {
            var watch = Stopwatch.StartNew();
            var result = new FrameResult();
            try
            {
                int count = bodies.Length;
                // checked makes an oversized body count throw an overflow, which is reported as a
                // failure.
                int unknowns = checked(count * 6);
                bodies = (FrameBody[])bodies.Clone();
                result.Displacements = new double[unknowns];
                result.Utilization = new double[count];
                result.Grounded = new bool[count];
                // An empty body set succeeds with empty arrays before the limits are validated.
                if (count == 0) { result.Success = true; return result; }
                if (maximumIterations < 1 || !Positive(relativeTolerance) || !Positive(maximumMilliseconds))
                    throw new ArgumentException("Invalid solver limits.");

                var beams = new List<Beam>(connections.Length);
                var payloadDegree = new int[count];
                var parents = new int[count];
                for (int i = 0; i < count; i++)
                {
                    parents[i] = i;
                    var body = bodies[i];
                    // Every body must pass, including payload-only ones, even though payload
                    // bodies never become beams.
                    if (!Finite(body.Position.X) || !Finite(body.Position.Y) ||
                        !Finite(body.Position.Z) || !Finite(body.Mass) || body.Mass < 0 ||
                        !Finite(body.Force.X) || !Finite(body.Force.Y) || !Finite(body.Force.Z) ||
                        !Positive(body.Young) || !Positive(body.Shear) || !Positive(body.Area) ||
                        !Positive(body.Inertia) || !Positive(body.Radius) ||
                        !Positive(body.TensionStrength) || !Positive(body.CompressionStrength))
                        throw new ArgumentException("Non-finite or non-physical body properties.");
                }

                // Indices out of range and self-connections throw. Time and cancellation are
                // checked every 256 connections.
                for (int index = 0; index < connections.Length; index++)
                {
                    if ((index & 255) == 0) CheckBudget(watch, maximumMilliseconds, cancellation);
                    var edge = connections[index];
                    if (edge.A < 0 || edge.A >= count || edge.B < 0 || edge.B >= count || edge.A == edge.B)
                        throw new ArgumentException("Invalid connection.");
                    // Connections that touch a payload-only body form no beam and join no
                    // union-find set, so payload bodies stay in their own sets.
                    if (bodies[edge.A].PayloadOnly || bodies[edge.B].PayloadOnly) continue;
                    beams.Add(CreateBeam(edge, bodies));
                    int ra = Find(parents, edge.A), rb = Find(parents, edge.B);
                    if (ra != rb) parents[rb] = ra;
                }

                var beamArray = beams.ToArray();
                var rigidRoot = new bool[count];
                // A whole connected structural component is grounded if any member is Fixed.
                for (int i = 0; i < count; i++) if (bodies[i].Fixed) rigidRoot[Find(parents, i)] = true;
                foreach (var edge in connections)
                {
                    // payloadDegree counts the grounded structural neighbours of each payload-only
                    // body so its load can be split evenly. Example: mass 30 touching three
                    // grounded bodies adds 10 to each.
                    if (bodies[edge.A].PayloadOnly && !bodies[edge.B].PayloadOnly && rigidRoot[Find(parents, edge.B)]) payloadDegree[edge.A]++;
                    if (bodies[edge.B].PayloadOnly && !bodies[edge.A].PayloadOnly && rigidRoot[Find(parents, edge.A)]) payloadDegree[edge.B]++;
                }
                foreach (var edge in connections)
                {
                    // When both ends are payload-only, p is A and the test below rejects the edge.
                    // When neither is, p is B and it is rejected too.
                    int p = bodies[edge.A].PayloadOnly ? edge.A : edge.B;
                    int s = p == edge.A ? edge.B : edge.A;
                    // The first pass counted this same edge, so payloadDegree[p] is at least 1
                    // whenever the division runs.
                    if (!(bodies[p].PayloadOnly && !bodies[s].PayloadOnly && !bodies[p].Fixed) || !rigidRoot[Find(parents, s)]) continue;
                    bodies[s].Mass += bodies[p].Mass / payloadDegree[p];
                    var f = bodies[p].Force;
                    bodies[s].Force.X += f.X / payloadDegree[p];
                    bodies[s].Force.Y += f.Y / payloadDegree[p];
                    bodies[s].Force.Z += f.Z / payloadDegree[p];
                }
                // Fixed, payload-only and ungrounded bodies are constrained. Their unknowns keep
                // zero load, use diagonal 1 and pass through Multiply as identity, so they stay at
                // zero and floating parts cannot make the system singular.
                var constrained = new bool[count];
                for (int i = 0; i < count; i++)
                {
                    result.Grounded[i] = rigidRoot[Find(parents, i)];
                    constrained[i] = bodies[i].Fixed || bodies[i].PayloadOnly || !result.Grounded[i];
                    if (!result.Grounded[i]) result.Utilization[i] = double.PositiveInfinity;
                }
                foreach (var edge in connections)
                {
                    // A payload body is grounded when it touches a grounded structural body. It
                    // gets utilization 0 below, while unsupported payload keeps infinity.
                    if (bodies[edge.A].PayloadOnly && !bodies[edge.B].PayloadOnly && result.Grounded[edge.B]) result.Grounded[edge.A] = true;
                    if (bodies[edge.B].PayloadOnly && !bodies[edge.A].PayloadOnly && result.Grounded[edge.A]) result.Grounded[edge.B] = true;
                }
                for (int i = 0; i < count; i++) if (bodies[i].PayloadOnly && result.Grounded[i]) result.Utilization[i] = 0;
                var load = new double[unknowns];
                var residual = new double[unknowns];
                var preconditioned = new double[unknowns];
                var direction = new double[unknowns];
                var product = new double[unknowns];
                var diagonal = new double[unknowns];
                var local = new double[12];
                var localForce = new double[12];

                // Only free bodies get load: applied force plus gravity at 9.81 along -Y.
                // Rotational load stays zero.
                for (int i = 0; i < count; i++) if (!constrained[i])
                {
                    load[6 * i] = bodies[i].Force.X;
                    load[6 * i + 1] = bodies[i].Force.Y - bodies[i].Mass * 9.81;
                    load[6 * i + 2] = bodies[i].Force.Z;
                }
                // AddDiagonal gives the exact diagonal of the assembled stiffness for the Jacobi
                // preconditioner. A non-positive entry on a free unknown throws.
                foreach (var beam in beamArray) AddDiagonal(beam, diagonal);
                // The initial guess is zero, so the first residual equals the load.
                for (int i = 0; i < unknowns; i++)
                {
                    if (constrained[i / 6]) diagonal[i] = 1;
                    if (!Positive(diagonal[i])) throw new InvalidOperationException("Singular frame diagonal.");
                    residual[i] = load[i];
                    preconditioned[i] = residual[i] / diagonal[i];
                    direction[i] = preconditioned[i];
                }
                // beta, the load norm, scales the residual. A zero load converges at once with
                // zero displacements.
                double beta = Math.Sqrt(Dot(load, load));
                double delta = Dot(residual, preconditioned);
                bool converged = beta == 0;
                for (int iteration = 0; !converged && iteration < maximumIterations; iteration++)
                {
                    CheckBudget(watch, maximumMilliseconds, cancellation);
                    Multiply(beamArray, direction, product, constrained, local, localForce, cancellation);
                    double curvature = Dot(direction, product);
                    // pᵀKp must be positive for conjugate gradients. Anything else means the
                    // system is not positive definite, and the solve fails.
                    if (!Positive(curvature)) throw new InvalidOperationException("Non-positive frame curvature.");
                    double alpha = delta / curvature;
                    for (int i = 0; i < unknowns; i++) { result.Displacements[i] += alpha * direction[i]; residual[i] -= alpha * product[i]; }
                    result.Iterations = iteration + 1;
                    result.RelativeResidual = Math.Sqrt(Dot(residual, residual)) / beta;
                    if (result.RelativeResidual <= relativeTolerance) { converged = true; break; }
                    for (int i = 0; i < unknowns; i++) preconditioned[i] = residual[i] / diagonal[i];
                    double nextDelta = Dot(residual, preconditioned);
                    double ratio = nextDelta / delta;
                    for (int i = 0; i < unknowns; i++) direction[i] = preconditioned[i] + ratio * direction[i];
                    delta = nextDelta;
                }
                if (!converged) throw new InvalidOperationException("Frame solver did not converge within its iteration budget.");
                // The convergence test used the updated residual, so the true residual b - Kx is
                // recomputed. It may be up to ten times the tolerance or 1e-6, whichever is larger
                // (tolerance 1e-4 allows 1e-3).
                Multiply(beamArray, result.Displacements, product, constrained, local, localForce, cancellation);
                for (int i = 0; i < unknowns; i++) residual[i] = load[i] - product[i];
                result.RelativeResidual = beta == 0 ? 0 : Math.Sqrt(Dot(residual, residual)) / beta;
                if (!Finite(result.RelativeResidual) || result.RelativeResidual > Math.Max(relativeTolerance * 10, 1e-6))
                    throw new InvalidOperationException("True frame residual failed validation.");

                foreach (var beam in beamArray)
                {
                    CheckBudget(watch, maximumMilliseconds, cancellation);
                    // Both ends of a beam share one union-find component, so checking A decides
                    // grounding for the whole beam.
                    if (!result.Grounded[beam.A]) continue;
                    ToLocal(beam, result.Displacements, local);
                    LocalForces(beam, local, localForce);
                    // Positive axial force means shortening, which is divided by compression
                    // strength; negative force is divided by tension strength, and the sum by
                    // area. Bending uses M·r/I over tension strength, and shear and torsion use
                    // 0.6 of tension strength. The Euler term compares compression with π²EI/L².
                    // Each end body keeps the largest stress of any beam touching it.
                    double axial = Math.Max(0, localForce[0]);
                    double direct = (axial / beam.Compression + Math.Max(0, -localForce[0]) / beam.Tension) / beam.Area;
                    double bending = Math.Sqrt(localForce[4] * localForce[4] + localForce[5] * localForce[5]);
                    double endBending = Math.Sqrt(localForce[10] * localForce[10] + localForce[11] * localForce[11]);
                    double flexural = Math.Max(bending, endBending) * beam.Radius / (beam.Inertia * beam.Tension);
                    double shear = Math.Sqrt(localForce[1] * localForce[1] + localForce[2] * localForce[2]) /
                        (beam.Area * beam.Tension * 0.6);
                    double torsional = Math.Abs(localForce[3]) * beam.Radius /
                        (2 * beam.Inertia * beam.Tension * 0.6);
                    double euler = axial / (Math.PI * Math.PI * beam.Bend / beam.L / beam.L);
                    double stress = Math.Max(direct + flexural + shear + torsional, euler);
                    if (!Finite(stress)) throw new InvalidOperationException("Invalid frame stress.");
                    result.Utilization[beam.A] = Math.Max(result.Utilization[beam.A], stress);
                    result.Utilization[beam.B] = Math.Max(result.Utilization[beam.B], stress);
                }
                result.Success = true;
            }
            catch (OperationCanceledException) { result.Failure = "Cancelled"; }
            catch (Exception ex) { result.Failure = ex.Message; }
            finally { result.Milliseconds = watch.Elapsed.TotalMilliseconds; }
            return result;
        }

        /// <summary>
        /// The trial axis is world up unless the beam is nearly vertical (|x.Y| ≥ 0.9), then world
        /// Z, so the cross product is never near zero. z = x × trial, normalised, and y = z × x
        /// complete an orthonormal frame. Section values take the weaker body. Moduli use the
        /// harmonic mean: Young 10 and 30 give 15.
        /// </summary>
        private static Beam CreateBeam(FrameConnection edge, FrameBody[] bodies)
        {
            var a = bodies[edge.A]; var b = bodies[edge.B];
            var delta = FrameVector.Sub(b.Position, a.Position); double l = delta.Length;
            if (!Positive(l) || l < 0.001) throw new InvalidOperationException("Coincident frame centres require a rigid-link model.");
            var x = FrameVector.Scale(delta, 1 / l);
            var trial = Math.Abs(x.Y) < 0.9 ? new FrameVector(0, 1, 0) : new FrameVector(0, 0, 1);
            var z = FrameVector.Cross(x, trial); z = FrameVector.Scale(z, 1 / z.Length);
            var y = FrameVector.Cross(z, x);
            double area = Math.Min(a.Area, b.Area), inertia = Math.Min(a.Inertia, b.Inertia);
            double e = 2 / (1 / a.Young + 1 / b.Young), g = 2 / (1 / a.Shear + 1 / b.Shear);
            return new Beam { A = edge.A, B = edge.B, X = x, Y = y, Z = z, L = l, Axial = e * area / l,
                Torsion = g * 2 * inertia / l, Bend = e * inertia, Area = area, Inertia = inertia,
                Radius = Math.Min(a.Radius, b.Radius), Tension = Math.Min(a.TensionStrength, b.TensionStrength),
                Compression = Math.Min(a.CompressionStrength, b.CompressionStrength) };
        }

        /// <summary>
        /// Uses the layout from ToLocal: 0-2 translation at A, 3-5 rotation at A, 6-8 translation
        /// at B, 9-11 rotation at B. Axial and torsion act as two-node springs with equal and
        /// opposite end forces. Bending is the Euler-Bernoulli element in two planes.
        /// </summary>
        private static void LocalForces(Beam b, double[] u, double[] f)
        {
            Array.Clear(f, 0, 12);
            f[0] = b.Axial * (u[0] - u[6]); f[6] = -f[0];
            f[3] = b.Torsion * (u[3] - u[9]); f[9] = -f[3];
            double k = b.Bend / (b.L * b.L * b.L), l = b.L;
            BendPlane(u, f, 1, 5, 7, 11, k, l, 1); BendPlane(u, f, 2, 4, 8, 10, k, l, -1);
        }

        /// <summary>
        /// Fills one bending plane with the 12EI/L³, 6EI/L², 4EI/L and 2EI/L terms. The xz plane
        /// passes sign -1 because positive rotation about y moves the beam toward -z; the sign is
        /// applied to both the rotations read and the moments written.
        /// </summary>
        private static void BendPlane(double[] u, double[] f, int v, int r, int w, int s, double k, double l, double sign)
        {
            double rotation = sign * u[r], other = sign * u[s];
            double t = u[v] - u[w];
            double shear = k * (12 * t + 6 * l * (rotation + other));
            f[v] = shear; f[w] = -shear;
            f[r] = sign * k * (6 * l * t + 4 * l * l * rotation + 2 * l * l * other);
            f[s] = sign * k * (6 * l * t + 2 * l * l * rotation + 4 * l * l * other);
        }

        /// <summary>
        /// Each of the four triples is projected onto the beam axes by dot products with X, Y and
        /// Z. global0 chooses translation or rotation by node parity.
        /// </summary>
        private static void ToLocal(Beam b, double[] global, double[] local)
        {
            for (int node = 0; node < 4; node++)
            {
                int body = node < 2 ? b.A : b.B, global0 = body * 6 + (node % 2) * 3, local0 = node * 3;
                local[local0]     = b.X.X * global[global0] + b.X.Y * global[global0 + 1] + b.X.Z * global[global0 + 2];
                local[local0 + 1] = b.Y.X * global[global0] + b.Y.Y * global[global0 + 1] + b.Y.Z * global[global0 + 2];
                local[local0 + 2] = b.Z.X * global[global0] + b.Z.Y * global[global0 + 1] + b.Z.Z * global[global0 + 2];
            }
        }

        /// <summary>
        /// Computes K·x one beam at a time. Local forces are rotated back with the transpose of the
        /// axis matrix and added only to free bodies. Constrained entries are then set to x, acting
        /// as identity rows. Cancellation is checked every 256 beams, but time is not.
        /// </summary>
        private static void Multiply(Beam[] beams, double[] x, double[] output, bool[] constrained, double[] local, double[] force, CancellationToken cancellation)
        {
            Array.Clear(output, 0, output.Length);
            for (int index = 0; index < beams.Length; index++)
            {
                if ((index & 255) == 0) cancellation.ThrowIfCancellationRequested();
                var beam = beams[index];
                ToLocal(beam, x, local); LocalForces(beam, local, force);
                for (int node = 0; node < 4; node++)
                {
                    int body = node < 2 ? beam.A : beam.B;
                    if (constrained[body]) continue;
                    int global = body * 6 + (node % 2) * 3, localOffset = node * 3;
                    output[global] += beam.X.X * force[localOffset] + beam.Y.X * force[localOffset + 1] + beam.Z.X * force[localOffset + 2];
                    output[global + 1] += beam.X.Y * force[localOffset] + beam.Y.Y * force[localOffset + 1] + beam.Z.Y * force[localOffset + 2];
                    output[global + 2] += beam.X.Z * force[localOffset] + beam.Y.Z * force[localOffset + 1] + beam.Z.Z * force[localOffset + 2];
                }
            }
            for (int i = 0; i < output.Length; i++) if (constrained[i / 6]) output[i] = x[i];
        }

        /// <summary>
        /// Because both transverse directions share one stiffness, the rotated diagonal is axial·w²
        /// plus transverse·(1 - w²) per world axis. Example: a beam along world X adds Axial to x,
        /// 12EI/L³ to y and z, Torsion to rotation about x, and 4EI/L to the other rotations.
        /// </summary>
        private static void AddDiagonal(Beam b, double[] diagonal)
        {
            double a = 12 * b.Bend / (b.L * b.L * b.L), c = 4 * b.Bend / b.L;
            for (int node = 0; node < 2; node++)
            {
                int body = (node == 0 ? b.A : b.B) * 6;
                for (int component = 0; component < 3; component++)
                {
                    double w = component == 0 ? b.X.X : component == 1 ? b.X.Y : b.X.Z;
                    double squared = w * w;
                    diagonal[body + component] += b.Axial * squared + a * (1 - squared);
                    diagonal[body + 3 + component] += b.Torsion * squared + c * (1 - squared);
                }
            }
        }

        private static double Dot(double[] a, double[] b)
        {
            double total = 0;
            for (int i = 0; i < a.Length; i++) total += a[i] * b[i];
            return total;
        }
        /// <summary>
        /// Uses path halving and rewrites parents while it walks, so later lookups get shorter.
        /// </summary>
        private static int Find(int[] parents, int n) { while (parents[n] != n) { parents[n] = parents[parents[n]]; n = parents[n]; } return n; }
        private static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
        private static bool Positive(double n) => Finite(n) && n > 0;
        /// <summary>
        /// Throws OperationCanceledException or TimeoutException, which Solve turns into a failed
        /// result.
        /// </summary>
        private static void CheckBudget(Stopwatch watch, double milliseconds, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (watch.Elapsed.TotalMilliseconds > milliseconds) throw new TimeoutException("Frame worker time budget exceeded.");
        }
    }
}
