/*
 * Exposes facts about the client, its build and the device as named Configurable settings, most of
 * them defaulting to values from Platform.Environment. It also derives a per-user install
 * identifier and persists it in a "serial-number" file under the app data path. On first use, a
 * stored value of the right length is reused. Otherwise a new seed is taken from the hardware
 * UUID, then from a hash of the hardware serial, then from a random GUID. The seed is hashed
 * together with the OS user name and written back. SerialNumber and InstallId share one Lazy, so
 * this work runs at most once per process.
 */
using System;
using System.IO;
using System.Threading;
using Platform;
using Platform.Utility;

namespace SolraBex.Configuration
{
    public static class ClientInfo
    {
        /// <summary>
        /// Each field passes an expression naming itself, and Configurable reads only the member's
        /// name and declaring type from it. This gives keys such as
        /// "SolraBex.Configuration.ClientInfo.ProcessIdentifier". The class carries no
        /// ConfigurableOptions attribute, so fields without their own attribute fall back to
        /// TestOnly.
        /// </summary>
        public static readonly Configurable<string> ProcessIdentifier =
            new Configurable<string>(() => ProcessIdentifier, Platform.Environment.ProcessIdentifier);

        /// <summary>
        /// Remote marks this setting as changeable by remote configuration; the usage strings
        /// travel with the Configurable as its Usage text.
        /// </summary>
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<string> AgentName = 
            new Configurable<string>(() => AgentName, Platform.Environment.AgentName,
                                     new[]
                                         {
                                             "AgentName is used with other properties to form the UserAgent string.",
                                             "For details see: https://wiki.example/index.php/FraudDataGather/Device_Integration#User_Agent",
                                             "This is not normally changed in Prod, but rather in alpha, beta, performance, and stress testing.",
                                             "This way the metrics for Prod clients can be isolated."
                                         });

        public static readonly Configurable<string> Build = new Configurable<string>(() => Build, Platform.Environment.Build);

        public static readonly Configurable<string> CommitId = new Configurable<string>(() => CommitId, Platform.Environment.CommitId);

        [ConfigurableOptions(ConfigurableOption.Remote)] // allow for datastore coop between devices
        public static readonly Configurable<string> DataStoreRootPath =
            new Configurable<string>(() => DataStoreRootPath, Platform.Environment.DataStoreRootPath);

        public static readonly Configurable<string> DeviceType = new Configurable<string>(() => DeviceType, Platform.Environment.DeviceType);

        public static readonly Configurable<string> DotNetBits = new Configurable<string>(() => DotNetBits, Platform.Environment.DotNetBits);

        public static readonly Configurable<string> DotNetVersion = new Configurable<string>(() => DotNetVersion, Platform.Environment.DotNetVersion);

        /// <summary>
        /// The export and the remote configuration file group settings under ModuleName, then
        /// FeatureName; ModuleVersion keys the export's header lines.
        /// </summary>
        public static readonly Configurable<string> FeatureName = new Configurable<string>(() => FeatureName, "Configurables");

        /// <summary>
        /// Assigned in the static constructor to the same Lazy that backs SerialNumber. Its value
        /// is therefore always the computed identifier, even when SerialNumber itself is overridden
        /// through ConfigurableManager.
        /// </summary>
        public static readonly Lazy<string> InstallId;

        public static readonly Configurable<string> ModuleName = new Configurable<string>(() => ModuleName, "SolraBex");

        /// <summary>
        /// Version is declared further down, but the Lazy defers reading Version.Value until first
        /// use, by which time every static field has been initialized.
        /// </summary>
        public static readonly Configurable<string> ModuleVersion = new Configurable<string>(() => ModuleVersion, new Lazy<string>(() => Version.Value));

        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<string> OSModel = new Configurable<string>(() => OSModel, Platform.Environment.OSModel);

        public static readonly Configurable<string> OSVersion = new Configurable<string>(() => OSVersion, Platform.Environment.OSVersion);

        public static readonly Configurable<string> Processor = new Configurable<string>(() => Processor, Platform.Environment.Processor);

        /// <summary>
        /// Not readonly and not set inline, because it is built in the static constructor around
        /// the shared Lazy.
        /// </summary>
        public static Configurable<string> SerialNumber;

        private static Lazy<string> LazySerialNumber;

        public static readonly Configurable<string> Version =
            new Configurable<string>(() => Version,
                                     string.Format("{0}.{1}",
                                                   Platform.Environment.AssemblyVersion,
                                                   Platform.Environment.CommitId)); 

        /// <summary>
        /// The serial number is computed lazily, at most once, and under a lock, so file access and
        /// hardware queries happen only on first use. InstallId is the same stored value.
        /// </summary>
        static ClientInfo()
        {
            LazySerialNumber = new Lazy<string>(GetSerialNumber, LazyThreadSafetyMode.ExecutionAndPublication);
            SerialNumber = new Configurable<string>(() => SerialNumber, LazySerialNumber);
            InstallId = LazySerialNumber;
        }

        /// <summary>
        /// Returns the file's text unchanged, or an empty string when the file is absent or reading
        /// it throws for any reason.
        /// </summary>
        private static string GetStoredSerialNumber()
        {
            var serialFilePath = Path.Combine(Platform.Environment.AppDataPath, @"serial-number");
            try
            {
                if (File.Exists(serialFilePath))
                {
                    return File.ReadAllText(serialFilePath);
                }
            }
            catch
            {
                // do nothing
            }

            return string.Empty;
        }

        /// <summary>
        /// Normalizes before writing by removing dashes and lowercasing, so "AB-CD" is stored as
        /// "abcd". If writing fails, the value is simply not kept, and the next process start
        /// computes a fresh one.
        /// </summary>
        private static void StoreSerialNumber(string serialNumber)
        {
            serialNumber = serialNumber.Replace(@"-", string.Empty).ToLowerInvariant();

            var serialFilePath = Path.Combine(Platform.Environment.AppDataPath, @"serial-number");
            try
            {
                if (File.Exists(serialFilePath))
                {
                    File.Delete(serialFilePath);
                }

                File.WriteAllText(serialFilePath, serialNumber);
            }
            catch
            {
                // do nothing
            }
        }

        private static string GetSerialNumber()
        {
            var serialNumber = GetStoredSerialNumber();
            // A stored value is trusted only if it is not blank and has exactly the length of the
            // literal; anything else falls through to regeneration.
            if (!string.IsNullOrWhiteSpace(serialNumber) && serialNumber.Length == @"6D65F97D490244FE8D6DA5A52D33AB1F".Length)
            {
                return serialNumber;
            }

            try
            {
                serialNumber = Amazon.Auth.Map.Mac.DeviceInfo.HardwareUuid;
            }
            catch
            {
                // ignore
            }

            try
            {
                if (string.IsNullOrEmpty(serialNumber))
                {
                    // Tried only when the hardware UUID gave nothing or threw; the raw serial is
                    // hashed rather than used directly.
                    serialNumber = MD5.ComputeMD5(Amazon.Auth.Map.Mac.DeviceInfo.SerialNumber);
                }
            }
            catch
            {
                // ignore
            }

            if (string.IsNullOrEmpty(serialNumber))
            {
                // A random GUID is the last resort, so on such a device the identifier stays
                // stable only as long as the stored copy survives.
                serialNumber = Guid.NewGuid().ToString();
            }

            // Mixing in the OS user name gives each user account on the same machine a different
            // identifier from the same hardware seed.
            serialNumber = MD5.ComputeMD5(Platform.Environment.OSUserName + serialNumber);
            StoreSerialNumber(serialNumber);
            return serialNumber;
        }

    }
}
