using Godot;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Nodes.Screens.Settings;

namespace ChaosMod.Mechanics.Voice;

/// <summary>
/// Adds a voice volume row, a label and a 0 to 1 slider, to the settings screen; the slider's name
/// marks it, so later submenu opens find it and add nothing.
/// </summary>
public static class XCskinVoiceVolumeSettingsUiPatch
{
    public const string VolumeSliderName = "XCskinVoiceVolumeSlider";

    public static void TryInject(NSettingsScreen screen, string hookName)
    {
        if (screen.FindChild(VolumeSliderName, owned: false) != null)
        {
            return;
        }

        var row = new HBoxContainer();
        row.AddChild(new Label { Text = "Voice Volume" });
        var slider = new HSlider
        {
            Name = VolumeSliderName,
            MinValue = 0,
            MaxValue = 1,
            Step = 0.01,
            Value = XCskinVoicePlayer.VoiceVolume,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        // Subscribed after the initial value, so showing the setting does not write it back.
        slider.ValueChanged += value => XCskinVoicePlayer.SetVoiceVolume((float)value, persist: true);
        row.AddChild(slider);
        screen.AddChildSafely(row);
        Log.Info("[XCskin_skin00] Voice volume control injected via " + hookName);
    }
}
