using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MidaDex.Service;
using MidaDex.Services;
using ZalriTix_Library.Properties;
using Xunit;
using Zalri = ZalriTix_Library.Models;

namespace AGNexus.Tests
{
    // updateVersionCheck against the stand-in's version list (the zips in $STANDIN_DATA/updates,
    // which the updater tests clear too, hence the shared collection).
    [Collection("WorkingFolder")]
    public class UpdateVersionCheckTests
    {
        static readonly FieldInfo UrlField = typeof(updateVersionCheck).GetField("versionCheckUrl", BindingFlags.NonPublic | BindingFlags.Static);

        static string Running()
        {
            var v = FileVersionInfo.GetVersionInfo(typeof(updateVersionCheck).Assembly.Location);
            return new Version(v.ProductMajorPart, v.ProductMinorPart, v.ProductBuildPart, v.ProductPrivatePart).ToString();
        }

        // Offers the given versions and points the check at the stand-in while it runs.
        static void WithVersions(Action check, params string[] versions)
        {
            var updates = Directory.CreateDirectory(Path.Combine(StandIn.Data, "updates")).FullName;
            foreach (var f in Directory.GetFiles(updates)) File.Delete(f);
            foreach (var v in versions) File.WriteAllBytes(Path.Combine(updates, $"AG-NEXUS-{v}.zip"), new byte[0]);
            var old = UrlField.GetValue(null);
            UrlField.SetValue(null, StandIn.Url + "/api/v1/nexus-app/versions");
            try
            {
                check();
            }
            finally
            {
                UrlField.SetValue(null, old);
            }
        }

        static void CheckVersion() => MainProgram.OnTimerThread(typeof(updateVersionCheck), "execCheckVersion");

        // The check as its timer runs it. A hand-over that waits for the tick that started it never
        // ends, so after 30 s that wait is let go and the test fails.
        static void Tick()
        {
            var waited = false;
            using (new System.Threading.Timer(_ => { waited = true; updateVersionCheck.canceledFlag = true; }, null, 30000, System.Threading.Timeout.Infinite))
                MainProgram.OnTimerThread(typeof(updateVersionCheck), "execTimer_Tick");
            Assert.False(waited, "the hand-over waited for its own tick");
        }

        [Fact]
        public void LatestVersionIsTheNewestOnTheVersionServer()
        {
            WithVersions(() => Assert.Equal(("1.0.0.7", StandIn.Url + "/downloads/AG-NEXUS-1.0.0.7.zip"), updateVersionCheck.GetLatestVersion()), "1.0.0.5", "1.0.0.7");
        }

        [Fact]
        public void SameVersionKeepsTheProgramRunning()
        {
            using (var p = new MainProgram())
            {
                Settings.Default.isEnabledZalriTix = true;
                WithVersions(CheckVersion, Running());
                Assert.False(laravelService.exitFlag);
                Assert.False(File.Exists("QueueItems.json"));
            }
        }

        [Fact]
        public void OtherVersionSavesTheQueueEndsTheTimersAndStartsTheUpdater()
        {
            using (var p = new MainProgram())
            {
                Settings.Default.isEnabledZalriTix = true;
                Zalri.QueueManagement.Create(p.Patient("1001"));
                WithVersions(Tick, "1.0.0.7");
                Assert.True(laravelService.exitFlag);
                Assert.Contains("1001_1.csv", File.ReadAllText("QueueItems.json"));
                // The updater is not beside the test runner, so starting it fails and is logged.
                var log = string.Concat(Directory.GetFiles("log").Select(File.ReadAllText));
                Assert.Contains(Path.Combine(Application.StartupPath, "AG-NEXUS Updater.exe"), log);
            }
        }
    }
}
