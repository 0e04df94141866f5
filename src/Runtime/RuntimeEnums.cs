/*
 * Byte-backed enums for write results, anchor kinds and link commit outcomes.
 */
namespace TelmeVia.Runtime
{
    /// <summary>
    /// Written is zero, so a default or unset result reads as Written.
    /// </summary>
    internal enum ZdoWriteResult : byte
    {
        Written = 0,
        SkippedDisabled,
        SkippedNotOwner,
        SkippedEpsilon,
        SkippedBudget,
        Failed
    }

    internal enum AnchorKind : byte
    {
        None = 0,
        Terrain,
        StaticWorld
    }

    internal enum LinkCommitResult : byte
    {
        None = 0,
        ImprovedOnly,
        RemovedOrWeakened
    }
}
