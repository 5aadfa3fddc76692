using ChaosMod.Mechanics.Visual;
using ChaosMod.Mechanics.Voice;
using HarmonyLib;

namespace ChaosMod.Mechanics;

/// <summary>
/// The mod's start: applies every Harmony patch of this assembly, then loads the voice clips.
/// </summary>
public static class XCskinMod
{
    public static void Initialize()
    {
        new Harmony(XCskinProfile.ModKey).PatchAll(typeof(XCskinMod).Assembly);
        XCskinVoicePlayer.Prewarm(XCskinProfile.VoicePrewarmCandidates);
    }
}
