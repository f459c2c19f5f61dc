using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSeasons;

/// <summary>A lit torch in hand or nearby lava warms against cold. The tick
/// tracks whether the local player holds a lit torch or stands near lava,
/// and lava heat dries a wet player off.</summary>
internal static class TorchHeat
{
    // Right item first so a running torch beats a fresh left-hand one.
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

    internal static bool IsTorch(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        // Name-based.
        string n = (item.m_shared?.m_name ?? "").ToLowerInvariant();
        string d = item.m_dropPrefab != null ? item.m_dropPrefab.name.ToLowerInvariant() : "";
        return n.Contains("torch") || d.Contains("torch");
    }

    private static float _timer;

    /// <summary>True while the local player holds a torch that has not burnt
    /// out (torches without durability never burn out, so they count).</summary>
    internal static bool LocalHasTorch;
    internal static bool LocalNearLava;
    private static float _dryTimer;

    private static readonly int WetHash = "Wet".GetStableHashCode();
    internal static void Tick(float dt)
    {
        _timer += dt;
        // Polled every 0.5s, so the drying counter below adds 0.5 per pass.
        if (_timer < 0.5f) return;
        _timer = 0f;
        var p = Player.m_localPlayer;
        LocalHasTorch = p != null && !p.IsDead() && Mech.On && Mech.R.TorchHeat && HoldingLitTorch(p);
        LocalNearLava = p != null && !p.IsDead() && Mech.On && Mech.R.LavaHeat && NearLava(p, Mech.R.LavaHeatRadius);
        // Wet clears after six passes (3s) near lava and out of water; leaving either condition
        // resets the count.
        if (LocalNearLava && !p.InWater())
        {
            _dryTimer += 0.5f;
            var se = p.GetSEMan();
            if (_dryTimer >= 3f && se != null && se.HaveStatusEffect(WetHash))
            {
                se.RemoveStatusEffect(WetHash, true);
                p.Message(MessageHud.MessageType.TopLeft, Lang.T("lava.dried", "The lava heat dried you off"));
                _dryTimer = 0f;
            }
        }
        else _dryTimer = 0f;
    }

    private static bool NearLava(Player p, float radius)
    {
        try
        {
            if (p.GetCurrentBiome() != Heightmap.Biome.AshLands || ZoneSystem.instance == null) return false;
            if (p.InLava()) return true;
            Vector3 origin = p.transform.position;
            // Radius clamps to 1..20m; probes centre plus 8 points at half and full radius.
            float r = Mathf.Clamp(radius, 1f, 20f);
            if (IsLava(origin)) return true;
            for (int ring = 1; ring <= 2; ring++)
            {
                float rr = r * ring / 2f;
                for (int i = 0; i < 8; i++)
                {
                    float a = i * Mathf.PI / 4f;
                    if (IsLava(origin + new Vector3(Mathf.Cos(a) * rr, 0f, Mathf.Sin(a) * rr))) return true;
                }
            }
        }
        catch { }
        return false;
    }

    private static bool IsLava(Vector3 pos)
    {
        return ZoneSystem.instance.IsLava(ref pos, false);
    }

    private static bool HoldingLitTorch(Player p)
    {
        return LitTorch(RightItem(p)) || LitTorch(LeftItem(p));
    }

    private static bool LitTorch(ItemDrop.ItemData it)
        => IsTorch(it) && (!it.m_shared.m_useDurability || it.m_durability > 0f);
}

/// <summary>A held lit torch or nearby lava counts as a fire for the local
/// player; when no real fire was near, the resting status this grants is
/// removed again.</summary>
[HarmonyPatch]
internal static class Player_UpdateEnvStatusEffects_Patch
{
    private static readonly FieldInfo NearFire =
        AccessTools.Field(typeof(Player), "m_nearFireTimer");
    private static MethodBase TargetMethod()
        => AccessTools.Method(typeof(Player), "UpdateEnvStatusEffects");
    private static bool Prepare() => TargetMethod() != null && NearFire != null;

    private static void Prefix(Player __instance, out float __state)
    {
        __state = 0f;
        // Only acts while a torch or lava is providing heat.
        if (__instance != Player.m_localPlayer || (!TorchHeat.LocalHasTorch && !TorchHeat.LocalNearLava)) return;
        // Remembers the timer before zeroing it, so the Postfix can tell torch heat from a real
        // fire (timer under 0.25) and put the timer back.
        __state = (float)NearFire.GetValue(__instance);
        // A zero timer makes the game treat the player as beside a fire for this update.
        NearFire.SetValue(__instance, 0f);
    }
    private static void Postfix(Player __instance, float __state)
    {
        // Only resting granted by the faked fire is removed; a real fire keeps it.
        if (__state < 0.25f) return;
        NearFire.SetValue(__instance, __state);
        var se = __instance.GetSEMan();
        if (se != null && se.HaveStatusEffect(SEMan.s_statusEffectResting))
            se.RemoveStatusEffect(SEMan.s_statusEffectResting, true);
    }
}

/// <summary>In winter a torch held by the local player loses durability faster,
/// by the configured factor.</summary>
[HarmonyPatch]
internal static class Humanoid_DrainEquipedItemDurability_Patch
{
    // Humanoid declares it as "DrainEquipedItemDurability" (upstream typo).
    private static MethodBase TargetMethod()
        => AccessTools.Method(typeof(Humanoid), "DrainEquipedItemDurability")
        ?? AccessTools.Method(typeof(Humanoid), "DrainEquippedItemDurability");   // defensive
    private static bool Prepare() => TargetMethod() != null;

    private static void Prefix(Humanoid __instance, ItemDrop.ItemData __0, ref float __1)
    {
        if (__instance != Player.m_localPlayer || !Mech.On || Mech.S != Season.Winter) return;
        // Factors below 1 are ignored, so winter never slows the drain.
        if (TorchHeat.IsTorch(__0)) __1 *= Mathf.Max(1f, Mech.R.TorchWinterDrain);
    }
}
