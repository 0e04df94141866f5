/*
 * Selects how much diagnostic output runs: none, a summary, or profiling.
 */
namespace TelmeVia.Config
{
    internal enum DiagnosticsLevel
    {
        Off = 0,
        Summary = 1,
        Profiling = 2
    }
}
