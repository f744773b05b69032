/*
 * Runs whole upload passes of laravelService for each module against the StandIn server. Each test
 * checks both the queue items' final statuses and what the server recorded. MainProgram is opened
 * with the modules under test enabled; files are queued with each module's QueueManagement.Create,
 * and MainProgram.Age is called before running one pass by method name. Result and error rows are
 * read back through p.Rows, while StandIn.State() exposes the patients, nodes, records and tokens
 * the server stored. The reaction tests cover signing in again after a rejected token, pause and
 * retry after a 503, waiting for files not yet written, error marking, ending during a pass, and
 * the gc timer.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using MidaDex.Services;
using Newtonsoft.Json.Linq;
using ZalriTix_Library.Properties;
using ZalriTix_Queue_Service.Services;
using Xunit;
using Care = ZalriTix_Library.Models.FutureCareNavi;
using Karte = ZalriTix_Library.Models.SubKarte;
using Status = ZalriTix_Library.Enums.structures.executeStatus;
using Zalri = ZalriTix_Library.Models;

namespace AGNexus.Tests
{
    // One upload pass per module through laravelService, against the stand-in server.
    [Collection("WorkingFolder")]
    public class MainProgramUploadTests
    {
        /// <summary>
        /// Encodes an 8×8 bitmap as JPEG in memory, giving real image bytes wherever a test needs a
        /// picture.
        /// </summary>
        internal static byte[] Jpeg()
        {
            using (var image = new Bitmap(8, 8))
            using (var bytes = new MemoryStream())
            {
                image.Save(bytes, ImageFormat.Jpeg);
                return bytes.ToArray();
            }
        }

        /// <summary>
        /// Lists the file nodes the server holds for one workspace. When the state has no nodes
        /// yet, an empty JObject is used so the result is an empty array.
        /// </summary>
        internal static JObject[] Nodes(string workspace) => ((JObject)StandIn.State()["nodes"] ?? new JObject()).Properties()
            .Select(n => (JObject)n.Value).Where(n => (string)n["workspace_key"] == workspace && (string)n["type"] == "file").ToArray();

        /// <summary>
        /// Copies the ZalriTix queue's current items into an array through MainProgram.Queue.
        /// </summary>
        internal static Zalri.QueueItem[] ZalriItems => MainProgram.Queue<Zalri.QueueItem>(typeof(Zalri.QueueManagement)).Values.ToArray();

        /// <summary>
        /// Ordinal order does not depend on culture. For example, "1001_1.csv" sorts before
        /// "ct1.zip" because digits come before lowercase letters.
        /// </summary>
        static string[] Sorted(string[] rows) => rows.OrderBy(r => r, StringComparer.Ordinal).ToArray();

        [Fact]
        public void ZalriTixPassUploadsPatientTodayKanImageDocumentAndCtZip()
        {
            using (var p = new MainProgram(zalriTix: true))
            {
                // The zip's bytes are read before the pass because the pass deletes the zip after
                // uploading it, as the last assertion checks.
                var zip = Path.Combine(p.Folder.Root, "ct1.zip");
                using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create)) archive.CreateEntry("slice1.dcm");
                var zipBytes = File.ReadAllBytes(zip);
                // Each sidecar gets a same-named jpg beside it. A document waits until that image
                // exists, and every node's thumbnail is checked below.
                foreach (var name in new[] { "img1", "doc1", "ct1" }) p.Write($"1001/{name}.jpg", Jpeg());
                var pdf = p.Write("1001/doc1.pdf", MainProgram.Pdf());
                // Five items are queued: the patient CSV, todaykan and three sidecars. The ct1
                // sidecar names the zip by its full path.
                foreach (var file in new[] { p.Patient("1001"), p.Write("todaykan.csv", "1001\r\n"), p.Write("1001/img1.xml", MainProgram.Sidecar()),
                    p.Write("1001/doc1.xml", MainProgram.Sidecar()), p.Write("1001/ct1.xml", MainProgram.Sidecar($"<SourceZipFile>{zip}</SourceZipFile>")) })
                    Zalri.QueueManagement.Create(file);
                MainProgram.Age();

                MainProgram.Pass("execQueue");

                Assert.Equal(5, ZalriItems.Count(i => i.ExecutingStatus == Status.完了));
                // Rows are named after what was uploaded, not after the sidecar: img1.jpg,
                // doc1.pdf and ct1.zip.
                Assert.Equal(new[] { "1001_1.csv", "ct1.zip", "doc1.pdf", "img1.jpg", "todaykan.csv" }, Sorted(p.Rows(p.Results)));
                Assert.Empty(p.Errors.Items);
                var ws = Settings.Default.workspaceKey;
                var state = StandIn.State();
                Assert.Equal("山田 太郎", (string)state["patients"][$"gshare/{ws}/1001"]["name"]);
                Assert.Equal(new[] { "1001" }, state["latest_patients"][$"gshare/{ws}"]["latest_patients"].Values<string>());
                // Sorting by name gives ct1.zip, doc1.pdf, img1.jpg, so nodes[0] is the zip and
                // nodes[1] the pdf in the byte comparisons below.
                var nodes = Nodes(ws).OrderBy(n => (string)n["name"], StringComparer.Ordinal).ToArray();
                Assert.Equal(new[] { "ct1.zip", "doc1.pdf", "img1.jpg" }, nodes.Select(n => (string)n["name"]));
                Assert.All(nodes, n => Assert.True(File.Exists(StandIn.S3((string)n["thumbnail"]["s3_object_key"]))));
                Assert.All(nodes, n => Assert.Equal("2021/04/05 10:00:00", (string)n["meta_data"]["image_date"]));
                Assert.Equal(zipBytes, File.ReadAllBytes(StandIn.S3((string)nodes[0]["s3_object_key"])));
                Assert.Equal(File.ReadAllBytes(pdf), File.ReadAllBytes(StandIn.S3((string)nodes[1]["s3_object_key"])));
                Assert.False(File.Exists(zip)); // the CT zip is deleted once uploaded
            }
        }

        [Fact]
        public void FutureCareNaviPassSendsPatientAndTodayKanWithOneRowPerPatient()
        {
            using (var p = new MainProgram(careNavi: true))
            {
                Care.QueueManagement.Create(p.Patient("1001"));
                Care.QueueManagement.Create(p.Write("todaykan.csv", "1001\r\n"));
                MainProgram.Age();

                MainProgram.Pass("execFutureCareNaviQueue");

                var items = MainProgram.Queue<Care.QueueItem>(typeof(Care.QueueManagement)).Values;
                Assert.Equal(2, items.Count(i => i.ExecutingStatus == Status.完了));
                // The todaykan upload adds one row per listed patient, here "カルテ番号: 1001" for the
                // single id in the file.
                Assert.Equal(new[] { "1001_1.csv", "todaykan.csv", "カルテ番号: 1001" }, Sorted(p.Rows(p.Results)));
                var org = Settings.Default.organizationKey;
                var state = StandIn.State();
                // State keys for this module start with carenavi and the organization key instead
                // of gshare and the workspace.
                Assert.Equal("山田 太郎", (string)state["patients"][$"carenavi/{org}/1001"]["name"]);
                Assert.Equal(new[] { "1001" }, state["latest_patients"][$"carenavi/{org}"]["karte_numbers"].Values<string>());
            }
        }

        [Fact]
        public void SubKartePassUploadsScanQuestionnaireAndChartWithThumbnails()
        {
            using (var p = new MainProgram(subKarte: true))
            {
                // The patient CSV is written but never queued; only the three PDFs become items.
                p.Patient("1001");
                var pdf = MainProgram.Pdf("1001");
                // All three files hold the same PDF bytes, so the kind recorded for each can only
                // come from its name or folder.
                foreach (var file in new[] { "1001/scan1.pdf", "1001/questionnaire1.pdf", "charts/ExpKarte1.pdf" })
                    Karte.QueueManagement.Create(p.Write(file, pdf));
                MainProgram.Age();

                MainProgram.Pass("execSubKarteQueue");

                var items = MainProgram.Queue<Karte.QueueItem>(typeof(Karte.QueueManagement)).Values;
                Assert.Equal(3, items.Count(i => i.ExecutingStatus == Status.完了));
                Assert.Equal(new[] { "ExpKarte1.pdf", "questionnaire1.pdf", "scan1.pdf" }, Sorted(p.Rows(p.Results)));
                var org = Settings.Default.subKarteOrganizationPublicId;
                // Records are narrowed to this organization and patient by their S3 key prefix.
                // Sorting by kind gives kartes, questionnaires, scans.
                var records = StandIn.State()["records"].Children<JProperty>().Select(r => (JObject)r.Value)
                    .Where(r => ((string)r["s3_object_key"]).StartsWith($"subkarte/{org}/1001/")).OrderBy(r => (string)r["kind"]).ToArray();
                Assert.Equal(new[] { "kartes", "questionnaires", "scans" }, records.Select(r => (string)r["kind"]));
                Assert.All(records, r => Assert.Equal("stored", (string)r["status"]));
                Assert.All(records, r => Assert.Equal(pdf, File.ReadAllBytes(StandIn.S3((string)r["s3_object_key"]))));
                Assert.All(records, r =>
                {
                    // Each record's thumbnail must decode as an image of 600×800 pixels.
                    using (var thumbnail = Image.FromFile(StandIn.S3((string)r["thumbnail_s3_object_key"]))) Assert.Equal(new Size(600, 800), thumbnail.Size);
                });
            }
        }
    }

    // The reactions of the ZalriTix pass to the server, and the clean-up of finished rows.
    [Collection("WorkingFolder")]
    public class MainProgramReactionTests
    {
        [Fact]
        public void UnknownTokenSignsInAgainWithTheRefreshTokenAndRestartsTheTimers()
        {
            using (var p = new MainProgram(zalriTix: true))
            {
                Zalri.QueueManagement.Create(p.Patient("1001"));
                MainProgram.Age();
                // A token the server never issued makes the pass's first request fail with 401.
                Settings.Default.token = "not-issued";

                MainProgram.Pass("execQueue");

                // The patient row lands in the errors view for this pass.
                Assert.Equal(new[] { "1001_1.csv" }, p.Rows(p.Errors));
                Assert.Contains("G-Share：サインインしました。", p.Log);
                // Settings.Default.token is read again after the pass, so this is the token stored
                // by the new sign-in. The server must know it as an access token.
                var token = StandIn.State()["tokens"][Settings.Default.token];
                Assert.Equal("access", (string)token["kind"]);
                // After signing in again, both the exec and retry timers must be running.
                Assert.True(laravelService.execTimer.Enabled && laravelService.retryTimer.Enabled);
            }
        }

        [Fact]
        public void ServerAnswering503PausesAndTheRetryPassTakesTheItemAgain()
        {
            using (var p = new MainProgram(zalriTix: true))
            {
                Zalri.QueueManagement.Create(p.Patient("1001"));
                MainProgram.Age();
                var item = MainProgramUploadTests.ZalriItems.Single();
                // Only this first pass meets the 503. It leaves the item S.一時停止, with progress
                // text starting 一時停止中.
                using (StandIn.Fail503())
                    MainProgram.Pass("execQueue");
                Assert.Equal(Status.一時停止, item.ExecutingStatus);
                Assert.StartsWith("一時停止中", p.Progress);

                // The retry pass returns the paused item to S.待機中, and the next normal pass
                // completes it.
                MainProgram.Pass("execRetryQueue");
                Assert.Equal(Status.待機中, item.ExecutingStatus);

                MainProgram.Pass("execQueue");
                Assert.Equal(Status.完了, item.ExecutingStatus);
                Assert.NotNull(StandIn.State()["patients"][$"gshare/{Settings.Default.workspaceKey}/1001"]);
            }
        }

        [Fact]
        public void DocumentWithoutThumbnailAndMovieNotYetWrittenWaitUntilTheyAreThere()
        {
            using (var p = new MainProgram(zalriTix: true))
            {
                p.Patient("1001");
                p.Write("1001/doc1.pdf", MainProgram.Pdf());
                p.Write("1001/mov1.jpg", MainProgramUploadTests.Jpeg());
                // The movie path is absolute in the sidecar. Neither mov1.mp4 nor doc1.jpg exists
                // when the first pass runs.
                var movie = Path.Combine(p.IExp, "1001", "mov1.mp4");
                Zalri.QueueManagement.Create(p.Write("1001/doc1.xml", MainProgram.Sidecar()));
                Zalri.QueueManagement.Create(p.Write("1001/mov1.xml", MainProgram.Sidecar($"<SourceMovieFile>{movie}</SourceMovieFile>")));
                MainProgram.Age();
                var items = MainProgramUploadTests.ZalriItems;

                MainProgram.Pass("execQueue");
                // Missing files leave both items S.待機中 with no result rows and no nodes, rather
                // than marking them as errors.
                Assert.All(items, item => Assert.Equal(Status.待機中, item.ExecutingStatus));
                Assert.Empty(p.Results.Items);
                Assert.Empty(MainProgramUploadTests.Nodes(Settings.Default.workspaceKey));

                p.Write("1001/doc1.jpg", MainProgramUploadTests.Jpeg());
                p.Write("1001/mov1.mp4", "movie");
                // Once doc1.jpg and mov1.mp4 exist, the same pass completes both items.
                MainProgram.Pass("execQueue");
                Assert.All(items, item => Assert.Equal(Status.完了, item.ExecutingStatus));
            }
        }

        [Fact]
        public void CareNaviAndSubKartePatientsTheServerRefusesAreMarkedAsErrors()
        {
            using (var p = new MainProgram(careNavi: true, subKarte: true))
            {
                Care.QueueManagement.Create(p.Patient("1001"));
                Karte.QueueManagement.Create(p.Patient("1001"));
                MainProgram.Age();

                // Under a 503, both the CareNavi and SubKarte items end as S.エラー, unlike the
                // ZalriTix pass, which pauses.
                using (StandIn.Fail503())
                {
                    MainProgram.Pass("execFutureCareNaviQueue");
                    MainProgram.Pass("execSubKarteQueue");
                }

                Assert.Equal(Status.エラー, MainProgram.Queue<Care.QueueItem>(typeof(Care.QueueManagement)).Values.Single().ExecutingStatus);
                Assert.Equal(Status.エラー, MainProgram.Queue<Karte.QueueItem>(typeof(Karte.QueueManagement)).Values.Single().ExecutingStatus);
                Assert.Equal(new[] { "1001_1.csv", "1001_1.csv" }, p.Rows(p.Errors));
                Assert.Empty(p.Results.Items);
            }
        }

        [Fact]
        public void EndThreadWaitsForTheRunningPassToEnd()
        {
            using (var p = new MainProgram(zalriTix: true))
            {
                Zalri.QueueManagement.Create(p.Patient("1001"));
                MainProgram.Age();
                var item = MainProgramUploadTests.ZalriItems.Single();
                var tick = typeof(laravelService).GetMethod("execTimer_Tick", BindingFlags.NonPublic | BindingFlags.Static);
                // execTimer_Tick is private and static, so reflection calls it on a background
                // thread. The loop then spins until the item leaves S.待機中, which ensures EndThread
                // is called while the pass is running.
                new Thread(() => tick.Invoke(null, new object[] { null, EventArgs.Empty })) { IsBackground = true }.Start();
                while (item.ExecutingStatus == Status.待機中) Thread.Sleep(1);

                // EndThread must block until the pass finishes: afterwards the item is S.完了,
                // progress shows one done and zero errors, and execTimer is stopped.
                laravelService.EndThread();

                Assert.Equal(Status.完了, item.ExecutingStatus);
                Assert.Equal("完了 1 件　エラー 0 件", p.Progress);
                Assert.False(laravelService.execTimer.Enabled);
            }
        }

        [Fact]
        public void GcRemovesItemsAndRowsFinishedMoreThanFiveMinutesAgo()
        {
            using (var p = new MainProgram())
            {
                Zalri.QueueManagement.Create(p.Patient("1001"));
                Zalri.QueueManagement.Create(p.Patient("1002"));
                foreach (var item in MainProgramUploadTests.ZalriItems)
                {
                    // Both items get S.完了 and a result row through setView. Only 1001_1.csv is
                    // moved six minutes back, past the five-minute window.
                    item.ExecutingStatus = Status.完了;
                    laravelService.setView(Path.GetFileName(item.NewFullPath), "", item);
                    if (item.NewFullPath.EndsWith("1001_1.csv")) item.CompleteQueueDateTime = DateTime.Now.AddMinutes(-6);
                }

                // The gc pass must remove both the old item and its row and leave everything for
                // 1002.
                MainProgram.OnTimerThread(typeof(gcService), "execGc");

                Assert.Equal(new[] { "1002_1.csv" }, p.Rows(p.Results));
                Assert.Equal(new[] { "1002_1.csv" }, MainProgramUploadTests.ZalriItems.Select(i => Path.GetFileName(i.NewFullPath)));
            }
        }

        [Fact]
        public void GcTimerRunsAgainAfterAPassThatFailsOnAClosedWindow()
        {
            using (var p = new MainProgram())
            {
                // ZalriTix is enabled so the gc pass has a queue to work on. The item is complete
                // and six minutes old, so the pass has something to remove.
                Settings.Default.isEnabledZalriTix = true;
                Zalri.QueueManagement.Create(p.Patient("1001"));
                var item = MainProgramUploadTests.ZalriItems.Single();
                item.ExecutingStatus = Status.完了;
                item.CompleteQueueDateTime = DateTime.Now.AddMinutes(-6);
                // Disposing the form makes the pass meet a closed window.
                p.Form.Dispose();
                try
                {
                    // The tick is invoked directly. The assertion only runs if no exception
                    // escapes, and the timer must be enabled again after the failed pass.
                    typeof(gcService).GetMethod("execTimer_Tick", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null, EventArgs.Empty });
                    Assert.True(gcService.execTimer.Enabled);
                }
                finally
                {
                    // Switching the timer off in finally keeps it from firing after the test ends.
                    gcService.execTimer.Enabled = false;
                }
            }
        }
    }
}
