/*
 * Tests license authorization end to end: an authorization.json saved in the test settings folder
 * is loaded, checked against the authorization server, and acted on by MainForm's periodic check
 * and its remaining-time label. Every test that writes the file deletes it in a finally block, so
 * other tests start with no saved authorization.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using FeishuBatchAttachmentUploader;
using Xunit;

public class AuthorizationTests
{
    static readonly string StateFile = Path.Combine(Ui.Settings, "authorization.json");

    /// <summary>
    /// Writes the JSON shape that Load reads: a fixed code, not perpetual, and the expiry in
    /// round-trip ("o") format, so the parsed time matches to within a second.
    /// </summary>
    static void SaveAuthorization(DateTime expiresAtUtc)
    {
        File.WriteAllText(StateFile, "{\"licenseCode\":\"TEST-CODE\",\"perpetual\":false,\"expiresAtUtc\":\"" + expiresAtUtc.ToString("o") + "\"}");
    }

    [Fact]
    public void RefusalAtThePeriodicCheckClosesTheWindow()
    {
        SaveAuthorization(DateTime.UtcNow.AddDays(40));
        try
        {
            MainForm form = Ui.NewWindow();
            // The timer handler is called directly instead of waiting for its interval. With the
            // code refused, the window must report it and dispose itself within 20 seconds.
            Ui.Call(form, "AuthorizationTimerTick", form, EventArgs.Empty);
            Ui.Pump(() => form.IsDisposed, 20);
            Assert.Contains("当前授权已失效或不可用。", Ui.Messages[0]);
            Assert.Contains("授权服务器拒绝了此授权", Ui.Messages[0]);
        }
        finally { File.Delete(StateFile); }
    }

    [Fact]
    public void CheckTellsARefusalFromNoConnection()
    {
        var state = new TransferAuthorizationState { LicenseCode = "TEST-CODE" };
        TransferAuthorizationResult refused = TransferAuthorization.Check(state, "sync");
        Assert.False(refused.Active);
        Assert.False(refused.NetworkError);
        Assert.Equal("refused", refused.Status);
        Assert.Contains("授权服务器拒绝了此授权", refused.Message);

        IWebProxy proxy = WebRequest.DefaultWebProxy;
        // Routing requests through a proxy address that the test expects to refuse connections
        // turns the same check into a network error. The proxy is process-wide, so it is restored
        // in finally.
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
        try
        {
            TransferAuthorizationResult offline = TransferAuthorization.Check(state, "sync");
            Assert.False(offline.Active);
            Assert.True(offline.NetworkError);
            Assert.Equal("offline", offline.Status);
        }
        finally { WebRequest.DefaultWebProxy = proxy; }
    }

    [Fact]
    public void LoadReadsTheSavedFileAndTheLabelCountsDownByTheServerClock()
    {
        Assert.Null(TransferAuthorization.Load());
        // An expiry 3 days 5 hours ahead should read as 0 years, 0 months and 3 days, followed by
        // a second line of hours that starts with 0.
        DateTime expires = DateTime.UtcNow.AddDays(3).AddHours(5);
        SaveAuthorization(expires);
        try
        {
            TransferAuthorizationState state = TransferAuthorization.Load();
            Assert.Equal("TEST-CODE", state.LicenseCode);
            Assert.True(state.HasExpiry);
            Assert.Equal(expires, state.ExpiresAtUtc, TimeSpan.FromSeconds(1));

            TransferAuthorization.Check(state, "sync");
            MainForm form = Ui.NewWindow();
            try
            {
                string label = Ui.Get<Label>(form, "authorizationRemainingLabel").Text;
                Assert.StartsWith("授权剩余：0年0月3天\r\n0", label);
                Assert.Contains("时", label);
            }
            finally { form.Close(); }
        }
        finally { File.Delete(StateFile); }
    }
}
