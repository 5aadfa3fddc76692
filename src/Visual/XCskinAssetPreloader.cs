/*
 * Collects Godot resource paths from callers and loads each through ResourceLoader with cache
 * reuse when PreloadAll runs, logging and skipping any path that throws. Only paths registered
 * before that call are loaded.
 */
using MegaCrit.Sts2.Core.Logging;
using Godot;
using System;
using System.Collections.Generic;

namespace ChaosMod.Mechanics.Visual;

public static class XCskinAssetPreloader
{
    /// <summary>
    /// Case-insensitive, so paths differing only in letter case are registered once.
    /// </summary>
    private static readonly HashSet<string> _extra = new(StringComparer.OrdinalIgnoreCase);

    public static void RegisterExtra(string resPath)
    {
        if (string.IsNullOrWhiteSpace(resPath))
        {
            return;
        }

        _extra.Add(resPath);
    }

    public static void RegisterExtras(IEnumerable<string> resPaths)
    {
        foreach (var path in resPaths)
        {
            RegisterExtra(path);
        }
    }

    public static void PreloadAll()
    {
        foreach (var path in _extra)
        {
            try
            {
                ResourceLoader.Load<Resource>(path, null, ResourceLoader.CacheMode.Reuse);
            }
            catch (Exception ex)
            {
                Log.Warn("[XCskin_skin00] Preload failed: " + path + " ex=" + ex.Message);
            }
        }
    }

}
