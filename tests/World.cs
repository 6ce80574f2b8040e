/*
 * Builds the single game world that every test of the Game collection shares: a config file, the
 * plugin loaded with its console log captured, a run manager, a pause manager and two joined
 * players. Tests then drive it through Fresh and Refresh and read the overlay back by the names of
 * its RectTransform objects.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DamageMeter.Tests;

[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<World>
{
}

/// <summary>
/// BepInEx and the game around the plugin, as the example plays them: loaded once for all tests,
/// since the plugin's settings and Tracker are static.
/// </summary>
public sealed class World
{
    public const string ConfigPath = "BepInEx/config/minetro.DamageMeter.cfg";

    public World()
    {
        Directory.CreateDirectory("BepInEx/config");
        // Only BackgroundOpacity is written, so the tests can see that Load reads a set value and
        // adds every other key.
        File.WriteAllText(ConfigPath, "[Display]\nBackgroundOpacity = 0.5\n");
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        new Plugin().Load();
        Console.SetOut(console);
        LoadLog = log.ToString();

        GameObject game = new GameObject("Game");
        Run = game.AddComponent<RunManager>();
        Pause = game.AddComponent<PauseMenuManager>();
        Pause.pauseMenuPanel = new GameObject("PauseMenu");
        // Alice's red of 0.878 scales to 224, hex E0, so her name shows as #E04040.
        Join(0, "Alice", new Color(0.878f, 0.25f, 0.25f, 1f));
        Join(1, "Bob", new Color(0.25f, 0.25f, 1f, 1f));
    }

    public string LoadLog { get; }
    public RunManager Run { get; }
    public PauseMenuManager Pause { get; }

    public static string Text => Named("Text").GetComponent<TextMeshProUGUI>().text;
    public static bool PanelShown => Named("Panel").activeInHierarchy;
    public static bool TabShown => Named("Tab").activeInHierarchy;
    public static Image PanelImage => Named("Panel").GetComponent<Image>();
    public static RectTransform Rect(string name) => Named(name).GetComponent<RectTransform>();

    // Every test starts a new run with the default settings, then lets the meter refresh.
    public void Fresh()
    {
        Plugin.Enabled.Value = true;
        Plugin.Visible.Value = true;
        Plugin.ShowTab.Value = true;
        Plugin.Detailed.Value = true;
        Plugin.ShowWhenSolo.Value = true;
        Plugin.KeepAfterRun.Value = true;
        Plugin.MaxSpellsPerPlayer.Value = 8;
        // An empty ResetKey leaves resetting by key off. Fresh does not reset the position, offset
        // or scale settings.
        Plugin.ResetKey.Value = "";
        Pause.pauseMenuPanel.SetActive(false);
        Time.timeScale = 1f;
        Run.StartRun();
        Refresh();
    }

    // Each part stands in the meter's text, after the one before it.
    public static void AssertInOrder(params string[] parts)
    {
        string text = Text;
        int at = -1;
        foreach (string part in parts)
        {
            // Each search starts one past where the previous part began, so a part must begin
            // after the previous part's first character, not after its end.
            at = text.IndexOf(part, at + 1, StringComparison.Ordinal);
            Assert.True(at >= 0, $"\"{part}\" not in order in:\n{text}");
        }
    }

    public static void Refresh(float seconds = 0.5f)
    {
        // The default half second is 30 frames of 1/60 s.
        EngineLoop.Run(seconds);
    }

    public static void Join(ulong id, string name, Color color)
    {
        GameplayPlayerIdentity player = new GameObject(name).AddComponent<GameplayPlayerIdentity>();
        player.OwnerClientId = id;
        player.DisplayName = name;
        player.PlayerColor = color;
        player.IsSpawned = true;
    }

    private static GameObject Named(string name)
    {
        // Inactive objects are included so that a hidden panel or tab can still be found. First
        // throws when no object has the name.
        return UnityEngine.Object.FindObjectsOfType<RectTransform>(true).First(t => t.gameObject.name == name).gameObject;
    }
}
