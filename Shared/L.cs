using System.Globalization;

namespace Shared;

/// <summary>
/// Localized texts. Each language is a <c>key&lt;TAB&gt;text</c> table embedded as
/// <c>Shared.Strings.{code}.tsv</c>; named arguments appear as <c>{name}</c>. Keys missing from the
/// chosen language fall back to English, and unknown keys show as the key itself.
/// </summary>
public static class L
{
    const string Fallback = "en";
    static readonly object Gate = new();
    static IReadOnlyDictionary<string, string>? _table;
    static string? _language;

    /// <summary>The language in use: the code chosen at start-up, else the system language when a table exists for it, else English.</summary>
    public static string Language => _language ??= Normalize(CultureInfo.CurrentUICulture.Name) ?? Fallback;

    /// <summary>
    /// Chooses the language once at start-up, before any window reads a text; null or "" means the
    /// system language.
    /// </summary>
    public static void Use(string? code)
    {
        lock (Gate)
        {
            _language = Normalize(code) ?? Normalize(CultureInfo.CurrentUICulture.Name) ?? Fallback;
            _table = null;
        }
    }

    /// <summary>The canonical code of a language with a table ("en-GB" → "en"), or null for empty or unknown input.</summary>
    public static string? Normalize(string? language)
    {
        if (string.IsNullOrWhiteSpace(language)) return null;
        var code = language.Trim().Replace('_', '-').Split('-')[0].ToLowerInvariant();
        return LanguageChoice.Codes.Contains(code) ? code : null;
    }

    /// <summary>Whether the table holds <paramref name="key"/>.</summary>
    public static bool Has(string? key) => key != null && Table.ContainsKey(key);

    /// <summary>The text of <paramref name="key"/> with each <c>{name}</c> replaced by its argument.</summary>
    public static string T(string key, params (string Name, object? Value)[] args)
    {
        if (!Table.TryGetValue(key, out var text)) return key;
        foreach (var (name, value) in args) text = text.Replace("{" + name + "}", Arg(value));
        return text;
    }

    /// <summary>
    /// Re-localizes a text that crossed the wire as (text, key, args): the key's text in this
    /// language when the table has it, else the sender's own text.
    /// </summary>
    public static string Localize(string? text, string? key, IReadOnlyDictionary<string, string>? args)
    {
        if (!Has(key)) return text ?? key ?? "";
        return T(key!, args?.Select(a => (a.Key, (object?)a.Value)).ToArray() ?? []);
    }

    /// <summary>The string form of an argument: exceptions by their message, numbers in the current culture.</summary>
    internal static string Arg(object? value) => value switch
    {
        null => "",
        Exception ex => ex.Message,
        IFormattable f => f.ToString(null, CultureInfo.CurrentCulture),
        _ => value.ToString() ?? "",
    };

    static IReadOnlyDictionary<string, string> Table
    {
        get
        {
            var table = _table;
            if (table != null) return table;
            lock (Gate)
            {
                if (_table != null) return _table;
                var merged = Load(Fallback);
                if (Language != Fallback)
                    foreach (var (key, text) in Load(Language)) merged[key] = text;
                return _table = merged;
            }
        }
    }

    static Dictionary<string, string> Load(string code)
    {
        var table = new Dictionary<string, string>(StringComparer.Ordinal);
        using var stream = typeof(L).Assembly.GetManifestResourceStream($"Shared.Strings.{code}.tsv");
        if (stream == null) return table;
        using var reader = new StreamReader(stream);
        while (reader.ReadLine() is { } line)
        {
            var tab = line.IndexOf('\t');
            if (tab <= 0 || line.StartsWith('#')) continue;
            // Later lines win, so an appended correction replaces an earlier text.
            table[line[..tab]] = line[(tab + 1)..].Replace("\\n", "\n");
        }
        return table;
    }
}

/// <summary>
/// A text with the key and arguments it was made from, so a receiver in another language can
/// show it in its own (<see cref="L.Localize"/>).
/// </summary>
public sealed record LocalizedText
{
    public required string Text { get; init; }
    public string? Key { get; init; }
    public IReadOnlyDictionary<string, string>? Args { get; init; }

    public static LocalizedText Of(string key, params (string Name, object? Value)[] args) => new()
    {
        Text = L.T(key, args),
        Key = key,
        Args = args.Length == 0 ? null : args.ToDictionary(a => a.Name, a => L.Arg(a.Value)),
    };

    /// <summary>A verbatim text, such as an exception message, with no key.</summary>
    public static LocalizedText Raw(string text) => new() { Text = text };

    public override string ToString() => Text;
}

/// <summary>The languages offered in the settings; "" follows the system language.</summary>
public static class LanguageChoice
{
    /// <summary>The languages with a string table.</summary>
    internal static readonly string[] Codes = ["en"];

    /// <summary>Each language by its own name, after the system default in the current language.</summary>
    public static IReadOnlyList<(string Code, string Name)> Options =>
        [("", L.T("shared.language.system")), ("en", "English")];
}
