/*
 * Named balance presets for material values, with Custom as the last option.
 */
namespace TelmeVia.Config
{
    internal enum MaterialBalancePreset
    {
        VanillaCompatible = 0,
        Forgiving = 1,
        Generous = 2,
        Custom = 3
    }
}
