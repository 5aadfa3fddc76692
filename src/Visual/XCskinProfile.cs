/*
 * Holds the fixed identity and asset paths for the skin that targets the Silent character. These
 * are the key that other code compares against to decide whether this skin is active, the voice
 * clips grouped by game event, two scene paths and a combat position offset. Every voice path is
 * built from one base folder, so moving the clips means changing VoiceBasePath only.
 */
using System;
using System.Collections.Generic;

namespace ChaosMod.Mechanics.Visual;

public static class XCskinProfile
{
    public const string ModKey = "chaos_xc_silent01";

    public const string VoiceBasePath = "res://ArtWorks/torrevik/silent_v/";

    public const string VoiceSelect = VoiceBasePath + "vo_silent_select_01.ogg";
    public const string VoiceRest = VoiceBasePath + "vo_silent_rest_01.ogg";
    public const string VoiceDefeat = VoiceBasePath + "vo_silent_defeat_01.ogg";
    public const string VoiceHit = VoiceBasePath + "vo_silent_hit_01.ogg";
    public const string VoiceSpecialCard = VoiceBasePath + "vo_silent_buff_01.ogg";
    public const string SpecialCardIdEntry = "CHAOSMOD-ZAnYingst";

    /// <summary>
    /// XCskinTarget uses this type both to test characters and, through its Name, to build its
    /// environment and shared-data keys.
    /// </summary>
    public static readonly Type CharacterType = typeof(MegaCrit.Sts2.Core.Models.Characters.Silent);

    public static readonly IReadOnlyList<string> VoiceCombatStartCandidates = new[]
    {
        VoiceBasePath + "vo_silent_start_01.ogg",
    };

    public static readonly IReadOnlyList<string> VoiceVictoryCandidates = new[]
    {
        VoiceBasePath + "vo_silent_victory_01.ogg",
    };

    public static readonly IReadOnlyList<string> VoiceAttackCandidates = new[]
    {
        VoiceBasePath + "vo_silent_attack_01.ogg",
        VoiceBasePath + "vo_silent_attack_02.ogg",
        VoiceBasePath + "vo_silent_attack_03.ogg",
    };

    public static readonly IReadOnlyList<string> VoiceSkillAndPowerCandidates = new[]
    {
        VoiceBasePath + "vo_silent_debuff_01.ogg",
        VoiceBasePath + "vo_silent_debuff_02.ogg",
        VoiceBasePath + "vo_silent_buff_02.ogg",
    };

    /// <summary>
    /// Static fields initialize in the order written, so this list must stay below the lists it
    /// indexes; placed above them, those would still be null when read. Its indices assume the
    /// attack and skill lists hold at least three entries each.
    /// </summary>
    public static readonly IReadOnlyList<string> VoicePrewarmCandidates = new[]
    {
        VoiceSelect,
        VoiceCombatStartCandidates[0],
        VoiceHit,
        VoiceDefeat,
        VoiceRest,
        VoiceVictoryCandidates[0],
        VoiceAttackCandidates[0],
        VoiceAttackCandidates[1],
        VoiceAttackCandidates[2],
        VoiceSkillAndPowerCandidates[0],
        VoiceSkillAndPowerCandidates[1],
        VoiceSkillAndPowerCandidates[2],
        VoiceSpecialCard,
    };

    public const string BattleReadyScenePath = "res://ArtWorks/modspine/tscn_point/silent_ready_point.tscn";
    public const string BattleDeadScenePath = "res://ArtWorks/modspine/tscn_point/silent_dead_point.tscn";

    public const float CombatPlayerOffsetX = 150.0f;
    public const float CombatPlayerOffsetY = 0.0f;
}
