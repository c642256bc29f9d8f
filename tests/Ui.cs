/*
 * Test harness shared by every test class; parallel test runs are turned off for the assembly
 * because all of its state is static. A single WinForms timer, started by the first NewWindow,
 * scans open forms every 100 ms. Modal dialogs keep pumping messages, so the timer can answer them
 * while a click on the main window is still blocked. Expectations are matched to dialogs in order,
 * and reflection helpers reach MainForm's private members.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FeishuBatchAttachmentUploader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives MainForm as a user would: its own controls and handlers, with the message boxes and
/// dialogs it opens answered by pressing their buttons. The settings folder is a fresh one.
/// </summary>
static class Ui
{
    public static readonly string Settings;
    /// <summary>
    /// Text of each message box in the order shown. NewWindow clears it, so indexes count from the
    /// window's creation.
    /// </summary>
    public static readonly List<string> Messages = new List<string>();
    static readonly Queue<Tuple<string, Action<Form>>> expected = new Queue<Tuple<string, Action<Form>>>();
    static readonly HashSet<Form> handled = new HashSet<Form>();
    static System.Windows.Forms.Timer watcher;

    static Ui()
    {
        // XDG_DATA_HOME is set before LocalApplicationData is read, so on Mono that folder, and
        // the program's settings beneath it, land in a fresh temporary directory.
        string data = Path.Combine(Path.GetTempPath(), "uploader-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FeishuBatchAttachmentUploader");
        Directory.CreateDirectory(Settings);
    }

    public static MainForm NewWindow()
    {
        Messages.Clear(); expected.Clear(); handled.Clear();
        if (watcher == null)
        {
            watcher = new System.Windows.Forms.Timer { Interval = 100 };
            watcher.Tick += delegate { AnswerOpenDialogs(); };
            watcher.Start();
        }
        var form = new MainForm();
        form.Show();
        // DoEvents lets the new window process its startup messages before the test touches it.
        Application.DoEvents();
        return form;
    }

    /// <summary>The next dialog titled so (any, when null) is handed to act.</summary>
    public static void Expect(string title, Action<Form> act) { expected.Enqueue(Tuple.Create(title, act)); }

    /// <summary>The next message box is answered with this button.</summary>
    public static void Answer(DialogResult result) { Expect(null, f => Press(f, result)); }

    static void AnswerOpenDialogs()
    {
        foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
        {
            // A form is handled at most once, so a dialog that stays open across several ticks is
            // neither answered nor recorded twice.
            if (form is MainForm || !form.Visible || handled.Contains(form)) continue;
            handled.Add(form);
            bool messageBox = form.GetType().Name == "MessageBoxForm";
            if (messageBox) Messages.Add(MessageText(form));
            // An expectation is used only by a dialog whose title matches, or by any dialog when
            // its title is null. An unmatched message box gets OK, and any other unmatched dialog
            // is left open.
            if (expected.Count > 0 && (expected.Peek().Item1 == null || expected.Peek().Item1 == form.Text)) expected.Dequeue().Item2(form);
            else if (messageBox) Press(form, DialogResult.OK);
        }
    }

    static string MessageText(Form box)
    {
        // Joins every non-null private string field of the box, so the result may hold more than
        // the message. Tests therefore use Contains or take the first line.
        return string.Join("\n", box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(box) as string).Where(s => s != null));
    }

    static void Press(Form form, DialogResult result)
    {
        // Finds a button by its DialogResult, or by its caption without the & mnemonic equal to
        // the enum name such as Yes. Otherwise it takes the first button, or sets the result
        // directly on a form that has none.
        Button button = Controls<Button>(form).FirstOrDefault(b => b.DialogResult == result || b.Text.Replace("&", "") == result.ToString()) ?? Controls<Button>(form).FirstOrDefault();
        if (button != null) button.PerformClick(); else form.DialogResult = result;
    }

    public static IEnumerable<T> Controls<T>(Control parent) where T : Control
    {
        foreach (Control child in parent.Controls)
        {
            if (child is T) yield return (T)child;
            foreach (T inner in Controls<T>(child)) yield return inner;
        }
    }

    /// <summary>Types a path into a file dialog and presses its open button.</summary>
    public static void ChooseFile(Form dialog, string fileNames)
    {
        Controls<ComboBox>(dialog).First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = fileNames;
        Controls<Button>(dialog).First(b => b.DialogResult == DialogResult.OK || b.Text.Replace("&", "") == "Open").PerformClick();
    }

    public static T Get<T>(object target, string field)
    {
        return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }

    public static object Call(object target, string method, params object[] args)
    {
        Type type = target as Type ?? target.GetType();
        // A Type target means a static method called with a null instance. The inner exception is
        // rethrown so assertions see the method's own exception.
        try { return type.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target is Type ? null : target, args); }
        catch (TargetInvocationException ex) { throw ex.InnerException; }
    }

    public static void Click(MainForm form, string button) { Get<Button>(form, button).PerformClick(); Application.DoEvents(); }

    public static void Pump(Func<bool> until, int seconds)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        // Polls every 50 ms while pumping messages, then asserts, putting the recorded messages
        // into the failure text.
        while (!until() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(50); }
        Assert.True(until(), "waited " + seconds + " s; messages: " + string.Join(" | ", Messages));
    }

    public static string[] Rows(MainForm form, int column)
    {
        // Column 1 holds the target, column 2 the file name and column 3 the status, as the tests
        // read them.
        return Get<ListView>(form, "filesView").Items.Cast<ListViewItem>().Select(i => i.SubItems[column].Text).ToArray();
    }

    public static string TempFile(string name, int bytes)
    {
        // Each file gets its own folder, so tests can reuse a name such as x or a.mp4 without
        // clashing. The content is zero bytes of the given length.
        string folder = Path.Combine(Path.GetTempPath(), "uploader-files-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, name);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }
}
