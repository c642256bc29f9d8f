/*
 * Keeps one blocking WebSocket to a browser's DevTools endpoint and exchanges JSON commands and
 * events over it. Send writes a numbered command and reads messages until the reply with that id
 * arrives. WaitForEvent reads until an event with the requested method name arrives. All three
 * public methods hold the same lock, so only one caller reads the socket at a time. Events read
 * while waiting for something else go into a shared list, but only file-chooser-opened events are
 * kept there; WaitForEvent checks that list first and DiscardPendingEvents clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace FeishuBatchAttachmentUploader {
sealed class CdpConnection : IDisposable {
  ClientWebSocket socket = new ClientWebSocket();
  object sync = new object();
  int nextId;
  bool disposed;
  List<IDictionary<string, object>> pendingEvents = new List<IDictionary<string, object>>();
  byte[] buffer = new byte[16384];
  /// <summary>
  /// A receive that was started but not yet consumed; it outlives a timed-out call and is finished
  /// by the next read.
  /// </summary>
  Task<WebSocketReceiveResult> pendingReceive;
  public CdpConnection(string webSocketUrl) {
    socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
    // Blocks until connected; a failed connection throws out of the constructor.
    socket.ConnectAsync(new Uri(webSocketUrl), CancellationToken.None).GetAwaiter().GetResult();
  }
  public bool IsOpen { get { return !disposed && socket.State == WebSocketState.Open; } }
  public Dictionary<string, object> Send(string method, IDictionary<string, object> parameters) {
    lock (sync) {
      if (!IsOpen) throw new InvalidOperationException("与专用浏览器的后台连接已断开。");
      // Gives each command a unique id so its reply can be matched, e.g. the first Send uses 1.
      int id = Interlocked.Increment(ref nextId);
      var payload = Serializer().Serialize(new Dictionary<string,object>{{"id", id}, {"method", method}, {"params", parameters ?? new Dictionary<string,object>()}});
      byte[] bytes = Encoding.UTF8.GetBytes(payload);
      // This one 30-second limit covers the send and every read up to the matching reply; on
      // expiry OperationCanceledException escapes Send.
      using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(30))) {
        socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancel.Token).GetAwaiter().GetResult();
        while (true) {
          string text = ReceiveMessage(cancel.Token);
          var response = Serializer().DeserializeObject(text) as IDictionary<string, object>;
          if (response == null) continue;
          if (!response.ContainsKey("id")) {
            SavePendingEvent(response);
            continue;
          }
          // Replies with another id, such as one left over from an earlier timed-out command, are
          // dropped.
          if (Convert.ToInt32(response["id"]) != id) continue;
          if (response.ContainsKey("error")) {
            var error = response["error"] as IDictionary<string, object>;
            string message = error != null && error.ContainsKey("message") ? Convert.ToString(error["message"]) : "浏览器调试命令失败";
            throw new InvalidOperationException(method + "：" + message);
          }
          // Returns the whole reply, not just its result member.
          return new Dictionary<string, object>(response);
        }
      }
    }
  }
  public IDictionary<string, object> WaitForEvent(string method, int timeoutMs) {
    lock (sync) {
      // Saved events are searched first, oldest first, and a match is removed so it is returned
      // only once.
      for (int i = 0; i < pendingEvents.Count; i++) {
        if (string.Equals(Convert.ToString(pendingEvents[i]["method"]), method, StringComparison.Ordinal)) {
          var found = pendingEvents[i];
          pendingEvents.RemoveAt(i);
          return found.ContainsKey("params") ? found["params"] as IDictionary<string, object> : null;
        }
      }
      try {
        using (var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(timeoutMs))) {
          while (true) {
            string text = ReceiveMessage(cancel.Token);
            var response = Serializer().DeserializeObject(text) as IDictionary<string, object>;
            // Command replies read here are dropped, so a late reply to an earlier Send is lost.
            if (response == null || response.ContainsKey("id")) continue;
            string responseMethod = response.ContainsKey("method") ? Convert.ToString(response["method"]) : "";
            if (string.Equals(responseMethod, method, StringComparison.Ordinal)) return response.ContainsKey("params") ? response["params"] as IDictionary<string, object> : null;
            SavePendingEvent(response);
          }
        }
      } catch (OperationCanceledException) {
        // A timeout returns null, which callers cannot tell apart from a matching event that has
        // no params.
        return null;
      }
    }
  }
  public void DiscardPendingEvents(string method) {
    lock (sync) {
      // Walks backwards so RemoveAt does not shift entries that are still to be checked.
      for (int i = pendingEvents.Count - 1; i >= 0; i--) {
        if (string.Equals(Convert.ToString(pendingEvents[i]["method"]), method, StringComparison.Ordinal)) pendingEvents.RemoveAt(i);
      }
    }
  }
  void SavePendingEvent(IDictionary<string, object> response) {
    if (!response.ContainsKey("method")) return;
    // Any other unsolicited event is dropped.
    if (!string.Equals(Convert.ToString(response["method"]), "Page.fileChooserOpened", StringComparison.Ordinal)) return;
    pendingEvents.Add(response);
  }
  static JavaScriptSerializer Serializer() {
    // A fresh serializer on each call, allowing JSON up to 50 MB and nesting up to 100 levels.
    return new JavaScriptSerializer { MaxJsonLength = 50 * 1024 * 1024, RecursionLimit = 100 };
  }
  string ReceiveMessage(CancellationToken cancellationToken) {
    using (var stream = new MemoryStream()) {
      while (true) {
        // Only the wait is cancelled: cancelling ReceiveAsync would abort the socket, so a
        // receive still pending at a timeout is taken up by the next read.
        if (pendingReceive == null) pendingReceive = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
        // A faulted receive is swallowed here so GetResult below rethrows its own exception;
        // cancellation is not caught and escapes.
        try { pendingReceive.Wait(cancellationToken); } catch (AggregateException) {}
        var received = pendingReceive;
        pendingReceive = null;
        var result = received.GetAwaiter().GetResult();
        if (result.MessageType == WebSocketMessageType.Close) throw new InvalidOperationException("专用浏览器已关闭。");
        // A message larger than the 16 KB buffer arrives in several fragments, which are joined
        // until EndOfMessage.
        stream.Write(buffer, 0, result.Count);
        if (result.EndOfMessage) break;
      }
      return Encoding.UTF8.GetString(stream.ToArray());
    }
  }
  public void Dispose() {
    // A second call does nothing, and close errors are ignored so the socket is still disposed.
    if (disposed) return;
    disposed = true;
    try { if (socket.State == WebSocketState.Open) socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "closing", CancellationToken.None).GetAwaiter().GetResult(); } catch {}
    socket.Dispose();
  }
}
}
