// Stand-in for the game's networked object data (ZDO), its manager and its well-known keys.
using System.Collections.Generic;

public class ZDO
{
    private long m_owner;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public long GetOwner() { return m_owner; }
    public void SetOwner(long uid) { m_owner = uid; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }

    public void Set(int hash, long value) { m_values[hash] = value; }
    public void Set(int hash, int value) { m_values[hash] = value; }
    public void Set(int hash, float value) { m_values[hash] = value; }
    public void Set(int hash, bool value) { m_values[hash] = value; }
    public void Set(int hash, string value) { m_values[hash] = value; }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }

    public long GetLong(int hash, long defaultValue = 0L) { return Get(hash, defaultValue); }
    public int GetInt(int hash, int defaultValue = 0) { return Get(hash, defaultValue); }
    public float GetFloat(int hash, float defaultValue = 0f) { return Get(hash, defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { return Get(hash, defaultValue); }
    public string GetString(int hash, string defaultValue = "") { return Get(hash, defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return Get(name.GetStableHashCode(), defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return Get(name.GetStableHashCode(), defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return Get(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return Get(name.GetStableHashCode(), defaultValue); }
    public string GetString(string name, string defaultValue = "") { return Get(name.GetStableHashCode(), defaultValue); }

    private T Get<T>(int hash, T defaultValue)
    {
        return m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;
    }
}

public static class ZDOMan
{
    /// <summary>This machine's id: the owner of what it creates and the sender of its routed calls.</summary>
    public static long GetSessionID() { return ZNet.GetUID(); }
}

public static class ZDOVars
{
    /// <summary>When a plant was planted, in ticks (TimeSpan) of world time.</summary>
    public static int s_plantTime = "plantTime".GetStableHashCode();
}
