/*
 * Drives each of the three modules' queues through status changes and checks which named views
 * list each key: NonExecQueueItems, UploadingQueueItems, SuccessQueueItems,
 * AutoRetryExecQueueItems and FailureQueueItems. Every test opens a Lib for its working files and
 * picks the module with Module.Named. It queues files through m.Call("Create", …) and reads items
 * back by key with m.Key and m.Item. Timing rules are tested by moving stored timestamps or
 * private fields into the past rather than by waiting. xUnit runs tests in the same collection one
 * at a time, so WorkingFolder tests never overlap each other.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalriTix_Library.Properties;
using ZalriTix_Queue_Service.Models;
using S = ZalriTix_Library.Enums.structures.executeStatus;

namespace AGNexus.Tests
{
    // The three modules' queues, driven with the status names laravelService sets.
    [Collection("WorkingFolder")]
    public class LibraryQueueTests
    {
        [Theory, InlineData("ZalriTix"), InlineData("FutureCareNavi"), InlineData("SubKarte")]
        public void QueuedFileRunsIsDoneAndIsCollectedFiveMinutesLater_FailedFileIsRetriedUntilItsWindowEnds(string name)
        {
            using (var lib = new Lib())
            {
                var m = Module.Named(name);
                string csv = lib.File(@"123/123_1.csv"), kan = lib.File("todaykan.csv");
                Assert.Equal(csv, ((dynamic)m.Call("Create", csv)).NewFullPath); // the queued item comes back
                // Queuing the same path a second time yields null instead of a second item.
                Assert.Null(m.Call("Create", csv));
                Assert.Equal(kan, ((dynamic)m.Call("Create", kan)).NewFullPath);
                string a = m.Key(csv), b = m.Key(kan);
                Assert.NotNull(a);
                Assert.NotNull(b);
                Assert.Empty(m.Keys("NonExecQueueItems")); // held for a second after queuing
                // Moving UpdateQueueDateTime two seconds back puts both items past the one-second
                // hold without sleeping.
                foreach (var k in new[] { a, b }) m.Item(k).UpdateQueueDateTime = DateTime.Now.AddSeconds(-2);
                Assert.Equal(new[] { a, b }.OrderBy(k => k), m.Keys("NonExecQueueItems").OrderBy(k => k)); // the duplicate was not queued

                // a: running, done, collected by gc only five minutes after completion
                m.Item(a).ExecutingStatus = S.実行中;
                // Only the status assignment happens between the views, so the status alone
                // decides which view lists the key.
                Assert.Equal(new[] { a }, m.Keys("UploadingQueueItems"));
                // ExecCount is checked only for ZalriTix. The first S.実行中 gives 1, and b's second
                // run below gives 2.
                if (name == "ZalriTix") Assert.Equal(1, (int)m.Item(a).ExecCount);
                m.Item(a).ExecutingStatus = S.完了;
                Assert.Equal(new[] { a }, m.Keys("SuccessQueueItems"));
                m.Gc();
                Assert.NotNull(m.Item(a));
                // The first gc pass kept a because it had just completed. Setting
                // CompleteQueueDateTime to five minutes and one second ago puts it just past the
                // window, so the next pass removes it.
                m.Item(a).CompleteQueueDateTime = DateTime.Now.AddMinutes(-5).AddSeconds(-1);
                m.Gc();
                Assert.Null(m.Item(a));

                // b: paused; inside its window the retry pass sends it back to wait, after it the item is an error
                m.Item(b).ExecutingStatus = S.実行中;
                // Pausing from S.実行中 while the retry window is still open puts b in
                // AutoRetryExecQueueItems with RetryExpire false.
                m.Item(b).ExecutingStatus = S.一時停止;
                Assert.Equal(new[] { b }, m.Keys("AutoRetryExecQueueItems"));
                Assert.False((bool)m.Item(b).RetryExpire);
                // Setting S.待機中 here does what the retry pass does to a paused item inside its
                // window: b is back in NonExecQueueItems.
                m.Item(b).ExecutingStatus = S.待機中;
                Assert.Equal(new[] { b }, m.Keys("NonExecQueueItems"));
                m.Item(b).ExecutingStatus = S.実行中;
                if (name == "ZalriTix") Assert.Equal(2, (int)m.Item(b).ExecCount);
                m.Item(b).ExecutingStatus = S.一時停止;
                object item = m.Item(b);
                // retryStartDateTime is private, so it is set by reflection to one second beyond
                // the configured window. For example, with a 30-minute setting it becomes 30 min 1
                // s ago, and RetryExpire turns true.
                item.GetType().GetField("retryStartDateTime", BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(item, DateTime.Now.AddMinutes(-Settings1.Default.queue_retry_expire_interval_minutes).AddSeconds(-1));
                Assert.True((bool)m.Item(b).RetryExpire);
                // Once the window has expired, b is set to S.エラー and ends in FailureQueueItems.
                m.Item(b).ExecutingStatus = S.エラー;
                Assert.Equal(new[] { b }, m.Keys("FailureQueueItems"));
            }
        }

        [Theory, InlineData("ZalriTix"), InlineData("FutureCareNavi"), InlineData("SubKarte")]
        public void SavedQueueComesBackWithRunningAndFailedItemsWaiting(string name)
        {
            using (var lib = new Lib())
            {
                var m = Module.Named(name);
                var files = new[] { 1, 2, 3 }.Select(n => lib.File($"123/123_{n}.csv")).ToArray();
                foreach (var f in files) m.Call("Create", f);
                var keys = files.Select(m.Key).ToArray();
                foreach (var k in keys) m.Item(k).ExecutingStatus = S.実行中;
                m.Item(keys[1]).ExecutingStatus = S.エラー;
                m.Item(keys[2]).ExecutingStatus = S.完了;
                m.Call("saveQueueManagement");
                // Removing keys[0] from memory after saving shows that the load restores items
                // from the saved file.
                m.Call("RemoveQueue", keys[0]);
                m.Call("loadQueueManagement");
                // After reloading, both the running and the failed items come back as S.待機中, while
                // the completed one keeps S.完了. Statuses are compared as ints.
                Assert.Equal(new[] { (int)S.待機中, (int)S.待機中, (int)S.完了 }, keys.Select(k => (int)m.Item(k).ExecutingStatus));
                Assert.Equal(files, keys.Select(k => (string)m.Item(k).NewFullPath));
            }
        }

        [Theory, InlineData("ZalriTix"), InlineData("FutureCareNavi"), InlineData("SubKarte")]
        public void FilesQueuedFromSeveralThreadsAtOnceAreAllQueuedAndSaved(string name)
        {
            using (var lib = new Lib())
            {
                var m = Module.Named(name);
                // The 800 files are split over four threads by a stride of four, so thread t
                // queues t, t+4, t+8 and so on. For example, thread 1 takes 1, 5, 9.
                var files = Enumerable.Range(0, 800).Select(n => lib.File($"123/123_{n}.csv")).ToArray();
                var threads = Enumerable.Range(0, 4).Select(t => new Thread(() =>
                {
                    for (int n = t; n < files.Length; n += 4) m.Call("Create", files[n]);
                })).ToList();
                threads.ForEach(t => t.Start());
                while (threads.Any(t => t.IsAlive)) m.Call("saveQueueManagement"); // saved while the others queue
                m.Call("saveQueueManagement");
                Assert.All(files, f => Assert.NotNull(m.Key(f)));
                // The saved queue file parses as one JSON object whose property count must equal
                // 800, one per file.
                Assert.Equal(files.Length, JObject.Parse(File.ReadAllText(m.QueueFile)).Count);
            }
        }

        [Theory, InlineData("ZalriTix"), InlineData("FutureCareNavi"), InlineData("SubKarte")]
        public void RenamedFolderMovesItsOwnItemsOnly(string name)
        {
            using (var lib = new Lib())
            {
                var m = Module.Named(name);
                string a = lib.File(@"12/12_1.csv"), b = lib.File(@"123/123_1.csv");
                m.Call("Create", a);
                m.Call("Create", b);
                string ka = m.Key(a), kb = m.Key(b);
                // Exp\123 begins with the text Exp\12, so a plain string-prefix replace would also
                // move b. The assertion on kb checks that only items inside the renamed folder
                // change.
                m.Call("replaceEntryQueuePath", Path.Combine(lib.Exp, "12"), Path.Combine(lib.Exp, "99"));
                Assert.Equal(Path.Combine(lib.Exp, "99", "12_1.csv"), (string)m.Item(ka).NewFullPath);
                Assert.Equal(b, (string)m.Item(kb).NewFullPath);
            }
        }

        [Fact]
        public void UploadObjectQueuesThePathInEachEnabledModule()
        {
            using (var lib = new Lib())
            {
                // With CareNavi switched off, only the other two modules may receive paths.
                Settings.Default.isEnabledCareNavi = false;
                string csv = lib.File(@"123/123_1.csv"), xml = lib.File(@"123/img.xml", "<Image/>");
                // This file lies under the working root but outside Exp, and no module may queue
                // it.
                string outside = Path.Combine(lib.W.Root, "elsewhere.csv");
                File.WriteAllText(outside, "x");
                var ipc = new IpcRemoteUploadObject();
                ipc.Create(csv);
                ipc.Create(outside);
                ipc.CreateAutoRetry(xml);
                foreach (var m in Module.All)
                {
                    bool on = m.Name != "FutureCareNavi";
                    Assert.Equal(on, m.Key(csv) != null);
                    Assert.Null(m.Key(outside));
                    // CreateAutoRetry puts the xml directly into AutoRetryExecQueueItems of each
                    // enabled module. The disabled module's view stays empty.
                    Assert.Equal(on ? new[] { xml } : new string[0], m.Keys("AutoRetryExecQueueItems").Select(k => (string)m.Item(k).NewFullPath));
                }
            }
        }
    }
}
