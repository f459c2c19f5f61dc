/*
 * Runs a set of deterministic hurricane eyes that each client rebuilds from the world seed and the
 * shared ZNet clock, shows nearby ones as particle storms, and can spawn a single local test
 * storm. Once a second, Tick calls Eval for each slot. Eval builds or reuses a memoised Plan from
 * MakePlan (spawn point, heading, speed, active window) and places the eye along that track. Tick
 * then creates, syncs or dissolves Storm views and switches the storm sky for the nearest one.
 * Each Storm component glides between syncs, scales its emission and, in FixedUpdate, pulls and
 * damages nearby ships and the local player. Reset must run between worlds so the cached seed,
 * plans and views start fresh.
 */
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimSeasons
{
    // Hurricanes: smoke storms that drift across the open sea, pull ships
    // toward their centre and damage ships and players caught in the eye.
    //
    // The pull is a radial plus tangential acceleration, applied only by
    // the owner of each ship. The count per season comes from the
    // HurricaneCount setting (0-8). Each storm's path is deterministic from
    // the world seed and the game time, so every client agrees on where
    // each eye is.
    internal static class Hurricane
    {
        // Pull and damage ranges.
        internal const float PullRadius = 90f;
        /// <summary>
        /// Flat distance from the eye within which ships take HitShip damage and the local player
        /// is hit.
        /// </summary>
        internal const float InnerRadius = 22f;
        /// <summary>
        /// Size of the tangential push relative to the inward pull; 0.65 bends ships into a spiral
        /// around the eye.
        /// </summary>
        internal const float SwirlRatio = 0.65f;
        /// <summary>
        /// Seconds between damage strikes, shared by all ships and the player in one storm.
        /// </summary>
        internal const float HitEvery = 2f;

        // Views are client-side and exist only within ViewDist of the
        // local player.
        const float ViewDist = 1500f;
        /// <summary>
        /// Radius of the disc that MakePlan samples spawn points from.
        /// </summary>
        const float WorldRadius = 9300f;
        const int MaxSlots = 8;

        /// <summary>
        /// Per-slot state, indexed by slot; _cycleSeen holds the cycle a view last showed, so a new
        /// cycle re-arms the warning.
        /// </summary>
        static readonly Storm[] _views = new Storm[MaxSlots];
        static readonly bool[] _warned = new bool[MaxSlots];
        static readonly long[] _cycleSeen = new long[MaxSlots];
        static float _timer = 0.41f; // off the beat on purpose
        /// <summary>
        /// The one local test storm from Spawn; it is not tied to any slot and drives its own
        /// motion.
        /// </summary>
        static Storm _manual;

        // World seed, read once per world.
        static int _seed = int.MinValue;

        // The nearest storm darkens the sky via the EnvMan debug env.
        static FieldInfo _debugEnv;
        static bool _envLooked;
        static bool _skyOn;
        const string SkyEnv = "ThunderStorm";

        /// <summary>
        /// One eye's state at a given moment; an inactive Slot means the eye is calm and its view
        /// is dropped.
        /// </summary>
        struct Slot
        {
            public bool Active;
            public Vector3 Pos, Dir;
            public float Speed, Age, Life, SeaAhead;
        }

        // Per eye-cycle: when it starts, where it spawns, where it goes.
        // The plan depends only on the seed, the slot and the cycle, so it
        // is the same on every client.
        struct Plan
        {
            public long Cycle;
            public float Period, Life, Start, Speed;
            public Vector3 Spawn, Dir;
            public bool Found;
        }
        /// <summary>
        /// Plans are cached per slot and rebuilt by Eval only when the cycle or the period changes.
        /// </summary>
        readonly static Plan[] _plans = new Plan[MaxSlots];
        /// <summary>
        /// Holds, per slot, a cycle in which the eye's track hit land, so it stays off for the rest
        /// of that cycle even if later samples show sea again.
        /// </summary>
        readonly static long[] _deadCycle = { -1L, -1L, -1L, -1L, -1L, -1L, -1L, -1L };

        static SeasonMechanics R { get => Mech.R; }
        /// <summary>
        /// Inputs from settings are clamped here, so a negative damage value becomes 0 and the pull
        /// stays within 0..10 m/s².
        /// </summary>
        internal static float PullAccel { get => Mathf.Clamp(R.HurricanePull, 0f, 10f); }
        internal static float ShipDamage { get => Mathf.Max(0f, R.HurricaneShipDamage); }
        internal static float PlayerDamage { get => Mathf.Max(0f, R.HurricanePlayerDamage); }
        /// <summary>
        /// Minutes clamped to 2..120, so LifeSeconds ranges from 120 to 7200.
        /// </summary>
        static float LifeSeconds { get => Mathf.Clamp(R.HurricaneMinutes, 2f, 120f) * 60f; }

        internal static int Count
        {
            get
            {
                if (!SeasonClient.Active || !R.Hurricanes) return 0;
                float[] v = SeasonMechanics.ParseFour(R.HurricaneCount);
                // The +0.001 keeps a parsed 2.9999 from flooring to 2. The result is clamped so
                // that no more than MaxSlots eyes ever run.
                return Mathf.Clamp(Mathf.FloorToInt(v[(int)SeasonClient.Current] + 0.001f), 0, MaxSlots);
            }
        }

        // Once a second: evaluate every slot, spawn a Storm view for eyes in
        // range, retire the rest, and warn once per cycle. The world clock
        // is ZNet, so every player sees the same eye at the same spot.
        internal static void Tick(float dt)
        {
            if (Plugin.Headless) return;
            _timer += dt;
            if (_timer < 1f) return;
            _timer = 0f;

            Player me = Player.m_localPlayer;
            bool show = SeasonVisuals.InWorld && me != null
                && ZNet.instance != null && WorldGenerator.instance != null;
            // A count of zero makes every slot inactive below, so all views dissolve when leaving
            // the world or when the season has none.
            int count = show ? Count : 0;
            double now = count > 0 ? ZNet.instance.GetTimeSeconds() : 0;
            Vector3 ppos = me != null ? me.transform.position : Vector3.zero;

            Storm best = null;
            float bestD = float.MaxValue;
            for (int i = 0; i < MaxSlots; i++)
            {
                long cycle = -1;
                Slot s = new Slot { Life = 0 };
                if (i < count)
                    s = Eval(i, now, out cycle);

                float d = s.Active ? Flat(s.Pos - ppos) : float.MaxValue;

                if (!s.Active || d >= ViewDist)
                {
                    if (_views[i] != null)
                    {
                        _views[i].Dissolve();
                        _views[i] = null;
                    }
                    // The warning is re-armed only when the eye is calm, so sailing out of view
                    // and back during the same cycle does not warn twice.
                    if (!s.Active) _warned[i] = false;
                    continue;
                }

                if (_cycleSeen[i] != cycle)
                {
                    _cycleSeen[i] = cycle;
                    _warned[i] = false;
                }
                if (_views[i] == null)
                    _views[i] = Build(s.Pos, false);

                Storm v = _views[i];
                if (v == null) continue;
                v.Sync(s.Pos, s.Dir * s.Speed, Strength(s), Lod(d));

                if (!_warned[i] && d < 600f)
                {
                    _warned[i] = true;
                    if (Plugin.ShowMessages.Value)
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                            Lang.T("hurricane.warn", "The sky darkens... a hurricane roars at sea!"),
                            0, null, false);
                }
                if (d < bestD) { bestD = d; best = v; }
            }

            if (_manual != null && Flat(_manual.transform.position - ppos) < bestD)
            {
                bestD = Flat(_manual.transform.position - ppos);
                best = _manual;
            }

            // The nearest eye, slotted or manual, turns the storm sky on within 450 m and off
            // beyond it.
            StormSky(best != null && bestD < 450f);
        }

        static float Flat(Vector3 v) { v.y = 0; return v.magnitude; }

        // Swell in, fade out, weaken toward land.
        static float Strength(Slot s) =>
            Mathf.Clamp01(s.Age / 40f) * Mathf.Clamp01((s.Life - s.Age) / 30f) * s.SeaAhead;

        // Fewer particles for distant storms.
        static float Lod(float d) { return d < 450f ? 1f : d < 900f ? 0.55f : 0.3f; }

        // Deterministic per cycle; the plan is memoised per (slot, cycle,
        // period) so it is only rebuilt when either changes.
        static Slot Eval(int i, double now, out long cycle)
        {
            // The period is 1.7 times the mean life, so each cycle has a calm gap. With 10
            // minutes, life = 600 s and period = 1020 s.
            float life = LifeSeconds, period = life * 1.7f;
            // Each slot is phase-shifted so the eyes don't cycle together.
            double sched = now + i * period * 0.37 + 1000;
            // Example: slot 1 at now = 5000 s with period 1020 gives sched = 5000 + 377.4 + 1000 =
            // 6377.4, so the cycle is 6 and t is 257.4 s into it.
            cycle = (long)System.Math.Floor(sched / period);
            float t = (float)(sched - cycle * period);

            Plan pl = _plans[i];
            if (pl.Cycle != cycle || !Mathf.Approximately(pl.Period, period))
            {
                pl = MakePlan(i, cycle, life, period, Count, true);
                _plans[i] = pl;
            }
            Slot s = new Slot { Life = pl.Life };
            // An eye is active only inside [Start, Start+Life] of its cycle, and only if MakePlan
            // found a spawn.
            if (!pl.Found || t < pl.Start || t > pl.Start + pl.Life)
                return s;
            s.Age = t - pl.Start;
            s.Dir = pl.Dir; s.Speed = pl.Speed;
            // Position is derived from the plan and the clock alone: spawn plus heading times
            // speed times age. A rejoining client therefore computes the same spot.
            s.Pos = pl.Spawn + pl.Dir * pl.Speed * s.Age;
            s.Pos.y = ParticleKit.WaterLevel;

            int sea = 0;
            // Samples the track at 0, 30, 60, 90 and 120 m ahead; each open-sea sample adds 0.2 to
            // SeaAhead.
            for (int j = 0; j < 5; j++)
                if (OpenSea(s.Pos + s.Dir * (j * 30f), 0)) sea++;
            s.SeaAhead = sea / 5f;
            // Once an eye's track runs fully onto land, the cycle is recorded as dead and the eye
            // stays off until the next cycle.
            if (s.SeaAhead <= 0) _deadCycle[i] = cycle;
            s.Active = s.SeaAhead > 0 && _deadCycle[i] != cycle;
            return s;
        }

        static Plan MakePlan(int i, long cycle, float life, float period, int count, bool spacing)
        {
            // All random draws come from this seeded generator in a fixed order. Reordering or
            // adding a draw changes every plan, so clients would disagree.
            System.Random rnd = new System.Random(Hash(Seed(), i, cycle));
            Plan pl = new Plan { Cycle = cycle, Period = period };
            // Life varies from 0.8 to 1.2 times the base, and Start lies in [0, period−Life).
            // Because 1.2 < 1.7, the window always fits inside the cycle.
            pl.Life = life * (0.8f + 0.4f * (float)rnd.NextDouble());
            pl.Start = (float)(rnd.NextDouble() * (period - pl.Life));
            float a = (float)(rnd.NextDouble() * System.Math.PI * 2);
            pl.Dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
            // Drift speed is 1.2 to 2.0 m/s along a random compass heading.
            pl.Speed = 1.2f + 0.8f * (float)rnd.NextDouble();

            var already = new System.Collections.Generic.List<Vector3>();
            if (spacing)
            {
                // Converts this eye's start back to world time, then finds which cycle each other
                // slot is in at that moment and rebuilds its plan. Spacing is off in those nested
                // calls so they do not recurse.
                double start = (double)cycle * period + pl.Start - i * period * 0.37 - 1000;
                for (int j = 0; j < count; j++)
                {
                    if (j == i) continue;
                    long jc = (long)System.Math.Floor((start + j * period * 0.37 + 1000) / period);
                    Plan o = MakePlan(j, jc, life, period, count, false);
                    if (o.Found) already.Add(o.Spawn);
                }
            }

            for (int tries = 0; tries < 40 && !pl.Found; tries++)
            {
                float ang = (float)(rnd.NextDouble() * System.Math.PI * 2);
                // The square root spreads samples evenly over the disc's area rather than
                // clustering them at the centre.
                float rad = Mathf.Sqrt((float)rnd.NextDouble()) * WorldRadius;
                Vector3 at = new Vector3(Mathf.Cos(ang) * rad, 0, Mathf.Sin(ang) * rad);
                bool clear = true;
                foreach (Vector3 o in already)
                    if ((o - at).sqrMagnitude < 1500f * 1500f) { clear = false; break; }
                // A candidate is rejected if it lies within 1500 m of another eye's spawn or if
                // the ring 120 m around it is not open sea. After 40 failures Found stays false
                // and the slot is calm all cycle.
                if (!clear || !OpenSea(at, 120f)) continue;
                pl.Spawn = at; pl.Found = true;
            }
            return pl;
        }

        /// <summary>
        /// Checks the centre and, when ring &gt; 0, six points at 60° steps on a circle of that
        /// radius; every point must be ocean.
        /// </summary>
        static bool OpenSea(Vector3 c, float ring)
        {
            if (!SeaAt(c)) return false;
            if (ring <= 0) return true;
            for (int k = 0; k < 6; k++)
                if (!SeaAt(c + Quaternion.Euler(0, k * 60f, 0) * Vector3.forward * ring)) return false;
            return true;
        }

        static bool SeaAt(Vector3 c)
        {
            Vector2 fw = new Vector2(c.x, c.z), fwa = new Vector2(c.x, c.z + 4000f),
                fwb = new Vector2(c.x, c.z - 4000f);
            // Points beyond these distance bounds from the origin, or with z shifted by ±4000,
            // count as land without asking the generator. A throwing biome lookup also counts as
            // land.
            if (fw.magnitude > 9600f || fwa.magnitude > 12000f || fwb.magnitude > 12000f) return false;
            try { return WorldGenerator.instance.GetBiome(c) == Heightmap.Biome.Ocean; }
            catch { return false; }
        }

        /// <summary>
        /// Reads the world seed through private fields and caches it. If the read fails, 0 is
        /// cached and used, which still gives every client the same plans.
        /// </summary>
        static int Seed()
        {
            if (_seed != int.MinValue) return _seed;
            int s = 0;
            try
            {
                object world = AccessTools.Field(typeof(WorldGenerator), "m_world")
                    ?.GetValue(WorldGenerator.instance);
                if (world != null && AccessTools.Field(world.GetType(), "m_seed")?.GetValue(world)
                        is int seed)
                    s = seed;
            }
            catch { }
            return _seed = s;
        }

        // A structural hash (FNV-1a over the mixed words), independent of
        // UnityEngine.Random, so every player gets the same plans.
        static int Hash(int a, int b, long c)
        {
            // Unchecked lets the multiplies wrap. The long cycle is folded in as its low 32 bits,
            // then its high 32 bits.
            unchecked
            {
                int h = -2128831035;
                h = (h ^ a) * 16777619;
                h = (h ^ b) * 16777619;
                h = (h ^ (int)c) * 16777619;
                return (h ^ (int)(c >> 32)) * 16777619;
            }
        }

        // Local-only "storm sky". When an eye is near and HurricaneStormSky
        // is on, points the EnvMan debug override at a vanilla storm env so
        // the whole sky darkens. Only sets it when no other override is
        // active, and only clears it when it still holds the storm env.
        static void StormSky(bool want)
        {
            want &= R.HurricaneStormSky;
            // Nothing happens unless the wanted state changes, so a sky held by another override
            // is retried each tick until it clears.
            if (want == _skyOn) return;
            if (!_envLooked)
            {
                _envLooked = true;
                _debugEnv = AccessTools.Field(typeof(EnvMan), "m_debugEnv");
            }
            // Returning here leaves _skyOn unchanged, so the call is repeated on the next change.
            if (_debugEnv == null || EnvMan.instance == null) return;
            try
            {
                string cur = _debugEnv.GetValue(EnvMan.instance) as string ?? "";
                if (want)
                {
                    if (cur.Length == 0)
                    {
                        _debugEnv.SetValue(EnvMan.instance, SkyEnv);
                        _skyOn = true;
                    }
                }
                else
                {
                    // The flag is cleared even when the override was changed by something else, so
                    // that other value is left in place.
                    if (cur == SkyEnv) _debugEnv.SetValue(EnvMan.instance, "");
                    _skyOn = false;
                }
            }
            catch { _skyOn = false; }
        }

        // Spawns a local test hurricane in deep water near the player.
        internal static string Spawn(Player p)
        {
            if (p == null) return "entre num mundo primeiro";

            // A new test storm replaces the previous one, which fades out rather than vanishing.
            if (_manual != null) { _manual.Dissolve(); _manual = null; }
            Vector3 at;
            if (!FindSea(p, out at))
                return Lang.T("hurricane.no_sea", "no deep sea nearby (go to the ocean, away from the coast)");

            _manual = Build(at, true);
            if (_manual == null) return Lang.T("hurricane.no_mat", "the smoke material did not load");

            return Lang.F("hurricane.test", "test hurricane ~{0:F0}m away (5 min, only you see it). Pulls from {1:F0}m, damage within {2:F0}m",
                (at - p.transform.position).magnitude, PullRadius, InnerRadius);
        }

        // A summary for the local player: distance, compass bearing, map
        // coords and time left for each slot.
        internal static string Where(Player p)
        {
            if (p == null || ZNet.instance == null || WorldGenerator.instance == null)
                return "entre num mundo primeiro";
            int count = Count;
            if (count == 0)
                return !R.Hurricanes ? Lang.T("hurricane.off", "hurricanes are off in the config")
                    : Lang.T("hurricane.none_season", "no hurricanes this season");

            double now = ZNet.instance.GetTimeSeconds();
            StringBuilder sb = new StringBuilder(Lang.F("hurricane.slots", "{0} slot(s) this season:", count));
            for (int i = 0; i < count; i++)
            {
                Slot s = Eval(i, now, out long _);
                if (!s.Active) { sb.Append("\n" + Lang.F("hurricane.calm", "  #{0}: calm right now", i + 1)); continue; }
                Vector3 d = s.Pos - p.transform.position; d.y = 0;
                // Atan2(x, z) gives a bearing in degrees clockwise from +z. Example: 100° maps to
                // 100/45 = 2.2, which rounds to 2, giving E; 350° maps to 7.8, which rounds to 8,
                // and 8 % 8 gives N.
                float brg = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                string[] dirs = Lang.T("hurricane.dirs", "N,NE,E,SE,S,SW,W,NW").Split(',');
                // A localised list without exactly eight entries falls back to the English points
                // so indexing cannot fail.
                if (dirs.Length != 8) dirs = new[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
                string dir = dirs[Mathf.RoundToInt(Mathf.Repeat(brg, 360) / 45) % 8];
                sb.Append("\n" + Lang.F("hurricane.at", "  #{0}: {1:F0}m to the {2} (x {3:F0}, z {4:F0}), {5:F1} min left",
                    i + 1, d.magnitude, dir, s.Pos.x, s.Pos.z, (s.Life - s.Age) / 60f));
            }
            return sb.ToString();
        }

        internal static void Remove()
        {
            // Destroyed at once with no fade, unlike Dissolve.
            if (_manual != null) Object.Destroy(_manual.gameObject);
            _manual = null;
        }

        // Drops every storm, the sky override, the cached seed and the
        // plans so the next world starts fresh.
        internal static void Reset()
        {
            Remove();
            for (int i = 0; i < MaxSlots; i++)
            {
                if (_views[i] != null) Object.Destroy(_views[i].gameObject);
                _views[i] = null;
                _warned[i] = false;
                _cycleSeen[i] = -1;
            }
            // Runs before _skyOn is forced off so a sky this code set is still cleared. If it had
            // been overridden, StormSky leaves that value alone.
            StormSky(false);
            _skyOn = false;
            _seed = int.MinValue;
            for (int i = 0; i < MaxSlots; i++)
            {
                // A default Plan has Period 0, which never matches a real period of at least 204
                // s, so Eval rebuilds every plan.
                _plans[i] = new Plan();
                _deadCycle[i] = -1;
            }
        }

        static Storm Build(Vector3 at, bool manual)
        {
            // Without the shared smoke material no storm is built, and callers receive null.
            Material mat = PlainsSummer.SmokeMat();
            if (mat == null) return null;

            GameObject go = new GameObject("ValheimSeasons_Hurricane");
            go.transform.position = at;
            // The funnel and spray start at water level; the cap sits 175 m up, about where funnel
            // smoke ends its climb.
            var systems = new System.Collections.Generic.List<ParticleSystem>
            {
                Part(go, "Funnel", mat, Funnel, Vector3.zero),
                Part(go, "Spray", mat, Spray, Vector3.zero),
                Part(go, "Cap", mat, Cap, Vector3.up * 175f),
            };
            Storm s = go.AddComponent<Storm>();
            s.Systems = systems.ToArray();
            s.Manual = manual;
            // 300 s matches the five minutes named in Spawn's message.
            s.ManualLife = 300f;
            return s;
        }

        // Tries straight ahead at 160m first, then random bearings 130..200m
        // out; the centre and a ring of checks 40m around it must all be
        // deep water.
        static bool FindSea(Player p, out Vector3 at)
        {
            float water = ParticleKit.WaterLevel;
            Vector3 base_ = p.transform.forward;
            base_.y = 0;
            // When the player looks straight up or down, the flattened forward vector is near
            // zero, so north is used instead.
            if (base_.sqrMagnitude < 0.01f) base_ = Vector3.forward;
            base_.Normalize();

            for (int i = 0; i < 16; i++)
            {
                // Try 0 is straight ahead at 160 m. Tries 1–15 use UnityEngine.Random, so only the
                // local player's result matters here.
                float ang = i == 0 ? 0 : Random.Range(-180f, 180f);
                float dist = i == 0 ? 160f : Random.Range(130f, 200f);
                Vector3 centre = p.transform.position
                    + Quaternion.Euler(0, ang, 0) * base_ * dist;
                if (!Deep(centre, water)) continue;
                bool ok = true;
                for (int k = 0; k < 6 && ok; k++)
                    ok = Deep(centre + Quaternion.Euler(0, k * 60f, 0) * Vector3.forward * 40f, water);
                if (!ok) continue;
                at = new Vector3(centre.x, water, centre.z);
                return true;
            }
            at = Vector3.zero;
            return false;
        }

        static bool Deep(Vector3 c, float water)
        {
            // Deep means the ground is more than 4 m below the water surface; a throwing lookup
            // counts as shallow.
            try { return ZoneSystem.instance.GetGroundHeight(c) < water - 4f; }
            catch { return false; }
        }

        static ParticleSystem Part(GameObject root, string name, Material mat,
            System.Action<ParticleSystem> setup, Vector3 offset)
        {
            var ps = ParticleKit.NewSystem(name, root.transform.position + offset, out var go, 8f);
            // The child keeps its world position when parented, so the offset is preserved under
            // the storm root.
            go.transform.SetParent(root.transform, true);
            setup(ps);
            ParticleKit.Finish(go, ps, mat);
            // Caps on-screen particle size at 4 times the screen height, so huge puffs close to
            // the camera cannot fill the view.
            go.GetComponent<ParticleSystemRenderer>().maxParticleSize = 4f;
            return ps;
        }

        // Orbit around the vertical axis plus a climb: the visible swirl
        // of the smoke.
        static void Spin(ParticleSystem ps, float orbitLo, float orbitHi,
            ParticleSystem.MinMaxCurve radial, float upLo, float upHi)
        {
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            // Local space makes the orbit turn around the storm's own vertical axis as the root
            // moves.
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.orbitalX = new ParticleSystem.MinMaxCurve(0, 0);
            vel.orbitalY = new ParticleSystem.MinMaxCurve(orbitLo, orbitHi);
            vel.orbitalZ = new ParticleSystem.MinMaxCurve(0, 0);
            vel.radial = radial;
            vel.x = new ParticleSystem.MinMaxCurve(0, 0);
            vel.y = new ParticleSystem.MinMaxCurve(upLo, upHi);
            vel.z = new ParticleSystem.MinMaxCurve(0, 0);
        }

        static void Ring(ParticleSystem ps, float radius)
        {
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            shape.rotation = new Vector3(90f, 0, 0);
        }

        static void Grow(ParticleSystem ps, float from, float to)
        {
            var so = ps.sizeOverLifetime;
            so.enabled = true;
            // The size multiplier eases from `from` to `to` over each particle's life.
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0, from, 1, to));
        }

        static void Swirl(ParticleSystem ps, float lo, float hi)
        {
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(lo, hi);
        }

        static void Funnel(ParticleSystem ps)
        {
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(9f, 11f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(10f, 16f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.34f, 0.37f, 0.42f, 0.35f), new Color(0.5f, 0.53f, 0.58f, 0.45f));
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.maxParticles = 650;
            var emit = ps.emission;
            emit.rateOverTime = 60f;
            Ring(ps, 5f);
            // The outward radial speed ramps from 0 to 7 over the lifetime, so the column widens
            // as it rises. Climbing 16–19 m/s for 9–11 s carries smoke about 144–209 m up,
            // reaching the cap.
            Spin(ps, 0.7f, 1f, new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0, 0, 1, 7f)),
                16f, 19f);
            Swirl(ps, 1f, 2f);
            Grow(ps, 0.6f, 4f);
            ParticleKit.Fade(ps, 0.12f, 0.6f, 0.85f);
        }

        static void Spray(ParticleSystem ps)
        {
            var main = ps.main;
            // Short-lived, pale, low puffs on a 20 m ring give the sea spray around the base.
            main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(7f, 12f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.82f, 0.88f, 0.92f, 0.22f), new Color(0.92f, 0.95f, 0.98f, 0.32f));
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.maxParticles = 150;
            var emit = ps.emission;
            emit.rateOverTime = 38f;
            Ring(ps, 20f);
            Spin(ps, 0.45f, 0.7f, new ParticleSystem.MinMaxCurve(0.5f, 1.5f), 0.4f, 1.6f);
            Swirl(ps, 1.5f, 3f);
            Grow(ps, 0.7f, 1.8f);
            ParticleKit.Fade(ps, 0.15f, 0.6f, 0.8f);
        }

        static void Cap(ParticleSystem ps)
        {
            var main = ps.main;
            // Large, slow, dark puffs on a 40 m ring form the cloud cap above the funnel.
            main.startLifetime = new ParticleSystem.MinMaxCurve(9f, 12f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(30f, 45f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.28f, 0.3f, 0.34f, 0.4f), new Color(0.4f, 0.42f, 0.47f, 0.5f));
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.maxParticles = 110;
            var emit = ps.emission;
            emit.rateOverTime = 10f;
            Ring(ps, 40f);
            Spin(ps, 0.2f, 0.32f, new ParticleSystem.MinMaxCurve(0.8f, 2f), -0.3f, 0.5f);
            Swirl(ps, 0.3f, 0.7f);
            Grow(ps, 0.8f, 1.6f);
            ParticleKit.Fade(ps, 0.15f, 0.7f, 0.85f);
        }

        /// <summary>
        /// One storm's visuals and effects. Slotted storms follow Sync from Tick; manual storms
        /// wander on their own and destroy themselves.
        /// </summary>
        internal class Storm : MonoBehaviour
        {
            public ParticleSystem[] Systems;
            public bool Manual;
            public float ManualLife;
            float _age, _scan, _hit, _strength, _lod = 1f, _seed;
            float[] _rates;
            Vector3 _vel, _target;
            bool _dissolving, _synced;
            readonly System.Collections.Generic.List<Ship> _ships = new System.Collections.Generic.List<Ship>();

            void Start()
            {
                _seed = Random.Range(0f, 100f);
                // Base emission rates are saved once so Update can scale them without compounding.
                _rates = new float[Systems.Length];
                for (int i = 0; i < Systems.Length; i++)
                    _rates[i] = Systems[i].emission.rateOverTimeMultiplier;
                _target = transform.position;
                if (Manual)
                {
                    Vector3 w = ParticleKit.Wind();
                    // A manual storm drifts downwind at 1.2 m/s, or toward +x when there is no
                    // wind.
                    _vel = (w.sqrMagnitude > 0.01f ? w.normalized : Vector3.right) * 1.2f;
                }
            }

            // Called once a tick with the position re-derived from the world
            // clock; Update glides to the latest sync so a 1s hop isn't
            // visible.
            public void Sync(Vector3 pos, Vector3 vel, float strength, float lod)
            {
                // Only the first sync teleports; later syncs move the target, and Update eases
                // toward it.
                if (!_synced) { transform.position = pos; _synced = true; }
                _target = pos; _vel = vel; _strength = strength; _lod = lod;
            }

            public void Dissolve()
            {
                _dissolving = true;
                // Strength drops to 0, so emission stops while existing particles (up to 12 s of
                // life) finish before the object is destroyed 14 s later.
                Destroy(gameObject, 14f);
            }

            float Strength
            {
                get
                {
                    if (_dissolving) return 0;
                    if (Manual)
                        return Mathf.Clamp01(_age / 8f) * Mathf.Clamp01((ManualLife - _age) / 10f);
                    return _strength;
                }
            }

            void Update()
            {
                _age += Time.deltaTime;
                float g = Strength;
                for (int i = 0; i < Systems.Length; i++)
                {
                    if (Systems[i] == null) continue;
                    var em = Systems[i].emission;
                    // Emission equals base rate × strength × LOD; for example, a 60/s funnel at
                    // strength 0.5 and LOD 0.55 emits 16.5/s.
                    em.rateOverTimeMultiplier = _rates[i] * g * _lod;
                }

                Vector3 p = transform.position;
                if (Manual)
                {
                    Vector3 across = new Vector3(-_vel.z, 0, _vel.x);
                    // The sideways sine term weaves the path with a period of about 42 s
                    // (2π/0.15). The random _seed gives each storm its own phase.
                    p += (_vel + across * Mathf.Sin(_age * 0.15f + _seed)) * Time.deltaTime;
                    // The 12 s margin past ManualLife lets the faded particles finish first.
                    if (_age > ManualLife + 12f) Destroy(gameObject);
                }
                else
                {
                    _target += _vel * Time.deltaTime;
                    // The target keeps advancing at the synced velocity between syncs, and the
                    // visible position closes about half the gap per second.
                    p = Vector3.Lerp(p, _target, Time.deltaTime * 0.5f);
                }
                p.y = ParticleKit.WaterLevel;
                transform.position = p;
            }

            void FixedUpdate()
            {
                float g = Strength;
                // A dissolving or zero-strength storm neither pulls nor damages.
                if (g <= 0) return;

                _scan -= Time.fixedDeltaTime;
                if (_scan <= 0)
                {
                    // The ship list refreshes once a second within √1.5 × 90 ≈ 110 m, a margin
                    // beyond PullRadius so ships moving inward are already listed.
                    _scan = 1f;
                    _ships.Clear();
                    foreach (var s in Object.FindObjectsByType<Ship>(FindObjectsSortMode.None))
                        if (s != null && (s.transform.position - transform.position).sqrMagnitude
                                < Hurricane.PullRadius * Hurricane.PullRadius * 1.5f)
                            _ships.Add(s);
                }

                _hit -= Time.fixedDeltaTime;
                bool strike = _hit <= 0;
                if (strike) _hit = Hurricane.HitEvery;

                Vector3 c = transform.position;
                float accel = Hurricane.PullAccel;
                foreach (var s in _ships)
                {
                    if (s == null) continue;
                    var nv = s.GetComponent<ZNetView>();
                    // Only the owner of the ship applies forces and damage, so each ship is pushed
                    // once, not once per client.
                    if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;
                    Vector3 to = c - s.transform.position;
                    to.y = 0;
                    float dist = to.magnitude;
                    if (dist > Hurricane.PullRadius || dist < 0.1f) continue;

                    Vector3 dir = to / dist;
                    // Falloff is 1 at the centre and 0 at PullRadius. Example: at 45 m with pull 5
                    // and strength 1, the push is √(1 + 0.65²) ≈ 1.19 × 5 × 0.5 ≈ 3 m/s².
                    float falloff = 1f - dist / Hurricane.PullRadius;
                    Vector3 swirl = new Vector3(-dir.z, 0, dir.x);
                    var body = s.GetComponent<Rigidbody>();
                    if (body != null)
                        body.AddForce((dir + swirl * Hurricane.SwirlRatio) * accel * falloff * g, ForceMode.Acceleration);

                    if (strike && dist < Hurricane.InnerRadius)
                        HitShip(s, g);
                }

                // The eye damages the local player too; HurricanePlayerDamage
                // 0 turns that off.
                Player p = Player.m_localPlayer;
                if (strike && p != null && !p.IsDead() && Hurricane.PlayerDamage > 0)
                {
                    Vector3 at = p.transform.position;
                    Vector3 flat = at - c;
                    flat.y = 0;
                    // The player is hit only within InnerRadius horizontally and less than 8 m
                    // above the eye's water-level height.
                    if (flat.magnitude < Hurricane.InnerRadius && at.y < c.y + 8f)
                    {
                        HitData hit = new HitData();
                        hit.m_damage.m_blunt = Hurricane.PlayerDamage * g;
                        hit.m_point = at;
                        hit.m_dir = Vector3.up;
                        try { p.Damage(hit); } catch { }
                    }
                }
            }

            // Blunt damage to the ship's WearNTear, scaled by the storm's
            // strength.
            static void HitShip(Ship s, float k)
            {
                // A ship damage setting of 0 disables hull damage, and ships without WearNTear are
                // skipped.
                if (Hurricane.ShipDamage <= 0) return;
                WearNTear wnt = s.GetComponent<WearNTear>();
                if (wnt == null) return;
                HitData hit = new HitData();
                hit.m_damage.m_blunt = Hurricane.ShipDamage * k;
                hit.m_point = s.transform.position;
                hit.m_dir = Vector3.up;
                try { wnt.Damage(hit); } catch { }
            }
        }
    }
}
