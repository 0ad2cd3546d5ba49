/*
 * Runs the app with --register, checks the command keys for files and folders in the current
 * user's Explorer menu, then runs --unregister and checks the file entry is gone.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

public class ShellMenuTests
{
    const string Command = "Software\\Classes\\*\\shell\\TransFile\\command";

    static string Entry()
    {
        // Returns the key's default value, or null when the key is absent.
        using (var k = Registry.CurrentUser.OpenSubKey(Command)) return k == null ? null : k.GetValue("") as string;
    }

    [Fact]
    public void RegisterAddsMenuEntryThatRunsLauncherAndUnregisterRemovesIt()
    {
        App.Run(null, "--register").WaitForExit();
        var cmd = Entry();
        Assert.Contains(Path.Combine(App.Root, "run.ps1"), cmd);
        // The quoted "%1" passes the clicked path whole, even when it contains spaces.
        Assert.Contains("\"%1\"", cmd);
        Assert.NotNull(Registry.CurrentUser.OpenSubKey("Software\\Classes\\Directory\\shell\\TransFile\\command"));
        App.Run(null, "--unregister").WaitForExit();
        Assert.Null(Entry());
    }
}
