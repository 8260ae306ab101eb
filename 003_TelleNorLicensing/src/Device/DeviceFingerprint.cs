using System;
using System.Security.Cryptography;
using System.Text;

namespace TelleNor.Licensing.Device
{
    /// <summary>Identificador do posto: SHA-256 (hex) do nome da máquina e do MachineGuid; não reversível.</summary>
    public static class DeviceFingerprint
    {
        public static string Hash(string machineName, string machineGuid)
        {
            var text = (machineName ?? "").Trim().ToUpperInvariant() + "|" + (machineGuid ?? "").Trim().ToLowerInvariant();
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }
    }
}
