using System.Reflection;
using HarmonyLib;

namespace ValheimSeasons;

[HarmonyPatch]
internal static class WaterVolume_Awake_Patch
{
    private static MethodBase TargetMethod()
    {
        // WaterVolume expõe Start OU Awake dependendo do build: pega o que existir.
        // Sem nenhum dos dois o patch não é aplicado e o resto do mod roda.
        return AccessTools.Method(typeof(WaterVolume), "Start") ?? AccessTools.Method(typeof(WaterVolume), "Awake");
    }

    /// <summary>
    /// The patch is skipped when no target method exists.
    /// </summary>
    private static bool Prepare() => TargetMethod() != null;

    private static void Postfix(WaterVolume __instance)
    {
        FrozenWater.OnWaterVolumeCreated(__instance);
    }
}

// cada navio criado passa pelo FrozenWater (gancho de impacto com o gelo).
[HarmonyPatch]
internal static class Ship_Awake_Patch
{
    private static MethodBase TargetMethod() => AccessTools.Method(typeof(Ship), "Awake");
    private static bool Prepare() => TargetMethod() != null;

    private static void Postfix(Ship __instance)
    {
        FrozenWater.OnShip(__instance);
    }
}

[HarmonyPatch(typeof(Game), "Start")]
internal static class Game_Start_Patch
{
    private static void Postfix()
    {
        // Reseta lado-cliente e lado-server: cada um tem estado independente.
        SeasonClient.Reset();
        SeasonServer.Reset();
        // Both sides are reset on every game start, because static state survives between
        // sessions.
        ConfigValidator.Reset();
        ConflictCheck.Found();
        // RPCs só registram quando há ZRoutedRpc.instance (single player também tem, como host).
        if (ZRoutedRpc.instance != null)
        {
            SeasonServer.RegisterRpcs();
            FloeNet.Register();
        }
    }
}

[HarmonyPatch]
internal static class Game_OnDestroy_Patch
{
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(Game), "OnDestroy");
    }

    private static bool Prepare() => TargetMethod() != null;

    private static void Prefix()
    {
        SeasonEffects.RemoveAll(Player.m_localPlayer);
        SeasonVisuals.Shutdown();
        FrozenWater.Shutdown();
        // Clears break timers and queued pushes, so nothing carries over into the next world.
        FloeNet.Reset();
        ProtectedMaterials.Reset();
        SeasonSpawns.Restore();
        WolfPacks.Shutdown();
        CreatureSeasons.Reset();
        TraderSeasons.Reset();
        PerfProbe.Reset();
        SpringParticles.Reset();
        Footprints.Reset();
        SeasonalItems.Reset();
        SpringClutter.Reset();
        SwampSummer.Reset();
        PlainsSummer.Reset();
        MistSummer.Reset();
        FallEffects.Reset();
        WinterEffects.Reset();
        Hurricane.Reset();
        WinterForage.Reset();
        CropCalendar.Reset();
        SeasonClient.Reset();
        SeasonServer.Reset();
    }
}

[HarmonyPatch(typeof(Player), "OnSpawned")]
internal static class Player_OnSpawned_Patch
{
    private static void Postfix(Player __instance)
    {
        // Runs only for the local player's own spawn.
        if (__instance != Player.m_localPlayer) return;
        SeasonClient.OnLocalSpawn();
        ConflictCheck.ShowOnce();
    }
}

// Tempo de crescimento das plantas segue o calendário da estação.
[HarmonyPatch]
internal static class Plant_GetGrowTime_Patch
{
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(Plant), "GetGrowTime");
    }

    private static bool Prepare() => TargetMethod() != null;

    private static void Postfix(Plant __instance, ref float __result)
    {
        // Vanilla grow time is left untouched when the season system is inactive.
        if (!SeasonClient.Active) return;
        __result *= CropCalendar.GrowMultiplier(__instance);
    }
}
