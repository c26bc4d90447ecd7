/*
 * Keeps one TokenPair either in a field or in a file. The file store caches the first result of
 * Load, so later calls skip the disk. Save serializes the pair, encrypts it to the current user
 * when asked, writes it through a temporary file and a rename, then removes the sign-out marker.
 * Clear writes the marker before removing the token file, and Load checks the marker first.
 * Json.Options is used both to write the pair and to read it back.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Breeze.Core;

/// <summary>The session: one access token and one refresh token, with when the access token expires.</summary>
public sealed record TokenPair(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt);

/// <summary>
/// Where the tokens are kept. <see cref="FileTokenStore"/> keeps them in a file, optionally
/// DPAPI-protected, and <see cref="MemoryTokenStore"/> keeps them in memory only.
/// </summary>
public interface ITokenStore
{
    TokenPair Load();
    void Save(TokenPair pair);
    void Clear();
}

/// <summary>
/// Tokens in memory only, for tests and previews: nothing on disk, nothing kept between runs.
/// </summary>
public sealed class MemoryTokenStore(TokenPair pair = null) : ITokenStore
{
    private TokenPair pair = pair;

    public TokenPair Load() => pair;

    public void Save(TokenPair pair) => this.pair = pair;

    public void Clear() => pair = null;
}

/// <summary>
/// Tokens in one file, optionally DPAPI-encrypted to the current Windows account, so a restart
/// doesn't sign you out. Signing out leaves a <c>.signed-out</c> marker beside the file.
/// </summary>
public sealed class FileTokenStore(string path, bool encrypt) : ITokenStore
{
    /// <summary>Mixed into the DPAPI protection, so another program running as you can't read the file.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("pm.breeze.windows.tokens");
    private string SignedOut => path + ".signed-out";

    /// <summary>
    /// This is meaningful only while loaded is true; loaded tells a session known to be absent
    /// (null) apart from one not yet read.
    /// </summary>
    private TokenPair cached;
    private bool loaded;

    public TokenPair Load()
    {
        if (loaded) return cached;
        if (File.Exists(SignedOut))                    // signed out: the marker wins over any token file
        {
            try { File.Delete(path); } catch { }
            loaded = true; cached = null;
            return null;
        }
        // Up to five tries. An IOException on tries one to four waits 100 ms and retries. On the
        // fifth, null is returned with loaded still false, so the next Load reads the file again.
        for (var attempt = 1; ; attempt++)
            try
            {
                if (!File.Exists(path)) { loaded = true; return cached = null; }
                var bytes = File.ReadAllBytes(path);
                if (encrypt) bytes = ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser);
                // An empty file, as Clear can leave behind, fails to deserialize and lands in the
                // last catch as signed out.
                cached = JsonSerializer.Deserialize<TokenPair>(bytes, Json.Options);
                loaded = true;
                return cached;
            }
            catch (IOException) when (attempt < 5) { Thread.Sleep(100); }   // another process is writing
            catch (IOException) { return null; }                            // still locked: try again on the next load
            catch (Exception) { loaded = true; return cached = null; }      // corrupt or unreadable: signed out
    }

    public void Save(TokenPair pair)
    {
        // The pair is cached before any disk work, so this process keeps the session even when the
        // write below fails and the failure is ignored.
        cached = pair;
        loaded = true;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var bytes = JsonSerializer.SerializeToUtf8Bytes(pair, Json.Options);
            if (encrypt) bytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
            var tmp = path + ".new";
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, path, overwrite: true);      // same filesystem: the rename is the commit, the file is never half-written
            // This runs only after the rename succeeds, so a failed save leaves an earlier
            // sign-out marker in force for the next run.
            File.Delete(SignedOut);                      // signing in lifts the sign-out marker
        }
        catch { /* ignore */ }
    }

    public void Clear()
    {
        cached = null;
        loaded = true;
        // The marker is written before the delete, so a token file that survives still loads as
        // signed out in a later run.
        try { File.WriteAllBytes(SignedOut, []); }
        catch { }
        try
        {
            File.Delete(path);
        }
        catch
        {
            try { File.WriteAllBytes(path, []); }   // can't delete? empty it so reading it fails and the app treats you signed out
            catch { }
        }
    }
}
