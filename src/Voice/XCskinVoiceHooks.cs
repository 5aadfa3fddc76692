/*
 * Harmony postfixes on game hooks play this skin's voice lines at combat start, combat victory,
 * unblocked damage, death and entry to a rest site. One more postfix forwards settings submenu
 * openings to the volume settings injector. Each voice postfix runs after the original hook and
 * first confirms that the local player is the skin's target character, so other players' events
 * and other characters stay silent. Lines come from XCskinProfile and play through
 * XCskinVoicePlayer, whose shared player stops the previous line before starting the next.
 */
using ChaosMod.Mechanics.Visual;
using HarmonyLib;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Screens.Settings;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.ValueProps;
namespace ChaosMod.Mechanics.Voice;
[HarmonyPatch(typeof(NSettingsScreen), nameof(NSettingsScreen.OnSubmenuOpened))]
public static class XCskinVoiceVolumeSettingsUiOpenPatch
{
    [HarmonyPostfix]
    public static void Postfix(NSettingsScreen __instance)
    {
        // Passes the hook's method name along with the screen instance.
        XCskinVoiceVolumeSettingsUiPatch.TryInject(__instance, nameof(NSettingsScreen.OnSubmenuOpened));
    }
}
/// <summary>
/// The bare attribute lets each method below name its own hook target.
/// </summary>
[HarmonyPatch]
public static class XCskinCombatVoicePatch
{
    [HarmonyPatch(typeof(Hook), nameof(Hook.BeforeCombatStart))]
    [HarmonyPostfix]
    public static void AfterBeforeCombatStart(IRunState runState, object combatState)
    {
        // A null player fails IsTarget through its null character.
        var me = LocalContext.GetMe(runState);
        if (!XCskinTarget.IsTarget(me))
        {
            return;
        }

        XCskinVoicePlayer.PlayRandom(XCskinProfile.VoiceCombatStartCandidates);

    }

    [HarmonyPatch(typeof(Hook), nameof(Hook.AfterCombatVictory))]
    [HarmonyPostfix]
    public static void AfterCombatVictory(IRunState runState, object combatState, CombatRoom? room)
    {
        var me = LocalContext.GetMe(runState);
        if (!XCskinTarget.IsTarget(me))
        {
            return;
        }

        XCskinVoicePlayer.PlayRandom(XCskinProfile.VoiceVictoryCandidates);

    }
}
[HarmonyPatch(typeof(Hook), nameof(Hook.AfterDamageReceived))]
public static class XCskinDamageVoicePatch
{
    [HarmonyPostfix]
    public static void Postfix(
        PlayerChoiceContext choiceContext,
        IRunState runState,
        object combatState,
        Creature target,
        DamageResult result,
        ValueProp props,
        Creature? dealer,
        CardModel? cardSource)
    {
        // Narrows down to the local player's own creature before target.Player is read.
        if (target == null || !target.IsPlayer)
        {
            return;
        }

        if (!LocalContext.IsMe(target))
        {
            return;
        }

        if (!XCskinTarget.IsTarget(target.Player))
        {
            return;
        }

        // Only speak when damage actually hits the player, not when it is fully blocked.
        if (result.UnblockedDamage <= 0 && result.OverkillDamage <= 0)
        {
            return;
        }

        XCskinVoicePlayer.Play(XCskinProfile.VoiceHit);

    }
}
[HarmonyPatch(typeof(Hook), nameof(Hook.AfterDeath))]
public static class XCskinDeathVoicePatch
{
    [HarmonyPostfix]
    public static void Postfix(IRunState runState, object combatState, Creature creature, bool wasRemovalPrevented, float deathAnimLength)
    {
        if (creature == null || !creature.IsPlayer)
        {
            return;
        }

        if (!LocalContext.IsMe(creature))
        {
            return;
        }

        if (!XCskinTarget.IsTarget(creature.Player))
        {
            return;
        }

        // A death whose removal was prevented leaves the player in play, so no defeat line is
        // spoken.
        if (wasRemovalPrevented)
        {
            return;
        }

        XCskinVoicePlayer.Play(XCskinProfile.VoiceDefeat);

    }
}
[HarmonyPatch(typeof(Hook), nameof(Hook.AfterRoomEntered))]
public static class XCskinRoomVoicePatch
{
    [HarmonyPostfix]
    public static void Postfix(IRunState runState, AbstractRoom room)
    {
        if (room == null)
        {
            return;
        }

        // Trigger when entering a rest site (campfire).
        if (room.RoomType != RoomType.RestSite)
        {
            return;
        }

        // The room type is tested before the local player is looked up, so other rooms skip that
        // lookup.
        var me = LocalContext.GetMe(runState);
        if (!XCskinTarget.IsTarget(me))
        {
            return;
        }

        XCskinVoicePlayer.Play(XCskinProfile.VoiceRest);

    }
}
