/*
 * Decides whether this skin applies, and to which players and cards. The environment variable
 * takes precedence, then a process-wide AppDomain value; if neither is set, the caller writes this
 * skin's key there and claims the slot. Keys come from the character type name, giving
 * XCSKIN_SELECTED_SILENT and XCSKIN_ACTIVE_SILENT.
 */
using System;
using MegaCrit.Sts2.Core.Context;

namespace ChaosMod.Mechanics.Visual;

public static class XCskinTarget
{
    private static readonly string SelectedSkinEnvVar = "XCSKIN_SELECTED_" + XCskinProfile.CharacterType.Name.ToUpperInvariant();
    private static readonly string ActiveSkinAppDomainKey = "XCSKIN_ACTIVE_" + XCskinProfile.CharacterType.Name.ToUpperInvariant();

    public static bool IsActiveSkin()
    {
        var selected = Environment.GetEnvironmentVariable(SelectedSkinEnvVar);
        if (!string.IsNullOrWhiteSpace(selected))
        {
            return string.Equals(selected, XCskinProfile.ModKey, StringComparison.OrdinalIgnoreCase);
        }

        var configured = AppDomain.CurrentDomain.GetData(ActiveSkinAppDomainKey) as string;
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return string.Equals(configured, XCskinProfile.ModKey, StringComparison.OrdinalIgnoreCase);
        }

        AppDomain.CurrentDomain.SetData(ActiveSkinAppDomainKey, XCskinProfile.ModKey);
        return true;
    }

    public static bool IsTarget(object? character)
    {
        return IsActiveSkin() && character != null && XCskinProfile.CharacterType.IsInstanceOfType(character);
    }

    public static bool IsTarget(MegaCrit.Sts2.Core.Entities.Players.Player? player)
    {
        return IsTarget(player?.Character);
    }

    /// <summary>
    /// The card must pass LocalContext.IsMine before its owner's character is tested; cards it
    /// rejects return false.
    /// </summary>
    public static bool IsMineTargetCard(MegaCrit.Sts2.Core.Models.CardModel? card)
    {
        if (!IsActiveSkin() || card == null || !LocalContext.IsMine(card))
        {
            return false;
        }

        return IsTarget(card.Owner?.Character);
    }
}
