/*
 * Wraps private WearNTear members in null-tolerant reads, writes and calls through reflection, and
 * throws from Initialize if a required member is missing. Support values move through the
 * m_support field and are mirrored into the owner's ZDO only on a large enough change or a
 * crossing of MinSupport. Vanilla support lists and collider caches can also be emptied, and
 * GetOrCreateStructuralColliders rebuilds the colliders on demand. Shared state is limited to the
 * resolved members, one-shot flags and a per-thread argument buffer.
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
    /// <summary>
    /// Reflection boundary for assembly_valheim. All fields are resolved once at startup.
    /// </summary>
    internal static class WearNTearAccess
    {
        private static readonly Collider[] EmptyColliders = new Collider[0];
        private static FieldInfo supportField, nviewField, collidersField, boundsField;
        private static FieldInfo supportCollidersField, supportPositionsField, supportValuesField;
        private static MethodInfo setupCollidersMethod, materialPropertiesMethod;
        /// <summary>
        /// Read from the static field ZDOVars.s_support. When that type or field is missing,
        /// hasZdoSupportHash stays false and every ZDO write returns Failed.
        /// </summary>
        private static int zdoSupportHash;
        private static bool hasZdoSupportHash;
        private static ManualLogSource log;
        private static BetterBuildConfig config;
        private static bool initialized;
        /// <summary>
        /// Shared by WarnZdoOnce and the write exception handler, so at most one of their warnings
        /// is ever logged.
        /// </summary>
        private static bool warnedZdo;

        /// <summary>
        /// Per-thread argument array reused by TryReadVanillaMaterialProfile, which avoids a new
        /// array on each call.
        /// </summary>
        [ThreadStatic] private static object[] materialArguments;

        internal static void Initialize(ManualLogSource logger, BetterBuildConfig settings)
        {
            // initialized is set only after every Require check passes, so a throw leaves it false
            // and a later call retries the whole lookup.
            if (initialized) return;
            log = logger; config = settings;
            supportField = AccessTools.Field(typeof(WearNTear), "m_support");
            nviewField = AccessTools.Field(typeof(WearNTear), "m_nview");
            collidersField = AccessTools.Field(typeof(WearNTear), "m_colliders");
            boundsField = AccessTools.Field(typeof(WearNTear), "m_bounds");
            supportCollidersField = AccessTools.Field(typeof(WearNTear), "m_supportColliders");
            supportPositionsField = AccessTools.Field(typeof(WearNTear), "m_supportPositions");
            supportValuesField = AccessTools.Field(typeof(WearNTear), "m_supportValue");
            setupCollidersMethod = AccessTools.Method(typeof(WearNTear), "SetupColliders");
            materialPropertiesMethod = AccessTools.Method(typeof(WearNTear), "GetMaterialProperties");
            Type zdoVars = typeof(WearNTear).Assembly.GetType("ZDOVars");
            if (zdoVars != null)
            {
                FieldInfo hashField = AccessTools.Field(zdoVars, "s_support");
                if (hashField != null) { zdoSupportHash = (int)hashField.GetValue(null); hasZdoSupportHash = true; }
            }
            // Only these members are mandatory. m_nview, m_bounds and the three support lists may
            // be missing, and their users check for a null FieldInfo.
            RequireField(supportField, "WearNTear.m_support"); RequireField(collidersField, "WearNTear.m_colliders");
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

        internal static bool IsRuntimeInstance(WearNTear instance) { ZNetView nview; return TryGetRuntimeNView(instance, out nview); }

        internal static bool TryGetRuntimeNView(WearNTear instance, out ZNetView nview)
        {
            nview = null;
            // A piece counts as runtime only with a ZNetView that has a ZDO; nview can come back
            // non-null even when this returns false.
            if (instance == null || instance.gameObject == null) return false;
            nview = GetNView(instance);
            return nview != null && nview.GetZDO() != null;
        }

        internal static ZNetView GetNView(WearNTear instance)
        {
            if (instance == null) return null;
            ZNetView value = nviewField == null ? null : nviewField.GetValue(instance) as ZNetView;
            return value != null ? value : instance.GetComponent<ZNetView>();
        }

        internal static Collider[] GetOrCreateStructuralColliders(WearNTear instance)
        {
            if (instance == null) return EmptyColliders;
            Collider[] colliders = collidersField == null ? null : collidersField.GetValue(instance) as Collider[];
            // m_colliders is null before vanilla builds it or after ReleaseVanillaSupportCache
            // clears it, so SetupColliders fills it and the field is read again.
            if (colliders == null) { setupCollidersMethod.Invoke(instance, null); colliders = collidersField == null ? null : collidersField.GetValue(instance) as Collider[]; }
            return colliders ?? EmptyColliders;
        }

        internal static bool CanTransmitSupport(WearNTear instance) { return instance != null && instance.m_supports; }
        internal static bool RequiresSupport(WearNTear instance) { return instance != null && instance.m_noSupportWear; }
        internal static bool ForceCorrectComCalculation(WearNTear instance) { return instance != null && instance.m_forceCorrectCOMCalculation; }
        internal static WearNTear.MaterialType GetMaterialType(WearNTear instance) { return instance == null ? WearNTear.MaterialType.Wood : instance.m_materialType; }
        internal static Vector3 GetCenterOfMass(WearNTear instance) { if (instance == null) return Vector3.zero; return GetCenterOfMass(instance, instance.transform.position); }
        /// <summary>
        /// Adds the rotated m_comOffset to a caller-supplied origin, so the centre can be computed
        /// for another position: with identity rotation, origin (5,0,0) and offset (0,1,0) give
        /// (5,1,0).
        /// </summary>
        internal static Vector3 GetCenterOfMass(WearNTear instance, Vector3 originPosition) { if (instance == null) return Vector3.zero; return originPosition + instance.transform.rotation * instance.m_comOffset; }

        internal static bool TryReadVanillaMaterialProfile(WearNTear instance, out MaterialProfile profile)
        {
            profile = default(MaterialProfile);
            if (instance == null || materialPropertiesMethod == null) return false;
            try
            {
                // Reflection writes out-parameter results back into the argument array, so the
                // buffer is reset to boxed zeros before each call and read afterwards in
                // MaterialProfile field order.
                object[] parameters = materialArguments; if (parameters == null) { parameters = new object[4]; materialArguments = parameters; }
                parameters[0] = 0f; parameters[1] = 0f; parameters[2] = 0f; parameters[3] = 0f;
                materialPropertiesMethod.Invoke(instance, parameters);
                profile = new MaterialProfile((float)parameters[0], (float)parameters[1], (float)parameters[2], (float)parameters[3]);
                // A MaxSupport of zero or less is reported as failure, although profile still
                // holds the values read.
                return profile.MaxSupport > 0f;
            }
            catch (Exception exception)
            {
                if (log != null && config != null && config.VerboseLogging.Value) log.LogWarning("Could not read vanilla material properties for " + instance.name + ": " + exception.Message);
                return false;
            }
        }

        internal static float ReadSupport(WearNTear instance)
        {
            if (instance == null || supportField == null) return 0f;
            object value = supportField.GetValue(instance); return value is float ? (float)value : 0f;
        }

        internal static void WriteSupportField(WearNTear instance, float support)
        {
            if (instance != null && supportField != null) supportField.SetValue(instance, support);
        }

        internal static ZdoWriteResult WriteSupportToZdo(WearNTear instance, ZNetView nview, float support, MaterialProfile material, float absoluteEpsilon, float normalizedEpsilon, bool force, bool allowNonCriticalWrite)
        {
            if (instance == null) return ZdoWriteResult.SkippedDisabled;
            try
            {
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return ZdoWriteResult.SkippedNotOwner;
                ZDO zdo = nview.GetZDO();
                if (zdo == null || !hasZdoSupportHash) { WarnZdoOnce(); return ZdoWriteResult.Failed; }
                // NaN means the ZDO has no support value yet, and in that case the epsilon test is
                // skipped.
                float previous = zdo.GetFloat(zdoSupportHash, float.NaN);
                float absolute = Mathf.Clamp(absoluteEpsilon, 0.0001f, 100f);
                float normalized = Mathf.Clamp01(normalizedEpsilon);
                // The 0.0001 floor keeps the window positive when MinSupport is not below
                // MaxSupport.
                float supportWindow = Mathf.Max(0.0001f, material.MaxSupport - material.MinSupport);
                // The tolerance is the larger of the clamped absolute epsilon and a share of the
                // window: with MaxSupport 1500, MinSupport 20, absolute 0.5 and normalized 0.01 it
                // is max(0.5, 14.8) = 14.8.
                float epsilon = Mathf.Max(absolute, normalized * supportWindow);
                bool previousOutsideLimit = false;
                if (!float.IsNaN(previous))
                {
                    // A value is critical when it is at or above MinSupport, with 0.001 of slack,
                    // and a change of side always writes. With MinSupport 20, going from 25 to 15
                    // is written, while going from 100 to 110 returns SkippedEpsilon.
                    bool oldCritical = previous + 0.001f >= material.MinSupport;
                    bool newCritical = support + 0.001f >= material.MinSupport;
                    previousOutsideLimit = oldCritical != newCritical;
                    if (!force && !previousOutsideLimit && Mathf.Abs(previous - support) <= epsilon) return ZdoWriteResult.SkippedEpsilon;
                }
                // First writes and changes larger than epsilon still need allowNonCriticalWrite
                // unless the write is forced or crosses MinSupport.
                if (!force && !previousOutsideLimit && !allowNonCriticalWrite) return ZdoWriteResult.SkippedBudget;
                zdo.Set(zdoSupportHash, support);
                return ZdoWriteResult.Written;
            }
            catch (Exception exception)
            {
                // Exceptions are logged once through the shared warnedZdo flag and become Failed.
                if (!warnedZdo && log != null) { warnedZdo = true; log.LogWarning("Could not write graph support to ZDO: " + exception.Message); }
                return ZdoWriteResult.Failed;
            }
        }

        internal static bool ReleaseVanillaSupportCache(WearNTear instance)
        {
            if (instance == null || config == null || !config.ReleaseVanillaSupportCache.Value) return false;
            try
            {
                ClearAndRelease(supportCollidersField == null ? null : supportCollidersField.GetValue(instance) as List<Collider>);
                ClearAndRelease(supportPositionsField == null ? null : supportPositionsField.GetValue(instance) as List<Vector3>);
                ClearAndRelease(supportValuesField == null ? null : supportValuesField.GetValue(instance) as List<float>);
                // Clearing m_colliders makes the next GetOrCreateStructuralColliders call rebuild
                // it through SetupColliders.
                if (collidersField != null) collidersField.SetValue(instance, null);
                if (boundsField != null) boundsField.SetValue(instance, null);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Only lists whose capacity is above 8 drop their backing array; smaller ones keep it for
        /// reuse.
        /// </summary>
        private static void ClearAndRelease<T>(List<T> list) { if (list == null) return; list.Clear(); if (list.Capacity > 8) list.Capacity = 0; }
        private static void RequireField(FieldInfo field, string name) { if (field == null) throw new MissingFieldException(name + " was not found in the current assembly_valheim."); }
        private static void RequireMethod(MethodInfo method, string name) { if (method == null) throw new MissingMethodException(name + " was not found in the current assembly_valheim."); }
        private static void WarnZdoOnce() { if (warnedZdo || log == null) return; warnedZdo = true; log.LogWarning("The Valheim support ZDO key was not found. Graph support remains local."); }
    }
}
