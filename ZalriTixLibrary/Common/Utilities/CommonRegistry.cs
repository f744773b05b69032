/*
 * Resolves the iExp base folder: a non-empty caller path first, then the BaseFolder value under
 * HKLM\SOFTWARE with a subkey chosen by process bitness, then a fixed local default folder.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Xml.XPath;
using System.Linq;


namespace Common.Utilities
{
    /// <summary>
    /// Support Common Registry
    /// </summary>
    internal class CommonRegistry
    {
        public static readonly string SubKeyFolderReistry = "SOFTWARE";
        public static readonly string RegistryKey64 = @"Wow6432Node" + "\\" + "Cyvinex\\YView";
        public static readonly string RegistryNormalKey = @"Cyvinex\YView";
        public static readonly string DefaultCommonFolder = @"C:\compurayserver\i-exp";
        public static readonly string RegistryKeyName = "BaseFolder";
        public static readonly string CommonSettingFileName = "Common.xml";

        /// <summary>
        /// Get EXP Folder Location
        /// </summary>
        /// <param name="localPath">Path from Xml File</param>
        public static string GetIExpPath(string localPath)
        {
            if (!string.IsNullOrEmpty(localPath))
            {
                return localPath;
            }

            using var regParentKey = Registry.LocalMachine.OpenSubKey(SubKeyFolderReistry, false);
            using var regKey = regParentKey?.OpenSubKey(Environment.Is64BitProcess ? RegistryKey64 : RegistryNormalKey, false);
            if (regKey != null)
            {
                // A missing BaseFolder value is not replaced here: GetValue returns null and so
                // does this method. A non-string value makes the cast throw.
                return (string)regKey.GetValue(RegistryKeyName);
            }
            return DefaultCommonFolder;
        }
    }
}
