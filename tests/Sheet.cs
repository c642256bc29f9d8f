using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using FeishuBatchAttachmentUploader;
using Xunit;

/// <summary>
/// A fresh document of the Feishu stand-in, opened in the dedicated browser (the wrapper of stubs/
/// saved as the chosen browser) from the main window's 打开浏览器.
/// </summary>
static class Sheet
{
    public static readonly string Stubs = FindStubs();

    static string FindStubs()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
        return Path.Combine(dir, "stubs");
    }

    public static string NewUrl() { return "https://tests.feishu.cn/sheets/" + Guid.NewGuid().ToString("N"); }

    static System.Diagnostics.Process lastBrowser;

    /// <summary>
    /// Waits first for the browser of the last window to finish closing, so that its profile is
    /// free again.
    /// </summary>
    public static MainForm OpenWindow(string url)
    {
        if (lastBrowser != null) lastBrowser.WaitForExit(15000);
        File.WriteAllText(Path.Combine(Ui.Settings, "browser-path.txt"), Path.Combine(Stubs, "chromium.exe"));
        MainForm form = Ui.NewWindow();
        Ui.Get<TextBox>(form, "sheetUrlInput").Text = url;
        Ui.Click(form, "openBrowserButton");
        Assert.True(Browser(form).IsOpen, string.Join(" | ", Ui.Messages));
        lastBrowser = Ui.Get<System.Diagnostics.Process>(Browser(form), "chromeProcess");
        return form;
    }

    public static BackgroundFeishuBrowser Browser(MainForm form) { return Ui.Get<BackgroundFeishuBrowser>(form, "browser"); }

    /// <summary>The cells of a sheet as the stand-in server holds them.</summary>
    public static IDictionary<string, object> Cells(string url, string sheet)
    {
        var uri = new Uri(url);
        var request = (HttpWebRequest)WebRequest.Create("https://127.0.0.1/api/doc?path=" + Uri.EscapeDataString(uri.AbsolutePath));
        request.Host = uri.Host;
        using (var response = request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream()))
        {
            var doc = (IDictionary<string, object>)new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd());
            return (IDictionary<string, object>)((IDictionary<string, object>)doc["cells"])[sheet];
        }
    }

    public static void Queue(MainForm form, params string[] paths)
    {
        var data = new DataObject(DataFormats.FileDrop, paths);
        Ui.Call(form, "HandleFileDragDrop", form, new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
    }
}
