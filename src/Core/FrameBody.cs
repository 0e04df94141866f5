/*
 * Holds one frame-physics body: position, force, fixed and payload flags, and its mass, section
 * and strength values.
 */
using System.Runtime.CompilerServices;

namespace TelmeVia.Core
{
    /// <summary>
    /// Copied on assignment, so changes made to a local copy must be written back.
    /// </summary>
    internal struct FrameBody
    {
        internal FrameVector Position;
        internal FrameVector Force;
        internal bool Fixed;
        internal bool PayloadOnly;
        internal double Mass;
        internal double Young;
        internal double Shear;
        internal double Area;
        internal double Inertia;
        internal double Radius;
        internal double TensionStrength;
        internal double CompressionStrength;
    }
}
