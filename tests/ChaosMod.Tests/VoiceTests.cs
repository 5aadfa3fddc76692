/*
 * Checks the voice player's settings, its shared audio player, where that player sits in the tree,
 * how missing and broken clips are handled, and the fade on a character switch.
 * RestartWithSettingsFile imitates a fresh game start by writing the JSON file and resetting the
 * private _settingsLoaded field, so the next read reloads the file. Every test plays through the
 * one player held in Host.Voice, so each leaves the volume at 0.8 and the player in a state the
 * others accept. At volume 0.8 the hit clip plays at 6.4 linear.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using ChaosMod.Mechanics.Visual;
using ChaosMod.Mechanics.Voice;
using Godot;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using Xunit;

namespace ChaosMod.Tests;

public class VoiceTests
{
    /// <summary>
    /// Writes the settings file and makes the next use load it again, as at the game's start.
    /// </summary>
    private static void RestartWithSettingsFile(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Host.SettingsFile)!);
        File.WriteAllText(Host.SettingsFile, json);
        // The field is set to 0 through reflection because it is private and static; the next
        // settings read then loads the file again.
        typeof(XCskinVoicePlayer).GetField("_settingsLoaded", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, 0);
    }

    private static (float, float, float, float) Settings() => (XCskinVoicePlayer.VoiceVolume,
        XCskinVoicePlayer.BattleReadyScale, XCskinVoicePlayer.BattleReadyOffsetX, XCskinVoicePlayer.BattleReadyOffsetY);

    [Fact]
    public void SettingsLoadClampedOnFirstUseAndSettersClampShareAndPersist()
    {
        RestartWithSettingsFile("""{"Volume":3,"BattleReadyScale":0.1,"BattleReadyOffsetX":-999,"BattleReadyOffsetY":12}""");
        // Each value is clamped as it loads: volume 3 becomes 1, scale 0.1 becomes 0.5, X offset
        // -999 becomes -400, and a Y of 12 is kept.
        Assert.Equal((1f, 0.5f, -400f, 12f), Settings());

        RestartWithSettingsFile("not json");
        // A file that is not JSON falls back to the defaults of 0.8, 1, 0 and 0.
        Assert.Equal((0.8f, 1f, 0f, 0f), Settings());

        XCskinVoicePlayer.SetBattleReadyScale(5f, persist: true);
        XCskinVoicePlayer.SetBattleReadyOffsetY(-500f, persist: false);
        // Scale 5 is clamped to 2 and saved. Y -500 is clamped to -400 but not saved, so the file
        // written by the scale setter keeps Y at 0.
        Assert.Equal((0.8f, 2f, 0f, -400f), Settings());
        Assert.Equal("""{"Volume":0.8,"BattleReadyScale":2,"BattleReadyOffsetX":0,"BattleReadyOffsetY":0}""", File.ReadAllText(Host.SettingsFile));

        // Another loaded copy of the mod shares its values through AppDomain data.
        AppDomain.CurrentDomain.SetData("CHAOSMOD_XCSKIN_VOICE_VOLUME", 0.25);
        // The double 0.25 stored under this key takes over from the loaded volume.
        Assert.Equal(0.25f, XCskinVoicePlayer.VoiceVolume);

        RestartWithSettingsFile("{}");
        // An empty object gives the defaults for every key and replaces the shared 0.25, so later
        // tests start again from 0.8.
        Assert.Equal((0.8f, 1f, 0f, 0f), Settings());
    }

    [Fact]
    public void PlayUsesTheSharedPlayerOnSfxAtScaledVolumeAndSeedsWrap()
    {
        XCskinVoicePlayer.Play(XCskinProfile.VoiceHit);

        Assert.True(Host.Voice.Playing);
        Assert.Equal("SFX", Host.Voice.Bus.ToString());
        Assert.Equal(6.4, Host.Voice.VolumeLinear, 3);

        // Seed 7 picks the second candidate, so the seed wraps round the list instead of being
        // rejected.
        XCskinVoicePlayer.PlayRandom(XCskinProfile.VoiceAttackCandidates, seed: 7, volume: 0.5f);

        Assert.Equal(XCskinProfile.VoiceAttackCandidates[1], Host.Voice.Stream!.ResourcePath);
        // The volume argument multiplies the level: 0.5 × 6.4 = 3.2.
        Assert.Equal(3.2, Host.Voice.VolumeLinear, 3);
    }

    [Fact]
    public void PlayerMovesToTheMostSpecificLiveNode()
    {
        var room = new NCombatRoom { Ui = new Control() };
        // The Ui node must be live inside the room; the player then moves under Ui, the most
        // specific of the places it can go.
        room.AddChild(room.Ui);
        NCombatRoom.Instance = room;
        try
        {
            XCskinVoicePlayer.Play(XCskinProfile.VoiceHit);
            Assert.Same(room.Ui, Host.Voice.GetParent());
        }
        finally
        {
            NCombatRoom.Instance = null;
        }

        XCskinVoicePlayer.Play(XCskinProfile.VoiceHit);
        // With no combat room, the player returns to the game node.
        Assert.Same(NGame.Instance, Host.Voice.GetParent());
    }

    [Fact]
    public void MissingClipPlaysNothingLogsOnceAMinuteAndIsNotCached()
    {
        const string late = "res://late_clip.ogg";
        const string broken = "res://broken_clip.ogg";
        // The first file is removed so it starts out missing; the second exists but is not Ogg
        // data, so loading it fails.
        File.Delete(ProjectSettings.GlobalizePath(late));
        File.WriteAllText(ProjectSettings.GlobalizePath(broken), "not an ogg file");
        Host.Voice.Stop();

        var log = Host.Output(() =>
        {
            XCskinVoicePlayer.Play(late);
            XCskinVoicePlayer.Play(late);
            XCskinVoicePlayer.Play(broken);
        });

        Assert.False(Host.Voice.Playing);
        // Two plays of the missing path within a minute give only one log line.
        Assert.Single(Regex.Matches(log, "Missing voice asset: " + late));
        Assert.Contains("Voice asset load failed: " + broken + " err=", log);

        File.Copy(ProjectSettings.GlobalizePath(XCskinProfile.VoiceHit), ProjectSettings.GlobalizePath(late));
        XCskinVoicePlayer.Play(late);
        // Once the file exists, the same path plays, so the earlier miss was not remembered.
        Assert.Equal(late, Host.Voice.Stream!.ResourcePath);
    }

    [Fact]
    public void CharacterSwitchFadesTheVolumeOutThenStops()
    {
        XCskinVoicePlayer.Play(XCskinProfile.VoiceHit);
        XCskinVoicePlayer.FadeOutForCharacterSwitch(0.4f);

        Host.Tree.RunFrame(0.2);
        Assert.True(Host.Voice.Playing);
        // The clip starts at 6.4 linear, about 16.1 dB, so a value inside -79 to 16 dB after 0.2
        // of 0.4 seconds shows the fade is under way but not finished.
        Assert.InRange(Host.Voice.VolumeDb, -79f, 16f);

        Host.Tree.RunFrame(0.3);
        Assert.Equal(-80f, Host.Voice.VolumeDb);
        // After 0.5 seconds the level has reached -80 dB, and the player is then stopped.
        Assert.False(Host.Voice.Playing);
    }

    [Fact]
    public void FadeActsOnlyAfterThisModPlayedAndANewPlayCancelsIt()
    {
        XCskinVoicePlayer.Play(XCskinProfile.VoiceHit);
        XCskinVoicePlayer.FadeOutForCharacterSwitch(0f);
        // A zero-second fade stops the player at once, before any frame runs.
        Assert.False(Host.Voice.Playing);

        XCskinVoicePlayer.Play(XCskinProfile.VoiceHit);
        // Once the owner entry names another mod, the fade must leave the player alone.
        AppDomain.CurrentDomain.SetData("CHAOSMOD_XCSKIN_VOICE_OWNER", "another_mod");
        XCskinVoicePlayer.FadeOutForCharacterSwitch(0f);
        Assert.True(Host.Voice.Playing);

        XCskinVoicePlayer.Play(XCskinProfile.VoiceHit);
        XCskinVoicePlayer.FadeOutForCharacterSwitch(0.3f);
        XCskinVoicePlayer.Play(XCskinProfile.VoiceHit);
        // The new Play cancelled the running fade, so a full second later the clip still plays at
        // the full 6.4.
        Host.Tree.RunFrame(1);
        Assert.True(Host.Voice.Playing);
        Assert.Equal(6.4, Host.Voice.VolumeLinear, 3);
    }
}
