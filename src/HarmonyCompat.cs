/*
 * Applies the Harmony patch classes in an assembly one class at a time, so a class that fails to
 * patch is logged and counted instead of stopping the rest. PatchAssembly gathers the assembly's
 * types and filters them through IsPatchClass. It hands each remaining type to Harmony's class
 * processor, then logs a summary of applied and skipped counts.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;

namespace TelmeVia
{
    internal static class HarmonyCompat
    {
        /// <summary>
        /// Harmony treats methods with these names as patch methods even without a marker
        /// attribute. IsPatchClass matches them by exact, case-sensitive name.
        /// </summary>
        private static readonly string[] ConventionalPatchMethods =
        {
            "Prefix",
            "Postfix",
            "Transpiler",
            "Finalizer"
        };

        /// <summary>
        /// A null log only silences messages, while a null harmony or assembly throws before any
        /// scanning starts.
        /// </summary>
        internal static void PatchAssembly(Harmony harmony, Assembly assembly, ManualLogSource log)
        {
            if (harmony == null) throw new ArgumentNullException("harmony");
            if (assembly == null) throw new ArgumentNullException("assembly");
            int patched = 0;
            int skipped = 0;
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                // When some types fail to load, the exception still carries the loadable ones,
                // with null slots for the failures. Dropping the nulls lets patching go on with
                // whatever did load.
                types = exception.Types.Where(type => type != null).ToArray();
                if (log != null) log.LogWarning("Harmony compatibility scan encountered type-load warnings: " + exception.Message);
            }

            foreach (Type type in types)
            {
                if (!IsPatchClass(type)) continue;
                try
                {
                    // Each class is patched inside its own try, so an exception here affects only
                    // this class's count and log line.
                    harmony.CreateClassProcessor(type).Patch();
                    patched++;
                }
                catch (Exception exception)
                {
                    skipped++;
                    if (log != null) log.LogError("Skipped incompatible Harmony patch class " + type.FullName + ". Remaining patches continue. " + exception);
                }
            }

            if (log != null)
            {
                // With nothing skipped the summary is info-level. Otherwise it is a warning, e.g.
                // 12 patched and 1 skipped logs both counts.
                if (skipped == 0) log.LogInfo("Harmony compatibility registration completed: " + patched + " patch classes.");
                else log.LogWarning("Harmony compatibility registration completed: " + patched + " patch classes, " + skipped + " skipped.");
            }
        }

        /// <summary>
        /// A type qualifies only if it carries HarmonyPatch itself (inherited attributes are not
        /// checked) and declares at least one patch method by name or by attribute. A class with
        /// the attribute but no such method is never handed to the processor.
        /// </summary>
        private static bool IsPatchClass(Type type)
        {
            if (type == null || type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) return false;
            // DeclaredOnly limits the search to methods written on this type, so inherited methods
            // never make a type qualify.
            MethodInfo[] methods = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                if (ConventionalPatchMethods.Contains(method.Name)) return true;
                if (method.GetCustomAttributes(typeof(HarmonyPrefix), false).Length > 0 ||
                    method.GetCustomAttributes(typeof(HarmonyPostfix), false).Length > 0 ||
                    method.GetCustomAttributes(typeof(HarmonyTranspiler), false).Length > 0 ||
                    method.GetCustomAttributes(typeof(HarmonyFinalizer), false).Length > 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
