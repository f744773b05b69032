using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using MidaDex.Service;
using MidaDex.Services;
using ZalriTix_Library.Properties;
using ZalriTix_Queue_Service.Services;

namespace MidaDex.Views.Forms
{
    /// <summary>
    /// The main window: results list, error list, log text, status and progress. On start it
    /// takes up the saved queue, opens the IPC objects, signs in to each module switched on and
    /// starts the upload, clean-up and version-check timers; on close it ends them and saves the
    /// queue.
    /// </summary>
    public class MainController : Form
    {
        private readonly ListView outputView = newListView();
        private readonly ListView errorView = newListView();
        private readonly TextBox outputText = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private readonly Label statusText = new Label { AutoSize = true, Text = "レディ状態" };
        private readonly Label progressText = new Label { AutoSize = true };
        private bool servicesEnded = false;

        public MainController()
        {
            Text = "AG-NEXUS";
            ClientSize = new Size(800, 600);
            // setView uses the icon indexes 0-7; the icons are blank placeholders.
            outputView.SmallImageList = errorView.SmallImageList = new ImageList();
            for (int i = 0; i < 8; i++)
            {
                outputView.SmallImageList.Images.Add(new Bitmap(16, 16));
            }
            outputView.LargeImageList = new ImageList { ImageSize = new Size(64, 64) };

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1 };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
            layout.Controls.AddRange(new Control[] { statusText, progressText, outputView, errorView, outputText });
            Controls.Add(layout);

            Shown += (sender, e) => startServices();
            FormClosing += (sender, e) => endServices();
        }

        private static ListView newListView()
        {
            var listView = new ListView { View = View.Details, Dock = DockStyle.Fill, FullRowSelect = true };
            listView.Columns.Add("ファイル", 250);
            listView.Columns.Add("結果", 500);
            return listView;
        }

        private void startServices()
        {
            queueService.loadQueueManagement();
            ipcServer.StartThread();

            laravelService.MainController = this;
            laravelService.outputText = outputText;
            laravelService.outputView = outputView;
            laravelService.errorView = errorView;
            gcService.outputText = outputText;
            gcService.outputView = outputView;
            gcService.errorView = errorView;
            updateVersionCheck.MainController = this;
            updateVersionCheck.outputText = outputText;
            updateVersionCheck.outputView = outputView;
            updateVersionCheck.errorView = errorView;

            signIn();
            laravelService.StartThread();
            gcService.StartThread();
            updateVersionCheck.StartThread();
        }

        private void endServices()
        {
            if (servicesEnded)
            {
                return;
            }
            servicesEnded = true;
            laravelService.EndThread();
            gcService.EndThread();
            updateVersionCheck.EndThread();
            queueService.saveQueueManagement();
        }

        /// <summary>
        /// Activates each module switched on that has no token yet, with the token its user types,
        /// and renews the session of the others.
        /// </summary>
        private bool signIn()
        {
            bool signedIn = true;
            if (Settings.Default.isEnabledZalriTix)
            {
                signedIn &= signIn("G-Share", Settings.Default.token, token => new syviNia.Services.loginService(token).activate(), () => new syviNia.Services.loginService("").login());
            }
            if (Settings.Default.isEnabledCareNavi)
            {
                signedIn &= signIn("未来ケアナビ", Settings.Default.careNaviToken, token => new syviNia.Services.FutureCareNavi.loginService(token).activate(), () => new syviNia.Services.FutureCareNavi.loginService("").login());
            }
            if (Settings.Default.isEnabledSubKarte)
            {
                signedIn &= signIn("e-Record", Settings.Default.subKarteToken, token => new syviNia.Services.SubKarte.loginService(token).activate(), () => new syviNia.Services.SubKarte.loginService("").login());
            }
            return signedIn;
        }

        private bool signIn(string module, string token, Func<string, bool> activate, Func<bool> login)
        {
            string activationToken = string.IsNullOrEmpty(token) ? askToken(module) : null;
            bool signedIn = activationToken == null ? login() : activationToken != "" && activate(activationToken);
            outputText.AppendText(module + (signedIn ? "：サインインしました。" : "：サインインできませんでした。") + "\r\n");
            return signedIn;
        }

        private static string askToken(string module)
        {
            using (var prompt = new Form { Text = module, ClientSize = new Size(380, 90), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen })
            {
                var input = new TextBox { Left = 10, Top = 30, Width = 360 };
                var ok = new Button { Text = "OK", Left = 290, Top = 58, DialogResult = DialogResult.OK };
                prompt.Controls.AddRange(new Control[] { new Label { Text = module + "のアクティベーショントークン", Left = 10, Top = 8, Width = 360 }, input, ok });
                prompt.AcceptButton = ok;
                return prompt.ShowDialog() == DialogResult.OK ? input.Text.Trim() : "";
            }
        }

        /// <summary>
        /// Called from the upload timer's thread as well, so it marshals to the window's thread.
        /// </summary>
        public void setStatus(string text)
        {
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(setStatus), text);
                return;
            }
            statusText.Text = text;
        }

        public void updateSyncFileResult()
        {
            progressText.Text = $"完了 {outputView.Items.Count} 件　エラー {errorView.Items.Count} 件";
        }

        public void updateSyncFileResult(double totalSize, double totalCount, double nowSize, double nowCount)
        {
            progressText.Text = $"{nowCount} / {totalCount} 件　{nowSize} / {totalSize} バイト";
        }

        /// <summary>
        /// Pause and stop are shown on the progress line: every pass ends by setting the status to
        /// "レディ状態", which would hide them at once.
        /// </summary>
        public void pauseLaravel(double totalCount, double pauseCount)
        {
            progressText.Text = $"一時停止中：{pauseCount} 件を再試行します（処理 {totalCount} 件）";
        }

        public void stopLaravel()
        {
            laravelService.StopThread();
            progressText.Text = "停止：再試行できないエラーのためアップロードを止めました。エラー一覧を確認してください。";
        }

        public void logoutAndLogin()
        {
            if (signIn())
            {
                laravelService.RestartThread();
                return;
            }
            laravelService.StopThread();
            progressText.Text = "停止：サインインできないためアップロードを止めました。";
        }

        /// <summary>
        /// Saves the queue, ends the timers and hands over to the updater in the install folder,
        /// which waits for this program to end and starts it again with the same arguments. It runs
        /// from the drive's root, against which the updater reads its install folder C:\Nexus.
        /// </summary>
        public void EndApplicationAndUpdate()
        {
            endServices();
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(Application.StartupPath, "AG-NEXUS Updater.exe"),
                Arguments = string.Join(" ", new[] { "--ReBootMode" }.Concat(Environment.GetCommandLineArgs().Skip(1).Select(arg => "\"" + Regex.Replace(Regex.Replace(arg, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\""))),
                WorkingDirectory = Path.GetPathRoot(Application.StartupPath),
                UseShellExecute = false
            });
            Close();
        }
    }
}
