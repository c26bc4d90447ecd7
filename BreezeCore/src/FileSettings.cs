/*
 * Preferences live in a dictionary that is loaded once from the JSON file at construction, and
 * every Set rewrites the whole file from that dictionary. Reads never touch the disk. Write
 * failures are swallowed, so a new value still holds for the rest of the session even when it
 * couldn't be saved.
 */
using System.Text.Json;

namespace Breeze.Core;

// One small JSON file — what a preference store needs and not much more.
//
// Synchronous on purpose: it's a file the size of a few values, written rarely.
public sealed class FileSettings : ISettingsStore
{
    private readonly string path;
    private readonly Dictionary<string, object?> values = new();

    public object? Get(string key) => values.GetValueOrDefault(key);

    public void Set(string key, object? value)
    {
        // Setting null removes the key, so the file leaves it out instead of storing null.
        if (value is null) values.Remove(key);
        else values[key] = value;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Write-then-rename, so an interruption mid-write can't leave a truncated settings file.
            var tmp = path + ".new";
            File.WriteAllText(tmp, JsonSerializer.Serialize(values));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception) { }
    }

    public FileSettings(string path)
    {
        this.path = path;
        try
        {
            if (!File.Exists(path)) return;
            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            // Only booleans, strings and numbers that fit an int survive a reload; a value like
            // 2.5 or an array comes back as null.
            foreach (var p in doc.RootElement.EnumerateObject())
                values[p.Name] = p.Value.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Number when p.Value.TryGetInt32(out int i) => i,
                    JsonValueKind.String => p.Value.GetString(),
                    _ => null,
                };
        }
        // An unreadable or malformed file starts the store out empty.
        catch (Exception) { values.Clear(); }
    }
}
