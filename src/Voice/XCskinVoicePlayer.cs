/*
 * Plays this skin's voice clips through one AudioStreamPlayer on Godot's SFX bus. It also keeps
 * four user settings (voice volume plus the battle-ready scale and X/Y offsets) in a JSON file
 * under the user data folder. The player, any fade tween, the current voice owner and the setting
 * values are stored in process-wide AppDomain data under fixed keys. Every copy of this code in
 * the process therefore finds the same player and values, with the local fields only as fallbacks.
 * Public calls load settings once, then resolve a cached stream, attach the player to the current
 * scene and start the clip.
 */
using ChaosMod.Mechanics.Visual;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using Environment = System.Environment;

namespace ChaosMod.Mechanics.Voice;

public static class XCskinVoicePlayer
{
    /// <summary>
    /// Keys for process-wide AppDomain slots, shared with any code using the same names; changing
    /// one splits the shared state.
    /// </summary>
    private static readonly string SharedVoiceVolumeKey = "CHAOSMOD_XCSKIN_VOICE_VOLUME";
    private static readonly string SharedBattleReadyScaleKey = "CHAOSMOD_XCSKIN_BATTLE_READY_SCALE";
    private static readonly string SharedBattleReadyOffsetXKey = "CHAOSMOD_XCSKIN_BATTLE_READY_OFFSET_X";
    private static readonly string SharedBattleReadyOffsetYKey = "CHAOSMOD_XCSKIN_BATTLE_READY_OFFSET_Y";
    private static readonly string SharedVoicePlayerKey = "CHAOSMOD_XCSKIN_VOICE_PLAYER";
    private static readonly string SharedVoiceFadeTweenKey = "CHAOSMOD_XCSKIN_VOICE_FADE_TWEEN";
    private static readonly string SharedVoiceOwnerKey = "CHAOSMOD_XCSKIN_VOICE_OWNER";
    private const string SharedSettingsDirName = "chaosmod";
    private const string SharedSettingsFileName = "xcskin_settings.json";
    private const string SharedDomainKeyPrefix = "CHAOSMOD_XCSKIN_";

    private static readonly StringName _sfxBus = new("SFX");
    /// <summary>
    /// Scales every cue's linear volume: a volume argument of 1 at the 0.8 default setting gives 1
    /// × 8 × 0.8 = 6.4, about +16 dB.
    /// </summary>
    private const float VolumeMultiplier = 8.0f;

    /// <summary>
    /// Minimum gap between repeated warnings for the same missing path, in milliseconds.
    /// </summary>
    private const int MissingVoiceLogIntervalMs = 60000;

    /// <summary>
    /// Holds only successfully loaded streams; failures are not stored, so each later request
    /// retries the load.
    /// </summary>
    private static readonly Dictionary<string, AudioStream> _cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, long> _missingVoiceNextLogAt = new(StringComparer.OrdinalIgnoreCase);
    private static AudioStreamPlayer? _player;
    private static Node? _attachedTo;
    private static float _voiceVolume = 0.8f;
    private static float _battleReadyScale = 1.0f;
    /// <summary>
    /// Set to 1 by the first EnsureSettingsLoaded call; it is an int so Interlocked.Exchange can
    /// claim it.
    /// </summary>
    private static int _settingsLoaded;
    private static float _battleReadyOffsetX;
    private static float _battleReadyOffsetY;

    public static float VoiceVolume
    {
        get
        {
            EnsureSettingsLoaded();
            // The shared value wins over the local field, which is returned only when the
            // AppDomain slot is empty or holds an unrecognized type.
            return GetSharedFloat(SharedVoiceVolumeKey, _voiceVolume);
        }
    }

    public static float BattleReadyScale
    {
        get
        {
            EnsureSettingsLoaded();
            return GetSharedFloat(SharedBattleReadyScaleKey, _battleReadyScale);
        }
    }

    public static float BattleReadyOffsetX
    {
        get
        {
            EnsureSettingsLoaded();
            return GetSharedFloat(SharedBattleReadyOffsetXKey, _battleReadyOffsetX);
        }
    }

    public static float BattleReadyOffsetY
    {
        get
        {
            EnsureSettingsLoaded();
            return GetSharedFloat(SharedBattleReadyOffsetYKey, _battleReadyOffsetY);
        }
    }

    /// <summary>
    /// Loads every listed stream into the cache and attaches the player ahead of time, so later
    /// Play calls skip the disk load; an empty list does nothing.
    /// </summary>
    public static void Prewarm(IReadOnlyList<string> resPaths)
    {
        if (resPaths.Count == 0)
        {
            return;
        }

        EnsureSettingsLoaded();
        EnsurePlayer();

        for (var i = 0; i < resPaths.Count; i++)
        {
            GetStream(resPaths[i]);
        }
    }

    public static void Play(string resPath, float volume = 1f)
    {
        EnsureSettingsLoaded();
        var stream = GetStream(resPath);
        if (stream == null)
        {
            return;
        }

        var player = EnsurePlayer();
        if (player == null)
        {
            return;
        }

        // Any explicit new cue supersedes a pending character-switch fade tween.
        CancelSharedFadeTween();

        // Stopping first cuts off any line still playing, so cues replace one another rather than
        // overlap.
        player.Stop();
        player.Stream = stream;
        // Reassigning the volume here also undoes a cancelled fade, which may have left volume_db
        // near -80.
        player.VolumeLinear = volume * VolumeMultiplier * GetSharedFloat(SharedVoiceVolumeKey, _voiceVolume);
        player.Bus = _sfxBus;
        // Recording the owner before playback lets FadeOutForCharacterSwitch know that this skin
        // started the current cue.
        AppDomain.CurrentDomain.SetData(SharedVoiceOwnerKey, XCskinProfile.ModKey);
        player.Play();
    }

    public static void FadeOutForCharacterSwitch(float durationSeconds = 0.3f)
    {
        // Fades only a cue this skin started; if another owner's key is stored, or none is,
        // nothing happens.
        if (AppDomain.CurrentDomain.GetData(SharedVoiceOwnerKey) is not string owner ||
            !string.Equals(owner, XCskinProfile.ModKey, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var player = EnsurePlayer();
        if (player == null || !player.Playing)
        {
            return;
        }

        CancelSharedFadeTween();

        // A duration of about zero stops playback at once instead of building a tween.
        if (durationSeconds <= 0.0001f)
        {
            player.Stop();
            return;
        }

        var tween = player.CreateTween();
        tween.SetEase(Tween.EaseType.Out);
        tween.SetTrans(Tween.TransitionType.Cubic);
        // Godot AudioStreamPlayer has no Modulate. Fade by volume in dB.
        tween.TweenProperty(player, "volume_db", -80.0, durationSeconds);
        tween.TweenCallback(Callable.From(() =>
        {
            // Owner and player are checked again when the fade ends, so a cue from a new owner, or
            // a freed node, is left alone.
            if (AppDomain.CurrentDomain.GetData(SharedVoiceOwnerKey) is string currentOwner &&
                string.Equals(currentOwner, owner, StringComparison.OrdinalIgnoreCase) &&
                GodotObject.IsInstanceValid(player))
            {
                player.Stop();
            }
        }));
        // Stored in the shared slot so the next Play from any copy can kill it through
        // CancelSharedFadeTween.
        AppDomain.CurrentDomain.SetData(SharedVoiceFadeTweenKey, tween);
    }

    public static void PlayRandom(IReadOnlyList<string> resPaths, int seed = -1, float volume = 1f)
    {
        if (resPaths.Count == 0)
        {
            return;
        }

        // A negative seed picks at random; otherwise the seed is taken modulo the count, so seed 7
        // over three clips picks index 1.
        var index = seed < 0
            ? Random.Shared.Next(resPaths.Count)
            : Math.Abs(seed) % resPaths.Count;

        Play(resPaths[index], volume);
    }

    private static AudioStreamPlayer? EnsurePlayer()
    {
        // Attaches to the most specific node available: the combat room's UI, then the combat
        // room, then the game node, then the scene tree root.
        Node? root = NCombatRoom.Instance?.Ui;
        if (root == null)
        {
            root = NCombatRoom.Instance;
        }

        if (root == null)
        {
            root = NGame.Instance;
        }
        if (root == null)
        {
            root = ((SceneTree)Engine.GetMainLoop()).Root;
        }
        if (root == null)
        {
            return null;
        }

        AudioStreamPlayer? shared = null;
        // An existing shared player is adopted only if it is still a valid Godot object.
        if (AppDomain.CurrentDomain.GetData(SharedVoicePlayerKey) is AudioStreamPlayer p &&
            GodotObject.IsInstanceValid(p))
        {
            shared = p;
        }

        if (shared != null)
        {
            // Drop local refs that may point to a freed instance.
            if (_player != null && _player != shared)
            {
                // A different local player is queued for freeing, so this copy keeps only the
                // shared one.
                _player.QueueFreeSafely();
            }
            _player = shared;
        }

        if (_player == null || !GodotObject.IsInstanceValid(_player))
        {
            // Created when no valid player exists, and published so other copies adopt it.
            _player = new AudioStreamPlayer();
            AppDomain.CurrentDomain.SetData(SharedVoicePlayerKey, _player);
        }

        // Ensure the single shared player is parented to the current tree.
        var currentParent = _player.GetParent();
        // Reparents whenever the player is unattached, sits under another node, or the remembered
        // root is gone or different. For example, after leaving combat NCombatRoom.Instance is
        // null and the player moves to the game node.
        if (currentParent == null || !ReferenceEquals(currentParent, root) || _attachedTo == null || !GodotObject.IsInstanceValid(_attachedTo) || !ReferenceEquals(_attachedTo, root))
        {
            if (currentParent != null)
            {
                try
                {
                    currentParent.RemoveChild(_player);
                }
                catch
                {
                    // ignore reparent failures
                }
            }

            root.AddChildSafely(_player);
            _attachedTo = root;
        }

        return _player;
    }

    private static void CancelSharedFadeTween()
    {
        if (AppDomain.CurrentDomain.GetData(SharedVoiceFadeTweenKey) is Tween tween &&
            GodotObject.IsInstanceValid(tween))
        {
            try { tween.Kill(); } catch { /* ignore */ }
        }
        // The slot is cleared even when the stored tween was already invalid.
        AppDomain.CurrentDomain.SetData(SharedVoiceFadeTweenKey, null);
    }

    private static AudioStream? GetStream(string resPath)
    {
        if (_cache.TryGetValue(resPath, out var cached))
        {
            return cached;
        }

        try
        {
            // Existence is checked first, so a missing path logs a throttled warning instead of
            // relying on Load to fail.
            if (!ResourceLoader.Exists(resPath))
            {
                LogMissingVoiceAsset(resPath, null);
                return null;
            }

            var loaded = ResourceLoader.Load<AudioStream>(resPath, null, ResourceLoader.CacheMode.Reuse);
            if (loaded == null)
            {
                LogMissingVoiceAsset(resPath, null);
                return null;
            }

            _cache[resPath] = loaded;
            return loaded;
        }
        catch (Exception ex)
        {
            LogMissingVoiceAsset(resPath, ex.Message);
            return null;
        }
    }

    private static void LogMissingVoiceAsset(string resPath, string? error)
    {
        // TickCount64 gives milliseconds; a warning at time t allows the next one for that path at
        // t + 60000.
        var now = Environment.TickCount64;
        if (_missingVoiceNextLogAt.TryGetValue(resPath, out var nextAllowed) && now < nextAllowed)
        {
            return;
        }

        _missingVoiceNextLogAt[resPath] = now + MissingVoiceLogIntervalMs;
        if (string.IsNullOrWhiteSpace(error))
        {
            Log.Warn("[XCskin_skin00] Missing voice asset: " + resPath);
        }
        else
        {
            Log.Warn("[XCskin_skin00] Voice asset load failed: " + resPath + " err=" + error);
        }
    }

    public static void SetVoiceVolume(float value, bool persist)
    {
        EnsureSettingsLoaded();
        // Clamped to 0–1 before being published and, when persist is true, written to disk. The
        // offset setters below clamp to ±400 and the scale setter to 0.5–2.
        _voiceVolume = Mathf.Clamp(value, 0f, 1f);
        SetSharedFloat(SharedVoiceVolumeKey, _voiceVolume);
        if (persist)
        {
            TrySaveSettings();
        }
    }

    public static void SetBattleReadyScale(float value, bool persist)
    {
        EnsureSettingsLoaded();
        _battleReadyScale = Mathf.Clamp(value, 0.5f, 2.0f);
        SetSharedFloat(SharedBattleReadyScaleKey, _battleReadyScale);
        if (persist)
        {
            TrySaveSettings();
        }
    }

    public static void SetBattleReadyOffsetX(float value, bool persist)
    {
        EnsureSettingsLoaded();
        _battleReadyOffsetX = Mathf.Clamp(value, -400f, 400f);
        SetSharedFloat(SharedBattleReadyOffsetXKey, _battleReadyOffsetX);
        if (persist)
        {
            TrySaveSettings();
        }
    }

    public static void SetBattleReadyOffsetY(float value, bool persist)
    {
        EnsureSettingsLoaded();
        _battleReadyOffsetY = Mathf.Clamp(value, -400f, 400f);
        SetSharedFloat(SharedBattleReadyOffsetYKey, _battleReadyOffsetY);
        if (persist)
        {
            TrySaveSettings();
        }
    }

    /// <summary>
    /// Accepts a float, double or int in the slot, since SetData stores any object; other types and
    /// empty slots yield the fallback.
    /// </summary>
    private static float GetSharedFloat(string key, float fallback)
    {
        var value = AppDomain.CurrentDomain.GetData(key);
        if (value is float f)
        {
            return f;
        }
        if (value is double d)
        {
            return (float)d;
        }
        if (value is int i)
        {
            return i;
        }
        return fallback;
    }

    private static void SetSharedFloat(string key, float value)
    {
        try
        {
            AppDomain.CurrentDomain.SetData(key, value);
        }
        catch
        {
            // ignore
        }
    }

    private static void EnsureSettingsLoaded()
    {
        // Exchange lets exactly one caller run the load. Others return at once, even while the
        // first is still reading, and see the field defaults until it finishes.
        if (Interlocked.Exchange(ref _settingsLoaded, 1) != 0)
        {
            return;
        }

        try
        {
            var path = GetSettingsPath();
            // With no file the defaults stay and nothing is published, so values already in the
            // shared slots keep precedence.
            if (!File.Exists(path))
            {
                _voiceVolume = 0.8f;
                return;
            }

            var json = File.ReadAllText(path);
            // A JSON null literal gives null data; the fields then keep their defaults, which are
            // published below.
            var data = JsonSerializer.Deserialize<XCskinVoiceSettings>(json);
            if (data != null)
            {
                _voiceVolume = Mathf.Clamp(data.Volume, 0f, 1f);
                _battleReadyScale = Mathf.Clamp(data.BattleReadyScale, 0.5f, 2.0f);
                _battleReadyOffsetX = Mathf.Clamp(data.BattleReadyOffsetX, -400f, 400f);
                _battleReadyOffsetY = Mathf.Clamp(data.BattleReadyOffsetY, -400f, 400f);
            }

            SetSharedFloat(SharedVoiceVolumeKey, _voiceVolume);
            SetSharedFloat(SharedBattleReadyScaleKey, _battleReadyScale);
            SetSharedFloat(SharedBattleReadyOffsetXKey, _battleReadyOffsetX);
            SetSharedFloat(SharedBattleReadyOffsetYKey, _battleReadyOffsetY);
        }
        catch (Exception e)
        {
            // Any read or parse failure resets all four values to their defaults and publishes
            // them.
            Log.Warn("[XCskin_skin00] Voice settings load failed: " + e.Message);
            _voiceVolume = 0.8f;
            _battleReadyScale = 1.0f;
            _battleReadyOffsetX = 0f;
            _battleReadyOffsetY = 0f;
            SetSharedFloat(SharedVoiceVolumeKey, _voiceVolume);
            SetSharedFloat(SharedBattleReadyScaleKey, _battleReadyScale);
            SetSharedFloat(SharedBattleReadyOffsetXKey, _battleReadyOffsetX);
            SetSharedFloat(SharedBattleReadyOffsetYKey, _battleReadyOffsetY);
        }
    }

    private static void TrySaveSettings()
    {
        try
        {
            var path = GetSettingsPath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Saves the shared values rather than only the local ones, so values set by another
            // copy are written too.
            var data = new XCskinVoiceSettings
            {
                Volume = GetSharedFloat(SharedVoiceVolumeKey, _voiceVolume),
                BattleReadyScale = GetSharedFloat(SharedBattleReadyScaleKey, _battleReadyScale),
                BattleReadyOffsetX = GetSharedFloat(SharedBattleReadyOffsetXKey, _battleReadyOffsetX),
                BattleReadyOffsetY = GetSharedFloat(SharedBattleReadyOffsetYKey, _battleReadyOffsetY),
            };

            var json = JsonSerializer.Serialize(data);
            File.WriteAllText(path, json);
        }
        catch (Exception e)
        {
            Log.Warn("[XCskin_skin00] Voice settings save failed: " + e.Message);
        }
    }

    private static string GetSettingsPath()
    {
        string baseDir = "";
        try
        {
            baseDir = OS.GetUserDataDir();
        }
        catch
        {
            // ignore
        }

        if (string.IsNullOrWhiteSpace(baseDir))
        {
            try
            {
                baseDir = ProjectSettings.GlobalizePath("user://");
            }
            catch
            {
                // ignore
            }
        }

        if (string.IsNullOrWhiteSpace(baseDir))
        {
            try
            {
                baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
            catch
            {
                // ignore
            }
        }

        // Some macOS/Godot environments can report user data path as a bundle path.
        // In that case settings silently fail to persist in app process.
        if (!string.IsNullOrWhiteSpace(baseDir) &&
            baseDir.Contains(".app/Contents/", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var fallback = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (!string.IsNullOrWhiteSpace(fallback))
                {
                    baseDir = fallback;
                }
            }
            catch
            {
                // ignore
            }
        }

        if (string.IsNullOrWhiteSpace(baseDir))
        {
            baseDir = AppContext.BaseDirectory;
        }

        // The result has the form baseDir/chaosmod/xcskin_settings.json.
        return Path.Combine(baseDir, SharedSettingsDirName, SharedSettingsFileName);
    }

    /// <summary>
    /// Property names are the JSON keys; a key absent from the file keeps the initializer value
    /// here, so a partial file still loads.
    /// </summary>
    private sealed class XCskinVoiceSettings
    {
        public float Volume { get; set; } = 0.8f;
        public float BattleReadyScale { get; set; } = 1.0f;
        public float BattleReadyOffsetX { get; set; } = 0f;
        public float BattleReadyOffsetY { get; set; } = 0f;
    }
}
