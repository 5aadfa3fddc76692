/*
 * Starting the mod must patch exactly the six game hooks, and each patched hook must speak only
 * under its own conditions. Every test goes through Host: Played stops the shared voice player,
 * runs the hook, and reports which clip is playing, or null. State that a test changes, such as
 * the local player's id or the skin slot, is put back in finally, because it is process-wide and
 * later tests assume the local player is Me and the slot is empty. The last test checks that the
 * settings screen gets a single volume control and that moving it changes the played level and the
 * saved file.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using ChaosMod.Mechanics.Visual;
using ChaosMod.Mechanics.Voice;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Screens.Settings;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.ValueProps;
using Xunit;

namespace ChaosMod.Tests;

public class HookTests
{
    [Fact]
    public void StartPatchesEveryHookAndPrewarmsThePlayer()
    {
        var patched = Harmony.GetAllPatchedMethods()
            .Where(method => Harmony.GetPatchInfo(method)!.Owners.Contains(XCskinProfile.ModKey))
            .Select(method => method.Name);

        // strict: true makes the set exact, so a missing hook or any additional patched method
        // owned by the mod fails the check.
        Assert.Equivalent(new[] { "OnSubmenuOpened", "BeforeCombatStart", "AfterCombatVictory", "AfterDamageReceived", "AfterDeath", "AfterRoomEntered" }, patched, strict: true);
        // Prewarm has already attached the shared player to a live parent before any hook plays.
        Assert.True(GodotObject.IsInstanceValid(Host.Voice.GetParent()));
    }

    [Fact]
    public void CombatStartSpeaksOnlyForTheLocalTarget()
    {
        Assert.Equal("vo_silent_start_01.ogg", Host.Played(() => Hook.BeforeCombatStart(Host.Run, null)));

        // Once the local id points at player 2, the Silent in the run is no longer local, so no
        // line plays.
        LocalContext.NetId = Host.Other.NetId;
        try
        {
            Assert.Null(Host.Played(() => Hook.BeforeCombatStart(Host.Run, null)));
        }
        finally
        {
            LocalContext.NetId = Host.Me.NetId;
        }
    }

    [Fact]
    public void VictorySpeaksOnlyWhileThisSkinIsSelected()
    {
        Assert.Equal("vo_silent_victory_01.ogg", Host.Played(() => Hook.AfterCombatVictory(Host.Run, null, new CombatRoom())));

        // A different key in the slot marks another skin as selected for the Silent.
        AppDomain.CurrentDomain.SetData("XCSKIN_ACTIVE_SILENT", "another_skin");
        try
        {
            Assert.Null(Host.Played(() => Hook.AfterCombatVictory(Host.Run, null, new CombatRoom())));
        }
        finally
        {
            AppDomain.CurrentDomain.SetData("XCSKIN_ACTIVE_SILENT", null);
        }
    }

    [Fact]
    public void HitSpeaksOnlyForDamageThatReachesTheLocalTarget()
    {
        string? Hit(Creature target, int unblocked, int overkill) => Host.Played(() => Hook.AfterDamageReceived(
            new PlayerChoiceContext(), Host.Run, null, target, new DamageResult(unblocked, overkill), ValueProp.None, null, null));
        var me = new Creature(Host.Me);

        Assert.Equal("vo_silent_hit_01.ogg", Hit(me, 6, 0));
        // Overkill damage alone still counts as damage that reached the target: 0 unblocked with 3
        // overkill plays the line, while 0 and 0 does not.
        Assert.Equal("vo_silent_hit_01.ogg", Hit(me, 0, 3));
        Assert.Null(Hit(me, 0, 0));
        Assert.Null(Hit(new Creature(Host.Other), 6, 0));
        // A creature with no player is never the local target.
        Assert.Null(Hit(new Creature(null), 6, 0));
    }

    [Fact]
    public void DefeatSpeaksOnlyWhenTheRemovalIsNotPrevented()
    {
        var me = new Creature(Host.Me);

        Assert.Equal("vo_silent_defeat_01.ogg", Host.Played(() => Hook.AfterDeath(Host.Run, null, me, false, 1f)));
        Assert.Null(Host.Played(() => Hook.AfterDeath(Host.Run, null, me, true, 1f)));
    }

    [Fact]
    public void RestLineSpeaksOnlyAtARestSite()
    {
        Assert.Equal("vo_silent_rest_01.ogg", Host.Played(() => Hook.AfterRoomEntered(Host.Run, new RestSiteRoom())));
        Assert.Null(Host.Played(() => Hook.AfterRoomEntered(Host.Run, new CombatRoom())));
    }

    [Fact]
    public void SettingsGetOneVolumeControlThatSetsAndSavesTheVolume()
    {
        // persist: false sets the starting value without writing the settings file, so only the
        // slider's change below can produce the saved 0.5.
        XCskinVoicePlayer.SetVoiceVolume(0.8f, persist: false);
        var screen = new NSettingsScreen();
        NGame.Instance!.AddChild(screen);

        var log = Host.Output(() =>
        {
            screen.OnSubmenuOpened();
            screen.OnSubmenuOpened();
        });
        var slider = (HSlider)screen.FindChild(XCskinVoiceVolumeSettingsUiPatch.VolumeSliderName, owned: false)!;

        // Two opens must produce exactly one injection.
        Assert.Single(Regex.Matches(log, "Voice volume control injected via OnSubmenuOpened"));
        // The value is rounded because 0.8f widened to a double is not exactly 0.8.
        Assert.Equal((0, 1, 0.8), (slider.MinValue, slider.MaxValue, Math.Round(slider.Value, 3)));

        slider.Value = 0.5;
        XCskinVoicePlayer.Play(XCskinProfile.VoiceHit);

        // At volume 0.5 the level is 4.0, and VoiceTests sees 6.4 at 0.8. The played level scales
        // linearly with the setting: 8 × 0.5 = 4.0.
        Assert.Equal(4.0, Host.Voice.VolumeLinear, 3);
        Assert.Equal(0.5f, JsonDocument.Parse(File.ReadAllText(Host.SettingsFile)).RootElement.GetProperty("Volume").GetSingle());
        // This puts back the 0.8 that later tests expect, again without writing the file.
        XCskinVoicePlayer.SetVoiceVolume(0.8f, persist: false);
    }
}
