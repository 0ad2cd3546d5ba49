/*
 * Exercises the helper jobs the host starts: media conversion and probing, OCR, update checks and
 * self-update against a local web server, and revealing a file in Explorer. MakeWav and
 * MakeWordPicture create fixed inputs that PageTests also uses. Most facts send a message with
 * App.Ask and wait for a reply matching a JavaScript condition, where d is the reply and m the
 * sent message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// 호스트가 띄우는 것들: media.ps1, ocr.ps1, 업데이트, 탐색기
public class ScriptTests
{
    /// <summary>
    /// Matches a reply with the same message id whose line begins with DONE or FAIL, the final
    /// status of a job.
    /// </summary>
    const string Final = "d.id==m.id&&/^(DONE|FAIL)/.test(d.line)";

    // 1초짜리 440Hz 모노 WAV
    public static string MakeWav(string dir)
    {
        var f = Path.Combine(dir, "tone.wav");
        // 8000 samples at 8000 Hz make exactly one second; at 16 bits each the data is 16000
        // bytes, and the RIFF size is 36 + 16000.
        int rate = 8000, n = rate;
        using (var w = new BinaryWriter(File.Create(f)))
        {
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // fmt chunk: length 16, PCM format 1, one channel, sample rate, byte rate rate*2,
            // block align 2, 16 bits per sample.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(n * 2);
            // An amplitude of 8000 stays well inside the 16-bit range of ±32767.
            for (int i = 0; i < n; i++) w.Write((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / rate)));
        }
        return f;
    }

    // 알려진 낱말을 그린 그림
    public static string MakeWordPicture(string path, string word)
    {
        using (var b = new Bitmap(420, 120))
        using (var g = Graphics.FromImage(b))
        {
            g.Clear(Color.White);
            // Black 40-point sans-serif text on white, drawn at (20,20), gives OCR a clear word to
            // read.
            g.DrawString(word, new Font(FontFamily.GenericSansSerif, 40), Brushes.Black, 20, 20);
            b.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
        return path;
    }

    [Fact]
    public void MediaConvertsWavToMp3AndProbeReportsDuration()
    {
        using (var app = new App())
        {
            var wav = MakeWav(app.Data);
            var mp3 = Path.Combine(app.Data, "tone.mp3");
            var end = app.Ask(new { cmd = "media", src = wav, @out = mp3, kind = "mp3" }, Final, 120);
            Assert.Equal("DONE", end["line"]);
            var probe = app.Ask(new { cmd = "media", src = mp3, @out = "", probe = true }, "d.id==m.id&&d.line.startsWith('INFO')", 60);
            // The probe must report a duration of 1.x seconds and audio present, matching the
            // one-second WAV.
            Assert.Matches("duration=1\\.\\d+ .*audio=True", (string)probe["line"]);
            // An unknown kind must end in FAIL rather than DONE.
            Assert.StartsWith("FAIL", (string)app.Ask(new { cmd = "media", src = wav, @out = mp3, kind = "bogus" }, Final, 60)["line"]);
        }
    }

    [Fact]
    public void OcrReadsKnownWord()
    {
        using (var app = new App())
        {
            var tmp = Path.Combine(Path.GetTempPath(), "TransFile");
            var pic = MakeWordPicture(Path.Combine(app.Data, "word.png"), "QUARTZ");
            var list = Path.Combine(tmp, "t_list.txt"); var outp = Path.Combine(tmp, "t_out.txt");
            // The list holds one picture path per line.
            File.WriteAllText(list, pic + "\n");
            Assert.Equal("DONE", app.Ask(new { cmd = "ocr", list, @out = outp }, Final, 120)["line"]);
            Assert.Contains("QUARTZ", File.ReadAllText(outp));
        }
    }

    // 대신 업데이트 사이트를 이 기계에 띄운다
    static Process Site(out string url)
    {
        // Port 0 lets the system pick a free port; the listener stops at once so python's
        // http.server can bind it.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        url = "http://127.0.0.1:" + port;
        var p = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory " + Path.Combine(App.Root, "stubs", "updates"))
        { UseShellExecute = false, RedirectStandardError = true });
        // Tries version.json up to 50 times at 100 ms intervals until the server answers, then
        // returns either way.
        for (int i = 0; i < 50; i++) { try { new WebClient().DownloadString(url + "/files/version.json"); break; } catch { Thread.Sleep(100); } }
        return p;
    }

    [Fact]
    public void UpdateCheckFindsNewerVersionAndOffWritesFlag()
    {
        string url; var site = Site(out url);
        try
        {
            using (var app = new App(new Dictionary<string, string> { { "TF_SITE", url } }))
            {
                // on and now request an immediate check, and the stub site must report a newer
                // version.
                var upd = app.Ask(new { cmd = "updCheck", on = true, now = true }, "d.cmd=='update'");
                Assert.Equal(true, upd["newer"]);
                app.Ask(new { cmd = "updCheck", on = false });
                // Turning checks off must leave the no-update-check marker in Data.
                Assert.True(File.Exists(Path.Combine(app.Data, "no-update-check")));
            }
        }
        finally { site.Kill(); }
    }

    [Fact]
    public void SelfUpdateRunsInstallerAndCloses()
    {
        string url; var site = Site(out url);
        var record = Path.Combine(Path.GetTempPath(), "transfile-installer.txt");
        // Deleting the record first means any text read later was written after this test began.
        File.Delete(record);
        try
        {
            using (var app = new App(new Dictionary<string, string> { { "TF_SITE", url } }))
            {
                Assert.Equal(true, app.Ask(new { cmd = "selfUpdate" })["ok"]);
                // The app must exit by itself within 20 s after starting the installer.
                Assert.True(app.Proc.WaitForExit(20000));
                for (int i = 0; i < 100 && !File.Exists(record); i++) Thread.Sleep(200);
                Assert.Contains("ran auto", File.ReadAllText(record));
            }
        }
        finally { site.Kill(); }
    }

    [Fact]
    public void RevealRunsExplorerWithSelect()
    {
        using (var app = new App())
        {
            var f = MakeWav(app.Data);
            // Posts straight from the page because no reply is awaited, then polls the captured
            // output for up to about 5 s.
            app.Eval("chrome.webview.postMessage(" + App.Json.Serialize(new { cmd = "reveal", path = f }) + ")");
            for (int i = 0; i < 50 && !app.Out.ToString().Contains("explorer.exe"); i++) Thread.Sleep(100);
            Assert.Contains("explorer.exe /select," + f, app.Out.ToString());
        }
    }
}
