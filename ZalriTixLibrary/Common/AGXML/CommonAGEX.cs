/*
 * Holds the settings of CommonAGEX.xml, found in the iExp folder that CommonRegistry resolves, in
 * one static CommonAGEXSetting object. The static constructor reads the file on first use of the
 * class and falls back to the constructor defaults when the file is absent or unreadable. Callers
 * change fields on that shared object and then call WriteCommonAGEXXML to serialize it back over
 * the file.
 */
using Common.Utilities;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace Common.AGXML
{
    /// <summary>
    /// ES@-003 [Fix Fail Update My Page]
    /// </summary>
    public class CommonAGEX // ES@-003
    {
        // ES@-003
        public static CommonAGEXSetting m_CommonAGEXSettingItem = null;
        /// <summary>
        /// Joined to the iExp folder path with a backslash, for both reading and writing.
        /// </summary>
        public static readonly string CommonAGEXSettingFileName = "CommonAGEX.xml";
        /// <summary>
        /// default constructor
        /// </summary>
        static CommonAGEX()
        {
            // ES@-003
            if (m_CommonAGEXSettingItem == null)
            {
                ReadCommonAGEXXML();
            }
        }

        /// <summary>
        /// Settings stored in CommonAGEX.xml; the constructor defaults apply whenever the file is
        /// missing or cannot be read.
        /// </summary>
        public class CommonAGEXSetting
        {
            [XmlElement]
            public string MYPAGE_COMMENT1;
            [XmlElement]
            public string MYPAGE_COMMENT2;
            [XmlElement]
            public string MYPAGE_COMMENT3;
            [XmlElement]
            public string MYPAGE_COMMENT4;
            [XmlElement]
            public string MYPAGE_COMMENT5;
            [XmlElement]
            public int MYPAGE_KIGEN;
            [XmlElement]
            public int MYPAGE_HIDENAME;
            [XmlElement]
            public Int64 MYPAGE_IMAGES_QUALITY;

            public CommonAGEXSetting()
            {
                MYPAGE_COMMENT1 = "";
                MYPAGE_COMMENT2 = "";
                MYPAGE_COMMENT3 = "";
                MYPAGE_COMMENT4 = "";
                MYPAGE_COMMENT5 = "";
                MYPAGE_KIGEN = 0;
                MYPAGE_HIDENAME = 0;
                // Image quality defaults to 60, while every other field starts empty or zero.
                MYPAGE_IMAGES_QUALITY = 60;
            }
        }

        // ES@-003-S
        /// <summary>
        /// ES@-003
        /// </summary>
        /// <returns>BOOLEAN</returns>
        private static bool ReadCommonAGEXXML()
        {
            // True only when the file existed and deserialized; the default paths after a missing
            // or bad file return false.
            bool ret = false;
            // ES@-004
            if (File.Exists(CommonRegistry.GetIExpPath(null) + "\\" + CommonAGEXSettingFileName))
            {
                try
                {
                    XmlSerializer xs = new XmlSerializer(typeof(CommonAGEXSetting));
                    // ES@-004
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.PreserveWhitespace = true;
                    xmlDoc.Load(CommonRegistry.GetIExpPath(null) + "\\" + CommonAGEXSettingFileName);

                    XmlNodeReader reader = new XmlNodeReader(xmlDoc.DocumentElement);
                    // The document root must be named CommonAGEXSetting for XmlSerializer to
                    // accept it; otherwise Deserialize throws and the catch applies the defaults.
                    m_CommonAGEXSettingItem = ((CommonAGEXSetting)(xs.Deserialize(reader)));
                    reader.Close();
                    ret = true;
                }
                catch (Exception error)
                {
                    Console.Write(DateTime.Now);
                    Console.WriteLine(error.Message);
                    // A file that cannot be loaded or deserialized gives the defaults too.
                    m_CommonAGEXSettingItem = new CommonAGEXSetting();
                }
            }
            else
            {
                m_CommonAGEXSettingItem = new CommonAGEXSetting();
            }
            return ret;
        }

        /// <summary>
        ///  Create CommonAGEX.xml file
        /// </summary>
        public static bool WriteCommonAGEXXML()
        {
            bool ret = false;
            // Up to three attempts, 500 ms apart, and a success breaks out at once. Example: two
            // failures and then a success wait about one second; three failures wait 1.5 s and
            // return false.
            for (int i = 0; i < 3; i++)
            {
                try
                {

                    XmlSerializer serializer = new XmlSerializer(typeof(CommonAGEXSetting));
                    // Overwrites the file (append is false) as UTF-8 without a byte order mark.
                    StreamWriter sw = new StreamWriter(CommonRegistry.GetIExpPath(null) + "\\" + CommonAGEXSettingFileName, false, new System.Text.UTF8Encoding(false));
                    serializer.Serialize(sw, m_CommonAGEXSettingItem);
                    sw.Close();
                    ret = true;
                }
                catch (Exception error)
                {
                    Console.Write(DateTime.Now);
                    Console.WriteLine(error.Message);
                    Thread.Sleep(500);
                    continue;
                }
                break;
            }
            return ret;
        }
        // ES@-003-G
    }
}
