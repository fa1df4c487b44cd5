/*
 * Chooses the language for the monster's name and its messages, either from the config or from the
 * game's selected locale. The result is cached and checked again about once a second. Normalize
 * maps any locale code onto one of the keys in Codes. Pick reads that key from a translation table
 * and falls back to English. Tick pushes the current name onto every librarian's EnemyParent, and
 * M formats messages.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace Bibliothecaire;

/// <summary>
/// Everything a monster says about itself: its name (shown when grabbed, in every
/// language of the game) and its own messages, following the game's current language.
/// </summary>
internal static class Lang
{
    /// <summary>Languages the game ships. "zh-Hans" is the game's Simplified Chinese,
    /// "zh-Hant" its Traditional Chinese.</summary>
    internal static readonly string[] Codes =
    {
        "en", "fr", "de", "es", "es-419", "it", "pt", "pt-BR", "ru", "uk",
        "pl", "tr", "ja", "ko", "zh-Hans", "zh-Hant", "ar", "da", "fi", "sv", "th",
    };

    /// <summary>
    /// Code treats this as "Auto" while it is still null, which covers any read before Bind runs.
    /// </summary>
    internal static ConfigEntry<string> Cfg;

    /// <summary>
    /// The accepted values are "Auto" followed by every entry of Codes. The config then offers only
    /// those choices.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        var accepted = new List<string> { "Auto" };
        accepted.AddRange(Codes);
        Cfg = config.Bind("Language", "Language", "Auto", new ConfigDescription(
            "Language of this monster's in-game texts (its name when grabbed, its messages). " +
            "Auto = the game's language (English if the game's language is not one of these).",
            new AcceptableValueList<string>(accepted.ToArray())));
    }

    static string code = "en";
    /// <summary>
    /// Starting far in the past makes the first read of Code resolve the language at once instead
    /// of returning the default "en".
    /// </summary>
    static float codeAt = -99f;

    internal static string Code
    {
        get
        {
            // the language is resolved again at most once a second
            if (Time.unscaledTime - codeAt < 1f) return code;
            // The timestamp moves forward before the lookup, so a failed lookup is not retried
            // until the next second.
            codeAt = Time.unscaledTime;

            var cfg = Cfg != null ? Cfg.Value : "Auto";
            if (string.IsNullOrEmpty(cfg) || cfg.Trim().Equals("Auto", StringComparison.OrdinalIgnoreCase))
            {
                // English is kept if no locale is selected or if reading it throws.
                cfg = "en";
                try
                {
                    var loc = LocalizationSettings.SelectedLocale;
                    if (loc != null) cfg = loc.Identifier.Code;
                }
                catch (Exception) { }
            }
            // Both a configured code and a locale code pass through Normalize, so the cache always
            // holds a key of the tables.
            code = Normalize(cfg);
            return code;
        }
    }

    /// <summary>
    /// Lowercases the code, turns underscores into dashes, and maps it to a key. For example,
    /// "zh_TW" gives "zh-Hant", "zh-CN" gives "zh-Hans", "es-MX" gives "es-419", "pt_BR" gives
    /// "pt-BR", and "ja-JP" gives "ja" by its first two letters. "xx" becomes "en".
    /// </summary>
    internal static string Normalize(string c)
    {
        c = (c ?? "en").Trim().Replace('_', '-').ToLowerInvariant();
        if (c.StartsWith("zh"))
            return c.Contains("hant") || c.Contains("tw") || c.Contains("hk") || c.Contains("mo")
                ? "zh-Hant" : "zh-Hans";
        // Only "es" and "es-es" count as Spain Spanish. Every other Spanish variant becomes
        // "es-419".
        if (c.StartsWith("es"))
            return c == "es" || c == "es-es" ? "es" : "es-419";
        if (c.StartsWith("pt"))
            return c == "pt-br" ? "pt-BR" : "pt";
        // A code shorter than two letters is compared whole. An empty code therefore matches
        // nothing and ends as "en".
        var primary = c.Length >= 2 ? c.Substring(0, 2) : c;
        return Array.IndexOf(Codes, primary) >= 0 ? primary : "en";
    }

    internal static string Pick(Dictionary<string, string> t)
    {
        // A missing or empty translation falls back to the table's "en" entry, so every table
        // needs that key.
        return t.TryGetValue(Code, out var v) && !string.IsNullOrEmpty(v) ? v : t["en"];
    }

    /// <summary>The monster's name for this language: English only if the game is.</summary>
    internal static string Name { get { return Pick(NameTable); } }

    internal const bool HasMessages = true;

    /// <summary>
    /// Keeps every librarian's enemy name in the current language, so it can follow a
    /// language change mid-game (polled, a single compare while nothing changes).
    /// </summary>
    internal static void Tick()
    {
        // Tick runs at most every 0.25 s. Because nextTick starts at zero, the first call runs
        // right away.
        if (Time.unscaledTime < nextTick) return;
        nextTick = Time.unscaledTime + 0.25f;
        try
        {
            var name = Name;
            foreach (var ai in BiblioAI.All)
            {
                if (!ai) continue;
                // Passing true lets the search find an EnemyParent on an inactive object too.
                var p = ai.GetComponentInParent<EnemyParent>(true);
                // The name is written only when it differs, so a steady language costs one string
                // compare per librarian.
                if (p && p.enemyName != name) p.enemyName = name;
            }
        }
        catch (Exception) { }
    }

    static float nextTick;

    /// <summary>Formats a message: put "{0}" where a number belongs.</summary>
    internal static string M(string key, params object[] args)
    {
        // If the translated pattern fails to format, the English pattern is used instead. The key
        // must exist in Messages, since the fallback indexes it too.
        try { return string.Format(Pick(Messages[key]), args); }
        catch (Exception) { return string.Format(Messages[key]["en"], args); }
    }

    /// <summary>
    /// The keys match what Normalize can return. Pick needs the "en" entry.
    /// </summary>
    internal static readonly Dictionary<string, string> NameTable = new Dictionary<string, string>
    {
        { "en", "Librarian" },
        { "fr", "Bibliothécaire" },
        { "de", "Bibliothekarin" },
        { "es", "Bibliotecaria" }, { "es-419", "Bibliotecaria" },
        { "it", "Bibliotecaria" },
        { "pt", "Bibliotecária" }, { "pt-BR", "Bibliotecária" },
        { "ru", "Библиотекарша" },
        { "uk", "Бібліотекарка" },
        { "pl", "Bibliotekarka" },
        { "tr", "Kütüphaneci" },
        { "ja", "司書" },
        { "ko", "사서" },
        { "zh-Hans", "图书管理员" },
        { "zh-Hant", "圖書管理員" },
        { "ar", "أمينة المكتبة" },
        { "da", "Bibliotekar" },
        { "fi", "Kirjastonhoitaja" },
        { "sv", "Bibliotekarie" },
        { "th", "บรรณารักษ์" },
    };

    /// <summary>
    /// "gag" gets the rounded duration from Gag.Apply as its {0}.
    /// </summary>
    internal static readonly Dictionary<string, Dictionary<string, string>> Messages =
        new Dictionary<string, Dictionary<string, string>>
        {
            { "gag", new Dictionary<string, string>
                {
                    { "en", "Shhh... gagged: muted for {0} s" },
                    { "fr", "Chhhut... bâillonné : muet pendant {0} s" },
                    { "de", "Pssst... geknebelt: {0} s stumm" },
                    { "es", "Chsss... amordazado: silenciado {0} s" }, { "es-419", "Shhh... amordazado: silenciado {0} s" },
                    { "it", "Shhh... imbavagliato: muto per {0} s" },
                    { "pt", "Chiu... amordaçado: silenciado durante {0} s" }, { "pt-BR", "Shhh... amordaçado: mudo por {0} s" },
                    { "ru", "Тсс... с кляпом: без голоса {0} с" },
                    { "uk", "Тсс... з кляпом: без голосу {0} с" },
                    { "pl", "Ciii... zakneblowany: wyciszony na {0} s" },
                    { "tr", "Şşşt... ağzı bağlandı: {0} sn sessiz" },
                    { "ja", "シーッ…口をふさがれた：{0}秒間ミュート" },
                    { "ko", "쉿... 재갈이 물렸다: {0}초 동안 음소거" },
                    { "zh-Hans", "嘘……被堵住嘴：静音 {0} 秒" },
                    { "zh-Hant", "噓……被堵住嘴：靜音 {0} 秒" },
                    { "ar", "صه... مكمّم: مكتوم الصوت لمدة {0} ث" },
                    { "da", "Shh... kneblet: lydløs i {0} s" },
                    { "fi", "Hys... suukapuloitu: mykistetty {0} s" },
                    { "sv", "Hysch... munkavle: tystad i {0} s" },
                    { "th", "ชู่ว... ถูกปิดปาก: ปิดเสียง {0} วินาที" },
                } },
        };
}
