/*
 * Wraps a native library's encrypt and decrypt exports for activation tokens through P/Invoke,
 * passing strings in as UTF-8 and reading back UTF-8 strings that the library allocated. Each
 * public method calls a private OrThrow helper and turns any exception into null, which the parser
 * treats as an invalid link. The helpers turn a zero pointer into an exception and hand every
 * non-zero returned pointer back to the library's free export, so the memory is released by the
 * allocator that owns it. Loading failures are rewrapped with a message saying the library is
 * missing, lacks exports or has the wrong architecture.
 */
using System.Runtime.InteropServices;

namespace GarbeTra.Core.Keys;

public static class KeyTokenCodec
{
    private const string NativeDll = "crypto.dll";

    /// <summary>
    /// The code treats a zero pointer from either export as failure, and any other pointer must be
    /// released with gartatra_free.
    /// </summary>
    [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "gartatra_decrypt_from_base64")]
    private static extern IntPtr gartatra_decrypt_from_base64([MarshalAs(UnmanagedType.LPUTF8Str)] string base64Token);

    [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "gartatra_encrypt_to_base64")]
    private static extern IntPtr gartatra_encrypt_to_base64([MarshalAs(UnmanagedType.LPUTF8Str)] string plainToken);

    [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "gartatra_free")]
    private static extern void gartatra_free(IntPtr ptr);

    public static string? DecryptFromBase64(string base64Token)
    {
        try
        {
            return DecryptNativeOrThrow(base64Token);
        }
        catch
        {
            // The catch has no filter, so the messages wrapped by the helper are discarded here
            // and only null reaches the caller.
            return null;
        }
    }

    public static string? EncryptToBase64(string plainToken)
    {
        try
        {
            return EncryptNativeOrThrow(plainToken);
        }
        catch
        {
            return null;
        }
    }

    // crypto.dll содержит gartatra_decrypt_from_base64.
    // Это C/CPP-логика, чтобы использовать её в .NET — нужен P/Invoke.
    private static string DecryptNativeOrThrow(string base64Token)
    {
        try
        {
            var ptr = gartatra_decrypt_from_base64(base64Token);
            if (ptr == IntPtr.Zero)
                throw new InvalidOperationException("Native decrypt returned null.");
            try
            {
                // Ptr is expected to be UTF-8 string.
                return Marshal.PtrToStringUTF8(ptr) ?? throw new InvalidOperationException("Native decrypt returned empty string.");
            }
            finally
            {
                // This runs after the string is copied into managed memory, and also if the copy
                // throws, so the native buffer is freed exactly once.
                gartatra_free(ptr);
            }
        }
        catch (DllNotFoundException ex)
        {
            throw new InvalidOperationException("crypto.dll not found (native crypto required).", ex);
        }
        catch (EntryPointNotFoundException ex)
        {
            throw new InvalidOperationException("crypto.dll is missing required exports (native crypto required).", ex);
        }
        catch (BadImageFormatException ex)
        {
            throw new InvalidOperationException("crypto.dll has wrong architecture (native crypto required).", ex);
        }
    }

    private static string EncryptNativeOrThrow(string plainToken)
    {
        try
        {
            var ptr = gartatra_encrypt_to_base64(plainToken);
            if (ptr == IntPtr.Zero)
                throw new InvalidOperationException("Native encrypt returned null.");
            try
            {
                return Marshal.PtrToStringUTF8(ptr) ?? throw new InvalidOperationException("Native encrypt returned empty string.");
            }
            finally
            {
                gartatra_free(ptr);
            }
        }
        catch (DllNotFoundException ex)
        {
            throw new InvalidOperationException("crypto.dll not found (native crypto required).", ex);
        }
        catch (EntryPointNotFoundException ex)
        {
            throw new InvalidOperationException("crypto.dll is missing required exports (native crypto required).", ex);
        }
        catch (BadImageFormatException ex)
        {
            throw new InvalidOperationException("crypto.dll has wrong architecture (native crypto required).", ex);
        }
    }
}
