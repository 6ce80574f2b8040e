/*
 * Drives the plugin from a script read on standard input. Main loads the plugin, builds one game
 * object that carries the run and pause-menu components with the menu hidden, and then reads lines
 * until input ends. Each line is split into words and handed to Play, which maps the first word to
 * one action on the run, the network, the string table, the engine loop or the pause state. Blank
 * lines and lines starting with '#' are passed over silently, and unknown or unreadable commands
 * are reported and skipped. Show prints the meter's panel, tab and text, looked up by object name.
 */
using System;
using System.Globalization;
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Settings;

namespace DamageMeter.Example;

/// <summary>
/// Plays BepInEx and the game around the plugin: loads it as BepInEx does, then plays the
/// commands read from standard input, one a line, on the stand-ins (see README).
/// </summary>
internal static class Program
{
    // A key or a click is followed by a quarter second of frames: one refresh of the meter.
    private const float Refresh = 0.25f;

    /// <summary>
    /// Set once by Main before any command is read; the start, shop, fight, end, pause and resume
    /// commands all act on these two components.
    /// </summary>
    private static RunManager run;
    private static PauseMenuManager pause;

    private static void Main()
    {
        new Plugin().Load();
        GameObject game = new GameObject("Game");
        run = game.AddComponent<RunManager>();
        pause = game.AddComponent<PauseMenuManager>();
        pause.pauseMenuPanel = new GameObject("PauseMenu");
        pause.pauseMenuPanel.SetActive(false);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // A null separator splits on any whitespace, and RemoveEmptyEntries drops runs of
            // spaces, so "hit  1 fireball 10" gives four words.
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#"))
            {
                continue;
            }

            // Only the listed exceptions skip the line: a bad number or hex colour (Format), a
            // missing word (IndexOutOfRange), or an unknown spell or key name from Enum.Parse
            // (Argument). Anything else still ends the program.
            try
            {
                if (!Play(words))
                {
                    Console.WriteLine($"? can't read \"{line}\": skipped");
                }
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException or OverflowException or ArgumentException)
            {
                Console.WriteLine($"? can't read \"{line}\": skipped");
            }
        }
    }

    private static bool Play(string[] w)
    {
        // The words after the command, joined again with single spaces; click uses this as the
        // button's caption.
        string rest = string.Join(" ", w.Skip(1));
        switch (w[0].ToLowerInvariant())
        {
            case "join":
                GameplayPlayerIdentity player = new GameObject("Player").AddComponent<GameplayPlayerIdentity>();
                player.OwnerClientId = ulong.Parse(w[1]);
                player.DisplayName = w[2];
                // The colour is optional hex, with any leading '#' removed. For example, "#FF8000"
                // gives 0xFF8000, so the shifts below give R 255/255 = 1, G 128/255 ≈ 0.50 and B
                // 0. Without a fourth word the player is white.
                int rgb = w.Length > 3 ? Convert.ToInt32(w[3].TrimStart('#'), 16) : 0xFFFFFF;
                player.PlayerColor = new Color((rgb >> 16) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f, 1f);
                player.IsSpawned = true;
                // Only a running host adds the id to its connected list, which is what lets
                // Tracker count more than the host's own 0 and start sending. A join before "host"
                // is never added.
                if (NetworkManager.Singleton is { IsServer: true } server)
                {
                    server.ConnectedClientsIds.Add(player.OwnerClientId);
                }

                return true;
            case "host":
                // Each host or client command makes a new NetworkManager, which becomes Singleton
                // in place of any earlier one.
                new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
                return true;
            case "client":
                new GameObject("NetworkManager").AddComponent<NetworkManager>().StartClient();
                return true;
            case "text":
                // Everything after the key is the text, so "text key" with nothing after it stores
                // an empty string.
                LocalizationSettings.StringDatabase.Table[w[1]] = string.Join(" ", w.Skip(2));
                return true;
            case "start":
                run.StartRun();
                return true;
            case "shop":
                run.SetShopOpen(true);
                return true;
            case "fight":
                run.SetShopOpen(false);
                return true;
            case "end":
                run.EndRun();
                return true;
            case "hit":
                // Any word other than tornado, explosion or other is taken as a spell name and
                // parsed without regard to case, so a misspelt spell skips the line.
                DamageSource source = w[2].ToLowerInvariant() switch
                {
                    "tornado" => DamageSource.InfusedTornado,
                    "explosion" => DamageSource.Explosion,
                    "other" => DamageSource.Other,
                    _ => DamageSource.Spell,
                };
                // Non-spell sources get the enum's default value, which Tracker does not use for
                // them.
                SpellType spell = source == DamageSource.Spell ? Enum.Parse<SpellType>(w[2], true) : default;
                // Invariant culture makes "12.5" read the same whatever the machine's locale.
                Combat.DealDamage(ulong.Parse(w[1]), float.Parse(w[3], CultureInfo.InvariantCulture), source, spell);
                return true;
            case "wait":
                EngineLoop.Run(float.Parse(w[1], CultureInfo.InvariantCulture));
                return true;
            case "key":
                EngineLoop.Press(Enum.Parse<Key>(w[1], true));
                EngineLoop.Run(Refresh);
                return true;
            case "click":
                // A caption with no match is only reported: the line still counts as read, and the
                // frames below still run.
                if (!EngineLoop.Click(rest))
                {
                    Console.WriteLine($"no shown button reads \"{rest}\"");
                }

                EngineLoop.Run(Refresh);
                return true;
            case "pause":
                // Sets both the menu panel and the time scale, as a pause would; resume puts both
                // back to the state Main started with.
                pause.pauseMenuPanel.SetActive(true);
                Time.timeScale = 0f;
                return true;
            case "resume":
                pause.pauseMenuPanel.SetActive(false);
                Time.timeScale = 1f;
                return true;
            case "show":
                Show();
                return true;
            default:
                return false;
        }
    }

    // What the meter puts on screen: its panel, its tab and the panel's text as set.
    private static void Show()
    {
        // The names "Panel", "Tab" and "Text" are taken to belong only to the meter, because Named
        // returns the first match.
        RectTransform panel = Named("Panel");
        RectTransform tab = Named("Tab");
        // Only the panel is checked, on the expectation that the tab and text are built along with
        // it.
        if (panel == null)
        {
            Console.WriteLine("meter: not built yet (nothing shown)");
            return;
        }

        // Invariant formatting prints the vectors and numbers with '.' decimals; scale keeps up to
        // two decimals (0.75) and size up to one.
        Console.WriteLine(FormattableString.Invariant(
            $"panel: {(panel.gameObject.activeInHierarchy ? "shown" : "hidden")}, anchor {panel.anchorMin}, position {panel.anchoredPosition}, scale {panel.localScale.x:0.##}, size {panel.sizeDelta.x:0.#} x {panel.sizeDelta.y:0.#}"));
        Console.WriteLine($"tab: {(tab.gameObject.activeInHierarchy ? "shown" : "hidden")}");
        // Text is printed only when the panel and all of its parents are active.
        if (panel.gameObject.activeInHierarchy)
        {
            Console.WriteLine(Named("Text").gameObject.GetComponent<TextMeshProUGUI>().text);
        }
    }

    private static RectTransform Named(string name)
    {
        // The true argument includes inactive objects, so a hidden panel is still found and
        // reported as hidden rather than as not built.
        return UnityEngine.Object.FindObjectsOfType<RectTransform>(true).FirstOrDefault(t => t.gameObject.name == name);
    }
}
