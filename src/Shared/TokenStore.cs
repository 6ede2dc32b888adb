/*
 * Keeps one token string in state.json under the machine-wide program folder, wrapping it with
 * DPAPI before saving and unwrapping it on read. Each public method takes _gate and then calls the
 * Load/Save helpers, which rely on that lock being held. Protection tries a native library first
 * and falls back to the managed ProtectedData API with LocalMachine scope. Reads turn failures
 * into null, while writes let protection and file errors reach the caller.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarbeTra.Core;

public sealed class TokenStore
{
    private readonly string _path;
    private readonly object _gate = new();

    /// <summary>Folder that holds the program's state.</summary>
    public static string StateDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Gartatra", "Alpha");

    public TokenStore()
    {
        var dir = StateDirectory;
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "state.json");
    }

    public string? GetEncryptedToken()
    {
        lock (_gate)
        {
            var st = LoadUnsafe();
            // A missing or blank stored value returns null without calling the crypto helpers.
            if (string.IsNullOrWhiteSpace(st?.ProtectedTokenBase64)) return null;
            return UnprotectToStringOrNull(st.ProtectedTokenBase64);
        }
    }

    public void SetEncryptedToken(string encryptedTokenBase64)
    {
        // Blank input is rejected before taking the lock, so nothing is written for it.
        if (string.IsNullOrWhiteSpace(encryptedTokenBase64)) throw new ArgumentException("Token is empty", nameof(encryptedTokenBase64));

        lock (_gate)
        {
            var protectedB64 = ProtectToBase64(encryptedTokenBase64);
            SaveUnsafe(new State(protectedB64));
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            // Clear writes a State whose value is null instead of deleting the file, so later
            // reads report no token.
            SaveUnsafe(new State(null));
        }
    }

    private State LoadUnsafe()
    {
        try
        {
            if (!File.Exists(_path)) return new State(null);
            // Default serializer options are used, so the JSON property is the PascalCase
            // ProtectedTokenBase64; an unreadable file or JSON null falls back to an empty State.
            return JsonSerializer.Deserialize<State>(File.ReadAllText(_path)) ?? new State(null);
        }
        catch
        {
            return new State(null);
        }
    }

    private void SaveUnsafe(State st)
    {
        var json = JsonSerializer.Serialize(st);
        File.WriteAllText(_path, json);
    }

    private static string ProtectToBase64(string plaintext)
    {
        // Prefer native crypto.dll DPAPI if available.
        var native = TryDpapiProtectBase64Native(plaintext);
        // A null pointer or one of the three load errors caught in the native helper makes it
        // return null, which selects the managed fallback here.
        if (!string.IsNullOrWhiteSpace(native)) return native;

        // Fallback: DPAPI via .NET (LocalMachine scope).
        var bytes = Encoding.UTF8.GetBytes(plaintext);
        var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(protectedBytes);
    }

    private static string? UnprotectToStringOrNull(string protectedTokenBase64)
    {
        try
        {
            // Exceptions the native helper does not catch itself land in the catch below and end
            // as null.
            var native = TryDpapiUnprotectBase64Native(protectedTokenBase64);
            if (!string.IsNullOrWhiteSpace(native)) return native;

            var protectedBytes = Convert.FromBase64String(protectedTokenBase64);
            var plainBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.LocalMachine);
            var s = Encoding.UTF8.GetString(plainBytes);
            // Base64 decoding failures, DPAPI errors and whitespace-only plaintext all end as
            // null, which callers see as no token.
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }
        catch
        {
            return null;
        }
    }

    private const string NativeDll = "crypto.dll";

    [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern IntPtr gartatra_dpapi_protect_base64([MarshalAs(UnmanagedType.LPUTF8Str)] string plaintext);

    [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern IntPtr gartatra_dpapi_unprotect_base64([MarshalAs(UnmanagedType.LPUTF8Str)] string protectedB64);

    [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern void gartatra_free(IntPtr ptr);

    private static string? TryDpapiProtectBase64Native(string plaintext)
    {
        // Only a missing library, a missing entry point or a wrong-architecture image are treated
        // as "native path unavailable"; other exceptions leave this method.
        try
        {
            var ptr = gartatra_dpapi_protect_base64(plaintext);
            if (ptr == IntPtr.Zero) return null;
            try
            {
                // The string is copied out of native memory before the finally block hands the
                // pointer to the library's own free function.
                return Marshal.PtrToStringUTF8(ptr);
            }
            finally
            {
                gartatra_free(ptr);
            }
        }
        catch (DllNotFoundException)
        {
            return null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
        catch (BadImageFormatException)
        {
            return null;
        }
    }

    private static string? TryDpapiUnprotectBase64Native(string protectedB64)
    {
        try
        {
            var ptr = gartatra_dpapi_unprotect_base64(protectedB64);
            if (ptr == IntPtr.Zero) return null;
            try
            {
                return Marshal.PtrToStringUTF8(ptr);
            }
            finally
            {
                gartatra_free(ptr);
            }
        }
        catch (DllNotFoundException)
        {
            return null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
        catch (BadImageFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Single-field record that forms the whole content of state.json; a null value means no token
    /// is stored.
    /// </summary>
    private sealed record State(string? ProtectedTokenBase64);
}
