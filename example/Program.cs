// The game's part, played by the stand-ins: it builds the scene tree and a two-player run, starts
// the mod, calls each hook that the mod patches once, as a run would, then opens a settings submenu.
using ChaosMod.Mechanics;
using ChaosMod.Mechanics.Voice;
using Godot;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Characters;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Screens.Settings;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.ValueProps;
using System;

// Engine.GetMainLoop gives the one SceneTree; the game node goes under its root because, with no
// combat room open, the voice player is placed under NGame.Instance, and the settings screen is
// later added there too.
var tree = (SceneTree)Engine.GetMainLoop();
NGame.Instance = new NGame { Name = "NGame" };
tree.Root.AddChild(NGame.Instance);
// Player 1 is the Silent, and LocalContext.NetId below is set to its id, so the mod's local-target
// checks pass for this player and fail for player 2.
var me = new Player(1, new Silent());
var run = new RunState([me, new Player(2, new OtherCharacter())]);
LocalContext.NetId = me.NetId;

Console.WriteLine("== start the mod");
// Harmony patches are applied here, so this call has to come before every hook call below; a hook
// called earlier would run without the mod's added behaviour.
XCskinMod.Initialize();
Console.WriteLine("== enter a rest site");
await Hook.AfterRoomEntered(run, new RestSiteRoom());
Console.WriteLine("== combat starts");
var room = new CombatRoom();
await Hook.BeforeCombatStart(run, null);
Console.WriteLine("== the local player takes 6 unblocked damage");
var myCreature = new Creature(me);
// The result has 6 unblocked and 0 overkill damage, and the target belongs to the local player.
// HookTests expects the hit line for exactly this case.
await Hook.AfterDamageReceived(new PlayerChoiceContext(), run, null, myCreature, new DamageResult(6, 0), ValueProp.None, null, null);
Console.WriteLine("== the local player dies, removal not prevented");
// Passing false for wasRemovalPrevented is what lets the defeat line play; true plays nothing.
await Hook.AfterDeath(run, null, myCreature, false, 1.5f);
Console.WriteLine("== victory");
await Hook.AfterCombatVictory(run, null, room);

Console.WriteLine("== open two settings submenus");
var settings = new NSettingsScreen();
NGame.Instance.AddChild(settings);
settings.OnSubmenuOpened();
// The second open finds the slider by its name and adds no second row.
settings.OnSubmenuOpened();
// owned: false is needed because nodes made in code have no owner, so a search limited to owned
// nodes finds nothing.
var slider = (HSlider)settings.FindChild(XCskinVoiceVolumeSettingsUiPatch.VolumeSliderName, owned: false)!;
Console.WriteLine($"the settings screen holds the voice volume control, showing {slider.Value:0.##}");

/// <summary>
/// Any character that is not a Silent will do, so player 2 never counts as the skin's target.
/// </summary>
sealed class OtherCharacter : CharacterModel
{
}
