/*
 * Builds sample files in a fresh temp folder, runs the app once in --selftest mode over them, and
 * checks every converted result and the log; the page tests then drive the window through App.
 * SelftestRun writes a word picture, a JPEG copy of it and a tone WAV into a list. It asks for
 * five target formats and waits for the run to finish. SelftestTests shares that single run
 * through the xUnit class fixture, so its facts only read Out and Log. Each fact confirms an OK
 * line in the log, then checks magic bytes, size or text. PageTests covers adding a folder,
 * converting twice and refusing printPdf on a file outside temp.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// 자체 시험 모드: 화면이 TF_TESTLIST 의 파일을 TF_TESTSPEC 의 형식마다 TF_TESTOUT 에 바꾼다 (한 번 돌려 여럿을 본다)
public class SelftestRun : IDisposable
{
    /// <summary>
    /// Eight hex characters of a new GUID keep runs apart, and the folder name later serves as the
    /// pkill pattern.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "tfs_" + Guid.NewGuid().ToString("N").Substring(0, 8));
    public readonly string Out, Log;
    public SelftestRun()
    {
        Directory.CreateDirectory(Dir);
        Out = Path.Combine(Dir, "out"); Log = Path.Combine(Dir, "log.txt");
        // The JPEG is re-encoded from the same 420x120 picture, so JpgToPng can expect a height of
        // 120.
        var png = ScriptTests.MakeWordPicture(Path.Combine(Dir, "word.png"), "QUARTZ");
        using (var b = new Bitmap(png)) b.Save(Path.Combine(Dir, "photo.jpg"), System.Drawing.Imaging.ImageFormat.Jpeg);
        var list = Path.Combine(Dir, "list.txt");
        File.WriteAllLines(list, new[] { png, Path.Combine(Dir, "photo.jpg"), ScriptTests.MakeWav(Dir) });
        // Inputs and formats combine into names such as word.jpg, word.pdf, word.txt and tone.mp3,
        // which the facts read from Out.
        var p = App.Run(new Dictionary<string, string> { { "TF_DATA", Dir }, { "TF_TESTLIST", list }, { "TF_TESTOUT", Out }, { "TF_TESTSPEC", "jpg,png,pdf,txt,mp3" } }, "--selftest", Log);
        // Waits up to 240000 ms (four minutes) and kills the app if it is still running; pkill
        // then ends any process whose command line contains Dir.
        if (!p.WaitForExit(240000)) p.Kill();
        Process.Start("pkill", "-f " + Dir).WaitForExit();
    }
    public void Dispose() { }
}

public class SelftestTests : IClassFixture<SelftestRun>
{
    readonly SelftestRun run;
    public SelftestTests(SelftestRun run) { this.run = run; }
    /// <summary>
    /// The log must contain "OK " plus the base name before the output is read; for "word.jpg" that
    /// is "OK word".
    /// </summary>
    byte[] Result(string name)
    {
        Assert.Contains("OK " + Path.GetFileNameWithoutExtension(name), File.ReadAllText(run.Log));
        return File.ReadAllBytes(Path.Combine(run.Out, name));
    }

    [Fact]
    public void PngToJpg()
    {
        // 0xFF 0xD8 is the JPEG start-of-image marker, and width 420 shows the picture kept its
        // size.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, Result("word.jpg").Take(2));
        using (var b = new Bitmap(Path.Combine(run.Out, "word.jpg"))) Assert.Equal(420, b.Width);
    }

    [Fact]
    public void JpgToPng()
    {
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Result("photo.png").Take(4));
        using (var b = new Bitmap(Path.Combine(run.Out, "photo.png"))) Assert.Equal(120, b.Height);
    }

    [Fact]
    public void PictureToPdfHasOnePage()
    {
        var pdf = System.Text.Encoding.ASCII.GetString(Result("word.pdf"));
        Assert.StartsWith("%PDF-", pdf);
        // The \b stops "/Pages" from matching, so exactly one page object is counted.
        Assert.Single(Regex.Matches(pdf, @"/Type\s*/Page\b").Cast<Match>());
    }

    [Fact]
    public void PictureToTxtReadsWord()
    {
        Assert.Contains("QUARTZ", System.Text.Encoding.UTF8.GetString(Result("word.txt")));
    }

    [Fact]
    public void WavToMp3()
    {
        var mp3 = Result("tone.mp3");
        // An MP3 starts either with an ID3 tag or with a 0xFF frame-sync byte; over 1000 bytes
        // rules out a near-empty file.
        Assert.True(mp3.Length > 1000 && (mp3[0] == 'I' && mp3[1] == 'D' && mp3[2] == '3' || mp3[0] == 0xFF));
        // The summary must report zero failures across all fifteen conversions.
        Assert.Contains(", 실패 0", File.ReadAllText(run.Log));
    }
}

public class PageTests
{
    [Fact]
    public void AddPathsOfFolderListsFilesButNotHiddenOnes()
    {
        using (var app = new App())
        {
            var dir = Path.Combine(app.Data, "in");
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "a.png"), "x");
            File.WriteAllText(Path.Combine(dir, "sub", "b.mp3"), "x");
            File.WriteAllText(Path.Combine(dir, ".hidden.png"), "x");
            app.Ask(new { cmd = "addPaths", paths = new[] { dir } }, "d.cmd=='files'");
            // Rows show paths relative to the added folder with "/" separators; the file in sub
            // appears, .hidden.png does not.
            Assert.Equal("[\"a.png\",\"sub/b.mp3\"]", app.Eval("[...document.querySelectorAll('#list tr')].map(r=>r.cells[0].textContent).sort()"));
        }
    }

    [Fact]
    public void SecondConvertDoesNotOverwriteFirstResult()
    {
        using (var app = new App())
        {
            var png = ScriptTests.MakeWordPicture(Path.Combine(app.Data, "pic.png"), "AGAIN");
            app.Ask(new { cmd = "addPaths", paths = new[] { png } }, "d.cmd=='files'");
            for (int n = 1; n <= 2; n++)
            {
                app.Eval("document.getElementById('go').click()");
                // Polls every 200 ms, up to 100 times, until n results are listed, so the second
                // click only starts after the first conversion ends.
                for (int i = 0; i < 100 && app.Eval("document.querySelectorAll('#results li').length") != n.ToString(); i++) Thread.Sleep(200);
            }
            Assert.True(File.Exists(Path.Combine(app.Data, "pic.jpg")));
            // The second result gets " (2)" before the extension instead of replacing pic.jpg.
            Assert.True(File.Exists(Path.Combine(app.Data, "pic (2).jpg")));
        }
    }

    [Fact]
    public void PrintPdfLeavesFileOutsideTempAlone()
    {
        using (var app = new App())
        {
            var mine = Path.Combine(app.Data, "mine.html");
            File.WriteAllText(mine, "<p>x</p>");
            // The file lies in Data, not the temp folder, so the host must answer ok=false and
            // leave it in place.
            Assert.Equal(false, app.Ask(new { cmd = "printPdf", path = mine, w = 0, h = 0, landscape = false })["ok"]);
            Assert.True(File.Exists(mine));
        }
    }
}
