// Stand-in for the game's status effects (and the ones that change a character's stats).
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    /// <summary>Seconds it lasts; 0: until removed.</summary>
    public float m_ttl;
    /// <summary>Seconds it has lasted.</summary>
    public float m_time;
    public Character m_character;

    /// <summary>The stable hash of the effect's object name, its key on a character.</summary>
    public int NameHash() { return (name ?? "").GetStableHashCode(); }
    public virtual void Setup(Character character) { m_character = character; }
    public void ResetTime() { m_time = 0f; }
    public float GetRemaningTime() { return m_ttl - m_time; }
    public StatusEffect Clone() { return (StatusEffect)MemberwiseClone(); }
}

public class SE_Stats : StatusEffect
{
    public float m_speedModifier;
    public float m_swimSpeedModifier;
    public float m_staminaRegenMultiplier = 1f;
}
