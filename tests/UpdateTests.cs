/*
 * Covers the update offer in three ways: a copied program launched in its own process against the
 * latest.json manifest in Sheet.Stubs, an offer delivered to an open window during an upload, and
 * the queue menu's show-in-folder command. The launched program shares the tests' settings folder,
 * and its windows are found by title.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FeishuBatchAttachmentUploader;
using Xunit;

/// <summary>
/// The update check compares the running exe's version, so it runs in the program itself, started
/// as a user starts it; its windows are read with xwininfo and its buttons pressed with xdotool.
/// </summary>
public class UpdateTests
{
    /// <summary>
    /// Reads the output to the end before waiting, so a full pipe cannot block the tool.
    /// </summary>
    static string X(string tool, string arguments)
    {
        var info = new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process process = Process.Start(info)) { string output = process.StandardOutput.ReadToEnd(); process.WaitForExit(); return output; }
    }

    /// <summary>
    /// Polls the window tree every 300 ms for the quoted title until the time runs out.
    /// </summary>
    static bool WaitForWindow(string name, int seconds)
    {
        for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(300))
            if (X("xwininfo", "-root -tree").Contains("\"" + name + "\"")) return true;
        return false;
    }

    static Process Launch(string exe)
    {
        var info = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
        // Points the child process at the same data folder as the tests, so it uses the settings
        // directory beneath it.
        info.EnvironmentVariables["XDG_DATA_HOME"] = Path.GetDirectoryName(Ui.Settings);
        return Process.Start(info);
    }

    [Fact]
    public void TheProgramOffersOnlyANewerVersionOfItselfAndYesStartsTheUpdater()
    {
        string manifest = Path.Combine(Sheet.Stubs, "latest.json"), original = File.ReadAllText(manifest);
        string folder = Path.GetDirectoryName(Ui.TempFile("x", 0));
        // Copies the program and its dependencies into a fresh folder next to the updater from
        // Sheet.Stubs. The manifest is shared, so it is restored in finally.
        foreach (string file in Directory.GetFiles(Path.GetDirectoryName(typeof(MainForm).Assembly.Location))) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        File.Copy(Path.Combine(Sheet.Stubs, "CalrobexVideoTransferUpdater.exe"), Path.Combine(folder, "CalrobexVideoTransferUpdater.exe"));
        string exe = Path.Combine(folder, "FeishuBatchAttachmentUploader.exe");
        try
        {
            using (Process app = Launch(exe))
            {
                Assert.True(WaitForWindow("发现新版本", 30));
                X("xdotool", "search --onlyvisible --name ^Yes$ mousemove --window %1 10 10 click 1");
                // After Yes is pressed, the first line read from the program's output is expected
                // to show the updater started with --auto-check.
                Assert.Contains("with: --auto-check", app.StandardOutput.ReadLine());
                app.Kill();
            }
            // Neither the same product at version 1.0.0 nor another product at 9.0.0 may offer an
            // update; each is checked by waiting 6 seconds after the main window appears.
            foreach (string other in new[] { "\"product\": \"calrobex-video-transfer\", \"version\": \"1.0.0\"", "\"product\": \"another-product\", \"version\": \"9.0.0\"" })
            {
                File.WriteAllText(manifest, "{" + other + ", \"changelog\": \"无\"}");
                using (Process app = Launch(exe))
                {
                    Assert.True(WaitForWindow("天逸视频传输助手", 30));
                    Assert.False(WaitForWindow("发现新版本", 6));
                    app.Kill();
                }
            }
        }
        finally { File.WriteAllText(manifest, original); }
    }

    [Fact]
    public void AnOfferDuringARunWaitsForItsEndAndIsShownOnce()
    {
        MainForm form = Sheet.OpenWindow(Sheet.NewUrl());
        try
        {
            Type updateType = typeof(MainForm).GetNestedType("AvailableUpdate", System.Reflection.BindingFlags.NonPublic);
            object update = Activator.CreateInstance(updateType);
            // The private nested AvailableUpdate is filled by reflection and passed as the worker
            // result, as a finished background check would deliver it.
            updateType.GetField("Version").SetValue(update, "1.2.0");
            updateType.GetField("Changelog").SetValue(update, "更快的上传");
            var completed = new RunWorkerCompletedEventArgs(update, null, false);
            Sheet.Queue(form, Ui.TempFile("a.mp4", 10));
            Ui.Get<TextBox>(form, "startCellInput").Text = "Sheet1!A1";
            string statusDuringRun = null;
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            // Fires once while the upload is running. The offer must change only the status line
            // and add no message box yet.
            timer.Tick += delegate { timer.Stop(); Ui.Call(form, "UpdateCheckCompleted", form, completed); statusDuringRun = Ui.Get<Label>(form, "currentStatus").Text; Assert.Single(Ui.Messages); };
            // This No answers the offer that is shown after the upload ends.
            Ui.Answer(DialogResult.No);
            timer.Start();
            Ui.Click(form, "startButton");
            Assert.Equal("发现新版本 1.2.0；当前上传完成后会提示更新。", statusDuringRun);
            Assert.Equal(new[] { "完成" }, Ui.Rows(form, 3));
            Assert.Contains("发现天逸视频传输助手新版本 1.2.0。", Ui.Messages[1]);
            Assert.Contains("更新内容：更快的上传", Ui.Messages[1]);
            // Delivering the same result again must not show a second offer.
            Ui.Call(form, "UpdateCheckCompleted", form, completed);
            Assert.Equal(2, Ui.Messages.Count);
        }
        finally { form.Close(); }
    }

    [Fact]
    public void ShowInExplorerStartsExplorerSelectingTheFile()
    {
        MainForm form = Ui.NewWindow();
        string log = Ui.TempFile("explorer.log", 0);
        // Set in this process so that a started explorer.exe inherits it. The log is then expected
        // to receive the /select, argument followed by the selected file's path.
        Environment.SetEnvironmentVariable("STAND_IN_LOG", log);
        try
        {
            string file = Ui.TempFile("shown.mp4", 1);
            Sheet.Queue(form, file);
            Ui.Get<ListView>(form, "filesView").Items[0].Selected = true;
            Ui.Get<ToolStripMenuItem>(form, "showQueueMenuItem").PerformClick();
            Ui.Pump(() => File.ReadAllText(log).Length > 0, 10);
            Assert.Equal("explorer.exe stand-in: /select," + file, File.ReadAllText(log).Trim());
        }
        finally { Environment.SetEnvironmentVariable("STAND_IN_LOG", null); form.Close(); }
    }
}
