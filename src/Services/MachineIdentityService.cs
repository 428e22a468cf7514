/*
 * Builds a per-machine request code by hashing the computer name, the Windows MachineGuid and the
 * OS bitness with SHA-256.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace JALDERO.PdfDirekt.Services;

public static class MachineIdentityService
{
    public static string GetRequestCode()
    {
        var machineGuid = string.Empty;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
            // A missing key or a read error leaves the GUID empty, so the code then rests on the
            // name and bitness only.
            machineGuid = Convert.ToString(key?.GetValue("MachineGuid")) ?? string.Empty;
        }
        catch
        {
            // ignore
        }

        var source = new[] { Environment.MachineName, machineGuid, Environment.Is64BitOperatingSystem ? "x64" : "x86" };
var basis = string.Join("|", source);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(basis));
        // Keeps the first 20 uppercase hex characters of the hash.
        return "FLPDF-" + Convert.ToHexString(hash)[..20];
    }
}
