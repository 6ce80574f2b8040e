/*
 * Draws a damage table on a screen-space canvas that is built at runtime and refreshed from
 * Tracker's rows at most four times a second. Update reads hotkeys every frame. On each refresh it
 * decides whether the panel, a small "show" tab, or neither should be active. Build creates the
 * canvas, panel, buttons and tab once, and again if the panel is collected. Place positions them
 * from config, and Compose renders the rich text whose measured height resizes the panel. Player
 * names, colours, the pause menu and localized spell names come from throttled scans and are kept
 * in static caches.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using Unity;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.UI;
using Keyboard = UnityEngine.InputSystem.Keyboard;

namespace DamageMeter;

/// <summary>
/// The meter on a runtime-created UI canvas.
/// </summary>
public class Overlay : MonoBehaviour
{
    /// <summary>
    /// Panel width in canvas units at the 1920x1080 reference resolution; the text area is 20 units
    /// narrower.
    /// </summary>
    private const float Width = 330f;
    /// <summary>
    /// Space above the text that is kept clear for the buttons; it is added to the panel height,
    /// and the text is shifted down by half of it.
    /// </summary>
    private const float HeaderHeight = 22f;

    private GameObject canvasGo;
    private GameObject panel;
    private GameObject tab;
    private RectTransform panelRt;
    private RectTransform textRt;
    private TextMeshProUGUI text;
    private TextMeshProUGUI spellsLabel;
    /// <summary>
    /// Deadline in unscaled time, so refreshes keep running while the game's timeScale is zero.
    /// </summary>
    private float nextRefresh;
    /// <summary>
    /// Last composed string. The label and the sizes are rewritten only when it changes, and Build
    /// clears it so a fresh panel gets sized.
    /// </summary>
    private string lastText = "";
    /// <summary>
    /// Limits Update's error logging to one message per 10 seconds.
    /// </summary>
    private float nextErrorLog;

    // Held statics: a click listener stops firing once its Il2Cpp trampoline is
    // collected, and this runs from one-time setup.
    private static UnityAction hideAct;
    private static UnityAction showAct;
    private static UnityAction spellsAct;

    /// <summary>
    /// Native-pointer constructor that Il2CppInterop needs to wrap an injected MonoBehaviour.
    /// </summary>
    public Overlay(IntPtr ptr)
        : base(ptr)
    {
    }

    /// <summary>
    /// Localization results keyed by "SpellName_" plus the spell id; only successful lookups are
    /// stored, so misses are looked up again on each call.
    /// </summary>
    private static readonly Dictionary<string, string> nameCache = new();
    /// <summary>
    /// Client id to display name, filled by PlayerName's scans; entries are never removed.
    /// </summary>
    private static readonly Dictionary<ulong, string> playerNames = new();
    private static readonly Dictionary<ulong, Color> playerColors = new();
    /// <summary>
    /// Unscaled time of the next periodic identity scan.
    /// </summary>
    private static float nextNameScan;
    /// <summary>
    /// Cached pause menu; nextPauseLookup limits FindObjectOfType to one search per 2 s while none
    /// is cached.
    /// </summary>
    private static PauseMenuManager pauseMenu;
    private static float nextPauseLookup;

    /// <summary>
    /// Colour from the last identity scan, otherwise the colour the row carries.
    /// </summary>
    private static Color PlayerColor(ulong id, Color fallback)
    {
        return playerColors.TryGetValue(id, out Color c) ? c : fallback;
    }

    /// <summary>
    /// Hotkeys are read before the throttle because wasPressedThisFrame is true for a single frame,
    /// and a press would be missed on throttled frames.
    /// </summary>
    private void Update()
    {
        try
        {
            if (Pressed(Plugin.ToggleKey.Value))
            {
                Plugin.Visible.Value = !Plugin.Visible.Value;
            }

            if (Pressed(Plugin.DetailKey.Value))
            {
                Plugin.Detailed.Value = !Plugin.Detailed.Value;
            }

            if (Pressed(Plugin.ResetKey.Value))
            {
                Tracker.Reset();
            }

            if (Time.unscaledTime < nextRefresh)
            {
                return;
            }

            nextRefresh = Time.unscaledTime + 0.25f;

            // Runs on the same 0.25 s cadence, before any visibility check, so it still runs while
            // the meter ends up hidden.
            Tracker.HostTick();

            // Shown during play, or between runs when data is left and KeepAfterRun is on.
            bool show = Plugin.Enabled.Value &&
                        (Tracker.Playing ||
                         (!Tracker.InRun && Tracker.HaveData && Plugin.KeepAfterRun.Value));
            if (show && !Plugin.ShowWhenSolo.Value && IsSolo())
            {
                show = false;
            }

            if (show && PauseMenuOpen())
            {
                show = false;
            }

            // The panel needs the user's Visible flag; the tab appears only when the user hid the
            // meter. For example, show true, Visible false and ShowTab true gives the tab alone.
            bool visible = show && Plugin.Visible.Value;
            bool showTab = show && !Plugin.Visible.Value && Plugin.ShowTab.Value;

            if (!visible && !showTab)
            {
                // WasCollected guards against UI objects whose native side is already gone.
                if (panel != null && !panel.WasCollected && panel.activeSelf)
                {
                    panel.SetActive(false);
                }

                if (tab != null && !tab.WasCollected && tab.activeSelf)
                {
                    tab.SetActive(false);
                }

                return;
            }

            // False means no font could be found yet, so the next refresh tries again.
            if (!Build())
            {
                return;
            }

            Place();
            if (tab.activeSelf != showTab)
            {
                tab.SetActive(showTab);
            }

            if (!visible)
            {
                if (panel.activeSelf)
                {
                    panel.SetActive(false);
                }

                return;
            }

            // Set on every refresh so the label follows both the hotkey and the button.
            spellsLabel.text = Plugin.Detailed.Value ? "Spells: on" : "Spells: off";

            string content = Compose();
            // Skips TextMeshPro relayout and resizing when nothing changed.
            if (content != lastText)
            {
                lastText = content;
                text.text = content;
                // Measure the full content height so the panel fits the players.
                float h = 0f;
                try
                {
                    // Asks for the height needed at the text area's width.
                    h = text.GetPreferredValues(content, Width - 20f, 0f).y;
                }
                catch
                {
                    /* replaced font / odd layout — fall back below */
                }

                // Fallback of 18 units per line; for example, 5 lines give 90.
                if (h <= 0f)
                {
                    h = content.Split('\n').Length * 18f;
                }

                // Panel height is text height plus 16 of padding plus the header; for example, h =
                // 90 gives 128.
                panelRt.sizeDelta = new Vector2(Width, h + 16f + HeaderHeight);
                textRt.sizeDelta = new Vector2(Width - 20f, h + 4f);
                // Both rects are centred in the panel, so moving the text down by half the header
                // leaves the header strip clear for the buttons.
                textRt.anchoredPosition = new Vector2(0f, -HeaderHeight / 2f);
            }

            if (!panel.activeSelf)
            {
                panel.SetActive(true);
            }
        }
        catch (Exception e)
        {
            if (Time.unscaledTime >= nextErrorLog)
            {
                nextErrorLog = Time.unscaledTime + 10f;
                Plugin.Log.LogError($"Overlay: {e}");
            }
        }
    }

    /// <summary>
    /// True only when a found PauseMenuManager's panel is active in the hierarchy. While none is
    /// cached it reports false between searches, and any exception also gives false, so the meter
    /// stays up.
    /// </summary>
    private static bool PauseMenuOpen()
    {
        try
        {
            if (pauseMenu == null || pauseMenu.WasCollected)
            {
                if (Time.unscaledTime < nextPauseLookup)
                {
                    return false;
                }

                nextPauseLookup = Time.unscaledTime + 2f;
                pauseMenu = UnityEngine.Object.FindObjectOfType<PauseMenuManager>();
                if (pauseMenu == null)
                {
                    return false;
                }
            }

            GameObject p = pauseMenu.pauseMenuPanel;
            return p != null && p.activeInHierarchy;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Solo means no NetworkManager, not listening, or hosting with at most one client; a client
    /// joined to a host is not solo, and errors count as solo.
    /// </summary>
    private static bool IsSolo()
    {
        try
        {
            NetworkManager net = NetworkManager.Singleton;
            return net == null || !net.IsListening ||
                   (net.IsServer && Tracker.ClientCount(net) <= 1);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// The config string is parsed case-insensitively as an Input System Key, so "f3" means F3; an
    /// empty, unknown or None name is never pressed.
    /// </summary>
    private static bool Pressed(string keyName)
    {
        Keyboard kb = Keyboard.current;
        if (kb == null || string.IsNullOrEmpty(keyName))
        {
            return false;
        }

        if (!Enum.TryParse(keyName, true, out Key key) || key == Key.None)
        {
            return false;
        }

        KeyControl k = kb[key];
        return k != null && k.wasPressedThisFrame;
    }

    /// <summary>
    /// Returns at once while the panel exists. The font is borrowed from any TextMeshPro label
    /// already in the scene, then from TMP's default; with neither, nothing is built and the result
    /// is false.
    /// </summary>
    private bool Build()
    {
        if (panel != null && !panel.WasCollected)
        {
            return true;
        }

        TMP_FontAsset font = null;
        try
        {
            TextMeshProUGUI anyTmp = UnityEngine.Object.FindObjectOfType<TextMeshProUGUI>();
            if (anyTmp != null)
            {
                font = anyTmp.font;
            }

            if (font == null)
            {
                font = TMP_Settings.defaultFontAsset;
            }
        }
        catch
        {
        }

        if (font == null)
        {
            return false;
        }

        canvasGo = new GameObject("DamageMeter_Canvas");
        // Keeps the canvas across scene loads, which is why Build only rebuilds after the panel is
        // collected.
        UnityEngine.Object.DontDestroyOnLoad(canvasGo);
        Canvas canvasC = canvasGo.AddComponent<Canvas>();
        canvasC.renderMode = RenderMode.ScreenSpaceOverlay;
        canvasC.sortingOrder = 400;
        // Scales from 1920x1080 with width and height weighted equally, so sizes and the config
        // offsets are in 1080p units.
        CanvasScaler scaler = canvasGo.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;
        // Without a raycaster on the canvas the buttons and tab would not receive clicks.
        canvasGo.AddComponent<GraphicRaycaster>();

        // Each delegate is converted once and reused by every later Build.
        if (hideAct == null)
        {
            hideAct = DelegateSupport.ConvertDelegate<UnityAction>(
                (Action)(() => Plugin.Visible.Value = false));
        }

        if (showAct == null)
        {
            showAct = DelegateSupport.ConvertDelegate<UnityAction>(
                (Action)(() => Plugin.Visible.Value = true));
        }

        if (spellsAct == null)
        {
            spellsAct = DelegateSupport.ConvertDelegate<UnityAction>(
                (Action)(() => Plugin.Detailed.Value = !Plugin.Detailed.Value));
        }

        panel = new GameObject("Panel");
        panelRt = panel.AddComponent<RectTransform>();
        panel.transform.SetParent(canvasGo.transform, false);
        Image bg = panel.AddComponent<Image>();
        bg.color = new Color(0.06f, 0.04f, 0.12f, Mathf.Clamp01(Plugin.BackgroundOpacity.Value));
        // The background and text ignore raycasts, so only the buttons take clicks.
        bg.raycastTarget = false;

        GameObject textGo = new GameObject("Text");
        textRt = textGo.AddComponent<RectTransform>();
        textGo.transform.SetParent(panel.transform, false);
        text = textGo.AddComponent<TextMeshProUGUI>();
        text.font = font;
        text.fontSize = 15f;
        text.alignment =
            TextAlignmentOptions.TopLeft;
        // No wrapping, so each row stays one line and the height measure counts lines; columns
        // come from <pos> tags in Compose.
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        text.richText = true;
        text.raycastTarget = false;
        text.color = Color.white;
        // Centre anchors make the sizeDelta and anchoredPosition set in Update relative to the
        // panel centre.
        textRt.anchorMin = textRt.anchorMax = textRt.pivot = new Vector2(0.5f, 0.5f);
        textRt.anchoredPosition = Vector2.zero;

        // Both buttons are offset from the panel's top-right: Spells spans x -132 to -40, X spans
        // -36 to -6.
        spellsLabel = MakeButton(panel.transform, font, "Spells: on",
            new Vector2(-40f, -4f), new Vector2(92f, 20f), spellsAct,
            new Color(0.3f, 0.22f, 0.5f, 0.9f));
        MakeButton(panel.transform, font, "X",
            new Vector2(-6f, -4f), new Vector2(30f, 20f), hideAct,
            new Color(0.5f, 0.2f, 0.25f, 0.9f));

        tab = new GameObject("Tab");
        RectTransform tabRt = tab.AddComponent<RectTransform>();
        tab.transform.SetParent(canvasGo.transform, false);
        tabRt.sizeDelta = new Vector2(110f, 26f);
        Image tabBg = tab.AddComponent<Image>();
        tabBg.color = new Color(0.06f, 0.04f, 0.12f, 0.85f);
        Button tabButton = tab.AddComponent<Button>();
        tabButton.targetGraphic = tabBg;
        tabButton.onClick.AddListener(showAct);
        TextMeshProUGUI tabLabel = new GameObject("Label").AddComponent<TextMeshProUGUI>();
        tabLabel.rectTransform.SetParent(tab.transform, false);
        tabLabel.rectTransform.sizeDelta = tabRt.sizeDelta;
        tabLabel.font = font;
        tabLabel.fontSize = 14f;
        tabLabel.alignment = TextAlignmentOptions.Center;
        tabLabel.raycastTarget = false;
        tabLabel.text = "<b>DAMAGE</b>  show";
        // Starts hidden; Update switches it on when it is needed.
        tab.SetActive(false);
        // Forces the next Update to write and size the text of the new panel.
        lastText = "";
        return true;
    }

    /// <summary>
    /// Anchors and pivots the button at the parent's top-right, so pos is an offset from that
    /// corner. It returns the label so the caller can change the text later.
    /// </summary>
    private static TextMeshProUGUI MakeButton(Transform parent, TMP_FontAsset font,
        string label, Vector2 pos, Vector2 size, UnityAction act, Color color)
    {
        GameObject go = new GameObject("Button");
        RectTransform rt = go.AddComponent<RectTransform>();
        go.transform.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1f, 1f);
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        Image bg = go.AddComponent<Image>();
        bg.color = color;
        Button button = go.AddComponent<Button>();
        button.targetGraphic = bg;
        button.onClick.AddListener(act);
        TextMeshProUGUI tmp = new GameObject("Label").AddComponent<TextMeshProUGUI>();
        tmp.rectTransform.SetParent(go.transform, false);
        tmp.rectTransform.sizeDelta = size;
        tmp.font = font;
        tmp.fontSize = 12f;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.raycastTarget = false;
        tmp.text = label;
        return tmp;
    }

    /// <summary>
    /// Runs on every visible refresh, so config edits apply live. The tab copies the panel's scale,
    /// anchor and position, so it appears where the panel would.
    /// </summary>
    private void Place()
    {
        // Clamped to 0.5–2.5, the same range the config declares.
        float s = Mathf.Clamp(Plugin.Scale.Value, 0.5f, 2.5f);
        panelRt.localScale = new Vector3(s, s, 1f);
        // Any name not listed, "Left" included, gives the left middle.
        Vector2 a = Plugin.Anchor.Value switch
        {
            "TopLeft" => new Vector2(0f, 1f),
            "TopRight" => new Vector2(1f, 1f),
            "Right" => new Vector2(1f, 0.5f),
            "BottomLeft" => new Vector2(0f, 0f),
            "BottomRight" => new Vector2(1f, 0f),
            _ => new Vector2(0f, 0.5f),
        };
        panelRt.anchorMin = panelRt.anchorMax = panelRt.pivot = a;
        // Offsets point inward. Right anchors negate X and top anchors negate Y, while middle
        // anchors move up for a positive Y; for example, TopRight with 20 and 60 gives (-20, -60).
        float x = a.x < 0.5f ? Plugin.OffsetX.Value : -Plugin.OffsetX.Value;
        float y = a.y > 0.5f ? -Plugin.OffsetY.Value : Plugin.OffsetY.Value;
        panelRt.anchoredPosition = new Vector2(x, y);
        RectTransform tabRt = tab.GetComponent<RectTransform>();
        tabRt.localScale = panelRt.localScale;
        tabRt.anchorMin = tabRt.anchorMax = tabRt.pivot = a;
        tabRt.anchoredPosition = new Vector2(x, y);
    }

    /// <summary>
    /// Builds one rich-text string: a header with the run clock and column titles at fixed
    /// &lt;pos&gt; percentages, then one line per row and, if enabled, that row's source lines.
    /// </summary>
    private string Compose()
    {
        List<Row> rows = Tracker.Rows;
        var sb = new System.Text.StringBuilder();
        sb.Append("<b>DAMAGE</b><size=80%><color=#B8B0D0>  ")
          .Append(TimeText(Tracker.GameRunSeconds > 0f ? Tracker.GameRunSeconds : Tracker.RunSeconds))
          .Append("</color></size>");
        sb.Append("<pos=50%><size=80%><color=#B8B0D0>DPS<pos=70%>TOTAL<pos=89%>%</color></size>");
        // The host-missing hint appears only for a connected client (listening, not server) more
        // than 15 s after the run started.
        if (rows.Count == 0)
        {
            bool joining = false;
            try
            {
                NetworkManager net = NetworkManager.Singleton;
                joining = net != null && net.IsListening && !net.IsServer;
            }
            catch
            {
            }

            sb.Append("\n<size=85%><color=#B8B0D0>");
            sb.Append(joining && Time.unscaledTime - Tracker.RunStartedUnscaled > 15f
                ? "No numbers from the host yet. The host needs DamageMeter too."
                : "No damage yet.");
            sb.Append("</color></size>");
            return sb.ToString();
        }

        // Sum over all rows for the share column. Shares are rounded each, so three equal rows
        // show 33 each and total 99.
        double sum = 0;
        foreach (Row r in rows)
        {
            sum += r.Total;
        }

        bool detail = Plugin.Detailed.Value;
        // Clamped to 1–20, matching the config range.
        int maxSpells = Mathf.Clamp(Plugin.MaxSpellsPerPlayer.Value, 1, 20);
        foreach (Row r in rows)
        {
            string playerName = Trim(PlayerName(r.Id), 16);
            string playerHex = ColorUtility.ToHtmlStringRGB(Brighten(PlayerColor(r.Id, r.Color)));
            sb.Append('\n');
            sb.Append("<color=#").Append(playerHex).Append('>').Append(playerName).Append("</color>");
            sb.Append("<pos=50%>").Append(Short(r.Dps));
            sb.Append("<pos=70%>").Append(Short(r.Total));
            // Invariant culture keeps digits free of locale separators.
            sb.Append("<pos=89%>").Append(sum > 0 ? Math.Round(100.0 * r.Total / sum).ToString(System.Globalization.CultureInfo.InvariantCulture) : "0");
            if (detail)
            {
                int shown = 0;
                double other = 0;
                // Sources print in list order; after maxSpells lines the rest are summed. For
                // example, with 8 allowed and 11 sources, 8 lines print and "other" holds the last
                // 3.
                foreach (KeyValuePair<int, double> kv in r.Sources)
                {
                    if (shown >= maxSpells)
                    {
                        other += kv.Value;
                        continue;
                    }

                    shown++;
                    sb.Append("\n<size=82%><color=#D8D2EA>   ")
                      .Append(Trim(SourceName(kv.Key), 20))
                      .Append("</color><pos=70%>")
                      .Append(Short(kv.Value))
                      .Append("<pos=89%>")
                      .Append(r.Total > 0 ? Math.Round(100.0 * kv.Value / r.Total).ToString(System.Globalization.CultureInfo.InvariantCulture) : "0")
                      .Append("</size>");
                }

                // The "other" line is added only when something was summed into it.
                if (other > 0)
                {
                    sb.Append("\n<size=82%><color=#B8B0D0>   other<pos=70%>")
                      .Append(Short(other))
                      .Append("</color></size>");
                }
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Caps saturation at 0.75 and raises brightness to at least 0.85 so dark colours stay readable
    /// on the dark panel; pure blue keeps its brightness but drops to 0.75 saturation.
    /// </summary>
    private static Color Brighten(Color c)
    {
        Color.RGBToHSV(c, out float h, out float s, out float v);
        return Color.HSVToRGB(h, Mathf.Min(s, 0.75f), Mathf.Max(v, 0.85f));
    }

    /// <summary>
    /// The result is at most max characters: max-1 plus the ellipsis. A 20-character name with max
    /// 16 keeps 15 characters.
    /// </summary>
    private static string Trim(string s, int max)
    {
        return s.Length > max ? s.Substring(0, max - 1) + "…" : s;
    }

    /// <summary>
    /// Rounds to whole seconds, clamps negatives to 0 and prints m:ss without an hours field, so
    /// 125.4 gives "2:05" and 3725 gives "62:05".
    /// </summary>
    private static string TimeText(float seconds)
    {
        int t = Mathf.Max(0, Mathf.RoundToInt(seconds));
        return $"{t / 60}:{t % 60:00}";
    }

    /// <summary>
    /// Compact form by size: 4321 gives "4.3k", 45678 gives "46k", 2345678 gives "2.35M", 45600000
    /// gives "45.6M", and a billion or more uses "B".
    /// </summary>
    internal static string Short(double v)
    {
        System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
        if (v < 1000)
        {
            return Math.Round(v).ToString(inv);
        }

        if (v < 10000)
        {
            return (v / 1000).ToString("0.0", inv) + "k";
        }

        if (v < 1000000)
        {
            return Math.Round(v / 1000).ToString(inv) + "k";
        }

        if (v < 10000000)
        {
            return (v / 1000000).ToString("0.00", inv) + "M";
        }

        if (v < 1000000000)
        {
            return (v / 1000000).ToString("0.0", inv) + "M";
        }

        return (v / 1000000000).ToString("0.00", inv) + "B";
    }

    // Names and colours come from the game's GameplayPlayerIdentity. One scan
    // the first time and every few seconds after, since players can join
    // mid-lobby.
    private static string PlayerName(ulong id)
    {
        // An id not yet cached forces a scan whatever the timer says, so players who just joined
        // get their name on first use.
        if (Time.unscaledTime >= nextNameScan || !playerNames.ContainsKey(id))
        {
            nextNameScan = Time.unscaledTime + 5f;
            try
            {
                foreach (GameplayPlayerIdentity g in UnityEngine.Object.FindObjectsOfType<GameplayPlayerIdentity>())
                {
                    // Unspawned identities have no valid owner id yet.
                    if (g == null || !g.IsSpawned)
                    {
                        continue;
                    }

                    // Cached by owning network client id, so Row.Id is read as a client id.
                    ulong owner = g.OwnerClientId;
                    string name = null;
                    try
                    {
                        name = g.GetDisplayName();
                    }
                    catch
                    {
                    }

                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        playerNames[owner] = name;
                    }

                    try
                    {
                        Color c = g.PlayerColor;
                        // A near-zero alpha is treated as a colour not yet assigned.
                        if (c.a > 0.01f)
                        {
                            playerColors[owner] = c;
                        }
                    }
                    catch
                    {
                        /* colour may not be set yet — next scan */
                    }
                }
            }
            catch
            {
            }
        }

        // Fallback shows the id plus one, so client 0 reads "Player 1".
        return playerNames.TryGetValue(id, out string n) ? n : $"Player {id + 1}";
    }

    /// <summary>
    /// Negative keys are fixed buckets; any other key is a spell id.
    /// </summary>
    private static string SourceName(int key)
    {
        return key switch
        {
            -1 => "Infused tornado",
            -2 => "Explosions",
            -3 => "Other",
            _ => SpellName(key),
        };
    }

    // Spell names come from the game's own localization table ("SpellName_" + spell id).
    private static string SpellName(int spell)
    {
        string name;
        try
        {
            // The enum name forms the localization key; on failure the raw number is used instead.
            name = ((SpellType)spell).ToString();
        }
        catch
        {
            name = spell.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        string key = "SpellName_" + name;
        if (nameCache.TryGetValue(key, out string cached))
        {
            return cached;
        }

        string resolved = null;
        try
        {
            LocalizedStringDatabase db = LocalizationSettings.StringDatabase;
            if (db != null)
            {
                resolved = db.GetLocalizedString((TableEntryReference)key, (Locale)null,
                    FallbackBehavior.UseProjectSettings, (Il2CppReferenceArray<Il2CppSystem.Object>)null);
            }
        }
        catch
        {
        }

        // Rejects an empty result, the key echoed back, or the "No translation found" text; only
        // real translations are cached.
        if (!string.IsNullOrWhiteSpace(resolved) && resolved != key && !resolved.Contains("No translation found"))
        {
            nameCache[key] = resolved;
            return resolved;
        }

        // Not found: a readable form of the spell id.
        return Pretty(name);
    }

    /// <summary>
    /// Puts a space before a capital that follows a non-capital, so "MagicMissile" becomes "Magic
    /// Missile"; "Smg" is special-cased so it is not left as "Smg".
    /// </summary>
    private static string Pretty(string id)
    {
        if (id == "Smg")
        {
            return "SMG";
        }

        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < id.Length; i++)
        {
            if (i > 0 && char.IsUpper(id[i]) && !char.IsUpper(id[i - 1]))
            {
                sb.Append(' ');
            }

            sb.Append(id[i]);
        }

        return sb.ToString();
    }
}
