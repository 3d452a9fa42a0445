using System.Text;

namespace Fenrerel.Hive.Installer.Windows;

/// <summary>
/// Codec for the <c>PendingFileRenameOperations</c> registry value, which is a
/// <c>REG_MULTI_SZ</c>. A source path followed by its target (target empty means
/// delete). Paths are absolute NT paths with a leading <c>\??\</c> and, for
/// replacements, a leading <c>!</c>. Encoding and framing are kept apart from the
/// registry access so the round trip can be tested on any machine.
/// </summary>
internal static class PendingRenames
{
    public sealed record Pair(string Source, string Target);

    /// <summary>
    /// Windows stores the value as UTF-16 code units terminated by a wide NUL,
    /// i.e. the bytes decode to strings separated by <c>\0</c> and ending with an
    /// empty string.
    /// </summary>
    public static List<string> Decode(byte[] raw)
    {
        var text = Encoding.Unicode.GetString(raw);
        // The value ends in two NULs, one closing the last string and one closing the list, so
        // "a\0b\0\0" becomes "a\0b". An empty last target is stripped as well.
        while (text.EndsWith('\0'))
        {
            text = text[..^1];
        }
        // An empty value gives no items instead of one empty string.
        return text.Length == 0 ? [] : text.Split('\0').ToList();
    }

    public static byte[] Encode(IReadOnlyList<string> items)
    {
        var builder = new StringBuilder();
        foreach (var item in items)
        {
            builder.Append(item).Append('\0');
        }
        // This closes the list, so ["a", ""] encodes as "a\0\0\0".
        builder.Append('\0');
        return Encoding.Unicode.GetBytes(builder.ToString());
    }

    public static List<Pair> ToPairs(IReadOnlyList<string> items)
    {
        var pairs = new List<Pair>();
        for (var index = 0; index < items.Count; index += 2)
        {
            // An odd count gets an empty target, which restores a delete whose empty target Decode
            // removed.
            pairs.Add(new Pair(items[index], index + 1 < items.Count ? items[index + 1] : ""));
        }
        return pairs;
    }

    public static List<string> FromPairs(IEnumerable<Pair> pairs)
        => pairs.SelectMany(p => new[] { p.Source, p.Target }).ToList();

    /// <summary>
    /// Splits the entries into the ones Windows performs at its own startup and the
    /// ones that touch the given folder and therefore have to wait until this setup
    /// is done. The boundary is the folder itself (including the folder being
    /// removed as a whole): never plain leading characters, because an install folder
    /// can share a prefix with unrelated folders (<c>Product Professional</c>).
    /// </summary>
    public static (List<Pair> Others, List<Pair> Ours) Split(IReadOnlyList<string> items, string installDir)
    {
        // The trailing backslash keeps C:\Fenrerel\Product from matching C:\Fenrerel\Product
        // Professional\a.dll.
        var dir = installDir.TrimEnd('\\') + "\\";
        bool Touches(string path) =>
            StripPrefix(path).StartsWith(dir, StringComparison.OrdinalIgnoreCase)
            || StripPrefix(path).Equals(installDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

        var others = new List<Pair>();
        var ours = new List<Pair>();
        foreach (var pair in ToPairs(items))
        {
            // Empty pairs left by stray empty strings are dropped from both lists.
            if (pair.Source.Length == 0 && pair.Target.Length == 0)
            {
                continue;
            }
            // Either side counts, so a move from a temp folder into the install folder also waits.
            if (Touches(pair.Source) || Touches(pair.Target))
            {
                ours.Add(pair);
            }
            else
            {
                others.Add(pair);
            }
        }
        return (others, ours);
    }

    /// <summary>
    /// Compared without the <c>!</c> flag and the <c>\??\</c> prefix.
    /// </summary>
    public static string StripPrefix(string path)
    {
        // Every leading ! is removed, and \??\ is four characters long.
        var trimmed = path.TrimStart('!');
        return trimmed.StartsWith(@"\??\", StringComparison.Ordinal) ? trimmed[4..] : trimmed;
    }
}
