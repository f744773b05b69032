/*
 * Loads Common.xml from the iExp folder into a static CommonSettingItem, through the static
 * constructor on first use of CommonXML. A missing or unreadable file leaves the constructor
 * defaults of empty strings, so readers such as AGCAMReader get an item even without the file.
 */
using Common.Utilities;
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.IO;


namespace Common.AGXML
{
    /// <summary>
    /// CommonXML
    /// </summary>
    public class CommonXML
    {
        public static CommonSettingItem m_CommonSettingItem = null;
        public static readonly string CommonSettingFileName = "Common.xml";
        /// <summary>
        /// default constructor
        /// </summary>
        static CommonXML()
        {
            if (m_CommonSettingItem == null)
            {
                // GetIExpPath(null) reads the registry or falls back to its default folder, and
                // the file name is appended to it.
                ReadCommonXML(CommonRegistry.GetIExpPath(null) + "\\" + CommonSettingFileName);
            }
        }

        public class CommonSettingItem
        {
            [XmlElement]
            public string Patientrool;
            [XmlElement]
            public string Patient;

            public CommonSettingItem()
            {
                Patientrool = "";
                Patient = "";
            }
        }

        /// <summary>
        /// get data form Common.xml
        /// </summary>
        /// <returns>BOOLEAN</returns>
        private static bool ReadCommonXML(string _strCommonXMLPath)
        {
            try
            {

                // ret becomes true only after a successful deserialization; both fallbacks end
                // with false.
                bool ret = false;
                if (File.Exists(_strCommonXMLPath))
                {
                    XmlSerializer xs = new XmlSerializer(typeof(CommonSettingItem));
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.PreserveWhitespace = true;
                    xmlDoc.Load(_strCommonXMLPath);

                    XmlNodeReader reader = new XmlNodeReader(xmlDoc.DocumentElement);
                    // The document root must be named CommonSettingItem for XmlSerializer to
                    // accept it.
                    m_CommonSettingItem = ((CommonSettingItem)(xs.Deserialize(reader)));
                    reader.Close();
                    ret = true;
                }
                else
                {
                    // A missing file shows a message and gives the defaults.
                    MessageBox.Show(_strCommonXMLPath + "が見つかりませんでした");
                    m_CommonSettingItem = new CommonSettingItem();
                }
                return ret;
            }
            catch (Exception)
            {
                // A load or parse failure falls back to defaults as well.
                m_CommonSettingItem = new CommonSettingItem();

            }
            return false;
        }
    }
}
