// Stand-in for the game's status effect manager of a character: effects kept by the stable hash of their name,
// each a copy of the effect given, removed when its time to live runs out.
using System.Collections.Generic;

public class SEMan
{
    public static int s_statusEffectResting = "Resting".GetStableHashCode();

    public Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        StatusEffect se = statusEffect.Clone();
        se.Setup(m_character);
        m_statusEffects.Add(se);
        return se;
    }

    /// <summary>One of the game's own effects (ObjectDB), by the hash of its name.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return se != null ? AddStatusEffect(se, resetTime, itemLevel, skillLevel) : null;
    }

    public StatusEffect GetStatusEffect(int nameHash) { return m_statusEffects.Find(se => se.NameHash() == nameHash); }
    public bool HaveStatusEffect(int nameHash) { return GetStatusEffect(nameHash) != null; }
    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        return m_statusEffects.RemoveAll(se => se.NameHash() == nameHash) > 0;
    }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects) se.m_time += dt;
        m_statusEffects.RemoveAll(se => se.m_ttl > 0f && se.m_time >= se.m_ttl);
    }
}
