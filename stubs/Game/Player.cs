// Stand-in for the game's player: the local player, its biome, stamina and breath, food, building, the status
// effects its surroundings give (cold, freezing, fire, rest, wet) and the seasonal item groups.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static readonly int s_cold = "Cold".GetStableHashCode();
    private static readonly int s_freezing = "Freezing".GetStableHashCode();
    private static readonly int s_campFire = "CampFire".GetStableHashCode();
    private static readonly int s_wet = "Wet".GetStableHashCode();

    public string m_playerName = "Stranger";
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public ParticleSystem m_breathParticles;
    public float m_lowStaminaBreathTime = 0.5f;
    public float m_highStaminaBreathTime = 3f;
    public List<SeasonalItemGroup> m_seasonalItemGroups = new List<SeasonalItemGroup>();
    /// <summary>The seasonal group whose items can be made now (null: none).</summary>
    public SeasonalItemGroup m_currentSeason;
    /// <summary>Recipes and build pieces unlocked by the current seasonal group.</summary>
    public List<string> m_knownRecipes = new List<string>();
    public List<string> m_buildPieces = new List<string>();
    public GameObject m_placementGhost;
    /// <summary>Seconds since the player was last near a fire.</summary>
    private float m_nearFireTimer = 10f;
    private float m_breathParticleTimer;
    private Dictionary<string, float> m_foods;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_foods = new Dictionary<string, float>();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        if (m_placementGhost != null) Destroy(m_placementGhost);
    }

    protected override void Update()
    {
        base.Update();
        foreach (string food in new List<string>(m_foods.Keys))
        {
            if ((m_foods[food] -= Time.deltaTime) <= 0f) m_foods.Remove(food);
        }
        UpdateBreathParticles(Time.deltaTime);
    }

    private void FixedUpdate()
    {
        if (this != m_localPlayer) return;
        m_nearFireTimer = EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat | EffectArea.Type.Fire) != null ? 0f : m_nearFireTimer + Time.fixedDeltaTime;
        UpdateEnvStatusEffects(Time.fixedDeltaTime);
    }

    public static List<Player> GetAllPlayers() { return new List<Player>(s_players); }

    public Heightmap.Biome GetCurrentBiome() { return Heightmap.FindBiome(transform.position); }
    public string GetPlayerName() { return m_playerName; }
    public float GetStamina() { return m_stamina; }
    public float GetMaxStamina() { return m_maxStamina; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        UpdateCurrentSeason();
        UpdateKnownRecipesList();
        UpdateAvailablePiecesList();
    }

    /// <summary>The seasonal group in season by today's date.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCurrentSeason()
    {
        m_currentSeason = m_seasonalItemGroups.Find(g => g.IsInSeason());
    }

    private void UpdateKnownRecipesList()
    {
        m_knownRecipes = m_currentSeason != null ? new List<string>(m_currentSeason.m_recipes) : new List<string>();
    }

    private void UpdateAvailablePiecesList()
    {
        m_buildPieces = m_currentSeason != null ? new List<string>(m_currentSeason.m_pieces) : new List<string>();
    }

    /// <summary>Under a roof: a building piece's collider straight above the player's head.</summary>
    public bool InShelter()
    {
        return Physics.Raycast(transform.position + Vector3.up * 2.2f, Vector3.up, out RaycastHit hit, 30f, ~0, QueryTriggerInteraction.Ignore)
            && hit.collider.GetComponentInParent<Piece>() != null;
    }

    /// <summary>Eats a food: false for what is no food or is still being digested.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared.m_food <= 0f || m_foods.ContainsKey(item.m_shared.m_name)) return false;
        m_foods[item.m_shared.m_name] = item.m_shared.m_foodBurnTime;
        return true;
    }

    /// <summary>Places the piece where the placement ghost stands, in front of the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementGhost == null) m_placementGhost = new GameObject("PlacementGhost");
        Vector3 p = transform.position + transform.forward * 2f;
        p.y = ZoneSystem.instance.GetGroundHeight(p);
        m_placementGhost.transform.position = p;
        Instantiate(piece.gameObject, p, transform.localRotation);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBreathParticles(float dt)
    {
        if (m_breathParticles == null || !EnvMan.IsCold() || IsDead()) return;
        m_breathParticleTimer += dt;
        if (m_breathParticleTimer <= Mathf.Lerp(m_lowStaminaBreathTime, m_highStaminaBreathTime, m_stamina / m_maxStamina)) return;
        m_breathParticleTimer = 0f;
        m_breathParticles.Emit(1);
    }

    /// <summary>The local player's effects from its surroundings, every fixed frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEnvStatusEffects(float dt)
    {
        bool nearFire = m_nearFireTimer < 0.25f;
        bool freezing = EnvMan.IsFreezing();
        bool cold = EnvMan.IsCold();
        bool shelter = InShelter();
        // By a fire, freezing is only cold, and cold goes.
        SetEffect(s_freezing, freezing && !nearFire);
        SetEffect(s_cold, freezing ? nearFire : cold && !nearFire);
        SetEffect(s_campFire, nearFire);
        SetEffect(SEMan.s_statusEffectResting, nearFire && shelter);
        if (InWater() || (EnvMan.IsWet() && !shelter)) m_seman.AddStatusEffect(s_wet, true);
    }

    private void SetEffect(int hash, bool on)
    {
        if (on && !m_seman.HaveStatusEffect(hash)) m_seman.AddStatusEffect(hash);
        else if (!on && m_seman.HaveStatusEffect(hash)) m_seman.RemoveStatusEffect(hash, true);
    }
}
