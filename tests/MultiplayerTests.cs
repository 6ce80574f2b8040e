/*
 * Runs the meter first as host and then as client in one process. The client must show the numbers
 * the host sent, not its own count, and a client that hears nothing from its host must say so
 * after a while. Each test starts without the DamageMeter.msg file and shuts the network singleton
 * down afterwards.
 */
using System;
using System.IO;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace DamageMeter.Tests;

[Collection("Game")]
public sealed class MultiplayerTests : IDisposable
{
    private readonly World world;

    public MultiplayerTests(World world)
    {
        this.world = world;
        File.Delete("DamageMeter.msg");
        world.Fresh();
    }

    public void Dispose()
    {
        NetworkManager.Singleton.Shutdown();
    }

    [Fact]
    public void Client_ShowsTheNumbersTheHostSent()
    {
        NetworkManager host = new GameObject("Host").AddComponent<NetworkManager>();
        host.StartHost();
        host.ConnectedClientsIds.Add(1);
        world.Run.StartRun();
        Combat.DealDamage(0, 1200f, DamageSource.Spell, SpellType.Fireball);
        Combat.DealDamage(1, 800f, DamageSource.Explosion, default);
        World.Refresh();
        host.Shutdown();

        new GameObject("Client").AddComponent<NetworkManager>().StartClient();
        world.Run.StartRun();
        World.Refresh();
        // Damage counted on the client itself is not shown; Bob's row still reads the host's 800.
        Combat.DealDamage(1, 5000f, DamageSource.Other, default);
        World.Refresh();

        // Shares come from the host's 2000 total: 1200 is 60 and 800 is 40. Each spell line is 100
        // because it holds all of its player's damage.
        World.AssertInOrder(
            ">Alice</color><pos=50%>120<pos=70%>1.2k<pos=89%>60",
            "   Fireball</color><pos=70%>1.2k<pos=89%>100",
            ">Bob</color><pos=50%>80<pos=70%>800<pos=89%>40",
            "   Explosions</color><pos=70%>800<pos=89%>100");
    }

    [Fact]
    public void Client_WithoutNumbersFromItsHost_SaysSoOnceTheRunIs15sOld()
    {
        new GameObject("Client").AddComponent<NetworkManager>().StartClient();
        world.Run.StartRun();
        World.Refresh(14f);
        Assert.Contains("No damage yet.", World.Text);
        World.Refresh(2f);
        Assert.Contains("No numbers from the host yet. The host needs DamageMeter too.", World.Text);
    }
}
