// Stand-in for the game's ship: a floating body its owner sails at a set forward speed, and the impact effect it carries.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Ship : MonoBehaviour
{
    private Rigidbody m_body;
    private ZNetView m_nview;
    private WearNTear m_wearNTear;
    private Collider m_collider;
    private bool m_sailing;
    private float m_sailSpeed;

    // Added last on the prefab, so the body, the net view, the hull and the collider are already there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_nview = GetComponent<ZNetView>();
        m_wearNTear = GetComponent<WearNTear>();
        m_collider = GetComponentInChildren<Collider>();
    }

    // Sets the sail: from now on the owner keeps the ship's speed along its bow at `speed` m/s (0 stops it); sideways drift is left alone.
    public void Sail(float speed)
    {
        m_sailing = true;
        m_sailSpeed = speed;
    }

    private bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

    private void FixedUpdate()
    {
        if (!m_sailing || m_body == null || !IsOwner()) return;
        Vector3 bow = transform.forward;
        bow.y = 0f;
        bow.Normalize();
        Vector3 v = m_body.velocity;
        m_body.velocity = v + bow * (m_sailSpeed - Vector3.Dot(v, bow));
    }
}

// The game's impact effect: whether hits on the listed layers also damage the carrier.
public class ImpactEffect : MonoBehaviour
{
    public bool m_damageToSelf;
    public LayerMask m_triggerMask;
}
