/*
 * Runs SecretStore's bytes through the Windows DPAPI of the current user: protect encrypts, the
 * reverse decrypts. Where crypt32 is missing the call throws, and Save and Load swallow that.
 */
using System.Runtime.InteropServices;

namespace VRHost;

internal static partial class SecretStore
{
    /// <summary>Null quando a chamada do DPAPI falha (outro usuario, outro PC, arquivo mexido).</summary>
    internal static byte[]? Transform(byte[] data, bool protect)
    {
        var input = new Blob { Size = data.Length, Data = Marshal.AllocHGlobal(Math.Max(1, data.Length)) };
        var output = new Blob();
        try
        {
            Marshal.Copy(data, 0, input.Data, data.Length);
            bool ok = protect
                ? CryptProtectData(ref input, "VRHost", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref output)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref output);
            if (!ok) return null;
            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, output.Size);
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(input.Data);
            if (output.Data != IntPtr.Zero) LocalFree(output.Data);
        }
    }
}
