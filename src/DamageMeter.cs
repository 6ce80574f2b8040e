/*
 * Records combat through Harmony patches on game methods, and reads saved fight and trip history
 * stored as one JSON object per line. The damage patches measure health before and after
 * ApplyDamage to get the damage actually applied. Damage that arrives with no attacker is credited
 * to whoever last landed a fire, poison or spirit hit, which the RPC_Damage prefix stores in the
 * shared Plugin.appliers map. The block, death and boss-death patches turn game events into
 * Plugin.Ev records and pass them to Plugin.Add. HJson's accessors fall back to empty defaults, so
 * HHist can read incomplete lines without checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using Splatform;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using HarmonyLib;

namespace DamageMeter
{
  /// <summary>
  /// One player's row in a saved fight or trip. taken holds direct damage plus over-time damage, as
  /// summed by HHist.Players.
  /// </summary>
  internal class MHPlayer { public string name = ""; public float dealt, taken, dps, maxHit; public int kills, deaths, parries, blocks; public string weapon = ""; }
  internal class MFight { public string time = "", boss = ""; public int stars, seconds; public bool killed; public float dealt; public List<MHPlayer> players = new List<MHPlayer>(); }
  internal class MTrip { public string kind = "", time = "", title = "", mobs = "", bosses = ""; public int seconds, kills; public float dealt; public List<MHPlayer> players = new List<MHPlayer>(); }

  /// <summary>
  /// Recursive-descent parser that moves an index passed by ref. Objects become
  /// Dictionary&lt;string, object&gt;, arrays become List&lt;object&gt;, and every number becomes a
  /// double, which is the only number type N matches.
  /// </summary>
  internal static class HJson
  {
    /// <summary>
    /// Malformed or truncated input, including an index that runs past the end, throws inside Val
    /// and comes back as null. Text after the first complete value is ignored.
    /// </summary>
    public static object Parse(string s) { int i = 0; try { return Val(s, ref i); } catch { return null; } }
    static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
    static object Val(string s, ref int i)
    {
      // An empty or all-whitespace string makes s[i] throw here, and Parse turns that into null.
      Ws(s, ref i); char c = s[i];
      if (c == '{')
      {
        var d = new Dictionary<string, object>(); i++; Ws(s, ref i);
        if (s[i] == '}') { i++; return d; }
        // A repeated key overwrites the earlier value. A trailing comma before the closing brace
        // fails, because Str then meets the brace instead of a quote.
        while (true) { Ws(s, ref i); string k = Str(s, ref i); Ws(s, ref i); if (s[i] != ':') throw new FormatException(); i++; d[k] = Val(s, ref i); Ws(s, ref i); if (s[i] == ',') { i++; continue; } break; }
        if (s[i] == '}') { i++; return d; } throw new FormatException();
      }
      if (c == '[')
      {
        var l = new List<object>(); i++; Ws(s, ref i);
        if (s[i] == ']') { i++; return l; }
        while (true) { l.Add(Val(s, ref i)); Ws(s, ref i); if (s[i] == ',') { i++; continue; } break; }
        if (s[i] == ']') { i++; return l; } throw new FormatException();
      }
      if (c == '"') return Str(s, ref i);
      if (string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
      if (string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
      if (string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
      // A number is any run of digits, signs, dots and exponent letters. double.Parse throws on an
      // empty run (an unexpected character) and on a bad run such as 1-2.
      int j = i; while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '-' || s[i] == '+' || s[i] == '.' || s[i] == 'e' || s[i] == 'E')) i++;
      return double.Parse(s.Substring(j, i - j), CultureInfo.InvariantCulture);
    }
    static string Str(string s, ref int i)
    {
      if (s[i] != '"') throw new FormatException(); i++;
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      while (s[i] != '"')
      {
        if (s[i] == '\\') { i++; char e = s[i]; if (e == 'n') sb.Append('\n'); else if (e == 't') sb.Append('\t'); else if (e == 'u') { sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; } else sb.Append(e); }
        else sb.Append(s[i]);
        i++;
      }
      i++; return sb.ToString();
    }
    /// <summary>
    /// These accessors never throw on non-object input, a missing key or a wrong type; they return
    /// "", 0, false or a new empty collection. S formats a number in invariant form, so 12.5
    /// becomes "12.5".
    /// </summary>
    public static string S(object o, string k) { Dictionary<string, object> d = o as Dictionary<string, object>; if (d == null || !d.TryGetValue(k, out object v) || v == null) return ""; return Convert.ToString(v, CultureInfo.InvariantCulture); }
    public static double N(object o, string k) { Dictionary<string, object> d = o as Dictionary<string, object>; if (d != null && d.TryGetValue(k, out object v) && v is double dbl) return dbl; return 0; }
    public static bool B(object o, string k) { Dictionary<string, object> d = o as Dictionary<string, object>; return d != null && d.TryGetValue(k, out object v) && v is bool fl && fl; }
    public static List<object> L(object o, string k) { Dictionary<string, object> d = o as Dictionary<string, object>; if (d == null || !d.TryGetValue(k, out object v) || !(v is List<object> l)) return new List<object>(); return l; }
    public static Dictionary<string, object> D(object o, string k) { Dictionary<string, object> d = o as Dictionary<string, object>; if (d == null || !d.TryGetValue(k, out object v) || !(v is Dictionary<string, object> x)) return new Dictionary<string, object>(); return x; }
  }

  internal static class HHist
  {
    /// <summary>
    /// Takes only the final max lines of the file, then drops lines of two characters or fewer
    /// (such as {}), so fewer than max may come back. A missing or unreadable file gives an empty
    /// list.
    /// </summary>
    static List<string> Last(string path, int max)
    {
      List<string> lines = new List<string>();
      try
      {
        if (!File.Exists(path)) return lines;
        string[] all = File.ReadAllLines(path);
        for (int i = Math.Max(0, all.Length - max); i < all.Length; i++) if (all[i].Trim().Length > 2) lines.Add(all[i]);
      }
      catch { }
      return lines;
    }
    /// <summary>
    /// Keeps at most eight players. Entries with no name, or with no damage, kills or deaths, are
    /// skipped and don't use a slot. The kept players are then sorted by damage dealt, highest
    /// first.
    /// </summary>
    static void Players(object o, List<MHPlayer> into)
    {
      foreach (object p in HJson.L(o, "players")) if (into.Count < 8)
        {
          MHPlayer m = new MHPlayer();
          m.name = HJson.S(p, "name"); m.dealt = (float)HJson.N(p, "dealt");
          m.taken = (float)(HJson.N(p, "taken") + HJson.N(p, "dot"));
          m.kills = (int)HJson.N(p, "kills"); m.deaths = (int)HJson.N(p, "deaths");
          m.parries = (int)HJson.N(p, "parries"); m.blocks = (int)HJson.N(p, "blocks");
          m.dps = (float)HJson.N(p, "dps"); m.maxHit = (float)HJson.N(p, "maxHit");
          m.weapon = HJson.S(p, "weapon");
          if (m.name.Length > 0 && (m.dealt > 0 || m.deaths > 0 || m.kills > 0)) into.Add(m);
        }
      into.Sort((a, b) => b.dealt.CompareTo(a.dealt));
    }
    /// <summary>
    /// Always scans the last 120 lines whatever max is, and keeps only records that name a boss. It
    /// then reverses them so the line nearest the end of the file comes first, and trims to max.
    /// For example, 30 boss lines and max 10 give the 10 latest.
    /// </summary>
    public static List<MFight> Fights(string path, int max)
    {
      List<MFight> outs = new List<MFight>();
      foreach (string line in Last(path, 120))
      {
        object o = HJson.Parse(line); if (o == null) continue;
        MFight f = new MFight();
        f.time = HJson.S(o, "time"); f.boss = HJson.S(o, "boss");
        f.stars = (int)HJson.N(o, "stars"); f.killed = HJson.B(o, "killed");
        f.seconds = (int)HJson.N(o, "seconds"); f.dealt = (float)HJson.N(o, "dealt");
        Players(o, f.players); if (f.boss.Length > 0) outs.Add(f);
      }
      outs.Reverse();
      if (outs.Count > max) outs.RemoveRange(max, outs.Count - max);
      return outs;
    }
    /// <summary>
    /// Lists up to 14 mob types as "name xN", highest count first. Counts are truncated to int, and
    /// entries that aren't numbers are skipped.
    /// </summary>
    static string MobText(object o)
    {
      List<KeyValuePair<string, double>> l = new List<KeyValuePair<string, double>>();
      foreach (KeyValuePair<string, object> kv in HJson.D(o, "mobs")) if (kv.Value is double d) l.Add(new KeyValuePair<string, double>(kv.Key, d));
      l.Sort((a, b) => b.Value.CompareTo(a.Value));
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      for (int i = 0; i < l.Count && i < 14; i++) { if (i > 0) sb.Append(", "); sb.Append(l[i].Key).Append(" x").Append((int)l[i].Value); }
      return sb.ToString();
    }
    /// <summary>
    /// Merges expedition lines (kind E, last 60) with session lines (kind S, last 200). The result
    /// is ordered by ordinal comparison of their time text, descending, then trimmed to max. That
    /// order matches chronology only when both files write times in one sortable format.
    /// </summary>
    public static List<MTrip> Trips(string expPath, string sessPath, int max)
    {
      List<MTrip> outs = new List<MTrip>();
      foreach (string line in Last(expPath, 60))
      {
        object o = HJson.Parse(line); if (o == null) continue;
        MTrip t = new MTrip();
        t.kind = "E"; t.time = HJson.S(o, "start"); string nm = HJson.S(o, "name"), ld = HJson.S(o, "leader");
        // The title is the name followed by the leader in parentheses, or the leader alone when
        // there is no name.
        t.title = nm.Length > 0 ? nm + " (" + ld + ")" : ld;
        t.seconds = (int)HJson.N(o, "seconds"); t.kills = (int)HJson.N(o, "kills"); t.dealt = (float)HJson.N(o, "dealt");
        t.mobs = MobText(o); Players(o, t.players);
        System.Text.StringBuilder bs = new System.Text.StringBuilder();
        // Joins boss names with commas. It skips empty names and any name already found as text in
        // the joined string.
        foreach (object b in HJson.L(o, "bosses")) { string s = Convert.ToString(b, CultureInfo.InvariantCulture); if (s.Length > 0 && bs.ToString().IndexOf(s, StringComparison.Ordinal) < 0) { if (bs.Length > 0) bs.Append(", "); bs.Append(s); } }
        t.bosses = bs.ToString(); outs.Add(t);
      }
      foreach (string line in Last(sessPath, 200))
      {
        object o = HJson.Parse(line); if (o == null) continue;
        int kills = (int)HJson.N(o, "kills");
        // A session is kept only with at least 8 kills or at least 6000 damage dealt. For example,
        // 5 kills with 7000 dealt is kept, while 5 kills with 4000 dealt is skipped.
        if (kills < 8 && HJson.N(o, "dealt") < 6000) continue;
        MTrip t = new MTrip();
        t.kind = "S"; t.time = HJson.S(o, "time"); t.title = HJson.S(o, "biome");
        t.seconds = (int)HJson.N(o, "seconds"); t.kills = kills; t.dealt = (float)HJson.N(o, "dealt");
        t.mobs = MobText(o); Players(o, t.players); outs.Add(t);
      }
      outs.Sort((a, b) => string.CompareOrdinal(b.time, a.time));
      if (outs.Count > max) outs.RemoveRange(max, outs.Count - max);
      return outs;
    }
  }

  /// <summary>
  /// Moves a UI panel while it is dragged and reports its final anchored position through moved
  /// when the drag ends. A double click calls reset.
  /// </summary>
  internal class MenuDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler
  {
    internal RectTransform target;
    internal Canvas canvas;
    internal Action<Vector2> moved;
    internal Action reset;
    internal bool dragging;
    public void OnBeginDrag(PointerEventData e) { dragging = true; }
    public void OnDrag(PointerEventData e)
    {
      if (target == null || canvas == null) return;
      // e.delta is in screen pixels, and dividing by scaleFactor turns it into canvas units; the
      // 0.01 floor guards against a zero scale. For example, a 40-pixel move at scale 2 moves the
      // panel 20 units.
      Vector2 p = target.anchoredPosition + e.delta / Mathf.Max(0.01f, canvas.scaleFactor);
      // Clamps the position to plus or minus half the canvas size on each axis. This keeps the
      // pivot inside the canvas when the anchor is at the canvas centre.
      Vector2 max = ((RectTransform)canvas.transform).rect.size * 0.5f;
      p.x = Mathf.Clamp(p.x, -max.x, max.x); p.y = Mathf.Clamp(p.y, -max.y, max.y);
      target.anchoredPosition = p;
    }
    public void OnEndDrag(PointerEventData e) { dragging = false; if (moved != null) moved(target.anchoredPosition); }
    public void OnPointerClick(PointerEventData e) { if (e.clickCount >= 2 && reset != null) reset(); }
  }

  [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
  internal static class RegisterRpc
  {
    /// <summary>
    /// Calls Plugin.I.Register again after each new connection. Any exception is swallowed, so it
    /// never propagates into OnNewConnection.
    /// </summary>
    static void Postfix() { try { if (Plugin.I != null) Plugin.I.Register(); } catch { } }
  }

  [HarmonyPatch(typeof(Character), "RPC_Damage")]
  internal static class RpcDamagePatch
  {
    /// <summary>
    /// When a non-player receives a hit carrying fire, poison or spirit damage, stores the attacker
    /// and the real time, keyed by the victim's ZDO id as "UserID:ID". ApplyDamagePatch reads this
    /// entry to credit later hits that have no attacker.
    /// </summary>
    static void Prefix(Character __instance, HitData hit)
    {
      try
      {
        if (__instance == null || hit == null || __instance.IsPlayer()) return;
        HitData.DamageTypes dt = hit.m_damage;
        if (dt.m_fire + dt.m_poison + dt.m_spirit <= 0f) return;
        string att = Plugin.AttackerName(hit); if (att == null) return;
        ZNetView nv = __instance.GetComponent<ZNetView>(); if (nv == null || nv.GetZDO() == null) return;
        string key = nv.GetZDO().m_uid.UserID + ":" + nv.GetZDO().m_uid.ID;
        lock (Plugin.appliers)
        {
          Plugin.appliers[key] = new KeyValuePair<string, float>(att, Time.realtimeSinceStartup);
          // The map is emptied at once, not trimmed, when it passes 500 entries. Over-time hits
          // that arrive after a clear find no applier and are not recorded.
          if (Plugin.appliers.Count > 500) Plugin.appliers.Clear();
        }
      }
      catch { }
    }
  }

  [HarmonyPatch(typeof(Character), "ApplyDamage")]
  internal static class ApplyDamagePatch
  {
    /// <summary>
    /// Stores health before the hit in __state. Priority First here and Last on the postfix put the
    /// two health reads outside other patches on this method.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    static void Prefix(Character __instance, ref float __state)
    {
      try { __state = __instance != null ? __instance.GetHealth() : 0f; }
      catch { __state = 0f; }
    }

    [HarmonyPriority(Priority.Last)]
    static void Postfix(Character __instance, HitData __0, float __state)
    {
      try
      {
        if (__instance == null || __0 == null) return;
        float newHp = Mathf.Max(0f, __instance.GetHealth());
        // applied is the health actually lost, not the nominal damage. For example, with 30 HP and
        // a 50-damage hit, newHp is clamped to 0, so applied is 30. Changes of 0.01 or less,
        // including heals, are ignored.
        float applied = __state - newHp;
        if (applied <= 0.01f) return;

        if (__instance.IsPlayer())
        {
          // Only the local player's damage taken is recorded; hits on other players are dropped.
          if (__instance == Player.m_localPlayer) Plugin.AddTaken(applied, newHp, __0);
          return;
        }

        ZNetView nv = __instance.GetComponent<ZNetView>();
        if (nv == null || nv.GetZDO() == null) return;
        string att = Plugin.AttackerName(__0);
        bool dot = false;
        // A hit with no attacker counts only if Plugin.IsDotHit accepts it and the victim has an
        // applier recorded within the last 25 real-time seconds. The event is then credited to
        // that applier and marked as dot.
        if (att == null)
        {
          if (!Plugin.IsDotHit(__0)) return;
          string key = nv.GetZDO().m_uid.UserID + ":" + nv.GetZDO().m_uid.ID;
          KeyValuePair<string, float> pair;
          lock (Plugin.appliers)
            if (!Plugin.appliers.TryGetValue(key, out pair) || Time.realtimeSinceStartup - pair.Value > 25f) return;
          att = pair.Key; dot = true;
        }
        Plugin.Ev e = new Plugin.Ev();
        e.type = 0; e.attacker = att; e.victim = Utils.GetPrefabName(__instance.gameObject);
        e.dot = dot;
        e.vUser = nv.GetZDO().m_uid.UserID; e.vId = nv.GetZDO().m_uid.ID; e.amount = applied;
        e.boss = __instance.IsBoss(); e.killed = newHp <= 0f || __instance.IsDead();
        e.level = __instance.GetLevel(); e.maxHp = __instance.GetMaxHealth();
        // Each of the eight per-type values from TypeShares is multiplied by applied; a share of
        // 0.25 on 40 applied becomes 10. Dot events carry no type breakdown.
        e.types = dot ? null : Plugin.TypeShares(__0);
        if (e.types != null) for (int i = 0; i < 8; i++) e.types[i] *= applied;
        Vector3 p = __instance.transform.position; e.vx = p.x; e.vz = p.z;
        Plugin.Add(e);
      }
      catch { }
    }
  }

  [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
  internal static class BlockPatch
  {
    /// <summary>
    /// Prefix and Postfix share these static fields for one BlockAttack call, and finally resets
    /// them after every call.
    /// </summary>
    static float before;
    static bool cand;
    static readonly System.Reflection.MethodInfo GetBlocker =
      AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");

    [HarmonyPriority(Priority.First)]
    static void Prefix(Humanoid __instance, HitData hit, float ___m_blockTimer)
    {
      before = 0f; cand = false;
      try
      {
        if (__instance != Player.m_localPlayer || hit == null) return;
        before = hit.GetTotalBlockableDamage();
        ItemDrop.ItemData item = GetBlocker != null ? GetBlocker.Invoke(__instance, null) as ItemDrop.ItemData : null;
        // A block is a parry candidate only when the blocker has a timed block bonus above 1 and
        // the block timer is set (not -1) and below 0.25.
        cand = item != null && item.m_shared.m_timedBlockBonus > 1f && ___m_blockTimer != -1f && ___m_blockTimer < 0.25f;
      }
      catch { }
    }

    [HarmonyPriority(Priority.Last)]
    static void Postfix(Humanoid __instance, HitData hit, Character __1, bool __result)
    {
      try
      {
        if (__instance != Player.m_localPlayer || hit == null || !__result) return;
        // The drop in blockable damage is the amount the block absorbed; for example, 60 before
        // and 0 after gives 60. An absorption of 0.01 or less is recorded as a guard break. A
        // parry also needs an attacker in __1.
        float remaining = before - hit.GetTotalBlockableDamage();
        bool broke = remaining <= 0.01f;
        Plugin.Add(new Plugin.Ev { type = 2, amount = Mathf.Max(0f, remaining), guardBreak = broke,
          parry = cand && !broke && __1 != null });
      }
      catch { }
      finally { before = 0f; cand = false; }
    }
  }

  [HarmonyPatch(typeof(Player), "OnDeath")]
  internal static class PlayerDeathPatch
  {
    static void Postfix(Player __instance)
    {
      // When the local player dies, records event type 3 with the recap from Plugin.BuildRecap.
      try { if (__instance == Player.m_localPlayer) Plugin.Add(new Plugin.Ev { type = 3, recap = Plugin.BuildRecap() }); }
      catch { }
    }
  }

  [HarmonyPatch(typeof(Character), "OnDeath")]
  internal static class CharacterDeathPatch
  {
    /// <summary>
    /// Runs as a prefix, so the boss's ZDO id, level, max health and position are read before
    /// OnDeath itself runs. The kill is recorded as event type 4.
    /// </summary>
    static void Prefix(Character __instance)
    {
      try
      {
        if (__instance == null || __instance.IsPlayer() || !__instance.IsBoss()) return;
        ZNetView nv = __instance.GetComponent<ZNetView>();
        if (nv == null || nv.GetZDO() == null) return;
        Plugin.Ev e = new Plugin.Ev { type = 4, victim = Utils.GetPrefabName(__instance.gameObject),
          vUser = nv.GetZDO().m_uid.UserID, vId = nv.GetZDO().m_uid.ID, level = __instance.GetLevel(), maxHp = __instance.GetMaxHealth() };
        Vector3 p = __instance.transform.position; e.vx = p.x; e.vz = p.z;
        Plugin.Add(e);
      }
      catch { }
    }
  }

  [HarmonyPatch(typeof(Terminal), "InitTerminal")]
  internal static class CommandPatch
  {
    // Run once per process.
    static bool done;

    static void Postfix()
    {
      try
      {
        if (done) return;
        done = true;
        new Terminal.ConsoleCommand("dmeter", "DamageMeter: last | top [damage|taken|blocked|parry|deaths] | me | records | peers | exp [start [name]|stop|status]", args =>
        {
          // Passes on the trimmed text after the first six characters ("dmeter"), so "dmeter top
          // taken" sends "top taken". A bare "dmeter" sends "last", while "dmeter " with a
          // trailing space sends an empty string.
          string sub = args.FullLine.Length > 6 ? args.FullLine.Substring(6).Trim() : "last";
          if (Plugin.I != null) Plugin.I.SendCommand(sub);
        });
      }
      catch { }
    }
  }
}
