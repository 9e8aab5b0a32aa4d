/*
 * Cross-checks the embedded English string table against the C# sources under the checkout. A
 * regex finds L.T and LocalizedText.Of calls, and a small scanner splits each call's top-level
 * arguments, skipping string literals and line comments. Key literals and ("name", value) tuple
 * names are then checked against the table's texts in both directions. Other tests check
 * placeholder filling and the unknown-key fallback of L.T, the message RemoteException picks, and
 * L.Normalize.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Shared;

namespace RemoteClient.Tests;

/// <summary>
/// The English table against the sources: every key a call names has a text, and every named
/// argument a call passes appears in that text (and no text waits for an argument nobody passes).
/// </summary>
public class LocalizationTests
{
    /// <summary>
    /// Found once when the type is first used; if no solution file is found, the initializer throws
    /// and every test in the class fails.
    /// </summary>
    static readonly string Root = FindRoot();
    /// <summary>
    /// A lowercase first letter and at least one dot-separated part, so "client.hostsvc.connecting"
    /// matches while a word without a dot does not.
    /// </summary>
    static readonly Regex KeyLiteral = new(@"^[a-z][A-Za-z0-9]*(\.[A-Za-z0-9_]+)+$");
    /// <summary>
    /// The lookbehind refuses a word character or dot just before, so "XL.T(" or "a.L.T(" are not
    /// calls, while "Shared.L.T(" matches through the optional prefix.
    /// </summary>
    static readonly Regex Call = new(@"(?<![\w.])(?:Shared\.)?(?:L\.T|LocalizedText\.Of)\s*\(");

    /// <summary>The checkout: above the test binaries, or (with an artifacts folder elsewhere) above this source file.</summary>
    static string FindRoot([CallerFilePath] string source = "")
    {
        // The test binary folder is tried first, then the folder of this source file; the first
        // ancestor holding RemoteClient.sln wins.
        foreach (var start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(source) ?? "" })
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "RemoteClient.sln"))) return dir.FullName;
        throw new DirectoryNotFoundException("RemoteClient.sln not found above " + AppContext.BaseDirectory);
    }

    /// <summary>
    /// Files under obj or bin folders are excluded, so build outputs are not scanned.
    /// </summary>
    static IEnumerable<string> Sources() =>
        new[] { "src", "Shared", "stubs" }.Select(d => Path.Combine(Root, d)).Where(Directory.Exists)
            .SelectMany(d => Directory.EnumerateFiles(d, "*.cs", SearchOption.AllDirectories))
            .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")
                && !f.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}"));

    static Dictionary<string, string> Table()
    {
        // One key, a tab, then the text per line; a trailing '\r' is trimmed so CRLF files work,
        // lines without a tab or starting with one are skipped, and a repeated key keeps its last
        // text.
        using var stream = typeof(L).Assembly.GetManifestResourceStream("Shared.Strings.en.tsv")!;
        var table = new Dictionary<string, string>();
        foreach (var line in new StreamReader(stream).ReadToEnd().Split('\n'))
        {
            var tab = line.IndexOf('\t');
            if (tab > 0) table[line[..tab]] = line[(tab + 1)..].TrimEnd('\r');
        }
        return table;
    }

    /// <summary>Each call's key literals and the names of its ("name", value) arguments; null names when the arguments are not all tuples.</summary>
    static List<(string File, string[] Keys, string[]? Names)> Calls()
    {
        var calls = new List<(string, string[], string[]?)>();
        foreach (var file in Sources())
        {
            var text = File.ReadAllText(file);
            foreach (Match m in Call.Matches(text))
            {
                // m.Index + m.Length is just past the opening parenthesis; a call with no
                // arguments is skipped.
                var args = SplitArgs(text, m.Index + m.Length);
                if (args.Count == 0) continue;
                // Every key-shaped literal in the first argument counts, so x ? "a.b" : "c.d"
                // yields both keys.
                var keys = StringLiterals(args[0]).Where(s => KeyLiteral.IsMatch(s)).ToArray();
                var names = new List<string>();
                var known = true;
                foreach (var arg in args.Skip(1))
                {
                    var tuple = Regex.Match(arg.Trim(), "^\\(\\s*\"([A-Za-z0-9_]+)\"\\s*,");
                    // Any argument that is not a ("name", value) tuple, such as a variable, makes
                    // the names unknown, and the call records null instead of a partial list.
                    if (tuple.Success) names.Add(tuple.Groups[1].Value); else known = false;
                }
                if (keys.Length > 0) calls.Add((Path.GetRelativePath(Root, file), keys, known ? names.ToArray() : null));
            }
        }
        return calls;
    }

    [Fact]
    public void EveryKeyAndArgumentOfTheSourcesHasItsText()
    {
        var table = Table();
        var calls = Calls();
        // A floor on the number of calls catches a scan that silently found almost nothing, for
        // instance under a wrong root.
        Assert.True(calls.Count > 400, $"only {calls.Count} calls found under {Root}");
        var problems = new List<string>();

        // Keys also travel as plain strings in src/ (kept in fields, passed on, chosen in switches):
        // every quoted client., svc. or relay. literal there is a key.
        foreach (var file in Sources().Where(f => f.StartsWith(Path.Combine(Root, "src"))))
            foreach (Match m in Regex.Matches(File.ReadAllText(file), "\"((?:client|svc|relay)\\.[A-Za-z0-9_.]+)\""))
                if (!table.ContainsKey(m.Groups[1].Value)) problems.Add($"{m.Groups[1].Value}: no text ({Path.GetFileName(file)})");

        // For each key, the union of argument names passed by all its calls, or null once any call
        // passed arguments that could not be read.
        var passed = new Dictionary<string, HashSet<string>?>();
        foreach (var (file, keys, names) in calls)
            foreach (var key in keys)
            {
                if (!table.TryGetValue(key, out var text)) { problems.Add($"{key}: no text ({file})"); continue; }
                foreach (var name in names ?? [])
                    if (!text.Contains("{" + name + "}")) problems.Add($"{key}: text lacks {{{name}}} ({file})");
                if (!passed.TryGetValue(key, out var set)) passed[key] = set = [];
                // Null sticks: once a key maps to null, set is null and UnionWith is skipped, so
                // later calls cannot restore a list.
                if (names is null) passed[key] = null; else set?.UnionWith(names);
            }
        foreach (var (key, names) in passed)
            if (names != null)
                foreach (Match p in Regex.Matches(table[key], @"\{([A-Za-z0-9_]+)\}"))
                    if (!names.Contains(p.Groups[1].Value)) problems.Add($"{key}: no call passes {{{p.Groups[1].Value}}}");

        // Distinct, because the same problem can be reported by several calls.
        Assert.True(problems.Count == 0, string.Join("\n", problems.Distinct()));
    }

    [Fact]
    public void TFillsNamedArgumentsAndShowsUnknownKeys()
    {
        Assert.Equal("Connecting to relay.example:7443…", L.T("client.hostsvc.connecting", ("server", "relay.example:7443")));
        Assert.Equal("Audio error: boom", L.T("client.hostsvc.log.audioError", ("error", new InvalidOperationException("boom"))));
        // An unknown key comes back as the key itself, and its arguments are ignored.
        Assert.Equal("no.such.key", L.T("no.such.key", ("x", 1)));
        var text = LocalizedText.Of("client.filesvc.incomplete", ("received", 10), ("expected", 20L));
        // Argument values are stored as strings, so 10 and 20L both read back as plain digits.
        Assert.Equal(("client.filesvc.incomplete", "10", "20"), (text.Key, text.Args!["received"], text.Args["expected"]));
        // Localizing into an unknown language gives the same English text.
        Assert.Equal(text.Text, L.Localize("other language", text.Key, text.Args));
    }

    [Theory]
    [InlineData("reason.notConnected", "The device is not connected.")]
    [InlineData("reason.fromNewerRelay", "relay text")]
    public void RemoteExceptionPrefersTheKnownKey(string? key, string message)
    {
        // A known key replaces the relay's message with the local text; an unknown key keeps the
        // relay's text, and both keep the key.
        var ex = RemoteException.From(new FailedMessage("relay text", key));
        Assert.Equal((message, key), (ex.Message, ex.Key));
    }

    [Theory]
    [InlineData("", null)]
    [InlineData("en-GB", "en")]
    [InlineData("EN", "en")]
    [InlineData("xx", null)]
    public void NormalizeKnowsOnlyLanguagesWithATable(string input, string? expected) =>
        Assert.Equal(expected, L.Normalize(input));

    /// <summary>String literal values in a piece of code (regular and verbatim; interpolated ones skipped).</summary>
    static IEnumerable<string> StringLiterals(string code)
    {
        // A literal preceded by $, @ or a word character does not match, so only plain quoted
        // strings are returned, with their escapes left as written.
        foreach (Match m in Regex.Matches(code, "(?<![$@\\w])\"((?:[^\"\\\\]|\\\\.)*)\""))
            yield return m.Groups[1].Value;
    }

    /// <summary>The top-level arguments of the call whose '(' ends just before <paramref name="start"/>.</summary>
    static List<string> SplitArgs(string text, int start)
    {
        // depth counts open brackets of any kind, so only commas at depth 0 split arguments;
        // literals are copied whole so that commas or brackets inside them do not count.
        var args = new List<string>();
        var current = new StringBuilder();
        var depth = 0;
        for (var i = start; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '"' || c == '\'' || (c is '$' or '@' && i + 1 < text.Length && text[i + 1] is '"' or '$' or '@'))
            {
                var end = SkipLiteral(text, i);
                current.Append(text, i, end - i);
                i = end - 1;
                continue;
            }
            // A line comment is skipped up to its newline; with no newline left, scanning stops.
            if (c == '/' && i + 1 < text.Length && text[i + 1] == '/') { i = text.IndexOf('\n', i); if (i < 0) break; continue; }
            if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}')
            {
                // depth is tested before it is decremented; for "k", ("n", v)) the inner ')' only
                // closes the tuple, and the outer one adds the tuple as a second argument and
                // returns; an empty call "()" returns no arguments.
                if (depth-- == 0) { if (current.ToString().Trim().Length > 0) args.Add(current.ToString()); return args; }
            }
            else if (c == ',' && depth == 0) { args.Add(current.ToString()); current.Clear(); continue; }
            current.Append(c);
        }
        return args;
    }

    /// <summary>The index after a string or char literal starting at <paramref name="i"/>, interpolation holes included.</summary>
    static int SkipLiteral(string text, int i)
    {
        bool interpolated = false, verbatim = false;
        // Counts the $ and @ prefixes in any order, so both $@" and @$" are handled.
        while (text[i] is '$' or '@') { interpolated |= text[i] == '$'; verbatim |= text[i] == '@'; i++; }
        var quote = text[i++];
        while (i < text.Length)
        {
            var c = text[i];
            // Outside verbatim strings a backslash skips the character it escapes.
            if (!verbatim && c == '\\') { i += 2; continue; }
            if (c == quote)
            {
                // In a verbatim string a doubled quote is a quote, not the end.
                if (verbatim && i + 1 < text.Length && text[i + 1] == quote) { i += 2; continue; }
                return i + 1;
            }
            if (interpolated && c == '{')
            {
                // A doubled brace is a literal brace; otherwise the hole is scanned with nested
                // braces counted and nested literals skipped recursively, so a quote or brace
                // inside them cannot end the hole.
                if (text[i + 1] == '{') { i += 2; continue; }
                var depth = 1;
                i++;
                while (i < text.Length && depth > 0)
                {
                    if (text[i] is '"' or '\'' || (text[i] is '$' or '@' && text[i + 1] is '"')) { i = SkipLiteral(text, i); continue; }
                    if (text[i] == '{') depth++;
                    else if (text[i] == '}') depth--;
                    i++;
                }
                continue;
            }
            i++;
        }
        // An unterminated literal runs to the end of the text.
        return i;
    }
}
