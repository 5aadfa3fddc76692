/*
 * Checks skin selection, the target rules, asset preloading and the perf logger. Selection goes in
 * this order: the environment variable decides first; failing that, the AppDomain slot; and an
 * empty slot is claimed with this mod's key. Preloading must load every distinct path separately,
 * so one broken file neither stops the rest nor is reported twice. The perf logger must print and
 * record nothing while off. While on, it must log at a 4 ms threshold, build lazy messages only
 * when slow, cap its lines and keep only the newest marks. Process-wide state is reset in finally
 * blocks.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using ChaosMod.Mechanics.Perf;
using ChaosMod.Mechanics.Visual;
using Godot;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Characters;
using Xunit;

namespace ChaosMod.Tests;

public class SkinAndToolTests
{
    [Fact]
    public void SkinSelectionTakesTheEnvVarThenTheSlotElseClaimsTheSlot()
    {
        const string slot = "XCSKIN_ACTIVE_SILENT";
        const string envVar = "XCSKIN_SELECTED_SILENT";
        try
        {
            // When the slot is empty, IsActiveSkin claims it by writing the mod key, which the
            // next assert reads back.
            AppDomain.CurrentDomain.SetData(slot, null);
            Assert.True(XCskinTarget.IsActiveSkin());
            Assert.Equal(XCskinProfile.ModKey, AppDomain.CurrentDomain.GetData(slot));

            AppDomain.CurrentDomain.SetData(slot, "another_skin");
            Assert.False(XCskinTarget.IsActiveSkin());

            // The key is matched without regard to case, so the upper-cased key still selects this
            // skin, and it wins over a slot naming another skin.
            Environment.SetEnvironmentVariable(envVar, XCskinProfile.ModKey.ToUpperInvariant());
            Assert.True(XCskinTarget.IsActiveSkin());

            AppDomain.CurrentDomain.SetData(slot, XCskinProfile.ModKey);
            // The environment variable beats the slot even when the slot holds this mod's key.
            Environment.SetEnvironmentVariable(envVar, "another_skin");
            Assert.False(XCskinTarget.IsActiveSkin());
        }
        finally
        {
            Environment.SetEnvironmentVariable(envVar, null);
            AppDomain.CurrentDomain.SetData(slot, null);
        }
    }

    [Fact]
    public void TargetIsASilentAndATargetCardTheLocalPlayersOwn()
    {
        Assert.True(XCskinTarget.IsTarget(Host.Me));
        Assert.False(XCskinTarget.IsTarget(Host.Other));
        Assert.True(XCskinTarget.IsMineTargetCard(new CardModel { Owner = Host.Me }));
        // This player is a Silent but has id 2, and ownership is decided by the local id, so the
        // card is not the local player's.
        Assert.False(XCskinTarget.IsMineTargetCard(new CardModel { Owner = new Player(2, new Silent()) }));
    }

    [Fact]
    public void PreloadLoadsEachDistinctPathOnItsOwnAndLogsFailures()
    {
        var folder = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "preload")).FullName;
        File.WriteAllText(Path.Combine(folder, "bad.ogg"), "not an ogg file");
        // Only one failure naming the lower-case path is expected, so the upper-case spelling must
        // be neither loaded nor reported a second time.
        File.WriteAllText(Path.Combine(folder, "BAD.ogg"), "not an ogg file");
        File.WriteAllText(Path.Combine(folder, "good.txt"), "text");
        XCskinAssetPreloader.RegisterExtras(["res://preload/bad.ogg", "res://preload/BAD.ogg", "res://preload/good.txt"]);

        var log = Host.Output(XCskinAssetPreloader.PreloadAll);
        // The file is deleted once preloading finishes, so the later Load can only succeed from
        // the cache.
        File.Delete(Path.Combine(folder, "good.txt"));

        Assert.Equal("Preload failed: res://preload/bad.ogg ex=", Assert.Single(Regex.Matches(log, "Preload failed: .*? ex=")).Value);
        // Gone from disk, so only the preload can have loaded it into the cache.
        Assert.NotNull(ResourceLoader.Load<Resource>("res://preload/good.txt", null, ResourceLoader.CacheMode.Reuse));
    }

    [Fact]
    public void PerfIsSilentWhenOffAndLogsAndMarksBoundedWhenOn()
    {
        // A timestamp one Stopwatch frequency back means 1000 ms have passed.
        var secondAgo = Stopwatch.GetTimestamp() - Stopwatch.Frequency;
        ChaosPerf.Enabled = false;
        // While off, Start returns 0 and the logging and marking calls below print nothing.
        Assert.Equal(0L, ChaosPerf.Start());
        Assert.Empty(Host.Output(() =>
        {
            ChaosPerf.LogIfSlow(secondAgo, "off");
            ChaosPerf.Mark("off");
        }));

        ChaosPerf.Enabled = true;
        try
        {
            // The Mark call made while off recorded nothing.
            Assert.Empty(ChaosPerf.DumpMarks());
            var built = false;
            var lines = Host.Output(() =>
            {
                ChaosPerf.LogIfSlow(ChaosPerf.Start(), "fast");
                // A fast call never invokes the message factory, which the built flag confirms
                // below.
                ChaosPerf.LogIfSlow(ChaosPerf.Start(), () => { built = true; return "fast lazy"; });
                // The start is set 4 ms back, so by the time it is measured a little more than 4
                // ms has passed, and the call is logged.
                ChaosPerf.LogIfSlow(Stopwatch.GetTimestamp() - Stopwatch.Frequency * 4 / 1000, "at threshold");
                ChaosPerf.LogIfSlow(secondAgo, () => "slow lazy");
                for (var i = 0; i < 250; i++)
                {
                    ChaosPerf.LogIfSlow(secondAgo, "flood");
                }
            }).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

            Assert.False(built);
            // There are 252 slow calls in all (the threshold call, the lazy one and 250 floods),
            // but output stops at 200 lines.
            Assert.Equal(200, lines.Length);
            Assert.Contains("[ChaosMod][Perf] at threshold ms=", lines[0]);
            Assert.Contains("[ChaosMod][Perf] slow lazy ms=", lines[1]);

            for (var i = 0; i < 40; i++)
            {
                ChaosPerf.Mark("m" + i);
            }
            // Of 40 marks, only the newest 32 are kept: m8 through m39, joined with " | ".
            Assert.Equal(string.Join(" | ", Enumerable.Range(8, 32).Select(i => "m" + i)), ChaosPerf.DumpMarks());
        }
        finally
        {
            ChaosPerf.Enabled = false;
        }
    }
}
