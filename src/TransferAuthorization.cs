using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace FeishuBatchAttachmentUploader
{
    /// <summary>
    /// The authorization saved on this computer: its licence code and, once known, its expiry.
    /// </summary>
    internal sealed class TransferAuthorizationState
    {
        public string LicenseCode = "";
        public bool IsPerpetual;
        public bool HasExpiry;
        public DateTime ExpiresAtUtc;
    }

    internal sealed class TransferAuthorizationResult
    {
        public bool Active;
        public bool NetworkError;
        public string Status = "";
        public string Message = "";
    }

    /// <summary>
    /// Loads the saved authorization and asks the licence server whether it is still active. The
    /// server's clock, learned from the Date header of its last reply, drives the countdown.
    /// </summary>
    internal static class TransferAuthorization
    {
        private const string CheckUrl = "https://updates.example/api/authorization/check";
        private static readonly object clockSync = new object();
        private static DateTime serverUtcAtReply;
        private static Stopwatch sinceReply;

        /// <summary>
        /// Kept beside browser-path.txt in the program's settings folder.
        /// </summary>
        public static string StateFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FeishuBatchAttachmentUploader", "authorization.json"); }
        }

        /// <summary>
        /// Returns null when no authorization is saved, when the file can't be read, or when it holds
        /// no licence code.
        /// </summary>
        public static TransferAuthorizationState Load()
        {
            try
            {
                if (!File.Exists(StateFile)) return null;
                IDictionary<string, object> data = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(StateFile, Encoding.UTF8)) as IDictionary<string, object>;
                if (data == null) return null;
                var state = new TransferAuthorizationState { LicenseCode = GetText(data, "licenseCode") };
                if (String.IsNullOrWhiteSpace(state.LicenseCode)) return null;
                ApplyExpiry(state, data);
                return state;
            }
            catch { return null; }
        }

        /// <summary>
        /// Runs on a worker thread. Only a 2xx reply whose JSON says active counts as active; any other
        /// reply is a refusal carrying the server's status and message, and no reply at all is a
        /// network error.
        /// </summary>
        public static TransferAuthorizationResult Check(TransferAuthorizationState state, string reason)
        {
            var result = new TransferAuthorizationResult();
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create(CheckUrl);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Accept = "application/json";
                request.Timeout = 15000;
                request.ReadWriteTimeout = 15000;
                byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "licenseCode", state.LicenseCode }, { "reason", reason } }));
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                HttpWebResponse response;
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError && ex.Response != null) { response = (HttpWebResponse)ex.Response; }
                using (response)
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8, true))
                {
                    RememberServerTime(response.Headers["Date"]);
                    int code = (int)response.StatusCode;
                    IDictionary<string, object> data = null;
                    try { data = new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()) as IDictionary<string, object>; } catch { }
                    result.Status = data != null && data.ContainsKey("status") ? GetText(data, "status") : code.ToString(CultureInfo.InvariantCulture);
                    result.Message = data != null ? GetText(data, "message") : "";
                    result.Active = code >= 200 && code < 300 && data != null && data.ContainsKey("active") && data["active"] is bool && (bool)data["active"];
                    if (result.Active) ApplyExpiry(state, data);
                }
            }
            catch (Exception ex)
            {
                result.Active = false;
                result.NetworkError = true;
                result.Status = "offline";
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Called every second on the UI thread, so it only adds the time elapsed since the last
        /// reply to the server time that reply carried.
        /// </summary>
        public static bool TryGetServerUtcNow(out DateTime serverUtcNow)
        {
            lock (clockSync)
            {
                serverUtcNow = DateTime.MinValue;
                if (sinceReply == null) return false;
                serverUtcNow = DateTime.SpecifyKind(serverUtcAtReply + sinceReply.Elapsed, DateTimeKind.Utc);
                return true;
            }
        }

        private static void RememberServerTime(string dateHeader)
        {
            DateTime parsed;
            if (!DateTime.TryParseExact(dateHeader ?? "", "r", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed)) return;
            lock (clockSync)
            {
                serverUtcAtReply = parsed;
                sinceReply = Stopwatch.StartNew();
            }
        }

        /// <summary>
        /// Reads "perpetual" and "expiresAtUtc" (ISO 8601) as the saved file and an active reply
        /// both give them.
        /// </summary>
        private static void ApplyExpiry(TransferAuthorizationState state, IDictionary<string, object> data)
        {
            state.IsPerpetual = data.ContainsKey("perpetual") && data["perpetual"] is bool && (bool)data["perpetual"];
            DateTime expires;
            state.HasExpiry = DateTime.TryParse(GetText(data, "expiresAtUtc"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out expires);
            state.ExpiresAtUtc = state.HasExpiry ? DateTime.SpecifyKind(expires, DateTimeKind.Utc) : DateTime.MinValue;
        }

        private static string GetText(IDictionary<string, object> data, string key)
        {
            return data.ContainsKey(key) && data[key] != null ? Convert.ToString(data[key], CultureInfo.InvariantCulture) : "";
        }
    }
}
