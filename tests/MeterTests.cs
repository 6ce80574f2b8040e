/*
 * Drives the plugin inside the shared World fixture. Each test deals damage with
 * Combat.DealDamage, advances frames with EngineLoop or World.Refresh, and then checks the
 * Tracker's rows or the overlay's text, visibility and placement. The plugin's settings and
 * Tracker are static and shared by the whole Game collection, so each test relies on Fresh to
 * return to a known state. The expected DPS figures fit a 10-second window of played game time.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Settings;
using Xunit;

namespace DamageMeter.Tests;

[Collection("Game")]
public class MeterTests
{
    private readonly World world;

    /// <summary>
    /// xUnit makes a new instance for every test, so Fresh runs before each one while the World
    /// itself is built only once.
    /// </summary>
    public MeterTests(World world)
    {
        this.world = world;
        world.Fresh();
    }

    [Fact]
    public void Load_BindsEverySettingPatchesTheGameAndSaysReady()
    {
        Assert.Contains("DamageMeter 1.1.1 ready.", world.LoadLog);
        // The 0.5 comes from the config file World writes before Load, so Load must have read the
        // existing value rather than only its default.
        Assert.Equal(0.5f, Plugin.BackgroundOpacity.Value);
        string config = File.ReadAllText(World.ConfigPath);
        // World's config held only BackgroundOpacity, so every other key here must have been added
        // by Load itself.
        foreach (string key in new[]
                 {
                     "Enabled", "DpsWindowSeconds", "Visible", "ShowTabWhenHidden", "ShowSpells", "ShowWhenSolo",
                     "KeepAfterRun", "MaxSpellsPerPlayer", "Position", "OffsetX", "OffsetY", "Scale",
                     "BackgroundOpacity", "ToggleKey", "SpellsKey", "ResetKey",
                 })
        {
            Assert.Contains(key + " = ", config);
        }

        Assert.NotNull(Object.FindObjectOfType<Overlay>());
        Combat.DealDamage(0, 10f, DamageSource.Other, default);
        Assert.True(Tracker.HaveData);
    }

    [Fact]
    public void Count_BySourceDuringTheRunOnly()
    {
        // Player 0 deals 200 by Fireball, 50 by the infused tornado, 30 by explosions and 20
        // otherwise, which is 300 in all. Player 1 deals 500, so player 1 sorts first.
        Combat.DealDamage(0, 100f, DamageSource.Spell, SpellType.Fireball);
        Combat.DealDamage(0, 20f, DamageSource.Other, default);
        Combat.DealDamage(0, 50f, DamageSource.InfusedTornado, default);
        Combat.DealDamage(0, 30f, DamageSource.Explosion, default);
        Combat.DealDamage(0, 100f, DamageSource.Spell, SpellType.Fireball);
        Combat.DealDamage(1, 500f, DamageSource.Spell, SpellType.Smg);
        world.Run.EndRun();
        // Damage after EndRun is not counted, so player 1's total stays 500, not 1499.
        Combat.DealDamage(1, 999f, DamageSource.Spell, SpellType.Smg);
        Tracker.HostTick();

        Assert.Equal(new ulong[] { 1, 0 }, Tracker.Rows.ConvertAll(r => r.Id));
        Assert.Equal(500, Tracker.Rows[0].Total);
        // Sources are keyed by (int)SpellType for spells and by -1, -2 and -3 for the tornado,
        // explosions and other damage, and they are listed largest first.
        Assert.Equal(new[]
        {
            new KeyValuePair<int, double>((int)SpellType.Fireball, 200),
            new KeyValuePair<int, double>(-1, 50),
            new KeyValuePair<int, double>(-2, 30),
            new KeyValuePair<int, double>(-3, 20),
        }, Tracker.Rows[1].Sources);
    }

    [Fact]
    public void Meter_ListsPlayersHighestFirstWithDpsTotalAndShare()
    {
        Assert.Contains("No damage yet.", World.Text);
        // Cleo joins mid-run. The loop runs single frames until the meter's text next changes, and
        // then her name must show in her colour: 0.25 of 255 rounds to 64, hex 40, giving #40FF40.
        World.Join(3, "Cleo", new Color(0.25f, 1f, 0.25f, 1f));
        Combat.DealDamage(3, 100f, DamageSource.Other, default);
        string before = World.Text;
        while (World.Text == before)
        {
            EngineLoop.Frame();
        }

        Assert.Contains("<color=#40FF40>Cleo</color>", World.Text);
        Tracker.Reset();
        Combat.DealDamage(0, 1000f, DamageSource.Other, default);
        Combat.DealDamage(1, 2000f, DamageSource.Other, default);
        Combat.DealDamage(5, 500f, DamageSource.Other, default);
        World.Refresh(2.4f);

        Assert.StartsWith("<b>DAMAGE</b><size=80%><color=#B8B0D0>  0:03</color></size>", World.Text);
        // After Reset the three hits total 3500. Bob's 2000 shows DPS 200, total 2.0k and share 57
        // (57.1%), Alice's 1000 shows share 29 (28.6%), and id 5, which never joined, is named
        // Player 6 with share 14.
        World.AssertInOrder(
            "<color=#4040FF>Bob</color><pos=50%>200<pos=70%>2.0k<pos=89%>57",
            "<color=#E04040>Alice</color><pos=50%>100<pos=70%>1.0k<pos=89%>29",
            ">Player 6</color><pos=50%>50<pos=70%>500<pos=89%>14");
    }

    [Fact]
    public void Spells_NamedUnderThePlayerAndSwitchedByKeyAndButton()
    {
        // The localised name replaces the spell's own, so the first line reads Fire Ball.
        LocalizationSettings.StringDatabase.Table["SpellName_Fireball"] = "Fire Ball";
        // With at most three spell lines, the three largest spells are named, and the tornado's 60
        // and the explosions' 40 merge into one "other" line of 100. Shares are out of player 0's
        // 1000.
        Plugin.MaxSpellsPerPlayer.Value = 3;
        Combat.DealDamage(0, 400f, DamageSource.Spell, SpellType.Fireball);
        Combat.DealDamage(0, 300f, DamageSource.Spell, SpellType.MagicMissile);
        Combat.DealDamage(0, 200f, DamageSource.Spell, SpellType.Smg);
        Combat.DealDamage(0, 60f, DamageSource.InfusedTornado, default);
        Combat.DealDamage(0, 40f, DamageSource.Explosion, default);
        World.Refresh();

        World.AssertInOrder(
            "   Fire Ball</color><pos=70%>400<pos=89%>40",
            "   Magic Missile</color><pos=70%>300<pos=89%>30",
            "   SMG</color><pos=70%>200<pos=89%>20",
            "   other<pos=70%>100</color>");

        // F4 turns the spell lines off. The button then reads "Spells: off", and clicking it
        // brings them back.
        EngineLoop.Press(Key.F4);
        World.Refresh();
        Assert.DoesNotContain("Fire Ball", World.Text);
        Assert.True(EngineLoop.Click("Spells: off"));
        World.Refresh();
        Assert.Contains("Fire Ball", World.Text);
    }

    [Fact]
    public void HideAndShow_ByKeyButtonAndTab()
    {
        // F3 hides the panel and leaves the tab showing, and the new Visible value is saved to the
        // config file.
        EngineLoop.Press(Key.F3);
        World.Refresh();
        Assert.False(World.PanelShown);
        Assert.True(World.TabShown);
        Assert.Contains("Visible = False", File.ReadAllText(World.ConfigPath));

        Assert.True(EngineLoop.Click("DAMAGE show"));
        World.Refresh();
        Assert.True(World.PanelShown);
        Assert.False(World.TabShown);

        // With the tab setting off, closing by the panel's X leaves nothing on screen.
        Plugin.ShowTab.Value = false;
        Assert.True(EngineLoop.Click("X"));
        World.Refresh();
        Assert.False(World.PanelShown);
        Assert.False(World.TabShown);
    }

    [Fact]
    public void Reset_ByResetKeyOnlyWhenOneIsSet()
    {
        Combat.DealDamage(0, 100f, DamageSource.Other, default);
        // ResetKey is empty after Fresh, so R does nothing until the setting names it.
        EngineLoop.Press(Key.R);
        World.Refresh();
        Assert.True(Tracker.HaveData);

        Plugin.ResetKey.Value = "R";
        EngineLoop.Press(Key.R);
        World.Refresh();
        Assert.False(Tracker.HaveData);
        Assert.Contains("No damage yet.", World.Text);
    }

    [Fact]
    public void WhenItShows_PlayingNotPausedSoloRuleAndAfterTheRun()
    {
        Combat.DealDamage(0, 100f, DamageSource.Other, default);
        // The panel hides while the shop is open or the pause menu's panel is active, and it comes
        // back once both are gone.
        world.Run.SetShopOpen(true);
        World.Refresh();
        Assert.False(World.PanelShown);
        world.Run.SetShopOpen(false);
        world.Pause.pauseMenuPanel.SetActive(true);
        World.Refresh(2.5f);
        Assert.False(World.PanelShown);
        world.Pause.pauseMenuPanel.SetActive(false);
        World.Refresh();
        Assert.True(World.PanelShown);

        Plugin.ShowWhenSolo.Value = false;
        World.Refresh();
        Assert.False(World.PanelShown);
        Plugin.ShowWhenSolo.Value = true;

        // After the run ends, the last numbers stay shown only while KeepAfterRun is on, and the
        // next StartRun clears them.
        world.Run.EndRun();
        World.Refresh();
        Assert.True(World.PanelShown);
        Assert.Contains(">Alice</color>", World.Text);
        Plugin.KeepAfterRun.Value = false;
        World.Refresh();
        Assert.False(World.PanelShown);

        world.Run.StartRun();
        World.Refresh();
        Assert.Contains("No damage yet.", World.Text);

        // Turned off, the plugin neither shows the panel nor counts damage.
        Plugin.Enabled.Value = false;
        Combat.DealDamage(0, 100f, DamageSource.Other, default);
        World.Refresh();
        Assert.False(World.PanelShown);
        Assert.False(Tracker.HaveData);
    }

    [Fact]
    public void PlaceAndLook_FromPositionOffsetsScaleAndOpacity()
    {
        Plugin.Anchor.Value = "TopRight";
        Plugin.OffsetX.Value = 30f;
        Plugin.OffsetY.Value = 40f;
        Plugin.Scale.Value = 1.5f;
        World.Refresh();
        RectTransform panel = World.Rect("Panel");
        Assert.Equal((1f, 1f, -30f, -40f, 1.5f), (panel.anchorMin.x, panel.anchorMin.y, panel.anchoredPosition.x, panel.anchoredPosition.y, panel.localScale.x));
        Assert.Equal(0.5f, World.PanelImage.color.a);

        Plugin.Anchor.Value = "BottomLeft";
        // F3 hides the panel, so the tab is the one shown and placed. BottomLeft takes the offsets
        // as positive, where TopRight negated them.
        EngineLoop.Press(Key.F3);
        World.Refresh();
        RectTransform tab = World.Rect("Tab");
        Assert.Equal((0f, 0f, 30f, 40f, 1.5f), (tab.anchorMin.x, tab.anchorMin.y, tab.anchoredPosition.x, tab.anchoredPosition.y, tab.localScale.x));

        // Fresh leaves placement and scale alone, and these settings are static, so they are set
        // back here for the tests that follow.
        Plugin.Anchor.Value = "Left";
        Plugin.OffsetX.Value = 20f;
        Plugin.OffsetY.Value = 60f;
        Plugin.Scale.Value = 1f;
    }

    [Fact]
    public void Dps_DamageOfTheWindowInPlayedGameTime()
    {
        // 100 damage, then 6 s, then 50 gives 150 over the 10 s window, which is 15. Five seconds
        // later the first hit is over 11 s old and drops out, leaving 50/10 = 5.
        Combat.DealDamage(0, 100f, DamageSource.Other, default);
        World.Refresh(6f);
        Combat.DealDamage(0, 50f, DamageSource.Other, default);
        World.Refresh();
        Assert.Equal(15, Tracker.Rows[0].Dps, 3);

        World.Refresh(5f);
        Assert.Equal(5, Tracker.Rows[0].Dps, 3);

        // Neither a timeScale of 0 nor an open shop counts as played time, so after 60 s of both
        // the 50 hit is still in the window. Five played seconds later it has left.
        Time.timeScale = 0f;
        World.Refresh(30f);
        Time.timeScale = 1f;
        world.Run.SetShopOpen(true);
        World.Refresh(30f);
        world.Run.SetShopOpen(false);
        World.Refresh();
        Assert.Equal(5, Tracker.Rows[0].Dps, 3);
        World.Refresh(5f);
        Assert.Equal(0, Tracker.Rows[0].Dps, 3);
    }

    /// <summary>
    /// 999.4 rounds to 999. Thousands show one decimal at 1234 but none at 56789, while millions
    /// and billions keep three significant figures.
    /// </summary>
    [Theory]
    [InlineData(999.4, "999")]
    [InlineData(1234, "1.2k")]
    [InlineData(56789, "57k")]
    [InlineData(1234567, "1.23M")]
    [InlineData(12345678, "12.3M")]
    [InlineData(1234567890, "1.23B")]
    public void Short_NumberFormat(double value, string expected)
    {
        Assert.Equal(expected, Overlay.Short(value));
    }
}
