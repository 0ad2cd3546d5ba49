using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// 지은 exe 를 Xvfb 아래 Mono 로 띄우고, DevTools 로 그 화면에 들어가 화면이 하듯 스크립트를 돌린다.
class App : IDisposable
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    public readonly string Data = Path.Combine(Path.GetTempPath(), "tft_" + Guid.NewGuid().ToString("N").Substring(0, 8));
    public Process Proc;
    public readonly StringBuilder Out = new StringBuilder();   // 프로그램과 그것이 띄운 것들이 찍은 줄
    ClientWebSocket ws;
    int next;

    public static Process Run(Dictionary<string, string> env, params string[] args)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "bin", "TransFile.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        { UseShellExecute = false, WorkingDirectory = Path.Combine(Root, "stubs", "system"), RedirectStandardOutput = true };
        // README 의 시작처럼: 올릴 수 없는 이름의 powershell.exe 를 만들고, 대신 폴더를 PATH 에 둔다
        var ps = Path.Combine(psi.WorkingDirectory, "WindowsPowerShell\\v1.0\\powershell.exe");
        if (!File.Exists(ps)) File.Copy(Path.Combine(psi.WorkingDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"), ps);
        psi.EnvironmentVariables["PATH"] = psi.WorkingDirectory + ":" + Environment.GetEnvironmentVariable("PATH");
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        foreach (var kv in env ?? new Dictionary<string, string>()) psi.EnvironmentVariables[kv.Key] = kv.Value;
        return Process.Start(psi);
    }

    // 창을 띄우고 화면이 'hello' 를 받을 때까지 기다린다
    public App(Dictionary<string, string> env = null)
    {
        Directory.CreateDirectory(Data);
        env = env ?? new Dictionary<string, string>();
        env["TF_DATA"] = Data; env["TF_MULTI"] = "1";
        Proc = Run(env);
        Proc.OutputDataReceived += (s, e) => { lock (Out) Out.AppendLine(e.Data); };
        Proc.BeginOutputReadLine();
        var port = Path.Combine(Data, "wv2", "DevToolsActivePort");
        for (int i = 0; i < 600 && ws == null; i++)
        {
            Thread.Sleep(100);
            try
            {
                var list = (object[])Json.DeserializeObject(new System.Net.WebClient().DownloadString("http://127.0.0.1:" + File.ReadAllLines(port)[0] + "/json/list"));
                var page = list.Cast<Dictionary<string, object>>().FirstOrDefault(p => ((string)p["url"]).StartsWith("https://app.tf/index.html"));
                if (page == null) continue;
                var w = new ClientWebSocket();
                w.ConnectAsync(new Uri((string)page["webSocketDebuggerUrl"]), CancellationToken.None).Wait();
                ws = w;
            }
            catch { }
        }
        Assert.NotNull(ws);
        // 화면은 'hello' 를 받으면 판 번호를 보인다
        for (int i = 0; i < 300 && Eval("document.getElementById('ver').textContent") == "\"\""; i++) Thread.Sleep(100);
    }

    // 화면 안에서 식 하나를 돌려 그 값을 JSON 으로 받는다
    public string Eval(string expr)
    {
        int id = ++next;
        var msg = Json.Serialize(new { id, method = "Runtime.evaluate", @params = new { expression = "(async()=>JSON.stringify(await (" + expr + ")))()", awaitPromise = true, returnByValue = true } });
        ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(msg)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        var buf = new byte[1 << 16];
        while (true)
        {
            var ms = new MemoryStream();
            WebSocketReceiveResult r;
            do { r = ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).Result; ms.Write(buf, 0, r.Count); } while (!r.EndOfMessage);
            var m = (Dictionary<string, object>)Json.DeserializeObject(Encoding.UTF8.GetString(ms.ToArray()));
            if (!m.ContainsKey("id") || (int)m["id"] != id) continue;
            var res = (Dictionary<string, object>)((Dictionary<string, object>)m["result"])["result"];
            return res.ContainsKey("value") ? res["value"] as string : null;
        }
    }

    // 화면이 하듯 명령을 보내고, 같은 id 의 답(또는 until 에 맞는 알림 d)을 기다린다
    public Dictionary<string, object> Ask(object msg, string until = null, int secs = 60)
    {
        var id = "t" + (++next);
        var js = "new Promise(res=>{const m=" + Json.Serialize(msg) + ";m.id='" + id + "';const h=e=>{const d=e.data;if("
            + (until ?? "d.id==m.id") + "){chrome.webview.removeEventListener('message',h);res(d)}};chrome.webview.addEventListener('message',h);"
            + "chrome.webview.postMessage(m);setTimeout(()=>res(null)," + secs * 1000 + ")})";
        return (Dictionary<string, object>)Json.DeserializeObject(Eval(js));
    }

    public void Dispose()
    {
        try { ws?.Dispose(); } catch { }
        try { if (!Proc.HasExited) Proc.Kill(); } catch { }
        try { Process.Start("pkill", "-f " + Data).WaitForExit(); } catch { }   // 이 시험의 chromium
    }
}
