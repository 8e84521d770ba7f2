using System;
using System.IO;

namespace NvmeDoctor
{
    /// <summary>The result of LicenseCore.Validate: the signed fields, and Error when the key is refused.</summary>
    public class LicenseInfo
    {
        public bool Valid;
        public string Error;
        public string MachineId;
        public string Customer;
        public DateTime Issued;
        public DateTime Expiry;
        /// <summary>A lifetime key (expiry field "0") leaves Expiry unset.</summary>
        public bool Lifetime { get { return Expiry == default(DateTime); } }
    }

    /// <summary>
    /// The licence of this install. Pro needs both a valid key for this PC and an install folder
    /// registered by the installer (InstallGuard), so a copied program folder runs as Lite.
    /// </summary>
    internal static class AppLicense
    {
        static string machineId;
        static LicenseInfo info;      // null when no key is stored

        public static bool IsPro { get; private set; }

        /// <summary>This PC's ID, read once: the WMI query behind it is slow.</summary>
        public static string MachineId { get { return machineId ?? (machineId = LicenseCore.GetMachineId()); } }

        static string KeyPath
        {
            // The same per-user folder as PersistState's file.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvvoLix", "NvmeDoctor", "license.key"); }
        }

        public static void Load()
        {
            string key = null;
            // An unreadable file counts as no key; the window then runs as Lite.
            try { if (File.Exists(KeyPath)) key = File.ReadAllText(KeyPath); } catch { }
            info = key == null ? null : LicenseCore.Validate(key, LicensePublicKey.Blob, MachineId, DateTime.Today);
            IsPro = info != null && info.Valid
                && InstallGuard.Verify(AppDomain.CurrentDomain.BaseDirectory, MachineId, InstallGuard.DataPath);
        }

        /// <summary>Checks a key and, only when it is valid, stores it and reloads. A refused key leaves the stored one untouched.</summary>
        public static LicenseInfo Activate(string key)
        {
            LicenseInfo r = LicenseCore.Validate(key, LicensePublicKey.Blob, MachineId, DateTime.Today);
            if (!r.Valid) return r;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(KeyPath));
                File.WriteAllText(KeyPath, key.Trim());
            }
            catch (Exception ex) { r.Valid = false; r.Error = "The license key could not be saved: " + ex.Message; return r; }
            Load();
            return r;
        }

        /// <summary>One line for the licence chip's tooltip and the activation window.</summary>
        public static string Describe()
        {
            if (IsPro)
                return "NVMe Doctor Pro - licensed to " + info.Customer + ", " + (info.Lifetime ? "lifetime license" : "valid until " + info.Expiry.ToString("yyyy-MM-dd"));
            if (info == null) return "NVMe Doctor Lite - no license key is installed.";
            if (!info.Valid) return "NVMe Doctor Lite - " + info.Error;
            // A valid key that is not Pro means InstallGuard refused this folder.
            return "NVMe Doctor Lite - the license key is valid, but this install is not registered. Reinstall NVMe Doctor to register it.";
        }
    }
}
