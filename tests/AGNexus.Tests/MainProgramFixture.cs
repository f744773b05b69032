using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MidaDex.Service;
using MidaDex.Services;
using MidaDex.Views.Forms;
using ZalriTix_Library.Properties;
using ZalriTix_Queue_Service.Services;
using Xunit;
using Care = ZalriTix_Library.Models.FutureCareNavi;
using Karte = ZalriTix_Library.Models.SubKarte;
using Zalri = ZalriTix_Library.Models;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace AGNexus.Tests
{
    static class TestConfig
    {
        // Mono's settings provider reads application-scoped settings from the entry assembly's
        // config, and in xunit's test domain there is none, so Settings1 (API servers, intervals)
        // would keep its empty defaults. Before any test runs, they are taken from this assembly's
        // config (the main program's App.config), which the test domain does load.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void ApplyApplicationSettings()
        {
            var section = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/ZalriTix_Library.Properties.Settings1");
            foreach (SettingElement setting in section.Settings)
            {
                var type = Settings1.Default.Properties[setting.Name].PropertyType;
                Settings1.Default[setting.Name] = Convert.ChangeType(setting.Value.ValueXml.InnerText, type, CultureInfo.InvariantCulture);
            }
        }
    }

    // The main program as MainController.startServices wires it, without its Shown handler (no
    // timers, no sign-in prompt): a window whose handle lives on the test thread, the services'
    // static fields pointing at its lists, empty queues, a data folder (iExpPath) in a temporary
    // working folder, and the stand-in server that .ci/test starts.
    public sealed class MainProgram : IDisposable
    {
        static readonly Encoding ShiftJis = Encoding.GetEncoding("shift_jis");

        public readonly WorkingFolder Folder = new WorkingFolder(withNexus: false);
        public readonly MainController Form = new MainController();
        public string IExp => Path.Combine(Folder.Root, "i-exp");
        public ListView Results => Field<ListView>("outputView");
        public ListView Errors => Field<ListView>("errorView");
        public string Log => Field<TextBox>("outputText").Text;
        public string Progress => Field<Label>("progressText").Text;

        public MainProgram(bool zalriTix = false, bool careNavi = false, bool subKarte = false)
        {
            try
            {
                Start(zalriTix, careNavi, subKarte);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        void Start(bool zalriTix, bool careNavi, bool subKarte)
        {
            var s = Settings.Default;
            s.iExpPath = Directory.CreateDirectory(IExp).FullName;
            s.isEnabledZalriTix = zalriTix;
            s.isEnabledCareNavi = careNavi;
            s.isEnabledSubKarte = subKarte;
            s.token = s.refreshToken = s.careNaviToken = s.careNaviRefreshToken = s.subKarteToken = s.subKarteRefreshToken = "";
            Queue<Zalri.QueueItem>(typeof(Zalri.QueueManagement)).Clear();
            Queue<Care.QueueItem>(typeof(Care.QueueManagement)).Clear();
            Queue<Karte.QueueItem>(typeof(Karte.QueueManagement)).Clear();

            var handle = Form.Handle;
            laravelService.MainController = updateVersionCheck.MainController = Form;
            laravelService.outputText = gcService.outputText = updateVersionCheck.outputText = Field<TextBox>("outputText");
            laravelService.outputView = gcService.outputView = updateVersionCheck.outputView = Results;
            laravelService.errorView = gcService.errorView = updateVersionCheck.errorView = Errors;

            // The activation job: each module switched on signs in with a made-up token.
            if (zalriTix) Assert.True(new syviNia.Services.loginService("act-" + Guid.NewGuid()).activate());
            if (careNavi) Assert.True(new syviNia.Services.FutureCareNavi.loginService("act-" + Guid.NewGuid()).activate());
            if (subKarte) Assert.True(new syviNia.Services.SubKarte.loginService("act-" + Guid.NewGuid()).activate());
        }

        T Field<T>(string name) => (T)typeof(MainController).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

        public static Dictionary<string, T> Queue<T>(Type management) =>
            (Dictionary<string, T>)management.GetField("QueueItems", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        // Files as the imaging program leaves them: a patient folder with its Shift_JIS CSV, and any
        // other file (path relative to iExpPath) with the given bytes.
        // PatientInfomationReader opens iExpPath + "\\" + id + "\\" + id_n.csv, which the program's
        // README maps with MONO_IOMAP=all; the test run leaves IOMAP unset (it breaks the literal
        // `C:\Nexus` folders of the clean-up tool and updater tests), so the CSV also stands under
        // that literal name.
        public string Patient(string id)
        {
            var csv = ShiftJis.GetBytes($"{id},12345,K{id},ヤマダ タロウ,山田 太郎,19850423,男\r\n");
            File.WriteAllBytes($"{IExp}\\{id}\\{id}_1.csv", csv);
            return Write($"{id}/{id}_1.csv", csv);
        }

        public string Write(string relative, byte[] bytes)
        {
            var path = Path.Combine(IExp, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        public string Write(string relative, string text) => Write(relative, Encoding.UTF8.GetBytes(text));

        public static string Sidecar(string extra = "") => $"<?xml version=\"1.0\"?><Image><image_date>2021/04/05 10:00:00</image_date>{extra}</Image>";

        public static byte[] Pdf(string subject = "") => Encoding.ASCII.GetBytes($"%PDF-1.4\n1 0 obj << /Title (t) {(subject == "" ? "" : $"/Subject ({subject})")} >> endobj\ntrailer << /Info 1 0 R >>\n%%EOF\n");

        // NonExecQueueItems holds back items queued within the last second.
        public static void Age()
        {
            var past = DateTime.Now.AddSeconds(-2);
            foreach (var i in Queue<Zalri.QueueItem>(typeof(Zalri.QueueManagement)).Values) i.UpdateQueueDateTime = past;
            foreach (var i in Queue<Care.QueueItem>(typeof(Care.QueueManagement)).Values) i.UpdateQueueDateTime = past;
            foreach (var i in Queue<Karte.QueueItem>(typeof(Karte.QueueManagement)).Values) i.UpdateQueueDateTime = past;
        }

        // Runs a private static pass the way its timer does, on another thread, while this thread
        // pumps the window's messages (the passes Invoke onto the window).
        public static void OnTimerThread(Type type, string method)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                var pass = type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static);
                try { pass.Invoke(null, new object[pass.GetParameters().Length]); }
                catch (TargetInvocationException e) { error = e.InnerException; }
            });
            thread.Start();
            var until = DateTime.Now.AddMinutes(2);
            while (thread.IsAlive && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            Assert.False(thread.IsAlive, method + " did not end");
            Application.DoEvents();
            if (error != null) throw new Exception(method + " threw", error);
        }

        public static void Pass(string method) => OnTimerThread(typeof(laravelService), method);

        public string[] Rows(ListView list) => list.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();

        public void Dispose()
        {
            laravelService.StopThread();
            laravelService.stopFlag = laravelService.exitFlag = false;
            laravelService.MainController = updateVersionCheck.MainController = null;
            laravelService.outputText = gcService.outputText = updateVersionCheck.outputText = null;
            laravelService.outputView = laravelService.errorView = gcService.outputView = gcService.errorView = updateVersionCheck.outputView = updateVersionCheck.errorView = null;
            Form.Dispose();
            Settings.Default.Reset();
            Folder.Dispose();
        }
    }
}
