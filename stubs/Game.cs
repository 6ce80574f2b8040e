// Stand-in for the game's own classes, which are not on this machine: its spells, pause menu,
// player identity, run and damage call. The names of the run and damage members are invented;
// DamageMeter's Tracker hooks them with Harmony as it would the game's.
using Unity.Netcode;
using UnityEngine;

public enum SpellType
{
    Fireball,
    Lightning,
    FrostNova,
    MagicMissile,
    Smg,
}

public enum DamageSource
{
    Spell,
    InfusedTornado,
    Explosion,
    Other,
}

public class PauseMenuManager : MonoBehaviour
{
    public GameObject pauseMenuPanel;
}

public class GameplayPlayerIdentity : NetworkBehaviour
{
    public string DisplayName;
    public Color PlayerColor;

    public string GetDisplayName()
    {
        return DisplayName;
    }
}

public class RunManager : MonoBehaviour
{
    // The run's own timer: seconds of fighting, shown by the game's HUD.
    public float runTimer;
    private bool running;
    private bool shopOpen;

    public void StartRun()
    {
        runTimer = 0f;
        running = true;
        shopOpen = false;
    }

    public void EndRun()
    {
        running = false;
    }

    public void SetShopOpen(bool open)
    {
        shopOpen = open;
    }

    private void Update()
    {
        if (running && !shopOpen)
        {
            runTimer += Time.deltaTime;
        }
    }
}

public static class Combat
{
    // Every hit on an enemy goes through here, on the server (the enemy's health is the game's).
    public static void DealDamage(ulong attackerClientId, float amount, DamageSource source, SpellType spell)
    {
    }
}
