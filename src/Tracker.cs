/*
 * Counts each player's damage during a run, broken down by source, and ranks the players. Harmony
 * postfixes on the run manager's start, end, shop and Update methods and on the damage call change
 * shared static state. HostTick advances the playing clock, sorts the rows, computes DPS over a
 * sliding window and, on a host with other players, sends the rows as a named message. On a joined
 * client nothing is counted here: HostTick registers a receive handler once per network manager,
 * and Receive replaces Rows with the host's numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace DamageMeter;

/// <summary>
/// The counting: Harmony patches on the game's run and damage call feed each player's damage by
/// source. Counted on the host, or where no network is listening; the host sends its numbers to
/// the joined players, whose meters show them.
/// </summary>
internal static class Tracker
{
    private const string MessageName = "DamageMeter";

    /// <summary>
    /// Receive swaps in a new list rather than filling this one, so anything holding the old list
    /// keeps stale rows. After HostTick the rows are ordered by total, highest first.
    /// </summary>
    internal static List<Row> Rows = new();
    internal static bool InRun;
    /// <summary>
    /// RunSeconds is counted by Advance; GameRunSeconds copies the game's own runTimer on each
    /// Update; RunStartedUnscaled is the unscaled clock at the start, which pauses do not stop.
    /// </summary>
    internal static float RunSeconds;
    internal static float GameRunSeconds;
    internal static float RunStartedUnscaled;

    private static bool inShop;
    /// <summary>
    /// Time.time at the last Advance. Each Advance adds the gap since then only while Playing and
    /// then moves this forward, so gaps spent in the shop or outside a run are dropped.
    /// </summary>
    private static float lastTime;

    // The hits of the DPS window: when (in RunSeconds), by whom, how much.
    private static readonly List<(float At, ulong Id, double Amount)> recent = new();

    // Held static, as Overlay's click listeners are: the handler must outlive its setup.
    private static CustomMessagingManager.HandleNamedMessageDelegate receiveAct;
    /// <summary>
    /// The manager whose messaging holds the handler; a new manager (a second host or client) gets
    /// it registered again.
    /// </summary>
    private static NetworkManager registeredWith;

    internal static bool Playing => InRun && !inShop;

    internal static bool HaveData => Rows.Count > 0;

    /// <summary>
    /// The host's own id 0 is in this list, so more than 1 means at least one other player.
    /// </summary>
    internal static int ClientCount(NetworkManager net)
    {
        return net.ConnectedClientsIds.Count;
    }

    /// <summary>
    /// Clears only the counts and the DPS window; RunStarted resets the clocks.
    /// </summary>
    internal static void Reset()
    {
        Rows.Clear();
        recent.Clear();
    }

    internal static void HostTick()
    {
        Advance();
        NetworkManager net = NetworkManager.Singleton;
        // A client returns here every tick, skipping sorting and DPS, because its rows arrive
        // already sorted and with DPS from the host.
        if (Joined(net))
        {
            if (net != registeredWith)
            {
                registeredWith = net;
                // ??= converts the delegate only once and reuses it for any later manager.
                receiveAct ??= DelegateSupport.ConvertDelegate<CustomMessagingManager.HandleNamedMessageDelegate>(
                    (Action<ulong, FastBufferReader>)Receive);
                net.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, receiveAct);
            }

            return;
        }

        float window = Plugin.DpsWindowSeconds.Value;
        // Drops hits older than the window: with a 5 s window at RunSeconds 12, hits before 7 go.
        recent.RemoveAll(h => h.At < RunSeconds - window);
        Rows.Sort((a, b) => b.Total.CompareTo(a.Total));
        foreach (Row r in Rows)
        {
            // DPS is the window's damage over the full window length: 100 and 50 within 5 s give
            // 30. At RunSeconds 2, 100 damage gives 20, because the divisor stays the full window.
            r.Dps = recent.Where(h => h.Id == r.Id).Sum(h => h.Amount) / window;
            r.Sources.Sort((a, b) => b.Value.CompareTo(a.Value));
        }

        // With no listening network (single player) nothing is sent, and the counts are only shown
        // locally.
        if (net != null && net.IsListening && ClientCount(net) > 1)
        {
            Send(net);
        }
    }

    // Each row: id, total, DPS, then its sources (key, damage).
    private static void Send(NetworkManager net)
    {
        // Receive reads back in exactly this order and with these types, so a change to one must
        // be made to the other.
        using var writer = new FastBufferWriter(1024, Allocator.Temp, 65536);
        writer.WriteValueSafe(Rows.Count);
        foreach (Row r in Rows)
        {
            writer.WriteValueSafe(r.Id);
            writer.WriteValueSafe(r.Total);
            writer.WriteValueSafe(r.Dps);
            writer.WriteValueSafe(r.Sources.Count);
            foreach (KeyValuePair<int, double> s in r.Sources)
            {
                writer.WriteValueSafe(s.Key);
                writer.WriteValueSafe(s.Value);
            }
        }

        net.CustomMessagingManager.SendNamedMessageToAll(MessageName, writer);
    }

    private static void Receive(ulong sender, FastBufferReader reader)
    {
        var rows = new List<Row>();
        // The sender is not checked. The whole list is built before it is assigned, so Rows is
        // never seen half-filled.
        reader.ReadValueSafe(out int count);
        for (int i = 0; i < count; i++)
        {
            var row = new Row();
            reader.ReadValueSafe(out row.Id);
            reader.ReadValueSafe(out row.Total);
            reader.ReadValueSafe(out row.Dps);
            reader.ReadValueSafe(out int sources);
            for (int j = 0; j < sources; j++)
            {
                reader.ReadValueSafe(out int key);
                reader.ReadValueSafe(out double damage);
                row.Sources.Add(new KeyValuePair<int, double>(key, damage));
            }

            rows.Add(row);
        }

        Rows = rows;
    }

    // RunSeconds counts game time while playing: Time.time stops in a pause, and the shop is left out.
    private static void Advance()
    {
        if (Playing)
        {
            RunSeconds += Time.time - lastTime;
        }

        lastTime = Time.time;
    }

    private static bool Joined(NetworkManager net)
    {
        // Listening without being the server means this instance joined someone else's game.
        return net != null && net.IsListening && !net.IsServer;
    }

    [HarmonyPatch(typeof(RunManager), nameof(RunManager.StartRun))]
    [HarmonyPostfix]
    private static void RunStarted()
    {
        Reset();
        InRun = true;
        inShop = false;
        RunSeconds = 0f;
        GameRunSeconds = 0f;
        RunStartedUnscaled = Time.unscaledTime;
        // Starting from the current Time.time keeps time spent before the run out of the first
        // Advance.
        lastTime = Time.time;
    }

    [HarmonyPatch(typeof(RunManager), nameof(RunManager.EndRun))]
    [HarmonyPostfix]
    private static void RunEnded()
    {
        // Advance runs while InRun is still true, so the stretch up to the end is counted.
        Advance();
        InRun = false;
    }

    [HarmonyPatch(typeof(RunManager), nameof(RunManager.SetShopOpen))]
    [HarmonyPostfix]
    private static void ShopChanged(bool open)
    {
        // Advance runs before inShop changes, so time up to opening the shop counts as play and
        // time inside it does not.
        Advance();
        inShop = open;
    }

    [HarmonyPatch(typeof(RunManager), "Update")]
    [HarmonyPostfix]
    private static void TimerTicked(RunManager __instance)
    {
        if (InRun)
        {
            // Copied only during a run, so the last value stays after EndRun.
            GameRunSeconds = __instance.runTimer;
        }
    }

    [HarmonyPatch(typeof(Combat), nameof(Combat.DealDamage))]
    [HarmonyPostfix]
    private static void DamageDealt(ulong attackerClientId, float amount, DamageSource source, SpellType spell)
    {
        // Damage is skipped when the meter is disabled, outside a run, or on a joined client. Hits
        // while the shop is open still count, since only InRun is checked.
        if (!Plugin.Enabled.Value || !InRun || Joined(NetworkManager.Singleton))
        {
            return;
        }

        // Spells use their SpellType value as the key; tornado, explosion and any other source get
        // -1, -2 and -3.
        int key = source switch
        {
            DamageSource.Spell => (int)spell,
            DamageSource.InfusedTornado => -1,
            DamageSource.Explosion => -2,
            _ => -3,
        };
        // Brings RunSeconds up to date, so the hit is stamped with the current playing time.
        Advance();
        Row row = Rows.Find(r => r.Id == attackerClientId);
        if (row == null)
        {
            row = new Row { Id = attackerClientId };
            Rows.Add(row);
        }

        row.Total += amount;
        // KeyValuePair cannot be changed in place, so an existing source is replaced by a summed
        // pair: 40 already there plus a 10 hit gives 50.
        int i = row.Sources.FindIndex(s => s.Key == key);
        if (i >= 0)
        {
            row.Sources[i] = new KeyValuePair<int, double>(key, row.Sources[i].Value + amount);
        }
        else
        {
            row.Sources.Add(new KeyValuePair<int, double>(key, amount));
        }

        // Kept for the DPS window; HostTick trims entries once they are older than the window.
        recent.Add((RunSeconds, attackerClientId, amount));
    }
}
