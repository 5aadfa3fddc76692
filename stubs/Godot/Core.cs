// Stand-in for the Godot engine's C# API (GodotSharp): the real package only binds the native
// engine, which is not here. Only the members the mod calls, with GodotSharp 4.4's call shapes.
using System;
using System.Collections.Generic;
using System.IO;

namespace Godot;

public class GodotObject
{
    internal bool Freed;

    public static bool IsInstanceValid(GodotObject? instance) => instance != null && !instance.Freed;
}

public sealed class StringName
{
    private readonly string _name;

    public StringName(string name) => _name = name;

    public static implicit operator StringName(string name) => new(name);

    public override string ToString() => _name;
}

public readonly struct Callable
{
    private readonly Action _action;

    private Callable(Action action) => _action = action;

    public static Callable From(Action action) => new(action);

    internal void Call() => _action();
}

public static class Mathf
{
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
}

public class MainLoop : GodotObject
{
}

public class SceneTree : MainLoop
{
    internal static readonly SceneTree Current = new();
    internal readonly List<Tween> Tweens = new();
    internal readonly List<Node> QueuedForDeletion = new();

    public Node Root { get; } = new() { Name = "root" };

    /// <summary>
    /// Stand-in only, for the host: runs one frame of the main loop lasting <paramref name="delta"/>
    /// seconds; live tweens advance, then queued nodes are freed.
    /// </summary>
    public void RunFrame(double delta)
    {
        foreach (var tween in Tweens.ToArray())
        {
            tween.Advance(delta);
        }
        Tweens.RemoveAll(tween => !tween.Running);

        foreach (var node in QueuedForDeletion.ToArray())
        {
            node.Free();
        }
        QueuedForDeletion.Clear();
    }
}

public static class Engine
{
    public static MainLoop GetMainLoop() => SceneTree.Current;
}

public static class OS
{
    public static string GetUserDataDir() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "godot", "app_userdata",
        AppDomain.CurrentDomain.FriendlyName);
}

public static class ProjectSettings
{
    /// <summary>
    /// res:// is the running program's folder, user:// the user data folder.
    /// </summary>
    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://", StringComparison.Ordinal))
        {
            return Path.Combine(AppContext.BaseDirectory, path["res://".Length..]);
        }
        return path.StartsWith("user://", StringComparison.Ordinal)
            ? Path.Combine(OS.GetUserDataDir(), path["user://".Length..])
            : path;
    }
}
