// Stand-in for Godot's resources and audio player (see Core.cs). Only Ogg files load as audio;
// the player's sound device is one printed line a play.
using System;
using System.Collections.Generic;
using System.IO;

namespace Godot;

public class Resource : GodotObject
{
    public string ResourcePath { get; internal set; } = "";
}

public class AudioStream : Resource
{
}

public static class ResourceLoader
{
    public enum CacheMode
    {
        Ignore,
        Reuse,
    }

    private static readonly Dictionary<string, Resource> _cache = new();

    public static bool Exists(string path, string typeHint = "") => File.Exists(ProjectSettings.GlobalizePath(path));

    /// <summary>
    /// Null when the file is missing; an .ogg file that is not an Ogg stream throws.
    /// </summary>
    public static T? Load<T>(string path, string? typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class
    {
        if (cacheMode == CacheMode.Reuse && _cache.TryGetValue(path, out var cached))
        {
            return (T)(object)cached;
        }

        var file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file))
        {
            return null;
        }

        Resource resource = new();
        if (file.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase))
        {
            var magic = new byte[4];
            using (var stream = File.OpenRead(file))
            {
                stream.ReadAtLeast(magic, 4, throwOnEndOfStream: false);
            }
            if (!magic.AsSpan().SequenceEqual("OggS"u8))
            {
                // In this stub, a .ogg file that is not an Ogg stream throws. Godot's loader
                // prints an error and returns null instead.
                throw new InvalidDataException("Not an Ogg file: " + path);
            }
            resource = new AudioStream();
        }

        resource.ResourcePath = path;
        if (cacheMode == CacheMode.Reuse)
        {
            _cache[path] = resource;
        }
        return (T)(object)resource;
    }
}

public class AudioStreamPlayer : Node
{
    public AudioStream? Stream { get; set; }
    public StringName Bus { get; set; } = "Master";
    public bool Playing { get; private set; }
    public float VolumeDb { get; set; }

    public float VolumeLinear
    {
        get => MathF.Pow(10f, VolumeDb / 20f);
        // A value of 0 gives negative infinity decibels, as Godot's own conversion does.
        set => VolumeDb = 20f * MathF.Log10(value);
    }

    public void Play()
    {
        Playing = true;
        Console.WriteLine($"[audio] play {Stream?.ResourcePath} bus={Bus} volume={VolumeLinear:0.###}");
    }

    public void Stop() => Playing = false;
}
