using HarmonyLib;
using UnityEngine;

namespace ValheimSeasons;

// o navio empurra o gelo, toma dano quando bate rápido e quebra o bloco quando bate forte.
// A colisão de malha com o gelo não é confiável, então o bloco é empurrado antes do casco encostar,
// olhando a linha central do navio.
// Só o dono do navio faz isso; os empurrões e quebras vão pela rede (FloeNet).
internal class ShipIceBump : MonoBehaviour
{
    private Rigidbody _rb;
    private ZNetView _nv;
    private WearNTear _wnt;
    private float _halfWid;
    private float _halfLen = -1f;
    private float _cooldown;
    private const float BreakSpeed = 3.5f;
    private int _vanillaMask = -2;

    private void Awake()
    {
        _rb = GetComponent<Rigidbody>();
        _nv = GetComponent<ZNetView>();
        _wnt = GetComponent<WearNTear>();
    }

    private void Measure()
    {
        float w = 0.8f, l = 1.5f;
        foreach (Collider c in GetComponentsInChildren<Collider>(true))
        {
            if (c == null || c.isTrigger) continue;
            Bounds b = c.bounds;
            for (int k = 0; k < 8; k++)
            {
                // Four horizontal corners of each collider's bounds are measured at center height.
                // The loop runs 8 times but repeats those four.
                Vector3 p = new Vector3((k & 1) == 0 ? b.min.x : b.max.x, b.center.y, (k & 2) == 0 ? b.min.z : b.max.z);
                Vector3 lp = transform.InverseTransformPoint(p);
                w = Mathf.Max(w, Mathf.Abs(lp.x));
                l = Mathf.Max(l, Mathf.Abs(lp.z));
            }
        }
        // Half-widths are scaled down a little and clamped, with width in 0.8–4 and length in
        // 1.5–14. Measured once, the first time it is needed.
        _halfWid = Mathf.Clamp(w * 0.8f, 0.8f, 4f);
        _halfLen = Mathf.Clamp(l * 0.9f, 1.5f, 14f);
    }

    private void FixedUpdate()
    {
        if (_rb == null || !FrozenWater.Frozen || Floe.All.Count == 0) return;
        // Only the ship's owner applies pushes and damage, so each collision is handled once
        // across the network.
        if (_nv == null || !_nv.IsValid() || !_nv.IsOwner()) return;
        if (_halfLen < 0f) Measure();
        if (_cooldown > 0f) _cooldown -= Time.fixedDeltaTime;

        Vector3 pos = transform.position;
        Vector3 fwd = transform.forward;
        fwd.y = 0f;
        fwd.Normalize();

        // varre a linha central do casco: os segmentos no meio do navio contam tanto quanto a proa
        float reach = _halfLen + 8f;
        foreach (Floe fl in Floe.All)
        {
            if (fl == null || fl.Broken || fl.Berg) continue;
            Vector3 fp = fl.transform.position;
            Vector3 to = fp - pos;
            to.y = 0f;
            if (to.sqrMagnitude > reach * reach) continue;

            // The closest point on the keel segment, so the hull sides push blocks too, not just
            // the bow.
            float along = Mathf.Clamp(Vector3.Dot(to, fwd), -_halfLen, _halfLen);
            Vector3 near = pos + fwd * along;
            Vector3 d = near - fp;
            d.y = 0f;
            float dist = d.magnitude;
            // Skips blocks whose radius plus the half-width does not reach the keel. Also skips a
            // block centered on the line, which has no push direction.
            if (fl.Radius + _halfWid - dist <= 0f || dist < 0.01f) continue;
            d /= dist;

            Vector3 rel = _rb.GetPointVelocity(near) - fl.PushVel;
            rel.y = 0f;
            // Closing speed is measured against the block's own drift, so a block moving along
            // with the ship is not hit.
            float closing = -Vector3.Dot(rel, d);
            if (closing <= 0f) continue;

            // corta a relativa quase toda: o barco não pode sobrar pendurado no gelo em movimento.
            // Acima de 1,5 m/s o bloco leva só metade e o casco toma dano.
            bool fast = closing > 1.5f;
            fl.Push(-d * closing * (fast ? 0.5f : 0.9f));
            // The 1.5 cooldown keeps one hit from damaging the hull every step.
            if (fast && _cooldown <= 0f) Hit(closing, near, 1.5f);
            if (closing > BreakSpeed)
            {
                fl.Break();
                // At most one break per step. Any remaining blocks are handled on the next step.
                return;
            }
        }
    }

    // Bloco-monumento: não se move nem quebra; bater nele dá dano ao casco,
    // a não ser que o impacto do próprio jogo já dê esse dano.
    private void OnCollisionEnter(Collision c)
    {
        if (!FrozenWater.Frozen || _nv == null || !_nv.IsValid() || !_nv.IsOwner() || c.collider == null) return;
        Floe fl = c.collider.GetComponentInParent<Floe>();
        if (fl == null || !fl.Berg) return;

        Vector3 rv = c.relativeVelocity;
        rv.y = 0f;
        float speed = rv.magnitude;
        // Slow scrapes under 0.8 m/s do no damage.
        if (speed < 0.8f || _cooldown > 0f) return;

        if (VanillaDamages(c.collider.gameObject.layer))
        {
            // The cooldown is still set when the game's own impact handles the damage, so the two
            // do not stack.
            _cooldown = 1.2f;
            return;
        }
        Hit(speed, c.contactCount > 0 ? c.GetContact(0).point : transform.position, 0.5f);
    }

    // O ImpactEffect do navio já dá dano nele mesmo quando a camada bate com m_triggerMask
    // (com m_damageToSelf ligado). Lido uma vez; sem ImpactEffect a máscara fica zero.
    private bool VanillaDamages(int layer)
    {
        // -2 marks a value not yet read. It resolves to 0 when there is no ImpactEffect, when
        // self-damage is off, or when reading fails.
        if (_vanillaMask == -2)
        {
            _vanillaMask = 0;
            try
            {
                System.Type t = AccessTools.TypeByName("ImpactEffect");
                Component ie = t != null ? GetComponentInChildren(t, true) : null;
                if (ie != null)
                {
                    bool self = (bool)(AccessTools.Field(t, "m_damageToSelf")?.GetValue(ie) ?? false);
                    object mask = AccessTools.Field(t, "m_triggerMask")?.GetValue(ie);
                    if (self && mask is LayerMask lm) _vanillaMask = lm.value;
                }
            }
            catch { _vanillaMask = 0; }
        }
        return (_vanillaMask & (1 << layer)) != 0;
    }

    private void Hit(float speed, Vector3 at, float minSpeed)
    {
        _cooldown = 1.2f;
        float per = Mathf.Max(0f, Mech.R.IceFloeShipDamage);
        if (per <= 0f || _wnt == null) return;
        HitData h = new HitData();
        // Damage counts only the speed above minSpeed, with a floor of 1. At speed 3 with a
        // minimum of 1.5 and per of 10, that gives 15 blunt.
        h.m_damage.m_blunt = Mathf.Max(1f, (speed - minSpeed) * per);
        h.m_point = at;
        h.m_dir = -transform.forward;
        try { _wnt.Damage(h); }
        catch { }
    }
}
