/*
 * Periodically sweeps three independent upload queues (the main queue, FutureCareNavi and
 * SubKarte): it removes the entries each queue's EndQueueItems returns, logs them by operation
 * type and deletes their rows from a UI list view. A System.Timers.Timer drives the sweep on a
 * thread-pool thread. Each tick disables the timer, runs the sweeps switched on in the library
 * settings, then turns the timer back on unless exitFlag is set. StartThread must run before any
 * tick. EndThread stops the timer and purges the entries each queue reports as successful. The UI
 * controls are static fields assigned from outside, and list view changes go through Invoke
 * because ticks arrive off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Timers;
using ZalriTix_Library.Enums;
using ZalriTix_Library.Models;
using ZalriTix_Library.Services;


namespace ZalriTix_Queue_Service.Services
{
    public class gcService
    {
        /// <summary>
        /// Text box that receives status lines; while it is null, StartThread and EndThread write
        /// nothing.
        /// </summary>
        public static TextBox outputText = null;

        /// <summary>
        /// Shared by the tick handler, tmpExec, StartThread and EndThread; its Enabled flag doubles
        /// as a "no sweep running" marker.
        /// </summary>
        public static System.Timers.Timer execTimer = new System.Timers.Timer();
        /// <summary>
        /// Set by EndThread so that a tick or tmpExec already in progress does not turn the timer
        /// back on; StartThread clears it again.
        /// </summary>
        public static bool exitFlag = false;

        /// <summary>
        /// List view holding one row per queued item; rows are removed as entries leave a queue,
        /// and null turns those UI updates off.
        /// </summary>
        public static ListView outputView = null;
        public static ListView errorView = null;

        /// <summary>
        /// Elapsed handler; it runs on a pool thread, so every UI access below goes through Invoke.
        /// </summary>
        private static void execTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // AutoReset is true, so the timer is disabled first; otherwise a sweep longer than
                // the interval would be overlapped by the next Elapsed on another thread.
                execTimer.Enabled = false;
                if (ZalriTix_Library.Properties.Settings.Default.isEnabledZalriTix) execGc(); //残りの処理(キューに入っているけど、アクティブじゃない)
                if (ZalriTix_Library.Properties.Settings.Default.isEnabledCareNavi) execFutureCareGc();
                if (ZalriTix_Library.Properties.Settings.Default.isEnabledSubKarte) execSubKarteGc();
                // Enabling again starts a fresh interval, so the next sweep begins one full
                // interval after this one ends rather than on a fixed schedule.
                if (!exitFlag) execTimer.Enabled = true;
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                // An exception in one sweep skips the sweeps after it for this tick, but the timer
                // is still restarted so later ticks retry.
                if (!exitFlag) execTimer.Enabled = true;
            }
        }
        /// <summary>
        /// Runs the same sweep immediately, on the caller's thread, using the timer's Enabled flag
        /// as a guard against running alongside a tick.
        /// </summary>
        public static void tmpExec()
        {
            try
            {
                // Enabled is false while a tick is sweeping or after EndThread, and in that case
                // this call does nothing.
                if (execTimer.Enabled)
                {
                    execTimer.Enabled = false;
                    if (ZalriTix_Library.Properties.Settings.Default.isEnabledZalriTix) execGc(); //残りの処理(キューに入っているけど、アクティブじゃない)
                    if (ZalriTix_Library.Properties.Settings.Default.isEnabledCareNavi) execFutureCareGc();
                    if (ZalriTix_Library.Properties.Settings.Default.isEnabledSubKarte) execSubKarteGc();
                    if (!exitFlag) execTimer.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                if (!exitFlag) execTimer.Enabled = true;
            }
        }
        public static void StartThread()
        {
            // The start message is only posted when the call comes from a thread other than the
            // text box's own.
            if (outputText != null && outputText.InvokeRequired)
            {
                outputText.Invoke(new Action<string>(setText), "gcスレッドスタート");
            }

            // Timer.Interval is in milliseconds, so the setting is read as milliseconds.
            execTimer.Interval = ZalriTix_Library.Properties.Settings1.Default.garbage_collector_timer_interval;
            // Each call adds another subscription to Elapsed.
            execTimer.Elapsed += new ElapsedEventHandler(execTimer_Tick);
            execTimer.AutoReset = true;
            // The timer is enabled before exitFlag is cleared.
            execTimer.Enabled = true;
            exitFlag = false;

        }
        public static void EndThread()
        {
            if (outputText != null && outputText.InvokeRequired)
            {
                outputText.Invoke(new Action<string>(setText), "gcスレッド終了");
            }
            // The flag is raised before stopping, so a tick that is already running will not turn
            // the timer back on.
            exitFlag = true;
            // The success purge runs only if the timer was enabled at this moment; if a tick had
            // disabled it while sweeping, the three End sweeps are skipped.
            if (execTimer.Enabled)
            {
                execTimer.Stop();
                execGcEnd();
                execFutureCareGcEnd();
                execSubKarteGcEnd();
            }
        }
        /// <summary>
        /// Must run on the text box's UI thread, and it needs outputText to be non-null; each call
        /// appends the text plus CRLF.
        /// </summary>
        public static void setText(string text)
        {
            outputText.Text += text + "\r\n";
        }

        /// <summary>
        /// Sweeps the main queue in two passes. The first removes the items EndQueueItems returns,
        /// drops their list rows and logs them. The second drops the items ExecTimeoutQueueItems
        /// returns.
        /// </summary>
        private static void execGc()
        {
            // ToList takes a snapshot, so RemoveQueue inside the loop does not change the sequence
            // being enumerated.
            var endItems = QueueManagement.EndQueueItems().ToList();
            foreach (var entry in endItems)
            {
                // getItem is read before RemoveQueue so the item's row can still be found; Invoke
                // blocks until the UI thread has removed that row, and a null outputView skips
                // this step.
                outputView?.Invoke(new Action<string, string, QueueItem>(setView), Path.GetFileName(entry.Value.NewFullPath), "", QueueManagement.getItem(entry.Key));

                try
                {
                    // An exception while removing or logging is logged and the loop moves on to
                    // the next entry.
                    QueueManagement.RemoveQueue(entry.Key);

                    string msg = "";
                    // Only one branch matches. Create and Update log the new path, Move and Rename
                    // log "old → new", and Delete logs the old path. Each branch then logs the
                    // time the entry was queued. Any other ExecType is removed without a log line.
                    if (entry.Value.ExecType == structures.queueType.Create)
                    {
                        msg = "作成";
                        loggerService.Log(msg + ":" + entry.Value.NewFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                    if (entry.Value.ExecType == structures.queueType.Update)
                    {
                        msg = "更新";
                        loggerService.Log(msg + ":" + entry.Value.NewFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                    if (entry.Value.ExecType == structures.queueType.Move)
                    {
                        msg = "移動";
                        loggerService.Log(msg + ":" + entry.Value.OldFullPath + " → " + entry.Value.NewFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                    if (entry.Value.ExecType == structures.queueType.Rename)
                    {
                        msg = "名前変更";
                        loggerService.Log(msg + ":" + entry.Value.OldFullPath + " → " + entry.Value.NewFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                    if (entry.Value.ExecType == structures.queueType.Delete)
                    {
                        msg = "削除";
                        loggerService.Log(msg + ":" + entry.Value.OldFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                }
                catch (Exception ex)
                {
                    loggerService.Exception(ex);
                }
            }
            //PDFとかの時間切れ、タイムスタンプがなかったりするorファイルがない。
            var timedOutItems = QueueManagement.ExecTimeoutQueueItems().ToList();
            // Each timed-out entry is logged with a fixed message and removed; exceptions in this
            // loop are ignored so the remaining entries are still processed.
            foreach (var entry in timedOutItems)
            {
                try
                {
                    // No exception object exists here, so null is passed along with the file path
                    // and message.
                    loggerService.Exception(null, entry.Value.NewFullPath, "所定回以上リトライしましたがアップロード条件がそろわなかったためキューから削除します。");
                    QueueManagement.RemoveQueue(entry.Key);
                }
                catch (Exception)
                {
                }
            }

        }
        /// <summary>
        /// Same flow as the first pass of execGc, but for the FutureCareNavi queue; this queue gets
        /// no timeout pass.
        /// </summary>
        private static void execFutureCareGc()
        {
            // A snapshot again, so entries can be removed while looping.
            var endItems = ZalriTix_Library.Models.FutureCareNavi.QueueManagement.EndQueueItems().ToList();
            foreach (var entry in endItems)
            {

                outputView?.Invoke(new Action<string, string, ZalriTix_Library.Models.FutureCareNavi.QueueItem>(setView), Path.GetFileName(entry.Value.NewFullPath), "", ZalriTix_Library.Models.FutureCareNavi.QueueManagement.getItem(entry.Key));
                try
                {
                    ZalriTix_Library.Models.FutureCareNavi.QueueManagement.RemoveQueue(entry.Key);

                    string msg = "";
                    if (entry.Value.ExecType == structures.queueType.Create)
                    {
                        msg = "作成";
                        loggerService.Log(msg + ":" + entry.Value.NewFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                    if (entry.Value.ExecType == structures.queueType.Update)
                    {
                        msg = "更新";
                        loggerService.Log(msg + ":" + entry.Value.NewFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                    if (entry.Value.ExecType == structures.queueType.Move)
                    {
                        msg = "移動";
                        loggerService.Log(msg + ":" + entry.Value.OldFullPath + " → " + entry.Value.NewFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                    if (entry.Value.ExecType == structures.queueType.Rename)
                    {
                        msg = "名前変更";
                        loggerService.Log(msg + ":" + entry.Value.OldFullPath + " → " + entry.Value.NewFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                    if (entry.Value.ExecType == structures.queueType.Delete)
                    {
                        msg = "削除";
                        loggerService.Log(msg + ":" + entry.Value.OldFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                }
                catch (Exception ex)
                {
                    loggerService.Exception(ex);
                }
            }
        }

        /// <summary>
        /// Same flow for the SubKarte queue, again with no timeout pass.
        /// </summary>
        private static void execSubKarteGc()
        {
            // A snapshot again, so entries can be removed while looping.
            var endItems = ZalriTix_Library.Models.SubKarte.QueueManagement.EndQueueItems().ToList();
            foreach (var entry in endItems)
            {

                outputView?.Invoke(new Action<string, string, ZalriTix_Library.Models.SubKarte.QueueItem>(setView), Path.GetFileName(entry.Value.NewFullPath), "", ZalriTix_Library.Models.SubKarte.QueueManagement.getItem(entry.Key));
                try
                {
                    ZalriTix_Library.Models.SubKarte.QueueManagement.RemoveQueue(entry.Key);

                    string msg = "";
                    if (entry.Value.ExecType == structures.queueType.Create)
                    {
                        msg = "作成";
                        loggerService.Log(msg + ":" + entry.Value.NewFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                    if (entry.Value.ExecType == structures.queueType.Update)
                    {
                        msg = "更新";
                        loggerService.Log(msg + ":" + entry.Value.NewFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                    if (entry.Value.ExecType == structures.queueType.Move)
                    {
                        msg = "移動";
                        loggerService.Log(msg + ":" + entry.Value.OldFullPath + " → " + entry.Value.NewFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                    if (entry.Value.ExecType == structures.queueType.Rename)
                    {
                        msg = "名前変更";
                        loggerService.Log(msg + ":" + entry.Value.OldFullPath + " → " + entry.Value.NewFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                    if (entry.Value.ExecType == structures.queueType.Delete)
                    {
                        msg = "削除";
                        loggerService.Log(msg + ":" + entry.Value.OldFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                }
                catch (Exception ex)
                {
                    loggerService.Exception(ex);
                }
            }
        }

        /// <summary>
        /// Shutdown purge for the main queue: it removes the entries SuccessQueueItems returns and
        /// logs each one with the same labels, but leaves the list view alone.
        /// </summary>
        private static void execGcEnd()
        {
            // A snapshot, so RemoveQueue does not alter the sequence being looped over.
            var successItems = QueueManagement.SuccessQueueItems().ToList();
            foreach (var entry in successItems)
            {
                try
                {
                    // A failure on one entry is logged and the purge continues with the next.
                    QueueManagement.RemoveQueue(entry.Key);

                    string msg = "";
                    if (entry.Value.ExecType == structures.queueType.Create)
                    {
                        msg = "作成";
                        loggerService.Log(msg + ":" + entry.Value.NewFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                    if (entry.Value.ExecType == structures.queueType.Update)
                    {
                        msg = "更新";
                        loggerService.Log(msg + ":" + entry.Value.NewFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                    if (entry.Value.ExecType == structures.queueType.Move)
                    {
                        msg = "移動";
                        loggerService.Log(msg + ":" + entry.Value.OldFullPath + " → " + entry.Value.NewFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                    if (entry.Value.ExecType == structures.queueType.Rename)
                    {
                        msg = "名前変更";
                        loggerService.Log(msg + ":" + entry.Value.OldFullPath + " → " + entry.Value.NewFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                    if (entry.Value.ExecType == structures.queueType.Delete)
                    {
                        msg = "削除";
                        loggerService.Log(msg + ":" + entry.Value.OldFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                }
                catch (Exception ex)
                {
                    loggerService.Exception(ex);
                }
            }
        }
        /// <summary>
        /// Shutdown purge for the FutureCareNavi queue, with the same logging and no UI update.
        /// </summary>
        private static void execFutureCareGcEnd()
        {
            var successItems = ZalriTix_Library.Models.FutureCareNavi.QueueManagement.SuccessQueueItems().ToList();
            foreach (var entry in successItems)
            {
                try
                {
                    ZalriTix_Library.Models.FutureCareNavi.QueueManagement.RemoveQueue(entry.Key);

                    string msg = "";
                    if (entry.Value.ExecType == structures.queueType.Create)
                    {
                        msg = "作成";
                        loggerService.Log(msg + ":" + entry.Value.NewFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                    if (entry.Value.ExecType == structures.queueType.Update)
                    {
                        msg = "更新";
                        loggerService.Log(msg + ":" + entry.Value.NewFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                    if (entry.Value.ExecType == structures.queueType.Move)
                    {
                        msg = "移動";
                        loggerService.Log(msg + ":" + entry.Value.OldFullPath + " → " + entry.Value.NewFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                    if (entry.Value.ExecType == structures.queueType.Rename)
                    {
                        msg = "名前変更";
                        loggerService.Log(msg + ":" + entry.Value.OldFullPath + " → " + entry.Value.NewFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                    if (entry.Value.ExecType == structures.queueType.Delete)
                    {
                        msg = "削除";
                        loggerService.Log(msg + ":" + entry.Value.OldFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                }
                catch (Exception ex)
                {
                    loggerService.Exception(ex);
                }
            }
        }
        /// <summary>
        /// Shutdown purge for the SubKarte queue, with the same logging and no UI update.
        /// </summary>
        private static void execSubKarteGcEnd()
        {
            var successItems = ZalriTix_Library.Models.SubKarte.QueueManagement.SuccessQueueItems().ToList();
            foreach (var entry in successItems)
            {
                try
                {
                    ZalriTix_Library.Models.SubKarte.QueueManagement.RemoveQueue(entry.Key);

                    string msg = "";
                    if (entry.Value.ExecType == structures.queueType.Create)
                    {
                        msg = "作成";
                        loggerService.Log(msg + ":" + entry.Value.NewFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                    if (entry.Value.ExecType == structures.queueType.Update)
                    {
                        msg = "更新";
                        loggerService.Log(msg + ":" + entry.Value.NewFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                    if (entry.Value.ExecType == structures.queueType.Move)
                    {
                        msg = "移動";
                        loggerService.Log(msg + ":" + entry.Value.OldFullPath + " → " + entry.Value.NewFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                    if (entry.Value.ExecType == structures.queueType.Rename)
                    {
                        msg = "名前変更";
                        loggerService.Log(msg + ":" + entry.Value.OldFullPath + " → " + entry.Value.NewFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                    if (entry.Value.ExecType == structures.queueType.Delete)
                    {
                        msg = "削除";
                        loggerService.Log(msg + ":" + entry.Value.OldFullPath);
                        loggerService.Log($"{msg}時刻:{entry.Value.CreateQueueDateTime}");
                    }
                }
                catch (Exception ex)
                {
                    loggerService.Exception(ex);
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread through Invoke; it removes the main-queue item's row from
        /// outputView.
        /// </summary>
        public static void setView(string filename, string description, QueueItem queueItem)
        {
            if (outputView != null)
            {
                // Items that were never given a row are skipped.
                if (queueItem.ListViewItem != null)
                {
                    // BeginUpdate and EndUpdate bracket the removal so the control repaints once.
                    outputView.BeginUpdate();
                    outputView.Items.Remove(queueItem.ListViewItem);
                    outputView.EndUpdate();
                }
            }
        }
        /// <summary>
        /// FutureCareNavi overload; it behaves the same, and is picked by the delegate type built
        /// in execFutureCareGc.
        /// </summary>
        public static void setView(string filename, string description, ZalriTix_Library.Models.FutureCareNavi.QueueItem queueItem)
        {
            if (outputView != null)
            {
                if (queueItem.ListViewItem != null)
                {
                    outputView.BeginUpdate();
                    outputView.Items.Remove(queueItem.ListViewItem);
                    outputView.EndUpdate();
                }
            }
        }
        /// <summary>
        /// SubKarte overload; it behaves the same, and is picked by the delegate type built in
        /// execSubKarteGc.
        /// </summary>
        public static void setView(string filename, string description, ZalriTix_Library.Models.SubKarte.QueueItem queueItem)
        {
            if (outputView != null)
            {
                if (queueItem.ListViewItem != null)
                {
                    outputView.BeginUpdate();
                    outputView.Items.Remove(queueItem.ListViewItem);
                    outputView.EndUpdate();
                }
            }
        }
        public static void setErrorView(string filename, string description, QueueItem queueItem)
        {

            
        }


    }
}
