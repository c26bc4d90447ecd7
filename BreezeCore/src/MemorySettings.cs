/*
 * Same interface without persistence; storing null keeps the key, though Get returns null either
 * way.
 */
namespace Breeze.Core;

// Keeps settings in memory only; nothing is written to disk.
public sealed class MemorySettings : ISettingsStore
{
    private readonly Dictionary<string, object?> values = new();
    public object? Get(string key) => values.GetValueOrDefault(key);
    public void Set(string key, object? value) => values[key] = value;
}
