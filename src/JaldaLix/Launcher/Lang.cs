using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace JaldaLix.Launcher;

/// <summary>
/// The launcher's sentences per language, kept in its resources as one
/// lang_code.json each and keyed by their English text. Everything passed
/// through T() here shows in the chosen language, and a language without
/// that sentence shows it in English.
/// </summary>
public static class Lang
{
    /// <summary>The tongues on offer, with the names they show themselves under.</summary>
    public static readonly (string Code, string Name)[] All =
    {
        ("en", "English"),    ("de", "Deutsch"),   ("fr", "Français"),
        ("es", "Español"),    ("nl", "Nederlands"), ("tr", "Türkçe"),
        ("ru", "Русский"),    ("bg", "Български"), ("sk", "Slovenčina"),
    };

    public static string Code { get; private set; } = "en";

    /// <summary>How dates, times and numbers are written in this language.</summary>
    public static CultureInfo Culture { get; private set; } = CultureInfo.InvariantCulture;

    /// <summary>
    /// First would throw for a code not in All. Code changes only in Load after that check.
    /// </summary>
    public static string Name => All.First(l => l.Code == Code).Name;

    private static Dictionary<string, string> _texts = new();

    /// <summary>The sentence in this language, or the English one if there is none.</summary>
    public static string T(string english) =>
        english is not null && _texts.TryGetValue(english, out var t) && t.Length > 0 ? t : english!;

    /// <summary>The same, with its stand-in values filled in.</summary>
    public static string F(string english, params object[] args) =>
        string.Format(Culture, T(english), args);

    /// <summary>Switch language; unknown codes switch to English.</summary>
    public static void Load(string code)
    {
        // Unknown codes become English, so Name always finds its entry.
        if (All.All(l => l.Code != code)) code = "en";
        Code = code;
        // English uses the invariant culture. A code Windows cannot map falls back to it as well.
        try { Culture = code == "en" ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(code); }
        catch (CultureNotFoundException) { Culture = CultureInfo.InvariantCulture; }
        // The table is reset first, so a missing or unreadable file shows English rather than the
        // previous language.
        _texts = new Dictionary<string, string>();
        if (code == "en") return;
        using var stream = typeof(Lang).Assembly.GetManifestResourceStream($"lang_{code}.json");
        if (stream is null) return;
        try { _texts = Json.Read<Dictionary<string, string>>(stream) ?? new(); }
        catch (SerializationException) { }
    }

    /// <summary>The tongue last chosen on this PC, or the Windows one when there is none yet.</summary>
    public static string Saved(string directory)
    {
        try
        {
            var saved = Json.ReadFile<Settings>(Path.Combine(directory, "settings.json"))?.Language;
            // Only a saved code still on offer is used.
            if (!string.IsNullOrEmpty(saved) && All.Any(l => l.Code == saved)) return saved!;
        }
        catch (Exception e) when (e is IOException or SerializationException or UnauthorizedAccessException) { }
        // the first start offers the tongue Windows itself is set to
        var windows = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // For example, Windows in German gives "de", and a tongue not on offer gives "en".
        return All.Any(l => l.Code == windows) ? windows : "en";
    }

    public static void Save(string directory, string code)
    {
        // This rewrites the whole settings.json with the language alone. A failed write just
        // leaves the choice unsaved.
        try { Json.WriteFile(Path.Combine(directory, "settings.json"), new Settings { Language = code }); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    [DataContract]
    private sealed class Settings
    {
        [DataMember(Name = "language")] public string Language = "";
    }
}
