// Stand-in for the game's (Valheim's) network objects: ZNet, ZDO, ZDOID and ZNetView. No sockets and no
// server: this process plays every peer that it spawned a player for; a ZDO handed to any other owner
// makes its object a remote copy, and an RPC to a peer played here calls the handler on the same view.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public sealed class ZNet : MonoBehaviour
{
    private static readonly HashSet<long> s_playedPeers = new();
    private static long s_nextPeer = 1000;
    public static ZNet instance { get; private set; }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>A new peer that this process plays.</summary>
    internal static long NewPeer()
    {
        long peer = ++s_nextPeer;
        s_playedPeers.Add(peer);
        return peer;
    }

    internal static bool Plays(long peer) => s_playedPeers.Contains(peer);

    /// <summary>The local player's peer.</summary>
    public static long GetUID()
    {
        ZNetView view = Player.m_localPlayer == null ? null : Player.m_localPlayer.GetComponent<ZNetView>();
        return view != null && view.IsValid() ? view.GetZDO().GetOwner() : 0L;
    }

    /// <summary>The network clock, advancing with the frames.</summary>
    public double GetTimeSeconds() => Time.timeAsDouble;
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public sealed class ZDO
{
    private readonly Dictionary<string, object> values = new();
    private long owner;
    public ZDOID m_uid;

    internal ZDO(ZDOID uid, long owner)
    {
        m_uid = uid;
        this.owner = owner;
    }

    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public void Set(string name, string value) => values[name] = value;
    public void Set(string name, float value) => values[name] = value;
    public void Set(string name, long value) => values[name] = value;
    public void Set(string name, bool value) => values[name] = value;
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    private T Get<T>(string name, T defaultValue) => values.TryGetValue(name, out object value) && value is T typed ? typed : defaultValue;
}

public sealed class ZNetView : MonoBehaviour
{
    private readonly Dictionary<string, Delegate> handlers = new();
    private ZDO m_zdo;

    internal void SetZDO(ZDO zdo) => m_zdo = zdo;
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    /// <summary>True while the ZDO's owner is a peer that this process plays.</summary>
    public bool IsOwner() => m_zdo != null && ZNet.Plays(m_zdo.GetOwner());

    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f) => handlers[name] = f;

    /// <summary>Delivered, as sent from ZNet.GetUID(), when this process plays the target peer.</summary>
    public void InvokeRPC(long targetPeerID, string method, params object[] parameters)
    {
        if (ZNet.Plays(targetPeerID) && handlers.TryGetValue(method, out Delegate handler))
            handler.DynamicInvoke(new object[] { ZNet.GetUID() }.Concat(parameters).ToArray());
    }
}
