// Stand-in for Microsoft.Web.WebView2.Core (the WebView2 SDK). It has only what src/MainForm.cs uses, and hands the
// work on to Debian's chromium, run headless and driven over its DevTools protocol (one browser, a page per control).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Map = System.Collections.Generic.Dictionary<string, object>;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive, FrameRenderProcessExited }
    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
    public enum CoreWebView2ContextMenuItemKind { Command, CheckBox, Radio, Separator, Submenu }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null,
            string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false)
        { AdditionalBrowserArguments = additionalBrowserArguments; }
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        internal Cdp Cdp;
        public static void SetLoaderDllFolderPath(string folderPath) { }

        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            userDataFolder = Path.GetFullPath(userDataFolder ?? Path.Combine(Path.GetTempPath(), "wv2"));
            Directory.CreateDirectory(userDataFolder);
            var portFile = Path.Combine(userDataFolder, "DevToolsActivePort");
            File.Delete(portFile);
            var psi = new ProcessStartInfo(browserExecutableFolder == null ? "chromium" : Path.Combine(browserExecutableFolder, "chromium"),
                "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking"
                + " --disable-component-update --disable-sync --remote-debugging-port=0 --user-data-dir=\"" + userDataFolder + "\" "
                + (options == null ? "" : options.AdditionalBrowserArguments)) { UseShellExecute = false, RedirectStandardError = true };
            var p = Process.Start(psi);
            p.ErrorDataReceived += delegate { };
            p.BeginErrorReadLine();
            AppDomain.CurrentDomain.ProcessExit += delegate { try { p.Kill(); } catch { } };   // 프로그램과 함께 끝난다
            string[] lines = null;
            for (int i = 0; i < 300 && !p.HasExited; i++)
            {
                await Task.Delay(100);
                try { lines = File.ReadAllLines(portFile); if (lines.Length >= 2) break; } catch { }
            }
            if (lines == null || lines.Length < 2) { try { p.Kill(); } catch { } throw new Exception("chromium did not start"); }
            var env = new CoreWebView2Environment { Cdp = new Cdp() };
            await env.Cdp.Connect("ws://127.0.0.1:" + lines[0].Trim() + lines[1].Trim());
            return env;
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        { return new CoreWebView2WebResourceResponse { Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase, Headers = Headers }; }
    }

    // 브라우저 하나에 웹소켓 하나 — 창(세션)마다의 알림은 sessionId 로 가른다.
    class Cdp
    {
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly ClientWebSocket ws = new ClientWebSocket();
        readonly BlockingCollection<byte[]> outq = new BlockingCollection<byte[]>();
        readonly ConcurrentDictionary<int, TaskCompletionSource<Map>> calls = new ConcurrentDictionary<int, TaskCompletionSource<Map>>();
        internal readonly ConcurrentDictionary<string, CoreWebView2> Sessions = new ConcurrentDictionary<string, CoreWebView2>();
        int next;

        public async Task Connect(string url)
        {
            await ws.ConnectAsync(new Uri(url), CancellationToken.None);
            new Thread(delegate () { foreach (var b in outq.GetConsumingEnumerable())
                ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, CancellationToken.None).Wait(); }) { IsBackground = true }.Start();
            new Thread(Receive) { IsBackground = true }.Start();
        }

        public Task<Map> Call(string method, object args = null, string session = null)
        { return CallRaw(method, Json.Serialize(args ?? new Map()), session); }

        public Task<Map> CallRaw(string method, string argsJson, string session)
        {
            int id = Interlocked.Increment(ref next);
            var tcs = new TaskCompletionSource<Map>(TaskCreationOptions.RunContinuationsAsynchronously);
            calls[id] = tcs;
            outq.Add(Encoding.UTF8.GetBytes("{\"id\":" + id + ",\"method\":" + Json.Serialize(method)
                + (session != null ? ",\"sessionId\":" + Json.Serialize(session) : "") + ",\"params\":" + (argsJson ?? "{}") + "}"));
            return tcs.Task;
        }

        void Receive()
        {
            var buf = new byte[1 << 20];
            var ms = new MemoryStream();
            try
            {
                while (true)
                {
                    var r = ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).Result;
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    ms.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    var m = (Map)Json.DeserializeObject(Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length));
                    ms.SetLength(0);
                    object v; TaskCompletionSource<Map> tcs; CoreWebView2 core;
                    if (m.TryGetValue("id", out v))
                    {
                        if (!calls.TryRemove(Convert.ToInt32(v), out tcs)) continue;
                        if (m.TryGetValue("error", out v)) tcs.TrySetException(new Exception(((Map)v)["message"] + ""));
                        else tcs.TrySetResult(m["result"] as Map ?? new Map());
                    }
                    else if (m.TryGetValue("sessionId", out v) && Sessions.TryGetValue((string)v, out core))
                        try { core.OnEvent((string)m["method"], m["params"] as Map ?? new Map()); } catch { }
                }
            }
            catch { }
            foreach (var t in calls.Values) t.TrySetException(new Exception("browser closed"));
        }
    }

    public class CoreWebView2
    {
        // 페이지보다 먼저 도는 심: chrome.webview 를 만들고, 큰 POST 본문은 바인딩으로 따로 나른다(1MB 넘는 본문은 Fetch 가 못 멈춘다).
        const string Shim = @"(()=>{if(window.chrome&&chrome.webview)return;const L=[],send=o=>window.__wv2(JSON.stringify(o));
window.chrome=window.chrome||{};
chrome.webview={postMessage:d=>send({t:'msg',d:JSON.stringify(d),src:location.href}),
postMessageWithAdditionalObjects:(d,fl)=>send({t:'msg',d:JSON.stringify(d),src:location.href,files:[...(fl||[])].map(f=>f.name)}),
addEventListener:(t,f)=>{if(t=='message')L.push(f)},removeEventListener:(t,f)=>{const i=L.indexOf(f);if(i>=0)L.splice(i,1)}};
window.__wv2recv=d=>{for(const f of L.slice())try{f({data:d})}catch(e){setTimeout(()=>{throw e})}};
window.open=u=>{send({t:'win',url:new URL(u,location.href).href});return null};
addEventListener('click',e=>{const a=e.target.closest&&e.target.closest('a[target=_blank]');if(a){e.preventDefault();send({t:'win',url:a.href})}},true);
const F=window.fetch;window.fetch=async function(u,o){
if(o&&o.body!=null&&String(o.method).toUpperCase()=='POST'&&new URL(u.url||u,location.href).origin==location.origin){
const b=new Uint8Array(await new Response(o.body).arrayBuffer()),k=Math.random().toString(36).slice(2);
for(let i=0;i<b.length;i+=524288){let s='';const c=b.subarray(i,i+524288);
for(let j=0;j<c.length;j+=32768)s+=String.fromCharCode.apply(null,c.subarray(j,j+32768));send({t:'body',k,b:btoa(s)})}
send({t:'body',k,end:1});o=Object.assign({},o,{body:null,headers:Object.assign({},o.headers,{'X-WV2-Body':k})})}
return F.call(this,u,o)}})()";

        readonly Cdp cdp;
        string session, target, navTarget, current;
        SynchronizationContext ui;
        readonly List<string> filters = new List<string>();
        readonly ConcurrentDictionary<string, MemoryStream> bodies = new ConcurrentDictionary<string, MemoryStream>();   // 받는 중
        readonly ConcurrentDictionary<string, MemoryStream> ended = new ConcurrentDictionary<string, MemoryStream>();    // 다 받은 것
        internal string[] Dropped = new string[0];
        internal Action<byte[]> Frame;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;   // 그림자 메뉴가 없어 일지 않는다

        CoreWebView2(Cdp cdp) { this.cdp = cdp; }

        internal static async Task<CoreWebView2> Open(CoreWebView2Environment env, int w, int h)
        {
            var c = new CoreWebView2(env.Cdp) { ui = SynchronizationContext.Current ?? new SynchronizationContext() };
            c.target = (string)(await c.cdp.Call("Target.createTarget", new { url = "about:blank" }))["targetId"];
            c.session = (string)(await c.cdp.Call("Target.attachToTarget", new { targetId = c.target, flatten = true }))["sessionId"];
            c.cdp.Sessions[c.session] = c;
            await c.Call("Page.enable");
            await c.Call("Inspector.enable");
            await c.Call("Runtime.enable");
            await c.Call("Runtime.addBinding", new { name = "__wv2" });
            await c.Call("Page.addScriptToEvaluateOnNewDocument", new { source = Shim });
            await c.Call("Emulation.setFocusEmulationEnabled", new { enabled = true });
            await c.Resize(w, h);
            await c.Fetch();
            await c.Call("Page.startScreencast", new { format = "jpeg", quality = 85 });
            return c;
        }

        Task<Map> Call(string method, object args = null) { return cdp.Call(method, args, session); }
        void Raise<T>(EventHandler<T> h, T e) { if (h != null) h(this, e); }
        void OnUi(Action a) { ui.Post(delegate { a(); }, null); }

        Task Fetch()
        {
            var pats = filters.Select(f => (object)new { urlPattern = f }).ToList();
            pats.Add(new { urlPattern = "*", resourceType = "Document" });   // 떠나는 길목(NavigationStarting)
            return Call("Fetch.enable", new { patterns = pats });
        }
        internal Task Resize(int w, int h)
        { return Call("Emulation.setDeviceMetricsOverride", new { width = Math.Max(w, 1), height = Math.Max(h, 1), deviceScaleFactor = 1, mobile = false }); }
        internal void Input(string method, object args) { Call(method, args); }
        internal void Drop(string[] paths, int x, int y)
        {
            Dropped = paths;
            var data = new { items = new object[0], files = paths, dragOperationsMask = 1 };
            foreach (var t in new[] { "dragEnter", "dragOver", "drop" }) Call("Input.dispatchDragEvent", new { type = t, x, y, data });
        }

        internal void OnEvent(string method, Map p)
        {
            switch (method)
            {
                case "Fetch.requestPaused": Task.Run(delegate { Paused(p); }); break;
                case "Page.screencastFrame":
                    Call("Page.screencastFrameAck", new { sessionId = p["sessionId"] });
                    if (Frame != null) Frame(Convert.FromBase64String((string)p["data"]));
                    break;
                case "Page.frameNavigated":
                    var fr = (Map)p["frame"];
                    if ((string)fr["id"] == target) current = (string)fr["url"];
                    break;
                case "Page.loadEventFired":
                    OnUi(delegate
                    {
                        if (navTarget != null && navTarget != current) return;   // 앞서 떠난 길의 늦은 알림
                        navTarget = null;
                        Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(true, CoreWebView2WebErrorStatus.Unknown));
                    });
                    break;
                case "Inspector.targetCrashed":
                    OnUi(delegate { Raise(ProcessFailed, new CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind.RenderProcessExited)); });
                    break;
                case "Runtime.bindingCalled":
                    var d = (Map)Cdp.Json.DeserializeObject((string)p["payload"]);
                    object v;
                    var t = (string)d["t"];
                    if (t == "body")
                    {
                        var k = (string)d["k"];
                        var ms = bodies.GetOrAdd(k, _ => new MemoryStream());
                        if (d.TryGetValue("b", out v)) { var b = Convert.FromBase64String((string)v); ms.Write(b, 0, b.Length); }
                        else { bodies.TryRemove(k, out ms); ms.Position = 0; ended[k] = ms; }
                    }
                    else if (t == "win") OnUi(delegate { Raise(NewWindowRequested, new CoreWebView2NewWindowRequestedEventArgs((string)d["url"])); });
                    else if (t == "msg")
                    {
                        List<object> objs = null;
                        if (d.TryGetValue("files", out v))
                            objs = ((object[])v).Select(n => Dropped.FirstOrDefault(x => Path.GetFileName(x) == (string)n))
                                                .Where(x => x != null).Select(x => (object)new CoreWebView2File(x)).ToList();
                        OnUi(delegate { Raise(WebMessageReceived, new CoreWebView2WebMessageReceivedEventArgs((string)d["src"], (string)d["d"], objs)); });
                    }
                    break;
            }
        }

        void Paused(Map p)
        {
            var id = (string)p["requestId"];
            var rq = (Map)p["request"];
            var url = (string)rq["url"];
            var headers = new CoreWebView2HttpRequestHeaders((Map)rq["headers"]);
            Stream body = null;
            object v;
            if (headers.Contains("X-WV2-Body"))
            {
                var k = headers.GetHeader("X-WV2-Body");
                MemoryStream ms = null;
                for (int i = 0; i < 6000 && !ended.TryRemove(k, out ms); i++) Thread.Sleep(20);
                body = ms;
            }
            else if (rq.TryGetValue("postDataEntries", out v))
            {
                var ms = new MemoryStream();
                foreach (Map en in (object[])v) { object b; if (en.TryGetValue("bytes", out b)) { var x = Convert.FromBase64String((string)b); ms.Write(x, 0, x.Length); } }
                ms.Position = 0; body = ms;
            }
            bool doc = (string)p["resourceType"] == "Document" && (p.TryGetValue("frameId", out v) ? (string)v : target) == target;
            OnUi(delegate
            {
                if (doc && url != navTarget)
                {
                    var ns = new CoreWebView2NavigationStartingEventArgs(url);
                    Raise(NavigationStarting, ns);
                    if (ns.Cancel) { Call("Fetch.failRequest", new { requestId = id, errorReason = "Aborted" }); return; }
                    navTarget = url;
                }
                if (!filters.Any(f => Regex.IsMatch(url, "^" + Regex.Escape(f).Replace("\\*", ".*") + "$")))
                { Call("Fetch.continueRequest", new { requestId = id }); return; }
                var e = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest((string)rq["method"], url, headers, body));
                e.Done = delegate { Task.Run(delegate { Answer(id, e.Response); }); };
                Raise(WebResourceRequested, e);
                if (e.Deferral == null) e.Done();
            });
        }

        void Answer(string id, CoreWebView2WebResourceResponse r)
        {
            if (r == null) { Call("Fetch.continueRequest", new { requestId = id }); return; }
            var ms = new MemoryStream();
            if (r.Content != null) using (r.Content) r.Content.CopyTo(ms);
            var hs = (r.Headers ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Split(new[] { ':' }, 2)).Where(a => a.Length == 2).Select(a => new { name = a[0].Trim(), value = a[1].Trim() }).ToArray();
            Call("Fetch.fulfillRequest", new { requestId = id, responseCode = r.StatusCode, responsePhrase = r.ReasonPhrase ?? "",
                                              responseHeaders = hs, body = Convert.ToBase64String(ms.GetBuffer(), 0, (int)ms.Length) });
        }

        public void Navigate(string uri)
        {
            var ns = new CoreWebView2NavigationStartingEventArgs(uri);
            Raise(NavigationStarting, ns);
            if (ns.Cancel) return;
            navTarget = uri;
            Call("Page.navigate", new { url = uri }).ContinueWith(t =>
            {
                object err = null;
                if (t.IsFaulted || t.Result.TryGetValue("errorText", out err))
                    OnUi(delegate
                    {
                        if (navTarget == uri) navTarget = null;
                        Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(false, (err + "").Contains("ABORTED")
                            ? CoreWebView2WebErrorStatus.OperationCanceled : CoreWebView2WebErrorStatus.Unknown));
                    });
            });
        }
        public void Reload() { Call("Page.reload"); }
        public void PostWebMessageAsJson(string webMessageAsJson)
        { Call("Runtime.evaluate", new { expression = "window.__wv2recv&&__wv2recv(" + webMessageAsJson + ")" }); }
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) { filters.Add(uri); Fetch(); }

        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var r = await Call("Runtime.evaluate", new { expression = javaScript, returnByValue = true, awaitPromise = true });
            object v;
            return ((Map)r["result"]).TryGetValue("value", out v) ? Cdp.Json.Serialize(v) : "null";
        }
        public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        { return Cdp.Json.Serialize(await cdp.CallRaw(methodName, parametersAsJson, session)); }
        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            var r = await Call("Page.captureScreenshot", new { format = imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? "png" : "jpeg" });
            var b = Convert.FromBase64String((string)r["data"]);
            await imageStream.WriteAsync(b, 0, b.Length);
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
        public bool IsScriptEnabled { get; set; } = true;
    }

    public class CoreWebView2HttpRequestHeaders
    {
        readonly Dictionary<string, string> h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal CoreWebView2HttpRequestHeaders(Map m) { foreach (var kv in m) h[kv.Key] = kv.Value + ""; }
        public bool Contains(string name) { return h.ContainsKey(name); }
        public string GetHeader(string name) { return h[name]; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string method, string uri, CoreWebView2HttpRequestHeaders headers, Stream content)
        { Method = method; Uri = uri; Headers = headers; Content = content; }
        public string Uri { get; set; }
        public string Method { get; set; }
        public Stream Content { get; set; }
        public CoreWebView2HttpRequestHeaders Headers { get; }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse() { }
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        internal string Headers;
    }

    public class CoreWebView2Deferral
    {
        readonly Action done;
        internal CoreWebView2Deferral(Action done) { this.done = done; }
        public void Complete() { done(); }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal Action Done; internal CoreWebView2Deferral Deferral;
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest r) { Request = r; }
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }
        public CoreWebView2Deferral GetDeferral() { return Deferral = new CoreWebView2Deferral(delegate { Done(); }); }
    }

    public class CoreWebView2File
    {
        internal CoreWebView2File(string path) { Path = path; }
        public string Path { get; }
    }

    public class CoreWebView2ObjectCollectionView : System.Collections.ObjectModel.ReadOnlyCollection<object>
    {
        internal CoreWebView2ObjectCollectionView(IList<object> l) : base(l) { }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json, List<object> objs)
        { Source = source; WebMessageAsJson = json; AdditionalObjects = objs == null ? null : new CoreWebView2ObjectCollectionView(objs); }
        public string Source { get; }
        public string WebMessageAsJson { get; }
        public CoreWebView2ObjectCollectionView AdditionalObjects { get; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus status) { IsSuccess = ok; WebErrorStatus = status; }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) { ProcessFailedKind = kind; }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }

    public class CoreWebView2ContextMenuItem
    {
        public string Name { get; }
        public CoreWebView2ContextMenuItemKind Kind { get; }
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public IList<CoreWebView2ContextMenuItem> MenuItems { get; } = new List<CoreWebView2ContextMenuItem>();
        public bool Handled { get; set; }
    }
}
