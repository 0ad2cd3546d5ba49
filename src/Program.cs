/*
 * Starts a Windows Forms app after locating its install root, an optional version override and a
 * per-user data folder, or registers or unregisters a shell menu and exits. Unless multi-instance
 * mode is on, a per-user named mutex lets one process own the window. Processes that don't get the
 * mutex send their arguments over a per-user named pipe and exit. In the owning process, a
 * background thread reads each pipe message and hands the list to the form on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

static class Program
{
    static readonly string PipeName = "TransFile_pipe_v1_" + Environment.UserName;   // per user, like the mutex
    public static string Version = "1.15";
    public static string Home;
    public static string Launcher;   // path to run.ps1
    public static string DataDir;    // %LOCALAPPDATA%\TransFile
    static Mutex one;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    [STAThread]
    static void Main(string[] args)
    {
        Home = Environment.GetEnvironmentVariable("TF_HOME");
        if (string.IsNullOrEmpty(Home))
        {
            var exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Home defaults to the parent of the exe's folder, so C:\App\bin\x.exe gives C:\App.
            // An empty Location falls back to the working directory.
            Home = string.IsNullOrEmpty(exe) ? Environment.CurrentDirectory : Path.GetDirectoryName(Path.GetDirectoryName(exe));
        }
        try
        {
            var vf = Path.Combine(Home, "version.txt");
            if (File.Exists(vf))
            {
                var v = File.ReadAllText(vf).Trim();
                // Only dotted digit strings such as 2 or 1.16 replace the built-in version. Any
                // other text, or a read error, keeps the default.
                if (System.Text.RegularExpressions.Regex.IsMatch(v, @"^\d+(\.\d+)*$")) Version = v;
            }
        }
        catch { }
        Launcher = Environment.GetEnvironmentVariable("TF_LAUNCHER") ?? Path.Combine(Home, "run.ps1");
        DataDir = Environment.GetEnvironmentVariable("TF_DATA");
        if (string.IsNullOrEmpty(DataDir))
            DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TransFile");
        Directory.CreateDirectory(DataDir);

        // Run is not inlined, so assemblies its code needs are looked up only after this handler
        // is attached.
        AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        Run(args);
    }

    static System.Reflection.Assembly Resolve(object s, ResolveEventArgs e)
    {
        string name = new System.Reflection.AssemblyName(e.Name).Name;
        string p = Path.Combine(Path.Combine(Home, "lib"), name + ".dll");
        if (File.Exists(p)) return System.Reflection.Assembly.LoadFrom(p);
        return null;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void Run(string[] args)
    {
        try { SetProcessDPIAware(); } catch { }
        if (args.Length > 0 && args[0] == "--register") { ShellMenu.Register(); return; }
        if (args.Length > 0 && args[0] == "--unregister") { ShellMenu.Unregister(); return; }

        string selftest = null;
        var files = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--selftest" && i + 1 < args.Length) { selftest = args[++i]; continue; }
            // "--to:X" becomes the entry "?to=X" in the same list as file paths.
            if (args[i].StartsWith("--to:")) { files.Add("?to=" + args[i].Substring(5)); continue; }
            if (!args[i].StartsWith("--")) files.Add(args[i]);
        }

        // A self-test run counts as multi, so it never takes the mutex or starts the pipe.
        bool multi = selftest != null || Environment.GetEnvironmentVariable("TF_MULTI") == "1";
        if (!multi)
        {
            bool owner;
            one = new Mutex(true, "TransFile_one_v1_" + Environment.UserName, out owner);
            if (!owner)
            {
                // Retries up to 30 times because the owner's pipe may not be listening yet or may
                // be serving another client. Each failure costs up to 300 ms of connect timeout
                // plus a 150 ms sleep.
                for (int a = 0; a < 30; a++)
                {
                    try
                    {
                        using (var c = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                        {
                            c.Connect(300);
                            // With no files a lone newline is sent. The server drops blank
                            // entries, so it gets an empty list.
                            var b = Encoding.UTF8.GetBytes(files.Count > 0 ? string.Join("\n", files) : "\n");
                            c.Write(b, 0, b.Length);
                            c.Flush();
                        }
                        break;
                    }
                    catch { Thread.Sleep(150); }
                }
                // This process exits whether or not delivery succeeded.
                return;
            }
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var form = new MainForm(files, selftest);
        if (!multi) StartPipe(form);
        Application.Run(form);
    }

    static void StartPipe(MainForm form)
    {
        var t = new Thread(delegate ()
        {
            while (true)
            {
                try
                {
                    using (var s = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte))
                    {
                        s.WaitForConnection();
                        var ms = new MemoryStream();
                        // CopyTo reads until the client closes its end, so each connection carries
                        // exactly one message.
                        s.CopyTo(ms);
                        var list = Encoding.UTF8.GetString(ms.ToArray()).Split('\n').Where(x => x.Trim().Length > 0).ToList();
                        while (!form.IsHandleCreated) Thread.Sleep(50);   // BeginInvoke throws until the window exists
                        form.BeginInvoke(new Action(delegate () { form.AddFromOutside(list); }));
                    }
                }
                catch { Thread.Sleep(300); }
            }
        });
        // A background thread, so the endless loop doesn't keep the process alive after the form
        // closes.
        t.IsBackground = true;
        t.Start();
    }
}
