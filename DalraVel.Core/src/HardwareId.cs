using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DalraVel.Core;

/// <summary>
/// The machine code: a hash of facts of this computer that no user or setting changes. Licence
/// keys and the trial record are tied to it, and the licence window shows it.
/// </summary>
public static class HardwareId
{
    /// <summary>Sixteen hex digits, read afresh on every call.</summary>
    public static string Current
    {
        get
        {
            // Network adapters are left out: they come and go (VPN, docking) and would move the code.
            string facts = string.Join("|", Environment.MachineName.ToUpperInvariant(), Environment.ProcessorCount,
                Environment.Is64BitOperatingSystem, Environment.OSVersion.Platform, InstallId());
            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(facts)), 0, 8).Replace("-", string.Empty);
        }
    }

    /// <summary>Groups of four for reading aloud: 0A1B-2C3D-4E5F-6071.</summary>
    public static string Format(string id)
    {
        string plain = id.Replace("-", string.Empty).ToUpperInvariant();
        return string.Join("-", Enumerable.Range(0, (plain.Length + 3) / 4)
            .Select(i => plain.Substring(i * 4, Math.Min(4, plain.Length - i * 4))));
    }

    /// <summary>The system's own id: Windows' MachineGuid, /etc/machine-id elsewhere, empty when unreadable.</summary>
    private static string InstallId()
    {
        try
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : string.Empty;
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string ?? string.Empty;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
        {
            return string.Empty;
        }
    }
}
