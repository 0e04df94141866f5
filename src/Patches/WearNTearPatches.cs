/*
 * Harmony hooks that pass each WearNTear piece's vanilla lifecycle to Launch.Integrity, and do
 * nothing while no world session is active or Integrity is null. Awake registers a piece, OnPlaced
 * and ClearCachedSupport mark it dirty, and OnDestroy unregisters it before vanilla teardown runs.
 * In Replace mode UpdateSupport can be answered from the integrity cache and skip vanilla; in
 * Observe mode the vanilla result is recorded. A per-thread counter shared by the UpdateSupport
 * and RPC_HealthChanged hooks stops cache clears raised inside those calls from being reported as
 * dirty.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using TelmeVia.Config;
using TelmeVia.Runtime;
using HarmonyLib;

namespace TelmeVia.Patches
{
    internal static class WearNTearPatches
    {
        /// <summary>
        /// Nesting depth of vanilla calls whose ClearCachedSupport side effects are ignored, kept
        /// per thread. Prefixes increment it and finalizers decrement it, and finalizers run even
        /// when the original throws.
        /// </summary>
        [ThreadStatic] private static int suppressClearCacheDirty;

        [HarmonyPatch(typeof(WearNTear), "Awake")]
        private static class AwakePatch
        {
            [HarmonyPostfix]
            private static void Postfix(WearNTear __instance)
            {
                if (Launch.WorldSessionActive && Launch.Integrity != null) Launch.Integrity.Register(__instance);
            }
        }

        [HarmonyPatch(typeof(WearNTear), "OnPlaced")]
        private static class OnPlacedPatch
        {
            [HarmonyPostfix]
            private static void Postfix(WearNTear __instance)
            {
                if (Launch.WorldSessionActive && Launch.Integrity != null) Launch.Integrity.MarkGeometryDirty(__instance);
            }
        }

        [HarmonyPatch(typeof(WearNTear), "OnDestroy")]
        private static class OnDestroyPatch
        {
            [HarmonyPrefix]
            private static void Prefix(WearNTear __instance)
            {
                if (Launch.WorldSessionActive && Launch.Integrity != null) Launch.Integrity.Unregister(__instance);
            }
        }

        [HarmonyPatch(typeof(WearNTear), "ClearCachedSupport")]
        private static class ClearCachedSupportPatch
        {
            [HarmonyPostfix]
            private static void Postfix(WearNTear __instance)
            {
                if (suppressClearCacheDirty == 0 && Launch.WorldSessionActive && Launch.Integrity != null) Launch.Integrity.MarkSupportDirty(__instance);
            }
        }

        [HarmonyPatch(typeof(WearNTear), "RPC_HealthChanged", new Type[] { typeof(long), typeof(float) })]
        private static class HealthChangedPatch
        {
            [HarmonyPrefix]
            private static void Prefix() { suppressClearCacheDirty++; }

            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception) { suppressClearCacheDirty = Math.Max(0, suppressClearCacheDirty - 1); return __exception; }
        }

        [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
        private static class UpdateSupportPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(WearNTear __instance, ref float ___m_support, ref UpdateSupportPatchState __state)
            {
                // Reset first so that every early return hands the finalizer consistent flags.
                __state = default(UpdateSupportPatchState);
                __state.TimingEnabled = Launch.ProfilingEnabled && Launch.Integrity != null;
                if (__state.TimingEnabled) __state.StartTicks = Stopwatch.GetTimestamp();
                // Outside a session vanilla runs without suppression, and
                // SuppressedVanillaCacheInvalidation stays false so the finalizer does not
                // decrement.
                if (!Launch.WorldSessionActive || Launch.Integrity == null) { __state.VanillaPath = true; return true; }
                if (Launch.RuntimeMode == IntegrityMode.Replace)
                {
                    try
                    {
                        float replacement;
                        if (Launch.Integrity.TryGetCachedSupport(__instance, out replacement))
                        {
                            ___m_support = replacement; __state.VanillaPath = false;
                            return false;
                        }
                    }
                    catch (Exception exception)
                    {
                        // With FallbackToVanillaOnError set, replacement is switched off for the
                        // rest of the session; otherwise the error is only logged. Either way this
                        // call falls through to vanilla.
                        Launch launch = Launch.Instance;
                        if (launch != null && launch.Settings != null && launch.Settings.FallbackToVanillaOnError.Value)
                            Launch.Integrity.DisableReplacementForSession("UpdateSupport replacement failed for " + __instance.name + ".", exception);
                        else Launch.LogError("TelmeVia replacement failed for " + __instance.name + ": " + exception);
                    }
                }
                // A cache miss or failure reaches this point, and any ClearCachedSupport raised
                // while vanilla UpdateSupport runs is kept from marking the piece dirty.
                suppressClearCacheDirty++;
                __state.SuppressedVanillaCacheInvalidation = true;
                __state.VanillaPath = true;
                return true;
            }

            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception, UpdateSupportPatchState __state)
            {
                // Decrements only when this call's prefix incremented, so the cached and
                // out-of-session paths leave the counter alone.
                if (__state.SuppressedVanillaCacheInvalidation) suppressClearCacheDirty = Math.Max(0, suppressClearCacheDirty - 1);
                if (__state.TimingEnabled && Launch.Integrity != null) Launch.Integrity.RecordUpdateSupportTiming(__state.VanillaPath, Stopwatch.GetTimestamp() - __state.StartTicks);
                return __exception;
            }

            [HarmonyPostfix]
            private static void Postfix(WearNTear __instance, float ___m_support)
            {
                // Only Replace mode skips vanilla, so in Observe mode m_support here always holds
                // the vanilla result.
                if (Launch.WorldSessionActive && Launch.RuntimeMode == IntegrityMode.Observe && Launch.Integrity != null)
                    Launch.Integrity.RecordVanillaResult(__instance, ___m_support);
            }
        }

        private struct UpdateSupportPatchState
        {
            internal bool SuppressedVanillaCacheInvalidation;
            internal bool TimingEnabled;
            internal bool VanillaPath;
            internal long StartTicks;
        }
    }

    [HarmonyPatch]
    internal static class WearNTearUpdaterPatches
    {
        private static MethodBase TargetMethod()
        {
            // Looks the updater type up by name in the game assembly and returns null when it is
            // absent.
            Type type = typeof(WearNTear).Assembly.GetType("WearNTearUpdater");
            return type == null ? null : AccessTools.Method(type, "Update");
        }

        private static void Prefix(ref long __state)
        {
            // Zero means the call was not timed, so the finalizer records nothing when profiling
            // was off at entry.
            __state = Launch.ProfilingEnabled && Launch.Integrity != null ? Stopwatch.GetTimestamp() : 0L;
        }

        private static Exception Finalizer(Exception __exception, long __state)
        {
            if (__state != 0L && Launch.Integrity != null) Launch.Integrity.RecordWearUpdaterTiming(Stopwatch.GetTimestamp() - __state);
            return __exception;
        }
    }

    [HarmonyPatch]
    internal static class ZNetScenePatches
    {
        [HarmonyPatch(typeof(ZNetScene), "Awake")] [HarmonyPostfix]
        private static void AwakePostfix() { Launch.NotifyZNetSceneAwake(); }
    }
}
