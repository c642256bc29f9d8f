/*
 * Exercises MainForm against a real browser page opened through Sheet.OpenWindow. It covers link
 * checks, reading the page selection, binding rows to the current cell, uploading one group or
 * every tab, the existing-attachment policy, failures, pause, resume and stop, manual
 * confirmation, progress reading and closing mid-run. A click on start or batch upload returns
 * only after the run has ended. Timers started before the click therefore act during the run, and
 * results are checked afterwards through Sheet.Cells.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using FeishuBatchAttachmentUploader;
using Xunit;

public class BrowserTests
{
    /// <summary>
    /// Runs a script through the browser's non-public EvaluateString and casts the result to
    /// string, so each script ends by yielding a string such as 'OK'.
    /// </summary>
    static string PageEval(MainForm form, string script) { return (string)Ui.Call(Sheet.Browser(form), "EvaluateString", script); }

    /// <summary>
    /// Adds the files to the currently selected sheet group and then types that group's start
    /// location. When a test calls this right after adding a tab, the new tab is the one filled.
    /// </summary>
    static void Start(MainForm form, string location, params string[] files)
    {
        Sheet.Queue(form, files);
        Ui.Get<TextBox>(form, "startCellInput").Text = location;
    }

    /// <summary>
    /// Selects the first row and removes it through the context menu. This is how the tests clear a
    /// finished row before queuing the next file for the same cell.
    /// </summary>
    static void RemoveFirstRow(MainForm form)
    {
        Ui.Get<ListView>(form, "filesView").Items[0].Selected = true;
        Ui.Get<ToolStripMenuItem>(form, "removeQueueMenuItem").PerformClick();
    }

    [Fact]
    public void OpenBrowserShowsTheLinkAndASecondClickOnlySwitchesThePage()
    {
        MainForm form = Sheet.OpenWindow(Sheet.NewUrl());
        try
        {
            Assert.Contains("浏览器已打开", Ui.Messages.Last());
            Process chrome = Ui.Get<Process>(Sheet.Browser(form), "chromeProcess");
            string other = Sheet.NewUrl();
            Ui.Get<TextBox>(form, "sheetUrlInput").Text = other;
            // A second click with a different link must reuse the running Chrome process and only
            // navigate its page, which the test checks by comparing the page path.
            Ui.Click(form, "openBrowserButton");
            Assert.Same(chrome, Ui.Get<Process>(Sheet.Browser(form), "chromeProcess"));
            Assert.False(chrome.HasExited);
            Assert.Equal(new Uri(other).AbsolutePath, PageEval(form, "location.pathname"));
        }
        finally { form.Close(); }
    }

    [Fact]
    public void OpenBrowserRefusesAnEmptyOrForeignLink()
    {
        MainForm form = Ui.NewWindow();
        try
        {
            // An empty link, a plain http link and a non-Feishu https host each give their own
            // message, in this order, and none of them opens a browser.
            foreach (string link in new[] { "", "http://tests.feishu.cn/sheets/x", "https://example.com/sheets/x" })
            {
                Ui.Get<TextBox>(form, "sheetUrlInput").Text = link;
                Ui.Click(form, "openBrowserButton");
            }
            Assert.Contains("请先粘贴要打开的飞书表格链接。", Ui.Messages[0]);
            Assert.Contains("请填写以 https:// 开头的飞书表格链接。", Ui.Messages[1]);
            Assert.Contains("链接必须是飞书或 Lark 云文档地址。", Ui.Messages[2]);
            BackgroundFeishuBrowser browser = Sheet.Browser(form);
            Assert.True(browser == null || !browser.IsOpen);
        }
        finally { form.Close(); }
    }

    [Fact]
    public void ReadSelectionFillsTheLocationAndTheSheetTab()
    {
        MainForm form = Sheet.OpenWindow(Sheet.NewUrl());
        try
        {
            Sheet.Browser(form).SelectSheet("My Sheet");
            Sheet.Browser(form).SelectCell("C4");
            Ui.Click(form, "readCellButton");
            // A sheet name containing a space is written quoted, and the group's tab is relabeled
            // with the sheet name and its position.
            Assert.Equal("'My Sheet'!C4", Ui.Get<TextBox>(form, "startCellInput").Text);
            Assert.Equal("My Sheet · 1", Ui.Get<TabControl>(form, "sheetGroupTabs").SelectedTab.Text);
        }
        finally { form.Close(); }
    }

    [Fact]
    public void BindToCurrentCellFromButtonAndMenu()
    {
        MainForm form = Sheet.OpenWindow(Sheet.NewUrl());
        try
        {
            Start(form, "Sheet1!A1", Ui.TempFile("one.mp4", 10), Ui.TempFile("two.mp4", 10));
            ListView view = Ui.Get<ListView>(form, "filesView");
            Sheet.Browser(form).SelectCell("D7");
            view.Items[1].Selected = true;
            Ui.Click(form, "assignCurrentCellButton");
            Sheet.Browser(form).SelectSheet("Sheet3");
            Sheet.Browser(form).SelectCell("E2");
            view.Items[0].Selected = true;
            Ui.Get<ToolStripMenuItem>(form, "useCurrentCellMenuItem").PerformClick();
            // Row 1 was pinned to D7 while Sheet1 was active, yet both pinned rows are expected to
            // show Sheet3. A pinned row keeps its cell, takes its sheet from the group, and is
            // marked as pinned.
            Assert.Equal(new[] { "Sheet3!E2 (指定)", "Sheet3!D7 (指定)" }, Ui.Rows(form, 1));
        }
        finally { form.Close(); }
    }

    [Fact]
    public void UploadCurrentSheetGroupFillsTheCellsInOrder()
    {
        string url = Sheet.NewUrl();
        MainForm form = Sheet.OpenWindow(url);
        try
        {
            // The default direction is down, so the two files fill B2 and B3 in queue order.
            Start(form, "'My Sheet'!B2", Ui.TempFile("first.mp4", 2000000), Ui.TempFile("second.mp4", 1000));
            Ui.Click(form, "startButton");
            Assert.Equal(new[] { "完成", "完成" }, Ui.Rows(form, 3));
            var cells = Sheet.Cells(url, "My Sheet");
            Assert.Equal("first.mp4", cells["B2"]);
            Assert.Equal("second.mp4", cells["B3"]);
        }
        finally { form.Close(); }
    }

    [Fact]
    public void BatchUploadRunsEveryMainTableAndSheetGroupInTabOrder()
    {
        string first = Sheet.NewUrl(), second = Sheet.NewUrl();
        MainForm form = Sheet.OpenWindow(first);
        try
        {
            // Builds two main tables with two sheet groups each. One batch click must then upload
            // all four groups in tab order.
            Start(form, "Sheet1!A1", Ui.TempFile("a.mp4", 10));
            Ui.Click(form, "addSheetGroupButton");
            Start(form, "'My Sheet'!B1", Ui.TempFile("b.mp4", 10));
            Ui.Click(form, "addMainTableButton");
            Ui.Get<TextBox>(form, "sheetUrlInput").Text = second;
            Start(form, "Sheet3!C2", Ui.TempFile("c.mp4", 10));
            Ui.Click(form, "addSheetGroupButton");
            Start(form, "Sheet1!A5", Ui.TempFile("d.mp4", 10));
            Ui.Click(form, "batchUploadButton");
            Assert.Equal("a.mp4", Sheet.Cells(first, "Sheet1")["A1"]);
            Assert.Equal("b.mp4", Sheet.Cells(first, "My Sheet")["B1"]);
            Assert.Equal("c.mp4", Sheet.Cells(second, "Sheet3")["C2"]);
            Assert.Equal("d.mp4", Sheet.Cells(second, "Sheet1")["A5"]);
            Assert.Equal("总进度：4 / 4", Ui.Get<Label>(form, "totalStatus").Text);
        }
        finally { form.Close(); }
    }

    [Fact]
    public void ExistingAttachmentIsSkippedReplacedOrStopsTheQueue()
    {
        string url = Sheet.NewUrl();
        MainForm form = Sheet.OpenWindow(url);
        try
        {
            ComboBox policy = Ui.Get<ComboBox>(form, "existingPolicy");
            Start(form, "Sheet1!A1", Ui.TempFile("old.mp4", 10));
            // The first run puts old.mp4 into A1, and every later run targets the same cell. Under
            // the default policy that occupied cell is skipped and old.mp4 stays.
            Ui.Click(form, "startButton");
            RemoveFirstRow(form);
            Sheet.Queue(form, Ui.TempFile("skip.mp4", 10));
            Ui.Click(form, "startButton");
            Assert.Equal(new[] { "跳过已有附件" }, Ui.Rows(form, 3));
            Assert.Equal("old.mp4", Sheet.Cells(url, "Sheet1")["A1"]);

            RemoveFirstRow(form);
            // Policy 2 stops the whole queue at the occupied cell, so after.mp4 is not written to
            // A2 either.
            policy.SelectedIndex = 2;
            Sheet.Queue(form, Ui.TempFile("stop.mp4", 10), Ui.TempFile("after.mp4", 10));
            Ui.Click(form, "startButton");
            Assert.StartsWith("队列已停止。已完成 0 个文件。", Ui.Get<Label>(form, "currentStatus").Text);
            Assert.Equal("old.mp4", Sheet.Cells(url, "Sheet1")["A1"]);
            Assert.False(Sheet.Cells(url, "Sheet1").ContainsKey("A2"));

            // Policy 1 replaces: rerunning the same queue writes stop.mp4 over old.mp4 and
            // finishes both rows.
            policy.SelectedIndex = 1;
            Ui.Click(form, "startButton");
            Assert.Equal(new[] { "完成", "完成" }, Ui.Rows(form, 3));
            Assert.Equal("stop.mp4", Sheet.Cells(url, "Sheet1")["A1"]);
        }
        finally { form.Close(); }
    }

    [Fact]
    public void FailureShownByThePageStopsTheQueue()
    {
        string url = Sheet.NewUrl();
        MainForm form = Sheet.OpenWindow(url);
        try
        {
            // A zero-byte file is expected to make the page show a failure. The queue then stops
            // with the second row still pending and no cell written.
            Start(form, "Sheet1!B2", Ui.TempFile("empty.mp4", 0), Ui.TempFile("next.mp4", 10));
            Ui.Click(form, "startButton");
            Assert.Equal(new[] { "上传失败，队列已停止", "待上传" }, Ui.Rows(form, 3));
            Assert.Empty(Sheet.Cells(url, "Sheet1"));
        }
        finally { form.Close(); }
    }

    [Fact]
    public void PauseResumeAndStopDuringARun()
    {
        MainForm form = Sheet.OpenWindow(Sheet.NewUrl());
        try
        {
            // Two 3,000,000-byte files keep the upload running long enough for the 100 ms timer to
            // see each state. The timer takes one action per tick: pause, then resume, then stop
            // once the first row is done.
            Start(form, "Sheet1!A1", Ui.TempFile("big1.mp4", 3000000), Ui.TempFile("big2.mp4", 3000000));
            Label status = Ui.Get<Label>(form, "currentStatus");
            int step = 0;
            var timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                if (step == 0 && status.Text.StartsWith("后台上传中")) { step = 1; Ui.Click(form, "pauseButton"); }
                else if (step == 1 && status.Text.StartsWith("已暂停")) { step = 2; Ui.Click(form, "resumeButton"); }
                else if (step == 2 && Ui.Rows(form, 3)[0] == "完成") { step = 3; Ui.Click(form, "stopButton"); }
            };
            timer.Start();
            Ui.Click(form, "startButton");
            timer.Stop();
            // A step value of 3 proves that all three actions happened, and stopping after the
            // first file leaves exactly one completed.
            Assert.Equal(3, step);
            Assert.Equal("队列已停止。已完成 1 个文件。", status.Text);
        }
        finally { form.Close(); }
    }

    [Fact]
    public void ConfirmCompletesAnUploadThePageCannotShow()
    {
        MainForm form = Sheet.OpenWindow(Sheet.NewUrl());
        try
        {
            // A1 already holds same.mp4 from the first run, so the replacing second run uploads an
            // identical file. The test presses the confirm button once the status shows the wait
            // for Feishu's upload activity.
            Start(form, "Sheet1!A1", Ui.TempFile("same.mp4", 10));
            Ui.Click(form, "startButton");
            Ui.Get<ComboBox>(form, "existingPolicy").SelectedIndex = 1;
            var timer = new Timer { Interval = 500 };
            timer.Tick += delegate { if (Ui.Get<Label>(form, "currentStatus").Text.StartsWith("等待飞书确认上传活动")) { timer.Stop(); Ui.Click(form, "markCompleteButton"); } };
            timer.Start();
            Ui.Click(form, "startButton");
            Assert.Equal(new[] { "完成" }, Ui.Rows(form, 3));
        }
        finally { form.Close(); }
    }

    [Fact]
    public void AnAttachmentItemThatOpensNoChooserPausesTheRunAndTheNextStartUploads()
    {
        string url = Sheet.NewUrl();
        MainForm form = Sheet.OpenWindow(url);
        try
        {
            Start(form, "Sheet1!A1", Ui.TempFile("later.mp4", 10));
            // Swaps the attachment item's click handler for one that restores the original and
            // only hides the menu. The first click therefore opens no file chooser, and the next
            // start works normally.
            PageEval(form, "(() => { const a = document.getElementById('attach'), click = a.onclick; a.onclick = () => { a.onclick = click; document.getElementById('menu').hidden = true; }; return 'OK'; })()");
            Ui.Click(form, "startButton");
            Assert.Contains("处理没有继续：已点击“附件”，但浏览器没有发出文件选择事件；没有触发上传。", Ui.Messages.Last());
            Ui.Click(form, "startButton");
            Assert.Equal(new[] { "完成" }, Ui.Rows(form, 3));
            Assert.Equal("later.mp4", Sheet.Cells(url, "Sheet1")["A1"]);
        }
        finally { form.Close(); }
    }

    [Fact]
    public void UploadProgressIsReadFromNativeAndFractionalBars()
    {
        MainForm form = Sheet.OpenWindow(Sheet.NewUrl());
        try
        {
            // Each bar is inserted alone, read and removed. A native progress of 30/100 and an
            // ARIA bar of 0.3/1 must both read as 30 percent. ToArray runs the lazy Select while
            // the window is still open.
            var percents = new[] { "<progress value='30' max='100'></progress>", "<div role='progressbar' aria-valuenow='0.3' aria-valuemax='1'></div>" }.Select(bar =>
            {
                PageEval(form, "document.body.insertAdjacentHTML('beforeend', \"<span id='bar-case'>" + bar + "</span>\"); 'OK'");
                int percent = Sheet.Browser(form).ReadSnapshot("x.mp4").Percent;
                PageEval(form, "document.getElementById('bar-case').remove(); 'OK'");
                return percent;
            }).ToArray();
            Assert.Equal(new[] { 30, 30 }, percents);
        }
        finally { form.Close(); }
    }

    [Fact]
    public void ClosingTheWindowClosesTheBrowserOnceARunHasStopped()
    {
        MainForm form = Sheet.OpenWindow(Sheet.NewUrl());
        Process chrome = Ui.Get<Process>(Sheet.Browser(form), "chromeProcess");
        // The timer closes the window while the large first file is uploading. The close must end
        // the run, dispose the window and let the browser exit within 15 seconds; there is no
        // finally because the window closes itself.
        Start(form, "Sheet1!A1", Ui.TempFile("big.mp4", 3000000), Ui.TempFile("next.mp4", 10));
        var timer = new Timer { Interval = 100 };
        timer.Tick += delegate { if (Ui.Get<Label>(form, "currentStatus").Text.StartsWith("后台上传中")) { timer.Stop(); form.Close(); } };
        timer.Start();
        Ui.Click(form, "startButton");
        Assert.True(form.IsDisposed);
        Assert.Equal("队列已停止。已完成 0 个文件。", Ui.Get<Label>(form, "currentStatus").Text);
        Assert.True(chrome.WaitForExit(15000));
    }
}
