/*
 * Encrypts and decrypts strings with the Windows Data Protection API through P/Invoke. Protect
 * turns text into UTF-8, encrypts it and returns base64; Unprotect reverses that and returns ""
 * when the input is empty, is not base64 or will not decrypt. Both go through Run, which pins the
 * managed input, calls the API, copies the native output into a managed array and frees the native
 * buffer. No extra entropy is passed, so decryption needs only the same user context.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace JalroLia.Core.Network;

/// <summary>
/// DPAPI wrapper. Proxy passwords are encrypted for the current Windows user,
/// so they cannot be read from the settings file by copying it to another Windows account.
/// </summary>
internal static class Dpapi
{
    /// <summary>
    /// Makes the call fail with an error instead of showing any prompt.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error return the failure code after a false result.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DATA_BLOB dataIn, string description, nint entropy,
        nint reserved, nint prompt, int flags, ref DATA_BLOB dataOut);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB dataIn, nint description, nint entropy,
        nint reserved, nint prompt, int flags, ref DATA_BLOB dataOut);

    /// <summary>
    /// The API allocates the output buffer, and the caller must release it with LocalFree.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint mem);

    public static string Protect(string text)
    {
        var data = Encoding.UTF8.GetBytes(text);
        return Convert.ToBase64String(Run(data, protect: true));
    }

    /// <summary>Returns "" if the blob will not decrypt (wrong user profile, corrupt file).</summary>
    public static string Unprotect(string base64)
    {
        // Returns early without calling the API when there is nothing stored.
        if (string.IsNullOrEmpty(base64)) return "";
        try
        {
            // Failures other than bad base64 or a Win32 error still propagate to the caller.
            return Encoding.UTF8.GetString(Run(Convert.FromBase64String(base64), protect: false));
        }
        catch (Exception ex) when (ex is FormatException or Win32Exception)
        {
            return "";
        }
    }

    private static byte[] Run(byte[] data, bool protect)
    {
        var input = new DATA_BLOB();
        var output = new DATA_BLOB();
        // Pinned so the garbage collector cannot move the array while native code reads it through
        // pbData.
        var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            input.cbData = data.Length;
            input.pbData = pin.AddrOfPinnedObject();

            // Decryption passes no entropy, matching encryption, which also passes none.
            bool ok = protect
                ? CryptProtectData(ref input, null, nint.Zero, nint.Zero, nint.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref output)
                : CryptUnprotectData(ref input, nint.Zero, nint.Zero, nint.Zero, nint.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref output);
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());

            var result = new byte[output.cbData];
            Marshal.Copy(output.pbData, result, 0, output.cbData);
            return result;
        }
        finally
        {
            pin.Free();
            // pbData stays zero when the call failed before allocating anything, so there is
            // nothing to free.
            if (output.pbData != nint.Zero) LocalFree(output.pbData);
        }
    }

    private struct DATA_BLOB
    {
        public int cbData;
        public nint pbData;
    }
}
