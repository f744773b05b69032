/*
 * Periodically compares the running assembly's product version with the version reported by a JSON
 * endpoint, and on any difference asks the main form to close and update the application.
 * StartThread arms a thread-pool timer whose handler disables it, runs one check, and re-arms it
 * unless exitFlag or stopFlag is set. StopThread and RestartThread pause and resume that cycle,
 * and EndThread ends it. The static MainController and outputText fields are assigned from outside
 * and read by the check and by the status messages. The busy marker execRunning lets EndThread
 * wait for a check that is in progress.
 */
using ZalriTix_Library.Services;
using MidaDex.Views.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Windows.Forms;
using System.Timers;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Net;
using System.Threading;
using System.Diagnostics;
using System.Data;

namespace MidaDex.Service
{
    class updateVersionCheck
    {
        #region Property
        /// <summary>
        /// Must be set before a check finds a differing version, because the hand-over calls Invoke
        /// on it.
        /// </summary>
        public static MainController MainController = null;
        public static TextBox outputText = null;
        public static ListView outputView = null;
        public static ListView errorView = null;
        public static System.Timers.Timer execTimer = new System.Timers.Timer();
        public static System.Timers.Timer execTimer2 = new System.Timers.Timer();

        public static bool exitFlag = false;
        public static bool canceledFlag = false;
        public static bool stopFlag = false;
        // True while a tick's check runs, until it hands over, so EndThread can wait for it.
        private static volatile bool execRunning = false;
        private static double nowCount = 0d;
        private static readonly asUtilityService asUtilityService = asUtilityService.Instance();
        /// <summary>
        /// Read once when the class is first used; the fallback applies only when the key is absent
        /// from the configuration.
        /// </summary>
        private static string versionCheckUrl = System.Configuration.ConfigurationManager.AppSettings["versionCheckUrl"] ?? "https://service.example/api/v1/nexus-app/versions";
        #endregion
        #region スレッド
        public static void StartThread()
        {
            try
            {
                // Status text is written only when called from a non-UI thread; when called on the
                // UI thread, the message is skipped.
                if (outputText != null && outputText.InvokeRequired)
                    outputText.Invoke(new Action<string>(setText), "updateVersionCheckスタート");
                execTimer.Interval = ZalriTix_Library.Properties.Settings1.Default.update_version_check_timer_interval;
                // Elapsed fires on a thread-pool thread rather than the UI thread, so the tick
                // reaches controls only through Invoke.
                execTimer.Elapsed += new ElapsedEventHandler(execTimer_Tick);
                execTimer.AutoReset = true;
                execTimer.Enabled = true;
                exitFlag = false;
                canceledFlag = false;
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
            }
        }
        public static void EndThread()
        {
            if (outputText != null && outputText.InvokeRequired)
                outputText.Invoke(new Action<string>(setText), "updateVersionCheck終了");
            exitFlag = true;
            // When the timer is off, a tick may be running right now. The loop pumps messages until
            // that tick returns, without re-enabling the timer, because exitFlag is already set.
            if (execTimer.Enabled)
                execTimer.Stop();
            else
            {
                // canceledFlag serves here as the loop's exit marker, so it is cleared before
                // waiting.
                canceledFlag = false;
                do
                {
                    Application.DoEvents();
                    if (execRunning == false)
                        canceledFlag = true;
                }
                while (canceledFlag == false);
            }
        }
        public static void StopThread()
        {
            if (outputText != null && outputText.InvokeRequired)
                outputText.Invoke(new Action<string>(setText), "updateVersionCheck停止");
            // stopFlag stops a running tick from re-enabling the timer, and only RestartThread
            // clears it.
            stopFlag = true;
            if (execTimer.Enabled)
                execTimer.Stop();
        }
        public static void RestartThread()
        {
            if (outputText != null && outputText.InvokeRequired)
                outputText.Invoke(new Action<string>(setText), "updateVersionCheck再開");
            stopFlag = false;
            execTimer.AutoReset = true;
            execTimer.Start();
        }
        #endregion
        public static void setText(string text)
        {
            outputText.Text += text + "\r\n";
        }
        public static void execLogout()
        {
            MainController.logoutAndLogin();
        }
        /// <summary>
        /// タイマー処理
        /// </summary>
        private static void execTimer_Tick(object sender, EventArgs e)
        {
            execRunning = true;
            // Disabling the timer first stops a slow download from overlapping with the next
            // Elapsed event.
            execTimer.Enabled = false;

            try
            {
                execCheckVersion();
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
            }

            if (exitFlag == false && stopFlag == false)
                execTimer.Enabled = true;
            // Cleared only after the re-enable decision, so EndThread keeps waiting until that
            // decision is made.
            execRunning = false;
        }
        /// <summary>
        /// バージョンチェック処理
        /// </summary>
        private static void execCheckVersion()
        {
            FileVersionInfo ver = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            var appVersion = new System.Version(ver.ProductMajorPart, ver.ProductMinorPart, ver.ProductBuildPart, ver.ProductPrivatePart).ToString();

            // 最新版情報取得
            var (latestVersion, _) = GetLatestVersion();

            // This is plain string equality, so an older server version also differs and also
            // triggers the update.
            if (latestVersion == appVersion)
            {
                // バージョンが一致しているので何もしない
                return;
            }

            // The hand-over ends the timers from inside this tick, so EndThread must not wait for it.
            execRunning = false;
            try
            {
                // アプリケーション終了・更新処理をメインスレッドから発行
                MainController.Invoke(new Action(exitApp));
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
            }
        }
        /// <summary>
        /// アプリケーション終了→更新
        /// </summary>
        public static void exitApp()
        {
            MainController.EndApplicationAndUpdate();
        }
        public static (string version, string url) GetLatestVersion()
        {
            using (var webClient = new WebClient())
            {
                // Network or parse failures are thrown from here and caught in execTimer_Tick, so a
                // failed check just waits for the next tick.
                var json = webClient.DownloadString(versionCheckUrl);
                using (var document = JsonDocument.Parse(json))
                {
                    // GetProperty throws when "data" is missing and First throws on an empty
                    // array, and both exceptions reach the tick's catch.
                    var dataJsonArray = document.RootElement.GetProperty("data");
                    var dataJson = dataJsonArray.EnumerateArray().First();
                    // Only the first entry is read, and the URL is returned but the check ignores
                    // it.
                    return (version: dataJson.GetProperty("version").GetString(), url: dataJson.GetProperty("url").GetString());
                }
            }
        }
    }
}
