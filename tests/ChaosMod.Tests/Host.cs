using System.Runtime.CompilerServices;
using ChaosMod.Mechanics;
using Godot;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Characters;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Runs;
using Xunit;

// Static state, AppDomain data, environment variables and patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChaosMod.Tests;

/// <summary>
/// The game's part, as the example plays it: a scene tree with the game node, a run whose local
/// player is a Silent beside another character, and the mod started once.
/// </summary>
internal static class Host
{
    public static readonly Player Me = new(1, new Silent());
    public static readonly Player Other = new(2, new OtherCharacter());
    public static readonly RunState Run = new([Me, Other]);
    public static readonly SceneTree Tree = (SceneTree)Engine.GetMainLoop();
    public static readonly string SettingsFile = ProjectSettings.GlobalizePath("user://chaosmod/xcskin_settings.json");

    public static AudioStreamPlayer Voice => (AudioStreamPlayer)AppDomain.CurrentDomain.GetData("CHAOSMOD_XCSKIN_VOICE_PLAYER")!;

    [ModuleInitializer]
    internal static void Start()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("xcskin").FullName);
        NGame.Instance = new NGame();
        Tree.Root.AddChild(NGame.Instance);
        LocalContext.NetId = Me.NetId;
        XCskinMod.Initialize();
    }

    /// <summary>
    /// The clip that the game's call made the voice player play, or null.
    /// </summary>
    public static string? Played(Func<Task> gameCall)
    {
        Voice.Stop();
        gameCall().Wait();
        return Voice.Playing ? Path.GetFileName(Voice.Stream!.ResourcePath) : null;
    }

    public static string Output(Action action)
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }
}

internal sealed class OtherCharacter : CharacterModel
{
}
