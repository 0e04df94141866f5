/*
 * Connects the game's WearNTear building component to the support graph through reflection.
 * Initialize resolves private fields, private methods and the networked support key once, and
 * throws if a required member is missing, so every other accessor assumes it has run. Readers
 * return neutral defaults (zero, false, an empty array) for a null instance instead of throwing.
 * Support goes out in two steps: WriteSupportField sets the local value, then WriteSupportToZdo
 * decides whether the networked value changes. ReleaseVanillaSupportCache frees the game's own
 * per-piece support lists and collider data when the setting allows it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TelmeVia.Config;
using TelmeVia.Core;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TelmeVia.Runtime
{
    internal static class WearNTearAccess
    {
        private static FieldInfo supportField;
        private static FieldInfo nviewField;
        private static FieldInfo collidersField;
        private static FieldInfo boundsField;
        private static FieldInfo supportCollidersField;
        private static FieldInfo supportPositionsField;
        private static FieldInfo supportValuesField;
        private static MethodInfo setupCollidersMethod;
        private static MethodInfo materialPropertiesMethod;
        /// <summary>
        /// The flag, not the hash value, records whether the support key was found;
        /// WriteSupportToZdo checks the flag before using the hash.
        /// </summary>
        private static int zdoSupportHash;
        private static bool hasZdoSupportHash;
        private static ManualLogSource log;
        private static BetterBuildConfig config;
        private static bool initialized;
        /// <summary>
        /// Shared by WarnZdoOnce and the catch in WriteSupportToZdo, so at most one warning about
        /// networked support is logged in total.
        /// </summary>
        private static bool warnedZdo;
        /// <summary>
        /// Reusable argument array for the reflective out-parameter call, one per thread. A
        /// ThreadStatic field's initializer would run on only one thread, so it has none and
        /// TryReadVanillaMaterialProfile creates it on first use.
        /// </summary>
        [ThreadStatic]
        private static object[] materialArguments;
        /// <summary>
        /// Returned in place of null so callers can loop over colliders without a null check.
        /// </summary>
        private static readonly Collider[] EmptyColliders = new Collider[0];

        internal static void Initialize(ManualLogSource logger, BetterBuildConfig settings)
        {
            // Later calls are ignored, including their logger and settings; the first values stay
            // in use.
            if (initialized) return;
            log = logger;
            config = settings;

            // nview, bounds and the three support lists are optional and are null-checked at each
            // use. Only the members passed to RequireField and RequireMethod below are mandatory.
            supportField = AccessTools.Field(typeof(WearNTear), "m_support");
            nviewField = AccessTools.Field(typeof(WearNTear), "m_nview");
            collidersField = AccessTools.Field(typeof(WearNTear), "m_colliders");
            boundsField = AccessTools.Field(typeof(WearNTear), "m_bounds");
            supportCollidersField = AccessTools.Field(typeof(WearNTear), "m_supportColliders");
            supportPositionsField = AccessTools.Field(typeof(WearNTear), "m_supportPositions");
            supportValuesField = AccessTools.Field(typeof(WearNTear), "m_supportValue");
            setupCollidersMethod = AccessTools.Method(typeof(WearNTear), "SetupColliders");
            materialPropertiesMethod = AccessTools.Method(typeof(WearNTear), "GetMaterialProperties");
            // If the type or its field is missing, hasZdoSupportHash stays false.
            // WriteSupportToZdo then returns Failed with a one-time warning, and Initialize does
            // not throw.
            Type zdoVars = typeof(WearNTear).Assembly.GetType("ZDOVars");
            if (zdoVars != null)
            {
                FieldInfo hash = AccessTools.Field(zdoVars, "s_support");
                if (hash != null) { zdoSupportHash = (int)hash.GetValue(null); hasZdoSupportHash = true; }
            }

            // All lookups happen before these checks. A throw here leaves initialized false, so a
            // later call repeats every lookup. The methods checked from Awake onward are only
            // tested for presence and are not stored.
            RequireField(supportField, "WearNTear.m_support");
            RequireField(collidersField, "WearNTear.m_colliders");
            RequireMethod(setupCollidersMethod, "WearNTear.SetupColliders()");
            RequireMethod(materialPropertiesMethod, "WearNTear.GetMaterialProperties(out float, out float, out float, out float)");
            RequireMethod(AccessTools.Method(typeof(WearNTear), "Awake", Type.EmptyTypes), "WearNTear.Awake()");
            RequireMethod(AccessTools.Method(typeof(WearNTear), "OnPlaced", Type.EmptyTypes), "WearNTear.OnPlaced()");
            RequireMethod(AccessTools.Method(typeof(WearNTear), "OnDestroy", Type.EmptyTypes), "WearNTear.OnDestroy()");
            RequireMethod(AccessTools.Method(typeof(WearNTear), "ClearCachedSupport", Type.EmptyTypes), "WearNTear.ClearCachedSupport()");
            RequireMethod(AccessTools.Method(typeof(WearNTear), "RPC_HealthChanged", new Type[] { typeof(long), typeof(float) }), "WearNTear.RPC_HealthChanged(long, float)");
            RequireMethod(AccessTools.Method(typeof(WearNTear), "UpdateSupport", Type.EmptyTypes), "WearNTear.UpdateSupport()");
            initialized = true;
        }

        /// <summary>
        /// An instance counts as runtime only when it has a network view whose ZDO exists. Pieces
        /// without a ZDO return false.
        /// </summary>
        internal static bool IsRuntimeInstance(WearNTear instance)
        {
            ZNetView ignored;
            return TryGetRuntimeNView(instance, out ignored);
        }

        internal static bool TryGetRuntimeNView(WearNTear instance, out ZNetView nview)
        {
            nview = null;
            if (instance == null || instance.gameObject == null) return false;
            nview = GetNView(instance);
            return nview != null && nview.GetZDO() != null;
        }

        /// <summary>
        /// Prefers the reflected m_nview value and falls back to GetComponent when the field is
        /// missing or unset.
        /// </summary>
        internal static ZNetView GetNView(WearNTear instance)
        {
            if (instance == null) return null;
            ZNetView nview = nviewField == null ? null : nviewField.GetValue(instance) as ZNetView;
            return nview != null ? nview : instance.GetComponent<ZNetView>();
        }

        /// <summary>
        /// If the game has not built its collider array yet, the game's SetupColliders is called
        /// and the field is read again. After ReleaseVanillaSupportCache sets the field to null,
        /// the next call rebuilds it.
        /// </summary>
        internal static Collider[] GetOrCreateStructuralColliders(WearNTear instance)
        {
            if (instance == null) return EmptyColliders;
            Collider[] colliders = collidersField == null ? null : collidersField.GetValue(instance) as Collider[];
            if (colliders == null)
            {
                setupCollidersMethod.Invoke(instance, null);
                colliders = collidersField == null ? null : collidersField.GetValue(instance) as Collider[];
            }
            return colliders ?? EmptyColliders;
        }

        /// <summary>
        /// These wrappers return false or a default for null, so graph code can query pieces
        /// without null checks.
        /// </summary>
        internal static bool CanTransmitSupport(WearNTear instance)
        {
            return instance != null && instance.m_supports;
        }

        internal static bool RequiresSupport(WearNTear instance)
        {
            return instance != null && instance.m_noSupportWear;
        }

        internal static bool ForceCorrectComCalculation(WearNTear instance)
        {
            return instance != null && instance.m_forceCorrectCOMCalculation;
        }

        internal static WearNTear.MaterialType GetMaterialType(WearNTear instance)
        {
            return instance == null ? default(WearNTear.MaterialType) : instance.m_materialType;
        }

        internal static Vector3 GetCenterOfMass(WearNTear instance)
        {
            if (instance == null) return Vector3.zero;
            return GetCenterOfMass(instance, instance.transform.position);
        }

        /// <summary>
        /// The offset is rotated by the instance's current rotation even when originPosition is not
        /// its current position. Only the origin can be substituted.
        /// </summary>
        internal static Vector3 GetCenterOfMass(WearNTear instance, Vector3 originPosition)
        {
            if (instance == null) return Vector3.zero;
            return originPosition + instance.transform.rotation * instance.m_comOffset;
        }

        /// <summary>
        /// Invoke writes the four out values back into the reused array slots. Success also
        /// requires MaxSupport above zero, so a profile with zero maximum support counts as
        /// unreadable.
        /// </summary>
        internal static bool TryReadVanillaMaterialProfile(WearNTear instance, out MaterialProfile profile)
        {
            profile = default(MaterialProfile);
            if (instance == null || materialPropertiesMethod == null) return false;
            try
            {
                object[] args = materialArguments;
                if (args == null) { args = new object[4]; materialArguments = args; }
                // The slots are reset before each call so values from the previous call on this
                // thread are not read back.
                args[0] = 0f; args[1] = 0f; args[2] = 0f; args[3] = 0f;
                materialPropertiesMethod.Invoke(instance, args);
                profile = new MaterialProfile((float)args[0], (float)args[1], (float)args[2], (float)args[3]);
                return profile.MaxSupport > 0f;
            }
            catch (Exception ex)
            {
                // Failures log only with verbose logging enabled; the caller always gets false.
                if (log != null && config != null && config.VerboseLogging.Value)
                    log.LogWarning("Could not read vanilla material properties for " + instance.name + ": " + ex.Message);
                return false;
            }
        }

        internal static float ReadSupport(WearNTear instance)
        {
            if (instance == null || supportField == null) return 0f;
            object value = supportField.GetValue(instance);
            // A missing field or a value that is not a float both read as 0.
            return value is float ? (float)value : 0f;
        }

        internal static void WriteSupportField(WearNTear instance, float support)
        {
            if (instance != null && supportField != null) supportField.SetValue(instance, support);
        }

        /// <summary>
        /// Writes only when the caller is the owner. A write happens when force is set, or when old
        /// and new support fall on different sides of the collapse boundary, or when they differ by
        /// more than the threshold and allowNonCriticalWrite is true. Example: MinSupport 5,
        /// MaxSupport 105, absoluteEpsilon 0.5, normalizedEpsilon 0.01 gives range 100 and
        /// threshold max(0.5, 1) = 1. Going from 20 to 20.8 is SkippedEpsilon. Going from 5.5 to
        /// 4.9 crosses the boundary and is Written even without the budget.
        /// </summary>
        internal static ZdoWriteResult WriteSupportToZdo(
            WearNTear instance, ZNetView nview, float support, MaterialProfile material,
            float absoluteEpsilon, float normalizedEpsilon, bool force, bool allowNonCriticalWrite)
        {
            if (instance == null) return ZdoWriteResult.SkippedDisabled;
            try
            {
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return ZdoWriteResult.SkippedNotOwner;
                ZDO zdo = nview.GetZDO();
                if (zdo == null || !hasZdoSupportHash) { WarnZdoOnce(); return ZdoWriteResult.Failed; }
                // NaN is the default that marks a key not yet stored. In that case the epsilon
                // test is skipped, and only force or allowNonCriticalWrite decide.
                float oldSupport = zdo.GetFloat(zdoSupportHash, float.NaN);
                // The clamps keep the threshold at 0.0001 or more and the range above zero even
                // for a degenerate profile.
                float absolute = Mathf.Clamp(absoluteEpsilon, 0.0001f, 100f);
                float normalized = Mathf.Clamp01(normalizedEpsilon);
                float range = Mathf.Max(0.0001f, material.MaxSupport - material.MinSupport);
                float threshold = Mathf.Max(absolute, normalized * range);
                bool destroyedBoundary = false;
                if (!float.IsNaN(oldSupport))
                {
                    // The 0.001 tolerance counts values just under MinSupport as standing. The
                    // negated comparison makes NaN count as collapsed.
                    bool oldCollapsed = !(oldSupport + 0.001f >= material.MinSupport);
                    bool newCollapsed = !(support + 0.001f >= material.MinSupport);
                    destroyedBoundary = oldCollapsed != newCollapsed;
                    if (!force && !destroyedBoundary && Mathf.Abs(oldSupport - support) <= threshold) return ZdoWriteResult.SkippedEpsilon;
                }
                // A write that changes no collapse state waits until the caller grants budget.
                if (!force && !destroyedBoundary && !allowNonCriticalWrite) return ZdoWriteResult.SkippedBudget;
                zdo.Set(zdoSupportHash, support);
                return ZdoWriteResult.Written;
            }
            catch (Exception ex)
            {
                if (!warnedZdo && log != null) { warnedZdo = true; log.LogWarning("Could not write graph support to ZDO: " + ex.Message); }
                return ZdoWriteResult.Failed;
            }
        }

        internal static bool ReleaseVanillaSupportCache(WearNTear instance)
        {
            // Returns false without touching anything unless the config option is on.
            if (instance == null || config == null || !config.ReleaseVanillaSupportCache.Value) return false;
            try
            {
                ClearAndRelease(supportCollidersField == null ? null : supportCollidersField.GetValue(instance) as List<Collider>);
                ClearAndRelease(supportPositionsField == null ? null : supportPositionsField.GetValue(instance) as List<Vector3>);
                ClearAndRelease(supportValuesField == null ? null : supportValuesField.GetValue(instance) as List<float>);
                // Nulling colliders and bounds lets GetOrCreateStructuralColliders rebuild them on
                // demand. Any exception returns false after whatever clearing already happened.
                if (collidersField != null) collidersField.SetValue(instance, null);
                if (boundsField != null) boundsField.SetValue(instance, null);
                return true;
            }
            catch { return false; }
        }

        private static void ClearAndRelease<T>(List<T> list)
        {
            if (list == null) return;
            list.Clear();
            // Lists grown beyond 8 entries drop their backing array. Smaller ones keep it for
            // reuse.
            if (list.Capacity > 8) list.Capacity = 0;
        }

        private static void RequireField(FieldInfo field, string name) { if (field == null) throw new MissingFieldException(name + " was not found in the current assembly_valheim."); }
        private static void RequireMethod(MethodInfo method, string name) { if (method == null) throw new MissingMethodException(name + " was not found in the current assembly_valheim."); }
        private static void WarnZdoOnce() { if (warnedZdo || log == null) return; warnedZdo = true; log.LogWarning("The Valheim support ZDO key was not found. Graph support remains local."); }
    }
}
