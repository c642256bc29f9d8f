/*
 * Drives a Chromium-family browser through its DevTools debugging interface to operate a Feishu or
 * Lark spreadsheet page from outside the page. Open either reuses a browser already listening on
 * the port recorded in the profile's DevToolsActivePort file or launches a new one. It then finds
 * the Feishu page target through the /json/list endpoint and opens a CdpConnection to it. The
 * other public methods call EnsureConnected and then run JavaScript in the page through
 * EvaluateString. SelectSheet, SelectCell and UploadFile also send simulated mouse, keyboard or
 * file-chooser commands. The port, the connection and the launched process are shared state across
 * calls, so Open must succeed before anything else can reconnect, and Dispose closes both the
 * connection and the browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace FeishuBatchAttachmentUploader
{
    /// <summary>
    /// Holds one browser and one page-level DevTools connection for its lifetime. Open refuses to
    /// run after Dispose; the other methods rely on the port that Open discovers.
    /// </summary>
    internal sealed class BackgroundFeishuBrowser : IDisposable
    {
        /// <summary>
        /// Profile folder under LocalApplicationData, with a separate folder for each browser
        /// executable name. Logins persist here between runs, and the browser writes its
        /// DevToolsActivePort file here.
        /// </summary>
        private readonly string userDataDirectory;
        /// <summary>
        /// Full path of the browser executable, which can be any Chromium-based browser, not only
        /// Chrome.
        /// </summary>
        private readonly string chromePath;
        /// <summary>
        /// Set only when this instance launches the browser; it stays null when Open reuses a
        /// browser that is already running.
        /// </summary>
        private Process chromeProcess;
        /// <summary>
        /// Connection to the page target, not the browser target. EnsureConnected replaces it when
        /// it is null or has closed.
        /// </summary>
        private CdpConnection cdp;
        private string pageWebSocketUrl;
        private string pageTargetId;
        /// <summary>
        /// Stays 0 until a port is known. EnsureConnected and Dispose treat a value of 0 or less as
        /// "Open never succeeded".
        /// </summary>
        private int debugPort;
        private bool disposed;

        /// <summary>
        /// Chains to the main constructor with no preferred path, so the browser is found
        /// automatically.
        /// </summary>
        public BackgroundFeishuBrowser()
            : this(null)
        {
        }

        /// <summary>
        /// The preferred path is used only if that file exists; otherwise FindBrowserPath runs, and
        /// it throws FileNotFoundException when no browser is found, so construction itself can
        /// fail.
        /// </summary>
        public BackgroundFeishuBrowser(string preferredBrowserPath)
        {
            if (!string.IsNullOrWhiteSpace(preferredBrowserPath) && File.Exists(preferredBrowserPath))
                chromePath = Path.GetFullPath(preferredBrowserPath);
            else
                chromePath = FindBrowserPath();
            // The profile folder is named after the executable, e.g. "chrome.exe" gives
            // "ChromeProfile" and "msedge.exe" gives "msedgeProfile".
            string browserName = Path.GetFileNameWithoutExtension(chromePath);
            string profileName = string.Equals(browserName, "chrome", StringComparison.OrdinalIgnoreCase)
                ? "ChromeProfile"
                : browserName + "Profile";
            userDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FeishuBatchAttachmentUploader", profileName);
        }

        /// <summary>
        /// Reports only whether the socket is open, not whether the browser process is still alive.
        /// </summary>
        public bool IsOpen
        {
            get { return cdp != null && cdp.IsOpen; }
        }

        public string ProfileDirectory
        {
            get { return userDataDirectory; }
        }

        /// <summary>
        /// Checks the link, then either reuses the live connection or finds or launches a browser,
        /// waits for its debug port and Feishu page, connects, and navigates to the sheet.
        /// </summary>
        public void Open(string sheetUrl)
        {
            if (disposed) throw new ObjectDisposedException("BackgroundFeishuBrowser");
            if (string.IsNullOrWhiteSpace(sheetUrl) || !sheetUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("请填写以 https:// 开头的飞书表格链接。");
            Uri parsed;
            // Any host ending in either suffix passes, including subdomains such as
            // "abc.feishu.cn".
            if (!Uri.TryCreate(sheetUrl, UriKind.Absolute, out parsed) || (!parsed.Host.EndsWith("feishu.cn", StringComparison.OrdinalIgnoreCase) && !parsed.Host.EndsWith("larksuite.com", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("链接必须是飞书或 Lark 云文档地址。");
            // Fast path: if a connection is already open, the same tab is reused for the new sheet
            // instead of starting another browser. chromeProcess is null when the browser was
            // reused, which is why a null process counts as alive here.
            if ((chromeProcess == null || !chromeProcess.HasExited) && cdp != null && cdp.IsOpen)
            {
                NavigateTo(sheetUrl);
                cdp.Send("Page.bringToFront", new Dictionary<string, object>());
                return;
            }

            // The folder has to exist before the browser is told to use it and before the port
            // file is probed.
            Directory.CreateDirectory(userDataDirectory);
            // With --remote-debugging-port=0, Chromium writes the port it chose as the first line
            // of this file in the user-data directory.
            string portFile = Path.Combine(userDataDirectory, "DevToolsActivePort");
            bool reused = false;
            // A leftover file from a browser that has since closed points at a dead port. In that
            // case the /json/version request fails within its 1.5 s timeout, and the catch falls
            // through to launching a new browser.
            try
            {
                if (File.Exists(portFile))
                {
                    string[] existing = File.ReadAllLines(portFile);
                    int existingPort;
                    if (existing.Length > 0 && int.TryParse(existing[0].Trim(), out existingPort) && existingPort > 0)
                    {
                        DownloadString("http://127.0.0.1:" + existingPort + "/json/version");
                        debugPort = existingPort;
                        reused = true;
                    }
                }
            }
            catch
            {
                reused = false;
            }

            if (!reused)
            {
            // Deletes the stale file first, so the wait loop below can only read the port written
            // by the newly started browser.
            try { if (File.Exists(portFile)) File.Delete(portFile); } catch {}
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = chromePath;
            // Port 0 lets the browser pick a free port and record it in the file.
            // --remote-allow-origins=* lets the WebSocket client connect. Any double quote in the
            // URL becomes %22, so it cannot end the quoted command-line argument early.
            psi.Arguments = "--remote-debugging-port=0 --remote-allow-origins=* --user-data-dir=\"" + userDataDirectory + "\" --no-first-run --no-default-browser-check \"" + sheetUrl.Replace("\"", "%22") + "\"";
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            chromeProcess = Process.Start(psi);

            // Polls every 200 ms for up to 30 s until the new browser has written its port.
            DateTime until = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < until)
            {
                // Fails at once if the browser exits during startup instead of waiting out the
                // full 30 s.
                if (chromeProcess == null || chromeProcess.HasExited) throw new InvalidOperationException("所选浏览器进程已退出。请检查浏览器安装后重试。");
                try
                    {
                        if (File.Exists(portFile))
                        {
                            string[] lines = File.ReadAllLines(portFile);
                            // TryParse writes straight into debugPort; a failed parse leaves it 0,
                            // so the loop keeps polling.
                            if (lines.Length > 0 && int.TryParse(lines[0].Trim(), out debugPort) && debugPort > 0) break;
                        }
                }
                catch {}
                Thread.Sleep(200);
            }
            // Reached after the deadline; debugPort is still 0 only if no valid port line was ever
            // read.
            if (debugPort <= 0) throw new TimeoutException("所选浏览器没有启动远程调试接口。请尝试使用 Chrome、Edge 或其他 Chromium 浏览器。");
            }

            // Both paths meet here. The first page target whose URL is on a Feishu or Lark host
            // becomes the connection target, and it may not yet be the requested sheet.
            pageWebSocketUrl = WaitForFeishuPage(TimeSpan.FromSeconds(30));
            cdp = new CdpConnection(pageWebSocketUrl);
            // Enables the Page, Runtime and DOM domains. Page must be enabled for
            // Page.fileChooserOpened events, which UploadFile waits for.
            cdp.Send("Page.enable", new Dictionary<string, object>());
            cdp.Send("Runtime.enable", new Dictionary<string, object>());
            cdp.Send("DOM.enable", new Dictionary<string, object>());
            // Needed because the found target may show a different Feishu page; NavigateTo returns
            // at once if it is already the same document.
            NavigateTo(sheetUrl);
            cdp.Send("Page.bringToFront", new Dictionary<string, object>());
        }

        /// <summary>
        /// Compares only host and path, so a link that differs only in query or fragment is treated
        /// as already open and is not reloaded. Otherwise it navigates and polls every 250 ms for
        /// up to 35 s, swallowing evaluation errors thrown while the old document is torn down.
        /// </summary>
        public void NavigateTo(string sheetUrl)
        {
            EnsureConnected();
            string sameDocumentScript = "(() => {\n" +
                "  const target = new URL(" + Json(sheetUrl) + "), current = new URL(location.href);\n" +
                "  return current.host === target.host && current.pathname === target.pathname;\n" +
                "})()";
            if (EvaluateString(sameDocumentScript) == "true") return;
            cdp.Send("Page.navigate", new Dictionary<string, object> { { "url", sheetUrl } });
            DateTime until = DateTime.UtcNow.AddSeconds(35);
            while (DateTime.UtcNow < until)
            {
                try
                {
                    // The state reads e.g. "complete|true|ready" once the load has finished on the
                    // target path and the body has text. "interactive|true|ready" or
                    // "complete|true|" keep the loop waiting.
                    string state = EvaluateString("(() => {\n  const target = new URL(" + Json(sheetUrl) + "), current = new URL(location.href);\n  const same = current.host === target.host && current.pathname === target.pathname;\n  return document.readyState + '|' + same + '|' + ((document.body && document.body.innerText) ? 'ready' : '');\n})()");
                    // After a match, it waits another 700 ms before returning, so content that
                    // loads after readyState completes has time to render.
                    if (state.IndexOf("complete|true|ready", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        System.Threading.Thread.Sleep(700);
                        return;
                    }
                }
                catch {}
                System.Threading.Thread.Sleep(250);
            }
            throw new TimeoutException("切换飞书主表格超时。请确认链接有效且已登录飞书。");
        }

        /// <summary>
        /// Collects visible controls whose value, or whose label or title, holds an A1-style
        /// address: 1–3 letters, an optional $, and a row starting at 1. It ranks them by name-box
        /// wording (+100), top under 260 px (+20) and left under 500 px (+10), and returns the best
        /// with $ removed and in upper case, e.g. "$b$12" becomes "B12". It returns "" when no
        /// control matches.
        /// </summary>
        public string ReadSelectedCell()
        {
            EnsureConnected();
            string value = EvaluateString("(() => {\n" +
                "  const re = /^\\$?[A-Z]{1,3}\\$?[1-9][0-9]*$/i;\n" +
                "  const controls = Array.from(document.querySelectorAll('input:not([type=file]),textarea,[contenteditable=true],[role=textbox],[aria-label],[title]'));\n" +
                "  const candidates = controls.map(e => {\n" +
                "    const r = e.getBoundingClientRect(), s = getComputedStyle(e);\n" +
                "    const value = (typeof e.value === 'string' ? e.value : '') || e.innerText || e.textContent || e.getAttribute('aria-valuetext') || e.getAttribute('value') || '';\n" +
                "    const meta = [e.getAttribute('aria-label'),e.getAttribute('title'),e.getAttribute('placeholder'),e.getAttribute('data-testid')].filter(Boolean).join(' ');\n" +
                "    const named = /name.?box|range|cell|单元格|名称框|定位/i.test(meta);\n" +
                "    const visible = r.width > 0 && r.height > 0 && s.visibility !== 'hidden' && s.display !== 'none';\n" +
                "    const address = meta.match(/\\$?[A-Z]{1,3}\\$?[1-9][0-9]*/i);\n" +
                "    return {value: value.trim() || (address ? address[0] : ''), meta, named, visible, top: r.top, left: r.left};\n" +
                "  }).filter(x => x.visible && re.test(x.value));\n" +
                "  candidates.sort((a,b) => {\n" +
                "    const as = (a.named ? 100 : 0) + (a.top >= 0 && a.top < 260 ? 20 : 0) + (a.left >= 0 && a.left < 500 ? 10 : 0);\n" +
                "    const bs = (b.named ? 100 : 0) + (b.top >= 0 && b.top < 260 ? 20 : 0) + (b.left >= 0 && b.left < 500 ? 10 : 0);\n" +
                "    return bs - as;\n" +
                "  });\n" +
                "  return candidates.length ? candidates[0].value.replace(/\\$/g,'').toUpperCase() : '';\n" +
                "})()");
            return value;
        }

        /// <summary>
        /// Looks for the active sheet tab among short, single-line, visible labels in a band from
        /// 20 to 155 px down and under 900 px across. Each label scores on its own element and on
        /// up to two parents with the same text: aria selected, pressed or current gives 100, an
        /// active-style class 80, a blue border or background 70, blue text 60. Returns "" when
        /// nothing can be identified.
        /// </summary>
        public string ReadSelectedSheetName()
        {
            EnsureConnected();
            // Labels are deduplicated by text and position, keeping the smallest box and the
            // highest score. A scored label with at least one other label in the same row wins,
            // since the peer count includes itself. Otherwise the top scored label wins, or the
            // only label found.
            return EvaluateString("(() => {\n" +
                "  const norm = s => (s || '').replace(/\\s+/g,' ').trim();\n" +
                "  const visible = e => { const r=e.getBoundingClientRect(), s=getComputedStyle(e); return r.width>0 && r.height>0 && s.visibility!=='hidden' && s.display!=='none'; };\n" +
                "  const activeClass = /(^|[\\s_-])(active|selected|current|is-active|is-selected|tab-active|tab-selected)([\\s_-]|$)/i;\n" +
                "  const labels = Array.from(document.querySelectorAll('[role=tab],button,a,[title],[aria-label],span,div')).map(e => {\n" +
                "    const r=e.getBoundingClientRect(), s=getComputedStyle(e);\n" +
                "    const text=norm(e.innerText || e.textContent || '');\n" +
                "    if(!text || text.length>30 || /[\\r\\n]/.test(text) || /^[+＋×−-]$/.test(text)) return null;\n" +
                "    if(!visible(e) || r.top<20 || r.top>=155 || r.left<0 || r.left>=900 || r.width<18 || r.width>190 || r.height<12 || r.height>52) return null;\n" +
                "    const candidates=[e];\n" +
                "    let p=e.parentElement;\n" +
                "    for(let i=0;p && i<2;i++,p=p.parentElement){\n" +
                "      const pr=p.getBoundingClientRect();\n" +
                "      if(norm(p.innerText || p.textContent || '')===text && pr.width>=18 && pr.width<=210 && pr.height>=12 && pr.height<=58) candidates.push(p);\n" +
                "    }\n" +
                "    let score=0;\n" +
                "    for(const c of candidates){\n" +
                "      const cs=getComputedStyle(c);\n" +
                "      const aria=(c.getAttribute('aria-selected')==='true' || c.getAttribute('aria-pressed')==='true' || c.getAttribute('aria-current')==='true');\n" +
                "      const cls=c.getAttribute('class') || '';\n" +
                "      const blueText=/rgb\\(\\s*(51,\\s*112,\\s*255|20,\\s*86,\\s*240)\\s*\\)/i.test(cs.color);\n" +
                "      const blueBorder=parseFloat(cs.borderBottomWidth)>0 && /rgb\\(\\s*(51,\\s*112,\\s*255|20,\\s*86,\\s*240)\\s*\\)/i.test(cs.borderBottomColor);\n" +
                "      const blueBackground=/rgb\\(\\s*(51,\\s*112,\\s*255|20,\\s*86,\\s*240)\\s*\\)/i.test(cs.backgroundColor);\n" +
                "      if(aria) score=Math.max(score,100);\n" +
                "      if(activeClass.test(cls)) score=Math.max(score,80);\n" +
                "      if(blueBorder || blueBackground) score=Math.max(score,70);\n" +
                "      if(blueText) score=Math.max(score,60);\n" +
                "    }\n" +
                "    return {text,top:r.top,left:r.left,width:r.width,height:r.height,area:r.width*r.height,score};\n" +
                "  }).filter(Boolean);\n" +
                "  const unique=[];\n" +
                "  labels.sort((a,b)=>a.area-b.area);\n" +
                "  labels.forEach(x=>{\n" +
                "    const same=unique.find(y=>y.text===x.text && Math.abs(y.top-x.top)<4 && Math.abs(y.left-x.left)<8);\n" +
                "    if(!same) unique.push(x); else if(x.score>same.score) same.score=x.score;\n" +
                "  });\n" +
                "  const selected=unique.filter(x=>x.score>0).sort((a,b)=>b.score-a.score || a.area-b.area);\n" +
                "  for(const candidate of selected){\n" +
                "    const peers=unique.filter(x=>Math.abs(x.top-candidate.top)<9 && Math.abs(x.left-candidate.left)<600);\n" +
                "    if(peers.length>=2) return candidate.text;\n" +
                "  }\n" +
                "  if(selected.length) return selected[0].text;\n" +
                "  return unique.length===1 ? unique[0].text : '';\n" +
                "})()");
        }

        /// <summary>
        /// An empty or whitespace name does nothing. For up to 15 s it checks the active tab every
        /// 150 ms and clicks the matching tab at most once every 900 ms. The name comparison
        /// ignores case and surrounding spaces.
        /// </summary>
        public void SelectSheet(string sheetName)
        {
            if (string.IsNullOrWhiteSpace(sheetName)) return;
            EnsureConnected();
            string wanted = sheetName.Trim();
            DateTime deadline = DateTime.UtcNow.AddSeconds(15);
            DateTime nextClick = DateTime.MinValue;
            bool clicked = false;
            while (DateTime.UtcNow < deadline)
            {
                // Checked before each click, so a sheet that is already active costs no click at
                // all.
                if (string.Equals(ReadSelectedSheetName(), wanted, StringComparison.OrdinalIgnoreCase)) return;
                if (DateTime.UtcNow >= nextClick)
                {
                    // Returns the centre of the best visible label whose text equals the wanted
                    // name. It prefers tabs, buttons, links or anything with tab or sheet in its
                    // class or role, then the smallest box. The position band is slightly wider
                    // than the one in ReadSelectedSheetName.
                    string point = EvaluateString("(() => {\n" +
                        "  const wanted = " + Json(sheetName.Trim()) + ";\n" +
                        "  const norm = s => (s || '').replace(/\\s+/g,' ').trim();\n" +
                        "  const visible = e => { const r=e.getBoundingClientRect(), s=getComputedStyle(e); return r.width>0 && r.height>0 && s.visibility!=='hidden' && s.display!=='none'; };\n" +
                        "  const nodes = Array.from(document.querySelectorAll('[role=tab],button,a,[title],[aria-label],span,div'));\n" +
                        "  const matches = nodes.map(e=>{\n" +
                        "    const r=e.getBoundingClientRect();\n" +
                        "    const text=norm(e.innerText || e.textContent || e.getAttribute('aria-label') || e.getAttribute('title'));\n" +
                        "    if(!visible(e) || text.toLowerCase()!==wanted.toLowerCase() || r.top<20 || r.top>=155 || r.left<0 || r.left>=900 || r.width<18 || r.width>210 || r.height<12 || r.height>58 || /[\\r\\n]/.test(text)) return null;\n" +
                        "    const meta=[e.getAttribute('role'),e.getAttribute('class'),e.getAttribute('data-testid')].filter(Boolean).join(' ');\n" +
                        "    const semantic=e.getAttribute('role')==='tab' || /tab|sheet/i.test(meta) || /^(BUTTON|A)$/i.test(e.tagName);\n" +
                        "    return {x:r.left+r.width/2,y:r.top+r.height/2,score:semantic?100:0,area:r.width*r.height};\n" +
                        "  }).filter(Boolean).sort((a,b)=>b.score-a.score || a.area-b.area);\n" +
                        "  return matches.length ? JSON.stringify(matches[0]) : 'NOT_FOUND';\n" +
                        "})()");
                    if (point != "NOT_FOUND" && !string.IsNullOrWhiteSpace(point))
                    {
                        IDictionary<string, object> coords = NewSerializer().DeserializeObject(point) as IDictionary<string, object>;
                        if (coords != null && coords.ContainsKey("x") && coords.ContainsKey("y"))
                        {
                            // Records that a matching tab was seen, which decides between the two
                            // exceptions thrown after the loop.
                            clicked = true;
                            // The coordinates come from getBoundingClientRect, so they are
                            // viewport CSS pixels, the same space Input.dispatchMouseEvent uses.
                            ClickPagePoint(Convert.ToDouble(coords["x"]), Convert.ToDouble(coords["y"]));
                            nextClick = DateTime.UtcNow.AddMilliseconds(900);
                        }
                    }
                    else nextClick = DateTime.UtcNow.AddMilliseconds(900);
                }
                Thread.Sleep(150);
            }
            string final = ReadSelectedSheetName();
            // InvalidOperationException means no matching tab was ever visible; TimeoutException
            // means tabs were clicked but the page never reported the wanted sheet as active.
            if (!clicked) throw new InvalidOperationException("当前主表格中找不到可见的子表格标签“" + sheetName + "”。");
            throw new TimeoutException("切换到子表格“" + sheetName + "”失败；页面当前识别为“" + (string.IsNullOrWhiteSpace(final) ? "未知" : final) + "”。");
        }

        /// <summary>
        /// Sends a move, a left-button press and a release at one point, in that order, so the page
        /// sees a full click sequence.
        /// </summary>
        private void ClickPagePoint(double x, double y)
        {
            EnsureConnected();
            cdp.Send("Input.dispatchMouseEvent", new Dictionary<string, object>{{"type","mouseMoved"},{"x",x},{"y",y}});
            cdp.Send("Input.dispatchMouseEvent", new Dictionary<string, object>{{"type","mousePressed"},{"x",x},{"y",y},{"button","left"},{"clickCount",1}});
            cdp.Send("Input.dispatchMouseEvent", new Dictionary<string, object>{{"type","mouseReleased"},{"x",x},{"y",y},{"button","left"},{"clickCount",1}});
        }

        /// <summary>
        /// Focuses the cell-address box and selects its text so typing replaces it. It types the
        /// address in upper case, presses Enter, blurs the box and waits 450 ms. It then reads the
        /// box back and throws if it does not equal the address, ignoring case. address must not be
        /// null.
        /// </summary>
        public void SelectCell(string address)
        {
            EnsureConnected();
            // If no visible control already holds an address, the script falls back to a control
            // with name-box wording, then to an input or textarea in the top-left area. It returns
            // NO_CELL_BOX only when all of these fail.
            string script = "(() => {\n" +
                "  const re = /^\\$?[A-Z]{1,3}\\$?[1-9][0-9]*$/i;\n" +
                "  const controls = Array.from(document.querySelectorAll('input:not([type=file]),textarea,[contenteditable=true],[role=textbox],[aria-label],[title]'));\n" +
                "  const candidates = controls.map(e => {\n" +
                "    const r = e.getBoundingClientRect(), s = getComputedStyle(e);\n" +
                "    const value = (typeof e.value === 'string' ? e.value : '') || e.innerText || e.textContent || e.getAttribute('aria-valuetext') || e.getAttribute('value') || '';\n" +
                "    const meta = [e.getAttribute('aria-label'),e.getAttribute('title'),e.getAttribute('placeholder'),e.getAttribute('data-testid')].filter(Boolean).join(' ');\n" +
                "    const named = /name.?box|range|cell|单元格|名称框|定位/i.test(meta);\n" +
                "    const visible = r.width > 0 && r.height > 0 && s.visibility !== 'hidden' && s.display !== 'none';\n" +
                "    const address = meta.match(/\\$?[A-Z]{1,3}\\$?[1-9][0-9]*/i);\n" +
                "    return {e, value: value.trim() || (address ? address[0] : ''), named, visible, top: r.top, left: r.left};\n" +
                "  }).filter(x => x.visible);\n" +
                "  const score = x => (x.named ? 100 : 0) + (x.top >= 0 && x.top < 260 ? 20 : 0) + (x.left >= 0 && x.left < 500 ? 10 : 0);\n" +
                "  candidates.sort((a,b) => score(b)-score(a));\n" +
                "  let target = candidates.find(x => re.test(x.value));\n" +
                "  if (!target) target = candidates.find(x => x.named) || candidates.find(x => x.top >= 0 && x.top < 260 && x.left >= 0 && x.left < 500 && /input|textarea/i.test(x.e.tagName));\n" +
                "  if (!target) return 'NO_CELL_BOX';\n" +
                "  const e = target.e;\n" +
                "  e.focus();\n" +
                "  if (typeof e.select === 'function') e.select();\n" +
                "  else if (e.isContentEditable) {\n" +
                "    const range = document.createRange(); range.selectNodeContents(e);\n" +
                "    const selection = window.getSelection(); selection.removeAllRanges(); selection.addRange(range);\n" +
                "  }\n" +
                "  return 'OK';\n" +
                "})()";
            string field = EvaluateString(script);
            if (field == "NO_CELL_BOX") throw new InvalidOperationException("没有找到飞书的单元格地址框。请确认打开的是飞书电子表格页面，再重试；也可以直接在助手里输入目标格。");
            // Input.insertText types into whatever element has focus, which is the box the script
            // just focused and selected.
            cdp.Send("Input.insertText", new Dictionary<string, object> { { "text", address.ToUpperInvariant() } });
            cdp.Send("Input.dispatchKeyEvent", new Dictionary<string, object> { { "type", "keyDown" }, { "key", "Enter" }, { "code", "Enter" }, { "windowsVirtualKeyCode", 13 }, { "nativeVirtualKeyCode", 13 } });
            cdp.Send("Input.dispatchKeyEvent", new Dictionary<string, object> { { "type", "keyUp" }, { "key", "Enter" }, { "code", "Enter" }, { "windowsVirtualKeyCode", 13 }, { "nativeVirtualKeyCode", 13 } });
            // Moves focus off the box after Enter before ReadSelectedCell reads the box back.
            EvaluateString("(() => { const e = document.activeElement; if (e && typeof e.blur === 'function') e.blur(); return 'OK'; })()");
            Thread.Sleep(450);
            string selected = ReadSelectedCell();
            if (!string.Equals(selected, address, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("定位后读到的单元格是 " + (string.IsNullOrEmpty(selected) ? "未知" : selected) + "，预期 " + address + "。");
        }

        /// <summary>
        /// Counts non-overlapping, case-insensitive occurrences of the bare file name, with its
        /// directory removed, in the page's visible text. For example, "aa" in "aaa" counts 1. A
        /// non-numeric result gives 0.
        /// </summary>
        public int CountFileName(string filename)
        {
            EnsureConnected();
            string script = "(() => {\n" +
                "  const needle = " + Json(Path.GetFileName(filename)) + ";\n" +
                "  const text = (document.body && document.body.innerText) || '';\n" +
                "  let count = 0, from = 0, at;\n" +
                "  while ((at = text.toLowerCase().indexOf(needle.toLowerCase(), from)) >= 0) { count++; from = at + needle.length; }\n" +
                "  return count;\n" +
                "})()";
            int count;
            return int.TryParse(EvaluateString(script), out count) ? count : 0;
        }

        /// <summary>
        /// A single evaluation returns the body text and every progress bar. The text sets the
        /// overwrite-prompt, failure and file-name-count fields, and the bars set the percentage.
        /// </summary>
        public UploadSnapshot ReadSnapshot(string filename)
        {
            EnsureConnected();
            // Bars report aria-valuenow or value over aria-valuemax or max, defaulting max to 100.
            // A fraction between 0 and 1 with max 1 is rescaled, so 0.4 of 1 becomes 40 of 100.
            string script = "(() => {\n" +
                "  const text = (document.body && document.body.innerText) || '';\n" +
                "  const bars = Array.from(document.querySelectorAll('[role=progressbar],progress')).map(e => {\n" +
                "    let value = e.hasAttribute('aria-valuenow') ? Number(e.getAttribute('aria-valuenow')) : NaN;\n" +
                "    if (!Number.isFinite(value)) value = Number(e.value);\n" +
                "    let max = Number(e.getAttribute('aria-valuemax'));\n" +
                "    if (!Number.isFinite(max) || max <= 0) max = Number(e.max) || 100;\n" +
                "    if (value >= 0 && value <= 1 && max === 1) { value *= 100; max = 100; }\n" +
                "    return {value, max};\n" +
                "  });\n" +
                "  return JSON.stringify({text, bars});\n" +
                "})()";
            string json = EvaluateString(script);
            IDictionary<string, object> data = NewSerializer().DeserializeObject(json) as IDictionary<string, object>;
            string text = data != null && data.ContainsKey("text") ? Convert.ToString(data["text"]) : "";
            UploadSnapshot snapshot = new UploadSnapshot();
            snapshot.Text = text;
            // The prompt counts when the first phrase appears anywhere, or when the second phrase
            // and "确认" both appear somewhere in the page text.
            snapshot.OverwritePrompt = text.IndexOf("单元格现有内容将被覆盖", StringComparison.OrdinalIgnoreCase) >= 0 || (text.IndexOf("如需保留单元格内容", StringComparison.OrdinalIgnoreCase) >= 0 && text.IndexOf("确认", StringComparison.OrdinalIgnoreCase) >= 0);
            snapshot.Failure = text.IndexOf("上传失败", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("上传错误", StringComparison.OrdinalIgnoreCase) >= 0;
            // Uses the same counting rule as CountFileName, but in C#, on the text already
            // fetched, to avoid a second evaluation.
            snapshot.FileNameCount = CountFileNameInText(text, Path.GetFileName(filename));
            snapshot.Percent = 0;
            snapshot.HasProgressBar = false;
            if (data != null && data.ContainsKey("bars"))
            {
                object[] bars = data["bars"] as object[];
                if (bars != null && bars.Length > 0)
                {
                    // True as soon as any bar element exists, even if every bar reads 0.
                    snapshot.HasProgressBar = true;
                    foreach (object barObj in bars)
                    {
                        IDictionary<string, object> bar = barObj as IDictionary<string, object>;
                        if (bar == null) continue;
                        double value = ToDouble(bar, "value");
                        double maximum = ToDouble(bar, "max");
                        if (maximum > 0) snapshot.Percent = (int)Math.Round(value * 100.0 / maximum);
                        if (snapshot.Percent > 0) break;
                    }
                }
            }
            // Clamps the result to 0–100, so a value above its max still reports 100.
            snapshot.Percent = Math.Max(0, Math.Min(100, snapshot.Percent));
            return snapshot;
        }

        /// <summary>
        /// Turns on file-chooser interception, clicks the Insert menu and then its Attachment item,
        /// and waits up to 15 s for the chooser event. It then hands the file to the input node
        /// named in that event; no native dialog is shown.
        /// </summary>
        public void UploadFile(string filePath)
        {
            EnsureConnected();
            if (!File.Exists(filePath)) throw new FileNotFoundException("找不到待上传文件。", filePath);
            try
            {
                cdp.Send("Page.setInterceptFileChooserDialog", new Dictionary<string, object> { { "enabled", true } });
                // Drops chooser events left over from earlier calls, so the wait below only sees
                // the chooser this click opens.
                cdp.DiscardPendingEvents("Page.fileChooserOpened");
                if (!ClickPageText("插入")) throw new InvalidOperationException("在后台页面找不到“插入”菜单按钮。请确认专用浏览器当前打开的是飞书表格。");
                // Searches the whole body text, so "附件" shown anywhere on the page also satisfies
                // this wait.
                if (!WaitForText("附件", 5000)) throw new InvalidOperationException("“插入”菜单没有打开，无法找到“附件”。");
                if (!ClickPageText("附件")) throw new InvalidOperationException("找不到飞书“插入 → 附件”菜单项。");
                IDictionary<string, object> chooser = cdp.WaitForEvent("Page.fileChooserOpened", 15000);
                if (chooser == null) throw new TimeoutException("已点击“附件”，但浏览器没有发出文件选择事件；没有触发上传。");
                if (!chooser.ContainsKey("backendNodeId")) throw new InvalidOperationException("浏览器文件选择事件没有附带文件控件节点。");
                // The full path is sent because the browser resolves the file on its own, not
                // relative to this process's working directory.
                cdp.Send("DOM.setFileInputFiles", new Dictionary<string, object> { { "backendNodeId", Convert.ToInt32(chooser["backendNodeId"]) }, { "files", new string[] { Path.GetFullPath(filePath) } } });
            }
            finally
            {
                // Runs even when a step above throws, so interception never stays on after this
                // method.
                try { cdp.Send("Page.setInterceptFileChooserDialog", new Dictionary<string, object> { { "enabled", false } }); } catch { }
            }
        }

        /// <summary>
        /// Matches the first visible button or menu item in document order whose innerText,
        /// aria-label or title equals buttonText once all whitespace is stripped from the element
        /// side. buttonText itself is compared as given. Throws if nothing matches.
        /// </summary>
        public void ClickPageButton(string buttonText)
        {
            EnsureConnected();
            string script = "(() => {\n" +
                "  const name = " + Json(buttonText) + ";\n" +
                "  const norm = s => (s || '').replace(/\\s+/g,'').trim();\n" +
                "  const visible = e => { const r=e.getBoundingClientRect(), s=getComputedStyle(e); return r.width>0 && r.height>0 && s.visibility!=='hidden' && s.display!=='none'; };\n" +
                "  const buttons = Array.from(document.querySelectorAll('button,[role=button],[role=menuitem]'));\n" +
                "  let e = buttons.find(x => visible(x) && (norm(x.innerText) === name || norm(x.getAttribute('aria-label')) === name || norm(x.getAttribute('title')) === name));\n" +
                "  if (!e) return false;\n" +
                "  e.click(); return true;\n" +
                "})()";
            if (EvaluateString(script) != "true") throw new InvalidOperationException("找不到页面按钮“" + buttonText + "”。");
        }

        /// <summary>
        /// Like ClickPageButton, but it also searches elements with a title or aria-label and
        /// compares textContent. If nothing matches, it takes the smallest visible element whose
        /// text equals the name and has at most two children, and clicks its nearest button or
        /// menu-item ancestor, or else its parent. Returns false instead of throwing.
        /// </summary>
        private bool ClickPageText(string text)
        {
            string script = "(() => {\n" +
                "  const name = " + Json(text) + ";\n" +
                "  const norm = s => (s || '').replace(/\\s+/g,'').trim();\n" +
                "  const visible = e => { const r=e.getBoundingClientRect(), s=getComputedStyle(e); return r.width>0 && r.height>0 && s.visibility!=='hidden' && s.display!=='none'; };\n" +
                "  const controls = Array.from(document.querySelectorAll('button,[role=button],[role=menuitem],[title],[aria-label]'));\n" +
                "  let e = controls.find(x => visible(x) && (norm(x.innerText) === name || norm(x.textContent) === name || norm(x.getAttribute('aria-label')) === name || norm(x.getAttribute('title')) === name));\n" +
                "  if (!e) {\n" +
                "    const leaf = Array.from(document.querySelectorAll('body *')).filter(x => visible(x) && norm(x.textContent) === name && x.children.length <= 2)\n" +
                "      .sort((a,b) => a.getBoundingClientRect().width*a.getBoundingClientRect().height - b.getBoundingClientRect().width*b.getBoundingClientRect().height)[0];\n" +
                "    if (leaf) e = leaf.closest('button,[role=button],[role=menuitem]') || leaf.parentElement || leaf;\n" +
                "  }\n" +
                "  if (!e) return false;\n" +
                "  e.click(); return true;\n" +
                "})()";
            return EvaluateString(script) == "true";
        }

        /// <summary>
        /// Polls the body text every 150 ms for a case-insensitive substring. Script errors are not
        /// caught here and reach the caller.
        /// </summary>
        private bool WaitForText(string text, int timeoutMs)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < until)
            {
                string page = EvaluateString("(document.body && document.body.innerText) || ''");
                if (page.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                Thread.Sleep(150);
            }
            return false;
        }

        /// <summary>
        /// Polls /json/list every 200 ms and returns the debugger WebSocket URL of the first page
        /// target whose URL contains a Feishu or Lark host. Request and parse errors are swallowed
        /// while the browser is still starting.
        /// </summary>
        private string WaitForFeishuPage(TimeSpan timeout)
        {
            DateTime until = DateTime.UtcNow.Add(timeout);
            while (DateTime.UtcNow < until)
            {
                try
                {
                    string response = DownloadString("http://127.0.0.1:" + debugPort + "/json/list");
                    object[] targets = NewSerializer().DeserializeObject(response) as object[];
                    if (targets != null)
                    {
                        foreach (object targetObj in targets)
                        {
                            IDictionary<string, object> target = targetObj as IDictionary<string, object>;
                            if (target == null) continue;
                            string url = target.ContainsKey("url") ? Convert.ToString(target["url"]) : "";
                            string type = target.ContainsKey("type") ? Convert.ToString(target["type"]) : "";
                            if (type == "page" && (url.IndexOf("feishu.cn", StringComparison.OrdinalIgnoreCase) >= 0 || url.IndexOf("larksuite.com", StringComparison.OrdinalIgnoreCase) >= 0))
                            {
                                pageTargetId = Convert.ToString(target["id"]);
                                return Convert.ToString(target["webSocketDebuggerUrl"]);
                            }
                        }
                    }
                }
                catch { }
                Thread.Sleep(200);
            }
            throw new TimeoutException("没有找到打开的飞书页面。请检查链接后重试。");
        }

        /// <summary>
        /// Rebuilds a closed or missing connection with a short 3 s search for the page and the
        /// same three domain enables as Open. Without a port from Open it can only throw.
        /// </summary>
        private void EnsureConnected()
        {
            if (cdp == null || !cdp.IsOpen)
            {
                if (debugPort <= 0) throw new InvalidOperationException("请先点“打开专用浏览器”，登录飞书并打开表格。");
                pageWebSocketUrl = WaitForFeishuPage(TimeSpan.FromSeconds(3));
                cdp = new CdpConnection(pageWebSocketUrl);
                cdp.Send("Page.enable", new Dictionary<string, object>());
                cdp.Send("Runtime.enable", new Dictionary<string, object>());
                cdp.Send("DOM.enable", new Dictionary<string, object>());
            }
        }

        /// <summary>
        /// Unlike a direct EvaluateString call, this first restores the connection if it has
        /// dropped.
        /// </summary>
        private string Execute(string expression)
        {
            EnsureConnected();
            return EvaluateString(expression);
        }

        /// <summary>
        /// Runs the expression with returnByValue, so the reply carries the JSON value itself.
        /// awaitPromise lets a script return a promise. A thrown page exception becomes
        /// InvalidOperationException with the browser's message.
        /// </summary>
        private string EvaluateString(string expression)
        {
            Dictionary<string, object> response = cdp.Send("Runtime.evaluate", new Dictionary<string, object> { { "expression", expression }, { "returnByValue", true }, { "awaitPromise", true }, { "userGesture", true } });
            IDictionary<string, object> result = GetDictionary(response, "result");
            if (result.ContainsKey("exceptionDetails"))
            {
                IDictionary<string, object> exception = result["exceptionDetails"] as IDictionary<string, object>;
                string message = exception != null && exception.ContainsKey("text") ? Convert.ToString(exception["text"]) : "页面脚本执行失败";
                throw new InvalidOperationException(message);
            }
            IDictionary<string, object> evaluation = result.ContainsKey("result") ? result["result"] as IDictionary<string, object> : null;
            // undefined and null both come back as "", so callers cannot tell an empty string from
            // no value.
            if (evaluation == null || !evaluation.ContainsKey("value")) return "";
            object value = evaluation["value"];
            if (value == null) return "";
            // Booleans are written in lowercase because callers compare with "true";
            // Convert.ToString would give "True".
            if (value is bool) return ((bool)value) ? "true" : "false";
            return Convert.ToString(value);
        }

        /// <summary>
        /// Counts non-overlapping matches, ignoring case. The empty-filename guard matters: IndexOf
        /// of "" would find a match at every step without advancing, so the loop would never end.
        /// </summary>
        private static int CountFileNameInText(string text, string filename)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(filename)) return 0;
            int count = 0;
            int from = 0;
            int at;
            while ((at = text.IndexOf(filename, from, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                count++;
                from = at + filename.Length;
            }
            return count;
        }

        /// <summary>
        /// A missing or null key gives 0, as does any value that does not parse under the current
        /// culture's number format.
        /// </summary>
        private static double ToDouble(IDictionary<string, object> data, string key)
        {
            if (!data.ContainsKey(key) || data[key] == null) return 0;
            double result; return double.TryParse(Convert.ToString(data[key]), out result) ? result : 0;
        }

        /// <summary>
        /// Throws on a missing key and on a value that is not a JSON object, so callers can index
        /// the result without checks.
        /// </summary>
        private static IDictionary<string, object> GetDictionary(IDictionary<string, object> data, string key)
        {
            if (data == null || !data.ContainsKey(key)) throw new InvalidOperationException("浏览器调试响应缺少字段：" + key);
            IDictionary<string, object> value = data[key] as IDictionary<string, object>;
            if (value == null) throw new InvalidOperationException("浏览器调试响应格式不正确：" + key);
            return value;
        }

        private static string DownloadString(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 1500;
            request.Proxy = null;
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
        }

        /// <summary>
        /// The 50 MB limit leaves room for whole-page innerText returned by ReadSnapshot.
        /// </summary>
        private static JavaScriptSerializer NewSerializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = 50 * 1024 * 1024, RecursionLimit = 100 };
        }

        /// <summary>
        /// Produces a quoted and escaped JavaScript string literal for splicing into scripts; null
        /// becomes the empty literal.
        /// </summary>
        private static string Json(string value)
        {
            return NewSerializer().Serialize(value ?? "");
        }

        /// <summary>
        /// Reads the default value of each App Paths registry key: Chrome, then Edge, Brave and
        /// Vivaldi, with the current user before the machine. It then falls back to fixed install
        /// folders and throws FileNotFoundException when none exist.
        /// </summary>
        private static string FindBrowserPath()
        {
            string[] candidates = {
                "HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\chrome.exe",
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\chrome.exe",
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\App Paths\\chrome.exe",
                "HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\msedge.exe",
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\msedge.exe",
                "HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\brave.exe",
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\brave.exe",
                "HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\vivaldi.exe",
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\vivaldi.exe"
            };
            foreach (string key in candidates)
            {
                try
                {
                    string value = Convert.ToString(Registry.GetValue(key, "", null));
                    if (!string.IsNullOrEmpty(value) && File.Exists(value)) return value;
                }
                catch { }
            }
            string[] commonPaths = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BraveSoftware", "Brave-Browser", "Application", "brave.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Vivaldi", "Application", "vivaldi.exe")
            };
            string found = commonPaths.FirstOrDefault(File.Exists);
            if (found == null) throw new FileNotFoundException("未找到兼容浏览器。请点“选择浏览器”指定 Chrome、Edge 或其他 Chromium 浏览器。");
            return found;
        }

        /// <summary>
        /// Chrome-only version of the search; it returns a normalised full path and throws when
        /// Chrome is not installed.
        /// </summary>
        public static string FindChromePath()
        {
            string[] candidates = {
                "HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\chrome.exe",
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\chrome.exe",
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\App Paths\\chrome.exe"
            };
            foreach (string key in candidates)
            {
                try
                {
                    string value = Convert.ToString(Registry.GetValue(key, "", null));
                    if (!string.IsNullOrEmpty(value) && File.Exists(value)) return Path.GetFullPath(value);
                }
                catch { }
            }
            string[] commonPaths = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe")
            };
            string found = commonPaths.FirstOrDefault(File.Exists);
            if (found == null) throw new FileNotFoundException("没有找到 Google Chrome。请先安装 Chrome，再恢复默认浏览器。");
            return Path.GetFullPath(found);
        }

        /// <summary>
        /// Runs only once. It closes the page connection, then asks the browser itself to close
        /// through the browser-level WebSocket from /json/version. This also closes a browser that
        /// Open reused rather than launched. If that request fails, it falls back to closing the
        /// main window of a process this instance started.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (cdp != null) cdp.Dispose();
            if (debugPort > 0)
            {
                try
                {
                    IDictionary<string, object> version = NewSerializer().DeserializeObject(DownloadString("http://127.0.0.1:" + debugPort + "/json/version")) as IDictionary<string, object>;
                    if (version != null && version.ContainsKey("webSocketDebuggerUrl"))
                    {
                        using (CdpConnection browserSocket = new CdpConnection(Convert.ToString(version["webSocketDebuggerUrl"])))
                        {
                            browserSocket.Send("Browser.close", new Dictionary<string, object>());
                        }
                    }
                }
                catch
                {
                    try { if (chromeProcess != null && !chromeProcess.HasExited) chromeProcess.CloseMainWindow(); } catch { }
                }
            }
        }
    }
}
