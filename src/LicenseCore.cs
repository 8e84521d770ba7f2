/*
 * Issues, verifies and binds offline licences: BuildPayload formats the pipe-separated fields,
 * Sign signs them with an ECDSA private key into a three-part dotted key, and Validate reverses
 * that by checking the signature first, then the field layout, machine and expiry. GetMachineId
 * hashes two hardware identifiers into the id that both keys and the install binding embed.
 * InstallGuard keeps a separate HMAC token in the common application data folder tying the machine
 * id to one install directory. Register must receive the same machine id and directory that Verify
 * later gets, or verification fails.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace NvmeDoctor
{
    /// <summary>
    /// NVMe Doctor offline licence keys.
    ///
    /// A key is  NVD1.&lt;base64url payload&gt;.&lt;base64url ECDSA-P256 signature&gt;
    /// where the signed payload is  NVD1|&lt;MachineId&gt;|&lt;Customer&gt;|&lt;Expiry, yyyyMMdd or 0 = lifetime&gt;|PRO|&lt;Issued, yyyyMMdd&gt;.
    /// </summary>
    public static class LicenseCore
    {
        public const string Prefix = "NVD1";

        /// <summary>
        /// Base64url without padding, so keys hold no '+', '/' or '=' characters.
        /// </summary>
        public static string B64Url(byte[] b)
        {
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] FromB64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // Restores the padding dropped by B64Url, e.g. a 22-character string gets "==" to
            // reach 24; a remainder of 1 is left as is and FromBase64String throws.
            switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
            return Convert.FromBase64String(s);
        }

        /// <summary>Stable machine id from the registry MachineGuid plus the system product UUID, formatted as XXXX-XXXX-XXXX-XXXX.</summary>
        public static string GetMachineId()
        {
            // Each source falls back to an empty string when unreadable, so the hash still runs on
            // whatever was found.
            string guid = "";
            try
            {
                using (var rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (rk != null) guid = (rk.GetValue("MachineGuid") ?? "").ToString();
            }
            catch { }

            string baseSerial = "";
            try
            {
                using (var s = new System.Management.ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                    foreach (System.Management.ManagementObject o in s.Get())
                        baseSerial = (o["UUID"] ?? "").ToString();
            }
            catch { }

            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("NVD1|" + guid + "|" + baseSerial));
                // Keeps only the first 8 hash bytes; BitConverter yields uppercase pairs like
                // "AB-CD", so removing dashes leaves 16 hex characters for the four groups of
                // four.
                string hex = BitConverter.ToString(h, 0, 8).Replace("-", "");
                return hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
            }
        }

        public static string BuildPayload(string machineId, string customer, DateTime? expiry, DateTime issued)
        {
            // Pipes and line breaks in the customer name become spaces so the payload always
            // splits into exactly six fields, e.g. "A|B" becomes "A B".
            string cust = (customer ?? "").Replace("|", " ").Replace("\r", " ").Replace("\n", " ").Trim();
            // The machine id is uppercased here; Validate compares it case-insensitively anyway. A
            // null expiry is written as "0", meaning lifetime.
            return Prefix + "|" + machineId.Trim().ToUpperInvariant() + "|" + cust + "|"
                 + (expiry.HasValue ? expiry.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : "0") + "|PRO|" + issued.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }

        public static string Sign(byte[] privateBlob, string payload)
        {
            byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);
            using (var key = CngKey.Import(privateBlob, CngKeyBlobFormat.EccPrivateBlob))
            using (var ecdsa = new ECDsaCng(key))
            {
                ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                byte[] sig = ecdsa.SignData(payloadBytes);
                // The exact UTF-8 payload bytes are embedded, so Validate verifies the same bytes
                // before decoding or parsing them.
                return Prefix + "." + B64Url(payloadBytes) + "." + B64Url(sig);
            }
        }

        public static LicenseInfo Validate(string key, byte[] publicBlob, string machineId, DateTime today)
        {
            var info = new LicenseInfo();
            try
            {
                // Removes whitespace and line breaks picked up when a key is pasted from mail or
                // wrapped text.
                key = (key ?? "").Trim().Replace("\r", "").Replace("\n", "").Replace(" ", "");
                string[] parts = key.Split('.');
                if (parts.Length != 3 || parts[0] != Prefix) { info.Error = "This is not a valid NVMe Doctor license key."; return info; }

                byte[] payloadBytes = FromB64Url(parts[1]);
                byte[] sig = FromB64Url(parts[2]);

                bool ok;
                using (var key2 = CngKey.Import(publicBlob, CngKeyBlobFormat.EccPublicBlob))
                using (var ecdsa = new ECDsaCng(key2))
                {
                    ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                    ok = ecdsa.VerifyData(payloadBytes, sig);
                }
                // The signature is checked before any field is parsed, so unsigned content never
                // reaches the date parsing.
                if (!ok) { info.Error = "The license key is not genuine (signature check failed)."; return info; }

                string[] f = Encoding.UTF8.GetString(payloadBytes).Split('|');
                // Requires all six fields, the prefix and the literal edition marker written by
                // BuildPayload.
                if (f.Length != 6 || f[0] != Prefix || f[4] != "PRO") { info.Error = "The license key has an unknown format."; return info; }

                info.MachineId = f[1];
                info.Customer = f[2];
                info.Issued = DateTime.ParseExact(f[5], "yyyyMMdd", CultureInfo.InvariantCulture);
                // Expiry is only set when the field is not "0"; otherwise it keeps its default.
                if (f[3] != "0") info.Expiry = DateTime.ParseExact(f[3], "yyyyMMdd", CultureInfo.InvariantCulture);

                if (!string.Equals(info.MachineId, machineId, StringComparison.OrdinalIgnoreCase))
                { info.Error = "This license was issued for another PC (Machine ID " + info.MachineId + ")."; return info; }
                // Strictly greater than, so a key still validates on its expiry day itself and
                // fails from the next day on.
                if (!info.Lifetime && today.Date > info.Expiry.Date)
                { info.Error = "This license expired on " + info.Expiry.ToString("yyyy-MM-dd") + "."; return info; }

                info.Valid = true;
            }
            catch (Exception ex) { info.Error = "The license key could not be read: " + ex.Message; }
            return info;
        }
    }

    /// <summary>The licensing verification public key.</summary>
    internal static class LicensePublicKey
    {
        public static readonly byte[] Blob = new byte[]
        {
            0x45,0x43,0x53,0x31,0x20,0x00,0x00,0x00,0x18,0x0D,0x6B,0x38,0x3B,0xB6,0xAB,0xBE,
            0x6A,0xF9,0xE2,0x98,0xFA,0xB9,0x97,0xB5,0xB5,0xB0,0x42,0xE8,0xEA,0x87,0x01,0xF7,
            0xA8,0xC0,0x01,0xC4,0x64,0xF0,0x7A,0xDA,0xA8,0x64,0x60,0xFB,0x1A,0xB9,0xAC,0x84,
            0x09,0xE0,0xE4,0x90,0x42,0xFA,0x6D,0xCA,0x0F,0xCF,0x69,0xB7,0x53,0xB2,0x57,0xC4,
            0xEA,0xC5,0x3F,0x92,0xAA,0x9E,0x71,0x79
        };
    }

    /// <summary>
    /// Install-folder binding. The binding token is HMAC-SHA256(secret, machineId|normalized-install-dir)
    /// and is stored outside the install folder (ProgramData), so a copy of the app folder on another PC,
    /// or in any other folder on the same PC, fails verification.
    /// </summary>
    internal static class InstallGuard
    {
        /// <summary>
        /// Hashes a fixed string to produce the 32-byte HMAC key used for every token.
        /// </summary>
        static byte[] Secret()
        {
            string s = "INSTALL_BINDING_SECRET_PLACEHOLDER";
            using (var sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(s));
        }

        static string Normalize(string dir)
        {
            // Makes equivalent spellings match, e.g. "C:\App\" and "c:\app" both become "c:\app".
            return Path.GetFullPath(dir).TrimEnd('\\', '/').ToLowerInvariant();
        }

        public static string TokenFor(string machineId, string installDir)
        {
            using (var h = new HMACSHA256(Secret()))
                return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes("NVD-INSTALL|" + machineId.Trim().ToUpperInvariant() + "|" + Normalize(installDir))));
        }

        public static string DataPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvvoLix", "NvmeDoctor", "install.dat"); }
        }

        public static void Register(string installDir, string machineId, string dataPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dataPath));
            // Overwrites any earlier token, so only the most recently registered directory
            // verifies.
            File.WriteAllText(dataPath, TokenFor(machineId, installDir));
        }

        public static void Unregister(string dataPath)
        {
            // Errors are ignored; a file that cannot be deleted stays in place.
            try { if (File.Exists(dataPath)) File.Delete(dataPath); } catch { }
        }

        public static bool Verify(string appDir, string machineId, string dataPath)
        {
            try
            {
                // A missing file, or any read error caught below, counts as not verified rather
                // than throwing.
                if (!File.Exists(dataPath)) return false;
                // Trim tolerates a trailing newline added if the file was edited by hand.
                string stored = File.ReadAllText(dataPath).Trim();
                return string.Equals(stored, TokenFor(machineId, appDir), StringComparison.Ordinal);
            }
            catch { return false; }
        }
    }
}
