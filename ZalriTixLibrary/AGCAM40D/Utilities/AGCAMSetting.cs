/*
 * Loads the AGEX.xml settings file from a fixed path into one shared AGCAMBase object, and
 * resolves the FMS export path through the machine registry. AGCAMReader is a lazily created
 * singleton whose private constructor calls LoadFromXml, so the first Instance() call does the
 * file, registry and Common.xml reads. LoadFromXml copies the recognized child elements of the
 * AGEXSetting root. It then fills FMSExportPath from the registry if it is still empty, and
 * replaces the patient root paths with FMSExportPath unless Common.xml selects the Delta patient
 * mode. Any failure while loading shows the message and ends the process.
 */
using System;
using System.Linq;
using System.Xml;
using System.Windows.Forms;
using Common.AGXML;
using Common.Utilities;
using Microsoft.Win32;

namespace AGCAM40D.Utilities
{
    /// <summary>
    /// Supported properites of Xml file
    /// </summary>
    public class AGCAMBase
    {
        /// <summary>
        /// Every value is the raw element text, so flag-like settings stay strings, and an element
        /// absent from AGEX.xml leaves its property null.
        /// </summary>
        public string CamPath { get; set; }
        public string TempChk_Sho { get; set; }
        public string ImgExportPath { get; set; }
        public string FMSExportPath { get; set; }
        public string PatientRootPath { get; set; }
        public string Template_Chk1_checked { get; set; }
        /// <summary>
        /// Set from PAT_FOLDER_PATH and kept equal to PatientRootPath; LoadFromXml may overwrite
        /// both with FMSExportPath.
        /// </summary>
        public string AGEXDATA_XML { get; set; }
        public string MoviePath { get; set; }

    }

    /// <summary>
    /// Singletone Class
    /// Reading actiongate file "C:\\actionGATE\\AGEX.xml"
    /// Handle b xml Document
    /// </summary>
    public class AGCAMReader
    {
        /// <summary>
        /// The only location LoadFromXml reads; no other path is tried.
        /// </summary>
        public static readonly string AGCAMPath = "C:\\actionGATE\\AGEX.xml";
        public static readonly string SubKeyFolderReistry = "SOFTWARE";

        /// <summary>
        /// Supported Node Name
        /// </summary>
        public static readonly string AgcamSettingNode = "AGEXSetting";
        /// <summary>
        /// Element names are matched case-sensitively against child elements of the AGEXSetting
        /// root.
        /// </summary>
        public static readonly string ImgExportPathName = "IMG_EXPORT_PATH";
        public static readonly string FMSExportPathName = "FMS_EXPORT_PATH";
        public static readonly string CamPathName = "CAM_PATH";
        public static readonly string UseShofu = "TEMPCHK_SHO";
        public static readonly string MoviePath = "MOVIE_PATH";
        public static readonly string TEMPLATE_CHK1Name = "TEMPLATE_CHK1";
        public static readonly string MOVIE_IMPORT_DIRECTORY = "MOVIE_IMPORT_PATH";
        public static readonly string PATFolderPathName = "PAT_FOLDER_PATH";
        /// <summary>
        /// Value of the Patient field in Common.xml that keeps PatientRootPath from AGEX.xml; any
        /// other value, including the empty default, switches it to FMSExportPath.
        /// </summary>
        public static readonly string CommonXML_PatientDelta = "Delta";
        /// <summary>
        /// Subkey under HKLM\SOFTWARE chosen when the process is 64-bit; RegistryNormalKey is used
        /// otherwise.
        /// </summary>
        public static readonly string RegistryKey64 = @"Wow6432Node" + "\\" + "Cyvinex\\YView";
        public static readonly string RegistryNormalKey = @"Cyvinex\YView";
        /// <summary>
        /// Returned by GetValueFromRegistry whenever neither the registry nor the XML gives a
        /// usable path.
        /// </summary>
        public static readonly string DefaultCommonFolder = @"\\compurayserver\i-exp";
        public static readonly string RegistryKeyName = "BaseFolder";
        private static AGCAMReader _instance;
        private AGCAMBase _aGCAMBaseObj;


        private AGCAMReader()
        {
            LoadFromXml();
        }
        /// <summary>
        /// Creates the reader on the first call and returns the same object afterwards, so AGEX.xml
        /// is read once unless LoadFromXml is called again.
        /// </summary>
        public static AGCAMReader Instance()
        {
            if (_instance == null)
            {
                _instance = new AGCAMReader();
            }

            return _instance;
        }

        public AGCAMBase AGCAMBaseObj
        {
            get
            {
                if (_aGCAMBaseObj == null)
                {
                    _aGCAMBaseObj = new AGCAMBase();
                }

                return _aGCAMBaseObj;
            }
            set
            {
                _aGCAMBaseObj = value;
            }
        }

        /// <summary>
        /// Load AGEX.xml
        /// </summary>
        public void LoadFromXml()
        {
            // A new object is made on every call, so a reload discards earlier values rather than
            // merging them.
            _aGCAMBaseObj = new AGCAMBase();
            // Create An instance of XmlDocument
            XmlDocument doc = new XmlDocument();
            try
            {
                // Load xml file from path AGCAMPath
                doc.Load(AGCAMPath);

                // Looping the Xml Structure 
                foreach (XmlNode node in doc.ChildNodes)
                {
                    if (node.Name == AgcamSettingNode)
                    {
                        foreach (XmlNode chirdNode in node.ChildNodes)
                        {
                            // Match each node in xml with supported node name
                            if (chirdNode.Name == CamPathName)
                            {
                                _aGCAMBaseObj.CamPath = chirdNode.InnerText;
                            }
                            else if (chirdNode.Name == UseShofu)
                            {
                                _aGCAMBaseObj.TempChk_Sho = chirdNode.InnerText;
                            }
                            else if (chirdNode.Name == ImgExportPathName)
                            {
                                _aGCAMBaseObj.ImgExportPath = chirdNode.InnerText;
                                
                            }
                            else if (chirdNode.Name == FMSExportPathName)
                            {
                                
                                // Only this element goes through the registry. A non-empty
                                // BaseFolder value wins over the XML text, and the XML text is
                                // used only when the registry key itself is absent.
                                _aGCAMBaseObj.FMSExportPath = GetValueFromRegistry(chirdNode.InnerText);
                            }
                            else if (chirdNode.Name == PATFolderPathName)
                            {
                                _aGCAMBaseObj.PatientRootPath = chirdNode.InnerText;
                                _aGCAMBaseObj.AGEXDATA_XML = _aGCAMBaseObj.PatientRootPath;
                            }
                            else if (chirdNode.Name == TEMPLATE_CHK1Name)
                            {
                                _aGCAMBaseObj.Template_Chk1_checked = chirdNode.InnerText;
                            }
                            else if (chirdNode.Name == MoviePath)
                            {
                                _aGCAMBaseObj.MoviePath = chirdNode.InnerText;
                            }
                        }
                    }
                }
                // Covers a file with no FMS_EXPORT_PATH element; GetValueFromRegistry(null) gives
                // the registry value or DefaultCommonFolder, so the path is non-empty afterwards.
                if (string.IsNullOrEmpty(_aGCAMBaseObj.FMSExportPath))
                {
                    _aGCAMBaseObj.FMSExportPath = GetValueFromRegistry(null);
                }

                // Touching CommonXML here runs its static read. If Common.xml was missing the item
                // holds the defaults.
                if (CommonXML.m_CommonSettingItem.Patient != CommonXML_PatientDelta)
                {
                    // Example: with Common.xml missing, Patient is "", so PatientRootPath and
                    // AGEXDATA_XML both become the FMS export path and PAT_FOLDER_PATH is dropped.
                    _aGCAMBaseObj.PatientRootPath = _aGCAMBaseObj.FMSExportPath;
                    _aGCAMBaseObj.AGEXDATA_XML = _aGCAMBaseObj.FMSExportPath;
                }

            }
            catch (Exception e)
            {
                // Any load, parse or registry error is fatal here: the message is shown and the
                // process exits with code 0, so callers never get a partly loaded reader.
                MessageBox.Show(e.Message);
                Environment.Exit(0);
            }

        }

        private bool IsProcess64Bit()
        {
            return Environment.Is64BitProcess;
        }

        /// <summary>
        /// Looks under HKLM\SOFTWARE plus the bitness-dependent subkey. It returns the BaseFolder
        /// value if that is non-empty. Otherwise it returns the non-empty XML path, but only when
        /// the key itself is missing, and DefaultCommonFolder in every other case. Example: the key
        /// exists, BaseFolder is empty and pathFromXml is "D:\exp", so the result is
        /// DefaultCommonFolder.
        /// </summary>
        public string GetValueFromRegistry(string pathFromXml)
        {
            using var regParentKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SubKeyFolderReistry, false);
            // The null-conditional stops a missing SOFTWARE key from throwing; both keys are
            // disposed by the using declarations when the method exits.
            using var regKey = regParentKey?.OpenSubKey(IsProcess64Bit() ? RegistryKey64 : RegistryNormalKey, false);
            if (regKey == null)
            {
                if (!string.IsNullOrEmpty(pathFromXml))
                {
                    return pathFromXml;
                }
            }
            else
            {
                try
                {
                    // A non-string registry value makes the cast throw, and the catch turns that
                    // into DefaultCommonFolder.
                    string value = (string)regKey.GetValue(RegistryKeyName);
                    if (!string.IsNullOrEmpty(value))
                    {
                        return value;
                    }
                }
                catch (Exception)
                {
                    return DefaultCommonFolder;
                }

            }

            return DefaultCommonFolder;
        }
    }
}
