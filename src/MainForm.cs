/*
 * A Windows Forms window that queues local files and uploads each one into a cell of an online
 * spreadsheet, by driving a BackgroundFeishuBrowser that navigates, switches sheets, selects cells
 * and reports upload snapshots. Configuration is held as up to five main-table groups, each with
 * up to five sheet groups; the shown sheet's queue is copied into working lists and written back
 * by SaveActiveSheetGroup before any tab switch or run. A run flattens every group into UploadJob
 * items and processes them on the UI thread, pumping messages so the pause, resume, stop and
 * confirm buttons can set flags the loop reads. Timers start BackgroundWorkers for a periodic
 * authorization check and an update check; a failed check or a close request during a run is
 * deferred until the loop unwinds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FeishuBatchAttachmentUploader
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Manifest fetched by UpdateCheckDoWork; an unreachable address or an unexpected body only
        /// means no update is offered.
        /// </summary>
        private const string UpdateManifestUrl = "https://updates.example/downloads/calrobex-video-transfer/latest.json";

        /// <summary>
        /// One spreadsheet link plus its sheet groups. Number comes from nextMainTableNumber, so
        /// numbers shown in tab captions are not reused after a group is removed.
        /// </summary>
        private sealed class MainTableGroup
        {
            public int Number;
            public string Url = "";
            public readonly List<SheetGroup> Sheets = new List<SheetGroup>();
        }

        /// <summary>
        /// Stored state of one sheet tab. FilePaths, TargetCellOverrides and RowStatuses are
        /// parallel by index: entry i of each describes queue row i. An empty override means the
        /// row's cell is computed from StartCell plus the row index in the chosen direction.
        /// </summary>
        private sealed class SheetGroup
        {
            public int Number;
            public string SheetName = "";
            public string StartCell = "";
            public readonly List<string> FilePaths = new List<string>();
            public readonly List<string> TargetCellOverrides = new List<string>();
            public readonly List<string> RowStatuses = new List<string>();
        }

        /// <summary>
        /// One file resolved to one cell, produced by BuildUploadJobs. RowIndex is the file's
        /// position in SheetGroup.FilePaths and also the list view row once that group is shown.
        /// </summary>
        private sealed class UploadJob
        {
            public MainTableGroup MainTable;
            public SheetGroup SheetGroup;
            public int RowIndex;
            public string FilePath;
            public string Cell;
        }

        private readonly TextBox sheetUrlInput;
        private readonly TextBox startCellInput;
        private readonly ComboBox direction;
        private readonly ComboBox existingPolicy;
        private readonly ListView filesView;
        private readonly ContextMenuStrip queueContextMenu;
        private readonly ToolStripMenuItem setTargetMenuItem;
        private readonly ToolStripMenuItem useCurrentCellMenuItem;
        private readonly ToolStripMenuItem resetTargetMenuItem;
        private readonly ToolStripMenuItem removeQueueMenuItem;
        private readonly ToolStripMenuItem showQueueMenuItem;
        private readonly ToolStripMenuItem moveUpMenuItem;
        private readonly ToolStripMenuItem moveDownMenuItem;
        private readonly ToolStripMenuItem clearQueueMenuItem;
        private readonly ToolTip hints;
        private readonly Panel dropPanel;
        private readonly Label dropHint;
        private readonly Button readCellButton;
        private readonly Button openBrowserButton;
        private readonly Button chooseBrowserButton;
        private readonly Button restoreChromeButton;
        private readonly Button addFilesButton;
        private readonly Button assignCurrentCellButton;
        private readonly Button upButton;
        private readonly Button downButton;
        private readonly Button startButton;
        private readonly Button pauseButton;
        private readonly Button resumeButton;
        private readonly Button stopButton;
        private readonly Button markCompleteButton;
        private readonly Button batchUploadButton;
        private readonly Button addSheetGroupButton;
        private readonly Button removeSheetGroupButton;
        private readonly Button addMainTableButton;
        private readonly Button removeMainTableButton;
        private readonly ProgressBar currentProgress;
        private readonly ProgressBar totalProgress;
        private readonly Label currentStatus;
        private readonly Label totalStatus;
        private readonly Label instructions;
        private readonly Label authorizationRemainingLabel;
        private readonly Timer authorizationTimer;
        private readonly Timer authorizationCountdownTimer;
        private readonly Timer updateCheckTimer;
        private readonly BackgroundWorker authorizationCheckWorker;
        private readonly BackgroundWorker updateCheckWorker;
        /// <summary>
        /// Working copies of the active sheet group's file and override lists; every edit keeps
        /// them the same length and is followed by SaveActiveSheetGroup so the group holds the same
        /// data.
        /// </summary>
        private readonly List<string> filePaths = new List<string>();
        private readonly List<string> targetCellOverrides = new List<string>();
        private readonly List<MainTableGroup> mainTableGroups = new List<MainTableGroup>();
        private readonly TabControl mainTableTabs;
        private readonly TabControl sheetGroupTabs;
        /// <summary>
        /// Groups whose data is currently loaded into the editors and list view; null only briefly
        /// while a tab is being removed.
        /// </summary>
        private MainTableGroup activeMainTableGroup;
        private SheetGroup activeSheetGroup;

        private BackgroundFeishuBrowser browser;
        private string configuredBrowserPath;
        private string browserPathSettingsFile;
        /// <summary>
        /// Run-state flags. The buttons set them and the upload loop reads them between message
        /// pumps; stopRequested wins over pauseRequested in every wait loop.
        /// </summary>
        private bool isRunning;
        private bool pauseRequested;
        private bool stopRequested;
        private bool manualCompleteRequested;
        private string selectedCell;
        private string selectedSheet;
        /// <summary>
        /// Counters for tab numbers; they only grow, starting at 1 for the groups created in
        /// BuildUi.
        /// </summary>
        private int nextSheetGroupNumber = 1;
        private int nextMainTableNumber = 1;
        /// <summary>
        /// Set while code itself changes tab selection, so the SelectedIndexChanged handlers in
        /// WireEvents do not activate a half-built group.
        /// </summary>
        private bool changingSheetGroup;
        /// <summary>
        /// Set while code writes formatted text into startCellInput, so its TextChanged handler
        /// does not reparse text that already matches selectedSheet and selectedCell.
        /// </summary>
        private bool applyingLocationText;
        /// <summary>
        /// Loaded once in the constructor; when it is null the periodic authorization timer is
        /// never started.
        /// </summary>
        private TransferAuthorizationState activeAuthorizationState;
        private bool closeAfterRun;
        /// <summary>
        /// An update found while a run is active waits here until the run ends;
        /// lastNotifiedUpdateVersion stops the six-hourly check from prompting again for a version
        /// already announced.
        /// </summary>
        private AvailableUpdate pendingAvailableUpdate;
        private string lastNotifiedUpdateVersion = "";

        private sealed class AvailableUpdate
        {
            public string Version;
            public string Changelog;
        }

        /// <summary>
        /// Creates every control first, so BuildUi and WireEvents can use the readonly fields, then
        /// restores the saved browser path, builds the layout, loads authorization state and wires
        /// timers and workers.
        /// </summary>
        public MainForm()
        {
            Text = "天逸视频传输助手";
            // Any failure reading the executable's icon leaves the default form icon in place.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(920, 680);
            Size = new Size(1080, 780);
            BackColor = Color.FromArgb(245, 247, 251);
            ForeColor = Color.FromArgb(35, 49, 66);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular);

            sheetUrlInput = new TextBox();
            startCellInput = new TextBox();
            direction = new ComboBox();
            existingPolicy = new ComboBox();
            filesView = new ListView();
            queueContextMenu = new ContextMenuStrip();
            setTargetMenuItem = new ToolStripMenuItem("指定目标单元格…");
            useCurrentCellMenuItem = new ToolStripMenuItem("绑定到飞书当前单元格");
            resetTargetMenuItem = new ToolStripMenuItem("恢复自动目标");
            removeQueueMenuItem = new ToolStripMenuItem("移除选中文件");
            showQueueMenuItem = new ToolStripMenuItem("在资源管理器中显示");
            moveUpMenuItem = new ToolStripMenuItem("上移");
            moveDownMenuItem = new ToolStripMenuItem("下移");
            clearQueueMenuItem = new ToolStripMenuItem("清空队列");
            hints = new ToolTip();
            dropPanel = new Panel();
            dropHint = new Label();
            readCellButton = new Button();
            openBrowserButton = new Button();
            chooseBrowserButton = new Button();
            restoreChromeButton = new Button();
            addFilesButton = new Button();
            assignCurrentCellButton = new Button();
            upButton = new Button();
            downButton = new Button();
            startButton = new Button();
            pauseButton = new Button();
            resumeButton = new Button();
            stopButton = new Button();
            markCompleteButton = new Button();
            batchUploadButton = new Button();
            addSheetGroupButton = new Button();
            removeSheetGroupButton = new Button();
            addMainTableButton = new Button();
            removeMainTableButton = new Button();
            mainTableTabs = new TabControl();
            sheetGroupTabs = new TabControl();
            currentProgress = new ProgressBar();
            totalProgress = new ProgressBar();
            currentStatus = new Label();
            totalStatus = new Label();
            instructions = new Label();
            authorizationRemainingLabel = new Label();
            authorizationTimer = new Timer();
            authorizationCountdownTimer = new Timer();
            updateCheckTimer = new Timer();
            authorizationCheckWorker = new BackgroundWorker();
            updateCheckWorker = new BackgroundWorker();
            // Per-user settings file holding the browser executable path chosen with the browse or
            // restore buttons.
            browserPathSettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FeishuBatchAttachmentUploader", "browser-path.txt");
            // A saved path is used only if the file still exists; a missing settings file, a
            // vanished executable or any read error leaves configuredBrowserPath null, which lets
            // the browser class choose automatically.
            try { if (File.Exists(browserPathSettingsFile)) { var savedPath = File.ReadAllText(browserPathSettingsFile).Trim(); if (File.Exists(savedPath)) configuredBrowserPath = Path.GetFullPath(savedPath); } } catch { }

            // BuildUi creates the first main and sheet group and sets the active references, which
            // WireEvents handlers and RefreshQueueView rely on.
            BuildUi();
            WireEvents();
            RefreshQueueView();
            activeAuthorizationState = TransferAuthorization.Load();
            UpdateAuthorizationCountdownLabel();
            authorizationCheckWorker.DoWork += AuthorizationCheckDoWork;
            authorizationCheckWorker.RunWorkerCompleted += AuthorizationCheckCompleted;
            // Authorization is rechecked every 45 000 ms, that is every 45 seconds; the countdown
            // label is refreshed every second.
            authorizationTimer.Interval = 45000;
            authorizationTimer.Tick += AuthorizationTimerTick;
            authorizationCountdownTimer.Interval = 1000;
            authorizationCountdownTimer.Tick += delegate { UpdateAuthorizationCountdownLabel(); };
            updateCheckWorker.DoWork += UpdateCheckDoWork;
            updateCheckWorker.RunWorkerCompleted += UpdateCheckCompleted;
            // 21 600 000 ms is six hours between update checks.
            updateCheckTimer.Interval = 21600000;
            updateCheckTimer.Tick += delegate { StartUpdateCheck(); };
            // Timers and the first update check start only once the window is shown, so any
            // message box they raise has a visible owner. The authorization timer starts only when
            // a state was loaded.
            Shown += delegate { if (activeAuthorizationState != null) authorizationTimer.Start(); authorizationCountdownTimer.Start(); StartUpdateCheck(); updateCheckTimer.Start(); };
            // A close during a run stops the queue first and is carried out once the loop has
            // unwound, like the close after a failed authorization check.
            FormClosing += (sender, e) => { if (isRunning) { e.Cancel = true; pauseRequested = false; stopRequested = true; closeAfterRun = true; return; } authorizationTimer.Stop(); authorizationCountdownTimer.Stop(); updateCheckTimer.Stop(); if (browser != null) browser.Dispose(); };
        }

        /// <summary>
        /// Skips the request while the worker is still busy, since starting a busy BackgroundWorker
        /// throws, and once the form is being torn down.
        /// </summary>
        private void StartUpdateCheck()
        {
            if (updateCheckWorker.IsBusy || IsDisposed || Disposing) return;
            updateCheckWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread and touches no controls; it leaves e.Result as an
        /// AvailableUpdate only when the manifest names this product and a strictly newer version,
        /// and as null in every other case, including any exception.
        /// </summary>
        private void UpdateCheckDoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // OR-ing in TLS 1.2 adds it to whatever protocols are already enabled instead of
                // replacing them.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create(UpdateManifestUrl);
                request.Method = "GET";
                request.Accept = "application/json";
                request.UserAgent = "WelviRia/calrobex-video-transfer";
                // Both the connection and the read are limited to 12 seconds so a stalled server
                // cannot keep the worker busy indefinitely; StartUpdateCheck skips while it is
                // busy.
                request.Timeout = 12000;
                request.ReadWriteTimeout = 12000;
                string json;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                    json = reader.ReadToEnd();
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                // A JSON object deserializes to a string-keyed dictionary; an array or a scalar
                // fails the cast and ends the check with no result.
                var raw = serializer.DeserializeObject(json) as IDictionary<string, object>;
                if (raw == null) return;
                // Missing keys become empty strings, which then fail the product comparison or the
                // version parse.
                string product = raw.ContainsKey("product") ? Convert.ToString(raw["product"]) : "";
                string version = raw.ContainsKey("version") ? Convert.ToString(raw["version"]) : "";
                string changelog = raw.ContainsKey("changelog") ? Convert.ToString(raw["changelog"]) : "";
                Version v;
                Version current;
                string currentText = FileVersionInfo.GetVersionInfo(Application.ExecutablePath).ProductVersion;
                // Both versions must parse with Version.TryParse; for example a manifest version
                // 2.1.0 against an executable product version 2.0.5 gives 2.1.0 > 2.0.5 and an
                // update is reported, while equal or older versions, or any text that does not
                // parse, end here.
                if (!string.Equals(product, "calrobex-video-transfer", StringComparison.Ordinal) || !Version.TryParse(version, out v) || !Version.TryParse(currentText, out current) || v <= current) return;
                e.Result = new AvailableUpdate { Version = v.ToString(), Changelog = changelog };
            }
            catch { e.Result = null; }
        }

        /// <summary>
        /// Runs on the UI thread. A version already announced is ignored; during an upload the
        /// update is parked in pendingAvailableUpdate and offered from the run's finally block.
        /// </summary>
        private void UpdateCheckCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (IsDisposed || Disposing || e.Error != null) return;
            var update = e.Result as AvailableUpdate;
            if (update == null || string.Equals(update.Version, lastNotifiedUpdateVersion, StringComparison.Ordinal)) return;
            lastNotifiedUpdateVersion = update.Version;
            if (isRunning) { pendingAvailableUpdate = update; currentStatus.Text = "发现新版本 " + update.Version + "；当前上传完成后会提示更新。"; return; }
            PromptForAvailableUpdate(update);
        }

        /// <summary>
        /// Asks before launching anything. The updater is looked for in the application folder
        /// under a localized file name first and an ASCII name second, and is started with the
        /// --auto-check argument and the application folder as working directory.
        /// </summary>
        private void PromptForAvailableUpdate(AvailableUpdate update)
        {
            string text = "发现天逸视频传输助手新版本 " + update.Version + "。";
            if (!string.IsNullOrWhiteSpace(update.Changelog)) text += "\r\n\r\n更新内容：" + update.Changelog;
            text += "\r\n\r\n是否现在打开更新器？";
            if (MessageBox.Show(this, text, "发现新版本", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string updater = Path.Combine(dir, "天逸视频传输助手更新器.exe");
            if (!File.Exists(updater)) updater = Path.Combine(dir, "CalrobexVideoTransferUpdater.exe");
            if (!File.Exists(updater)) { ShowError("没有找到更新器。请重新安装最新版的天逸视频传输助手。"); return; }
            try { Process.Start(new ProcessStartInfo(updater, "--auto-check") { WorkingDirectory = dir, UseShellExecute = true }); }
            catch (Exception ex) { ShowError("无法打开更新器：" + ex.Message); }
        }

        /// <summary>
        /// Starts a background check only when a state exists and no check is already running.
        /// </summary>
        private void AuthorizationTimerTick(object sender, EventArgs e)
        {
            if (authorizationCheckWorker.IsBusy || activeAuthorizationState == null || IsDisposed) return;
            authorizationCheckWorker.RunWorkerAsync();
        }

        private void AuthorizationCheckDoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread; an exception thrown here reaches
            // AuthorizationCheckCompleted as e.Error.
            e.Result = TransferAuthorization.Check(activeAuthorizationState, "sync");
        }

        /// <summary>
        /// An exception from the check is turned into an offline result, so it follows the
        /// network-error message path. An active result only refreshes the countdown; anything else
        /// shuts the application down, immediately when idle or after the upload loop unwinds.
        /// </summary>
        private void AuthorizationCheckCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (IsDisposed || Disposing) return;
            var result = e.Error == null
                ? (TransferAuthorizationResult)e.Result
                : new TransferAuthorizationResult { NetworkError = true, Status = "offline", Message = e.Error.Message };
            if (result.Active)
            {
                UpdateAuthorizationCountdownLabel();
                return;
            }
            // Stopping the timer first keeps later ticks, which still fire while the modal message
            // box runs its own message loop, from starting another check and showing a second
            // shutdown prompt.
            authorizationTimer.Stop();
            pauseRequested = false;
            // Setting stop makes a running loop end at its next check; when idle this has no
            // effect because RunQueueBackground clears the flag on start.
            stopRequested = true;
            string message = result.NetworkError
                ? "无法连接授权服务器，软件需要联网校验授权。"
                : "当前授权已失效或不可用。";
            if (!string.IsNullOrWhiteSpace(result.Message)) message += "\r\n\r\n" + result.Message;
            MessageBox.Show(this, message + "\r\n\r\n软件即将关闭。", "天逸视频传输助手", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            if (isRunning)
            {
                closeAfterRun = true;
                currentStatus.Text = "授权校验失败，正在停止上传队列…";
            }
            else Close();
        }

        /// <summary>
        /// Lays out a 4-column, 9-row grid: header, link row, location row, file and option row,
        /// the growing queue area, then progress and button rows. It also creates the first main
        /// and sheet group and their tabs, so there is always an active group after construction.
        /// </summary>
        private void BuildUi()
        {
            var root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.Padding = new Padding(18);
            root.BackColor = BackColor;
            root.ColumnCount = 4;
            root.RowCount = 9;
            // Two fixed 154-pixel label columns alternate with two columns that share the
            // remaining width equally.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 154f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 154f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            // Row heights: 78 header, three 46 input rows, the queue area taking all spare height,
            // then 48, 44, 50 and 56 for the move and total-progress row, current progress, run
            // buttons and the bottom row.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 78f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 50f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));
            Controls.Add(root);

            var header = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(16, 8, 16, 7) };
            var title = new Label { Text = "天逸视频传输助手", Font = new Font("Microsoft YaHei UI", 16f, FontStyle.Bold), ForeColor = Color.FromArgb(27, 43, 62), AutoSize = true, Location = new Point(15, 5) };
            instructions.Text = "可配置多个主表格和子表格任务；每页设置起始格并添加视频，批量上传按顺序执行。";
            instructions.Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Regular);
            instructions.ForeColor = Color.FromArgb(103, 119, 139);
            instructions.AutoSize = true;
            instructions.Location = new Point(17, 43);
            header.Controls.Add(title); header.Controls.Add(instructions);
            root.Controls.Add(header, 0, 0); root.SetColumnSpan(header, 4);

            var sheetLabel = new Label { Text = "飞书表格链接", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(85, 101, 122), Font = new Font(Font, FontStyle.Bold) };
            root.Controls.Add(sheetLabel, 0, 1);
            sheetUrlInput.Text = ""; sheetUrlInput.Dock = DockStyle.Fill; sheetUrlInput.Margin = new Padding(4, 7, 12, 6); sheetUrlInput.Font = Font; sheetUrlInput.BorderStyle = BorderStyle.FixedSingle; sheetUrlInput.BackColor = Color.White;
            root.Controls.Add(sheetUrlInput, 1, 1); root.SetColumnSpan(sheetUrlInput, 2);
            openBrowserButton.Dock = DockStyle.Fill; StyleButton(openBrowserButton, Color.FromArgb(239, 246, 255), Color.FromArgb(37, 99, 235), Color.FromArgb(191, 219, 254));
            var browserButtons = new TableLayoutPanel();
            browserButtons.Dock = DockStyle.Fill; browserButtons.Margin = new Padding(0); browserButtons.RowCount = 1;
            browserButtons.ColumnCount = 3; browserButtons.ColumnStyles.Clear(); browserButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34)); browserButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33)); browserButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
            openBrowserButton.Text = "打开浏览器";
            browserButtons.Controls.Add(openBrowserButton, 0, 0);
            chooseBrowserButton.Text = "选择浏览器"; chooseBrowserButton.Dock = DockStyle.Fill; StyleButton(chooseBrowserButton, Color.White, Color.FromArgb(48, 66, 90), Color.FromArgb(215, 224, 235));
            browserButtons.Controls.Add(chooseBrowserButton, 1, 0);
            restoreChromeButton.Text = "恢复 Chrome"; restoreChromeButton.Dock = DockStyle.Fill; StyleButton(restoreChromeButton, Color.FromArgb(248, 250, 253), Color.FromArgb(75, 91, 112), Color.FromArgb(224, 231, 239));
            browserButtons.Controls.Add(restoreChromeButton, 2, 0);
            hints.SetToolTip(restoreChromeButton, "恢复为默认的 Google Chrome；需要电脑上已安装 Chrome。");
            root.Controls.Add(browserButtons, 3, 1);

            var pageLabel = new Label { Text = "子表格位置", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(85, 101, 122), Font = new Font(Font, FontStyle.Bold) };
            root.Controls.Add(pageLabel, 0, 2);
            readCellButton.Text = "读取飞书选区"; readCellButton.Dock = DockStyle.Fill; StyleButton(readCellButton, Color.White, Color.FromArgb(48, 66, 90), Color.FromArgb(215, 224, 235));
            root.Controls.Add(readCellButton, 1, 2);
            startCellInput.Dock = DockStyle.Fill; startCellInput.AutoSize = false; startCellInput.BorderStyle = BorderStyle.None; startCellInput.BackColor = Color.FromArgb(243, 247, 253); startCellInput.ForeColor = Color.FromArgb(37, 99, 235); startCellInput.CharacterCasing = CharacterCasing.Normal; startCellInput.Font = Font; startCellInput.Margin = new Padding(4, 10, 4, 9);
            root.Controls.Add(startCellInput, 2, 2); root.SetColumnSpan(startCellInput, 2);
            hints.SetToolTip(startCellInput, "读取飞书选区会填入子表格名和格号；也可输入 子表格名!F6，或只输入格号使用当前子表格。");

            addFilesButton.Text = "选择多个文件"; addFilesButton.Dock = DockStyle.Fill; StyleButton(addFilesButton, Color.White, Color.FromArgb(48, 66, 90), Color.FromArgb(215, 224, 235));
            root.Controls.Add(addFilesButton, 0, 3);
            assignCurrentCellButton.Text = "绑定飞书当前格"; assignCurrentCellButton.Dock = DockStyle.Fill; StyleButton(assignCurrentCellButton, Color.FromArgb(239, 246, 255), Color.FromArgb(37, 99, 235), Color.FromArgb(191, 219, 254));
            root.Controls.Add(assignCurrentCellButton, 1, 3);
            hints.SetToolTip(assignCurrentCellButton, "选中一条队列视频，在飞书中点选目标格，再点此按钮绑定到当前子表格。");
            direction.DropDownStyle = ComboBoxStyle.DropDownList;
            direction.Items.Add("向下：每行一个文件"); direction.Items.Add("向右：每列一个文件"); direction.SelectedIndex = 0;
            direction.Dock = DockStyle.Fill; direction.FlatStyle = FlatStyle.Flat; direction.BackColor = Color.FromArgb(243, 247, 253); direction.Font = Font; direction.Margin = new Padding(4, 6, 4, 6);
            root.Controls.Add(direction, 2, 3);
            existingPolicy.DropDownStyle = ComboBoxStyle.DropDownList;
            existingPolicy.Items.Add("已有附件：跳过"); existingPolicy.Items.Add("已有附件：替换"); existingPolicy.Items.Add("已有附件：停止"); existingPolicy.SelectedIndex = 0;
            existingPolicy.Dock = DockStyle.Fill; existingPolicy.FlatStyle = FlatStyle.Flat; existingPolicy.BackColor = Color.FromArgb(243, 247, 253); existingPolicy.Font = Font; existingPolicy.Margin = new Padding(4, 6, 4, 6);
            root.Controls.Add(existingPolicy, 3, 3);
            hints.SetToolTip(existingPolicy, "选择“替换”时，飞书提示覆盖后会确认替换当前目标单元格。");
            var queuePanel = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(8), ColumnCount = 1, RowCount = 4 };
            queuePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            queuePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            queuePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            queuePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // Both tab strips come from CreateTabStrip, which also styles the paired add and
            // remove buttons and gives them tooltips.
            TableLayoutPanel mainTableBar = CreateTabStrip(mainTableTabs, addMainTableButton, removeMainTableButton, "主表格", new Size(152, 24));
            queuePanel.Controls.Add(mainTableBar, 0, 0);
            TableLayoutPanel sheetBar = CreateTabStrip(sheetGroupTabs, addSheetGroupButton, removeSheetGroupButton, "子表格", new Size(132, 24));
            queuePanel.Controls.Add(sheetBar, 0, 1);
            var dropHintFont = new Font("Microsoft YaHei UI", 9f, FontStyle.Regular);
            dropPanel.Dock = DockStyle.Fill;
            dropPanel.BackColor = Color.FromArgb(247, 250, 255);
            dropPanel.BorderStyle = BorderStyle.FixedSingle;
            // The panel, its hint label and the list view all accept drops and share the same
            // handlers wired in WireEvents, so dropping on any of them adds files.
            dropPanel.AllowDrop = true;
            dropHint.Text = "将多个视频从资源管理器拖到这里 · 可多选 · 按队列顺序上传";
            dropHint.Dock = DockStyle.Fill;
            dropHint.TextAlign = ContentAlignment.MiddleCenter;
            dropHint.ForeColor = Color.FromArgb(79, 108, 145);
            dropHint.Font = dropHintFont;
            dropHint.AllowDrop = true;
            dropPanel.Controls.Add(dropHint);
            queuePanel.Controls.Add(dropPanel, 0, 2);
            filesView.Dock = DockStyle.Fill;
            filesView.AllowDrop = true;
            filesView.View = View.Details;
            filesView.FullRowSelect = true;
            filesView.GridLines = true;
            // Single selection matches every queue action, which works on SelectedIndices[0] only.
            filesView.MultiSelect = false;
            filesView.BorderStyle = BorderStyle.FixedSingle;
            filesView.BackColor = Color.White;
            filesView.ForeColor = Color.FromArgb(39, 53, 72);
            filesView.Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Regular);
            filesView.Columns.Add("序号", 52);
            filesView.Columns.Add("目标子表格 / 单元格", 210);
            filesView.Columns.Add("文件名", 450);
            filesView.Columns.Add("状态", 190);
            queueContextMenu.Font = Font;
            queueContextMenu.Items.AddRange(new ToolStripItem[] {
                setTargetMenuItem,
                useCurrentCellMenuItem,
                resetTargetMenuItem,
                new ToolStripSeparator(),
                removeQueueMenuItem,
                showQueueMenuItem,
                new ToolStripSeparator(),
                moveUpMenuItem,
                moveDownMenuItem,
                new ToolStripSeparator(),
                clearQueueMenuItem
            });
            // Recomputed each time the menu opens. Editing items need an idle queue and a selected
            // row; showing in the explorer works during a run. The reset item is enabled only when
            // that row has an override; indexing targetCellOverrides by list row is valid because
            // RefreshQueueView creates exactly one row per filePaths entry in order.
            queueContextMenu.Opening += delegate(object sender, CancelEventArgs e)
            {
                int selectedIndex = filesView.SelectedIndices.Count == 0 ?
                    -1 : filesView.SelectedIndices[0];
                bool editable = !isRunning;
                bool hasSelection = selectedIndex >= 0;
                setTargetMenuItem.Enabled = editable && hasSelection;
                useCurrentCellMenuItem.Enabled = editable && hasSelection &&
                    browser != null && browser.IsOpen;
                resetTargetMenuItem.Enabled = editable && hasSelection &&
                    !String.IsNullOrEmpty(targetCellOverrides[selectedIndex]);
                removeQueueMenuItem.Enabled = editable && hasSelection;
                showQueueMenuItem.Enabled = hasSelection;
                moveUpMenuItem.Enabled = editable && selectedIndex > 0;
                moveDownMenuItem.Enabled = editable && hasSelection &&
                    selectedIndex < filePaths.Count - 1;
                clearQueueMenuItem.Enabled = editable && filePaths.Count > 0;
            };
            // The menu is shown on button release; the MouseDown handler in WireEvents has already
            // moved the selection to the row under the cursor, so Opening sees the right index.
            filesView.MouseUp += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Right)
                    queueContextMenu.Show(filesView, e.Location);
            };
            queuePanel.Controls.Add(filesView, 0, 3);
            root.Controls.Add(queuePanel, 0, 4); root.SetColumnSpan(queuePanel, 4);
            // The first groups take number 1 and the counters move on to 2. Each tab page's Tag
            // holds its group object; later code finds tabs by reference comparison on Tag.
            var firstMainTable = new MainTableGroup { Number = nextMainTableNumber++, Url = sheetUrlInput.Text };
            firstMainTable.Sheets.Add(new SheetGroup { Number = nextSheetGroupNumber++ });
            mainTableGroups.Add(firstMainTable);
            activeMainTableGroup = firstMainTable;
            activeSheetGroup = firstMainTable.Sheets[0];
            var mainTableTab = new TabPage(GetMainTableCaption(firstMainTable)) { Tag = firstMainTable };
            mainTableTabs.TabPages.Add(mainTableTab);
            mainTableTabs.SelectedTab = mainTableTab;
            var sheetTab = new TabPage(GetSheetGroupCaption(firstMainTable.Sheets[0])) { Tag = activeSheetGroup };
            sheetGroupTabs.TabPages.Add(sheetTab);
            sheetGroupTabs.SelectedTab = sheetTab;
            hints.SetToolTip(dropPanel, "从资源管理器拖入一个或多个视频文件，按显示顺序添加到队列。");
            hints.SetToolTip(dropHint, "从资源管理器拖入一个或多个视频文件，按显示顺序添加到队列。");
            upButton.Text = "上移"; upButton.Dock = DockStyle.Fill; StyleButton(upButton, Color.White, Color.FromArgb(48, 66, 90), Color.FromArgb(215, 224, 235));
            root.Controls.Add(upButton, 0, 5);
            downButton.Text = "下移"; downButton.Dock = DockStyle.Fill; StyleButton(downButton, Color.White, Color.FromArgb(48, 66, 90), Color.FromArgb(215, 224, 235));
            root.Controls.Add(downButton, 1, 5);
            totalStatus.Text = "总进度：0 / 0"; totalStatus.Dock = DockStyle.Fill; totalStatus.TextAlign = ContentAlignment.MiddleLeft; totalStatus.ForeColor = Color.FromArgb(85, 101, 122);
            root.Controls.Add(totalStatus, 2, 5);
            // Only Minimum is set here; RefreshQueueView and RunQueueBackground set Maximum to at
            // least 1 so an empty queue never produces a zero-width range.
            totalProgress.Dock = DockStyle.Fill; totalProgress.Minimum = 0;
            totalProgress.Margin = new Padding(4, 11, 4, 10);
            root.Controls.Add(totalProgress, 3, 5);

            currentStatus.Text = "当前文件：等待开始"; currentStatus.Dock = DockStyle.Fill; currentStatus.TextAlign = ContentAlignment.MiddleLeft; currentStatus.ForeColor = Color.FromArgb(85, 101, 122);
            root.Controls.Add(currentStatus, 0, 6); root.SetColumnSpan(currentStatus, 2);
            currentProgress.Dock = DockStyle.Fill; currentProgress.Minimum = 0; currentProgress.Maximum = 100;
            currentProgress.Margin = new Padding(4, 11, 4, 10);
            root.Controls.Add(currentProgress, 2, 6); root.SetColumnSpan(currentProgress, 2);

            startButton.Text = "开始上传当前子表格"; batchUploadButton.Text = "批量上传"; pauseButton.Text = "暂停"; resumeButton.Text = "继续"; stopButton.Text = "停止";
            startButton.Dock = DockStyle.Fill; pauseButton.Dock = DockStyle.Fill; resumeButton.Dock = DockStyle.Fill; stopButton.Dock = DockStyle.Fill;
            StyleButton(startButton, Color.FromArgb(37, 99, 235), Color.White, Color.FromArgb(37, 99, 235));
            StyleButton(batchUploadButton, Color.FromArgb(16, 146, 96), Color.White, Color.FromArgb(16, 146, 96));
            hints.SetToolTip(batchUploadButton, "按主表格和子表格标签的顺序，依次上传所有已配置的任务。");
            StyleButton(pauseButton, Color.White, Color.FromArgb(48, 66, 90), Color.FromArgb(215, 224, 235));
            StyleButton(resumeButton, Color.FromArgb(239, 246, 255), Color.FromArgb(37, 99, 235), Color.FromArgb(191, 219, 254));
            StyleButton(stopButton, Color.FromArgb(255, 245, 245), Color.FromArgb(185, 50, 50), Color.FromArgb(252, 205, 205));
            root.Controls.Add(startButton, 0, 7); root.Controls.Add(pauseButton, 1, 7); root.Controls.Add(resumeButton, 2, 7); root.Controls.Add(stopButton, 3, 7);
            markCompleteButton.Text = "确认此文件已完成"; markCompleteButton.Dock = DockStyle.Fill; StyleButton(markCompleteButton, Color.FromArgb(239, 246, 255), Color.FromArgb(37, 99, 235), Color.FromArgb(191, 219, 254));
            batchUploadButton.Dock = DockStyle.Fill;
            root.Controls.Add(batchUploadButton, 0, 8);
            markCompleteButton.Dock = DockStyle.Fill;
            root.Controls.Add(markCompleteButton, 1, 8);
            hints.SetToolTip(markCompleteButton, "当页面未能自动识别上传完成时，检查浏览器中的目标单元格后再点此按钮。");
            var authorNoteLabel = new Label { Text = "右键文件可指定目标格；已有附件时选择“替换”。\r\n作者 QQ：123456789。", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(103, 119, 139), Font = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Regular) };
            var progressInfo = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(0), Padding = new Padding(0), ColumnCount = 2, RowCount = 1, BackColor = Color.Transparent };
            progressInfo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48f));
            progressInfo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52f));
            progressInfo.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            authorNoteLabel.Margin = new Padding(0, 2, 8, 2);
            progressInfo.Controls.Add(authorNoteLabel, 0, 0);
            authorizationRemainingLabel.Dock = DockStyle.Fill;
            authorizationRemainingLabel.Margin = new Padding(3, 4, 0, 4);
            authorizationRemainingLabel.Padding = new Padding(5, 0, 5, 0);
            authorizationRemainingLabel.TextAlign = ContentAlignment.MiddleCenter;
            authorizationRemainingLabel.BackColor = Color.FromArgb(239, 246, 255);
            authorizationRemainingLabel.ForeColor = Color.FromArgb(37, 99, 235);
            authorizationRemainingLabel.Font = new Font("Microsoft YaHei UI", 8f, FontStyle.Bold);
            authorizationRemainingLabel.BorderStyle = BorderStyle.FixedSingle;
            progressInfo.Controls.Add(authorizationRemainingLabel, 1, 0);
            root.Controls.Add(progressInfo, 2, 8);
            root.SetColumnSpan(progressInfo, 2);
        }

        /// <summary>
        /// Shows remaining licence time measured against server time from TransferAuthorization, so
        /// changing the local clock does not change the countdown. Years are counted by stepping an
        /// anchor forward from now one year at a time while it stays at or before expiry, then
        /// months the same way, and the leftover span gives days, hours, minutes and seconds.
        /// </summary>
        private void UpdateAuthorizationCountdownLabel()
        {
            if (authorizationRemainingLabel.IsDisposed) return;
            TransferAuthorizationState state = activeAuthorizationState;
            if (state == null) { authorizationRemainingLabel.Text = "授权剩余：未获取"; return; }
            if (state.IsPerpetual) { authorizationRemainingLabel.Text = "授权剩余：永久授权"; return; }
            // A state with no expiry and no perpetual flag, or an unset expiry value, cannot be
            // counted down.
            if (!state.HasExpiry || state.ExpiresAtUtc == DateTime.MinValue)
            { authorizationRemainingLabel.Text = "授权剩余：暂未获取到期时间"; return; }
            DateTime serverUtc;
            // Until the server time is known the label waits instead of falling back to the local
            // clock.
            if (!TransferAuthorization.TryGetServerUtcNow(out serverUtc))
            { authorizationRemainingLabel.Text = "授权剩余：等待服务器校时"; return; }
            DateTime now = serverUtc.ToLocalTime();
            DateTime expiresAt = state.ExpiresAtUtc.ToLocalTime();
            if (expiresAt <= now) { authorizationRemainingLabel.Text = "授权剩余：已到期"; return; }
            int years = 0, months = 0;
            DateTime anchor = now;
            // Example: if expiry lies 1 year, 2 months, 5 days and 2 h 30 min 5 s after now, the
            // year loop runs once, the month loop twice, and the label shows 1, 2 and 5 on the
            // first line and 02, 30, 05 on the second.
            while (anchor.AddYears(1) <= expiresAt) { anchor = anchor.AddYears(1); years++; }
            while (anchor.AddMonths(1) <= expiresAt) { anchor = anchor.AddMonths(1); months++; }
            TimeSpan remaining = expiresAt - anchor;
            authorizationRemainingLabel.Text = "授权剩余：" + years + "年" + months + "月" + remaining.Days + "天\r\n" +
                remaining.Hours.ToString("00") + "时" + remaining.Minutes.ToString("00") + "分" + remaining.Seconds.ToString("00") + "秒";
        }

        /// <summary>
        /// Applies the flat look used by every button; hover and pressed colours come from the two
        /// helpers below, based on the button's own colours.
        /// </summary>
        private static void StyleButton(Button button, Color background, Color foreground, Color border)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = border;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.MouseOverBackColor = GetButtonHoverColor(background, foreground);
            button.FlatAppearance.MouseDownBackColor = GetButtonPressedColor(background, foreground);
            button.BackColor = background;
            button.ForeColor = foreground;
            button.Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Regular);
            button.Cursor = Cursors.Hand;
            button.Margin = new Padding(4, 5, 4, 5);
        }

        /// <summary>
        /// Known palette colours map to fixed darker shades; the red-text stop style is matched by
        /// its foreground because its background is not unique. Any other background is darkened by
        /// 4 percent.
        /// </summary>
        private static Color GetButtonHoverColor(Color background, Color foreground)
        {
            if (background == Color.FromArgb(37, 99, 235)) return Color.FromArgb(29, 78, 216);
            if (background == Color.FromArgb(16, 146, 96)) return Color.FromArgb(5, 150, 105);
            if (foreground == Color.FromArgb(185, 50, 50)) return Color.FromArgb(254, 226, 226);
            if (background == Color.White) return Color.FromArgb(241, 245, 249);
            if (background == Color.FromArgb(239, 246, 255)) return Color.FromArgb(219, 234, 254);
            return ControlPaint.Dark(background, 0.04F);
        }

        /// <summary>
        /// Same mapping as the hover colours with deeper shades; unknown backgrounds are darkened
        /// by 10 percent.
        /// </summary>
        private static Color GetButtonPressedColor(Color background, Color foreground)
        {
            if (background == Color.FromArgb(37, 99, 235)) return Color.FromArgb(30, 64, 175);
            if (background == Color.FromArgb(16, 146, 96)) return Color.FromArgb(4, 120, 87);
            if (foreground == Color.FromArgb(185, 50, 50)) return Color.FromArgb(254, 202, 202);
            if (background == Color.White) return Color.FromArgb(226, 232, 240);
            if (background == Color.FromArgb(239, 246, 255)) return Color.FromArgb(191, 219, 254);
            return ControlPaint.Dark(background, 0.10F);
        }

        /// <summary>
        /// Builds one row holding a fixed-size, owner-drawn tab control and an 82-pixel column with
        /// the add and remove buttons. The tab control instance and buttons are passed in so the
        /// form keeps references to them.
        /// </summary>
        private TableLayoutPanel CreateTabStrip(TabControl tabs, Button addButton, Button removeButton, string title, Size tabSize)
        {
            var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82));
            tabs.Dock = DockStyle.Fill; tabs.Margin = new Padding(0, 0, 4, 0); tabs.SizeMode = TabSizeMode.Fixed; tabs.ItemSize = tabSize; tabs.Padding = new Point(12, 4);
            tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
            tabs.DrawItem += delegate(object sender, DrawItemEventArgs e)
            {
                // DrawItem can be raised for an index that no longer exists while pages are being
                // cleared or removed.
                if (e.Index < 0 || e.Index >= tabs.TabPages.Count) return;
                bool selected = e.Index == tabs.SelectedIndex;
                Rectangle bounds = e.Bounds; bounds.Inflate(-1, -1);
                Color fill = selected ? Color.FromArgb(37, 99, 235) : Color.White;
                Color textColor = selected ? Color.White : Color.FromArgb(71, 85, 105);
                Color border = selected ? Color.FromArgb(29, 78, 216) : Color.FromArgb(215, 224, 235);
                using (SolidBrush brush = new SolidBrush(fill)) { e.Graphics.FillRectangle(brush, bounds); }
                using (Pen pen = new Pen(border)) { e.Graphics.DrawRectangle(pen, bounds); }
                // The selected tab gets a 2-pixel light strip along its bottom edge; Math.Max
                // keeps the width from going negative on very narrow bounds.
                if (selected) using (SolidBrush accent = new SolidBrush(Color.FromArgb(191, 219, 254))) e.Graphics.FillRectangle(accent, bounds.Left + 1, bounds.Bottom - 3, Math.Max(0, bounds.Width - 2), 2);
                string caption = (selected ? "✓  " : "") + tabs.TabPages[e.Index].Text;
                // A bold font is created only for the selected tab and disposed after drawing; the
                // tab control's own font is shared, so it must not be disposed.
                Font f = selected ? new Font(tabs.Font, FontStyle.Bold) : tabs.Font;
                try
                {
                    TextRenderer.DrawText(e.Graphics, caption, f, bounds, textColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
                }
                finally
                {
                    if (selected) f.Dispose();
                }
            };
            // With owner drawing, a selection change alters how two tabs look, so the whole strip
            // is repainted.
            tabs.SelectedIndexChanged += delegate { tabs.Invalidate(); };
            row.Controls.Add(tabs, 0, 0);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0), Padding = new Padding(0) };
            addButton.Text = "+"; addButton.Size = new Size(36, 28); StyleButton(addButton, Color.FromArgb(239, 246, 255), Color.FromArgb(37, 99, 235), Color.FromArgb(191, 219, 254));
            removeButton.Text = "−"; removeButton.Size = new Size(36, 28); StyleButton(removeButton, Color.White, Color.FromArgb(75, 91, 112), Color.FromArgb(224, 231, 239));
            buttons.Controls.Add(addButton); buttons.Controls.Add(removeButton); row.Controls.Add(buttons, 1, 0);
            // The limit of five named in the tooltip is enforced by AddMainTableGroup,
            // AddSheetGroup and SetTabButtons.
            hints.SetToolTip(addButton, "添加" + title + "（最多 5 个）"); hints.SetToolTip(removeButton, "移除当前" + title);
            return row;
        }

        private string GetMainTableCaption(MainTableGroup group) { return "主表格 " + group.Number; }

        /// <summary>
        /// An unnamed group shows its number only; a named one shows the trimmed name, cut to 12
        /// characters plus an ellipsis, then its number. For example a 15-character name in group 3
        /// shows its first 12 characters, the ellipsis and 3.
        /// </summary>
        private string GetSheetGroupCaption(SheetGroup group)
        {
            if (String.IsNullOrWhiteSpace(group.SheetName)) return "子表格 " + group.Number;
            string name = group.SheetName.Trim();
            if (name.Length > 12) name = name.Substring(0, 12) + "…";
            return name + " · " + group.Number;
        }

        /// <summary>
        /// Only the sheet tabs of the shown main table exist as pages, so a group of another main
        /// table gets its caption when its tabs are rebuilt by ActivateSelectedMainTable.
        /// </summary>
        private void UpdateSheetGroupTabCaption(SheetGroup group)
        {
            foreach (TabPage page in sheetGroupTabs.TabPages)
            {
                if (ReferenceEquals(page.Tag, group)) { page.Text = GetSheetGroupCaption(group); break; }
            }
        }

        /// <summary>
        /// Copies the editors into the active groups. Statuses are taken from the list view rows,
        /// matched by the path kept in each row's Tag, so statuses follow their files after a
        /// reorder; a path with no row yet, such as a newly added file, gets the pending status.
        /// </summary>
        private void SaveActiveSheetGroup()
        {
            // The link is saved even when no sheet group is active, which happens while a sheet
            // tab is being removed.
            if (activeMainTableGroup != null) activeMainTableGroup.Url = sheetUrlInput.Text.Trim();
            if (activeSheetGroup == null) return;
            activeSheetGroup.SheetName = selectedSheet ?? "";
            activeSheetGroup.StartCell = selectedCell ?? "";
            activeSheetGroup.FilePaths.Clear(); activeSheetGroup.FilePaths.AddRange(filePaths);
            activeSheetGroup.TargetCellOverrides.Clear(); activeSheetGroup.TargetCellOverrides.AddRange(targetCellOverrides);
            // Keys are compared ignoring case, matching the duplicate check in AddFilesFromPaths,
            // so one file never appears twice in the queue.
            var visibleStatuses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (ListViewItem item in filesView.Items)
            {
                string path = item.Tag as string;
                if (!String.IsNullOrEmpty(path) && item.SubItems.Count > 3) visibleStatuses[path] = item.SubItems[3].Text;
            }
            activeSheetGroup.RowStatuses.Clear();
            foreach (string path in filePaths)
            {
                activeSheetGroup.RowStatuses.Add(visibleStatuses.ContainsKey(path) ? visibleStatuses[path] : "待上传");
            }
        }

        /// <summary>
        /// Replaces the working lists with copies of the group's data and aligns its statuses to
        /// its file count by padding with pending or trimming from the end. It does not save the
        /// previous group, so callers save first; during a run statuses are written straight into
        /// the group by SetRowState.
        /// </summary>
        private void LoadSheetGroup(SheetGroup group)
        {
            activeSheetGroup = group; filePaths.Clear(); targetCellOverrides.Clear();
            filePaths.AddRange(group.FilePaths); targetCellOverrides.AddRange(group.TargetCellOverrides);
            while (group.RowStatuses.Count < group.FilePaths.Count) group.RowStatuses.Add("待上传");
            while (group.RowStatuses.Count > group.FilePaths.Count) group.RowStatuses.RemoveAt(group.RowStatuses.Count - 1);
            selectedSheet = group.SheetName ?? ""; selectedCell = group.StartCell ?? "";
            // The formatted location is written with applyingLocationText set so the TextChanged
            // handler does not reparse it.
            applyingLocationText = true; startCellInput.Text = FormatLocation(selectedSheet, selectedCell); applyingLocationText = false;
            RefreshQueueView();
            UpdateSheetGroupTabCaption(group);
            // The add and remove buttons depend on the loaded main table's sheet count, so they
            // are refreshed with the current run state.
            SetTabButtons(isRunning);
        }

        /// <summary>
        /// Saves the current sheet, then, if the selected tab holds a different main table,
        /// rebuilds the sheet tabs from that table's data and loads its first sheet.
        /// </summary>
        private void ActivateSelectedMainTable()
        {
            SaveActiveSheetGroup();
            TabPage page = mainTableTabs.SelectedTab;
            if (page == null) return;
            MainTableGroup group = page.Tag as MainTableGroup;
            if (group == null || ReferenceEquals(group, activeMainTableGroup)) return;
            // The active reference changes before the link text is set, because setting the text
            // raises TextChanged, which writes the trimmed text into activeMainTableGroup; in the
            // other order the old group would receive the new link.
            activeMainTableGroup = group;
            sheetUrlInput.Text = group.Url ?? "";
            changingSheetGroup = true;
            sheetGroupTabs.TabPages.Clear();
            foreach (SheetGroup sheet in group.Sheets)
            {
                var sheetPage = new TabPage(GetSheetGroupCaption(sheet)) { Tag = sheet };
                sheetGroupTabs.TabPages.Add(sheetPage);
            }
            // A main table always owns at least one sheet group; this only creates one if the list
            // turned up empty.
            if (sheetGroupTabs.TabPages.Count == 0)
            {
                var first = CreateSheetGroupData();
                group.Sheets.Add(first);
                sheetGroupTabs.TabPages.Add(new TabPage(GetSheetGroupCaption(first)) { Tag = first });
            }
            // Selection changes are made while changingSheetGroup is set, then the first sheet is
            // loaded explicitly.
            sheetGroupTabs.SelectedIndex = 0;
            changingSheetGroup = false;
            LoadSheetGroup(group.Sheets[0]);
        }

        /// <summary>
        /// Saves the shown sheet and loads the one on the selected tab unless it is already active.
        /// </summary>
        private void ActivateSelectedSheetGroup()
        {
            SaveActiveSheetGroup();
            TabPage page = sheetGroupTabs.SelectedTab;
            if (page == null) return;
            SheetGroup group = page.Tag as SheetGroup;
            if (group == null || ReferenceEquals(group, activeSheetGroup)) return;
            LoadSheetGroup(group);
        }

        private SheetGroup CreateSheetGroupData()
        {
            return new SheetGroup { Number = nextSheetGroupNumber++ };
        }

        /// <summary>
        /// Saves the current sheet, creates a table with one empty sheet group, adds and selects
        /// its tab with the change handlers suppressed, then activates it explicitly so activation
        /// runs exactly once.
        /// </summary>
        private void AddMainTableGroup()
        {
            if (mainTableGroups.Count >= 5) { ShowError("最多可以配置 5 个飞书主表格。"); return; }
            SaveActiveSheetGroup();
            var group = new MainTableGroup { Number = nextMainTableNumber++, Url = "" };
            group.Sheets.Add(CreateSheetGroupData());
            mainTableGroups.Add(group);
            var page = new TabPage(GetMainTableCaption(group)) { Tag = group };
            changingSheetGroup = true;
            mainTableTabs.TabPages.Add(page);
            mainTableTabs.SelectedTab = page;
            changingSheetGroup = false;
            ActivateSelectedMainTable();
        }

        /// <summary>
        /// Confirmation is asked only when one of the table's sheets still has queued files. The
        /// previous tab is selected afterwards, or the first one when removing index 0; for example
        /// removing tab 2 selects tab 1.
        /// </summary>
        private void RemoveMainTableGroup()
        {
            if (mainTableGroups.Count <= 1) { ShowError("至少保留一个主表格配置。"); return; }
            SaveActiveSheetGroup();
            if (activeMainTableGroup.Sheets.Any(s => s.FilePaths.Count > 0))
            {
                var confirm = MessageBox.Show(this, "移除当前主表格会同时移除其子表格配置和队列文件。是否继续？", "移除主表格", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (confirm != DialogResult.Yes) return;
            }
            MainTableGroup current = activeMainTableGroup;
            int index = mainTableTabs.SelectedIndex;
            mainTableGroups.Remove(current);
            changingSheetGroup = true;
            mainTableTabs.TabPages.RemoveAt(index);
            mainTableTabs.SelectedIndex = Math.Max(0, index - 1);
            changingSheetGroup = false;
            // Clearing both active references makes ActivateSelectedMainTable skip its save, which
            // would otherwise write the editors into the removed table, and makes its reference
            // check pass so the new selection is loaded.
            activeMainTableGroup = null; activeSheetGroup = null;
            ActivateSelectedMainTable();
        }

        /// <summary>
        /// Same pattern as AddMainTableGroup within the active main table: limit of five, save, add
        /// and select the tab silently, then load the new group.
        /// </summary>
        private void AddSheetGroup()
        {
            if (activeMainTableGroup == null) return;
            if (activeMainTableGroup.Sheets.Count >= 5) { ShowError("每个主表格最多可以配置 5 个子表格。"); return; }
            SaveActiveSheetGroup();
            var group = CreateSheetGroupData();
            activeMainTableGroup.Sheets.Add(group);
            var page = new TabPage(GetSheetGroupCaption(group)) { Tag = group };
            changingSheetGroup = true;
            sheetGroupTabs.TabPages.Add(page);
            sheetGroupTabs.SelectedTab = page;
            changingSheetGroup = false;
            LoadSheetGroup(group);
        }

        /// <summary>
        /// Keeps at least one sheet per main table and confirms only when the sheet has queued
        /// files. After removal the previous sheet tab is selected and, with activeSheetGroup
        /// cleared, ActivateSelectedSheetGroup loads it without saving into the removed group.
        /// </summary>
        private void RemoveSheetGroup()
        {
            if (activeMainTableGroup == null || activeMainTableGroup.Sheets.Count <= 1) { ShowError("每个主表格至少保留一个子表格配置。"); return; }
            SaveActiveSheetGroup();
            if (activeSheetGroup.FilePaths.Count > 0)
            {
                var confirm = MessageBox.Show(this, "移除当前子表格会同时移除它的队列文件。是否继续？", "移除子表格", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (confirm != DialogResult.Yes) return;
            }
            int index = sheetGroupTabs.SelectedIndex;
            activeMainTableGroup.Sheets.Remove(activeSheetGroup);
            changingSheetGroup = true;
            sheetGroupTabs.TabPages.RemoveAt(index);
            sheetGroupTabs.SelectedIndex = Math.Max(0, index - 1);
            changingSheetGroup = false;
            activeSheetGroup = null;
            ActivateSelectedSheetGroup();
        }

        private void WireEvents()
        {
            openBrowserButton.Click += delegate { OpenBrowser(); };
            chooseBrowserButton.Click += delegate { ChooseBrowser(); };
            restoreChromeButton.Click += delegate { RestoreChromeBrowser(); };
            // Tab changes made by code are ignored here because they run with changingSheetGroup
            // set and activate explicitly afterwards.
            mainTableTabs.SelectedIndexChanged += delegate { if (!changingSheetGroup) ActivateSelectedMainTable(); };
            sheetGroupTabs.SelectedIndexChanged += delegate { if (!changingSheetGroup) ActivateSelectedSheetGroup(); };
            addMainTableButton.Click += delegate { AddMainTableGroup(); };
            removeMainTableButton.Click += delegate { RemoveMainTableGroup(); };
            addSheetGroupButton.Click += delegate { AddSheetGroup(); };
            removeSheetGroupButton.Click += delegate { RemoveSheetGroup(); };
            // The link is stored on every keystroke, trimmed, in the active main table.
            sheetUrlInput.TextChanged += delegate { if (activeMainTableGroup != null) activeMainTableGroup.Url = sheetUrlInput.Text.Trim(); };
            // Parses typed locations. An invalid entry clears selectedCell, so automatic targets
            // show the placeholder; a sheet prefix replaces selectedSheet only when present and
            // different. For example Data!b3 sets sheet Data and cell B3, then typing C5 keeps
            // sheet Data with cell C5. The view refreshes only when sheet or cell changed.
            startCellInput.TextChanged += delegate
            {
                if (applyingLocationText) return;
                string parsedSheet;
                string parsedCell;
                bool validLocation = TryParseLocation(startCellInput.Text, out parsedSheet, out parsedCell);
                if (!validLocation) parsedCell = null;
                bool changedLocation = !String.Equals(selectedCell, parsedCell, StringComparison.OrdinalIgnoreCase);
                selectedCell = parsedCell;
                if (validLocation && !String.IsNullOrEmpty(parsedSheet) && !String.Equals(selectedSheet, parsedSheet, StringComparison.OrdinalIgnoreCase))
                {
                    selectedSheet = parsedSheet;
                    changedLocation = true;
                }
                if (activeSheetGroup != null) { activeSheetGroup.SheetName = selectedSheet ?? ""; activeSheetGroup.StartCell = selectedCell ?? ""; UpdateSheetGroupTabCaption(activeSheetGroup); }
                if (changedLocation) RefreshQueueView();
            };
            readCellButton.Click += delegate { ReadSelectedCell(); };
            addFilesButton.Click += delegate { AddFiles(); };
            filesView.DragEnter += HandleFileDragEnter;
            filesView.DragLeave += HandleFileDragLeave;
            filesView.DragDrop += HandleFileDragDrop;
            dropPanel.DragEnter += HandleFileDragEnter;
            dropPanel.DragLeave += HandleFileDragLeave;
            dropPanel.DragDrop += HandleFileDragDrop;
            dropHint.DragEnter += HandleFileDragEnter;
            dropHint.DragLeave += HandleFileDragLeave;
            dropHint.DragDrop += HandleFileDragDrop;
            // A right click on an unselected row moves the selection to it before the context menu
            // opens on mouse up; a click on empty space leaves the selection alone.
            filesView.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Right) return;
                ListViewItem clicked = filesView.GetItemAt(e.X, e.Y);
                if (clicked == null) return;
                if (!clicked.Selected)
                {
                    foreach (ListViewItem item in filesView.SelectedItems) item.Selected = false;
                    clicked.Selected = true;
                }
            };
            setTargetMenuItem.Click += delegate { SetSelectedTargetCell(); };
            useCurrentCellMenuItem.Click += delegate { SetSelectedTargetToCurrentCell(); };
            resetTargetMenuItem.Click += delegate { ResetSelectedTargetCell(); };
            removeQueueMenuItem.Click += delegate { RemoveSelectedFile(); };
            showQueueMenuItem.Click += delegate { ShowSelectedFileInExplorer(); };
            moveUpMenuItem.Click += delegate { MoveSelectedFile(-1); };
            moveDownMenuItem.Click += delegate { MoveSelectedFile(1); };
            clearQueueMenuItem.Click += delegate { ClearQueue(); };
            assignCurrentCellButton.Click += delegate { SetSelectedTargetToCurrentCell(); };
            upButton.Click += delegate { MoveSelectedFile(-1); };
            downButton.Click += delegate { MoveSelectedFile(1); };
            startButton.Click += delegate { RunQueueBackground(false); };
            batchUploadButton.Click += delegate { RunQueueBackground(true); };
            direction.SelectedIndexChanged += delegate { RefreshQueueView(); };
            // The next four handlers only set flags and status text; the upload loop and its wait
            // loops read the flags while pumping messages.
            pauseButton.Click += delegate { pauseRequested = true; UpdateStatus("已请求暂停；当前文件会等到安全节点后暂停。", 0); };
            resumeButton.Click += delegate { pauseRequested = false; UpdateStatus("继续上传。", 0); };
            stopButton.Click += delegate { stopRequested = true; pauseRequested = false; UpdateStatus("正在停止队列…", 0); };
            // Confirming completion also clears pause, so the loop waiting for manual confirmation
            // exits and sees manualCompleteRequested.
            markCompleteButton.Click += delegate { manualCompleteRequested = true; pauseRequested = false; UpdateStatus("已收到完成确认。", 100); };
        }

        /// <summary>
        /// Makes the browser show the active table's link first, so the selection is read from the
        /// configured table, then reads the selected cell and the sheet name; both are required
        /// before the group's location is changed.
        /// </summary>
        private void ReadSelectedCell()
        {
            try
            {
                if (browser == null || !browser.IsOpen) { ShowError("请先点“打开专用浏览器”，完成飞书登录并打开表格。"); return; }
                if (activeMainTableGroup != null && !String.IsNullOrWhiteSpace(activeMainTableGroup.Url)) browser.NavigateTo(activeMainTableGroup.Url);
                string value = browser.ReadSelectedCell();
                if (String.IsNullOrEmpty(value)) { ShowError("没有读到当前单元格地址。请在助手打开的飞书表格中点选单元格后重试，也可以直接输入单元格地址。"); return; }
                string sheet = browser.ReadSelectedSheetName();
                if (String.IsNullOrWhiteSpace(sheet))
                {
                    ShowError("已读到单元格 " + value + "，但无法识别当前子表格名称。请确认工作表标签已加载；也可在位置框输入 子表格名!" + value + "。");
                    return;
                }
                selectedSheet = sheet; selectedCell = value;
                if (activeSheetGroup != null) { activeSheetGroup.SheetName = sheet; activeSheetGroup.StartCell = value; UpdateSheetGroupTabCaption(activeSheetGroup); }
                applyingLocationText = true; startCellInput.Text = FormatLocation(sheet, value); applyingLocationText = false;
                RefreshQueueView();
                UpdateStatus("已读取子表格 " + sheet + "，起始格 " + value + "。", 0);
            }
            catch (Exception ex) { ShowError("读取单元格失败：" + ex.Message); }
        }

        /// <summary>
        /// The browser object is created lazily with the configured path, null meaning automatic
        /// choice, and is reused for later opens until a browser change disposes it.
        /// </summary>
        private void OpenBrowser()
        {
            try
            {
                if (String.IsNullOrWhiteSpace(sheetUrlInput.Text)) { ShowError("请先粘贴要打开的飞书表格链接。"); sheetUrlInput.Focus(); return; }
                if (browser == null) browser = new BackgroundFeishuBrowser(configuredBrowserPath);
                browser.Open(sheetUrlInput.Text.Trim());
                string message = configuredBrowserPath == null ? "已自动选择浏览器" : "已打开浏览器：" + Path.GetFileName(configuredBrowserPath); UpdateStatus(message + "。在此主表格链接对应的飞书页面选择子表格和单元格。", 0);
                MessageBox.Show(this, "浏览器已打开。首次使用请在该窗口登录飞书；登录状态会保存在助手专用配置中。\r\n\r\n在表格中选择要配置的子表格和起始格，回到助手点“读取飞书选区”。批量上传时助手会按配置切换主表格和子表格，不占用系统鼠标和键盘。", "后台浏览器已启动", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { ShowError("打开专用浏览器失败：" + ex.Message); }
        }

        /// <summary>
        /// Disposes an existing browser object, after confirmation if its window is open, so the
        /// next OpenBrowser creates one for the new executable. The choice is persisted; if saving
        /// fails the path is still used for this session.
        /// </summary>
        private void ChooseBrowser()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "选择 Chrome、Edge 或其他 Chromium 浏览器程序";
                dialog.Filter = "浏览器程序 (*.exe)|*.exe|所有文件 (*.*)|*.*";
                dialog.Multiselect = false;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string path = Path.GetFullPath(dialog.FileName);
                if (!File.Exists(path)) { ShowError("找不到所选浏览器程序。"); return; }
                if (browser != null)
                {
                    if (browser.IsOpen)
                    {
                        DialogResult confirm = MessageBox.Show(this,
                            "更换浏览器会关闭助手打开的浏览器窗口。是否继续？",
                            "更换浏览器", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (confirm != DialogResult.Yes) return;
                    }
                    try { browser.Dispose(); } catch { }
                    browser = null;
                }
                configuredBrowserPath = path;
                try
                {
                    string folder = Path.GetDirectoryName(browserPathSettingsFile);
                    if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                    File.WriteAllText(browserPathSettingsFile, configuredBrowserPath, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    ShowError("浏览器已选择，但保存设置失败：" + ex.Message);
                    return;
                }
                UpdateStatus("已选择浏览器：" + Path.GetFileName(configuredBrowserPath), 0);
            }
        }

        /// <summary>
        /// FindChromePath reports a missing install by throwing, and its message is shown as is.
        /// Otherwise it follows the same dispose-and-persist steps as ChooseBrowser.
        /// </summary>
        private void RestoreChromeBrowser()
        {
            string chromePath;
            try { chromePath = BackgroundFeishuBrowser.FindChromePath(); }
            catch (Exception ex) { ShowError(ex.Message); return; }

            if (browser != null && browser.IsOpen)
            {
                DialogResult confirm = MessageBox.Show(this,
                    "恢复默认浏览器会关闭助手打开的浏览器窗口。是否继续？",
                    "恢复 Chrome", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (confirm != DialogResult.Yes) return;
            }
            if (browser != null)
            {
                try { browser.Dispose(); } catch { }
                browser = null;
            }
            configuredBrowserPath = chromePath;
            try
            {
                string folder = Path.GetDirectoryName(browserPathSettingsFile);
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                File.WriteAllText(browserPathSettingsFile, configuredBrowserPath, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                ShowError("已切回 Chrome，但无法保存此设置：" + ex.Message);
                return;
            }
            UpdateStatus("默认浏览器已恢复为 Google Chrome。", 0);
        }

        /// <summary>
        /// The dialog filter only narrows what is shown; AddFilesFromPaths accepts any existing
        /// file.
        /// </summary>
        private void AddFiles()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "选择要上传的文件（可多选）";
                dialog.Multiselect = true;
                dialog.Filter = "视频和文件|*.mp4;*.mov;*.mkv;*.avi;*.wmv;*.webm;*.m4v;*.flv;*.ts;*.mpg;*.mpeg;*.pdf;*.zip;*.rar;*.7z;*.doc;*.docx;*.xls;*.xlsx;*.ppt;*.pptx|所有文件|*.*";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                AddFilesFromPaths(dialog.FileNames);
            }
        }

        /// <summary>
        /// Copy is allowed only while idle and only for file-list drags; other drags show the
        /// no-drop cursor and leave the highlight off.
        /// </summary>
        private void HandleFileDragEnter(object sender, DragEventArgs e)
        {
            e.Effect = isRunning || e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.None
                : DragDropEffects.Copy;
            if (e.Effect == DragDropEffects.Copy) SetDropTargetActive(true);
        }

        private void HandleFileDragLeave(object sender, EventArgs e)
        {
            SetDropTargetActive(false);
        }

        /// <summary>
        /// The drop handler repeats the idle check, then resets the highlight before adding the
        /// paths.
        /// </summary>
        private void HandleFileDragDrop(object sender, DragEventArgs e)
        {
            if (isRunning)
            {
                UpdateStatus("上传过程中不能修改队列；完成或停止后再拖入文件。", 0);
                return;
            }
            string[] droppedPaths = e.Data == null
                ? null
                : e.Data.GetData(DataFormats.FileDrop) as string[];
            SetDropTargetActive(false);
            AddFilesFromPaths(droppedPaths);
        }

        private void SetDropTargetActive(bool active)
        {
            dropPanel.BackColor = active ? Color.FromArgb(224, 238, 255) : Color.FromArgb(247, 250, 255);
            dropHint.ForeColor = active ? Color.FromArgb(37, 99, 235) : Color.FromArgb(79, 108, 145);
        }

        /// <summary>
        /// Each path is made absolute; blank, unresolvable and non-existent paths are skipped, as
        /// are folders since File.Exists is false for them, and paths already queued, compared
        /// ignoring case. New files keep their given order and get an empty override. The save and
        /// refresh run even when nothing was added.
        /// </summary>
        private void AddFilesFromPaths(IEnumerable<string> paths)
        {
            int added = 0;
            if (paths != null)
            {
                foreach (string rawPath in paths)
                {
                    if (String.IsNullOrWhiteSpace(rawPath)) continue;
                    string path;
                    try { path = Path.GetFullPath(rawPath); }
                    catch { continue; }
                    if (!File.Exists(path)) continue;
                    if (filePaths.Contains(path, StringComparer.OrdinalIgnoreCase)) continue;
                    filePaths.Add(path);
                    targetCellOverrides.Add("");
                    added++;
                }
            }
            SaveActiveSheetGroup();
            RefreshQueueView();
            UpdateStatus(added > 0 ? "已按拖入顺序加入 " + added + " 个文件。" : "没有新增文件（文件可能已在队列中，或拖入的不是文件）。", 0);
        }

        /// <summary>
        /// The status entry at the same index is removed too, keeping the three lists aligned
        /// before the save and refresh.
        /// </summary>
        private void RemoveSelectedFile()
        {
            if (isRunning || filesView.SelectedIndices.Count == 0) return;
            int index = filesView.SelectedIndices[0];
            filePaths.RemoveAt(index);
            targetCellOverrides.RemoveAt(index);
            if (activeSheetGroup.RowStatuses.Count > index) activeSheetGroup.RowStatuses.RemoveAt(index);
            SaveActiveSheetGroup();
            RefreshQueueView();
        }

        /// <summary>
        /// The dialog is pre-filled with the row's current target, or left blank when it has none;
        /// the entry is uppercased and validated by AssignTargetCell.
        /// </summary>
        private void SetSelectedTargetCell()
        {
            if (isRunning || filesView.SelectedIndices.Count == 0) return;
            int index = filesView.SelectedIndices[0];
            string current = GetTargetCell(index);
            using (var dialog = new Form())
            {
                dialog.Text = "指定目标单元格"; dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog; dialog.MinimizeBox = false; dialog.MaximizeBox = false;
                dialog.ClientSize = new Size(360, 142); dialog.Font = Font;
                var label = new Label { Text = "此文件要上传到哪个单元格？例如 F12", Location = new Point(16, 16), AutoSize = true, ForeColor = Color.FromArgb(48, 66, 90) };
                var input = new TextBox { Location = new Point(18, 48), Size = new Size(324, 26), Text = current == "—" ? "" : current, CharacterCasing = CharacterCasing.Upper };
                var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(166, 94), Size = new Size(82, 30) };
                var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(260, 94), Size = new Size(82, 30) };
                StyleButton(ok, Color.FromArgb(37, 99, 235), Color.White, Color.FromArgb(37, 99, 235));
                StyleButton(cancel, Color.White, Color.FromArgb(48, 66, 90), Color.FromArgb(215, 224, 235));
                dialog.Controls.Add(label); dialog.Controls.Add(input); dialog.Controls.Add(ok); dialog.Controls.Add(cancel);
                dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string address = input.Text.Trim().ToUpperInvariant();
                AssignTargetCell(index, address);
            }
        }

        /// <summary>
        /// Reads the cell selected in the browser and binds the selected row to it. The browser's
        /// current sheet becomes the group's sheet, which applies to every row of the group because
        /// a group has a single sheet name.
        /// </summary>
        private void SetSelectedTargetToCurrentCell()
        {
            if (isRunning || filesView.SelectedIndices.Count == 0) return;
            if (browser == null || !browser.IsOpen) { ShowError("请先打开专用浏览器，并在飞书表格中点选目标单元格。"); return; }
            try
            {
                if (activeMainTableGroup != null && !String.IsNullOrWhiteSpace(activeMainTableGroup.Url)) browser.NavigateTo(activeMainTableGroup.Url);
                string address = browser.ReadSelectedCell();
                if (String.IsNullOrEmpty(address)) { ShowError("没有读到飞书当前单元格。请先在表格中点一下目标格，再绑定视频。"); return; }
                string sheet = browser.ReadSelectedSheetName();
                if (String.IsNullOrWhiteSpace(sheet)) { ShowError("无法识别当前子表格。请先点“读取飞书选区”，或确认飞书表格标签已加载。"); return; }
                selectedSheet = sheet; if (activeSheetGroup != null) activeSheetGroup.SheetName = sheet; UpdateSheetGroupTabCaption(activeSheetGroup);
                AssignTargetCell(filesView.SelectedIndices[0], address);
            }
            catch (Exception ex) { ShowError("绑定飞书当前格失败：" + ex.Message); }
        }

        /// <summary>
        /// Accepts one to three letters followed by a row number without leading zero, so F12 and
        /// AA5 pass while F0 or F012 fail. The override is written before the conflict scan so
        /// GetTargetCell sees it, and restored if any other row, overridden or computed, resolves
        /// to the same cell. For example with start F6 downward, row index 1 computes F7, so
        /// assigning F7 to index 0 is refused.
        /// </summary>
        private void AssignTargetCell(int index, string address)
        {
            address = (address ?? "").Trim().ToUpperInvariant();
            if (!Regex.IsMatch(address, "^[A-Z]{1,3}[1-9][0-9]*$")) { ShowError("单元格地址格式不正确。请填写例如 F12、AA5。"); return; }
            if (index < 0 || index >= filePaths.Count) return;
            string oldOverride = targetCellOverrides[index];
            targetCellOverrides[index] = address;
            for (int i = 0; i < filePaths.Count; i++)
            {
                if (i == index) continue;
                string other = GetTargetCell(i);
                if (other != "—" && String.Equals(other, address, StringComparison.OrdinalIgnoreCase))
                {
                    targetCellOverrides[index] = oldOverride;
                    ShowError("队列中已有另一个文件指向 " + address + "。请为每个文件指定不同的目标格。");
                    return;
                }
            }
            RefreshQueueView();
            SaveActiveSheetGroup();
            SelectQueueRow(index);
            UpdateStatus("已将 " + Path.GetFileName(filePaths[index]) + " 绑定到 " + FormatLocation(selectedSheet, address) + "。", 0);
        }

        /// <summary>
        /// Clearing the override returns the row to its computed position from the start cell and
        /// direction.
        /// </summary>
        private void ResetSelectedTargetCell()
        {
            if (isRunning || filesView.SelectedIndices.Count == 0) return;
            int index = filesView.SelectedIndices[0];
            targetCellOverrides[index] = "";
            SaveActiveSheetGroup();
            RefreshQueueView();
            SelectQueueRow(index);
            UpdateStatus("已恢复按起始格和排列方向自动定位。", 0);
        }

        private void SelectQueueRow(int index)
        {
            if (index < 0 || index >= filesView.Items.Count) return;
            filesView.Items[index].Selected = true;
            filesView.Items[index].EnsureVisible();
        }

        /// <summary>
        /// Opens an explorer window with the file selected; the path is quoted so spaces survive.
        /// </summary>
        private void ShowSelectedFileInExplorer()
        {
            if (filesView.SelectedIndices.Count == 0) return;
            string path = filePaths[filesView.SelectedIndices[0]];
            if (!File.Exists(path)) { UpdateStatus("找不到这个文件：" + Path.GetFileName(path), 0); return; }
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
        }

        /// <summary>
        /// Clears all three lists after confirmation; the other sheet groups are untouched.
        /// </summary>
        private void ClearQueue()
        {
            if (isRunning || filePaths.Count == 0) return;
            DialogResult confirm = MessageBox.Show(this,
                "确定清空队列中的 " + filePaths.Count + " 个文件吗？",
                "清空上传队列", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;
            filePaths.Clear();
            targetCellOverrides.Clear();
            activeSheetGroup.RowStatuses.Clear();
            SaveActiveSheetGroup();
            RefreshQueueView();
            UpdateStatus("上传队列已清空。", 0);
        }

        /// <summary>
        /// Swaps the row with its neighbour in all three lists; the status swap is guarded in case
        /// the status list is shorter. The moved row is reselected so repeated clicks keep moving
        /// the same file.
        /// </summary>
        private void MoveSelectedFile(int delta)
        {
            if (isRunning || filesView.SelectedIndices.Count == 0) return;
            int index = filesView.SelectedIndices[0];
            int next = index + delta;
            if (next < 0 || next >= filePaths.Count) return;
            string value = filePaths[index]; filePaths[index] = filePaths[next]; filePaths[next] = value;
            value = targetCellOverrides[index]; targetCellOverrides[index] = targetCellOverrides[next]; targetCellOverrides[next] = value;
            if (activeSheetGroup.RowStatuses.Count > Math.Max(index, next))
            {
                value = activeSheetGroup.RowStatuses[index]; activeSheetGroup.RowStatuses[index] = activeSheetGroup.RowStatuses[next]; activeSheetGroup.RowStatuses[next] = value;
            }
            SaveActiveSheetGroup();
            RefreshQueueView();
            filesView.Items[next].Selected = true;
            filesView.Items[next].EnsureVisible();
        }

        /// <summary>
        /// Rebuilds every row from the working lists, aligning the group's statuses to the file
        /// count first. Each row stores its path in Tag for SaveActiveSheetGroup. While idle the
        /// total progress resets to the queue size; during a run the upload loop owns those
        /// controls.
        /// </summary>
        private void RefreshQueueView()
        {
            filesView.BeginUpdate();
            filesView.Items.Clear();
            if (activeSheetGroup != null)
            {
                while (activeSheetGroup.RowStatuses.Count < filePaths.Count) activeSheetGroup.RowStatuses.Add("待上传");
                while (activeSheetGroup.RowStatuses.Count > filePaths.Count) activeSheetGroup.RowStatuses.RemoveAt(activeSheetGroup.RowStatuses.Count - 1);
            }
            for (int i = 0; i < filePaths.Count; i++)
            {
                string cell = GetTargetLocation(i);
                if (!String.IsNullOrEmpty(targetCellOverrides[i])) cell += " (指定)";
                var item = new ListViewItem((i + 1).ToString());
                item.SubItems.Add(cell);
                item.SubItems.Add(Path.GetFileName(filePaths[i]));
                item.SubItems.Add(activeSheetGroup != null ? activeSheetGroup.RowStatuses[i] : "待上传");
                item.Tag = filePaths[i];
                filesView.Items.Add(item);
            }
            filesView.EndUpdate();
            if (!isRunning)
            {
                totalStatus.Text = "总进度：0 / " + filePaths.Count;
                totalProgress.Maximum = Math.Max(1, filePaths.Count);
                totalProgress.Value = 0;
            }
        }

        /// <summary>
        /// An override wins; otherwise the cell is the start cell offset by the row index, down
        /// rows or across columns. For example start F6 gives F8 for index 2 downward and H6
        /// rightward. The placeholder dash means no target can be computed.
        /// </summary>
        private string GetTargetCell(int index)
        {
            if (index < 0 || index >= filePaths.Count) return "—";
            if (!String.IsNullOrEmpty(targetCellOverrides[index])) return targetCellOverrides[index];
            if (String.IsNullOrEmpty(selectedCell)) return "—";
            return OffsetCell(selectedCell, index, direction.SelectedIndex == 1);
        }

        private string GetTargetLocation(int index)
        {
            string cell = GetTargetCell(index);
            return cell == "—" ? cell : FormatLocation(selectedSheet, cell);
        }

        /// <summary>
        /// Same rule as GetTargetCell but on a stored group, so one not currently shown can be
        /// resolved. The override list is bounds-checked because stored lists may be shorter. The
        /// direction comes from the single shared combo box, so it applies to every group.
        /// </summary>
        private string GetCellForGroup(SheetGroup group, int index)
        {
            if (index < 0 || index >= group.FilePaths.Count) return "—";
            if (index < group.TargetCellOverrides.Count && !String.IsNullOrEmpty(group.TargetCellOverrides[index])) return group.TargetCellOverrides[index];
            if (String.IsNullOrEmpty(group.StartCell)) return "—";
            return OffsetCell(group.StartCell, index, direction.SelectedIndex == 1);
        }

        /// <summary>
        /// Saves the shown sheet, then walks main tables in list order and their sheets in order,
        /// or only the active sheet when allGroups is false. Any problem shows an error and returns
        /// null; an empty list also shows an error. A table without a link is skipped only when
        /// none of its sheets have files.
        /// </summary>
        private List<UploadJob> BuildUploadJobs(bool allGroups)
        {
            SaveActiveSheetGroup();
            var jobs = new List<UploadJob>();
            var seenTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            IEnumerable<MainTableGroup> sourceGroups = allGroups ? mainTableGroups : (activeMainTableGroup == null
                ? new List<MainTableGroup>() : new List<MainTableGroup> { activeMainTableGroup });
            foreach (MainTableGroup main in sourceGroups)
            {
                if (String.IsNullOrWhiteSpace(main.Url))
                {
                    bool hasQueuedFiles = main.Sheets.Any(s => s.FilePaths.Count > 0);
                    if (hasQueuedFiles)
                    {
                        ShowError(GetMainTableCaption(main) + "还没有填写飞书表格链接。");
                        return null;
                    }
                    continue;
                }
                foreach (SheetGroup sheet in main.Sheets)
                {
                    if (!allGroups && !ReferenceEquals(sheet, activeSheetGroup)) continue;
                    // Sheets without files are skipped before the name check, so an unconfigured
                    // empty tab does not block a batch.
                    if (sheet.FilePaths.Count == 0) continue;
                    if (String.IsNullOrWhiteSpace(sheet.SheetName))
                    {
                        ShowError(GetSheetGroupCaption(sheet) + "尚未关联飞书子表格。切换到该页，在飞书里选择子表格和起始格后点“读取飞书选区”。");
                        return null;
                    }
                    for (int i = 0; i < sheet.FilePaths.Count; i++)
                    {
                        string cell = GetCellForGroup(sheet, i);
                        if (cell == "—") { ShowError(GetSheetGroupCaption(sheet) + "里的文件还没有目标格。请读取起始格，或右键文件指定目标格。"); return null; }
                        // Targets are keyed by lowercased link, sheet name and cell, so two files
                        // anywhere in the run aiming at the same cell are refused before anything
                        // is uploaded.
                        string targetKey = main.Url.Trim().ToLowerInvariant() + "\n" + sheet.SheetName.Trim() + "\n" + cell;
                        if (!seenTargets.Add(targetKey)) { ShowError("上传队列中有多个文件指向 " + FormatLocation(sheet.SheetName, cell) + "。请调整目标位置，避免覆盖。"); return null; }
                        jobs.Add(new UploadJob { MainTable = main, SheetGroup = sheet, RowIndex = i, FilePath = sheet.FilePaths[i], Cell = cell });
                    }
                }
            }
            if (jobs.Count == 0) ShowError(allGroups ? "请至少在一个子表格页添加视频。" : "请先在当前子表格页添加视频。");
            return jobs;
        }

        /// <summary>
        /// Switches the visible tabs to the job's group so SetRowState updates the rows of the
        /// right queue. Selection changes run with changingSheetGroup set, followed by explicit
        /// activation or loading.
        /// </summary>
        private void ShowUploadGroup(MainTableGroup main, SheetGroup sheet)
        {
            if (!ReferenceEquals(activeMainTableGroup, main))
            {
                TabPage mainPage = mainTableTabs.TabPages.Cast<TabPage>().FirstOrDefault(p => ReferenceEquals(p.Tag, main));
                if (mainPage != null)
                {
                    changingSheetGroup = true; mainTableTabs.SelectedTab = mainPage; changingSheetGroup = false;
                    ActivateSelectedMainTable();
                }
            }
            if (!ReferenceEquals(activeSheetGroup, sheet))
            {
                TabPage sheetPage = sheetGroupTabs.TabPages.Cast<TabPage>().FirstOrDefault(p => ReferenceEquals(p.Tag, sheet));
                if (sheetPage != null)
                {
                    changingSheetGroup = true; sheetGroupTabs.SelectedTab = sheetPage; changingSheetGroup = false;
                    LoadSheetGroup(sheet);
                }
            }
        }

        /// <summary>
        /// Runs the whole queue on the UI thread. UpdateStatus, WaitIfPaused and
        /// WaitForBrowserUpload pump messages, so the run buttons, timers and workers keep working,
        /// and every other editor is disabled by SetRunningControls to keep the lists fixed while
        /// jobs reference them.
        /// </summary>
        private void RunQueueBackground(bool allGroups)
        {
            if (isRunning) return;
            UpdateStatus(allGroups ? "正在检查所有表格的上传任务…" : "正在检查当前子表格的上传任务…", 0);
            List<UploadJob> jobs;
            try { jobs = BuildUploadJobs(allGroups); }
            catch (Exception ex) { UpdateStatus("无法开始处理：" + ex.Message, 0); ShowError("检查上传任务失败：" + ex.Message); return; }
            // A null list means an error was already shown; an empty list has also been reported.
            if (jobs == null || jobs.Count == 0) return;
            if (browser == null || !browser.IsOpen)
            {
                UpdateStatus("还没有打开并登录飞书浏览器。", 0);
                ShowError("请先打开专用浏览器并登录飞书，再开始上传。");
                return;
            }
            // Flags from an earlier run or a failed authorization check are cleared here, so a
            // stop from the previous run does not end this one.
            isRunning = true; pauseRequested = false; stopRequested = false;
            SetRunningControls(true);
            totalProgress.Maximum = Math.Max(1, jobs.Count);
            totalProgress.Value = 0;
            totalStatus.Text = "总进度：0 / " + jobs.Count;
            int completed = 0;
            UploadJob activeJob = null;
            UpdateStatus("上传队列已启动，正在连接飞书…", 0);
            try
            {
                MainTableGroup lastMain = null;
                for (int index = 0; index < jobs.Count && !stopRequested; index++)
                {
                    WaitIfPaused();
                    if (stopRequested) break;
                    UploadJob job = jobs[index];
                    activeJob = job;
                    ShowUploadGroup(job.MainTable, job.SheetGroup);
                    // Jobs of one main table are consecutive because BuildUploadJobs walks tables
                    // in order, so navigation happens once per table; the sheet is selected again
                    // for every job.
                    if (!ReferenceEquals(lastMain, job.MainTable))
                    {
                        UpdateStatus("正在打开 " + GetMainTableCaption(job.MainTable) + "…", 0);
                        browser.NavigateTo(job.MainTable.Url);
                        lastMain = job.MainTable;
                    }
                    UpdateStatus("正在切换到“" + job.SheetGroup.SheetName + "”…", 0);
                    browser.SelectSheet(job.SheetGroup.SheetName);
                    string path = job.FilePath;
                    string cell = job.Cell;
                    string locationLabel = FormatLocation(job.SheetGroup.SheetName, cell);
                    string filename = Path.GetFileName(path);
                    currentProgress.Value = 0;
                    SetRowState(job.RowIndex, locationLabel, "准备上传");
                    UpdateStatus("后台定位到 " + locationLabel + "：" + filename, 0);
                    browser.SelectCell(cell);
                    // Occurrences of the file name on the page before uploading; success is judged
                    // later by this count rising, which works even when the cell already shows
                    // attachments.
                    int beforeCount = browser.CountFileName(filename);
                    bool uploadFinished = false;
                    bool skippedExisting = false;
                    while (!uploadFinished && !skippedExisting && !stopRequested)
                    {
                        WaitIfPaused();
                        if (stopRequested) break;
                        // A confirmation left over from an earlier file must not complete this
                        // one.
                        manualCompleteRequested = false;
                        SetRowState(job.RowIndex, locationLabel, "后台选择文件");
                        UpdateStatus("正在打开飞书附件选择入口：" + filename, 0);
                        browser.UploadFile(path);
                        UpdateStatus("文件已交给飞书页面，等待上传进度：" + filename, 0);
                        // Each wait is capped at 3 600 000 ms, one hour.
                        UploadSnapshot snapshot = WaitForBrowserUpload(filename, beforeCount, 3600000);
                        if (snapshot.OverwritePrompt)
                        {
                            // Policy index 0 skips, 1 replaces and 2 stops. The page prompt is
                            // confirmed only for replace and dismissed otherwise; after a
                            // confirmed replacement the wait restarts with the same baseline
                            // count.
                            ExistingCellChoice choice = existingPolicy.SelectedIndex == 1 ? ExistingCellChoice.Replace : existingPolicy.SelectedIndex == 2 ? ExistingCellChoice.Stop : ExistingCellChoice.Skip;
                            browser.ClickPageButton(choice == ExistingCellChoice.Replace ? "确认" : "取消");
                            if (choice == ExistingCellChoice.Skip) { SetRowState(job.RowIndex, locationLabel, "跳过已有附件"); skippedExisting = true; break; }
                            if (choice == ExistingCellChoice.Stop) { stopRequested = true; break; }
                            SetRowState(job.RowIndex, locationLabel, "已确认替换，后台上传中");
                            snapshot = WaitForBrowserUpload(filename, beforeCount, 3600000);
                        }
                        if (snapshot.Failure)
                        {
                            SetRowState(job.RowIndex, locationLabel, "上传失败，队列已停止");
                            UpdateStatus("飞书页面显示上传错误；队列已停止，请检查页面后处理此文件。", 0);
                            stopRequested = true;
                            break;
                        }
                        // Neither a higher name count nor a user confirmation means success could
                        // not be seen, so the queue pauses itself. Resume polls the page again,
                        // stop ends the run, and confirming marks the file finished.
                        if (snapshot.FileNameCount <= beforeCount && !snapshot.UserConfirmedComplete)
                        {
                            SetRowState(job.RowIndex, locationLabel, "等待手动确认");
                            while (!uploadFinished && !stopRequested)
                            {
                                UpdateStatus("暂时无法确认飞书页面的上传状态。队列已暂停；检查浏览器页面后点“手动确认”、“继续”或“停止”。", 0);
                                pauseRequested = true;
                                while (pauseRequested && !stopRequested) { Application.DoEvents(); System.Threading.Thread.Sleep(100); }
                                if (stopRequested) break;
                                if (manualCompleteRequested) { manualCompleteRequested = false; uploadFinished = true; break; }
                                snapshot = WaitForBrowserUpload(filename, beforeCount, 3600000);
                                if (snapshot.OverwritePrompt) { UpdateStatus("上传状态仍有覆盖提示，请处理浏览器页面后再继续。", 0); continue; }
                                if (snapshot.Failure) { SetRowState(job.RowIndex, locationLabel, "上传失败，队列已停止"); UpdateStatus("飞书页面显示上传错误；队列已停止，请检查页面后处理此文件。", 0); stopRequested = true; break; }
                                if (snapshot.UserConfirmedComplete || snapshot.FileNameCount > beforeCount) uploadFinished = true;
                            }
                        }
                        else uploadFinished = true;
                    }
                    // A stop leaves the current file uncounted; skipped files count toward
                    // progress but keep their skipped status instead of being marked complete.
                    if (stopRequested) break;
                    if (uploadFinished || skippedExisting)
                    {
                        if (uploadFinished) SetRowState(job.RowIndex, locationLabel, "完成");
                        completed++;
                        totalProgress.Value = Math.Min(totalProgress.Maximum, completed);
                        totalStatus.Text = "总进度：" + completed + " / " + jobs.Count;
                    }
                }
                UpdateStatus(stopRequested ? "队列已停止。已完成 " + completed + " 个文件。" : "队列完成。共完成 " + completed + " 个文件。", 0);
            }
            catch (Exception ex)
            {
                UpdateStatus("处理已暂停：" + ex.Message, 0);
                if (activeJob != null) SetRowState(activeJob.RowIndex, FormatLocation(activeJob.SheetGroup.SheetName, activeJob.Cell), "已暂停");
                ShowError("处理没有继续：" + ex.Message);
            }
            finally
            {
                SaveActiveSheetGroup();
                isRunning = false; pauseRequested = false;
                SetRunningControls(false);
                // AuthorizationCheckCompleted and FormClosing defer closing while a run is active,
                // so the close happens here, after the loop has unwound.
                if (closeAfterRun && !IsDisposed) Close();
                else if (pendingAvailableUpdate != null && !IsDisposed)
                {
                    AvailableUpdate update = pendingAvailableUpdate;
                    pendingAvailableUpdate = null;
                    PromptForAvailableUpdate(update);
                }
            }
        }

        /// <summary>
        /// Polls the page every 350 ms until the upload finishes, fails or shows an overwrite
        /// prompt, or until timeoutMs passes. On timeout it returns one last snapshot, which the
        /// caller judges by FileNameCount.
        /// </summary>
        private UploadSnapshot WaitForBrowserUpload(string filename, int beforeCount, int timeoutMs)
        {
            // A visible progress bar resets the stabilization timer. Success needs the name count
            // above the baseline, with either a bar at 100 percent, or no bar for 1 second after a
            // bar was seen, or 2 seconds if none was. For example, count rises at 10.0 s with no
            // bar ever shown: it returns at 12.0 s or later.
            DateTime started = DateTime.Now;
            DateTime? firstSuccessfulCount = null;
            bool sawUploadProgress = false;
            DateTime lastUploadStateLog = DateTime.MinValue;
            while ((DateTime.Now - started).TotalMilliseconds < timeoutMs)
            {
                Application.DoEvents();
                WaitIfPaused();
                // A stop returns an unchanged count, which the caller treats as not uploaded, but
                // it checks stopRequested first.
                if (stopRequested) return new UploadSnapshot { Text = "Stopped", FileNameCount = beforeCount };
                UploadSnapshot snapshot = browser.ReadSnapshot(filename);
                if (snapshot.OverwritePrompt || snapshot.Failure) return snapshot;
                // The user's confirmation is consumed here and reported on the snapshot so the
                // caller does not need a higher name count.
                if (manualCompleteRequested) { manualCompleteRequested = false; snapshot.UserConfirmedComplete = true; snapshot.Percent = 100; currentProgress.Value = 100; return snapshot; }
                if (snapshot.HasProgressBar)
                {
                    sawUploadProgress = true;
                    firstSuccessfulCount = null;
                    currentProgress.Value = Math.Max(0, Math.Min(100, snapshot.Percent));
                    UpdateStatus("后台上传中：" + filename + "（" + snapshot.Percent + "%）", snapshot.Percent);
                    SetRowStateByName(filename, "上传中 " + snapshot.Percent + "%");
                }
                if (snapshot.FileNameCount > beforeCount && snapshot.HasProgressBar && snapshot.Percent >= 100)
                {
                    currentProgress.Value = 100;
                    return snapshot;
                }
                if (snapshot.FileNameCount > beforeCount && !snapshot.HasProgressBar)
                {
                    if (firstSuccessfulCount == null) firstSuccessfulCount = DateTime.Now;
                    bool stabilized = (DateTime.Now - firstSuccessfulCount.Value).TotalSeconds >= (sawUploadProgress ? 1 : 2);
                    if (stabilized) { currentProgress.Value = 100; return snapshot; }
                    UpdateStatus("附件名已出现，正在确认上传结束…", snapshot.Percent);
                }
                else if (!snapshot.HasProgressBar && (DateTime.Now - lastUploadStateLog).TotalSeconds >= 5)
                {
                    lastUploadStateLog = DateTime.Now;
                    UpdateStatus("等待飞书确认上传活动：" + filename, 0);
                }
                System.Threading.Thread.Sleep(350);
            }
            return browser.ReadSnapshot(filename);
        }

        /// <summary>
        /// Blocks the run loop while paused, pumping messages every 100 ms so the resume, stop and
        /// confirm buttons can clear the flag.
        /// </summary>
        private void WaitIfPaused()
        {
            while (pauseRequested && !stopRequested)
            {
                currentStatus.Text = "已暂停；点“继续”恢复，点“停止”结束。";
                Application.DoEvents();
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Updates the target and status columns of a row and mirrors the status into the active
        /// group, so it survives SaveActiveSheetGroup and tab switches; the row is scrolled into
        /// view, selected and repainted at once because the loop blocks normal painting.
        /// </summary>
        private void SetRowState(int index, string cell, string status)
        {
            if (index < 0 || index >= filesView.Items.Count) return;
            filesView.Items[index].SubItems[1].Text = cell;
            filesView.Items[index].SubItems[3].Text = status;
            if (activeSheetGroup != null && index < activeSheetGroup.RowStatuses.Count) activeSheetGroup.RowStatuses[index] = status;
            filesView.Items[index].EnsureVisible();
            filesView.Items[index].Selected = true;
            filesView.Refresh();
        }

        /// <summary>
        /// Matches on the displayed file name only, so with two queued files of the same name in
        /// different folders the first row is updated.
        /// </summary>
        private void SetRowStateByName(string filename, string status)
        {
            for (int i = 0; i < filesView.Items.Count; i++)
            {
                if (String.Equals(filesView.Items[i].SubItems[2].Text, filename, StringComparison.OrdinalIgnoreCase))
                {
                    filesView.Items[i].SubItems[3].Text = status;
                    filesView.Refresh();
                    return;
                }
            }
        }

        /// <summary>
        /// The percent is clamped to 0 to 100 for the progress bar. DoEvents here is where button
        /// clicks and timer ticks get processed during a run.
        /// </summary>
        private void UpdateStatus(string message, int percent)
        {
            currentStatus.Text = message;
            currentProgress.Value = Math.Max(0, Math.Min(100, percent));
            Application.DoEvents();
        }

        /// <summary>
        /// During a run only pause, resume, stop and confirm stay enabled; afterwards the reverse.
        /// </summary>
        private void SetRunningControls(bool running)
        {
            openBrowserButton.Enabled = !running;
            chooseBrowserButton.Enabled = !running;
            restoreChromeButton.Enabled = !running;
            mainTableTabs.Enabled = !running;
            sheetGroupTabs.Enabled = !running;
            SetTabButtons(running);
            sheetUrlInput.Enabled = !running;
            startCellInput.Enabled = !running;
            direction.Enabled = !running;
            filesView.Enabled = !running;
            readCellButton.Enabled = !running;
            addFilesButton.Enabled = !running;
            assignCurrentCellButton.Enabled = !running;
            upButton.Enabled = !running;
            downButton.Enabled = !running;
            existingPolicy.Enabled = !running;
            startButton.Enabled = !running;
            batchUploadButton.Enabled = !running;
            pauseButton.Enabled = running;
            resumeButton.Enabled = running;
            stopButton.Enabled = running;
            markCompleteButton.Enabled = running;
        }

        /// <summary>
        /// Add buttons stay enabled below five groups, remove buttons above one, and all four are
        /// disabled during a run.
        /// </summary>
        private void SetTabButtons(bool running)
        {
            addMainTableButton.Enabled = !running && mainTableGroups.Count < 5;
            removeMainTableButton.Enabled = !running && mainTableGroups.Count > 1;
            addSheetGroupButton.Enabled = !running && activeMainTableGroup != null && activeMainTableGroup.Sheets.Count < 5;
            removeSheetGroupButton.Enabled = !running && activeMainTableGroup != null && activeMainTableGroup.Sheets.Count > 1;
        }

        /// <summary>
        /// Throws when no browser object exists and otherwise passes the button text to it.
        /// </summary>
        private void ClickPageButton(string buttonName)
        {
            if (browser == null) throw new InvalidOperationException("专用浏览器尚未连接。");
            browser.ClickPageButton(buttonName);
        }

        /// <summary>
        /// Offsets a cell address by a number of rows, or of columns when horizontal. For example
        /// F6 with offset 2 gives F8 downward and H6 rightward; Z6 rightward by 1 gives AA6. Text
        /// that does not look like an address is returned unchanged.
        /// </summary>
        private string OffsetCell(string address, int offset, bool horizontal)
        {
            var match = Regex.Match(address ?? "", "^([A-Z]{1,3})([0-9]+)$", RegexOptions.IgnoreCase);
            if (!match.Success) return address;
            string letters = match.Groups[1].Value.ToUpperInvariant();
            int row;
            if (!Int32.TryParse(match.Groups[2].Value, out row)) return address;
            if (horizontal) letters = ColumnName(ColumnNumber(letters) + offset); else row += offset;
            return letters + row.ToString();
        }

        /// <summary>
        /// Reads letters as a base-26 number with digits 1 to 26, so A is 1, Z is 26 and AA is 1 ×
        /// 26 + 1 = 27.
        /// </summary>
        private int ColumnNumber(string letters)
        {
            int total = 0;
            string value = letters.ToUpperInvariant();
            for (int i = 0; i < value.Length; i++) total = total * 26 + (value[i] - 'A' + 1);
            return total;
        }

        /// <summary>
        /// Inverse of ColumnNumber; subtracting one before each digit handles the lack of a zero
        /// digit. For 27: 26 gives A remainder and quotient 1, then 0 gives A, so the result is AA.
        /// Numbers below 1 become A.
        /// </summary>
        private string ColumnName(int number)
        {
            if (number < 1) return "A";
            string letters = "";
            while (number > 0)
            {
                number--;
                letters = (char)('A' + number % 26) + letters;
                number /= 26;
            }
            return letters;
        }

        /// <summary>
        /// Splits at the last exclamation mark into sheet and cell. A sheet in single quotes is
        /// unquoted with doubled quotes collapsed, so 'Q1 ''plan'''!b3 gives sheet Q1 'plan' and
        /// cell B3; double quotes are simply stripped. Without a mark the sheet is empty. The sheet
        /// name is set even when the cell fails the pattern.
        /// </summary>
        private static bool TryParseLocation(string input, out string sheetName, out string cell)
        {
            string value = (input ?? "").Trim();
            sheetName = "";
            int separator = value.LastIndexOf('!');
            if (separator >= 0)
            {
                sheetName = value.Substring(0, separator).Trim();
                if (sheetName.Length >= 2 && sheetName[0] == '\'' && sheetName[sheetName.Length - 1] == '\'')
                    sheetName = sheetName.Substring(1, sheetName.Length - 2).Replace("''", "'");
                else if (sheetName.Length >= 2 && sheetName[0] == '"' && sheetName[sheetName.Length - 1] == '"')
                    sheetName = sheetName.Substring(1, sheetName.Length - 2);
                value = value.Substring(separator + 1).Trim();
            }
            cell = value.ToUpperInvariant();
            return Regex.IsMatch(cell, "^[A-Z]{1,3}[1-9][0-9]*$");
        }

        /// <summary>
        /// Produces sheet!cell, quoting the sheet in single quotes with inner quotes doubled when
        /// it contains an exclamation mark, space, quote or tab, so TryParseLocation reads it back
        /// unchanged; for example Sheet 1 and F6 give 'Sheet 1'!F6. An empty cell gives empty text
        /// and an empty sheet gives the bare cell.
        /// </summary>
        private static string FormatLocation(string sheetName, string cell)
        {
            if (String.IsNullOrWhiteSpace(cell)) return "";
            if (String.IsNullOrWhiteSpace(sheetName)) return cell;
            string normalized = sheetName.Trim();
            if (normalized.IndexOf('!') >= 0 || normalized.IndexOf(' ') >= 0 || normalized.IndexOf('\'') >= 0 || normalized.IndexOf('\t') >= 0)
                normalized = "'" + normalized.Replace("'", "''") + "'";
            return normalized + "!" + cell;
        }

        /// <summary>
        /// Modal warning owned by this window; during a run the loop waits until it is closed.
        /// </summary>
        private void ShowError(string message)
        {
            MessageBox.Show(this, message, "天逸视频传输助手", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
