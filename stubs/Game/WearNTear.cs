/*
 * Stand-in for the game's building piece (WearNTear) and the loop that updates pieces
 * (WearNTearUpdater). A piece keeps the fields and methods the plug-in reads and patches; its
 * material answers its support properties, its colliders are its object's colliders, and a new
 * piece starts at its material maximum. The game's own support computation is not rebuilt:
 * UpdateSupport leaves the support as it is. Methods that callers reach directly are kept from
 * being inlined, so a patch always takes effect.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public enum MaterialType
    {
        Wood = 0,
        Stone = 1,
        Iron = 2,
        HardWood = 3,
        Marble = 4,
        Ashstone = 5,
        Ancient = 6,
        Grausten = 7,
        Ashwood = 8
    }

    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public bool m_supports = true;
    public bool m_noSupportWear = true;
    public bool m_forceCorrectCOMCalculation;
    public MaterialType m_materialType;
    public Vector3 m_comOffset;

    private float m_support;
    private ZNetView m_nview;
    private Collider[] m_colliders;
    private List<Bounds> m_bounds;
    private List<Collider> m_supportColliders = new List<Collider>();
    private List<Vector3> m_supportPositions = new List<Vector3>();
    private List<float> m_supportValue = new List<float>();

    public static List<WearNTear> GetAllInstances()
    {
        return s_allInstances;
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        float minSupport, horizontalLoss, verticalLoss;
        GetMaterialProperties(out m_support, out minSupport, out horizontalLoss, out verticalLoss);
        s_allInstances.Add(this);
    }

    private void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlaced()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearCachedSupport()
    {
        m_supportColliders.Clear();
        m_supportPositions.Clear();
        m_supportValue.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void UpdateSupport()
    {
    }

    /// <summary>
    /// A health change from the network clears the piece's cached support.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_HealthChanged(long sender, float health)
    {
        ClearCachedSupport();
    }

    private void SetupColliders()
    {
        m_colliders = gameObject.GetComponents<Collider>();
        m_bounds = new List<Bounds>();
        foreach (Collider collider in m_colliders) m_bounds.Add(collider.bounds);
    }

    /// <summary>
    /// Maximum and minimum support and the support lost per metre horizontally and vertically.
    /// </summary>
    private void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: maxSupport = 1000f; minSupport = 100f; horizontalLoss = 1f; verticalLoss = 1f / 8f; break;
            case MaterialType.Iron: maxSupport = 1500f; minSupport = 20f; horizontalLoss = 1f / 13f; verticalLoss = 1f / 13f; break;
            case MaterialType.HardWood: maxSupport = 140f; minSupport = 10f; horizontalLoss = 1f / 6f; verticalLoss = 0.1f; break;
            case MaterialType.Marble: maxSupport = 1500f; minSupport = 100f; horizontalLoss = 0.5f; verticalLoss = 1f / 8f; break;
            case MaterialType.Ashstone: maxSupport = 2000f; minSupport = 100f; horizontalLoss = 1f / 3f; verticalLoss = 0.1f; break;
            case MaterialType.Ancient: maxSupport = 5000f; minSupport = 100f; horizontalLoss = 0.25f; verticalLoss = 1f / 15f; break;
            case MaterialType.Grausten: maxSupport = 1000f; minSupport = 100f; horizontalLoss = 1f / 3f; verticalLoss = 1f / 8f; break;
            case MaterialType.Ashwood: maxSupport = 200f; minSupport = 10f; horizontalLoss = 1f / 5f; verticalLoss = 1f / 13f; break;
            default: maxSupport = 100f; minSupport = 10f; horizontalLoss = 1f / 5f; verticalLoss = 1f / 8f; break;
        }
    }
}

public class WearNTearUpdater : MonoBehaviour
{
    private void Update()
    {
        foreach (WearNTear piece in WearNTear.GetAllInstances().ToArray())
            if (piece != null) piece.UpdateSupport();
    }
}

public static class ZDOVars
{
    public static readonly int s_support = "support".GetHashCode();
}
