/*
 * Picks which of three structural models computes stability, with Fast as zero.
 */
namespace TelmeVia.Config
{
    public enum StructuralModel
    {
        Fast = 0,
        VanillaFlexible = 1,
        FramePhysics = 2
    }
}
