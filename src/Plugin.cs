/*
 * BepInEx IL2CPP entry point for the meter. Load binds all settings to static ConfigEntry fields
 * that other classes read live, applies the Harmony patches declared on Tracker, then adds the
 * Overlay component. Binding comes first because Overlay's Update dereferences these fields on its
 * first frame. Row is the per-player record of damage totals and per-source amounts that
 * Overlay.Compose renders.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using System.Collections.Generic;
using UnityEngine;

namespace DamageMeter;

/// <summary>
/// Guid, Name and Version identify the plugin to BepInEx; Guid also names the Harmony instance.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public class Plugin : BasePlugin
{
    public const string Guid = "minetro.DamageMeter";
    public const string Name = "DamageMeter";
    public const string Version = "1.1.1";

    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> Visible;
    internal static ConfigEntry<bool> ShowTab;
    internal static ConfigEntry<bool> Detailed;
    internal static ConfigEntry<bool> ShowWhenSolo;
    internal static ConfigEntry<bool> KeepAfterRun;
    internal static ConfigEntry<int> DpsWindowSeconds;
    internal static ConfigEntry<int> MaxSpellsPerPlayer;
    internal static ConfigEntry<string> ToggleKey;
    internal static ConfigEntry<string> DetailKey;
    internal static ConfigEntry<string> ResetKey;
    internal static ConfigEntry<string> Anchor;
    internal static ConfigEntry<float> OffsetX;
    internal static ConfigEntry<float> OffsetY;
    internal static ConfigEntry<float> Scale;
    internal static ConfigEntry<float> BackgroundOpacity;

    public override void Load()
    {
        Log = base.Log;
        Enabled = Config.Bind("General", "Enabled", true, "Count damage and show the meter.");
        // BepInEx keeps the value within 1–60 seconds.
        DpsWindowSeconds = Config.Bind("General", "DpsWindowSeconds", 10,
            new ConfigDescription(
                "DPS is the damage of the last this-many seconds (game time, so shops and pauses don't count).",
                new AcceptableValueRange<int>(1, 60)));

        Visible = Config.Bind("Display", "Visible", true, "Show the meter (the toggle key flips this).");
        ShowTab = Config.Bind("Display", "ShowTabWhenHidden", true,
            "When the meter is hidden, leave a small DAMAGE tab you can click to bring it back.");
        Detailed = Config.Bind("Display", "ShowSpells", true,
            "Show each player's damage per spell (the detail key flips this).");
        ShowWhenSolo = Config.Bind("Display", "ShowWhenSolo", true, "Show the meter in single player too.");
        KeepAfterRun = Config.Bind("Display", "KeepAfterRun", true,
            "Keep showing the last run's numbers after it ends, until the next run starts.");
        // Overlay clamps this to 1–20 again before using it.
        MaxSpellsPerPlayer = Config.Bind("Display", "MaxSpellsPerPlayer", 8,
            new ConfigDescription(
                "Spell lines per player in the detailed view; the rest are summed as \"other\".",
                new AcceptableValueRange<int>(1, 20)));

        // Only these names are accepted; Overlay.Place maps "Left" through its default case.
        Anchor = Config.Bind("Display", "Position", "Left",
            new ConfigDescription(
                "Screen edge or corner for the meter.",
                new AcceptableValueList<string>(
                    "Left", "Right", "TopLeft", "TopRight", "BottomLeft", "BottomRight")));
        // Units are those of the 1920x1080 reference canvas, and Place flips the sign for
        // right-side anchors.
        OffsetX = Config.Bind("Display", "OffsetX", 20f,
            "Distance from the left/right edge (at 1080p).");
        OffsetY = Config.Bind("Display", "OffsetY", 60f,
            "Distance from the top/bottom edge, or up from the middle for Left/Right (at 1080p).");
        Scale = Config.Bind("Display", "Scale", 1f,
            new ConfigDescription(
                "Size of the meter.",
                new AcceptableValueRange<float>(0.5f, 2.5f)));
        BackgroundOpacity = Config.Bind("Display", "BackgroundOpacity", 0.7f,
            new ConfigDescription(
                "0 = no background.",
                new AcceptableValueRange<float>(0f, 1f)));

        ToggleKey = Config.Bind("Keys", "ToggleKey", "F3", "Show or hide the meter (Unity Input System key name).");
        DetailKey = Config.Bind("Keys", "SpellsKey", "F4", "Switch the per-spell lines on or off.");
        // The empty default makes Overlay.Pressed return false, so no reset key is bound.
        ResetKey = Config.Bind("Keys", "ResetKey", "", "Optional key to reset the numbers mid-run (host). Empty = no key.");

        // Patches only the Harmony-annotated methods declared on Tracker.
        new HarmonyLib.Harmony(Guid).PatchAll(typeof(Tracker));
        // Adds Overlay as a live MonoBehaviour, so its Update runs every frame from here on.
        AddComponent<Overlay>();
        Log.LogInfo($"{Name} {Version} ready.");
    }
}

/// <summary>
/// One player's line in the meter: Overlay.Compose reads Id, Color, Total and Dps, and lists
/// Sources under it.
/// </summary>
internal sealed class Row
{
    /// <summary>
    /// Network client id; Overlay looks up names and colours by it.
    /// </summary>
    public ulong Id;
    /// <summary>
    /// Used only when no identity colour has been scanned for this player.
    /// </summary>
    public Color Color = Color.white;
    public double Total;
    public double Dps;

    /// <summary>
    /// Key is a spell id or a negative bucket (-1, -2, -3); value is damage. List order is display
    /// order.
    /// </summary>
    public readonly List<KeyValuePair<int, double>> Sources = new();
}
