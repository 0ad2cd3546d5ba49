/*
 * Checks how the host answers page requests: static files from web/, byte ranges of added user
 * files, and POST uploads to /_w/ tokens. xUnit builds a new instance per fact, so each fact gets
 * its own App, which Dispose closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// 화면의 요청을 호스트가 받는 길: web/ 파일, 사용자 파일의 구간, /_w/ 저장
public class ServeTests : IDisposable
{
    readonly App app = new App();
    public void Dispose() { app.Dispose(); }

    [Fact]
    public void ServesWebFilesAndRefusesPathsOutsideWeb()
    {
        Assert.Equal("200", app.Eval("fetch('/index.html').then(r=>r.status)"));
        // An encoded "../" must not reach outside the web folder.
        Assert.Equal("404", app.Eval("fetch('/..%2fsrc%2fProgram.cs').then(r=>r.status)"));
    }

    [Fact]
    public void RangeRequestForAddedFileGivesPartialContent()
    {
        var f = Path.Combine(app.Data, "bytes.bin");
        // Each byte equals its index, so the range 10-14 must come back as 10 to 14 with status
        // 206.
        File.WriteAllBytes(f, Enumerable.Range(0, 256).Select(i => (byte)i).ToArray());
        var files = app.Ask(new { cmd = "addPaths", paths = new[] { f } }, "d.cmd=='files'");
        var url = (string)((Dictionary<string, object>)((object[])files["files"])[0])["url"];
        Assert.Equal("[206,[10,11,12,13,14]]", app.Eval("fetch('" + url + "',{headers:{Range:'bytes=10-14'}}).then(async r=>[r.status,[...new Uint8Array(await r.arrayBuffer())]])"));
    }

    [Fact]
    public void WriteReservesPathAndLargePostLandsWhole()
    {
        var dir = Path.Combine(app.Data, "out");
        var w = app.Ask(new { cmd = "write", dir, name = "big.bin" });
        var second = app.Ask(new { cmd = "write", dir, name = "big.bin" });
        // Reserving the same name twice yields "big (2).bin", so the first token already holds
        // big.bin.
        Assert.Equal(Path.Combine(dir, "big (2).bin"), second["path"]);
        // A 2,500,000-byte body with the pattern i % 251 is later compared byte by byte.
        var r = app.Eval("fetch('/_w/" + w["token"] + "',{method:'POST',body:new Uint8Array(2500000).map((_, i)=>i%251)}).then(r=>r.json())");
        var got = File.ReadAllBytes(Path.Combine(dir, "big.bin"));
        Assert.Contains("\"ok\":true", r);
        Assert.Equal(2500000, got.Length);
        Assert.True(got.Select((b, i) => b == i % 251).All(x => x));
        // A token that was never reserved is refused with 403.
        Assert.Equal("403", app.Eval("fetch('/_w/nosuch',{method:'POST',body:'x'}).then(r=>r.status)"));
    }
}
