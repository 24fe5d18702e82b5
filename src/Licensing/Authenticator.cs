/*
 * Decides once, during type initialization, whether the application is licensed or on trial. It
 * first derives SystemID, which is the MD5 hex of the system drive's volume serial, or else of the
 * processor IDs, or else of a fixed constant. A stored License.xml is accepted only when
 * MD5(ActivationCode + SystemID) equals its ProductId, so a license file matches only a machine
 * that yields the same SystemID. On trial, TrialInfo is taken from TrialManager. CanContinue
 * combines Status with that trial state, and Activator sets Status after a normal activation.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace CefSharpScraper.Licensing
{
    public class Authenticator
    {
		//interface:
		//CefSharpScraper.Licensing.Authenticator.CanContinue()
        //CefSharpScraper.Licensing.Authenticator.TrialInfo gives information about the trial status.

        internal static LicenseStatus Status;
        /// <summary>
        /// Assigned only in the static constructor, and only when Status is OnTrial. Otherwise it
        /// remains null.
        /// </summary>
        internal static TrialInfo TrialInfo;
        internal static readonly string LicenseFileName;
        /// <summary>
        /// SystemID must be computed before the license check because the hash comparison uses it.
        /// When no license file exists, Status keeps its default enum value.
        /// </summary>
        static Authenticator()
        {
            LicenseFileName = Globals.AppDataDir + @"\License.xml";
            try
            {
                SystemID = GetSystemId();
                try
                {
                    if (File.Exists(LicenseFileName))
                    {
                        using (Stream stream = File.Open(LicenseFileName, FileMode.Open))
                        {
                            XmlSerializer serializer = new XmlSerializer(typeof(License));
                            License license = (License)serializer.Deserialize(stream);
                            if (license != null && CalculateMD5Hash(license.ActivationCode + Authenticator.SystemID) == license.ProductId)
                            {
                                Status = LicenseStatus.Licensed;
                            }
                            else
                            {
                                Status = LicenseStatus.OnTrial;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // A license file that cannot be opened or parsed is treated as trial.
                    Status = LicenseStatus.OnTrial;
                }
                if (Status == LicenseStatus.OnTrial)
                {
                    TrialInfo = TrialManager.TrialInfo;
                }
            }
            catch (Exception)
            {
                // Any exception from GetSystemId or from reading TrialManager.TrialInfo ends here
                // and sets Status to Licensed.
                Status = LicenseStatus.Licensed;
            }
        }

        /// <summary>
        /// Reads ProductId from the file without repeating the hash check. Returns null when the
        /// file is absent or cannot be read.
        /// </summary>
        internal static string GetProductId()
        {
            try
            {
                if (!File.Exists(LicenseFileName))
                {
                    return null;
                }
                using (Stream stream = File.Open(LicenseFileName, FileMode.Open))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(License));
                    License license = (License)serializer.Deserialize(stream);
                    return license.ProductId;
                }
            }
            catch
            {
                return null;
            }
        }

        internal static bool TryGetProductId(out string prodId) 
        {
            // The file is read only when Status is Licensed. The method returns false for both
            // null and empty ids.
            prodId = Status == LicenseStatus.Licensed ? GetProductId() : null;
            return !string.IsNullOrEmpty(prodId);
        }

        /// <summary>
        /// The volume serial is used first and the processor IDs second. The fixed constant is
        /// hashed like the others, so SystemID is always a 32-character lowercase hex string.
        /// </summary>
        private static string GetSystemId()
        {
            string systemId = GetVolumeSerial();
            if (string.IsNullOrEmpty(systemId))
            {
                systemId = GetProcessorId();
                if (string.IsNullOrEmpty(systemId))
                {
                    systemId = "da0e3bb6ec5d35ba5e466fb52fc3db3d";
                }
            }
            return CalculateMD5Hash(systemId);
        }

        [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformation")]
        private static extern long GetVolumeInformation(
            string PathName,
            StringBuilder VolumeNameBuffer,
            UInt32 VolumeNameSize,
            ref UInt32 VolumeSerialNumber,
            ref UInt32 MaximumComponentLength,
            ref UInt32 FileSystemFlags,
            StringBuilder FileSystemNameBuffer,
            UInt32 FileSystemNameSize);

        internal static string GetVolumeSerial()
        {
            try
            {
                string strDriveLetter = System.Environment.GetEnvironmentVariable("SystemDrive");
                uint serNum = 0;
                uint maxCompLen = 0;
                StringBuilder VolLabel = new StringBuilder(256); // Label
                uint VolFlags = 0;
                StringBuilder FSName = new StringBuilder(256); // File System Name
                // Builds the root path, for example "C:" + "\\" gives "C:\". The native return
                // value is not checked.
                GetVolumeInformation(strDriveLetter + "\\",
                                    VolLabel, (UInt32)VolLabel.Capacity,
                                    ref serNum, ref maxCompLen,
                                    ref VolFlags, FSName,
                                    (UInt32)FSName.Capacity);
                // Renders the 32-bit serial in decimal, for example 0x1A2B3C4D becomes
                // "439041101". If the call leaves serNum untouched, the result is "0" rather than
                // null or empty.
                return Convert.ToString(serNum);

            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Getter-only auto-property, so it can be assigned only in the static constructor.
        /// </summary>
        public static string SystemID  { get; }

        internal static string GetProcessorId()
        {
            try
            {
                StringBuilder processorIds = new StringBuilder();
                using (System.Management.ManagementClass mc = new System.Management.ManagementClass("Win32_Processor"))
                {
                    using (System.Management.ManagementObjectCollection moc = mc.GetInstances())
                    {
                        foreach (System.Management.ManagementObject mo in moc)
                        {
                            // IDs from several processors are concatenated with no separator.
                            processorIds.Append(mo.Properties["ProcessorID"].Value.ToString());
                        }
                    }
                }
                return processorIds.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Hashes the ASCII bytes of input and returns lowercase hex, two digits per byte, 32
        /// characters in all. For example, "abc" gives "900150983cd24fb0d6963f7d28e17f72".
        /// Non-ASCII characters are encoded as '?' before hashing.
        /// </summary>
        internal static string CalculateMD5Hash(string input)
        {
            MD5 md5 = MD5.Create();
            byte[] inputBytes = Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString();
        }

        public static bool CanContinue()
        {
            // Short-circuit evaluation means TrialInfo is read only when Status is not Licensed.
            // TrialInfo is assigned only on the OnTrial path.
            return Status == LicenseStatus.Licensed || TrialInfo.Status == TrialInfo.TrialStatus.Active;
        }
    }
}
