// Stand-in for the engine (UnityEngine): particle systems (settings kept, particles emitted, moved and expired; not
// drawn), their module structs, curves and gradients.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's particle system. The module structs are views that read and write one
    /// shared Settings object per system. Emission builds particles from the start values and the
    /// shape, and OnFrame ages, moves and expires them and emits by rate and bursts.
    /// </summary>
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, RandomColor = 4 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0 }
    public enum ParticleSystemCullingMode { PauseAndCatchup = 1 }
    public enum ParticleSystemAnimationType { WholeSheet = 0 }
    public enum GradientMode { Blend = 0, Fixed = 1 }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get; private set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; private set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }

        public Color Evaluate(float t)
        {
            var times = new float[colorKeys.Length];
            var cols = new Color[colorKeys.Length];
            for (int i = 0; i < times.Length; i++) { times[i] = colorKeys[i].time; cols[i] = colorKeys[i].color; }
            Color c = Pick(times, cols, t, (a, b, f) => Color.Lerp(a, b, f));
            times = new float[alphaKeys.Length];
            var alphas = new float[alphaKeys.Length];
            for (int i = 0; i < times.Length; i++) { times[i] = alphaKeys[i].time; alphas[i] = alphaKeys[i].alpha; }
            c.a = Pick(times, alphas, t, Mathf.Lerp);
            return c;
        }

        // Blend: between the keys around t; Fixed: the first key at or after t.
        private T Pick<T>(float[] times, T[] values, float t, Func<T, T, float, T> lerp)
        {
            if (values.Length == 0) return default;
            for (int i = 0; i < times.Length; i++)
            {
                if (t > times[i]) continue;
                if (i == 0 || mode == GradientMode.Fixed) return values[i];
                return lerp(values[i - 1], values[i], (t - times[i - 1]) / Math.Max(1e-6f, times[i] - times[i - 1]));
            }
            return values[values.Length - 1];
        }
    }

    // Keys with tangents, evaluated as Hermite segments; clamped outside the keys.
    public class AnimationCurve
    {
        private float[] _t = new float[0], _v = new float[0], _in = new float[0], _out = new float[0];

        public int length => _t.Length;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float s = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve { _t = new[] { timeStart, timeEnd }, _v = new[] { valueStart, valueEnd }, _in = new[] { s, s }, _out = new[] { s, s } };
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve { _t = new[] { timeStart, timeEnd }, _v = new[] { valueStart, valueEnd }, _in = new float[2], _out = new float[2] };

        public float Evaluate(float time)
        {
            int n = _t.Length;
            if (n == 0) return 0f;
            if (time <= _t[0]) return _v[0];
            if (time >= _t[n - 1]) return _v[n - 1];
            int k = 0;
            while (time > _t[k + 1]) k++;
            float dt = _t[k + 1] - _t[k], s = (time - _t[k]) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * _v[k] + (s3 - 2f * s2 + s) * dt * _out[k]
                + (-2f * s3 + 3f * s2) * _v[k + 1] + (s3 - s2) * dt * _in[k + 1];
        }
    }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }

            public ParticleSystemCurveMode mode { get; set; }
            // constant and constantMax are the same value, as in the engine.
            public float constant { get => constantMax; set => constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }

            // t: 0..1 along the life/duration; rnd: 0..1 between the two constants.
            public float Evaluate(float t, float rnd) =>
                mode == ParticleSystemCurveMode.TwoConstants ? Mathf.Lerp(constantMin, constantMax, rnd)
                : mode == ParticleSystemCurveMode.Curve ? (curve?.Evaluate(t) ?? 0f) * curveMultiplier
                : constantMax;

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }

            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMax { get; set; }

            public Color Evaluate(float t, float rnd) =>
                mode == ParticleSystemGradientMode.TwoColors ? Color.Lerp(colorMin, colorMax, rnd)
                : mode == ParticleSystemGradientMode.Gradient ? gradientMax?.Evaluate(t) ?? Color.white
                : mode == ParticleSystemGradientMode.RandomColor ? gradientMax?.Evaluate(rnd) ?? Color.white
                : colorMax;

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public Burst(float time, short count) : this(time, count, count, 1, 0.01f) { }

            public Burst(float time, short minCount, short maxCount, int cycleCount, float repeatInterval)
            {
                this.time = time; this.minCount = minCount; this.maxCount = maxCount;
                this.cycleCount = cycleCount; this.repeatInterval = repeatInterval;
            }

            public float time { get; set; }
            public short minCount { get; set; }
            public short maxCount { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
        }

        public struct EmitParams
        {
            internal Vector3? pos, vel;
            internal float? life, size;
            internal Color32? col;
            internal bool shape;

            public Vector3 position { get => pos ?? default; set => pos = value; }
            public Vector3 velocity { get => vel ?? default; set => vel = value; }
            public float startLifetime { get => life ?? 0f; set => life = value; }
            public float startSize { get => size ?? 0f; set => size = value; }
            public Color32 startColor { get => col ?? default; set => col = value; }
            public bool applyShapeToPosition { get => shape; set => shape = value; }
        }

        internal struct Particle
        {
            public Vector3 position, velocity;
            public float age, lifetime, size, rnd;
            public Color32 color;
        }

        // Everything the modules set.
        internal sealed class Settings
        {
            /// <summary>
            /// Noise, orbital and radial velocity, radiusThickness, startRotation, velocitySpace
            /// and the over-lifetime color, size and rotation are stored but never applied in this
            /// stub, unlike Unity, where they place, move or change the particles.
            /// </summary>
            public bool loop = true, playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f, startRotation = 0f;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public float duration = 5f;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemCullingMode cullingMode;
            public bool emission = true;
            public MinMaxCurve rateOverTime = 10f;
            public Burst[] bursts = new Burst[0];
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, angle = 25f, radiusThickness = 1f;
            public Vector3 shapeRotation, shapePosition, shapeScale = Vector3.one;
            public bool velocity;
            public ParticleSystemSimulationSpace velocitySpace;
            public MinMaxCurve vx, vy, vz, orbitalX, orbitalY, orbitalZ, radial;
            public bool color;
            public MinMaxGradient colorOverLifetime = Color.white;
            public bool size;
            public MinMaxCurve sizeOverLifetime = 1f;
            public bool rotation;
            public MinMaxCurve rotationZ;
            public bool noise;
            public MinMaxCurve noiseStrength = 1f;
            public float noiseFrequency = 0.5f, noiseScroll;
            public bool noiseDamping = true;
            public bool sheet;
            public int tilesX = 1, tilesY = 1, cycleCount = 1;
            public ParticleSystemAnimationType animation;
            public MinMaxCurve frameOverTime;

            public Settings Copy() => (Settings)MemberwiseClone();
        }

        internal Settings s = new Settings();
        private List<Particle> _particles = new List<Particle>();
        private bool _playing;
        private float _time, _toEmit;

        internal override void Cloned()
        {
            s = s.Copy();
            _particles = new List<Particle>(_particles);
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);

        public int particleCount => _particles.Count;
        public bool isPlaying => _playing;
        public bool isEmitting => _playing;
        public float time => _time;

        private List<ParticleSystem> Systems(bool withChildren) =>
            withChildren ? new List<ParticleSystem>(GetComponentsInChildren<ParticleSystem>(true)) : new List<ParticleSystem> { this };

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem p in Systems(withChildren))
                if (!p._playing) { p._playing = true; p._time = 0f; p._toEmit = 0f; }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem p in Systems(withChildren))
            {
                p._playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p._particles.Clear();
            }
        }

        /// <summary>
        /// Clears only this system, unlike Unity, whose Clear() also clears the child systems by
        /// default.
        /// </summary>
        public void Clear() => _particles.Clear();

        public void Emit(int count)
        {
            for (int i = 0; i < count; i++) Add(NewParticle(true));
        }

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++)
            {
                Particle p = NewParticle(emitParams.pos == null || emitParams.shape);
                if (emitParams.pos != null) p.position = emitParams.pos.Value + (emitParams.shape ? p.position - transform.position : Vector3.zero);
                if (emitParams.vel != null) p.velocity = emitParams.vel.Value;
                if (emitParams.life != null) p.lifetime = emitParams.life.Value;
                if (emitParams.size != null) p.size = emitParams.size.Value;
                if (emitParams.col != null) p.color = emitParams.col.Value;
                Add(p);
            }
        }

        private void Add(Particle p)
        {
            if (_particles.Count < s.maxParticles && p.lifetime > 0f) _particles.Add(p);
        }

        // A new particle with the start values; placed and aimed by the shape.
        private Particle NewParticle(bool useShape)
        {
            float t = s.duration > 0f ? _time / s.duration : 0f;
            // Particles are placed in world space and never follow the transform afterwards, so a
            // Local simulationSpace acts like World here, unlike Unity, where local particles move
            // with the system.
            var p = new Particle
            {
                rnd = Random.value,
                lifetime = s.startLifetime.Evaluate(t, Random.value),
                size = s.startSize.Evaluate(t, Random.value),
                color = s.startColor.Evaluate(t, Random.value),
                position = transform.position
            };
            Vector3 dir = Vector3.forward, off = Vector3.zero;
            switch (s.shapeType)
            {
                case ParticleSystemShapeType.Sphere:
                case ParticleSystemShapeType.Hemisphere:
                    dir = Random.onUnitSphere;
                    if (s.shapeType == ParticleSystemShapeType.Hemisphere && dir.z < 0f) dir.z = -dir.z;
                    off = dir * s.radius * Random.value;
                    break;
                case ParticleSystemShapeType.Circle:
                    Vector2 c = Random.insideUnitCircle;
                    off = new Vector3(c.x, c.y, 0f) * s.radius;
                    dir = off.normalized;
                    break;
                case ParticleSystemShapeType.Box:
                    off = Vector3.Scale(s.shapeScale, new Vector3(Random.value - 0.5f, Random.value - 0.5f, Random.value - 0.5f));
                    break;
                case ParticleSystemShapeType.Cone:
                    Vector2 d = Random.insideUnitCircle;
                    off = new Vector3(d.x, d.y, 0f) * s.radius;
                    float spread = (float)Math.Tan(s.angle * Mathf.Deg2Rad);
                    dir = new Vector3(d.x * spread, d.y * spread, 1f).normalized;
                    break;
            }
            if (useShape)
            {
                Quaternion r = transform.rotation * Quaternion.Euler(s.shapeRotation);
                p.position += r * off + transform.rotation * s.shapePosition;
                p.velocity = r * dir * s.startSpeed.Evaluate(t, Random.value);
            }
            return p;
        }

        internal override void OnAwake()
        {
            if (s.playOnAwake) Play(false);
        }

        // Ages, moves and expires the particles; emits by rate and bursts while playing.
        internal override void OnFrame(float dt)
        {
            // The velocity curves are read at time 0 with a fixed 0.5 blend, so Curve mode gives
            // only the value at the start and TwoConstants gives the midpoint, unlike Unity, which
            // varies them per particle and over its life.
            Vector3 extra = s.velocity ? new Vector3(s.vx.Evaluate(0f, 0.5f), s.vy.Evaluate(0f, 0.5f), s.vz.Evaluate(0f, 0.5f)) : Vector3.zero;
            // Gravity is a fixed 9.81 downward on y, scaled by the modifier read at time 0, rather
            // than Physics.gravity as in Unity.
            float fall = 9.81f * s.gravityModifier.Evaluate(0f, 0.5f) * dt;
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                Particle p = _particles[i];
                p.age += dt;
                if (p.age >= p.lifetime) { _particles.RemoveAt(i); continue; }
                p.velocity.y -= fall;
                p.position += (p.velocity + extra) * dt;
                _particles[i] = p;
            }
            if (!_playing) return;
            float before = _time;
            _time += dt;
            if (s.emission)
            {
                _toEmit += s.rateOverTime.Evaluate(before / Math.Max(1e-6f, s.duration), Random.value) * dt;
                int n = (int)_toEmit;
                _toEmit -= n;
                Emit(n);
                foreach (Burst b in s.bursts)
                    if (b.time >= before && b.time < _time) Emit(Random.Range(b.minCount, b.maxCount + 1));
            }
            if (_time < s.duration) return;
            if (s.loop) _time -= s.duration;
            else _playing = false;
        }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }

            public bool loop { get => _ps.s.loop; set => _ps.s.loop = value; }
            public MinMaxCurve startLifetime { get => _ps.s.startLifetime; set => _ps.s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => _ps.s.startSpeed; set => _ps.s.startSpeed = value; }
            public MinMaxCurve startSize { get => _ps.s.startSize; set => _ps.s.startSize = value; }
            public MinMaxGradient startColor { get => _ps.s.startColor; set => _ps.s.startColor = value; }
            public MinMaxCurve gravityModifier { get => _ps.s.gravityModifier; set => _ps.s.gravityModifier = value; }
            public MinMaxCurve startRotation { get => _ps.s.startRotation; set => _ps.s.startRotation = value; }
            public int maxParticles { get => _ps.s.maxParticles; set => _ps.s.maxParticles = value; }
            public float duration { get => _ps.s.duration; set => _ps.s.duration = value; }
            public bool playOnAwake { get => _ps.s.playOnAwake; set => _ps.s.playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _ps.s.simulationSpace; set => _ps.s.simulationSpace = value; }
            public ParticleSystemCullingMode cullingMode { get => _ps.s.cullingMode; set => _ps.s.cullingMode = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps.s.emission; set => _ps.s.emission = value; }
            public MinMaxCurve rateOverTime { get => _ps.s.rateOverTime; set => _ps.s.rateOverTime = value; }

            public float rateOverTimeMultiplier
            {
                get => _ps.s.rateOverTime.mode == ParticleSystemCurveMode.Curve ? _ps.s.rateOverTime.curveMultiplier : _ps.s.rateOverTime.constantMax;
                set
                {
                    MinMaxCurve c = _ps.s.rateOverTime;
                    if (c.mode == ParticleSystemCurveMode.Curve) c.curveMultiplier = value;
                    else c.constantMax = value;
                    _ps.s.rateOverTime = c;
                }
            }

            public void SetBursts(Burst[] bursts) => _ps.s.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) { _ps = ps; }

            public ParticleSystemShapeType shapeType { get => _ps.s.shapeType; set => _ps.s.shapeType = value; }
            public float radius { get => _ps.s.radius; set => _ps.s.radius = value; }
            public float angle { get => _ps.s.angle; set => _ps.s.angle = value; }
            public float radiusThickness { get => _ps.s.radiusThickness; set => _ps.s.radiusThickness = value; }
            public Vector3 rotation { get => _ps.s.shapeRotation; set => _ps.s.shapeRotation = value; }
            public Vector3 position { get => _ps.s.shapePosition; set => _ps.s.shapePosition = value; }
            public Vector3 scale { get => _ps.s.shapeScale; set => _ps.s.shapeScale = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps.s.velocity; set => _ps.s.velocity = value; }
            public ParticleSystemSimulationSpace space { get => _ps.s.velocitySpace; set => _ps.s.velocitySpace = value; }
            public MinMaxCurve x { get => _ps.s.vx; set => _ps.s.vx = value; }
            public MinMaxCurve y { get => _ps.s.vy; set => _ps.s.vy = value; }
            public MinMaxCurve z { get => _ps.s.vz; set => _ps.s.vz = value; }
            public MinMaxCurve orbitalX { get => _ps.s.orbitalX; set => _ps.s.orbitalX = value; }
            public MinMaxCurve orbitalY { get => _ps.s.orbitalY; set => _ps.s.orbitalY = value; }
            public MinMaxCurve orbitalZ { get => _ps.s.orbitalZ; set => _ps.s.orbitalZ = value; }
            public MinMaxCurve radial { get => _ps.s.radial; set => _ps.s.radial = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps.s.color; set => _ps.s.color = value; }
            public MinMaxGradient color { get => _ps.s.colorOverLifetime; set => _ps.s.colorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps.s.size; set => _ps.s.size = value; }
            public MinMaxCurve size { get => _ps.s.sizeOverLifetime; set => _ps.s.sizeOverLifetime = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps.s.rotation; set => _ps.s.rotation = value; }
            public MinMaxCurve z { get => _ps.s.rotationZ; set => _ps.s.rotationZ = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem _ps;
            internal NoiseModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps.s.noise; set => _ps.s.noise = value; }
            public MinMaxCurve strength { get => _ps.s.noiseStrength; set => _ps.s.noiseStrength = value; }
            public float frequency { get => _ps.s.noiseFrequency; set => _ps.s.noiseFrequency = value; }
            public float scrollSpeed { get => _ps.s.noiseScroll; set => _ps.s.noiseScroll = value; }
            public bool damping { get => _ps.s.noiseDamping; set => _ps.s.noiseDamping = value; }
        }

        public struct TextureSheetAnimationModule
        {
            private readonly ParticleSystem _ps;
            internal TextureSheetAnimationModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps.s.sheet; set => _ps.s.sheet = value; }
            public int numTilesX { get => _ps.s.tilesX; set => _ps.s.tilesX = value; }
            public int numTilesY { get => _ps.s.tilesY; set => _ps.s.tilesY = value; }
            public ParticleSystemAnimationType animation { get => _ps.s.animation; set => _ps.s.animation = value; }
            public MinMaxCurve frameOverTime { get => _ps.s.frameOverTime; set => _ps.s.frameOverTime = value; }
            public int cycleCount { get => _ps.s.cycleCount; set => _ps.s.cycleCount = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }
}
