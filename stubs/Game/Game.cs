// Stand-in for the game that loads the mod, in the game's namespaces, written from the mod's calls
// alone: the hooks do nothing but give the mod's patches a place to run, and the host sets the
// local player's id.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Godot;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.ValueProps;

namespace MegaCrit.Sts2.Core.Logging
{
    public static class Log
    {
        public static void Info(string message) => System.Console.WriteLine("[INFO] " + message);

        public static void Warn(string message) => System.Console.WriteLine("[WARN] " + message);
    }
}

namespace MegaCrit.Sts2.Core.Hooks
{
    /// <summary>
    /// Not inlined, so a patch on any of them holds.
    /// </summary>
    public static class Hook
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Task BeforeCombatStart(IRunState runState, object? combatState) => Task.CompletedTask;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Task AfterCombatVictory(IRunState runState, object? combatState, CombatRoom room) => Task.CompletedTask;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Task AfterDamageReceived(PlayerChoiceContext choiceContext, IRunState runState, object? combatState,
            Creature target, DamageResult result, ValueProp props, Creature? dealer, CardModel? cardSource) => Task.CompletedTask;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Task AfterDeath(IRunState runState, object? combatState, Creature creature, bool wasRemovalPrevented,
            float deathAnimLength) => Task.CompletedTask;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Task AfterRoomEntered(IRunState runState, AbstractRoom room) => Task.CompletedTask;
    }
}

namespace MegaCrit.Sts2.Core.Context
{
    public static class LocalContext
    {
        /// <summary>
        /// The local player's id, set by the host.
        /// </summary>
        public static ulong? NetId { get; set; }

        public static Player? GetMe(IRunState runState) => runState.Players.FirstOrDefault(player => player.NetId == NetId);

        public static bool IsMe(Creature creature) => creature.Player?.NetId == NetId;

        public static bool IsMine(CardModel card) => card.Owner?.NetId == NetId;
    }
}

namespace MegaCrit.Sts2.Core.Runs
{
    public interface IRunState
    {
        IReadOnlyList<Player> Players { get; }
    }

    public sealed class RunState(IReadOnlyList<Player> players) : IRunState
    {
        public IReadOnlyList<Player> Players { get; } = players;
    }
}

namespace MegaCrit.Sts2.Core.Entities.Players
{
    public sealed class Player(ulong netId, CharacterModel character)
    {
        public ulong NetId { get; } = netId;
        public CharacterModel Character { get; } = character;
    }
}

namespace MegaCrit.Sts2.Core.Entities.Creatures
{
    public sealed class Creature(Player? player)
    {
        public Player? Player { get; } = player;
        public bool IsPlayer => Player != null;
    }

    public sealed class DamageResult(int unblockedDamage, int overkillDamage)
    {
        public int UnblockedDamage { get; } = unblockedDamage;
        public int OverkillDamage { get; } = overkillDamage;
    }
}

namespace MegaCrit.Sts2.Core.Models
{
    public abstract class CharacterModel
    {
    }

    public class CardModel
    {
        public Player? Owner { get; set; }
    }
}

namespace MegaCrit.Sts2.Core.Models.Characters
{
    public sealed class Silent : CharacterModel
    {
    }
}

namespace MegaCrit.Sts2.Core.Rooms
{
    public enum RoomType
    {
        Monster,
        RestSite,
    }

    public abstract class AbstractRoom
    {
        public abstract RoomType RoomType { get; }
    }

    public class CombatRoom : AbstractRoom
    {
        public override RoomType RoomType => RoomType.Monster;
    }

    public class RestSiteRoom : AbstractRoom
    {
        public override RoomType RoomType => RoomType.RestSite;
    }
}

namespace MegaCrit.Sts2.Core.ValueProps
{
    public enum ValueProp
    {
        None,
    }
}

namespace MegaCrit.Sts2.Core.GameActions.Multiplayer
{
    public class PlayerChoiceContext
    {
    }
}

namespace MegaCrit.Sts2.Core.Nodes
{
    public class NGame : Control
    {
        public static NGame? Instance { get; set; }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Rooms
{
    public class NCombatRoom : Control
    {
        public static NCombatRoom? Instance { get; set; }

        public Control? Ui { get; set; }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Screens.Settings
{
    public class NSettingsScreen : Control
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSubmenuOpened()
        {
        }
    }
}

namespace MegaCrit.Sts2.Core.Helpers
{
    public static class NodeHelpers
    {
        /// <summary>
        /// Adds only when both nodes are still valid.
        /// </summary>
        public static void AddChildSafely(this Node parent, Node child)
        {
            if (GodotObject.IsInstanceValid(parent) && GodotObject.IsInstanceValid(child))
            {
                parent.AddChild(child);
            }
        }

        public static void QueueFreeSafely(this Node node)
        {
            if (GodotObject.IsInstanceValid(node))
            {
                node.QueueFree();
            }
        }
    }
}
