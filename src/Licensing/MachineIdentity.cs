using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TimeToStart.Licensing;

/// <summary>
/// Two identifiers of this PC, sent with each activation and binding the usage record to it. Either
/// one matching is enough for a license, so a license survives a change to one of them.
/// </summary>
public sealed record MachineIdentity(string M1, string M2)
{
    private static MachineIdentity? _current;

    /// <summary>
    /// This PC's identity: M1 from Windows' MachineGuid, M2 from the system drive's volume serial
    /// number. Read once per process; Windows only.
    /// </summary>
    public static MachineIdentity Current => _current ??= new(Hash(ReadMachineGuid()), Hash(ReadVolumeSerial()));

    /// <summary>
    /// Hashing with the product code keeps the raw values private and gives each product its own
    /// identifiers. The first 12 bytes are 20 characters of the key alphabet, short enough to be
    /// typed into the offline activation page.
    /// </summary>
    private static string Hash(string value) =>
        LicenseKey.Base32(SHA256.HashData(Encoding.UTF8.GetBytes(ProductLicensing.TimeToStart.ProductCode + value)).AsSpan(0, 12));

    private static string ReadMachineGuid()
    {
        // The 64-bit view, because a 32-bit process would otherwise be redirected to a key that
        // has no MachineGuid.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string ?? "";
    }

    private static string ReadVolumeSerial()
    {
        var root = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
        return GetVolumeInformationW(root, 0, 0, out uint serial, out _, out _, 0, 0) ? serial.ToString("X8") : "";
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformationW(string rootPathName, nint volumeNameBuffer, int volumeNameSize,
        out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
        nint fileSystemNameBuffer, int fileSystemNameSize);
}
