// Stand-in for the game's building parts: a piece's name, and the health (WearNTear) that hits wear down until it breaks (each hit
// printed as a [Hit] line, as the game shows the piece's health when hit).
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;

    public void Damage(HitData hit)
    {
        if (hit == null || m_health <= 0f) return;
        m_health -= hit.m_damage.GetTotalDamage();
        System.Console.WriteLine("[Hit] " + name + " health " + Mathf.CeilToInt(m_health));
        if (m_health > 0f) return;
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null) nview.Destroy();
        else Destroy(gameObject);
    }
}

public class Door : MonoBehaviour
{
}

public class Container : MonoBehaviour
{
}
