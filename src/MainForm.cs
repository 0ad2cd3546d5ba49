/*
 * Hosts the converter's web interface in a WebView2 control and acts as its local back end.
 * Requests to the app origin are answered from disk by Serve: /_f/ tokens map to files the user
 * added, /_t/ names map to the temp folder, /_w/ POSTs go to one-time save tokens, and everything
 * else comes from the web folder. The page talks to the host through JSON messages handled in
 * OnMessage, and answers go back through Post. Heavier jobs run elsewhere: a hidden second
 * WebView2 prints HTML to PDF one job at a time, PowerShell scripts handle media and OCR, and WPF
 * imaging decodes pictures and XPS pages to PNG temp files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

class MainForm : Form
{
    /// <summary>
    /// Every request filter, navigation check and message check compares against this prefix. Serve
    /// answers only URLs under it, and navigation anywhere else is cancelled and handed to
    /// OpenExternal.
    /// </summary>
    const string Origin = "https://app.tf/";
    /// <summary>
    /// Base URL for version checks and self-update downloads. The TF_SITE environment variable
    /// replaces the built-in default.
    /// </summary>
    static readonly string Site = Environment.GetEnvironmentVariable("TF_SITE") ?? "https://updates.example";
    /// <summary>
    /// web shows the interface. printer is a second view used only to render print pages to PDF,
    /// and it is kept at the bottom of the z-order behind web.
    /// </summary>
    WebView2 web, printer;
    Label splash;
    readonly List<string> startFiles;
    readonly string selftestLog;
    /// <summary>
    /// MaxJsonLength is raised to int.MaxValue so that large messages, such as file lists carrying
    /// base64 headers, do not hit the serializer's default length limit.
    /// </summary>
    readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    readonly string tmpDir;
    /// <summary>
    /// Tokens come from seq in Describe, and entries are only ever added, so a /_f/ URL keeps
    /// working for the life of the window.
    /// </summary>
    readonly Dictionary<string, string> files = new Dictionary<string, string>();   // 토큰→원본 경로
    /// <summary>
    /// Receive removes a token on its first use, so each token accepts one upload. "abandon" also
    /// drops the tokens that point at a cancelled target.
    /// </summary>
    readonly Dictionary<string, string> writes = new Dictionary<string, string>();  // 일회용 토큰→저장 경로
    /// <summary>
    /// Targets that "write" gave an empty .part placeholder. "abandon" deletes a placeholder only
    /// for paths in this set, compared without regard to case.
    /// </summary>
    readonly HashSet<string> reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serve looks up entries by file extension, ignoring case. An extension not listed is served
    /// as application/octet-stream, and text-like types are downgraded to that for user files.
    /// </summary>
    static readonly Dictionary<string, string> Mime = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { ".pdf", "application/pdf" },
        { ".mp4", "video/mp4" }, { ".m4v", "video/mp4" }, { ".mov", "video/mp4" },
        { ".webm", "video/webm" }, { ".mkv", "video/x-matroska" },
        { ".mp3", "audio/mpeg" }, { ".wav", "audio/wav" }, { ".ogg", "audio/ogg" },
        { ".oga", "audio/ogg" }, { ".opus", "audio/ogg" }, { ".ogv", "video/ogg" },
        { ".flac", "audio/flac" }, { ".m4a", "audio/mp4" }, { ".aac", "audio/aac" },
        { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".png", "image/png" },
        { ".gif", "image/gif" }, { ".webp", "image/webp" }, { ".svg", "image/svg+xml" },
        { ".bmp", "image/bmp" }, { ".ico", "image/x-icon" }, { ".avif", "image/avif" },
        { ".3gp", "video/3gpp" },
        // 웹 자원
        { ".html", "text/html; charset=utf-8" }, { ".js", "text/javascript; charset=utf-8" },
        { ".mjs", "text/javascript; charset=utf-8" }, { ".css", "text/css; charset=utf-8" },
        { ".wasm", "application/wasm" }, { ".json", "application/json" },
        { ".woff2", "font/woff2" }, { ".ttf", "font/ttf" }, { ".md", "text/markdown; charset=utf-8" }
    };
    CoreWebView2Environment env;
    /// <summary>
    /// Source of /_f/ tokens. Describe increments it before use, so the first file gets token "1".
    /// </summary>
    int seq = 0;
    /// <summary>
    /// Set when the page sends "ready". Until then, AddFromOutside parks incoming paths in pending.
    /// </summary>
    bool ready;
    /// <summary>
    /// Set by the renderer-failure handler. It is shown as a toast on the next "ready" and then
    /// cleared.
    /// </summary>
    string afterReload = null;          // 되살아난 뒤 알려 줄 말
    System.Windows.Forms.Timer updTimer;
    DateTime lastReload = DateTime.MinValue;   // 되살리기는 20초에 한 번으로 막는다
    /// <summary>
    /// Paths from AddFromOutside that arrived before ready. On "ready" they are merged with
    /// startFiles and the list is cleared.
    /// </summary>
    readonly List<string> pending = new List<string>();
    /// <summary>
    /// Guards PickFiles and PickFolder against re-entry, because the page can send another pick
    /// request while a modal dialog is still open.
    /// </summary>
    bool dialogOpen;
    /// <summary>
    /// Created once by EnsurePrinter. Later callers await the same task, so the printer view is
    /// initialised only once.
    /// </summary>
    Task printerReady;
    /// <summary>
    /// PrintPdf appends jobs and NextPrint takes one at a time. PrintOne calls NextPrint when it
    /// finishes, so jobs run strictly in arrival order.
    /// </summary>
    readonly Queue<Action> printQ = new Queue<Action>();
    /// <summary>
    /// True while a print job is running. PrintPdf starts the queue only when this is false.
    /// </summary>
    bool printing;
    /// <summary>
    /// Keyed by request id. RunScript adds and removes entries from pool threads, so every access
    /// takes lock(media).
    /// </summary>
    readonly Dictionary<string, Process> media = new Dictionary<string, Process>();   // 돌리는 중인 동영상·음성 변환기

    /// <summary>
    /// HasHandler uses this to ask the shell which program opens a given extension.
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    static extern int AssocQueryString(int flags, int str, string assoc, string extra, StringBuilder outp, ref int len);

    /// <summary>
    /// The constructor sizes and places the window, prepares the temp folder and creates the
    /// controls. All WebView2 work waits for Init, which runs on the Shown event so the form is on
    /// screen before the engine starts.
    /// </summary>
    public MainForm(List<string> files0, string selftest)
    {
        // files0 holds the paths given at start; they are added when the page reports ready. A
        // non-null selftest is the self-test log path and switches on test mode.
        startFiles = files0;
        selftestLog = selftest;
        Text = "트랜스파일";
        var ico = Path.Combine(Program.Home, "app.ico");
        // A missing or unreadable icon file leaves the default icon in place.
        if (File.Exists(ico)) try { Icon = new Icon(ico); } catch { }
        BackColor = Color.FromArgb(246, 247, 251);
        StartPosition = FormStartPosition.Manual;
        var bounds = Screen.FromPoint(Cursor.Position).WorkingArea;
        // The default size is 86% by 88% of the working area of the screen under the cursor,
        // capped at 1440x940. Example: a 1920x1040 area gives w = min(1440, 1651) = 1440 and h =
        // min(940, 915) = 915.
        int w = Math.Min(1440, (int)(bounds.Width * 0.86)), h = Math.Min(940, (int)(bounds.Height * 0.88));
        // Centres that size in the working area. With the example above, X is bounds.X + 240 and Y
        // is bounds.Y + 62.
        Bounds = new Rectangle(bounds.X + (bounds.Width - w) / 2, bounds.Y + (bounds.Height - h) / 2, w, h);
        MinimumSize = new Size(760, 560);
        // Saved bounds, when valid, replace the centred default. This runs after MinimumSize is
        // set.
        LoadBounds();
        // The format is WIDTHxHEIGHT. For example, "1280x800" gives a 1280 by 800 window at (40,
        // 40), overriding saved bounds and any maximized state.
        var tsz = Environment.GetEnvironmentVariable("TF_SIZE");  // 시험: 창 크기를 못 박는다
        if (!string.IsNullOrEmpty(tsz))
        {
            var parts = tsz.Split('x');
            WindowState = FormWindowState.Normal;
            Bounds = new Rectangle(40, 40, int.Parse(parts[0]), int.Parse(parts[1]));
        }
        // All temporary results, print pages and decoded frames live in this one folder. Several
        // handlers refuse any path whose parent folder is not exactly this one.
        tmpDir = Path.Combine(Path.GetTempPath(), "TransFile");
        Directory.CreateDirectory(tmpDir);
        // Removes day-old leftovers before any new temp file is written.
        CleanTemp();

        printer = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.White };
        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
        splash = new Label { Text = "트랜스파일 여는 중…", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
                             ForeColor = Color.FromArgb(120,128,140), BackColor = BackColor, Font = new Font("Malgun Gothic", 12f) };
        // The Add order plus BringToFront and SendToBack put the splash on top and printer at the
        // bottom. Only the splash shows until "ready" removes it.
        Controls.Add(splash);
        Controls.Add(web); Controls.Add(printer);
        splash.BringToFront(); printer.SendToBack();
        // Init starts only after the form has been shown.
        Shown += async delegate { await Init(); };
        // On close, the window position is saved and running media converters are killed.
        FormClosing += delegate { SaveBounds(); StopAllMedia(); };
    }

    // 창 크기를 기억했다가 같은 자리에 연다.
    string BoundsFile { get { return Path.Combine(Program.DataDir, "window.txt"); } }
    /// <summary>
    /// Reads "x,y,w,h[,max]" as written by SaveBounds, for example "100,80,1200,800,1". The
    /// rectangle is used only if it overlaps some screen's working area and is at least 600 wide.
    /// Any read or parse error keeps the default.
    /// </summary>
    void LoadBounds()
    {
        try
        {
            var p = File.ReadAllText(BoundsFile).Split(',').Select(int.Parse).ToArray();
            var r = new Rectangle(p[0], p[1], p[2], p[3]);
            if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(r)) && r.Width >= 600) Bounds = r;
            if (p.Length > 4 && p[4] == 1) WindowState = FormWindowState.Maximized;
        }
        catch { }
    }
    void SaveBounds()
    {
        try
        {
            // While the window is maximized or minimized, Bounds is not the normal size, so
            // RestoreBounds is saved instead. The fifth field records whether the window is
            // maximized.
            var r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            File.WriteAllText(BoundsFile, r.X + "," + r.Y + "," + r.Width + "," + r.Height + "," + (WindowState == FormWindowState.Maximized ? 1 : 0));
        }
        catch { }
    }

    /// <summary>
    /// Deletes files in the temp folder last written more than a day ago. Files that cannot be
    /// deleted are skipped, and subfolders such as selftest are not touched.
    /// </summary>
    void CleanTemp()
    {
        try
        {
            foreach (var f in Directory.GetFiles(tmpDir))
                if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-1))
                    try { File.Delete(f); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Creates the WebView2 environment, configures the main view, wires the request, message,
    /// failure and navigation handlers, and then loads index.html. If the engine cannot start,
    /// self-test mode writes the exception to a .err.txt file beside the log; otherwise a message
    /// box is shown. Either way the window closes.
    /// </summary>
    async Task Init()
    {
        try
        {
            // The WebView2 loader DLL is taken from the lib folder under Program.Home.
            CoreWebView2Environment.SetLoaderDllFolderPath(Path.Combine(Program.Home, "lib"));
            // Autoplay without a user gesture lets previews start playing without a click.
            var opts = new CoreWebView2EnvironmentOptions("--disable-features=msSmartScreenProtection --autoplay-policy=no-user-gesture-required");
            // Makes up to three attempts, 800 ms apart. The failure on attempt 2 is rethrown to
            // the outer catch.
            for (int attempt = 0; ; attempt++)
            {
                bool retry = false;
                try
                {
                    // The browser profile lives in the wv2 folder under DataDir. StartPrinter
                    // later reuses this same env for the printer view.
                    env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.DataDir, "wv2"), opts);
                    await web.EnsureCoreWebView2Async(env);
                    break;
                }
                catch
                {
                    if (attempt >= 2) throw;
                    retry = true;   // 실패하면 잠시 뒤 다시 한다
                }
                if (retry) await Task.Delay(800);
            }
            var core = web.CoreWebView2;
            var s = core.Settings;
            s.AreDefaultContextMenusEnabled = true;
            // Developer tools are on only when TF_DEV is 1.
            s.AreDevToolsEnabled = Environment.GetEnvironmentVariable("TF_DEV") == "1";
            s.IsStatusBarEnabled = false; s.IsZoomControlEnabled = false;
            s.IsGeneralAutofillEnabled = false; s.IsPasswordAutosaveEnabled = false;

            // Routes every request under the app origin to Serve instead of the network.
            core.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += Serve;
            // Page-to-host messages. OnMessage ignores any message whose source is not under
            // Origin.
            core.WebMessageReceived += OnMessage;
            core.ProcessFailed += delegate (object sender, CoreWebView2ProcessFailedEventArgs pe)
            {
                // 보이는 화면(렌더러)이 죽거나 멈추면 흰 화면에 멈춘다 → 자동으로 되살린다.
                var kind = pe.ProcessFailedKind;
                // When TF_JS is set, each process failure is appended to tf_dbg.txt in the temp
                // folder.
                if (Environment.GetEnvironmentVariable("TF_JS") != null)
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "tf_dbg.txt"),
                        DateTime.Now.ToString("HH:mm:ss ") + "PROCESSFAILED " + kind + "\r\n", Encoding.UTF8);
                // Only renderer exits and hangs lead to a reload. Every other failure kind is
                // ignored here.
                if (kind != CoreWebView2ProcessFailedKind.RenderProcessExited
                 && kind != CoreWebView2ProcessFailedKind.RenderProcessUnresponsive
                 && kind != CoreWebView2ProcessFailedKind.FrameRenderProcessExited) return;
                // The reload is posted with BeginInvoke, so it runs after this event handler
                // returns.
                BeginInvoke(new Action(delegate
                {
                    if ((DateTime.Now - lastReload).TotalSeconds < 20) return;   // 안 살아나면 되풀이하지 않게 20초에 한 번만
                    lastReload = DateTime.Now;
                    // afterReload is shown as a toast when the reloaded page sends "ready".
                    afterReload = "화면이 멈춰 다시 열었습니다. 바꾸던 파일은 다시 넣어 주세요 (이미 저장된 결과는 그대로)";
                    try { web.CoreWebView2.Reload(); } catch { }
                }));
            };
            // 앱 주소 밖으로는 나가지 않는다. <a> 만이 아니라 창이 새로 여는 것(target=_blank)도 제품 창에 얹지 않는다.
            core.NavigationStarting += delegate (object sender, CoreWebView2NavigationStartingEventArgs e)
            {
                // Same-origin navigation proceeds. Anything else is cancelled and passed to
                // OpenExternal, which opens only http, https and mailto.
                if (e.Uri.StartsWith(Origin)) return;
                e.Cancel = true; OpenExternal(e.Uri);
            };
            core.NewWindowRequested += delegate (object sender, CoreWebView2NewWindowRequestedEventArgs e)
            {
                // Marking the request handled stops WebView2 from opening its own window. The URL
                // then goes to OpenExternal under the same scheme rules.
                e.Handled = true; OpenExternal(e.Uri);
            };

            // 그 자리에서 메뉴 — 기본 메뉴는 빼고 복사 계열만 남긴다.
            core.ContextMenuRequested += delegate (object sender, CoreWebView2ContextMenuRequestedEventArgs e)
            {
                // Only these edit commands survive. The first pass removes every other entry
                // except separators.
                var keep = new HashSet<string> { "copy", "selectAll", "paste", "cut", "undo", "redo" };
                var items = e.MenuItems;
                for (int i = items.Count - 1; i >= 0; i--)
                    if (items[i].Kind != CoreWebView2ContextMenuItemKind.Separator && !keep.Contains(items[i].Name)) items.RemoveAt(i);
                // Example: copy, separator, inspect, separator, paste becomes copy, separator,
                // separator, paste after the first pass. This pass, walking from the end, then
                // leaves copy, separator, paste.
                for (int i = items.Count - 1; i >= 0; i--)     // 빠진 자리에 남은 구분선을 정리
                    if (items[i].Kind == CoreWebView2ContextMenuItemKind.Separator
                        && (i == 0 || i == items.Count - 1 || items[i - 1].Kind == CoreWebView2ContextMenuItemKind.Separator)) items.RemoveAt(i);
                // When nothing is left, the menu is suppressed rather than shown empty.
                if (items.Count == 0) e.Handled = true;
            };

            // "TF_NETLOG=파일": web/ 으로 풀리지 않고 인터넷에서 내려받힌 것이 있는지 기록한다.
            var netlog = Environment.GetEnvironmentVariable("TF_NETLOG");
            if (!string.IsNullOrEmpty(netlog))
            {
                // The "*" filter sends every request through both handlers. Serve returns at once
                // for URLs outside Origin, so those requests still go to the network and are only
                // logged here.
                core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += delegate (object sender, CoreWebView2WebResourceRequestedEventArgs e)
                {
                    var u = e.Request.Uri;
                    // blob:, data: and about: URLs never touch the network, so they are not
                    // logged.
                    if (!u.StartsWith(Origin) && !u.StartsWith("blob:") && !u.StartsWith("data:") && !u.StartsWith("about:"))
                        File.AppendAllText(netlog, u + "\r\n", Encoding.UTF8);
                };
            }

            // Self-test mode adds ?selftest=1 to the start page.
            core.Navigate(Origin + "index.html" + (selftestLog != null ? "?selftest=1" : ""));
        }
        catch (Exception ex)
        {
            if (selftestLog != null) { File.WriteAllText(selftestLog + ".err.txt", ex.ToString()); Close(); }
            else { MessageBox.Show(this, "엣지 엔진(WebView2)을 시작하지 못했습니다.\n\n" + ex.Message +
                "\n\nhttps://go.microsoft.com/fwlink/p/?LinkId=2124703 에서 WebView2 런타임을 설치해 주세요.", "트랜스파일"); Close(); }
        }
    }

    // 앱 주소로 오는 요청에 파일로 답한다: /_w/ 저장, /_f/ 원본, /_t/ 임시 파일, 그 밖은 web/ 폴더
    void Serve(object sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        try
        {
            if (!e.Request.Uri.StartsWith(Origin)) return;   // 기록용 걸러 보기("*")로 온 바깥 요청은 그대로 내려받게 둔다
            // Only AbsolutePath is used, so any query string is ignored. The path stays
            // percent-encoded until each branch unescapes it.
            var uri = new Uri(e.Request.Uri);
            string local = uri.AbsolutePath, path = null;
            bool userFile = false, printPage = false;
            // Uploads go to Receive with the unescaped one-time token. A /_w/ request with any
            // other method falls through to the web-folder branch.
            if (e.Request.Method == "POST" && local.StartsWith("/_w/"))
            {
                Receive(e, Uri.UnescapeDataString(local.Substring(4)));
                return;
            }
            // /_f/TOKEN/NAME serves the file behind TOKEN. NAME is optional and may name another
            // file in the same folder.
            if (local.StartsWith("/_f/"))
            {
                var rest = local.Substring(4);
                int slash = rest.IndexOf('/');
                string tok = slash > 0 ? rest.Substring(0, slash) : rest;
                string name = slash > 0 ? Uri.UnescapeDataString(rest.Substring(slash + 1)) : null;
                string orig;
                if (files.TryGetValue(tok, out orig))
                {
                    // If the name is absent or matches the original's own file name (ignoring
                    // case), the original is served.
                    if (name == null || string.Equals(name, Path.GetFileName(orig), StringComparison.OrdinalIgnoreCase)) path = orig;
                    else
                    {
                        // 원본과 같은 폴더 안의 옆 파일만 허락한다
                        var dir = Path.GetDirectoryName(orig);
                        // Example: for C:\docs\a.html, the name "b.png" resolves to C:\docs\b.png
                        // and is served. "img/b.png" or "..\x.png" resolves to a different parent
                        // folder, leaves path null and ends in 404.
                        var side = Path.GetFullPath(Path.Combine(dir, name));
                        if (string.Equals(Path.GetDirectoryName(side), dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) path = side;
                    }
                }
                // userFile is set even for an unknown token. Its path stays null, so the request
                // ends in 404.
                userFile = true;
            }
            else if (local.StartsWith("/_t/"))
            {
                // GetFileName keeps only the last segment, so /_t/ can reach only files directly
                // inside tmpDir.
                var name = Path.GetFileName(Uri.UnescapeDataString(local.Substring(4)));
                path = Path.Combine(tmpDir, name);
                userFile = true;
                // "tmpWrite" gives .html uploads names starting with print_. That prefix marks
                // them as print pages for the header rules below.
                printPage = name.StartsWith("print_") && name.EndsWith(".html");
            }
            else
            {
                // Anything else is a static asset under the web folder. The resolved full path
                // must start with the root plus a separator, so ".." segments that climb out of
                // the folder give 404.
                var root = Path.GetFullPath(Path.Combine(Program.Home, "web"));
                path = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(local.TrimStart('/')).Replace('/', '\\')));
                if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) path = null;
            }
            // A rejected path or a missing file gets a bare 404 with no body.
            if (path == null || !File.Exists(path))
            {
                e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", "");
                return;
            }
            // The sharing flags let a file be served while another handle is still writing or
            // deleting it.
            var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536);
            // The default answer is the whole file, bytes 0 to len-1. For an empty file, to is -1
            // and any Range header is ignored.
            long len = fs.Length, from = 0, to = len - 1;
            int status = 200;
            string range = e.Request.Headers.Contains("Range") ? e.Request.Headers.GetHeader("Range") : null;
            // Only the first range of a bytes= header is honoured. On a 1000-byte file:
            // "bytes=100-199" gives 100..199; "bytes=100-" gives 100..999; "bytes=-300" gives the
            // last 300 bytes, 700..999.
            if (range != null && range.StartsWith("bytes=") && len > 0)
            {
                var ends = range.Substring(6).Split(',')[0].Split('-');
                if (ends[0].Length > 0)
                {
                    from = long.Parse(ends[0]);
                    if (ends[1].Length > 0) to = Math.Min(long.Parse(ends[1]), len - 1);
                }
                else if (ends[1].Length > 0) from = Math.Max(0L, len - long.Parse(ends[1]));
                // A start past the end, such as "bytes=2000-" on a 1000-byte file, falls back to
                // the whole file with status 200 instead of an error.
                if (from > to) { from = 0; to = len - 1; }
                else status = 206;
            }
            string type;
            if (!Mime.TryGetValue(Path.GetExtension(path), out type)) type = "application/octet-stream";
            // 사용자 파일은 글·스크립트로 읽히지 않게 한다 (인쇄용 화면만 빼고)
            if (userFile && !printPage
                && (type.StartsWith("text/") || type.Contains("javascript") || type.Contains("json") || type.Contains("wasm") || type.Contains("svg")))
                type = "application/octet-stream";
            // Only assets under /vendor/ in the web folder are cached, for a year. User files,
            // temp files and other assets use no-store, so a changed file is read again.
            string cache = !userFile && local.StartsWith("/vendor/") ? "max-age=31536000, immutable" : "no-store";
            // Content-Length is the size of the chosen range: 100 for 100..199, and 0 for an empty
            // file.
            string headers = "Content-Type: " + type + "\r\nAccept-Ranges: bytes\r\nCache-Control: " + cache
                + "\r\nX-Content-Type-Options: nosniff\r\nContent-Length: " + (len == 0 ? 0 : to - from + 1);
            // Print pages may load images and fonts from data:, blob: and the app origin and may
            // use inline styles, but may run no scripts. Other user files, except PDFs, get a
            // sandbox policy.
            if (printPage)
                headers += "\r\nContent-Security-Policy: default-src 'none'; img-src data: blob: https://app.tf; style-src 'unsafe-inline'; font-src data: https://app.tf; script-src 'none'";
            else if (userFile && type != "application/pdf")
                headers += "\r\nContent-Security-Policy: sandbox";
            Stream body = fs;
            if (status == 206)
            {
                headers += "\r\nContent-Range: bytes " + from + "-" + to + "/" + len;
                // For a 206 answer, the stream is wrapped with the start offset and byte count so
                // that the body matches Content-Range.
                body = new SubStream(fs, from, to - from + 1);
            }
            e.Response = env.CreateWebResourceResponse(body, status, status == 206 ? "Partial Content" : "OK", headers);
        }
        catch (Exception)
        {
            // Any failure, including a Range number that does not parse, ends as a bare 500.
            e.Response = env.CreateWebResourceResponse(null, 500, "Error", "");
        }
    }

    // 토큰으로 받은 저장 — 본문을 .part 에 받은 뒤 제 이름으로 바꾼다
    void Receive(CoreWebView2WebResourceRequestedEventArgs e, string token)
    {
        // A token not in writes gets 403. That includes a token that has already been used.
        string target;
        if (!writes.TryGetValue(token, out target))
        {
            e.Response = env.CreateWebResourceResponse(null, 403, "Forbidden", "");
            return;
        }
        // The token is removed before the upload is read, so a second POST with the same token is
        // refused.
        writes.Remove(token);
        // The deferral keeps the request open while a pool thread copies the body. It is completed
        // on the UI thread after the response is set.
        var deferral = e.GetDeferral();
        var body = e.Request.Content;
        Task.Run(delegate
        {
            string err = null;
            try
            {
                // The body first goes to target.part, which replaces the empty placeholder made by
                // "write". Then any existing target is deleted and the part file is renamed, so
                // the final name appears only once the copy is complete.
                string part = target + ".part";
                using (var fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                    if (body != null) body.CopyTo(fs, 1 << 20);
                if (File.Exists(target)) File.Delete(target);
                File.Move(part, target);
            }
            catch (Exception ex)
            {
                err = ex.Message;
                // On failure the part file is removed, which also clears the placeholder. The JSON
                // reply carries ok false and the error message.
                try { File.Delete(target + ".part"); } catch { }
            }
            BeginInvoke(new Action(delegate
            {
                try
                {
                    // The reply reports the final path and its size as read from disk, or 0 after
                    // an error.
                    var reply = json.Serialize(new { ok = err == null, path = target, err = err,
                                                     size = err == null ? new FileInfo(target).Length : 0L });
                    e.Response = env.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(reply)), 200, "OK", "Content-Type: application/json");
                }
                catch { }
                // Completed even if building the response throws, so the request never stays
                // pending.
                deferral.Complete();
            }));
        });
    }

    // 변환기는 인쇄창을 직접 띄우지 않고 임시 파일로 구운다 → 여기서 PDF 로 떨군다.
    async Task EnsurePrinter()
    {
        // The first caller starts StartPrinter and later callers await the same task. If the start
        // fails, every later await rethrows that failure.
        if (printerReady == null) printerReady = StartPrinter();
        await printerReady;
    }
    async Task StartPrinter()
    {
        // Uses the env created in Init, so this must not run before Init has succeeded.
        await printer.EnsureCoreWebView2Async(env);
        var core = printer.CoreWebView2;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        // Scripts stay enabled in the printer view. The print pages it loads carry a policy that
        // allows no page script.
        core.Settings.IsScriptEnabled = true;
        core.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
        // The printer view shares Serve, so its pages load through the same /_t/ rules as the main
        // view.
        core.WebResourceRequested += Serve;
        core.NavigationStarting += delegate (object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // The printer view may only show temp-folder pages and about:blank. PrintOne loads
            // about:blank after each job.
            if (!e.Uri.StartsWith(Origin + "_t/") && e.Uri != "about:blank") e.Cancel = true;
        };
        // Pop-up requests are swallowed and nothing opens.
        core.NewWindowRequested += delegate (object sender, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
        // 인쇄 쪽도 "TF_NETLOG" 에 기록한다.
        var pnetlog = Environment.GetEnvironmentVariable("TF_NETLOG");
        if (!string.IsNullOrEmpty(pnetlog))
        {
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += delegate (object sender, CoreWebView2WebResourceRequestedEventArgs e)
            {
                var u = e.Request.Uri;
                if (!u.StartsWith(Origin) && !u.StartsWith("blob:") && !u.StartsWith("data:") && !u.StartsWith("about:"))
                    File.AppendAllText(pnetlog, u + "\r\n", Encoding.UTF8);
            };
        }
    }
    void PrintPdf(string id, string htmlPath, double wIn, double hIn, bool landscape)
    {
        // 인쇄 PDF 굽기는 한 번에 하나다 — 들어온 순서대로 한 장씩 굽는다.
        printQ.Enqueue(delegate { PrintOne(id, htmlPath, wIn, hIn, landscape); });
        // The queue is started only when idle. Otherwise, the running job's final NextPrint call
        // picks up this job.
        if (!printing) NextPrint();
    }
    /// <summary>
    /// NextPrint takes the next job, or clears printing when the queue is empty. The job is async
    /// void and returns at its first await, so ordering comes from PrintOne calling NextPrint at
    /// its end, not from this call waiting.
    /// </summary>
    void NextPrint()
    {
        if (printQ.Count == 0) { printing = false; return; }
        printing = true;
        var job = printQ.Dequeue();
        job();
    }
    /// <summary>
    /// PrintOne loads a temp-folder HTML page in the printer view, waits for its fonts and images,
    /// calls Page.printToPDF and writes the result to a new pdf_ file in tmpDir. Afterwards,
    /// whether or not it succeeded, it deletes the source page, replies to the page and starts the
    /// next queued job.
    /// </summary>
    async void PrintOne(string id, string htmlPath, double wIn, double hIn, bool landscape)
    {
        string outPath = null, err = null;
        bool ours = false;   // 임시 폴더의 인쇄용 화면만 다 쓰고 지운다
        try
        {
            // Only pages directly inside tmpDir are accepted. Anything else fails before the
            // printer is touched, and ours stays false so the file is not deleted.
            if (htmlPath == null || !Path.GetDirectoryName(Path.GetFullPath(htmlPath)).Equals(tmpDir, StringComparison.OrdinalIgnoreCase))
                throw new Exception("인쇄 파일 위치가 맞지 않습니다");
            ours = true;
            await EnsurePrinter();
            var core = printer.CoreWebView2;
            bool loaded = false;
            string why = "";
            // Makes up to three navigations, waiting 400 ms and then 800 ms before the retries. A
            // 120-second timeout ends the loop at once without retrying.
            for (int attempt = 0; attempt < 3 && !loaded; attempt++)
            {
                if (attempt > 0) await Task.Delay(400 * attempt);   // 도중에 멈춘 자리에 곧장 다시 거면 같은 장애가 또 난다
                var done = new TaskCompletionSource<bool>();
                EventHandler<CoreWebView2NavigationCompletedEventArgs> h = null;
                // The handler removes itself on the first completion, so a later navigation cannot
                // resolve an old TaskCompletionSource.
                h = delegate (object sender, CoreWebView2NavigationCompletedEventArgs ev)
                { core.NavigationCompleted -= h; if (!ev.IsSuccess) why = ev.WebErrorStatus.ToString(); done.TrySetResult(ev.IsSuccess); };
                core.NavigationCompleted += h;
                core.Navigate(Origin + "_t/" + Uri.EscapeDataString(Path.GetFileName(htmlPath)));
                var winner = await Task.WhenAny(done.Task, Task.Delay(120000));
                loaded = (winner == done.Task) && done.Task.Result;
                if (winner != done.Task) { why = "시간 초과"; break; }
            }
            if (!loaded) throw new Exception("인쇄용 화면을 열지 못했습니다 (" + why + ")");
            // Polls every 100 ms, up to 600 times. If the page never reports ready, printing goes
            // ahead anyway.
            for (int i = 0; i < 600; i++)   // 최대 60초 — 폰트·그림 다 뜰 때까지
            {
                string st = await core.ExecuteScriptAsync("(document.fonts.status==='loaded' && [...document.images].every(i=>i.complete)) ? 1 : 0");
                if (st == "1") break;
                await Task.Delay(100);
            }
            await Task.Delay(150);
            // Margins are zero and the CSS page size is preferred, so the page's own @page rules
            // decide the layout unless a paper size is added below.
            var p = new Dictionary<string, object>
            {
                { "printBackground", true }, { "preferCSSPageSize", true },
                { "transferMode", "ReturnAsStream" },
                { "marginTop", 0 }, { "marginBottom", 0 }, { "marginLeft", 0 }, { "marginRight", 0 },
                { "landscape", landscape }
            };
            // A paper size in inches, for example 8.5 by 11, is sent only when both values are
            // positive.
            if (wIn > 0 && hIn > 0) { p["paperWidth"] = wIn; p["paperHeight"] = hIn; }
            // With ReturnAsStream, the result holds a stream handle that is drained with IO.read.
            // If no handle comes back, the base64 data field is written instead.
            string printed = await core.CallDevToolsProtocolMethodAsync("Page.printToPDF", json.Serialize(p));
            var res = json.Deserialize<Dictionary<string, object>>(printed);
            string stream = Str(res, "stream");
            // A random 12-hex-character name, so each job writes a new file.
            outPath = Path.Combine(tmpDir, "pdf_" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".pdf");
            using (var fs = File.Create(outPath))
            {
                if (stream != null)
                {
                    while (true)
                    {
                        var read = await core.CallDevToolsProtocolMethodAsync("IO.read", json.Serialize(new Dictionary<string, object>
                        { { "handle", stream }, { "size", 4 * 1024 * 1024 } }));   // 큰 문서가 천 번씩 돌지 않게 큰 덩이로 읽는다
                        var chunk = json.Deserialize<Dictionary<string, object>>(read);
                        string data = Str(chunk, "data") ?? "";
                        // Chunks flagged base64Encoded are decoded from base64. Other chunks are
                        // turned into bytes with code page 28591.
                        byte[] bytes = Str(chunk, "base64Encoded") == "True" ? Convert.FromBase64String(data)
                                     : Encoding.GetEncoding(28591).GetBytes(data);
                        fs.Write(bytes, 0, bytes.Length);
                        // Reading stops at eof. The handle is then closed, and any error from
                        // closing is ignored.
                        if (Str(chunk, "eof") == "True") break;
                    }
                    try { await core.CallDevToolsProtocolMethodAsync("IO.close", json.Serialize(new Dictionary<string, object> { { "handle", stream } })); }
                    catch { }
                }
                else { var bytes = Convert.FromBase64String(Str(res, "data") ?? ""); fs.Write(bytes, 0, bytes.Length); }
            }
            // Unloads the page, so the next job starts from a blank page.
            core.Navigate("about:blank");
        }
        catch (Exception ex) { err = ex.Message; }
        // The source page is deleted only after it passed the tmpDir check. Setting TF_KEEP to 1
        // keeps it.
        try { if (ours && Environment.GetEnvironmentVariable("TF_KEEP") != "1") File.Delete(htmlPath); } catch { }
        // The reply carries the PDF's disk path, its /_t/ URL and its size. On failure, err holds
        // the message, and path may still be set if the file was created before the error.
        Post(new { cmd = "reply", id = id, ok = err == null, path = outPath,
            url = outPath == null ? null : Origin + "_t/" + Uri.EscapeDataString(Path.GetFileName(outPath)),
            size = outPath != null && File.Exists(outPath) ? new FileInfo(outPath).Length : 0L, err = err });
        // Runs the next queued job, or marks the queue idle.
        NextPrint();
    }

    // 동영상·음성 변환 — media.ps1 에 맡긴다.
    void Media(string id, Dictionary<string, object> m)
    {
        // src may be a /_f/ token or a plain path. Anything that is not a known token is used as a
        // path.
        string src = Str(m, "src"), outp = Str(m, "out"), path;
        if (!files.TryGetValue(src ?? "", out path)) path = src;
        // A missing source fails with a FAIL line, in the same form as the lines the script
        // prints.
        if (!File.Exists(path)) { Post(new { cmd = "media", id = id, line = "FAIL 원본이 없습니다" }); return; }
        var sb = new StringBuilder();
        // Builds a powershell.exe command line for media.ps1. Every value is quoted through Arg.
        sb.Append("-NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(Program.Home, "media.ps1") + "\"");
        sb.Append(" -In " + Arg(path) + " -Out " + Arg(outp) + " -Kind " + Arg(Str(m, "kind") ?? "mp4"));
        // Optional numbers are read from lowercase message keys such as width or videokbps and
        // passed only when positive. Invariant culture keeps the decimal point as '.', so fps
        // 29.97 becomes -Fps 29.97.
        foreach (var nm in new[] { "Width", "Height", "VideoKbps", "AudioKbps", "Start", "Stop", "Fps" })
        {
            double v = Num(m, nm.ToLowerInvariant(), 0);
            if (v > 0) sb.Append(" -" + nm + " " + v.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        // A true probe value arrives as "True" through Str and adds the -Probe switch.
        if (Str(m, "probe") == "True") sb.Append(" -Probe");
        RunScript(id, sb.ToString());
    }
    // OCR — 목록 파일 하나로 ocr.ps1 을 한 번 돌린다.
    void Ocr(string id, string list, string outp)
    {
        // Both the list file and the output must sit directly in tmpDir. Otherwise a FAIL line is
        // posted and the script is not run.
        foreach (var p in new[] { list, outp })
            if (p == null || !Path.GetDirectoryName(Path.GetFullPath(p)).Equals(tmpDir, StringComparison.OrdinalIgnoreCase))
            { Post(new { cmd = "media", id = id, line = "FAIL 임시 파일 위치가 맞지 않습니다" }); return; }
        RunScript(id, "-NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(Program.Home, "ocr.ps1") + "\" -List " + Arg(list) + " -Out " + Arg(outp));
    }
    // 명령줄 인수 하나로 묶는다 — 따옴표·역슬래시를 Windows 규칙대로 가린다
    static string Arg(string s)
    {
        // Applies the Windows argument rules. Backslashes are literal unless they precede a quote;
        // then they are doubled and the quote is escaped. Trailing backslashes are doubled because
        // the closing quote follows them. Examples: a"b becomes "a\"b", C:\x\ becomes "C:\x\\",
        // and null becomes "".
        var sb = new StringBuilder("\"");
        int slashes = 0;
        foreach (char ch in s ?? "")
        {
            if (ch == '\\') { slashes++; continue; }
            if (ch == '"') sb.Append('\\', slashes * 2 + 1);
            else sb.Append('\\', slashes);
            sb.Append(ch);
            slashes = 0;
        }
        sb.Append('\\', slashes * 2).Append('"');
        return sb.ToString();
    }
    /// <summary>
    /// Runs hidden PowerShell with its output redirected. Each non-empty, trimmed line is posted to
    /// the page as a media message on the UI thread.
    /// </summary>
    void RunScript(string id, string args)
    {
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe"), args)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        bool final = false;
        p.OutputDataReceived += delegate (object s, DataReceivedEventArgs e)
        {
            if (e.Data == null) return;
            var line = e.Data.Trim();
            if (line.Length == 0) return;
            // A DONE or FAIL line counts as the script's own final report.
            if (line.StartsWith("DONE") || line.StartsWith("FAIL")) final = true;
            BeginInvoke(new Action(delegate { Post(new { cmd = "media", id = id, line = line }); }));
        };
        p.Exited += delegate
        {
            p.WaitForExit();   // 끝났다는 알림이 남은 출력(DONE)보다 먼저 올 수 있다 — 출력을 다 받고 본다
            lock (media) media.Remove(id);
            // If the script exits without printing DONE or FAIL, a FAIL line is posted so the page
            // is not left waiting.
            if (!final) BeginInvoke(new Action(delegate { Post(new { cmd = "media", id = id, line = "FAIL 변환기가 멈췄습니다" }); }));
            p.Dispose();
        };
        // The process is registered only after it has started. A second request with the same id
        // replaces the entry. If starting fails, FAIL is posted with the exception message.
        try { p.Start(); p.BeginOutputReadLine(); lock (media) media[id] = p; }
        catch (Exception ex) { Post(new { cmd = "media", id = id, line = "FAIL " + ex.Message }); }
    }
    // 페이지를 떠나거나 창을 닫을 때 돌던 변환을 끊는다.
    void StopAllMedia()
    {
        // The map is copied and cleared under the lock. A killed process still runs its Exited
        // handler, which posts a FAIL line unless the script had already printed DONE or FAIL.
        List<Process> all;
        lock (media) { all = media.Values.ToList(); media.Clear(); }
        // 끄는 일이 UI 스레드를 멈추지 않게
        foreach (var p in all) System.Threading.ThreadPool.QueueUserWorkItem(delegate { try { p.Kill(); } catch { } });
    }

    /// <summary>
    /// Re-encodes a temp-folder image to TIFF with LZW, BMP, GIF or JPEG XR using WPF imaging,
    /// writing every frame. It then deletes the source and replies with the output path and size.
    /// </summary>
    void ImgEncode(string id, string src, string outp, string format, double q)
    {
        // 그림 형식을 바꿈 — .NET 의 그림 부호기를 쓴다
        string err = null;
        bool ours = false;   // 임시 파일만 다 쓰고 지운다
        try
        {
            // Sources outside tmpDir are rejected, and ours stays false so they are not deleted.
            if (!Path.GetDirectoryName(Path.GetFullPath(src)).Equals(tmpDir, StringComparison.OrdinalIgnoreCase))
                throw new Exception("임시 파일이 아닙니다");
            ours = true;
            System.Windows.Media.Imaging.BitmapEncoder enc;
            switch (format)
            {
                case "tiff": enc = new System.Windows.Media.Imaging.TiffBitmapEncoder
                    { Compression = System.Windows.Media.Imaging.TiffCompressOption.Lzw }; break;
                case "bmp": enc = new System.Windows.Media.Imaging.BmpBitmapEncoder(); break;
                case "gif": enc = new System.Windows.Media.Imaging.GifBitmapEncoder(); break;
                // quality is clamped to 0.1..1: 0.9 stays 0.9, 5 becomes 1, and 0 becomes 0.1.
                case "jxr": enc = new System.Windows.Media.Imaging.WmpBitmapEncoder
                    { ImageQualityLevel = (float)Math.Max(0.1, Math.Min(1, q)) }; break;   // JPEG XR
                default: throw new Exception("모르는 형식: " + format);
            }
            // The whole file is read into memory before decoding, so no handle on the source is
            // left open when it is deleted at the end.
            using (var mem = new MemoryStream(File.ReadAllBytes(src)))
            {
                var dec = System.Windows.Media.Imaging.BitmapDecoder.Create(mem,
                    System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                foreach (var frame in dec.Frames)
                {
                    System.Windows.Media.Imaging.BitmapSource bs = frame;
                    // BMP 는 Bgr24 로 바꿔 넣는다
                    if (format == "bmp" && bs.Format != System.Windows.Media.PixelFormats.Bgr24)
                        bs = new System.Windows.Media.Imaging.FormatConvertedBitmap(bs,
                            System.Windows.Media.PixelFormats.Bgr24, null, 0);
                    enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bs));
                }
                // Writes to .part2 and then renames, so the output name appears only after Save
                // has succeeded. An existing output is replaced.
                string tmp = outp + ".part2";
                using (var fs = File.Create(tmp)) { enc.Save(fs); }
                if (File.Exists(outp)) File.Delete(outp);
                File.Move(tmp, outp);
            }
        }
        catch (Exception ex) { err = ex.Message; }
        // Once it has passed the tmpDir check, the source is deleted whether or not encoding
        // succeeded.
        try { if (ours) File.Delete(src); } catch { }
        Post(new { cmd = "reply", id = id, ok = err == null, path = outp,
            size = err == null && File.Exists(outp) ? new FileInfo(outp).Length : 0L, err = err });
    }

    // WIC 디코딩 — 그림을 한 장씩 PNG 임시 파일로 옮긴다
    void WicDecode(string path, string id)
    {
        // path may be a /_f/ token. A known token is swapped for the original file path.
        string orig;
        if (path != null && files.TryGetValue(path, out orig)) path = orig;
        var frames = new List<string>();
        int w = 0, h = 0; string derr = null;
        try
        {
            // The tag combines the path with the last write time. An unchanged file maps to the
            // same frame names, so PNGs already on disk are reused by the File.Exists check below.
            var tag = Math.Abs((path + File.GetLastWriteTimeUtc(path).Ticks).GetHashCode()).ToString("x");
            using (var mem = new MemoryStream(File.ReadAllBytes(path)))
            {
                var dec = System.Windows.Media.Imaging.BitmapDecoder.Create(mem,
                    System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat
                    | System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                // Example: a 350-frame animation yields only frames 0..199. The reported w and h
                // come from frame 0.
                int n = Math.Min(dec.Frames.Count, 200);   // 너무 긴 움짤은 잘라 둔다
                for (int i = 0; i < n; i++)
                {
                    string name = "w" + tag + "_" + i + ".png", f = Path.Combine(tmpDir, name);
                    var fr = dec.Frames[i];
                    if (i == 0) { w = fr.PixelWidth; h = fr.PixelHeight; }
                    if (!File.Exists(f))
                    {
                        var pe = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        pe.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(fr));
                        using (var fs = File.Create(f)) pe.Save(fs);
                    }
                    frames.Add(Origin + "_t/" + name);
                }
            }
        }
        catch (Exception ex) { derr = ex.Message; }
        // WIC 로 못 풀면 GDI+ 로 푼다 (메타파일은 크게 그린다)
        if (frames.Count == 0) try
        {
            // This runs only when WIC produced no frames. The GDI+ result gets a fresh random name
            // each time, so it is not reused between calls.
            using (var img = System.Drawing.Image.FromFile(path))
            {
                int iw = img.Width, ih = img.Height;
                // Metafiles are scaled so the longer side becomes 2400 px: a 600x400 metafile
                // gives sc 4 and a 2400x1600 PNG drawn on white. Other images keep their own size.
                double sc = img is System.Drawing.Imaging.Metafile ? (2400.0 / Math.Max(iw, ih)) : 1;
                w = Math.Max(1, (int)(iw * sc)); h = Math.Max(1, (int)(ih * sc));
                string name = "g" + Guid.NewGuid().ToString("N").Substring(0, 10) + ".png";
                using (var bmp = new System.Drawing.Bitmap(w, h))
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.Clear(System.Drawing.Color.White);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.DrawImage(img, 0, 0, w, h);
                    bmp.Save(Path.Combine(tmpDir, name), System.Drawing.Imaging.ImageFormat.Png);
                }
                frames.Add(Origin + "_t/" + name);
                // Success here clears the WIC error. If GDI+ also fails, the WIC error is what
                // gets reported.
                derr = null;
            }
        }
        catch { }
        // The page receives /_t/ URLs for the PNGs, the size of the first frame and any error.
        // frames is empty when both decoders failed.
        Post(new { cmd = "converted", id = id, frames = frames, w = w, h = h, err = derr });
    }

    // XPS 문서 — 쪽마다 PNG 로 그린다
    void XpsPages(string path, string id)
    {
        string orig;
        // As in WicDecode, a known /_f/ token is swapped for the original path.
        if (path != null && files.TryGetValue(path, out orig)) path = orig;
        var pages = new List<string>(); string derr = null;
        try
        {
            var tag = Math.Abs((path + File.GetLastWriteTimeUtc(path).Ticks).GetHashCode()).ToString("x");
            var doc = new System.Windows.Xps.Packaging.XpsDocument(path, FileAccess.Read);
            using (doc)
            {
                var pag = doc.GetFixedDocumentSequence().DocumentPaginator;
                // At most 500 pages are rendered. Page PNGs use the same path-plus-time tag, so
                // pages already on disk are not rendered again.
                int n = Math.Min(pag.PageCount, 500);
                for (int i = 0; i < n; i++)
                {
                    string name = "x" + tag + "_" + i + ".png", f = Path.Combine(tmpDir, name);
                    if (!File.Exists(f))
                    {
                        var pg = pag.GetPage(i);
                        // Each page is rendered at twice its size at 192 DPI: a page of 816x1056
                        // units becomes a 1632x2112 PNG.
                        double scale = 2.0;
                        int vw = (int)(pg.Size.Width * scale), vh = (int)(pg.Size.Height * scale);
                        var dv = new System.Windows.Media.DrawingVisual();
                        using (var dc = dv.RenderOpen())
                        {
                            // 흰 바탕을 먼저 칠한다
                            dc.DrawRectangle(System.Windows.Media.Brushes.White, null,
                                new System.Windows.Rect(0, 0, pg.Size.Width, pg.Size.Height));
                            // The page visual is painted through a VisualBrush over the white
                            // rectangle, so transparent areas come out white.
                            dc.DrawRectangle(new System.Windows.Media.VisualBrush(pg.Visual), null,
                                new System.Windows.Rect(0, 0, pg.Size.Width, pg.Size.Height));
                        }
                        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(vw, vh, 96 * scale, 96 * scale,
                            System.Windows.Media.PixelFormats.Pbgra32);
                        rtb.Render(dv);
                        var pe = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        pe.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                        using (var fs = File.Create(f)) pe.Save(fs);
                    }
                    pages.Add(Origin + "_t/" + name);
                }
            }
        }
        catch (Exception e) { derr = e.Message; }
        // Unlike WicDecode, this reply carries no width or height.
        Post(new { cmd = "converted", id = id, frames = pages, err = derr });
    }

    // 자체 시험 — "TF_TESTLIST" 에 적힌 파일을 실제 끌어 넣기 때와 같은 몫으로 넘긴다
    void StartSelftest()
    {
        // Reads the TF_TESTLIST file as UTF-8, skipping blank lines and lines starting with #.
        // Each path goes through Describe, so it gets a token just as a dropped file would.
        var list = Environment.GetEnvironmentVariable("TF_TESTLIST");
        var paths = new List<string>();
        if (!string.IsNullOrEmpty(list) && File.Exists(list))
            paths.AddRange(File.ReadAllLines(list, Encoding.UTF8).Where(x => x.Trim().Length > 0 && !x.StartsWith("#")));
        var arr = new List<object>();
        foreach (var p in paths) { var o = Describe(p.Trim(), null); if (o != null) arr.Add(o); }
        // Results go to TF_TESTOUT, or else to a selftest folder inside tmpDir.
        var outDir = Environment.GetEnvironmentVariable("TF_TESTOUT") ?? Path.Combine(tmpDir, "selftest");
        Directory.CreateDirectory(outDir);
        // The TF_TESTSPEC value is passed to the page unchanged.
        Post(new { cmd = "selftest", files = arr, outDir = outDir, spec = Environment.GetEnvironmentVariable("TF_TESTSPEC") });
        // 혹시 화면이 끝을 보내지 못해도 창은 닫힌다
        double mins = 60;
        // TF_TESTMIN is in minutes and defaults to 60, which gives an interval of 3,600,000 ms.
        double.TryParse(Environment.GetEnvironmentVariable("TF_TESTMIN") ?? "60", out mins);
        var t = new System.Windows.Forms.Timer { Interval = (int)(mins * 60000) };
        // When the timer fires, it appends a timeout line to the self-test log and closes the
        // window.
        t.Tick += delegate { t.Stop(); File.AppendAllText(selftestLog, "시간 초과로 끝냄\r\n", Encoding.UTF8); Close(); };
        t.Start();
    }

    // 화면 캡처 한 장 — 시험 때만
    async void Snap(string id, string path)
    {
        // Refuses to run unless TF_JS is set. Either way a reply carrying ok and err is posted.
        string err = null;
        try
        {
            if (Environment.GetEnvironmentVariable("TF_JS") == null) throw new Exception("시험 때만");
            using (var fs = File.Create(path))
                await web.CoreWebView2.CapturePreviewAsync(
                    CoreWebView2CapturePreviewImageFormat.Png, fs);
        }
        catch (Exception e) { err = e.Message; }
        Post(new { cmd = "reply", id = id, ok = err == null, err = err });
    }


    // 자동 업데이트 확인 — version.json 을 1시간 캐시로 읽는다.
    void CheckUpdate(bool force)
    {
        // The no-update-check file turns automatic checks off. update-checked.txt caches the last
        // version.json body, and its write time gives the cache age.
        var flag = Path.Combine(Program.DataDir, "no-update-check");
        var last = Path.Combine(Program.DataDir, "update-checked.txt");
        bool noCheck = File.Exists(flag);
        // Tells the page whether checks are on before any network work begins.
        Post(new { cmd = "updState", on = !noCheck });
        // The 3-hour timer is created only on the first call. It keeps calling CheckUpdate(false),
        // which returns early while checks are off.
        if (updTimer == null) { updTimer = new System.Windows.Forms.Timer { Interval = 3 * 60 * 60 * 1000 };
                                // 3시간마다 다시 본다
                                updTimer.Tick += delegate { CheckUpdate(false); }; updTimer.Start(); }
        // force, used for the page's "check now", bypasses both the off switch and the cache.
        if (noCheck && !force) return;
        // 1시간 안에 받은 것은 캐시를 쓴다
        try { if (!force && File.Exists(last) && File.GetLastWriteTimeUtc(last) > DateTime.UtcNow.AddHours(-1))
        { var y = File.ReadAllText(last); if (y.Length > 0) PostUpdate(y); return; } } catch { }
        // The download runs on a pool thread with a 6-second timeout. Results reach the page
        // through BeginInvoke.
        Task.Run(delegate
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(Site + "/files/version.json");
                req.Timeout = 6000; req.UserAgent = "TransFile/" + Program.Version;
                req.Proxy = System.Net.WebRequest.DefaultWebProxy;
                using (var resp = req.GetResponse())
                using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    var body = rd.ReadToEnd();
                    // Bodies longer than 4000 characters are ignored and not cached.
                    if (body.Length > 4000) return;
                    File.WriteAllText(last, body);
                    BeginInvoke(new Action(delegate { PostUpdate(body); }));
                }
            }
            catch { if (force) BeginInvoke(new Action(delegate { Post(new { cmd = "update", msg = "확인하지 못했습니다 (인터넷 연결을 확인하세요)" }); })); }
        });
    }

    void PostUpdate(string body)
    {
        try
        {
            // version.json supplies version and notes. newer compares that version with the
            // running one. Malformed JSON is dropped without any message.
            var d = json.Deserialize<Dictionary<string, object>>(body);
            var ver = Str(d, "version") ?? "";
            Post(new { cmd = "update", version = ver, current = Program.Version,
                       newer = NewerThan(ver, Program.Version), notes = Str(d, "notes") ?? "" });
        }
        catch { }
    }

    // 점으로 나눈 판 번호를 앞에서부터 비교한다
    static bool NewerThan(string a, string b)
    {
        // Compares dot-separated integers left to right, treating missing parts as 0. "1.10"
        // against "1.9" is true because 10 > 9. "1.2" against "1.2.0" is false. Any non-numeric
        // part, such as "1.2b", makes the result false.
        try
        {
            var x = a.Split('.').Select(int.Parse).ToArray();
            var y = b.Split('.').Select(int.Parse).ToArray();
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int p = i < x.Length ? x[i] : 0, q = i < y.Length ? y[i] : 0;
                if (p != q) return p > q;
            }
        }
        catch { }
        return false;
    }

    // 설치된 뷰어의 실행 스크립트 자리 (없으면 null)
    static string GarlelorRun()
    {
        // Takes InstallLocation from the current user's uninstall key, falls back to a folder
        // under local application data, and returns that folder's run.ps1 only if the file exists.
        try
        {
            string dir = null;
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\GarlelorViewer"))
                if (k != null) dir = k.GetValue("InstallLocation") as string;
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\GarlelorViewer");
            var run = Path.Combine(dir, "run.ps1");
            return File.Exists(run) ? run : null;
        }
        catch { return null; }
    }

    static bool OpenWithGarlelor(string path)
    {
        // Returns false when there is no run script, so the caller can fall back to another way of
        // opening the file.
        var run = GarlelorRun();
        if (run == null) return false;
        try
        {
            var ps = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe");
            // Starts PowerShell with the script and the file path through conhost --headless, with
            // a hidden window and STA. It returns true once the process has started, not once the
            // file is shown.
            var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "conhost.exe"),
                "--headless \"" + ps + "\" -NoProfile -WindowStyle Hidden -STA -ExecutionPolicy Bypass -File \"" + run + "\" \"" + path + "\"")
            { UseShellExecute = false, CreateNoWindow = true };
            Process.Start(psi);
            return true;
        }
        catch { return false; }
    }

    // 확장자에 연결된 열기 프로그램이 있는지 본다 (OpenWith.exe 는 없는 것으로 친다)
    static bool HasHandler(string ext)
    {
        // An empty extension means no handler.
        if (string.IsNullOrEmpty(ext)) return false;
        int n = 1024; var sb = new StringBuilder(n);
        // Counts as having a handler only if the query returns 0 and a non-empty string that does
        // not end in OpenWith.exe. An exception from the call counts as having one.
        try { return AssocQueryString(0x40, 2, ext, "open", sb, ref n) == 0 && sb.Length > 0 && !sb.ToString().EndsWith("OpenWith.exe", StringComparison.OrdinalIgnoreCase); }
        catch { return true; }   // 물어볼 길이 없으면 예전처럼 연다
    }

    /// <summary>
    /// Used when the page names no folder and the source file is unknown. It is also sent to the
    /// page in the hello message.
    /// </summary>
    string DefaultOutDir()
    {
        // "문서" 폴더 아래 — Personal 은 OneDrive 에 옮겨진 자리도 그대로 짚는다.
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        return Path.Combine(docs, "트랜스파일");
    }
    static string SafeName(string n)
    {
        // Null or empty input becomes "결과". Invalid characters become '_', and surrounding spaces
        // and trailing dots are trimmed.
        if (string.IsNullOrEmpty(n)) return "결과";
        foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
        n = n.Trim().TrimEnd('.');
        // Long names are cut to 180 characters while keeping the extension. A 200-character name
        // ending in .pdf keeps its first 176 characters plus .pdf.
        if (n.Length > 180) { var e = Path.GetExtension(n); n = n.Substring(0, 180 - e.Length) + e; }
        return n.Length == 0 ? "결과" : n;
    }
    static string Unique(string p, bool overwrite)
    {
        // With overwrite, the path is returned unchanged. Otherwise a name is free only if neither
        // the name nor its .part placeholder exists, so a save that is still pending does not lose
        // its name.
        if (overwrite || (!File.Exists(p) && !File.Exists(p + ".part"))) return p;
        string d = Path.GetDirectoryName(p), b = Path.GetFileNameWithoutExtension(p), x = Path.GetExtension(p);
        // Example: if report.pdf is taken, the next tries are report (2).pdf, then report (3).pdf,
        // and so on up to (9999). After that, the current tick count is appended.
        for (int i = 2; i < 10000; i++)
        { var c = Path.Combine(d, b + " (" + i + ")" + x); if (!File.Exists(c) && !File.Exists(c + ".part")) return c; }
        return Path.Combine(d, b + " " + DateTime.Now.Ticks + x);
    }

    // 창을 되살려 앞에 세우고 파일을 넣는다.
    public void AddFromOutside(List<string> l)
    {
        // Used for paths arriving from outside the window. A minimized window is restored and
        // brought forward before anything is added.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate(); BringToFront();
        if (!ready) { pending.AddRange(l); return; }   // 화면이 준비되기 전이면 미뤄 둔다
        AddPaths(l);
    }

    void PickFiles()
    {
        if (dialogOpen) return;          // 상자가 떠 있는 동안 또 상자·저장 폴더로 들지 않게
        dialogOpen = true;
        try
        {
            // Chosen files go through AddPaths, the same as dropped ones.
            using (var d = new OpenFileDialog { Title = "바꿀 파일 고르기", Multiselect = true, Filter = "모든 파일 (*.*)|*.*" })
                if (d.ShowDialog(this) == DialogResult.OK) AddPaths(d.FileNames.ToList());
        }
        finally { dialogOpen = false; }
    }

    string PickFolder(string start)
    {
        // Returns null when a dialog is already open or the user cancels. start is used only if
        // that folder exists.
        if (dialogOpen) return null;
        dialogOpen = true;
        try
        {
            using (var d = new FolderBrowserDialog { Description = "결과를 저장할 폴더를 고르세요", ShowNewFolderButton = true })
            { if (!string.IsNullOrEmpty(start) && Directory.Exists(start)) d.SelectedPath = start;
              return d.ShowDialog(this) == DialogResult.OK ? d.SelectedPath : null; }
        }
        finally { dialogOpen = false; }
    }

    void AddPaths(List<string> l)
    {
        // Collects descriptions for all entries and posts them as one files message.
        var outArr = new List<object>();
        int extra = 0; string intake = null;
        foreach (var raw0 in l)
        {
            // Each entry is trimmed and stripped of surrounding quotes. Empty entries are skipped.
            var raw = (raw0 ?? "").Trim().Trim('"');
            if (raw.Length == 0) continue;
            // A "?to=" entry sets intake instead of naming a file. If there are several, the last
            // one wins.
            if (raw.StartsWith("?to=")) { intake = raw.Substring(4); continue; }
            // Folders are walked recursively. Hidden and system files are skipped, and each file
            // keeps the folder as root so the page gets a relative path.
            if (Directory.Exists(raw))
            {
                try
                {
                    foreach (var f in Directory.EnumerateFiles(raw, "*", SearchOption.AllDirectories))
                    {
                        // The 2000 cap counts descriptions across every folder in the list. Files
                        // past it only raise extra, but single files named directly are still
                        // added.
                        if (outArr.Count >= 2000) { extra++; continue; }   // 2000개 넘는 것은 세기만 한다
                        try { if ((File.GetAttributes(f) & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue; }
                        catch { continue; }
                        var o = Describe(f, raw);
                        if (o != null) outArr.Add(o);
                    }
                }
                catch { }
                // An error while walking a folder stops that folder but keeps the files already
                // found in it.
                continue;
            }
            if (File.Exists(raw))
            {
                var o = Describe(raw, null);
                if (o != null) outArr.Add(o);
            }
        }
        Post(new { cmd = "files", files = outArr, extra = extra, intake = intake });
    }

    /// <summary>
    /// Registers a file under a new token and returns what the page needs: name, folder, lowercase
    /// extension, size, time, a /_f/ URL and the first bytes as base64. Returns null for .part
    /// files and on any error.
    /// </summary>
    object Describe(string path, string root)
    {
        try
        {
            path = Path.GetFullPath(path);
            var fi = new FileInfo(path);
            if (fi.Name.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) return null;   // 저장 중인 껍데기
            // Files shorter than 4096 bytes give a shorter head, and an empty file gives an empty
            // one. The loop reads until the buffer is full or the stream ends.
            var head = new byte[Math.Min(4096L, fi.Length)]; int got = 0;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                while (got < head.Length) { int n = fs.Read(head, got, head.Length - got); if (n <= 0) break; got += n; }
            // Every call makes a new token, even for a path that is already registered.
            int id = ++seq;
            string tok = id.ToString();
            files[tok] = path;
            // With root C:\in and path C:\in\sub\a.png, rel is sub\a.png. A trailing backslash on
            // root is trimmed first, so C:\in\ gives the same result.
            return new { id = tok, path = path, name = fi.Name, dir = fi.DirectoryName,
                         ext = fi.Extension.TrimStart('.').ToLowerInvariant(), size = fi.Length,
                         mtime = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
                         url = Origin + "_f/" + tok + "/" + Uri.EscapeDataString(fi.Name),
                         head = Convert.ToBase64String(head), root = root,
                         rel = root == null ? null : path.Substring(root.TrimEnd('\\').Length + 1) };
        }
        catch { return null; }
    }

    object FileInfoOf(string p)
    {
        // Returns null for empty or missing paths. Otherwise it returns the full path, size and
        // name.
        if (string.IsNullOrEmpty(p) || !File.Exists(p)) return null;
        var fi = new FileInfo(p);
        return new { path = fi.FullName, size = fi.Length, name = fi.Name };
    }

    // http·https·mailto 만 바깥 프로그램으로 넘긴다
    static void OpenExternal(string uri)
    {
        if (uri == null) return;
        // Schemes other than http, https and mailto are dropped.
        if (!uri.StartsWith("http://") && !uri.StartsWith("https://") && !uri.StartsWith("mailto:")) return;
        // App-origin URLs are dropped too, so links inside the app are never passed to the shell.
        if (uri.StartsWith(Origin)) return;
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); } catch { }
    }

    void Post(object o)
    {
        // Messages posted before the engine exists are dropped.
        if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(o));
    }

    static string Str(Dictionary<string, object> m, string k)
    {
        object v;
        // Values come back as ToString text, so JSON true becomes "True" and false becomes
        // "False"; callers compare against those strings. A missing or null key gives null.
        return m.TryGetValue(k, out v) && v != null ? v.ToString() : null;
    }

    static double Num(Dictionary<string, object> m, string k, double d)
    {
        object v; if (m.TryGetValue(k, out v) && v != null) { try { return Convert.ToDouble(v); } catch { } }
        return d;
    }

    // ---------- JS → 호스트 ----------
    void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages whose source is outside the app origin are ignored.
        if (!e.Source.StartsWith(Origin)) return;
        Dictionary<string, object> m;
        // Malformed JSON is dropped without a reply.
        try { m = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); } catch { return; }
        // The id is echoed in replies so the page can match each answer to its request.
        var cmd = Str(m, "cmd"); var id = Str(m, "id");
        try
        {
            switch (cmd)
            {
                // "ready" arrives every time the page loads, including after a reload from the
                // failure handler.
                case "ready":
                    // The splash is removed only once and is null afterwards.
                    if (splash != null) { Controls.Remove(splash); splash.Dispose(); splash = null; }
                    ready = true;
                    Post(new { cmd = "hello", version = Program.Version, selftest = selftestLog != null, menu = ShellMenu.IsRegistered(),
                               outDir = DefaultOutDir(), home = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                               tjs = Environment.GetEnvironmentVariable("TF_JS"), tt = Environment.GetEnvironmentVariable("TF_THEME") });
                    if (afterReload != null) { Post(new { cmd = "toast", msg = afterReload }); afterReload = null; }
                    // In self-test mode, the self-test runs instead of the update check.
                    if (selftestLog != null) StartSelftest();
                    else CheckUpdate(false);
                    // Start files and paths parked in pending are added together, and pending is
                    // emptied.
                    var todo = new List<string>(startFiles); todo.AddRange(pending); pending.Clear();
                    if (todo.Count > 0) AddPaths(todo);
                    break;

                case "pick":    PickFiles(); break;
                // The reply's path is null if the dialog was cancelled or another dialog was open.
                case "pickFolder":  { var d = PickFolder(Str(m, "start")); Post(new { cmd = "reply", id = id, path = d }); } break;
                // Dropped paths come from the CoreWebView2File objects attached to the message;
                // the JSON itself carries no paths.
                case "drop":
                    var dropped = new List<string>();
                    if (e.AdditionalObjects != null)
                        foreach (var o in e.AdditionalObjects)
                        {
                            var f = o as CoreWebView2File;
                            if (f != null) dropped.Add(f.Path);
                        }
                    AddPaths(dropped);
                    break;
                case "addPaths":
                    // paths must be a JSON array, which the serializer turns into an ArrayList.
                    // Any other value type is ignored.
                    var arr = m["paths"] as ArrayList;
                    if (arr != null) AddPaths(arr.Cast<object>().Select(x => x.ToString()).ToList());
                    break;

                // 결과 저장 자리를 잡고 토큰을 준다 — 내용은 /_w/ 로 받는다
                case "write":
                {
                    // The page's dir is used if given. Otherwise the folder of the source file
                    // behind token src is used, and failing that, DefaultOutDir.
                    var dir = Str(m, "dir"); var name = SafeName(Str(m, "name"));
                    if (string.IsNullOrEmpty(dir))
                    {
                        string orig; files.TryGetValue(Str(m, "src") ?? "", out orig);
                        dir = orig != null ? Path.GetDirectoryName(orig) : DefaultOutDir();
                    }
                    // 목표 안에서 파일마다 다른 아래폴더로 갈라 놓을 때 쓴다(입력 여러 개 → 결과 폴더 하나)
                    var sub = Str(m, "sub");
                    // Example: dir D:\out and sub "a.txt" put the result in D:\out\a.txt\. The sub
                    // name passes through SafeName first.
                    if (!string.IsNullOrEmpty(sub)) dir = Path.Combine(dir, SafeName(sub));
                    Directory.CreateDirectory(dir);
                    // overwrite must be true to replace an existing file. Otherwise Unique picks a
                    // free name.
                    string dest = Unique(Path.Combine(dir, name), Str(m, "overwrite") == "True");
                    string tok = Guid.NewGuid().ToString("N");
                    writes[tok] = dest;
                    File.WriteAllBytes(dest + ".part", new byte[0]);   // 다음 받을 순서가 이 이름을 짚지 않게
                    reserved.Add(dest);
                    // The page then POSTs the content to /_w/TOKEN. The reply gives the token and
                    // the final path chosen.
                    Post(new { cmd = "reply", id = id, token = tok, path = dest });
                }
                break;
                case "tmpWrite":
                {
                    // 결과를 임시 폴더에 받아 두고, 다음 화면에서 그것을 새 입력으로 넘긴다.
                    var name = "u_" + Guid.NewGuid().ToString("N").Substring(0, 12) + "_" + SafeName(Str(m, "name") ?? "x.bin");
                    if ((Str(m, "name") ?? "").EndsWith(".html")) name = "print_" + name;   // 인쇄용 화면 표지
                    var tok = Guid.NewGuid().ToString("N");
                    writes[tok] = Path.Combine(tmpDir, name);
                    Post(new { cmd = "reply", id = id, token = tok, path = Path.Combine(tmpDir, name),
                                url = Origin + "_t/" + Uri.EscapeDataString(name) });
                }
                break;

                case "printPdf":
                {
                    // w and h are in inches and default to 0, which leaves the page size to CSS.
                    PrintPdf(id, Str(m, "path"), Num(m, "w", 0), Num(m, "h", 0), Str(m, "landscape") == "True");
                }
                break;

                case "media":
                    Media(id, m);
                    break;

                case "mediaStop":
                    StopAllMedia();
                    break;

                case "ocr":
                    Ocr(id, Str(m, "list"), Str(m, "out"));
                    break;

                case "imgEncode":
                    // quality defaults to 0.9 and only matters for the jxr format.
                    ImgEncode(id, Str(m, "src"), Str(m, "out"), Str(m, "format"), Num(m, "quality", 0.9));
                    break;

                case "convert":   // 그림 → PNG 임시 파일(들)
                    WicDecode(Str(m, "path"), id);
                    break;

                case "xps":   // XPS → 쪽마다 PNG
                    XpsPages(Str(m, "path"), id);
                    break;

                case "info":
                    Post(new { cmd = "reply", id = id, info = FileInfoOf(Str(m, "path")) });
                    break;

                case "exists":
                    // A null path becomes "", which reports false.
                    Post(new { cmd = "reply", id = id, ok = File.Exists(Str(m, "path") ?? "") });
                    break;

                case "reveal":   // 탐색기에서 보이기
                {
                    var p = Str(m, "path");
                    // A file is selected in Explorer and a folder is opened. Anything else is
                    // ignored.
                    if (File.Exists(p)) Process.Start("explorer.exe", "/select,\"" + p + "\"");
                    else if (Directory.Exists(p)) Process.Start("explorer.exe", "\"" + p + "\"");
                }
                break;

                case "openFile":
                {
                    var p = Str(m, "path");
                    if (File.Exists(p))
                    {
                        // 뷰어를 고른 것(mv)이거나 연결된 프로그램이 없으면 뷰어에 맡긴다.
                        bool can = HasHandler(Path.GetExtension(p));
                        // The viewer is tried first when mv is true or no handler exists. If it is
                        // unavailable and there is no handler, the page gets noViewer. Otherwise
                        // the shell opens the file, and a failure shows as a toast. Example: mv is
                        // true, the viewer is missing, a handler exists: the shell opens the file.
                        if ((Str(m, "mv") == "True" || !can) && OpenWithGarlelor(p)) { }
                        else if (!can) Post(new { cmd = "noViewer", path = p });
                        else try { Process.Start(new ProcessStartInfo(p) { UseShellExecute = true }); }
                             catch (Exception ex) { Post(new { cmd = "toast", msg = "열 프로그램이 없습니다: " + ex.Message }); }
                    }
                }
                break;

                case "updCheck":
                {
                    var flag = Path.Combine(Program.DataDir, "no-update-check");
                    // An "on" value of "False" creates the flag file; anything else deletes it.
                    // The reply reads the state back from disk.
                    if (Str(m, "on") == "False") File.WriteAllText(flag, "끔");
                    else { try { File.Delete(flag); } catch { } }
                    Post(new { cmd = "reply", id = id, ok = true, on = !File.Exists(flag) });
                    // now true triggers a forced check, which ignores the off switch and the
                    // cache.
                    if (Str(m, "now") == "True") CheckUpdate(true);
                }
                break;

                case "selfUpdate":
                {
                    // 받는 일은 뒤에서 한다. 받은 다음 설치기를 띄우고, 창은 조금 뒤 닫는다.
                    Task.Run(delegate
                    {
                        string script = null;
                        try
                        {
                            // The installer script text is downloaded from Site + "/i" on a pool
                            // thread.
                            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                            using (var wc = new System.Net.WebClient { Encoding = Encoding.UTF8 })
                            {
                                var ps = wc.DownloadString(Site + "/i");
                                script = Path.Combine(Path.GetTempPath(), "transfile-update.ps1");
                                // A leading BOM is stripped from the downloaded text, and the file
                                // is written back with a UTF-8 BOM.
                                File.WriteAllText(script, ps.TrimStart('\uFEFF'), new UTF8Encoding(true));
                            }
                        }
                        catch { script = null; }
                        BeginInvoke(new Action(delegate
                        {
                            if (script == null) { Post(new { cmd="reply", id=id, ok=false, err="새 버전을 받지 못했습니다. 인터넷 연결을 확인해 주세요" }); return; }
                            try
                            {
                                var sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
                                var psh = Path.Combine(sys, "WindowsPowerShell\\v1.0\\powershell.exe");
                                var con = Path.Combine(sys, "conhost.exe");
                                // Uses conhost --headless when it exists, else plain powershell.
                                // The child process gets TF_INSTALL_MODE=auto in its environment.
                                var psi = new ProcessStartInfo(File.Exists(con) ? con : psh) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath() };
                                var core = "-NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File \"" + script + "\"";
                                psi.Arguments = File.Exists(con) ? "--headless \"" + psh + "\" " + core : core;
                                psi.EnvironmentVariables["TF_INSTALL_MODE"] = "auto";
                                Process.Start(psi);
                                Post(new { cmd="reply", id=id, ok=true });
                                // The window closes 1.5 s after the installer starts and the ok
                                // reply has been posted.
                                var t = new System.Windows.Forms.Timer { Interval = 1500 };
                                t.Tick += (s2, e2) => { t.Stop(); Close(); }; t.Start();
                            }
                            catch (Exception ex) { Post(new { cmd="reply", id=id, ok=false, err=ex.Message }); }
                        }));
                    });
                }
                break;
                case "mvInfo":
                {
                    // have is true when GarlelorRun finds a run script.
                    Post(new { cmd = "reply", id = id, ok = true, have = GarlelorRun() != null });
                }
                break;

                case "abandon":   // 저장을 그만둔 자리의 표지를 놓는다
                {
                    string p = Str(m, "path");
                    // Only paths reserved by "write" are handled. Anything else is ignored.
                    if (p != null && reserved.Contains(p))
                    {
                        try { File.Delete(p + ".part"); } catch { }
                        reserved.Remove(p);
                        // Drops every token whose target equals this path, ignoring case, so a
                        // later upload for it gets 403.
                        writes.Where(kv => string.Equals(kv.Value, p, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key)
                               .ToList().ForEach(k => writes.Remove(k));
                    }
                }
                break;

                case "deleteTemp":   // 임시 파일 지우기 — 임시 폴더 안의 것만
                {
                    var p = Str(m, "path");
                    // Only files directly inside tmpDir are deleted.
                    if (p != null && Path.GetDirectoryName(Path.GetFullPath(p)).Equals(tmpDir, StringComparison.OrdinalIgnoreCase))
                        try { File.Delete(p); } catch { }
                }
                break;

                case "menu":
                    // Registers or unregisters with ShellMenu, then reports the state that
                    // ShellMenu.IsRegistered returns.
                    if (Str(m, "on") == "True") ShellMenu.Register(); else ShellMenu.Unregister();
                    Post(new { cmd = "menu", on = ShellMenu.IsRegistered() });
                    break;

                case "external": OpenExternal(Str(m, "url")); break;
                case "title": Text = Str(m, "text"); break;
                // Ignored outside self-test mode.
                case "log": if (selftestLog != null) File.AppendAllText(selftestLog, Str(m, "text") + "\r\n", Encoding.UTF8); break;
                case "close": Close(); break;

                // 화면 캡처 한 장 — 시험에서만.
                case "snap": Snap(id, Str(m, "path")); break;

                case "dbg":   // 진단 줄을 파일에 쌓는다(시험 때만)
                    if (Environment.GetEnvironmentVariable("TF_JS") != null)
                        File.AppendAllText(Path.Combine(Path.GetTempPath(), "tf_dbg.txt"),
                            DateTime.Now.ToString("HH:mm:ss ") + Str(m, "text") + "\r\n", Encoding.UTF8);
                    break;
                case "mem":   // 엣지 창들의 쓰임새(시험용): 이 프로그램이 뜬 뒤에 시작된 것만 센다
                {
                    // Sums working sets of msedgewebview2 processes that started after this
                    // process. Processes that exit or deny access are skipped. Example:
                    // 300,000,000 bytes shifted right by 20 gives 286 MiB.
                    long tot = 0; var myStart = Process.GetCurrentProcess().StartTime;
                    foreach (var pr in Process.GetProcessesByName("msedgewebview2"))
                        try { if (pr.StartTime >= myStart) tot += pr.WorkingSet64; } catch { }
                    Post(new { cmd = "reply", id = id, mb = tot >> 20 });
                }
                break;
            }
        }
        catch (Exception ex) { Post(new { cmd = "reply", id = id, err = ex.Message }); Post(new { cmd = "toast", msg = ex.Message }); }
    }
}
