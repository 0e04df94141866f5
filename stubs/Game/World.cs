/*
 * Stand-in for the game's network objects and world singletons. A network view holds its
 * object's data (ZDO), whose floats are kept by key. Zones are 64 units wide and centred on
 * multiples of 64. The state the game's server and streaming would hold stands in plain fields
 * that the host sets: which zones are still loading, how many zones around the reference
 * position are active, the reference position, whether this is a dedicated server and whether
 * this peer owns an object's data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class ZDO
{
    private readonly int prefab;
    private readonly Dictionary<int, float> floats = new Dictionary<int, float>();

    public ZDO(int prefab)
    {
        this.prefab = prefab;
    }

    /// <summary>
    /// Whether this peer owns the data and may write it.
    /// </summary>
    public bool Owned = true;

    public int GetPrefab()
    {
        return prefab;
    }

    public float GetFloat(int hash, float defaultValue)
    {
        float value;
        return floats.TryGetValue(hash, out value) ? value : defaultValue;
    }

    public void Set(int hash, float value)
    {
        floats[hash] = value;
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO(name.GetHashCode());
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public bool IsOwner()
    {
        return m_zdo != null && m_zdo.Owned;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }
}

public sealed class ZDOMan
{
    public ZDOMan()
    {
        instance = this;
    }

    public static ZDOMan instance { get; private set; }
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public bool Equals(Vector2s other) { return x == other.x && y == other.y; }
    public override bool Equals(object other) { return other is Vector2s zone && Equals(zone); }
    public override int GetHashCode() { return x << 16 ^ (ushort)y; }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    public static Vector2s GetZone(Vector3 point)
    {
        return new Vector2s(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }

    public Vector3 ReferencePosition;
    public bool Dedicated;

    private void Awake()
    {
        instance = this;
    }

    public Vector3 GetReferencePosition()
    {
        return ReferencePosition;
    }

    public bool IsDedicated()
    {
        return Dedicated;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    public readonly HashSet<Vector2s> LoadingZones = new HashSet<Vector2s>();
    public int ActiveArea = 2;

    private void Awake()
    {
        instance = this;
    }

    public bool IsAreaReady(Vector3 point)
    {
        return !LoadingZones.Contains(ZoneSystem.GetZone(point));
    }

    /// <summary>
    /// Outside when the point's zone is more than ActiveArea zones from the reference position's
    /// zone along either axis.
    /// </summary>
    public bool OutsideActiveArea(Vector3 point)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        Vector2s reference = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        return Math.Abs(zone.x - reference.x) > ActiveArea || Math.Abs(zone.y - reference.y) > ActiveArea;
    }
}
