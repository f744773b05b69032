using System;
using System.IO;
using System.Reflection;

namespace AGNexus.Tests
{
    // A temporary working folder holding the install folder `C:\Nexus` (a folder of that literal name
    // on Linux). Tests that change the working directory or Console.Out share the "WorkingFolder"
    // collection so they never run side by side.
    public sealed class WorkingFolder : IDisposable
    {
        readonly string oldDir = Environment.CurrentDirectory;
        readonly TextWriter oldOut = Console.Out;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "agnexus-" + Guid.NewGuid().ToString("N"));
        public readonly StringWriter Out = new StringWriter();
        public string Nexus => Path.Combine(Root, @"C:\Nexus");

        public WorkingFolder(bool withNexus = true)
        {
            Directory.CreateDirectory(withNexus ? Nexus : Root);
            Environment.CurrentDirectory = Root;
            Console.SetOut(Out);
        }

        // Runs an exe's internal static Main(string[]) in this process.
        public static void RunMain(string assembly, string type, params string[] args) =>
            Assembly.Load(assembly).GetType(type).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });

        public void Dispose()
        {
            Console.SetOut(oldOut);
            Environment.CurrentDirectory = oldDir;
            Directory.Delete(Root, true);
        }
    }
}
