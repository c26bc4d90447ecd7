/*
 * Provides debug helpers over the log folder, and splits command lines into arguments that keep
 * quoted runs whole and drop the quote marks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Breeze;

internal static class DebugDriver
{
    /// <summary>
    /// Each read creates the debug subfolder if it is missing, so callers can write to the path at
    /// once.
    /// </summary>
    public static string Folder
    {
        get
        {
            var folder = Path.Combine(Log.Folder, "debug");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    public static bool Requested(IReadOnlyList<string> arguments)
    {
        return false;
    }

    /// <summary>
    /// Yields the argument after the first match of flag, or null when the flag is absent or is the
    /// last argument.
    /// </summary>
    static string Value(IReadOnlyList<string> arguments, string flag)
    {
        var index = arguments.ToList().IndexOf(flag);
        return index < 0 || index + 1 >= arguments.Count ? null! : arguments[index + 1];
    }

    /// <summary>
    /// Splits a line like a shell would, keeping quoted text whole.
    /// </summary>
    public static List<string> Split(string line)
    {
        // Example: a "b c" "" gives a, b c and an empty string, and x"y z"w gives xy zw.
        var arguments = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        var have = false;
        foreach (var c in line)
        {
            // A quote flips quoting and is dropped, and have keeps an empty quoted pair as its own
            // argument.
            if (c == '"') { quoted = !quoted; have = true; continue; }
            if (char.IsWhiteSpace(c) && !quoted)
            {
                if (have || current.Length > 0) arguments.Add(current.ToString());
                current.Clear();
                have = false;
                continue;
            }
            current.Append(c);
        }
        if (have || current.Length > 0) arguments.Add(current.ToString());
        return arguments;
    }
}
