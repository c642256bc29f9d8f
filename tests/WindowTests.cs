/*
 * Exercises MainForm without uploading. It covers choosing and restoring the browser through the
 * saved browser-path.txt, adding files, parsing and formatting sheet locations, computing each
 * row's target cell and editing the queue. It also covers the main table and sheet group tabs,
 * which each keep their own link, location and files.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FeishuBatchAttachmentUploader;
using Xunit;

public class WindowTests
{
    static readonly string BrowserPathFile = Path.Combine(Ui.Settings, "browser-path.txt");

    [Fact]
    public void ChooseBrowserSavesTheChoiceAndClosesTheOpenBrowserAfterConfirmation()
    {
        MainForm form = Sheet.OpenWindow(Sheet.NewUrl());
        try
        {
            // A copy of chromium.exe under another name, so that the saved path and the profile
            // derived from it differ from the default.
            string other = Path.Combine(Path.GetDirectoryName(Ui.TempFile("x", 0)), "other-chromium.exe");
            File.Copy(Path.Combine(Sheet.Stubs, "chromium.exe"), other);
            var chrome = Ui.Get<System.Diagnostics.Process>(Sheet.Browser(form), "chromeProcess");
            // The file dialog receives the copied path, and the confirmation about closing the
            // open browser is answered Yes. Messages[0] comes from opening the browser.
            Ui.Expect("选择 Chrome、Edge 或其他 Chromium 浏览器程序", f => Ui.ChooseFile(f, other));
            Ui.Answer(DialogResult.Yes);
            Ui.Click(form, "chooseBrowserButton");
            Assert.Contains("更换浏览器会关闭助手打开的浏览器窗口。是否继续？", Ui.Messages[1]);
            Assert.Equal(other, File.ReadAllText(BrowserPathFile));
            Assert.Null(Sheet.Browser(form));
            Assert.True(chrome.WaitForExit(15000));
            Ui.Click(form, "openBrowserButton");
            // The profile folder is named after the program's file name without its extension,
            // here other-chromium followed by Profile.
            Assert.EndsWith("other-chromiumProfile", Sheet.Browser(form).ProfileDirectory);
            Assert.True(Sheet.Browser(form).IsOpen);
        }
        finally { form.Close(); File.Delete(BrowserPathFile); }
    }

    [Fact]
    public void AddFilesFromTheDialogAndByDrop()
    {
        MainForm form = Ui.NewWindow();
        try
        {
            string a = Ui.TempFile("a.mp4", 1), b = Path.Combine(Path.GetDirectoryName(a), "b.mov");
            File.WriteAllText(b, "b");
            // Both paths are typed, each quoted, into the single file-name box, the way a
            // multi-select open dialog takes them.
            Ui.Expect("选择要上传的文件（可多选）", f => Ui.ChooseFile(f, "\"" + a + "\" \"" + b + "\""));
            Ui.Click(form, "addFilesButton");
            Assert.Equal(new[] { "a.mp4", "b.mov" }, Ui.Rows(form, 2));
            string c = Ui.TempFile("c.mp4", 1);
            // Of the dropped paths only c.mp4 is added: a.mp4 is already queued and the missing
            // path is ignored.
            Sheet.Queue(form, c, a, "/nowhere/missing.mp4");
            Assert.Equal(new[] { "a.mp4", "b.mov", "c.mp4" }, Ui.Rows(form, 2));
        }
        finally { form.Close(); }
    }

    [Fact]
    public void RestoreChromeSavesTheChromeItFindsOrSaysItIsMissing()
    {
        MainForm form = Ui.NewWindow();
        // Chrome is looked for under the fresh LocalApplicationData folder, so it is absent until
        // the test creates an empty file there.
        string chrome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "Application", "chrome.exe");
        try
        {
            Ui.Click(form, "restoreChromeButton");
            Assert.Contains("没有找到 Google Chrome。请先安装 Chrome，再恢复默认浏览器。", Ui.Messages[0]);
            Assert.False(File.Exists(BrowserPathFile));
            Directory.CreateDirectory(Path.GetDirectoryName(chrome));
            File.WriteAllText(chrome, "");
            Ui.Click(form, "restoreChromeButton");
            Assert.Equal(chrome, File.ReadAllText(BrowserPathFile));
            Assert.Equal("默认浏览器已恢复为 Google Chrome。", Ui.Get<Label>(form, "currentStatus").Text);
        }
        finally { form.Close(); File.Delete(chrome); File.Delete(BrowserPathFile); }
    }

    [Fact]
    public void TypedLocationSetsSheetAndStartCellAndTheTargetsFollow()
    {
        MainForm form = Ui.NewWindow();
        try
        {
            Sheet.Queue(form, Ui.TempFile("a.mp4", 1), Ui.TempFile("b.mp4", 1));
            TextBox location = Ui.Get<TextBox>(form, "startCellInput");
            location.Text = "'My Sheet'!F6";
            // Two files starting at F6 and going down get F6 and F7, and the tab takes the sheet
            // name.
            Assert.Equal(new[] { "'My Sheet'!F6", "'My Sheet'!F7" }, Ui.Rows(form, 1));
            Assert.Equal("My Sheet · 1", Ui.Get<TabControl>(form, "sheetGroupTabs").SelectedTab.Text);
            // A bare cell keeps the current sheet and is upper-cased.
            location.Text = "c3";
            Assert.Equal(new[] { "'My Sheet'!C3", "'My Sheet'!C4" }, Ui.Rows(form, 1));
            location.Text = "Sheet1!B2";
            Assert.Equal(new[] { "Sheet1!B2", "Sheet1!B3" }, Ui.Rows(form, 1));
            // A location without a row number is invalid, so every target shows a dash.
            location.Text = "Sheet1!B";
            Assert.Equal(new[] { "—", "—" }, Ui.Rows(form, 1));
        }
        finally { form.Close(); }
    }

    [Fact]
    public void LocationsParseAndFormatBothWays()
    {
        // TryParseLocation is private and static with two out parameters. After Invoke, the null
        // slots in args hold the sheet and the cell.
        var parse = typeof(MainForm).GetMethod("TryParseLocation", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        // A lower-case cell is upper-cased and quotes are removed. A doubled apostrophe becomes
        // one, double quotes allow a '!' in the name, and a bare cell gives an empty sheet.
        foreach (var example in new[] { new[] { "Sheet1!f6", "Sheet1", "F6" }, new[] { "'My Sheet'!F6", "My Sheet", "F6" }, new[] { "'It''s'!A1", "It's", "A1" }, new[] { "\"Q!1\"!B2", "Q!1", "B2" }, new[] { "AA10", "", "AA10" } })
        {
            object[] args = { example[0], null, null };
            Assert.True((bool)parse.Invoke(null, args));
            Assert.Equal(example[1], args[1]);
            Assert.Equal(example[2], args[2]);
        }
        // Rejected inputs: row 0, a four-letter column, a sheet with no cell, and digits before
        // letters.
        foreach (string bad in new[] { "F0", "ABCD1", "Sheet1!", "6F" }) Assert.False((bool)parse.Invoke(null, new object[] { bad, null, null }));
        // Formatting quotes names that contain a space, apostrophe or '!' and doubles apostrophes.
        // It omits an empty sheet and yields empty text for an empty cell.
        Assert.Equal("'My Sheet'!F6", Ui.Call(typeof(MainForm), "FormatLocation", "My Sheet", "F6"));
        Assert.Equal("'It''s'!A1", Ui.Call(typeof(MainForm), "FormatLocation", "It's", "A1"));
        Assert.Equal("'Q!1'!B2", Ui.Call(typeof(MainForm), "FormatLocation", "Q!1", "B2"));
        Assert.Equal("F6", Ui.Call(typeof(MainForm), "FormatLocation", "", "F6"));
        Assert.Equal("", Ui.Call(typeof(MainForm), "FormatLocation", "Sheet1", ""));
    }

    [Fact]
    public void QueueEditsFromButtonsAndMenu()
    {
        MainForm form = Ui.NewWindow();
        try
        {
            string a = Ui.TempFile("a.mp4", 1), b = Ui.TempFile("b.mp4", 1), c = Ui.TempFile("c.mp4", 1);
            Sheet.Queue(form, a, b, c);
            Ui.Get<TextBox>(form, "startCellInput").Text = "Sheet1!A1";
            ListView view = Ui.Get<ListView>(form, "filesView");
            // Each move keeps the moved row selected. The button and the menu item act alike: a
            // goes down twice to the end, then up twice back to the start.
            view.Items[0].Selected = true;
            Ui.Click(form, "downButton");
            Ui.Get<ToolStripMenuItem>(form, "moveDownMenuItem").PerformClick();
            Assert.Equal(new[] { "b.mp4", "c.mp4", "a.mp4" }, Ui.Rows(form, 2));
            Ui.Click(form, "upButton");
            Assert.Equal(new[] { "b.mp4", "a.mp4", "c.mp4" }, Ui.Rows(form, 2));
            Ui.Get<ToolStripMenuItem>(form, "moveUpMenuItem").PerformClick();
            Assert.Equal(new[] { "a.mp4", "b.mp4", "c.mp4" }, Ui.Rows(form, 2));

            view.Items[2].Selected = true;
            // The target dialog is answered with a lower-case cell. The third row becomes F12 and
            // pinned, the others keep A1 and A2, and resetting returns it to A3.
            Ui.Expect("指定目标单元格", f => { Ui.Controls<TextBox>(f).Single().Text = "f12"; Ui.Controls<Button>(f).First(x => x.Text == "确定").PerformClick(); });
            Ui.Get<ToolStripMenuItem>(form, "setTargetMenuItem").PerformClick();
            Assert.Equal(new[] { "Sheet1!A1", "Sheet1!A2", "Sheet1!F12 (指定)" }, Ui.Rows(form, 1));
            Ui.Get<ToolStripMenuItem>(form, "resetTargetMenuItem").PerformClick();
            Assert.Equal("Sheet1!A3", Ui.Rows(form, 1)[2]);

            view.Items[1].Selected = true;
            Ui.Get<ToolStripMenuItem>(form, "removeQueueMenuItem").PerformClick();
            Assert.Equal(new[] { "a.mp4", "c.mp4" }, Ui.Rows(form, 2));
            // Clearing asks first: No keeps both rows and Yes empties the queue. The confirmation
            // text counts the two files.
            Ui.Answer(DialogResult.No);
            Ui.Get<ToolStripMenuItem>(form, "clearQueueMenuItem").PerformClick();
            Assert.Equal(2, view.Items.Count);
            Ui.Answer(DialogResult.Yes);
            Ui.Get<ToolStripMenuItem>(form, "clearQueueMenuItem").PerformClick();
            Assert.Empty(view.Items);
            Assert.Contains("确定清空队列中的 2 个文件吗？", Ui.Messages[1]);
        }
        finally { form.Close(); }
    }

    [Fact]
    public void TargetCellMustBeWellFormedAndUnique()
    {
        MainForm form = Ui.NewWindow();
        try
        {
            Sheet.Queue(form, Ui.TempFile("a.mp4", 1), Ui.TempFile("b.mp4", 1));
            Ui.Get<TextBox>(form, "startCellInput").Text = "Sheet1!A1";
            // A0 fails the format check. A2 is refused because row 1 already targets A2
            // automatically, so uniqueness also covers computed targets.
            Ui.Call(form, "AssignTargetCell", 0, "A0");
            Ui.Call(form, "AssignTargetCell", 0, "A2");
            Assert.Equal(new[] { "Sheet1!A1", "Sheet1!A2" }, Ui.Rows(form, 1));
            Assert.Contains("单元格地址格式不正确。", Ui.Messages[0]);
            Assert.Contains("队列中已有另一个文件指向 A2。", Ui.Messages[1]);
        }
        finally { form.Close(); }
    }

    [Fact]
    public void DirectionOffsetsTargetsDownOrRightPastColumnZ()
    {
        MainForm form = Ui.NewWindow();
        try
        {
            Sheet.Queue(form, Ui.TempFile("a.mp4", 1), Ui.TempFile("b.mp4", 1), Ui.TempFile("c.mp4", 1));
            Ui.Get<TextBox>(form, "startCellInput").Text = "Y9";
            Assert.Equal(new[] { "Y9", "Y10", "Y11" }, Ui.Rows(form, 1));
            // Direction index 1 moves right, carrying past Z to AA. OffsetCell with true steps
            // across columns, so ZY becomes ZZ and ZZ becomes AAA.
            Ui.Get<ComboBox>(form, "direction").SelectedIndex = 1;
            Assert.Equal(new[] { "Y9", "Z9", "AA9" }, Ui.Rows(form, 1));
            Assert.Equal("ZZ1", Ui.Call(form, "OffsetCell", "ZY1", 1, true));
            Assert.Equal("AAA1", Ui.Call(form, "OffsetCell", "ZZ1", 1, true));
        }
        finally { form.Close(); }
    }

    [Fact]
    public void SwitchingTabsKeepsEachGroupsLinkLocationFilesTargetsAndStatuses()
    {
        MainForm form = Ui.NewWindow();
        try
        {
            TabControl mains = Ui.Get<TabControl>(form, "mainTableTabs"), sheets = Ui.Get<TabControl>(form, "sheetGroupTabs");
            Ui.Get<TextBox>(form, "sheetUrlInput").Text = "https://one.feishu.cn/sheets/1";
            Sheet.Queue(form, Ui.TempFile("a.mp4", 1));
            Ui.Get<TextBox>(form, "startCellInput").Text = "Sheet1!B2";
            // Row 0 is pinned to D4 and marked done directly, so the test can check that switching
            // tabs keeps both.
            Ui.Call(form, "AssignTargetCell", 0, "D4");
            Ui.Call(form, "SetRowState", 0, "Sheet1!D4", "完成");
            Ui.Click(form, "addSheetGroupButton");
            Ui.Get<TextBox>(form, "startCellInput").Text = "Sheet3!C1";
            Ui.Click(form, "addMainTableButton");
            // A new main table starts with an empty link and no queued files.
            Assert.Equal("", Ui.Get<TextBox>(form, "sheetUrlInput").Text);
            Assert.Empty(Ui.Rows(form, 2));
            // Returning to the first main table shows its first sheet group with its link,
            // location, pinned target and status unchanged. Tab captions pair the sheet name with
            // the tab's position.
            mains.SelectedIndex = 0;
            Assert.Equal("https://one.feishu.cn/sheets/1", Ui.Get<TextBox>(form, "sheetUrlInput").Text);
            Assert.Equal("Sheet1!B2", Ui.Get<TextBox>(form, "startCellInput").Text);
            Assert.Equal(new[] { "Sheet1!D4 (指定)" }, Ui.Rows(form, 1));
            Assert.Equal(new[] { "完成" }, Ui.Rows(form, 3));
            sheets.SelectedIndex = 1;
            Assert.Equal("Sheet3!C1", Ui.Get<TextBox>(form, "startCellInput").Text);
            Assert.Equal(new[] { "Sheet1 · 1", "Sheet3 · 2" }, sheets.TabPages.Cast<TabPage>().Select(p => p.Text));
        }
        finally { form.Close(); }
    }

    [Fact]
    public void TabRowsHoldOneToFiveAndAskBeforeDroppingQueuedFiles()
    {
        MainForm form = Ui.NewWindow();
        try
        {
            TabControl mains = Ui.Get<TabControl>(form, "mainTableTabs"), sheets = Ui.Get<TabControl>(form, "sheetGroupTabs");
            // Removing the last main table or sheet group is refused with a message. Five tabs is
            // the limit, and reaching it disables both add buttons.
            Ui.Click(form, "removeMainTableButton");
            Ui.Click(form, "removeSheetGroupButton");
            for (int i = 0; i < 5; i++) Ui.Click(form, "addMainTableButton");
            for (int i = 0; i < 5; i++) Ui.Click(form, "addSheetGroupButton");
            Assert.Equal(5, mains.TabCount);
            Assert.Equal(5, sheets.TabCount);
            // Taking the distinct first lines keeps the two refusal texts in the order they were
            // first shown.
            Assert.Equal(new[] { "至少保留一个主表格配置。", "每个主表格至少保留一个子表格配置。" }, Ui.Messages.Distinct().Select(m => m.Split('\n')[0]).Take(2));
            Assert.False(Ui.Get<Button>(form, "addMainTableButton").Enabled || Ui.Get<Button>(form, "addSheetGroupButton").Enabled);

            Sheet.Queue(form, Ui.TempFile("a.mp4", 1));
            // With a file queued, removing a tab asks first for sheet groups and main tables
            // alike: No keeps the tab and Yes removes it.
            Ui.Answer(DialogResult.No);
            Ui.Click(form, "removeSheetGroupButton");
            Assert.Equal(5, sheets.TabCount);
            Ui.Answer(DialogResult.Yes);
            Ui.Click(form, "removeSheetGroupButton");
            Assert.Equal(4, sheets.TabCount);
            Sheet.Queue(form, Ui.TempFile("b.mp4", 1));
            Ui.Answer(DialogResult.No);
            Ui.Click(form, "removeMainTableButton");
            Assert.Equal(5, mains.TabCount);
            Ui.Answer(DialogResult.Yes);
            Ui.Click(form, "removeMainTableButton");
            Assert.Equal(4, mains.TabCount);
            // The four remaining main tables are captioned 1 to 4.
            Assert.Equal(new[] { "主表格 1", "主表格 2", "主表格 3", "主表格 4" }, mains.TabPages.Cast<TabPage>().Select(p => p.Text));

            mains.SelectedIndex = 0;
            // Main table 0 still has one sheet group. Running controls are set to the idle state,
            // then a group is added and removed, leaving one tab.
            Ui.Call(form, "SetRunningControls", false);
            Ui.Click(form, "addSheetGroupButton");
            Ui.Click(form, "removeSheetGroupButton");
            Assert.Equal(1, sheets.TabCount);
        }
        finally { form.Close(); }
    }
}
