/*
 * Selects whether integrity stays vanilla, is only observed, or is replaced.
 */
namespace TelmeVia.Config
{
    public enum IntegrityMode
    {
        Vanilla = 0,
        Observe = 1,
        Replace = 2
    }
}
