/*
 * Runs background uploads of queued files from a Windows Forms app on two System.Timers timers.
 * Each execTimer tick runs up to three queue passes, chosen by settings: execQueue,
 * execFutureCareNaviQueue and execSubKarteQueue. Each pass snapshots the items not yet executed,
 * picks a branch by file kind, calls an https service, sets the item's ExecutingStatus and adds
 * result rows to outputView or errorView through Invoke. retryTimer runs execRetryQueue, which
 * puts first-queue auto-retry items back to 待機中 or turns expired ones into errors. The static
 * MainController, outputView and errorView are used by the passes without being created here, so
 * they have to be assigned before StartThread. exitFlag and stopFlag tell the tick handlers
 * whether to re-arm their timers after a pass.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using ZalriTix_Library.Errors;
using ZalriTix_Library.Models;
using ZalriTix_Library.Properties;
using ZalriTix_Library.Services;
using ZalriTix_Library.Utilities;
using MidaDex.Views.Forms;
using ZalriTix_Queue_Service.Services;

using PdfiumViewer;
using ZalriTix_Library.Services.v2;
using FutureCareNavi = ZalriTix_Library.Models.FutureCareNavi;
using SubKarte = ZalriTix_Library.Models.SubKarte;

namespace MidaDex.Services
{
    /// <summary>
    /// Every member is static, so all callers share one pair of timers, one set of flags and one
    /// set of UI targets for the whole process.
    /// </summary>
    class laravelService
    {
        /// <summary>
        /// Form-side controller that receives the status text and the end-of-pass callbacks. The
        /// passes call setStatus on it directly from the timer thread, and reach the redraw, pause,
        /// stop and logout helpers through MainController.Invoke.
        /// </summary>
        public static MainController MainController = null;

        /// <summary>
        /// Optional log box. The four thread methods append a line to it only when it is set and
        /// they are running off the UI thread.
        /// </summary>
        public static TextBox outputText = null;
        /// <summary>
        /// Result list. The passes insert rows into it through outputView.Invoke, and they also use
        /// it as the Invoke target for setErrorView, so it must exist and belong to the UI thread
        /// before the first tick.
        /// </summary>
        public static ListView outputView = null;
        /// <summary>
        /// setErrorView writes to this list directly. Several calls reach setErrorView through
        /// outputView.Invoke without testing it first, so it needs to be set whenever those
        /// branches can run.
        /// </summary>
        public static ListView errorView = null;
        /// <summary>
        /// Drives the upload passes. A System.Timers.Timer raises Elapsed on a thread-pool thread,
        /// which is why the passes route every list update through Invoke.
        /// </summary>
        public static System.Timers.Timer execTimer = new System.Timers.Timer();

        /// <summary>
        /// This separate timer runs execRetryQueue on its own interval. It is not coordinated with
        /// execTimer, so a retry pass can change first-queue statuses while an upload pass is
        /// walking its snapshot.
        /// </summary>
        public static System.Timers.Timer retryTimer = new System.Timers.Timer();

        
        /// <summary>
        /// EndThread sets this flag and StartThread clears it. Both tick handlers read it after a
        /// pass to decide whether to turn their timer back on.
        /// </summary>
        public static bool exitFlag = false;
        /// <summary>
        /// Serves as the exit condition of EndThread's two wait loops. StartThread also clears it.
        /// </summary>
        public static bool canceledFlag = false;
        /// <summary>
        /// StopThread sets this flag and RestartThread clears it. StartThread leaves it as it is,
        /// so after StopThread only RestartThread lets the timers keep re-arming.
        /// </summary>
        public static bool stopFlag = false;
        // True while a tick's pass runs, so EndThread can wait for it.
        private static volatile bool execRunning = false;
        /// <summary>
        /// This is the counterpart of execRunning for retryTimer_Tick. It is volatile so that
        /// EndThread's loop on another thread sees the handler clear it.
        /// </summary>
        private static volatile bool retryRunning = false;
        /// <summary>
        /// Each pass sets this to 0. execQueue passes it as the current-count argument of the
        /// progress redraw when a queued XML file has vanished.
        /// </summary>
        private static double nowCount = 0;

        /// <summary>
        /// A single helper instance shared by all passes. It supplies file-kind tests, patient ids,
        /// metadata, companion-file paths and thumbnail lookups.
        /// </summary>
        private static readonly asUtilityService asUtilityService = asUtilityService.Instance();

        /// <summary>
        /// Wires both timers to their tick handlers, sets their intervals from Settings1 and
        /// enables them, then clears exitFlag and canceledFlag. In this class only StartThread sets
        /// the intervals, so a changed interval setting takes effect on the next StartThread call
        /// and not on RestartThread.
        /// </summary>
        public static void StartThread()
        {
            try
            {
                // InvokeRequired is false on the UI thread, so a call made from the UI thread
                // writes no start message at all. The same pattern holds in EndThread, StopThread
                // and RestartThread.
                if (outputText != null && outputText.InvokeRequired)
                {
                    outputText.Invoke(new Action<string>(setText), "laravelスレッドスタート");
                }

                // System.Timers.Timer.Interval is in milliseconds, so the setting is read as a
                // millisecond count.
                execTimer.Interval = Settings1.Default.queue_timer_interval;
                // Each call adds another handler. Calling StartThread twice makes every tick run
                // the queues twice.
                execTimer.Elapsed += execTimer_Tick;
                // AutoReset stays true, but each tick handler turns Enabled off while its pass
                // runs. The effect is one pass at a time, with a full interval between the end of
                // one pass and the next tick.
                execTimer.AutoReset = true;
                // Enabling starts the countdown, so the first pass runs one interval after
                // StartThread and not immediately.
                execTimer.Enabled = true;

                // The retry timer follows the same setup with its own interval setting and
                // handler.
                retryTimer.Interval = Settings1.Default.queue_retry_timer_interval;
                retryTimer.Elapsed += retryTimer_Tick;
                retryTimer.AutoReset = true;
                retryTimer.Enabled = true;

                // The flags are cleared only after both timers are enabled, so an earlier
                // EndThread's exitFlag stays true until this line runs.
                exitFlag = false;
                canceledFlag = false;
            }
            catch (Exception ex)
            {
                // A failure during setup is logged and swallowed. The caller gets no signal that
                // the timers may not be running.
                loggerService.Exception(ex);
            }
        }

        /// <summary>
        /// Sets exitFlag and shuts down both timers. A timer that is still enabled, meaning no pass
        /// of its own is running, is stopped at once. A timer that its handler has turned off is
        /// waited for, until execRunning or retryRunning drops.
        /// </summary>
        public static void EndThread()
        {
            if (outputText != null && outputText.InvokeRequired)
            {
                outputText.Invoke(new Action<string>(setText), "laravelスレッド終了");
            }

            // exitFlag is set before the timers are touched. A pass that ends during this call
            // then sees the flag and leaves its timer off instead of re-enabling it after Stop.
            exitFlag = true;


            // If the timer is already off, a pass may still be running. DoEvents keeps the UI
            // thread pumping until that pass has ended, so the caller waits for it to finish.
            if (execTimer.Enabled)
            {
                execTimer.Stop();
            }
            else
            {
                canceledFlag = false;
                // When this runs on the UI thread, a pass blocked in outputView.Invoke or
                // MainController.Invoke needs that same thread to process its call. DoEvents lets
                // those calls run so the pass can reach execRunning = false and the loop can end.
                do
                {
                    Application.DoEvents();
                    if (!execRunning)
                    {
                        canceledFlag = true;
                    }
                } while (canceledFlag == false);
            }
            
            // The retry timer is shut down by the same rule, after the exec timer, so EndThread
            // may first wait for an upload pass and then for a retry pass.
            if (retryTimer.Enabled)
            {
                retryTimer.Stop();
            }
            else
            {
                // The first loop left canceledFlag true, so it is reset here before the second
                // wait.
                canceledFlag = false;
                do
                {
                    Application.DoEvents();
                    if (!retryRunning)
                    {
                        canceledFlag = true;
                    }
                } while (canceledFlag == false);
            }
        }

        /// <summary>
        /// Pauses both timers without setting exitFlag and without waiting. A pass already in
        /// progress runs to its end, then its tick sees stopFlag and leaves the timer off.
        /// </summary>
        public static void StopThread()
        {
            if (outputText != null && outputText.InvokeRequired)
            {
                outputText.Invoke(new Action<string>(setText), "laravelスレッド停止");
            }

            stopFlag = true;
            
            if (execTimer.Enabled)
            {
                execTimer.Stop();
            }
            
            if (retryTimer.Enabled)
            {
                retryTimer.Stop();
            }
        }
        
        /// <summary>
        /// Resumes after StopThread by clearing stopFlag and starting both timers with their
        /// existing intervals and handlers. It adds no handlers, unlike StartThread. exitFlag is
        /// not cleared, so after EndThread each timer would fire once and then stay off.
        /// </summary>
        public static void RestartThread()
        {
            if (outputText != null && outputText.InvokeRequired)
            {
                outputText.Invoke(new Action<string>(setText), "laravelスレッド再開");
            }

            // stopFlag must be cleared before the timers start. Otherwise the first tick would run
            // once and leave its timer disabled.
            stopFlag = false;
            execTimer.AutoReset = true;
            execTimer.Start();

            retryTimer.AutoReset = true;
            retryTimer.Start();
        }

        /// <summary>
        /// Appends one line ending in CRLF to outputText. It touches the control directly, so it
        /// has to run on the UI thread, which is why the thread methods reach it through Invoke.
        /// </summary>
        public static void setText(string text)
        {
            outputText.Text = outputText.Text + text +  "\r\n";
        }

        /// <summary>
        /// Adds a row for a first-queue item with an extension-based icon and a description column.
        /// It links the row to queueItem through ListViewItem and inserts it at the top of
        /// outputView, so it has to run on the UI thread through outputView.Invoke.
        /// </summary>
        public static void setView(string filename, string description, QueueItem queueItem)
        {
            // The icon index comes from the extension. Later checks override earlier ones, unknown
            // extensions get 7 and no extension gets 0. The checks ignore case, so "scan.PDF" gets 3.
            string[] imageExtensions = new[] { ".jpg", ".jpeg", ".gif", ".png", ".bmp", ".tiff", ".svg", ".eps", ".webp", ".heif" }; //アイコン画像2
            string[] movieExtensions = new[] { ".mp4", ".avi", ".mov", ".wmv", ".flv", ".webm", ".mpg", ".mkv", ".asf", ".vob" }; //アイコン画像3
            string[] excelExtensions = new[] { ".xlsm", ".xlsx", ".xla", ".xlam", ".xll", ".xlm", ".xls", ".xlt", ".xltm", ".xltx", }; //アイコン画像4
            string[] powerPointExtensions = new[] { ".pptx", ".ppsx", ".ppt", ".pot", ".potm", ".potx", ".ppam", ".pps", ".ppsm", ".pptm", ".sldx", }; //アイコン画像5
            string[] wordExtensions = new[] { ".doc", ".docm", ".docx", ".dot", ".dotx", }; //アイコン画像6
            var img = 0;
            // Path.GetExtension returns "" for a name without a dot and null only for a null name.
            // In the null case the first ext.ToLower() call below throws.
            var ext = Path.GetExtension(filename);
            if (ext != null)
            {
                img = 7;
            }
            if (ext == "")
            {
                img = 0;
            }
            // For "clip.MOV", ext is ".MOV", which lowers to ".mov". That is in movieExtensions,
            // so img ends at 2. No extension appears in two of these lists, so at most one of the
            // list tests matches.
            if (imageExtensions.Contains(ext.ToLower()))
            {
                img = 1;
            }
            if (movieExtensions.Contains(ext.ToLower()))
            {
                img = 2;
            }
            if (ext.ToLower() == ".pdf")
            {
                img = 3;
            }
            if (excelExtensions.Contains(ext.ToLower()))
            {
                img = 4;
            }
            if (powerPointExtensions.Contains(ext.ToLower()))
            {
                img = 5;
            }
            if (wordExtensions.Contains(ext.ToLower()))
            {
                img = 6;
            }

            // The number is an index into the view's image list, so the image list has to hold its
            // icons in the order these indices assume.
            ListViewItem item = new ListViewItem(filename, img);
            queueItem.ListViewItem = item;
            // The description becomes the second column, after the file name.
            item.SubItems.Add(description);
            // BeginUpdate and EndUpdate suppress repainting around the single insert.
            outputView.BeginUpdate();
            // New rows go to index 0, so the newest result is shown first.
            outputView.Items.Insert(0, item);
            outputView.EndUpdate();
        }

        /// <summary>
        /// Same icon mapping and top-of-list insert as the first overload, for FutureCareNavi queue
        /// items. The execFutureCareNaviQueue pass uses it for its CSV rows and for the per-patient
        /// summary rows it adds at the end.
        /// </summary>
        public static void setView(string filename, string description, FutureCareNavi.QueueItem queueItem)
        {
            string[] imageExtensions = new[] { ".jpg", ".jpeg", ".gif", ".png", ".bmp", ".tiff", ".svg", ".eps", ".webp", ".heif" }; //アイコン画像2
            string[] movieExtensions = new[] { ".mp4", ".avi", ".mov", ".wmv", ".flv", ".webm", ".mpg", ".mkv", ".asf", ".vob" }; //アイコン画像3
            string[] excelExtensions = new[] { ".xlsm", ".xlsx", ".xla", ".xlam", ".xll", ".xlm", ".xls", ".xlt", ".xltm", ".xltx", }; //アイコン画像4
            string[] powerPointExtensions = new[] { ".pptx", ".ppsx", ".ppt", ".pot", ".potm", ".potx", ".ppam", ".pps", ".ppsm", ".pptm", ".sldx", }; //アイコン画像5
            string[] wordExtensions = new[] { ".doc", ".docm", ".docx", ".dot", ".dotx", }; //アイコン画像6
            var img = 0;
            var ext = Path.GetExtension(filename);
            if (ext != null)
            {
                img = 7;
            }
            if (ext == "")
            {
                img = 0;
            }
            if (imageExtensions.Contains(ext.ToLower()))
            {
                img = 1;
            }
            if (movieExtensions.Contains(ext.ToLower()))
            {
                img = 2;
            }
            if (ext.ToLower() == ".pdf")
            {
                img = 3;
            }
            if (excelExtensions.Contains(ext.ToLower()))
            {
                img = 4;
            }
            if (powerPointExtensions.Contains(ext.ToLower()))
            {
                img = 5;
            }
            if (wordExtensions.Contains(ext.ToLower()))
            {
                img = 6;
            }

            ListViewItem item = new ListViewItem(filename, img);
            queueItem.ListViewItem = item;
            item.SubItems.Add(description);
            outputView.BeginUpdate();
            outputView.Items.Insert(0, item);
            outputView.EndUpdate();
        }
        
        /// <summary>
        /// Icon overload for SubKarte items, used by execSubKarteQueue for its CSV, scan,
        /// questionnaire and chart rows.
        /// </summary>
        public static void setView(string filename, string description, SubKarte.QueueItem queueItem)
        {
            string[] imageExtensions = new[] { ".jpg", ".jpeg", ".gif", ".png", ".bmp", ".tiff", ".svg", ".eps", ".webp", ".heif" }; //アイコン画像2
            string[] movieExtensions = new[] { ".mp4", ".avi", ".mov", ".wmv", ".flv", ".webm", ".mpg", ".mkv", ".asf", ".vob" }; //アイコン画像3
            string[] excelExtensions = new[] { ".xlsm", ".xlsx", ".xla", ".xlam", ".xll", ".xlm", ".xls", ".xlt", ".xltm", ".xltx", }; //アイコン画像4
            string[] powerPointExtensions = new[] { ".pptx", ".ppsx", ".ppt", ".pot", ".potm", ".potx", ".ppam", ".pps", ".ppsm", ".pptm", ".sldx", }; //アイコン画像5
            string[] wordExtensions = new[] { ".doc", ".docm", ".docx", ".dot", ".dotx", }; //アイコン画像6
            

            var img = 0;
            // Here the extension is lowered first, so ".PDF" gets icon 3. This overload also
            // re-sorts the list after inserting.
            var ext = Path.GetExtension(filename).ToLower();
            if (ext != null)
            {
                img = 7;
            }
            if (ext == "")
            {
                img = 0;
            }
            if (imageExtensions.Contains(ext.ToLower()))
            {
                img = 1;
            }
            if (movieExtensions.Contains(ext.ToLower()))
            {
                img = 2;
            }
            if (ext == ".pdf")
            {
                img = 3;
            }
            if (excelExtensions.Contains(ext.ToLower()))
            {
                img = 4;
            }
            if (powerPointExtensions.Contains(ext.ToLower()))
            {
                img = 5;
            }
            if (wordExtensions.Contains(ext.ToLower()))
            {
                img = 6;
            }

            ListViewItem item = new ListViewItem(filename, img);
            queueItem.ListViewItem = item;
            item.SubItems.Add(description);
            outputView.BeginUpdate();
            outputView.Items.Insert(0, item);
            // Sort reorders by the view's own sorting setup, so the row just inserted at index 0
            // may not stay at the top of this list.
            outputView.Sort();
            outputView.EndUpdate();
        }

        /// <summary>
        /// Used by execQueue for media uploads. The row shows the real thumbnail from
        /// LargeImageList instead of an extension icon. The image is added before the item, so the
        /// key resolves when the row is created.
        /// </summary>
        public static void setView(string filename, string thumbnailPath, string description, QueueItem queueItem)
        {
            ListViewItem item;
            // The thumbnail path is the image-list key, one image for each path. The image is read
            // from the file's bytes, so the file is not held open while the image lives.
            if (File.Exists(thumbnailPath))
            {
                var image = Image.FromStream(new MemoryStream(File.ReadAllBytes(thumbnailPath)));
                // Removing the key first makes the key point to the newly read image, so a second
                // upload with the same thumbnail path shows the current picture.
                outputView.LargeImageList.Images.RemoveByKey(thumbnailPath);
                outputView.LargeImageList.Images.Add(thumbnailPath, image);
                // This constructor takes an image key, not an index, so the row finds the image
                // added under thumbnailPath.
                item = new ListViewItem(filename, thumbnailPath);
            }
            else
            {
                // Without a thumbnail file the row falls back to index 0 of the image list.
                item = new ListViewItem(filename, 0);
            }

            queueItem.ListViewItem = item;
            item.SubItems.Add(description);
            outputView.BeginUpdate();
            outputView.Items.Insert(0, item);
            outputView.EndUpdate();

            // After more than 300 rows, gcService.tmpExec is run on every further insert.
            if (outputView.Items.Count > 300)
            {
                gcService.tmpExec();
            }
        }
        
        /// <summary>
        /// Error-list counterpart of setView for first-queue items. It links a new row to queueItem
        /// and puts it at the top of errorView.
        /// </summary>
        public static void setErrorView(string filename, string description, QueueItem queueItem)
        {
            // This list uses its own icon indices: 1 for images, 2 for ".mov", 3 for other
            // extensions and 0 for none.
            string[] imageExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif", ".giff", ".tiff" };
            var img = 0;
            var ext = Path.GetExtension(filename);
            if (ext != null)
            {
                img = 3;
            }
            if (ext == "")
            {
                img = 0;
            }
            // For "x.GIFF", the lowered ".giff" is in the list, so img is 1. For "v.mp4" nothing
            // matches, so img stays 3.
            if (imageExtensions.Contains(ext.ToLower()))
            {
                img = 1;
            }
            if (ext.ToLower() == ".mov")
            {
                img = 2;
            }

            ListViewItem item = new ListViewItem(filename, img);
            queueItem.ListViewItem = item;
            item.SubItems.Add(description);
            errorView.BeginUpdate();
            errorView.Items.Insert(0, item);
            errorView.EndUpdate();
        }
        
        /// <summary>
        /// Same error-row logic for FutureCareNavi items, reached from execFutureCareNaviQueue
        /// through outputView.Invoke.
        /// </summary>
        public static void setErrorView(string filename, string description, FutureCareNavi.QueueItem queueItem)
        {
            string[] imageExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif", ".giff", ".tiff" };
            var img = 0;
            var ext = Path.GetExtension(filename);
            if (ext != null)
            {
                img = 3;
            }
            if (ext == "")
            {
                img = 0;
            }
            if (imageExtensions.Contains(ext.ToLower()))
            {
                img = 1;
            }
            if (ext.ToLower() == ".mov")
            {
                img = 2;
            }

            ListViewItem item = new ListViewItem(filename, img);
            queueItem.ListViewItem = item;
            item.SubItems.Add(description);
            errorView.BeginUpdate();
            errorView.Items.Insert(0, item);
            errorView.EndUpdate();
        }
        

        /// <summary>
        /// Same error-row logic for SubKarte items. After inserting, it also sorts errorView, so
        /// the new row may move from the top.
        /// </summary>
        public static void setErrorView(string filename, string description, SubKarte.QueueItem queueItem)
        {
            string[] imageExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif", ".giff", ".tiff" };
            var img = 0;
            var ext = Path.GetExtension(filename);
            if (ext != null)
            {
                img = 3;
            }
            if (ext == "")
            {
                img = 0;
            }
            if (imageExtensions.Contains(ext.ToLower()))
            {
                img = 1;
            }
            if (ext.ToLower() == ".mov")
            {
                img = 2;
            }

            ListViewItem item = new ListViewItem(filename, img);
            queueItem.ListViewItem = item;
            item.SubItems.Add(description);
            errorView.BeginUpdate();
            errorView.Items.Insert(0, item);
            errorView.Sort();
            errorView.EndUpdate();
        }

        /// <summary>
        /// A plain redraw, run on the UI thread through MainController.Invoke at the end of a pass
        /// that had items and neither a pause nor a stop.
        /// </summary>
        public static void execRedrow()
        {
            MainController.updateSyncFileResult();

        }

        /// <summary>
        /// A permanent result stops the service instead of redrawing the results.
        /// </summary>
        public static void execRedrow(bool permanent)
        {
            if (permanent == false)
            {
                MainController.updateSyncFileResult();
            }
            else
            {
                MainController.stopLaravel();
            }
        }

        /// <summary>
        /// Progress redraw that execQueue calls when a queued XML file has vanished. Any exception
        /// from the controller goes back to the Invoke caller and then into that item's catch.
        /// </summary>
        public static void execRedrow(double totalSize, double totalCount, double nowSize, double nowCount)
        {
            try
            {
                MainController.updateSyncFileResult(totalSize, totalCount, nowSize, nowCount);
            }
            catch (Exception ex)
            {
                // Rethrowing with "throw ex" resets the stack trace to this line.
                throw ex;
            }
        }

        /// <summary>
        /// Run through MainController.Invoke when an HttpException asks for Logout. Invoke waits
        /// for logoutAndLogin to return, and then the pass breaks out of its loop.
        /// </summary>
        public static void execLogout()
        {
            MainController.logoutAndLogin();
        }

        /// <summary>
        /// Reports the pass's counts to the controller. In execQueue, pauseCount counts Pause
        /// HttpExceptions, while resultCount is never raised and arrives as 0.
        /// </summary>
        public static void execPause(double totalCount, double pauseCount)
        {
            MainController.pauseLaravel(totalCount, pauseCount);
        }

        /// <summary>
        /// Calls the controller's stop. It is reached through Invoke from an HttpException with
        /// action Stop, from the end of a pass that saw one, and from execRetryQueue for expired
        /// items.
        /// </summary>
        public static void execStop()
        {
            MainController.stopLaravel();
        }
        
        private static void execTimer_Tick(object sender, EventArgs e)
        {
            // The timer is disabled while the three queues run, so a slow pass cannot overlap the
            // next Elapsed event. It is re-enabled at the end only when neither exitFlag nor
            // stopFlag is set, so setting either flag ends the cycle after the current pass.
            execRunning = true;
            execTimer.Enabled = false;
            
            try
            {
                // The three services run one after another on the same timer thread. A long
                // G-Share pass delays the other two until it returns.
                if (Settings.Default.isEnabledZalriTix)
                {
                    execQueue();
                }

                if (Settings.Default.isEnabledCareNavi)
                {
                    execFutureCareNaviQueue();
                }
                
                if (Settings.Default.isEnabledSubKarte)
                {
                    execSubKarteQueue();
                }
            }
            catch (Exception ex)
            {
                // An exception escaping one pass skips the passes after it for this tick. The
                // timer is still re-armed below unless a flag is set.
                loggerService.Exception(ex);
            }

            if (!exitFlag && !stopFlag)
            {
                execTimer.Enabled = true;
            }
            // execRunning is cleared only after the re-arm decision, so EndThread's wait ends
            // after this tick has fully finished.
            execRunning = false;
        }
        
        private static void retryTimer_Tick(object sender, EventArgs e)
        {
            retryRunning = true;
            try
            {
                // The retry pass turns off its own timer for the same reason, and turns it on
                // again after the pass, also when execRetryQueue throws.
                retryTimer.Enabled = false;
                execRetryQueue();
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
            }
            // The retry timer follows the same re-arm rule as execTimer_Tick, so EndThread and
            // StopThread stop both cycles the same way.
            if (!exitFlag && !stopFlag)
            {
                retryTimer.Enabled = true;
            }
            retryRunning = false;
        }

        
        
        /// <summary>
        /// Uploads each first-queue item that has not run yet. A CSV sends either a patient list or
        /// a single patient update. An XML descriptor names a sibling file (CT zip, PDF, movie or
        /// JPEG) that goes through uploadFile together with a thumbnail. Items whose files are not
        /// ready go back to 待機中, failed uploads become エラー, and HttpException or WebException can
        /// pause the pass or end it early.
        /// </summary>
        private static void execQueue()
        {
            // ToList fixes the set of items at the start, so status changes made during the loop
            // do not change which items this pass visits.
            var nonExecQueue = QueueManagement.NonExecQueueItems().ToList();

            // resultSize and resultCount are not raised anywhere in this method. They reach the
            // redraw and pause callbacks as 0.
            double resultSize = 0;
            double resultCount = 0;
            double pauseCount = 0;
            var pauseFlag = false;
            // A "Stop" HttpException only ends this pass and calls execStop. The static stopFlag
            // that execTimer_Tick checks is not set here; stopping relies on execStop.
            var stopRequested = false;
            nowCount = 0;

            foreach (var item in nonExecQueue)
            {
                try
                {
                    // setStatus is called directly on the timer thread, not through Invoke, once
                    // for every item in the snapshot.
                    MainController.setStatus("アップロード中");
                    // NewFullPath is the queued file. For media items it is the XML descriptor,
                    // not the file that is finally uploaded.
                    var file = new FileInfo(item.Value.NewFullPath);
                    if (file.Exists)
                    {

                        // Files ending in ".x.xml" are dropped from the queue without upload or a
                        // list entry.
                        if (Regex.IsMatch(item.Value.NewFullPath, @"^.*\.x\.xml$", RegexOptions.IgnoreCase))
                        {
                            // The item is removed outright instead of getting a status. With
                            // IgnoreCase, "A.X.XML" matches, while "a.x.xml.bak" does not, because
                            // the pattern is anchored at the end.
                            QueueManagement.RemoveQueue(item.Key);
                            continue;
                        }

                        // The branches below replace 実行中 with 完了, エラー or 待機中 before moving on, or
                        // a catch sets 一時停止 or エラー.
                        QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.実行中;
                        // The todaykan CSV must be checked before the general ".csv" branch below;
                        // otherwise it would be sent as a single patient update. Only column 0 of
                        // each row is used, so a row with no columns throws and is caught as a
                        // general error.
                        if (asUtilityService.isTodayKanCsv(file.Name) == true)
                        {
                            // Rows "101" and "102" in column 0 produce the body
                            // {"latest_patients": ["101", "102"]}, sent under workspaceKey.
                            var todayKanCsvReader = new CsvReader(file.FullName);
                            List<string> patientNumbers = new List<string>();
                            Dictionary<string, List<string>> requestData = new Dictionary<string, List<string>>();
                            foreach (string[] row in todayKanCsvReader.getResult())
                            {
                                string patientNumber = row[0];
                                patientNumbers.Add(patientNumber);
                            }
                            requestData.Add("latest_patients", patientNumbers);
                            // Each request uses its own httpsService inside a using block, so the
                            // service is disposed before the row is added or the next item starts.
                            using (var https = new httpsService())
                            {
                                // The bool result chooses between 完了 and エラー. An exception instead
                                // goes to the catches at the end of the loop body.
                                var result = https.updateTodayKan(Settings.Default.workspaceKey, requestData);

                                //API送信
                                if (result)
                                {

                                    QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.完了;
                                    // The timestamp has seven fractional-second digits. Settings
                                    // are saved and backed up after each completed item, so a pass
                                    // with five completions writes the settings five times.
                                    Settings.Default.lastAccessDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
                                    Settings.Default.Save();
                                    settingService.BackupSettingsToFile();
                                    // Control.Invoke blocks the timer thread until the UI thread
                                    // has added the row, so the list is current before the next
                                    // item starts.
                                    outputView.Invoke(new Action<string, string, QueueItem>(setView), Path.GetFileName(file.Name), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "にG-Shareへのアップロードが完了しました。", QueueManagement.getItem(item.Key));
                                }
                                else
                                {
                                    // アップロード終了　ログ書き込み
                                    loggerService.Exception(null, file.FullName, "☆【G-Share】todaykan csvのアップロードに失敗しました。");
                                    QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.エラー;
                                    outputView.Invoke(new Action<string, string, QueueItem>(setErrorView), Path.GetFileName(file.Name), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "にG-Shareへのアップロードエラーが発生しました。", QueueManagement.getItem(item.Key)); //ファイルアイコン更新 
                                }
                            }
                            // The continue keeps a todaykan CSV away from the single-patient
                            // ".csv" branch below.
                            continue;
                        }

                        // The result of updatePatient is not checked here. The item is marked 完了
                        // unless the call throws.
                        if (file.Extension.ToLower() == ".csv")
                        {
                            using (var https = new httpsService())
                            {
                                // The patient id is taken from the CSV's full path through
                                // getPatientId.
                                https.updatePatient(Settings.Default.workspaceKey, asUtilityService.getPatientId(file.FullName));
                            }

                            QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.完了;
                            Settings.Default.lastAccessDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
                            Settings.Default.Save();
                            outputView.Invoke(new Action<string, string, QueueItem>(setView), Path.GetFileName(file.Name), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "にG-Shareへのアップロードが完了しました。", QueueManagement.getItem(item.Key));
                            settingService.BackupSettingsToFile();
                            continue;
                        }

                        // The metadata is nested under "meta_data". uploadFile reads
                        // meta_data.image_date from it and sends the whole structure with
                        // updateMetaData.
                        var metaData = new Dictionary<string, Dictionary<string, string>>();
                        metaData["meta_data"] = asUtilityService.getMetaData(file.FullName);

                        // The branch order matters: CT, then PDF, then movie; anything else is
                        // treated as an image with a ".jpg" twin. Each branch derives its sibling
                        // file by replacing ".xml" in the path. For example, "C:\in\a.xml" becomes
                        // "C:\in\a.pdf".
                        if (asUtilityService.isCtImageType(file.FullName))
                        {
                            var tempZipFilePath = asUtilityService.generateZipPath(file.FullName);
                            // generateZipPath returns null when the tag is absent and "" when the
                            // tag is empty. Both leave the item 待機中 for the next pass. The Has…
                            // flags make each error be logged once per item, not on every timer
                            // tick.
                            if (tempZipFilePath == null)
                            {
                                if (QueueManagement.getItem(item.Key).HasCtTagError == false)
                                {
                                    loggerService.Exception(null, item.Value.NewFullPath, "【CTエラー】xmlにSourceZipFileタグが設定されていません。");
                                    QueueManagement.getItem(item.Key).HasCtTagError = true;
                                }
                                QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.待機中;

                                continue;
                            }
                            if (tempZipFilePath == "")
                            {
                                if (QueueManagement.getItem(item.Key).HasCtPathError == false)
                                {
                                    loggerService.Exception(null, item.Value.NewFullPath, "【CTエラー】xmlのSourceZipFileタグにパスが設定されていません。");
                                    QueueManagement.getItem(item.Key).HasCtPathError = true;
                                }
                                QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.待機中;

                                continue;
                            }
                            var tempZipFileExistFlag = true;
                            //zipファイルの存在チェック
                            try
                            {
                                // If Path.GetFullPath throws on a bad path, the item goes back to
                                // 待機中 and the error is logged once, as for a path left empty.
                                if (!System.IO.File.Exists(Path.GetFullPath(tempZipFilePath)))
                                {
                                    QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.待機中;
                                    tempZipFileExistFlag = false;
                                    if (QueueManagement.getItem(item.Key).CtZipExistsError == false)
                                    {
                                        loggerService.Exception(null, item.Value.NewFullPath, "【CTエラー】zipファイルが存在しません。");
                                        QueueManagement.getItem(item.Key).CtZipExistsError = true;
                                    }
                                    continue;
                                }
                            }
                            catch (Exception ex)
                            {
                                if (QueueManagement.getItem(item.Key).HasCtPathError == false)
                                {
                                    loggerService.Exception(ex, item.Value.NewFullPath);
                                    QueueManagement.getItem(item.Key).HasCtPathError = true;
                                }
                                QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.待機中;
                                tempZipFileExistFlag = false;
                                continue;
                            }
                            if (tempZipFileExistFlag)
                            {
                                var zipFile = new FileInfo(tempZipFilePath);
                                // The thumbnail name comes from the XML name with ".xml" replaced
                                // by ".jpg", looked up in the XML's own folder: "ct01.xml" becomes
                                // "ct01.jpg". The replacement is case-sensitive, so "CT01.XML" is
                                // passed unchanged.
                                var thumbnailFile = asUtilityService.getThumbnailFile(file.DirectoryName, file.Name.Replace(".xml",".jpg"));

                                // A zip or thumbnail that is missing here sends the item back to
                                // 待機中 without any log, so it is simply tried again on the next
                                // tick.
                                if (!zipFile.Exists || !thumbnailFile.Exists)
                                {
                                    QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.待機中;
                                    continue;
                                }
                                
                                //　アップロード　CTの場合
                                if (uploadFile(item, zipFile, thumbnailFile, metaData) == true)
                                {
                                    // アップロード終了　ログ書き込み
                                    QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.完了;
                                    Settings.Default.lastAccessDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
                                    Settings.Default.Save();
                                    settingService.BackupSettingsToFile();
                                    outputView.Invoke(new Action<string, string, string, QueueItem>(setView), Path.GetFileName(zipFile.FullName), thumbnailFile.FullName, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "に新規作成が完了しました。", QueueManagement.getItem(item.Key)); //ファイルアイコン更新
                                    // The CT zip is deleted only after a successful upload, and
                                    // the error flags are cleared so a later failure of this item
                                    // is logged again.
                                    File.Delete(zipFile.FullName);
                                    QueueManagement.getItem(item.Key).HasCtTagError = false;
                                    QueueManagement.getItem(item.Key).HasCtPathError = false;
                                    QueueManagement.getItem(item.Key).CtZipExistsError = false;
                                }
                                else
                                {
                                    // アップロード終了　ログ書き込み
                                    loggerService.Exception(null, file.FullName, "☆【G-Share】CT zipのアップロードに失敗しました。");
                                    QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.エラー;
                                    // The failure row goes to errorView through outputView.Invoke,
                                    // showing the zip name, not the XML name.
                                    outputView.Invoke(new Action<string, string, QueueItem>(setErrorView), Path.GetFileName(zipFile.FullName), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "に新規作成エラーが発生しました。", QueueManagement.getItem(item.Key)); //ファイルアイコン更新
 
                                }
                            }
                        }
                        else if (asUtilityService.isPdf(file.FullName))
                        {
                            // Replace changes every ".xml" in the full path, including folder
                            // names: "C:\a.xml\b.xml" becomes "C:\a.pdf\b.pdf".
                            var documentFile = new FileInfo(file.FullName.Replace(".xml", ".pdf"));
                            var thumbnailFile = asUtilityService.getThumbnailFile(file.DirectoryName, file.Name.Replace(".xml", ".jpg"));

                            if (!documentFile.Exists || !thumbnailFile.Exists)
                            {
                                QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.待機中;
                                continue;
                            }

                            //　アップロード  書類等
                            if (uploadFile(item, documentFile, thumbnailFile, metaData) == true)
                            {
                                // アップロード終了　ログ書き込み
                                QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.完了;
                                Settings.Default.lastAccessDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
                                Settings.Default.Save();
                                settingService.BackupSettingsToFile();
                                // The success row shows the PDF's name with its thumbnail image,
                                // not the XML's name.
                                outputView.Invoke(new Action<string, string, string, QueueItem>(setView), Path.GetFileName(documentFile.FullName), thumbnailFile.FullName, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "に新規作成が完了しました。", QueueManagement.getItem(item.Key)); //ファイルアイコン更新
                            }
                            else
                            {
                                // アップロード終了　ログ書き込み
                                loggerService.Exception(null, file.FullName, "☆【G-Share】PDFのアップロードに失敗しました。");
                                QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.エラー;
                                outputView.Invoke(new Action<string, string, QueueItem>(setErrorView), Path.GetFileName(documentFile.FullName), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "に新規作成エラーが発生しました。", QueueManagement.getItem(item.Key)); //ファイルアイコン更新
                            }
                        }
                        else if (asUtilityService.isMovie(file.FullName))
                        {
                            // Unlike the CT branch, a null movie path sends the item back to 待機中
                            // without logging anything, and does so on every tick.
                            var tempMovieFilePath = asUtilityService.generateMoviePath(file.FullName);
                            if (tempMovieFilePath == null)
                            {
                                QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.待機中;
                                continue;
                            }
                            // If the movie path is set but the file does not exist yet, the item
                            // goes back to 待機中 for the next pass.
                            if (File.Exists(tempMovieFilePath))
                            {
                                var movieFile = new FileInfo(tempMovieFilePath);
                                var thumbnailFile = asUtilityService.getThumbnailFile(file.DirectoryName, file.Name.Replace(".xml", ".jpg"));

                                if (!movieFile.Exists || !thumbnailFile.Exists)
                                {
                                    QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.待機中;
                                    continue;
                                }

                                //　アップロード　動画の場合
                                if (uploadFile(item, movieFile, thumbnailFile, metaData) == true)
                                {
                                    // アップロード終了　ログ書き込み
                                    QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.完了;
                                    Settings.Default.lastAccessDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
                                    Settings.Default.Save();
                                    settingService.BackupSettingsToFile();
                                    outputView.Invoke(new Action<string, string, string, QueueItem>(setView), Path.GetFileName(movieFile.FullName), thumbnailFile.FullName, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "に新規作成が完了しました。", QueueManagement.getItem(item.Key)); //ファイルアイコン更新
                                }
                                else
                                {
                                    // アップロード終了　ログ書き込み
                                    loggerService.Exception(null, file.FullName, "☆【G-Share】動画のアップロードに失敗しました。");
                                    QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.エラー;
                                    outputView.Invoke(new Action<string, string, QueueItem>(setErrorView), Path.GetFileName(movieFile.FullName), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "に新規作成エラーが発生しました。", QueueManagement.getItem(item.Key)); //ファイルアイコン更新
                                }
                            }
                            else
                            {
                                QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.待機中;
                            }
                        }
                        else
                        {
                            // This is the fallback for any XML that is not a CT, PDF or movie
                            // descriptor. The uploaded image and the thumbnail are both the ".jpg"
                            // name: one is built from the XML's full path and the other is found
                            // through getThumbnailFile.
                            var imageFile = new FileInfo(file.FullName.Replace(".xml", ".jpg"));
                            var thumbnailFile = asUtilityService.getThumbnailFile(file.DirectoryName, file.Name.Replace(".xml", ".jpg"));

                            if (!imageFile.Exists || !thumbnailFile.Exists)
                            {
                                QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.待機中;
                                continue;
                            }

                            //　アップロード　画像の場合
                            if (uploadFile(item, imageFile, thumbnailFile, metaData) == true)
                            {
                                // アップロード終了　ログ書き込み
                                QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.完了;
                                Settings.Default.lastAccessDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
                                Settings.Default.Save();
                                settingService.BackupSettingsToFile();
                                outputView.Invoke(new Action<string, string, string, QueueItem>(setView), Path.GetFileName(imageFile.FullName), thumbnailFile.FullName, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "に新規作成が完了しました。", QueueManagement.getItem(item.Key)); //ファイルアイコン更新
                            }
                            else
                            {
                                // アップロード終了　ログ書き込み
                                loggerService.Exception(null, file.FullName, "☆【G-Share】画像のアップロードに失敗しました。");
                                QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.エラー;
                                // A failed image upload still uses the thumbnail setView in
                                // outputView, not setErrorView as the other types do, so the error row
                                // appears in the main list.
                                outputView.Invoke(new Action<string, string, string, QueueItem>(setView), Path.GetFileName(imageFile.FullName), thumbnailFile.FullName, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "に新規作成エラーが発生しました。", QueueManagement.getItem(item.Key)); //ファイルアイコン更新
                            }
                        }
                    }
                    else
                    {
                        // The source file is gone. An XML item gets a "cancelled" row and a
                        // progress redraw with zero size. Every missing item is put back to 待機中
                        // with its ExecCount raised, presumably so the retry logic can limit
                        // attempts.
                        if (QueueManagement.getItem(item.Key) != null)
                        {
                            if (asUtilityService.isXml(item.Value.NewFullPath))
                            {
                                outputView.Invoke(new Action<string, string, QueueItem>(setView), Path.GetFileName(item.Value.NewFullPath), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "に新規作成がキャンセルされました。", QueueManagement.getItem(item.Key)); //ファイルアイコン更新
                                // The progress redraw receives zero for the current size and the
                                // pass's resultSize, resultCount and nowCount, which are all still
                                // 0 in this method.
                                MainController?.Invoke(new Action<double, double, double, double>(execRedrow), resultSize, resultCount, 0, nowCount); //rawデータ更新処理
                            }

                            QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.待機中;
                            // ExecCount goes up once for each pass that finds the file missing.
                            // The item itself stays in the queue as 待機中.
                            QueueManagement.getItem(item.Key).ExecCount++;
                            Settings.Default.lastAccessDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
                            Settings.Default.Save();
                            settingService.BackupSettingsToFile();
                        }
                    }
                }
                catch (FileNotFoundException ex)
                {
                    // A file removed between the Exists test and its use lands here and becomes
                    // エラー, not 待機中 as in the missing-file branch.
                    QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.エラー;
                    loggerService.Exception(ex, item.Value.NewFullPath);
                }
                catch (HttpException ex)
                {
                    // The server message is stored on the item before the action is examined, so
                    // it is kept for every action.
                    QueueManagement.getItem(item.Key).ErrMessage = ex.Message;
                    // ErrorAction decides the flow. "Pause" marks the item 一時停止 and keeps going.
                    // "Logout" and "Stop" end the loop after the error row, so later items stay
                    // queued. Any other value only marks this item as an error.
                    if (ex.ErrorAction == "Pause")
                    {
                        QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.一時停止;
                        pauseFlag = true;
                        // With two Pause errors in one pass, execPause is called with (0, 1) and
                        // then (0, 2) during the loop, and once more with (0, 2) at the end of the
                        // pass.
                        pauseCount++;
                        MainController?.Invoke(new Action<double, double>(execPause), resultCount, pauseCount);
                    }
                    else
                    {
                        QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.エラー;

                        if (errorView != null)
                        {
                            // Only 新規 and 更新 get a label here. Any other ExecType leaves the label
                            // empty, so the message reads with nothing between the timestamp and
                            // the error text.
                            var type = "";
                            if (item.Value.ExecType == ZalriTix_Library.Enums.structures.queueType.新規)
                            {
                                type = "新規作成";
                            }
                            if (item.Value.ExecType == ZalriTix_Library.Enums.structures.queueType.更新)
                            {
                                type = "更新";
                            }

                            errorView.Invoke(new Action<string, string, QueueItem>(setErrorView), Path.GetFileName(item.Value.NewFullPath), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "に" + type + "エラーが発生しました。", QueueManagement.getItem(item.Key)); //ファイルアイコン更新
                        }

                        if (ex.ErrorAction == "Logout")
                        {
                            MainController?.Invoke(new Action(execLogout));
                            break;
                        }
                        else if (ex.ErrorAction == "Stop")
                        {
                            // stopRequested also makes the end of the pass call execStop again,
                            // unless a pause happened earlier, so a Stop error reaches the
                            // controller twice.
                            stopRequested = true;
                            MainController?.Invoke(new Action(execStop));
                            break;
                        }
                    }

                    // The Logout and Stop branches break before this line, so those errors are not
                    // logged here.
                    loggerService.Exception(ex, item.Value.NewFullPath);
                }
                catch (WebException ex)
                {
                    // A network failure pauses only this item and the loop goes on to the next
                    // one. pauseCount is not raised here, so execPause receives the count of Pause
                    // errors so far.
                    QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.一時停止;
                    pauseFlag = true;
                    loggerService.Exception(ex, item.Value.NewFullPath);
                    MainController?.Invoke(new Action<double, double>(execPause), resultCount, pauseCount);
                }
                catch (Exception ex)
                {
                    // If the item is no longer in the queue, this catch neither changes a status
                    // nor logs the exception.
                    if (QueueManagement.getItem(item.Key) != null)
                    {

                        QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.エラー;

                        if (errorView != null)
                        {
                            var type = "";
                            if (item.Value.ExecType == ZalriTix_Library.Enums.structures.queueType.新規)
                            {
                                type = "新規作成";
                            }
                            if (item.Value.ExecType == ZalriTix_Library.Enums.structures.queueType.更新)
                            {
                                type = "更新";
                            }

                            errorView.Invoke(new Action<string, string, QueueItem>(setErrorView), Path.GetFileName(item.Value.NewFullPath), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "に" + type + "エラーが発生しました。", QueueManagement.getItem(item.Key)); //ファイルアイコン更新
                        }
                        loggerService.Exception(ex, item.Value.NewFullPath);
                    }
                }
            }

            // The queue state is saved once per pass, after all status changes. A crash mid-pass
            // loses this pass's statuses.
            QueueManagement.saveQueueManagement();


            if (MainController != null)
            {
                // The end-of-pass signal has a fixed priority: pause wins over stop. Only a clean
                // pass with at least one item triggers a redraw.
                if (pauseFlag == false)
                {
                    if (!stopRequested)
                    {
                        if (nonExecQueue.Count() > 0)
                        {
                            MainController.Invoke(new Action(execRedrow));
                        }
                        
                    }
                    else
                    {
                        MainController?.Invoke(new Action(execStop));
                    }
                }
                else
                {
                    MainController?.Invoke(new Action<double, double>(execPause), resultCount, pauseCount);
                }
            }

            // This runs even when MainController is null, which the check above allows for, and it
            // would then throw into execTimer_Tick's catch.
            MainController.setStatus("レディ状態");
        }

        /// <summary>
        /// Runs the FutureCareNavi queue in the same loop shape as execQueue, but handles CSV items
        /// only. A todaykan CSV sends karte_numbers, and any other CSV updates one patient under
        /// organizationKey. Patients already updated in this pass are skipped as 完了, and one
        /// summary row per updated patient is added after the loop. An HttpException only marks its
        /// item as エラー, and only a WebException pauses the pass.
        /// </summary>
        private static void execFutureCareNaviQueue()
        {
            var nonExecQueue = FutureCareNavi.QueueManagement.NonExecQueueItems().ToList();
            // Holds path, patient_number and item_key for each CSV whose patient update succeeded
            // in this pass. It drives both the skip test and the summary rows.
            List<NameValueCollection> successPatientCollection = new List<NameValueCollection>();
            double resultCount = 0;
            double pauseCount = 0;
            var pauseFlag = false;
            var stopRequested = false;
            nowCount = 0;

            foreach (var item in nonExecQueue)
            {
                try
                {
                    MainController.setStatus("アップロード中");
                    var file = new FileInfo(item.Value.NewFullPath);
                    // This skips any queue item whose patient id has already been uploaded in this
                    // pass. getPatientId runs again for every entry in the collection, so each
                    // item costs one call per earlier success.
                    if (successPatientCollection.Any(successPatient => successPatient["patient_number"] == asUtilityService.getPatientId(file.FullName)))
                    {
                        // 患者のアップロードが済んでたらスキップ
                        FutureCareNavi.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.完了;
                        Settings.Default.lastAccessDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
                        Settings.Default.Save();
                        settingService.BackupSettingsToFile();
                        continue;
                    }
                    if (file.Exists)
                    {
                        FutureCareNavi.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.実行中;
                        if (asUtilityService.isTodayKanCsv(file.Name) == true)
                        {
                            var todayKanCsvReader = new CsvReader(file.FullName);
                            List<string> karteNumberList = new List<string>();
                            Dictionary<string, List<string>> requestData = new Dictionary<string, List<string>>();
                            foreach (string[] row in todayKanCsvReader.getResult())
                            {
                                string karteNumber = row[0];
                                karteNumberList.Add(karteNumber);
                            }
                            // This pass sends the key "karte_numbers" under organizationKey, where
                            // execQueue sends "latest_patients" under workspaceKey.
                            requestData.Add("karte_numbers", karteNumberList);
                            using (var https = new ZalriTix_Library.Services.v2.FutureCareNavi.httpsService())
                            {
                                var result = https.updateTodayKan(Settings.Default.organizationKey, requestData);

                                //API送信
                                if (result)
                                {

                                    FutureCareNavi.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.完了;
                                    Settings.Default.lastAccessDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
                                    Settings.Default.Save();
                                    settingService.BackupSettingsToFile();
                                    outputView.Invoke(new Action<string, string, FutureCareNavi.QueueItem>(setView), Path.GetFileName(file.Name), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "に未来ケアナビへのアップロードが完了しました。", FutureCareNavi.QueueManagement.getItem(item.Key));
                                }
                                else
                                {
                                    // アップロード終了　ログ書き込み
                                    loggerService.Exception(null, file.FullName, "☆【未来ケアナビ】todaykan csvのアップロードに失敗しました。");
                                    FutureCareNavi.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.エラー;
                                    outputView.Invoke(new Action<string, string, FutureCareNavi.QueueItem>(setErrorView), Path.GetFileName(file.Name), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "に未来ケアナビへのアップロードエラーが発生しました。", FutureCareNavi.QueueManagement.getItem(item.Key)); //ファイルアイコン更新 
                                }
                            }
                            continue;
                        }

                        if (file.Extension.ToLower() == ".csv")
                        {
                            using (var https = new ZalriTix_Library.Services.v2.FutureCareNavi.httpsService())
                            {
                                // Unlike execQueue, the result of updatePatient is checked here,
                                // and false turns the item into エラー.
                                var result = https.updatePatient(Settings.Default.organizationKey, asUtilityService.getPatientId(file.FullName));
                                if (result)
                                {
                                    FutureCareNavi.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.完了;
                                    Settings.Default.lastAccessDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
                                    Settings.Default.Save();
                                    settingService.BackupSettingsToFile();
                                    outputView.Invoke(new Action<string, string, FutureCareNavi.QueueItem>(setView), Path.GetFileName(file.Name), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "に未来ケアナビへのアップロードが完了しました。", FutureCareNavi.QueueManagement.getItem(item.Key));
                                    // getPatientId runs again here, so the stored patient_number
                                    // is what later items are compared against.
                                    NameValueCollection successPatient = new NameValueCollection()
                                    {
                                        { "path", file.FullName },
                                        { "patient_number", asUtilityService.getPatientId(file.FullName) },
                                        { "item_key", item.Key }
                                    };
                                    successPatientCollection.Add(successPatient);
                                }
                                else
                                {
                                    loggerService.Exception(null, file.FullName, "☆【未来ケアナビ】csvのアップロードに失敗しました。");
                                    FutureCareNavi.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.エラー;
                                    outputView.Invoke(new Action<string, string, FutureCareNavi.QueueItem>(setErrorView), Path.GetFileName(file.Name), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "に未来ケアナビへのアップロードエラーが発生しました。", FutureCareNavi.QueueManagement.getItem(item.Key)); //ファイルアイコン更新
                                }
                            }
                        }
                    }
                    else
                    {
                        // A G-Share file that vanished goes back to 待機中 and its ExecCount goes up.
                        // Here a missing file is marked 完了 and is never retried.
                        if (FutureCareNavi.QueueManagement.getItem(item.Key) != null)
                        {
                            FutureCareNavi.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.完了;
                            Settings.Default.lastAccessDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
                            Settings.Default.Save();
                            settingService.BackupSettingsToFile();
                        }
                    }
                }
                catch (FileNotFoundException ex)
                {
                    FutureCareNavi.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.エラー;
                    loggerService.Exception(ex, item.Value.NewFullPath);
                }
                catch (HttpException ex)
                {
                    // This pass has no ErrorAction handling, so Pause, Logout and Stop responses
                    // all just mark the item as エラー.
                    FutureCareNavi.QueueManagement.getItem(item.Key).ErrMessage = ex.Message;
                    FutureCareNavi.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.エラー;
                    loggerService.Exception(ex, item.Value.NewFullPath);
                }
                catch (WebException ex)
                {
                    FutureCareNavi.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.一時停止;
                    pauseFlag = true;
                    loggerService.Exception(ex, item.Value.NewFullPath);
                    // The WebException path matches execQueue's: the item is paused, pauseFlag
                    // makes the end of the pass call execPause, and the loop continues.
                    MainController?.Invoke(new Action<double, double>(execPause), resultCount, pauseCount);
                }
                catch (Exception ex)
                {
                    if (FutureCareNavi.QueueManagement.getItem(item.Key) != null)
                    {
                        FutureCareNavi.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.エラー;

                        loggerService.Exception(ex, item.Value.NewFullPath);
                    }
                }
            }
            // The per-patient completion rows are added only after the whole queue has been
            // walked, so each patient appears once. Example: three CSVs for patient 12 and one for
            // patient 40 give two rows.
            foreach (var successPatient in successPatientCollection)
            {
                // setView also sets that item's ListViewItem to this new summary row, replacing
                // its link to the CSV row added during the loop.
                outputView.Invoke(new Action<string, string, FutureCareNavi.QueueItem>(setView), "カルテ番号: " + successPatient["patient_number"], DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "に患者の新規作成が完了しました。", FutureCareNavi.QueueManagement.getItem(successPatient["item_key"]));
            }
            // Queue state is written once, after the summary rows.
            FutureCareNavi.QueueManagement.saveQueueManagement();


            if (MainController != null)
            {
                if (pauseFlag == false)
                {
                    if (!stopRequested)
                    {
                        if (nonExecQueue.Count() > 0)
                        {
                            MainController.Invoke(new Action(execRedrow));
                        }
                    }
                    else
                    {
                        MainController?.Invoke(new Action(execStop));
                    }
                }
                else
                {
                    MainController?.Invoke(new Action<double, double>(execPause), resultCount, pauseCount);
                }
            }

            MainController.setStatus("レディ状態");
        }

        /// <summary>
        /// Runs the SubKarte queue in the same loop shape as execFutureCareNaviQueue, using the v1
        /// SubKarte service under subKarteOrganizationPublicId. After the two CSV tests it checks,
        /// in order, isScan, isQuestionnaires and isExpKartePdf. Each of these uploads the queued
        /// file itself together with a rendered jpeg thumbnail, and reports the result with setView
        /// or setErrorView.
        /// </summary>
        private static void execSubKarteQueue()
        {
            var nonExecQueue = SubKarte.QueueManagement.NonExecQueueItems().ToList();
            List<NameValueCollection> successPatientCollection = new List<NameValueCollection>();
            double resultCount = 0;
            double pauseCount = 0;
            var pauseFlag = false;
            var stopRequested = false;
            nowCount = 0;

            foreach (var item in nonExecQueue)
            {
                try
                {
                    MainController.setStatus("アップロード中");
                    var file = new FileInfo(item.Value.NewFullPath);
                    // The same patient-level skip as in the FutureCareNavi pass applies, comparing
                    // getPatientId results with the patients already updated in this pass.
                    if (successPatientCollection.Any(successPatient => successPatient["patient_number"] == asUtilityService.getPatientId(file.FullName)))
                    {
                        // 患者のアップロードが済んでたらスキップ
                        SubKarte.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.完了;
                        Settings.Default.lastAccessDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
                        Settings.Default.Save();
                        settingService.BackupSettingsToFile();
                        continue;
                    }
                    if (file.Exists)
                    {
                        SubKarte.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.実行中;
                        if (asUtilityService.isTodayKanCsv(file.Name) == true)
                        {
                            var todayKanCsvReader = new CsvReader(file.FullName);
                            List<string> karteNumberList = new List<string>();
                            Dictionary<string, List<string>> requestData = new Dictionary<string, List<string>>();
                            foreach (string[] row in todayKanCsvReader.getResult())
                            {
                                string karteNumber = row[0];
                                karteNumberList.Add(karteNumber);
                            }
                            requestData.Add("karte_numbers", karteNumberList);
                            using (var https = new ZalriTix_Library.Services.v1.SubKarte.httpsService())
                            {
                                var result = https.updateTodayKan(Settings.Default.subKarteOrganizationPublicId, requestData);

                                //API送信
                                if (result)
                                {

                                    SubKarte.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.完了;
                                    Settings.Default.lastAccessDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
                                    Settings.Default.Save();
                                    settingService.BackupSettingsToFile();
                                    outputView.Invoke(new Action<string, string, SubKarte.QueueItem>(setView), Path.GetFileName(file.Name), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "にe-Recordへのアップロードが完了しました。", SubKarte.QueueManagement.getItem(item.Key));
                                }
                                else
                                {
                                    // アップロード終了　ログ書き込み
                                    loggerService.Exception(null, file.FullName, "☆【e-Record】todaykan csvのアップロードに失敗しました。");
                                    SubKarte.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.エラー;
                                    outputView.Invoke(new Action<string, string, SubKarte.QueueItem>(setErrorView), Path.GetFileName(file.Name), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "にe-Recordへのアップロードエラーが発生しました。", SubKarte.QueueManagement.getItem(item.Key)); //ファイルアイコン更新 
                                }
                            }
                            continue;
                        }

                        // Here the ".csv" test starts an if/else-if chain, so a CSV is never also
                        // tested as a scan, questionnaire or chart.
                        if (file.Extension.ToLower() == ".csv")
                        {
                            using (var https = new ZalriTix_Library.Services.v1.SubKarte.httpsService())
                            {
                                var result = https.updatePatient(Settings.Default.subKarteOrganizationPublicId, asUtilityService.getPatientId(file.FullName));
                                if (result)
                                {
                                    SubKarte.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.完了;
                                    Settings.Default.lastAccessDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
                                    Settings.Default.Save();
                                    settingService.BackupSettingsToFile();
                                    outputView.Invoke(new Action<string, string, SubKarte.QueueItem>(setView), Path.GetFileName(file.Name), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "にe-Recordへのアップロードが完了しました。", SubKarte.QueueManagement.getItem(item.Key));
                                    NameValueCollection successPatient = new NameValueCollection()
                                    {
                                        { "path", file.FullName },
                                        { "patient_number", asUtilityService.getPatientId(file.FullName) },
                                        { "item_key", item.Key }
                                    };
                                    successPatientCollection.Add(successPatient);
                                }
                                else
                                {
                                    loggerService.Exception(null, file.FullName, "☆【e-Record】csvのアップロードに失敗しました。");
                                    SubKarte.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.エラー;
                                    outputView.Invoke(new Action<string, string, SubKarte.QueueItem>(setErrorView), Path.GetFileName(file.Name), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "にe-Recordへのアップロードエラーが発生しました。", SubKarte.QueueManagement.getItem(item.Key)); //ファイルアイコン更新
                                }
                            }

                        }
                        else if (asUtilityService.isScan(file.FullName))
                        {
                            // The scan is the queued file itself, not a sibling derived from an
                            // XML descriptor as in execQueue.
                            var scanFile = new FileInfo(file.FullName);

                            if (!scanFile.Exists)
                            {
                                SubKarte.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.待機中;
                                continue;
                            }
                            // uploadScanFile returns false both for a file with no patient id and
                            // for any exception, and either way the item becomes エラー.
                            if (uploadScanFile(scanFile) == true)
                            {
                                // アップロード終了　ログ書き込み
                                SubKarte.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.完了;
                                Settings.Default.lastAccessDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
                                Settings.Default.Save();
                                settingService.BackupSettingsToFile();
                                // The description starts with the patient id, so id "123" gives
                                // "123: " followed by the completion time.
                                outputView.Invoke(new Action<string, string, SubKarte.QueueItem>(setView), Path.GetFileName(scanFile.FullName), asUtilityService.getPatientId(file.FullName) + ": " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "に新規作成が完了しました。", SubKarte.QueueManagement.getItem(item.Key));
                            }
                            else
                            {
                                // アップロード終了　ログ書き込み
                                loggerService.Exception(null, file.FullName, "☆スキャンデータのアップロードに失敗しました。");
                                SubKarte.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.エラー;
                                outputView.Invoke(new Action<string, string, SubKarte.QueueItem>(setErrorView), Path.GetFileName(scanFile.FullName), asUtilityService.getPatientId(file.FullName) + ": " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "に新規作成エラーが発生しました。", SubKarte.QueueManagement.getItem(item.Key)); //ファイルアイコン更新
                            }
                        }
                        else if (asUtilityService.isQuestionnaires(file.FullName))
                        {
                            var questionnairesFile = new FileInfo(file.FullName);

                            if (!questionnairesFile.Exists)
                            {
                                SubKarte.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.待機中;
                                continue;
                            }
                            if (uploadQuestionnairesFile(questionnairesFile) == true)
                            {
                                // アップロード終了　ログ書き込み
                                SubKarte.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.完了;
                                Settings.Default.lastAccessDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
                                Settings.Default.Save();
                                settingService.BackupSettingsToFile();
                                outputView.Invoke(new Action<string, string, SubKarte.QueueItem>(setView), Path.GetFileName(questionnairesFile.FullName), asUtilityService.getPatientId(file.FullName) + ": " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "に新規作成が完了しました。", SubKarte.QueueManagement.getItem(item.Key));
                            }
                            else
                            {
                                // アップロード終了　ログ書き込み
                                loggerService.Exception(null, file.FullName, "☆問診データのアップロードに失敗しました。");
                                SubKarte.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.エラー;
                                outputView.Invoke(new Action<string, string, SubKarte.QueueItem>(setErrorView), Path.GetFileName(questionnairesFile.FullName), asUtilityService.getPatientId(file.FullName) + ": " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "に新規作成エラーが発生しました。", SubKarte.QueueManagement.getItem(item.Key)); //ファイルアイコン更新
                            }
                        }
                        else if (asUtilityService.isExpKartePdf(file.FullName))
                        {
                            var karteFile = new FileInfo(file.FullName);
                            if (!karteFile.Exists)
                            {
                                SubKarte.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.待機中;
                                continue;
                            }
                            // Chart rows carry no patient-id prefix, unlike the scan and
                            // questionnaire rows.
                            if (uploadKarteFile(karteFile) == true)
                            {
                                SubKarte.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.完了;
                                Settings.Default.lastAccessDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
                                Settings.Default.Save();
                                settingService.BackupSettingsToFile();
                                outputView.Invoke(new Action<string, string, SubKarte.QueueItem>(setView), Path.GetFileName(karteFile.FullName), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "に新規作成が完了しました。", SubKarte.QueueManagement.getItem(item.Key));
                            }
                            else
                            {
                                loggerService.Exception(null, file.FullName, "☆カルテデータのアップロードに失敗しました。");
                                SubKarte.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.エラー;
                                outputView.Invoke(new Action<string, string, SubKarte.QueueItem>(setErrorView), Path.GetFileName(karteFile.FullName), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "に新規作成エラーが発生しました。", SubKarte.QueueManagement.getItem(item.Key)); //ファイルアイコン更新
                            }
                        }
                    }
                    else
                    {
                        // A missing source file is marked 完了 here, as in the care-navi queue. It
                        // is not put back to 待機中 as in the G-Share queue.
                        if (SubKarte.QueueManagement.getItem(item.Key) != null)
                        {
                            SubKarte.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.完了;
                            Settings.Default.lastAccessDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
                            Settings.Default.Save();
                            settingService.BackupSettingsToFile();
                        }
                    }
                }
                catch (FileNotFoundException ex)
                {
                    SubKarte.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.エラー;
                    // This catch logs without the item's path, unlike the other passes'
                    // FileNotFoundException handlers.
                    loggerService.Exception(ex);
                }
                catch (HttpException ex)
                {
                    SubKarte.QueueManagement.getItem(item.Key).ErrMessage = ex.Message;
                    SubKarte.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.エラー;
                    loggerService.Exception(ex, item.Value.NewFullPath);
                }
                catch (WebException ex)
                {
                    SubKarte.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.一時停止;
                    pauseFlag = true;
                    loggerService.Exception(ex);
                    MainController?.Invoke(new Action<double, double>(execPause), resultCount, pauseCount);
                }
                catch (Exception ex)
                {
                    if (SubKarte.QueueManagement.getItem(item.Key) != null)
                    {
                        SubKarte.QueueManagement.getItem(item.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.エラー;

                        loggerService.Exception(ex, item.Value.NewFullPath);
                    }
                }
            }
            foreach (var successPatient in successPatientCollection)
            {
                // As in the FutureCareNavi pass, this re-links the stored item to its summary row.
                outputView.Invoke(new Action<string, string, SubKarte.QueueItem>(setView), "カルテ番号: " + successPatient["patient_number"], DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "に患者の新規作成が完了しました。", SubKarte.QueueManagement.getItem(successPatient["item_key"]));
            }
            SubKarte.QueueManagement.saveQueueManagement();

            if (MainController != null)
            {
                if (pauseFlag == false)
                {
                    if (!stopRequested)
                    {
                        if (nonExecQueue.Count() > 0)
                        {
                            MainController.Invoke(new Action(execRedrow));
                        }
                    }
                    else
                    {
                        MainController?.Invoke(new Action(execStop));
                    }
                }
                else
                {
                    MainController?.Invoke(new Action<double, double>(execPause), resultCount, pauseCount);
                }
            }

            MainController.setStatus("レディ状態");
        }

        /// <summary>
        /// CT/zip、PDF、動画のアップロード処理処理
        /// </summary>
        /// item zipファイルの情報
        /// zip zipファイル情報
        /// thumbnail サムネイルファイル情報
        /// <returns></returns>
        private static bool uploadFile(KeyValuePair<string, QueueItem> item, FileInfo file, FileInfo thumbnailFile, Dictionary<string, Dictionary<string, string>> metaData)
        {
            try
            {
                using (var http = new httpsService())
                {
                    // The entry node is looked up for each upload, using the patient id taken from
                    // the XML path rather than from the uploaded file.
                    var entryNode = http.getEntryNode(Settings.Default.workspaceKey, asUtilityService.getPatientId(item.Value.NewFullPath));
                    // If getMetaData gave no "image_date" key, this indexer throws
                    // KeyNotFoundException, and the catch below makes the method return false.
                    var imageDate = metaData["meta_data"]["image_date"].ToString();
                    DateTime imageDateObj;
                    // A missing or unparsable image_date, or a year before 1900, falls back to
                    // now. "1899/12/30" becomes the current time; "2021/04/05 10:00" is kept,
                    // written in local culture format.
                    if (!DateTime.TryParse(imageDate, out imageDateObj) || imageDateObj.Year < 1900)
                    {
                        imageDate = DateTime.Now.ToString();
                    }
                    else
                    {
                        imageDate = imageDateObj.ToString();
                    }
                    // size is the byte length of the uploaded file, and last_updated_at is the
                    // normalised date from above.
                    NameValueCollection parameter = new NameValueCollection()
                    {
                        { "name", file.Name},
                        { "size", file.Length.ToString()},
                        { "last_updated_at", imageDate},
                    };
                    // These steps have to run in order, because the metadata and thumbnail calls
                    // need the key returned by this upload. A failure after this line still
                    // returns false, even though the file itself has already been sent.
                    var uploadedFile = http.uploadFile(entryNode.data.key.ToString(), file, parameter);
                    http.updateMetaData(uploadedFile.data.key.ToString(), metaData);
                    NameValueCollection thumbnailParameter = new NameValueCollection()
                    {
                        { "name", thumbnailFile.Name},
                    };
                    http.uploadThumnail(uploadedFile.data.key.ToString(), thumbnailFile, thumbnailParameter);
                }
                return true;
            }
            catch (Exception ex)
            {
                // The log entry uses the XML descriptor's path, not the uploaded file's path.
                loggerService.Exception(ex, item.Value.NewFullPath);
                return false;
            }
        }

        /// <summary>
        /// The first PDF page is rendered at 600x800 and 96 dpi into a ".jpeg" beside the source,
        /// which is sent as the thumbnail. The same extension is replaced everywhere in the path.
        /// For example, "a.pdf" becomes "a.jpeg". A null patient id returns false without an
        /// upload.
        /// </summary>
        public static bool uploadScanFile(FileInfo file)
        {
            try
            {
                using (var http = new ZalriTix_Library.Services.v1.SubKarte.httpsService())
                {
                    // A null id returns false before the PDF is opened, so no jpeg is written for
                    // that file.
                    string karteNumber = asUtilityService.getPatientId(file.FullName);
                    if (karteNumber == null)
                    {
                        return false;
                    }
                    using (var document = PdfDocument.Load(file.FullName))
                    {
                        using (var image = document.Render(0, 600, 800, 96, 96, PdfRenderFlags.Annotations))
                        {
                            // The Render and image using blocks release the PDF and bitmap before
                            // upload, so the source and jpeg are not held open.
                            image.Save($"{file.FullName.Replace(Path.GetExtension(file.FullName), ".jpeg")}", ImageFormat.Jpeg);
                        }
                    }
                    var thumbnail = new FileInfo(file.FullName.Replace(Path.GetExtension(file.FullName), ".jpeg"));
                    // The arguments are the patient number, then the two names, then the two full
                    // paths: the PDF first and its jpeg second.
                    http.uploadScanFile(karteNumber, file.Name, thumbnail.Name, file.FullName, thumbnail.FullName);
                }
                return true;
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Same render-and-send steps as uploadScanFile, ending in the service's
        /// uploadQuestionnairesFile. A false return makes execSubKarteQueue mark the item as エラー.
        /// </summary>
        public static bool uploadQuestionnairesFile(FileInfo file)
        {
            try
            {
                using (var http = new ZalriTix_Library.Services.v1.SubKarte.httpsService())
                {
                    string karteNumber = asUtilityService.getPatientId(file.FullName);
                    if (karteNumber == null)
                    {
                        return false;
                    }
                    using (var document = PdfDocument.Load(file.FullName))
                    {
                        // The render takes page 0 at 600 by 800 pixels and 96 dpi on both axes,
                        // with PdfRenderFlags.Annotations so annotations are drawn into the
                        // thumbnail.
                        using (var image = document.Render(0, 600, 800, 96, 96, PdfRenderFlags.Annotations))
                        {
                            image.Save($"{file.FullName.Replace(Path.GetExtension(file.FullName), ".jpeg")}", ImageFormat.Jpeg);
                        }
                    }
                    var thumbnail = new FileInfo(file.FullName.Replace(Path.GetExtension(file.FullName), ".jpeg"));
                    http.uploadQuestionnairesFile(karteNumber, file.Name, thumbnail.Name, file.FullName, thumbnail.FullName);
                }
                return true;
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Render-and-send for the isExpKartePdf kind. A chart from which getPatientIdFromExpKarte
        /// reads no id returns false, which the pass records as エラー.
        /// </summary>
        public static bool uploadKarteFile(FileInfo file)
        {
            try
            {
                using (var http = new ZalriTix_Library.Services.v1.SubKarte.httpsService())
                {
                    // Chart PDFs take the patient id from the chart itself, not from the file name
                    // as in the scan and questionnaire uploads.
                    string karteNumber = asUtilityService.getPatientIdFromExpKarte(file.FullName);
                    if (karteNumber == null)
                    {
                        return false;
                    }
                    using (var document = PdfDocument.Load(file.FullName))
                    {
                        using (var image = document.Render(0, 600, 800, 96, 96, PdfRenderFlags.Annotations))
                        {
                            image.Save($"{file.FullName.Replace(Path.GetExtension(file.FullName), ".jpeg")}", ImageFormat.Jpeg);
                        }
                    }
                    var thumbnail = new FileInfo(file.FullName.Replace(Path.GetExtension(file.FullName), ".jpeg"));
                    // The chart goes through the service's uploadKarteFile with the same argument
                    // order as the scan upload.
                    http.uploadKarteFile(karteNumber, file.Name, thumbnail.Name, file.FullName, thumbnail.FullName);
                }
                return true;
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// This handles auto-retry items. Those not expired go back to 待機中 so the main timer picks
        /// them up again. Expired ones become errors, get a row in the second list, and stop the
        /// whole service.
        /// </summary>
        private static void execRetryQueue()
        {
            // Only the first queue's items are retried. FutureCareNavi and SubKarte items are not
            // read here. This method does not save the queue, so the new statuses are written by
            // the next saveQueueManagement call, which execQueue makes at the end of each pass.
            var autoRetryExecQueueItems = QueueManagement.AutoRetryExecQueueItems().ToList();

            foreach (var autoRetryExecQueueItem in autoRetryExecQueueItems)
            {
                if (autoRetryExecQueueItem.Value.RetryExpire == false)
                {
                    QueueManagement.getItem(autoRetryExecQueueItem.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.待機中;
                }
                else
                {
                    QueueManagement.getItem(autoRetryExecQueueItem.Key).ExecutingStatus = ZalriTix_Library.Enums.structures.executeStatus.エラー;

                    if (errorView != null)
                    {
                        // Five ExecType values get a label. Any other value leaves it empty, so
                        // the message has nothing between the timestamp and the error text.
                        var type = "";
                        if (autoRetryExecQueueItem.Value.ExecType == ZalriTix_Library.Enums.structures.queueType.新規)
                        {
                            type = "新規作成";
                        }
                        if (autoRetryExecQueueItem.Value.ExecType == ZalriTix_Library.Enums.structures.queueType.更新)
                        {
                            type = "更新";
                        }
                        if (autoRetryExecQueueItem.Value.ExecType == ZalriTix_Library.Enums.structures.queueType.移動)
                        {
                            type = "移動";
                        }
                        if (autoRetryExecQueueItem.Value.ExecType == ZalriTix_Library.Enums.structures.queueType.リネーム)
                        {
                            type = "名前変更";
                        }
                        if (autoRetryExecQueueItem.Value.ExecType == ZalriTix_Library.Enums.structures.queueType.削除)
                        {
                            type = "削除";
                        }

                        // errorView.Invoke blocks the retry thread until the UI thread has added
                        // the row to errorView.
                        errorView.Invoke(new Action<string, string, QueueItem>(setErrorView), Path.GetFileName(autoRetryExecQueueItem.Value.NewFullPath), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "に" + type + "エラーが発生しました。", QueueManagement.getItem(autoRetryExecQueueItem.Key)); //ファイルアイコン更新

                        // The list holds the current item, so the count is always above zero here.
                        // Every expired item calls execStop.
                        if (autoRetryExecQueueItems.Count() > 0)
                        {
                            // execStop runs through Invoke, and the loop continues after it
                            // returns. Each further expired item therefore adds its own error row
                            // and calls stopLaravel again.
                            MainController?.Invoke(new Action(execStop));
                        }

                    }
                }
            }
        }
    }
}
