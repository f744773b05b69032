using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AGCAM40D.Utilities;
using Common.AGXML;
using Xunit;

namespace AGNexus.Tests
{
    // The imaging program's settings files, read from their Windows paths: with no registry key
    // the shared folder is C:\compurayserver\i-exp, which Mono (MONO_IOMAP unset) takes as a file
    // name in the working folder. Both classes read their file once, in their static constructor.
    [Collection("WorkingFolder")]
    public class LibraryXmlTests
    {
        const string Shared = @"C:\compurayserver\i-exp\";

        [Fact]
        public void AgexSettingsAndCommonSettingsAreReadAndMyPageSettingsWritten()
        {
            using (new WorkingFolder(withNexus: false))
            {
                File.WriteAllText(Shared + "Common.xml", "<CommonSettingItem><Patientrool>root</Patientrool><Patient>Delta</Patient></CommonSettingItem>");
                File.WriteAllText(Shared + "CommonAGEX.xml", "<CommonAGEXSetting><MYPAGE_COMMENT1>ようこそ</MYPAGE_COMMENT1><MYPAGE_KIGEN>30</MYPAGE_KIGEN><MYPAGE_IMAGES_QUALITY>80</MYPAGE_IMAGES_QUALITY></CommonAGEXSetting>");
                File.WriteAllText(@"C:\actionGATE\AGEX.xml", "<AGEXSetting><CAM_PATH>cam</CAM_PATH><IMG_EXPORT_PATH>img</IMG_EXPORT_PATH><FMS_EXPORT_PATH>fms</FMS_EXPORT_PATH><PAT_FOLDER_PATH>pat</PAT_FOLDER_PATH><MOVIE_PATH>movie</MOVIE_PATH></AGEXSetting>");

                var agex = AGCAMReader.Instance().AGCAMBaseObj;
                Assert.Equal(new[] { "cam", "img", "fms", "movie" }, new[] { agex.CamPath, agex.ImgExportPath, agex.FMSExportPath, agex.MoviePath });
                // In "Delta" mode the patient folder stays the one the file names.
                Assert.Equal("Delta", CommonXML.m_CommonSettingItem.Patient);
                Assert.Equal("pat", agex.PatientRootPath);

                var myPage = CommonAGEX.m_CommonAGEXSettingItem;
                Assert.Equal(new object[] { "ようこそ", 30, 80L }, new object[] { myPage.MYPAGE_COMMENT1, myPage.MYPAGE_KIGEN, myPage.MYPAGE_IMAGES_QUALITY });
                myPage.MYPAGE_COMMENT2 = "次回予約";
                Assert.True(CommonAGEX.WriteCommonAGEXXML());
                Assert.Contains("<MYPAGE_COMMENT2>次回予約</MYPAGE_COMMENT2>", File.ReadAllText(Shared + "CommonAGEX.xml"));
            }
        }

        // A broken My Page file and a missing Common.xml give the defaults. The first use of both
        // classes happens in a new application domain, as at a program's start.
        [Fact]
        public void BrokenMyPageSettingsAndMissingCommonSettingsGiveDefaults()
        {
            using (new WorkingFolder(withNexus: false))
            {
                File.WriteAllText(Shared + "CommonAGEX.xml", "<CommonAGEXSetting><MYPAGE_KIGEN>30");
                var domain = AppDomain.CreateDomain("first use", null, AppDomain.CurrentDomain.SetupInformation);
                try
                {
                    domain.DoCallBack(ReadSettings);
                    Assert.Equal(new object[] { 60L, "" }, (object[])domain.GetData("settings"));
                }
                finally
                {
                    AppDomain.Unload(domain);
                }
            }
        }

        static void ReadSettings()
        {
            // The message that Common.xml is missing is closed, as its user would.
            var ok = new Timer { Interval = 100, Enabled = true };
            ok.Tick += (s, e) => { foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) form.Close(); };
            AppDomain.CurrentDomain.SetData("settings", new object[] { CommonAGEX.m_CommonAGEXSettingItem?.MYPAGE_IMAGES_QUALITY, CommonXML.m_CommonSettingItem?.Patient });
            ok.Dispose();
        }
    }
}
