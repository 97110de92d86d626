// Stand-in for Valheim's network and world data (ZDO, ZDOID, ZDOMan, ZDOVars, ZNet, ZNetView, ZNetScene, ZoneSystem, SimulationDistance, Vector2i, Utils, GetStableHashCode); not the real game code.
// Peers are simulated in one process: the local peer is 1; an RPC to another peer is queued and ZNet.Update delivers it a frame later, run "as" that peer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using UnityEngine;

/// <summary>
/// ZDOs hold each world object's keyed values and its owner, and ZDOMan indexes them by ZDOID.
/// ZNetView binds a live object to one ZDO and sends its RPCs either straight to the local handler
/// or through ZNet's queue. ZNetScene maps ZDOs to loaded objects and instantiates prefabs for
/// them. ZoneSystem.GetZone turns positions into 64-unit zones, which ZDO.GetSector,
/// FindSectorObjects and InActiveArea compare.
/// </summary>
public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 7919 + y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same value on every run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // Valheim's own GetStableHashCode uses a different formula, so these hashes differ
            // from the game's. Only values produced within this stub match one another.
            uint h = 2166136261;
            foreach (char c in str) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name) => name.Replace("(Clone)", "").Trim();
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
}

// One world object's shared data. DataRevision rises whenever a value changes.
public class ZDO
{
    public ZDOID m_uid;
    Vector3 m_position;
    int m_prefab;
    long m_owner;
    readonly Dictionary<int, object> m_data = new Dictionary<int, object>();

    public ZDO(ZDOID uid, Vector3 position, int prefab) { m_uid = uid; m_position = position; m_prefab = prefab; }

    public uint DataRevision { get; set; }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public Vector2i GetSector() => ZoneSystem.GetZone(m_position);
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0;
    public bool IsOwner() => m_owner == ZNet.GetUID();

    void SetValue(int hash, object value)
    {
        if (m_data.TryGetValue(hash, out var old) && (Equals(old, value) || old is byte[] a && value is byte[] b && a.SequenceEqual(b))) return;
        m_data[hash] = value;
        DataRevision++;
    }
    T Get<T>(int hash, T defaultValue) => m_data.TryGetValue(hash, out var v) && v is T t ? t : defaultValue;

    public void Set(int hash, int value) => SetValue(hash, value);
    public void Set(int hash, long value) => SetValue(hash, value);
    public void Set(int hash, float value) => SetValue(hash, value);
    public void Set(int hash, bool value) => SetValue(hash, value ? 1 : 0);
    public void Set(int hash, string value) => SetValue(hash, value);
    public void Set(int hash, byte[] value) => SetValue(hash, value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
}

public class ZDOMan
{
    public static ZDOMan instance;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    uint m_nextUid;

    public ZDOMan() => instance = this;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(ZNet.GetUID(), ++m_nextUid), position, prefabHash);
        zdo.SetOwner(ZNet.GetUID());
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) { if (zdo != null) m_objectsByID.Remove(zdo.m_uid); }

    // ZDOs in the zones within area.NearSimulationDistance of the sector; the ring out to FarSimulationDistance goes to distantSectorObjects.
    public void FindSectorObjects(Vector2i sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (var zdo in m_objectsByID.Values)
        {
            var zone = zdo.GetSector();
            int d = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
            if (d <= area.NearSimulationDistance) sectorObjects.Add(zdo);
            else if (distantSectorObjects != null && d <= area.FarSimulationDistance) distantSectorObjects.Add(zdo);
        }
    }
}

public readonly struct SimulationDistance
{
    public SimulationDistance(int nearSimulationDistance, int farSimulationDistance, bool isClassic)
    {
        NearSimulationDistance = nearSimulationDistance;
        FarSimulationDistance = farSimulationDistance;
        IsClassic = isClassic;
    }
    public int NearSimulationDistance { get; }
    public int FarSimulationDistance { get; }
    public bool IsClassic { get; }
}

public class ZNet : MonoBehaviour
{
    public const long LocalPeer = 1;
    public static ZNet instance;
    static long s_current = LocalPeer;
    static readonly Queue<Action> s_queue = new Queue<Action>();
    public Vector3 m_referencePosition;
    public int m_nearSimulationDistance = 2, m_farSimulationDistance = 4;
    public bool m_shutDown;

    // The peer whose code runs now: the local peer, or the remote peer whose RPC handler is running.
    public static long GetUID() => s_current;

    void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null) new ZDOMan();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
        ZDOMan.instance = null;
        s_queue.Clear();
        s_current = LocalPeer;
    }

    void Update() => DeliverPending();

    internal static void Queue(long target, long sender, Action<long> handler)
    {
        s_queue.Enqueue(() =>
        {
            var previous = s_current;
            s_current = target;
            try { handler(sender); }
            finally { s_current = previous; }
        });
    }

    // Runs the RPCs queued before this call; calls they make to other peers wait for the next one.
    public static void DeliverPending()
    {
        for (int n = s_queue.Count; n > 0 && s_queue.Count > 0; n--) s_queue.Dequeue()();
    }

    public static int PendingCount => s_queue.Count;

    public void SetReferencePosition(Vector3 position) => m_referencePosition = position;
    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : m_referencePosition;
    public SimulationDistance GetSyncedSimulationDistance() => new SimulationDistance(m_nearSimulationDistance, m_farSimulationDistance, true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true)
    {
        // The save and suspending arguments are ignored. This stub only raises the flag and drops
        // queued RPCs, while the game's shutdown also ends the network session.
        m_shutDown = true;
        s_queue.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShutdownWithoutSave(bool suspending = false)
    {
        m_shutDown = true;
        s_queue.Clear();
    }
}

// Binds a game object to its ZDO and carries its RPCs. Handlers take (long sender, args...).
public class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;
    public static bool m_forceDisableInit;
    public ZDO m_zdo;
    Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    void Awake()
    {
        m_functions = new Dictionary<string, Delegate>();
        m_zdo = null;
        if (m_forceDisableInit) return;
        m_zdo = m_initZDO ?? (ZDOMan.instance ?? new ZDOMan()).CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_initZDO = null;
        if (ZNetScene.instance != null) ZNetScene.instance.m_instances[m_zdo] = this;
    }

    // Stands in for the game's transform sync: the ZDO follows the object.
    void Update() { if (m_zdo != null) m_zdo.SetPosition(transform.position); }

    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null && ZNetScene.instance.m_instances.TryGetValue(m_zdo, out var v) && ReferenceEquals(v, this))
            ZNetScene.instance.m_instances.Remove(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();
    public void ClaimOwnership() { if (m_zdo != null && !IsOwner()) m_zdo.SetOwner(ZNet.GetUID()); }

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvokeRPC(long targetID, string method, params object[] parameters) => Send(targetID, method, parameters);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo != null) Send(m_zdo.GetOwner(), method, parameters);
    }

    void Send(long target, string method, object[] parameters)
    {
        if (m_zdo == null) return;
        long sender = ZNet.GetUID();
        // A target of 0 runs the handler only here, at once. In Valheim, 0 is
        // ZRoutedRpc.Everybody, and the call reaches every peer.
        if (target == 0 || target == sender) HandleRPC(sender, method, parameters);
        else ZNet.Queue(target, sender, s => { if (this != null) HandleRPC(s, method, parameters); });
    }

    void HandleRPC(long sender, string method, object[] parameters)
    {
        if (!m_functions.TryGetValue(method, out var handler)) return;
        var types = handler.Method.GetParameters();
        var args = new object[types.Length];
        args[0] = sender;
        for (int i = 1; i < args.Length; i++)
        {
            var value = parameters != null && i - 1 < parameters.Length ? parameters[i - 1] : null;
            var type = types[i].ParameterType;
            args[i] = value == null || type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type);
        }
        try { handler.DynamicInvoke(args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    void Awake()
    {
        instance = this;
        m_namedPrefabs = new Dictionary<int, GameObject>();
        m_instances = new Dictionary<ZDO, ZNetView>();
        foreach (var view in FindObjectsByType<ZNetView>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (view.GetZDO() != null) m_instances[view.GetZDO()] = view;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out var prefab) && prefab != null) return prefab;
        prefab = m_prefabs.FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);
        if (prefab != null) m_namedPrefabs[hash] = prefab;
        return prefab;
    }

    // The live object bound to the ZDO, or null while the ZDO's object is not created (pending).
    public GameObject FindInstance(ZDO zdo)
    {
        if (zdo != null && m_instances.TryGetValue(zdo, out var view))
        {
            if (view != null) return view.gameObject;
            m_instances.Remove(zdo);
        }
        return null;
    }

    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        var a = ZoneSystem.GetZone(point);
        var b = ZoneSystem.GetZone(refPoint);
        return Math.Abs(a.x - b.x) <= 1 && Math.Abs(a.y - b.y) <= 1;
    }

    // Loads the object of a known ZDO: its prefab is instantiated bound to that ZDO.
    public GameObject CreateObject(ZDO zdo)
    {
        var existing = FindInstance(zdo);
        if (existing != null) return existing;
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        try
        {
            var go = Instantiate(prefab, zdo.GetPosition(), Quaternion.identity);
            go.name = prefab.name;
            if (!go.activeSelf) go.SetActive(true);
            return go;
        }
        finally { ZNetView.m_initZDO = null; }
    }

    // Removes the object and its ZDO from the world (Object.Destroy alone only unloads it).
    public void Destroy(GameObject go)
    {
        var view = go != null ? go.GetComponent<ZNetView>() : null;
        if (view != null && view.GetZDO() != null) ZDOMan.instance?.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public const float ZoneSize = 64f;
    public static ZoneSystem instance;
    public HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i((int)Math.Floor((point.x + ZoneSize / 2) / ZoneSize), (int)Math.Floor((point.z + ZoneSize / 2) / ZoneSize));
    /// <summary>
    /// Every zone counts as loaded in this stub, while the game's ZoneSystem reports only the zones
    /// it has actually loaded.
    /// </summary>
    public bool IsZoneLoaded(Vector2i zoneID) => true;
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);
    public void RemoveGlobalKey(GlobalKeys key) => m_globalKeys.Remove(key);
}
