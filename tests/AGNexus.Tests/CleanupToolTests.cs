/*
 * Runs the cleaning program's Main inside a temporary working folder and checks which files are
 * left and what is printed.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace AGNexus.Tests
{
    [Collection("WorkingFolder")]
    public class CleanupToolTests
    {
        static void Run() => WorkingFolder.RunMain("AG-NEXUS Updater Garbage Cleaning", "AG_NEXUS__Updater_Garbage_Cleaning.Program");

        [Fact]
        public void DeletesTheListedExtensionsAndKeepsTheRest()
        {
            using (var w = new WorkingFolder())
            {
                // Both ".installed" (no name before the dot) and "a.text" are deleted while
                // "a.txt" is kept, so this set pins down exactly which extensions match.
                var listed = new[] { "a.config", "a.pdb", "a.xml", "a.json", "a.settings", "ag.install", ".installed", "a.text" };
                var kept = new[] { "AG-NEXUS.exe", "AG-NEXUS Library.dll", "a.txt" };
                foreach (var f in listed.Concat(kept)) File.WriteAllText(Path.Combine(w.Nexus, f), "x");
                Run();
                Assert.Equal(kept.OrderBy(f => f), Directory.GetFiles(w.Nexus).Select(Path.GetFileName).OrderBy(f => f));
                // Each deleted file must be reported on its own line, with its path under
                // C:\Nexus.
                Assert.All(listed, f => Assert.Contains("削除しました: " + Path.Combine(@"C:\Nexus", f), w.Out.ToString()));
            }
        }

        [Fact]
        public void MissingFolderIsReported()
        {
            using (var w = new WorkingFolder(withNexus: false))
            {
                Run();
                // With no folder, the trimmed output must be exactly this one line, so the program
                // may print nothing else.
                Assert.Equal("指定されたフォルダが存在しません: C:\\Nexus", w.Out.ToString().Trim());
            }
        }
    }
}
