/*
 * Keeps every ice block on the water surface, lets ships shove and shatter it, and brings it back
 * after a regrow delay. Init fixes the block's home position and network key, adds it to All, and
 * hides it if the shared broken table still has time left for that key. Break and Push change
 * local state and, when called locally, hand the event to FloeNet; FloeNet calls them back with
 * local false for remote events. FixedUpdate moves the block by its decaying push and spin and
 * sets its height from the wave, while Update only handles regrowth.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimSeasons;

// bloco de gelo que:
//  (a) segue a superfície da água (procedural OU cascata dedicada),
//  (b) é empurrado pelo navio que bate nele,
//  (c) quebra (some) e volta depois de um tempo.
// Quebra e empurrão vão pela rede (FloeNet).
internal class Floe : MonoBehaviour
{
    /// <summary>
    /// Registry scanned by FloeNet.Find and by the ship bump code; blocks join in Init (duplicates
    /// skipped) and leave in OnDestroy.
    /// </summary>
    internal static readonly List<Floe> All = [];
    private static readonly string[] BreakSfx = ["sfx_ice_destroyed", "sfx_iceblocker_destroyed", "sfx_rock_destroyed"];
    private static readonly string[] VanillaIce = ["IceBlocker", "ice_rock1", "ice1"];
    /// <summary>
    /// Frame number of the cached camera position in _cam; -1 forces a read on first use.
    /// </summary>
    private static int _camFrame = -1;
    /// <summary>
    /// Blocks with a radius at or above this count as bergs: Push ignores them and FixedUpdate
    /// leaves them where they are.
    /// </summary>
    internal const float BergRadius = 6f;

    internal float Radius;
    /// <summary>
    /// Drift velocity in units per second, horizontal only, capped at 5 by Push and decayed in
    /// FixedUpdate.
    /// </summary>
    private Vector3 _push;
    /// <summary>
    /// Spin in degrees per second, added to _yaw each step.
    /// </summary>
    private float _spin;
    private WaterVolume _wv;
    private Rigidbody _rb;
    /// <summary>
    /// Counts FixedUpdate calls for the distance-based throttling.
    /// </summary>
    private int _skip;
    private Renderer _renderer;
    private float _matTimer;
    private float _yaw;
    /// <summary>
    /// Vertical offset added to the sampled water height.
    /// </summary>
    private float _offset;
    private bool _procedural;

    internal bool Berg { get { return Radius >= BergRadius; } }

    internal void Init(WaterVolume wv, float radius, Rigidbody rb, float offset, bool procedural)
    {
        _wv = wv;
        Radius = radius;
        _rb = rb;
        _offset = offset;
        _procedural = procedural;
        _renderer = procedural ? GetComponent<Renderer>() : null;
        _yaw = transform.rotation.eulerAngles.y;
        // Home and Key are taken once here; drift later moves the transform, but the network keeps
        // addressing the block by its starting position.
        Home = transform.position;
        Key = FloeNet.KeyOf(Home);
        if (!All.Contains(this)) All.Add(this);
        // A block rebuilt while its key is still in the broken table comes back hidden only for
        // the time left, e.g. with 100 s of 240 remaining it reappears after 100 s.
        float left = FloeNet.BrokenLeft(Key);
        if (left > 0f)
        {
            _broken = true;
            _brokenUntil = Time.time + left;
            Show(false);
        }
    }

    private void OnDestroy()
    {
        All.Remove(this);
    }

    internal Vector3 Home;
    internal long Key;

    // local = false quando a quebra veio da rede (não reenvia).
    private bool _broken;
    private float _brokenUntil;
    internal const float RegrowSeconds = 240f;

    private static GameObject _sfx;
    private static bool _sfxLooked;
    private static object _vanillaFx;
    private static bool _vanillaLooked;
    private static Material _shardMat;

    internal bool Broken { get { return _broken; } }

    internal void Break(bool local = true)
    {
        // A second break while hidden does nothing, so duplicate network events are harmless.
        if (_broken) return;
        if (local) FloeNet.SendBreak(this);
        // Records the regrow deadline in the shared table so a block recreated before then starts
        // hidden.
        FloeNet.MarkBroken(Key, RegrowSeconds);
        _broken = true;
        _brokenUntil = Time.time + RegrowSeconds;
        Show(false);
        // efeito do jogo (m_destroyedEffect do gelo vanilla); sem ele, cacos próprios + som
        if (VanillaBreak(transform.position, Radius)) return;
        Shards(transform.position, Radius);
        try
        {
            // The sound search runs once, as soon as ZNetScene exists; the first name in BreakSfx
            // that the scene knows wins, and if none is found no sound plays.
            if (!_sfxLooked && ZNetScene.instance != null)
            {
                _sfxLooked = true;
                foreach (string p in BreakSfx)
                {
                    _sfx = ZNetScene.instance.GetPrefab(p);
                    if (_sfx != null) break;
                }
            }
            if (_sfx != null) Object.Instantiate(_sfx, transform.position, Quaternion.identity);
        }
        catch { }
    }

    /// <summary>
    /// Searches once through the listed game ice prefabs for a component whose m_destroyedEffect is
    /// a non-empty EffectList, caches the first hit and plays it scaled by radius/2 clamped to
    /// 1..3, e.g. radius 4 gives 2. Returns false when nothing was found or anything throws, and
    /// Break then uses its own shards.
    /// </summary>
    private static bool VanillaBreak(Vector3 at, float radius)
    {
        try
        {
            if (!_vanillaLooked && ZNetScene.instance != null)
            {
                _vanillaLooked = true;
                foreach (string id in VanillaIce)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(id);
                    if (prefab == null) continue;
                    foreach (Component c in prefab.GetComponentsInChildren<Component>(true))
                    {
                        if (c == null) continue;
                        System.Reflection.FieldInfo f = HarmonyLib.AccessTools.Field(c.GetType(), "m_destroyedEffect");
                        if (f == null || f.FieldType != typeof(EffectList)) continue;
                        if (f.GetValue(c) is EffectList el && el.m_effectPrefabs != null && el.m_effectPrefabs.Length > 0)
                        {
                            _vanillaFx = el;
                            break;
                        }
                    }
                    if (_vanillaFx != null)
                    {
                        Plugin.Log.LogInfo("Gelo quebrando: usando o efeito do jogo (" + id + ").");
                        break;
                    }
                }
            }
            if (!(_vanillaFx is EffectList list)) return false;
            list.Create(at + Vector3.up * 0.3f, Quaternion.identity, null, Mathf.Clamp(radius / 2f, 1f, 3f));
            return true;
        }
        catch { return false; }
    }

    private void Show(bool on)
    {
        // Disabling every renderer and collider lets ships pass through a broken block; Show(true)
        // restores them all.
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = on;
        foreach (Collider c in GetComponentsInChildren<Collider>(true)) c.enabled = on;
    }

    private void Update()
    {
        if (!_broken || Time.time < _brokenUntil) return;
        // While the camera is within 40 m, regrowth is put off 20 s at a time, so the block does
        // not pop back in right next to the viewer.
        if ((CamPos() - transform.position).sqrMagnitude < 40f * 40f)
        {
            _brokenUntil = Time.time + 20f;
            return;
        }
        _broken = false;
        // Clearing the push makes the regrown block start still.
        _push = Vector3.zero;
        Show(true);
    }

    private static void Shards(Vector3 at, float radius)
    {
        // The shard material is created on first use and cached; without it no particles are made.
        Material m = _shardMat != null ? _shardMat : (_shardMat = ParticleKit.DotAlpha());
        if (m == null) return;

        // cacos de gelo subindo no ponto da quebra
        ParticleSystem burst = ParticleKit.NewSystem("ValheimSeasons_IceShards", at + Vector3.up * 0.3f, out GameObject burstGo, 1f);
        ParticleSystem.MainModule bm = burst.main;
        bm.loop = false;
        bm.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.2f);
        bm.startSpeed = new ParticleSystem.MinMaxCurve(2f, 5f);
        bm.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.45f);
        bm.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.82f, 0.90f, 0.97f, 0.95f), new Color(0.95f, 0.98f, 1f, 1f));
        bm.gravityModifier = 1.2f;
        bm.maxParticles = 80;
        ParticleSystem.EmissionModule be = burst.emission;
        be.rateOverTime = 0f;
        // The shard count scales with size: radius 3 gives 42, clamped between 25 and 70.
        be.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.Clamp(radius * 14f, 25f, 70f)) });
        ParticleSystem.ShapeModule bs = burst.shape;
        bs.shapeType = ParticleSystemShapeType.Hemisphere;
        bs.radius = Mathf.Clamp(radius * 0.6f, 0.5f, 3f);
        ParticleKit.Fade(burst, 0f, 0.8f, 1f);
        ParticleKit.Finish(burstGo, burst, m);
        Object.Destroy(burstGo, 4f);

        // anel de espuma/cristal no raio do bloco
        ParticleSystem splash = ParticleKit.NewSystem("ValheimSeasons_IceSplash", at, out GameObject splashGo, 1f);
        ParticleSystem.MainModule sm = splash.main;
        sm.loop = false;
        sm.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.4f);
        sm.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.5f);
        sm.startSize = new ParticleSystem.MinMaxCurve(1f, 2.2f);
        sm.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f, 0.35f), new Color(1f, 1f, 1f, 0.55f));
        sm.maxParticles = 20;
        ParticleSystem.EmissionModule se = splash.emission;
        se.rateOverTime = 0f;
        se.SetBursts(new[] { new ParticleSystem.Burst(0f, 14) });
        ParticleSystem.ShapeModule ss = splash.shape;
        ss.shapeType = ParticleSystemShapeType.Circle;
        ss.radius = Mathf.Clamp(radius, 0.8f, 3f);
        // Turning the circle 90 degrees about x lays the ring flat on the water.
        ss.rotation = new Vector3(90f, 0f, 0f);
        ParticleKit.Fade(splash, 0.05f, 0.5f, 1f);
        ParticleKit.Finish(splashGo, splash, m);
        Object.Destroy(splashGo, 3f);
    }

    internal Vector3 PushVel { get { return _push; } }

    // local=false quando veio da rede: aplica direto, sem re-mandar
    internal void Push(Vector3 v, bool local = true)
    {
        if (Berg) return;
        v.y = 0f;
        // Only pushes caused here are queued for the network; remote ones arrive with local false
        // and are not sent back.
        if (local) FloeNet.QueuePush(this, v);
        _push += v;
        // The summed velocity is capped at 5 units per second and keeps its direction, e.g. two
        // pushes of 4 along x give 8, cut back to 5.
        if (_push.sqrMagnitude > 25f) _push = _push.normalized * 5f;
        // Spin grows with push strength up to 1 unit per second, adding at most ±20 degrees per
        // second per push.
        _spin += Random.Range(-20f, 20f) * Mathf.Min(1f, v.magnitude);
    }

    private void FixedUpdate()
    {
        if (_wv == null || _rb == null || Plugin.Headless) return;
        // bloco-monumento: fixo, não empurra/decai/ajusta à onda
        if (Berg) return;
        Vector3 camDelta = CamPos() - transform.position;
        float distSqr = camDelta.sqrMagnitude;
        // Beyond 150 m from the camera only every 25th step runs, between 60 and 150 m every 3rd,
        // and closer every step.
        if (distSqr > 150f * 150f)
        {
            if (++_skip % 25 != 0) return;
        }
        else if (distSqr > 60f * 60f)
        {
            if (++_skip % 3 != 0) return;
        }
        Vector3 pos = transform.position;
        if (_push.sqrMagnitude > 0.0001f || Mathf.Abs(_spin) > 0.01f)
        {
            float dt = Time.fixedDeltaTime;
            pos += _push * dt;
            // A factor of exp(-0.8 dt) per step brings push and spin down to about 45% after one
            // second of simulated steps.
            _push *= Mathf.Exp(-dt * 0.8f);
            _yaw += _spin * dt;
            _spin *= Mathf.Exp(-dt * 0.8f);
            // Tiny leftovers snap to zero so the motion branch stops running.
            if (_push.sqrMagnitude < 0.0001f) _push = Vector3.zero;
        }
        float y;
        // If the water query throws, the block stays put for this step.
        try { y = _wv.GetWaterSurface(pos, 1f); }
        catch { return; }
        // Only near blocks pay for two extra surface samples; far ones reuse the centre height,
        // which gives zero tilt.
        bool near = distSqr < 60f * 60f;
        float y2 = near ? SafeSurface(pos + new Vector3(Radius * 0.7f, 0f, 0f), y) : y;
        // pitch/roll acompanham a onda (limitados a 6°)
        float pitch = Mathf.Clamp(Mathf.Atan2((near ? SafeSurface(pos + new Vector3(0f, 0f, Radius * 0.7f), y) : y) - y, Radius * 0.7f) * Mathf.Rad2Deg, -6f, 6f);
        // With radius 2 the samples sit 1.4 m out; a 0.2 m rise there gives about 8 degrees, which
        // is clamped to 6.
        float roll = Mathf.Clamp(-Mathf.Atan2(y2 - y, Radius * 0.7f) * Mathf.Rad2Deg, -6f, 6f);
        _rb.MovePosition(new Vector3(pos.x, y + _offset, pos.z));
        // Yaw is applied first and the tilt after it in world axes, so pitch and roll follow the
        // world x/z samples whatever the heading.
        _rb.MoveRotation(Quaternion.Euler(pitch, 0f, roll) * Quaternion.Euler(0f, _yaw, 0f));

        // Only procedural blocks got a renderer in Init; their material is refreshed every 5 s.
        if (!_procedural) return;
        _matTimer += Time.fixedDeltaTime;
        if (_matTimer > 5f)
        {
            _matTimer = 0f;
            FrozenWater.RefreshMaterial(_renderer);
        }
    }

    // câmera compartilhada entre todos os blocos (são dezenas): lida uma vez por frame, zero sem câmera
    private static Vector3 _cam;
    private static Vector3 CamPos()
    {
        int f = Time.frameCount;
        if (f != _camFrame)
        {
            _camFrame = f;
            _cam = GameCamera.instance != null
                ? GameCamera.instance.transform.position
                : Vector3.zero;
        }
        return _cam;
    }

    /// <summary>
    /// A sample that throws falls back to the centre height, which flattens that axis.
    /// </summary>
    private float SafeSurface(Vector3 at, float fallback)
    {
        try { return _wv.GetWaterSurface(at, 1f); }
        catch { return fallback; }
    }
}
