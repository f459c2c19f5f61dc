// Stand-in for the game's creatures and players: health, damage, status effects, speeds and where they stand.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps a registry of live characters with their health. Damage here takes the hit's total damage
/// straight off health with no resistances or damage modifiers, unlike the game, which applies them
/// first.
/// </summary>
public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public bool m_boss;
    public bool m_tamed;
    /// <summary>Maximum health.</summary>
    public float m_health = 100f;
    public float m_speed = 10f;
    public float m_walkSpeed = 5f;
    public float m_runSpeed = 10f;
    public float m_crouchSpeed = 2f;
    public float m_swimSpeed = 2f;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public int m_level = 1;

    protected SEMan m_seman;
    private float m_hp;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_seman = new SEMan(this);
        m_hp = m_health;
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    protected virtual void Update() { m_seman.Update(Time.deltaTime); }

    public static List<Character> GetAllCharacters() { return new List<Character>(s_characters); }

    public bool IsPlayer() { return this is Player; }
    public bool IsBoss() { return m_boss; }
    public bool IsTamed() { return m_tamed; }
    public bool IsDead() { return m_hp <= 0f; }
    public void SetLevel(int level) { m_level = level; }
    public float GetHealth() { return m_hp; }
    public float GetMaxHealth() { return m_health; }
    public void SetHealth(float health) { m_hp = Mathf.Clamp(health, 0f, m_health); }
    public SEMan GetSEMan() { return m_seman; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        m_hp = Mathf.Max(0f, m_hp - hit.GetTotalDamage());
    }

    /// <summary>A message to this character's player: shown on screen when it is the local one.</summary>
    public void Message(MessageHud.MessageType type, string msg)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }

    public bool InWater()
    {
        ZoneSystem zs = ZoneSystem.instance;
        Vector3 p = transform.position;
        return zs != null && p.y < zs.m_waterLevel + 0.2f && zs.GetGroundHeight(p) < zs.m_waterLevel;
    }

    public bool InLava()
    {
        Vector3 p = transform.position;
        return ZoneSystem.instance != null && ZoneSystem.instance.IsLava(ref p);
    }

    /// <summary>Dungeons and other interiors lie high above the world.</summary>
    public bool InInterior() { return transform.position.y > 3000f; }
}
