using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using ZalriTix_Library.Properties;
using ZalriTix_Queue_Service.Services;

namespace AGNexus.Tests
{
    // A working folder for the library's tests: patient folders under i-exp (Settings.iExpPath), the
    // three modules switched on, empty queues; the settings and the v1 failure flags are put back after.
    public sealed class Lib : IDisposable
    {
        public readonly WorkingFolder W = new WorkingFolder(withNexus: false);
        public string Exp => Path.Combine(W.Root, "i-exp");

        public Lib()
        {
            Settings.Default.iExpPath = Exp;
            Settings.Default.isEnabledZalriTix = Settings.Default.isEnabledCareNavi = Settings.Default.isEnabledSubKarte = true;
            Directory.CreateDirectory(Exp);
            foreach (var m in Module.All)
            {
                System.IO.File.WriteAllText(m.QueueFile, "{}");
                m.Call("loadQueueManagement");
            }
            ResetFlags();
        }

        // A file under i-exp (a patient's when the path starts with its folder).
        public string File(string relative, string text = "x")
        {
            var path = Path.Combine(Exp, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        public static JToken Node(string key) => StandIn.State()["nodes"][key];

        public static NameValueCollection Body(params string[] pairs)
        {
            var body = new NameValueCollection();
            for (int i = 0; i < pairs.Length; i += 2) body.Add(pairs[i], pairs[i + 1]);
            return body;
        }

        static void ResetFlags() =>
            ZalriTix_Library.Services.v1.httpsService.permanentFailureOccurred = ZalriTix_Library.Services.v1.httpsService.temporaryFailureOccurred = false;

        public void Dispose()
        {
            ResetFlags();
            Settings.Default.Reset();
            W.Dispose();
        }
    }

    // One upload module's queue (the static QueueManagement of ZalriTix, FutureCareNavi or SubKarte) and its gc pass.
    public sealed class Module
    {
        public static readonly Module[] All =
        {
            new Module("ZalriTix", "QueueItems.json", "execGc"),
            new Module("FutureCareNavi", "CareNaviQueueItems.json", "execFutureCareGc"),
            new Module("SubKarte", "SubKarteQueueItems.json", "execSubKarteGc"),
        };
        public static Module Named(string name) => All.Single(m => m.Name == name);

        public readonly string Name, QueueFile;
        readonly string gc;
        readonly Type type;

        Module(string name, string queueFile, string gc)
        {
            Name = name;
            QueueFile = queueFile;
            this.gc = gc;
            type = typeof(ZalriTix_Library.Models.QueueManagement).Assembly.GetType("ZalriTix_Library.Models." + (name == "ZalriTix" ? "" : name + ".") + "QueueManagement");
        }

        public object Call(string method, params object[] args) =>
            type.GetMethods().Single(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(null, args);

        // The keys a query (NonExecQueueItems, EndQueueItems …) selects.
        public string[] Keys(string query, params object[] args) =>
            ((IEnumerable)Call(query, args)).Cast<object>().Select(kv => (string)((dynamic)kv).Key).ToArray();

        public dynamic Item(string key) => Call("getItem", key);

        // The key of the path's item that has not succeeded yet, or null.
        public string Key(string path) => Keys("NonSuccessQueueItems", path).SingleOrDefault();

        public void Gc() => typeof(gcService).GetMethod(gc, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
    }
}
