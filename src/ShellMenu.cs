using System;
using Microsoft.Win32;

// 탐색기 오른쪽 단추 메뉴 — 사용자 몫(HKCU\Software\Classes)의 파일(*)과 폴더(Directory)에 단다.
static class ShellMenu
{
    const string Key = "TransFile";
    static readonly string[] Roots = { "Software\\Classes\\*\\shell\\", "Software\\Classes\\Directory\\shell\\" };

    // 메뉴를 고르면 run.ps1 이 고른 자리를 받아 프로그램을 띄운다
    static string Command
    {
        get { return "powershell.exe -NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File \"" + Program.Launcher + "\" \"%1\""; }
    }

    public static void Register()
    {
        foreach (var r in Roots)
            using (var k = Registry.CurrentUser.CreateSubKey(r + Key))
            {
                k.SetValue("", "트랜스파일로 바꾸기");
                k.SetValue("Icon", System.IO.Path.Combine(Program.Home, "app.ico"));
                using (var c = k.CreateSubKey("command")) c.SetValue("", Command);
            }
    }

    public static void Unregister()
    {
        foreach (var r in Roots) Registry.CurrentUser.DeleteSubKeyTree(r + Key, false);
    }

    public static bool IsRegistered()
    {
        foreach (var r in Roots)
            using (var k = Registry.CurrentUser.OpenSubKey(r + Key + "\\command"))
                if (k == null) return false;
        return true;
    }
}
