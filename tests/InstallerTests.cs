/*
 * Tests that drive the installer and uninstaller windows end to end. They reach private controls
 * by reflection, click the action button, and pump the message loop until the form reports it is
 * done. A loopback HttpListener serves a manifest with chunks or a single payload zip and records
 * the order of requests. The tests then check the extracted files, the shortcut targets and the
 * per-user uninstall key. Other tests cover the order in which the server address is chosen, the
 * offline sources beside the installer, and what happens on a bad zip entry or an unreachable
 * server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Drives the real windows. tests/run.sh runs them with HOME at a fresh temporary folder.
public class InstallerTests
{
    /// <summary>
    /// Relative to HKEY_CURRENT_USER. UninstallerTests also uses it as one of the keys that must be
    /// removed.
    /// </summary>
    internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\YouTubeDownloader";

    [Fact]
    public void DownloadSourcePrefersCommandLineThenConfigThenDefault()
    {
        // The form constructor reads this ini from the test binaries' folder, so the file is
        // written there and removed afterwards.
        string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup_config.ini");
        // Program.CustomUrl is static and shared by every form, so it is reset to null in the
        // finally block to keep other tests on the ini or default path.
        FieldInfo customUrl = typeof(ModernInstaller).Assembly.GetType("Program").GetField("CustomUrl");
        try {
            // The url value is padded with spaces, and the later assertion expects it trimmed.
            File.WriteAllText(ini, "[setup]\nurl= http://127.0.0.1:2/ini/ \n");
            customUrl.SetValue(null, "http://127.0.0.1:1/cli/");
            // The address is chosen when the form is constructed, so each case builds a new form.
            Assert.Equal("http://127.0.0.1:1/cli/", Field<TextBox>(new ModernInstaller(), "txtServerUrl").Text);
            customUrl.SetValue(null, null);
            Assert.Equal("http://127.0.0.1:2/ini/", Field<TextBox>(new ModernInstaller(), "txtServerUrl").Text);
            File.Delete(ini);
            Assert.Equal(ModernInstaller.DEFAULT_CF_URL, Field<TextBox>(new ModernInstaller(), "txtServerUrl").Text);
        } finally {
            customUrl.SetValue(null, null);
            // File.Delete does not throw when the file is already gone, so this cleanup is
            // harmless after the delete above.
            File.Delete(ini);
        }
    }

    [Fact]
    public void InstallsFromChunksWithShortcutsAndUninstallEntry()
    {
        // Each entry's content is its own name, so a read-back like "lang/zh.txt" proves the right
        // entry landed in the right place.
        byte[] zip = Zip("YouTube_Downloader.exe", "app_icon.ico", "lang/zh.txt");
        // An odd length puts the extra byte in the second chunk, for example 1001 bytes split into
        // 500 and 501.
        int half = zip.Length / 2;
        var files = new Dictionary<string, byte[]> {
            { "manifest.json", Encoding.UTF8.GetBytes("{\"totalSize\": " + zip.Length + ", \"chunks\": [{\"name\": \"p.001\"}, {\"name\": \"p.002\"}]}") },
            { "p.001", zip.Take(half).ToArray() },
            { "p.002", zip.Skip(half).ToArray() }
        };
        string dir = NewDir();
        using (var server = new Server(files)) {
            // Leftover shortcuts from earlier runs are removed so that the checks below only see
            // what this install created.
            foreach (string lnk in Shortcuts()) File.Delete(lnk);
            Install(dir, server.Url, true);
            // The manifest is fetched first, then the chunks in manifest order, and payload.zip is
            // never requested.
            Assert.Equal(new[] { "manifest.json", "p.001", "p.002" }, server.Asked.ToArray());
        }
        string exe = Path.Combine(dir, "YouTube_Downloader.exe");
        Assert.Equal("lang/zh.txt", File.ReadAllText(Path.Combine(dir, "lang", "zh.txt")));
        Assert.True(File.Exists(exe));
        Assert.True(File.Exists(Path.Combine(dir, "YouTube_Downloader_Setup.exe")));
        // Both shortcuts must point at the installed exe.
        foreach (string lnk in Shortcuts())
            Assert.Equal(exe, LinkTarget(lnk));
        // Throws NullReferenceException if the installer did not create the key.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey)) {
            Assert.Equal(dir, key.GetValue("InstallLocation"));
            Assert.Equal(Path.Combine(dir, "app_icon.ico"), key.GetValue("DisplayIcon"));
            Assert.Equal("\"" + Path.Combine(dir, "YouTube_Downloader_Setup.exe") + "\" /uninstall", key.GetValue("UninstallString"));
        }

        foreach (string lnk in Shortcuts()) File.Delete(lnk);
        // A second install with both checkboxes cleared must create no shortcuts.
        using (var server = new Server(files))
            Install(NewDir(), server.Url, false);
        foreach (string lnk in Shortcuts())
            Assert.False(File.Exists(lnk));
    }

    [Fact]
    public void InstallsFromPayloadZipWhenThereIsNoManifest()
    {
        string dir = NewDir();
        // With only payload.zip served, the manifest request gets a 404 and the installer must
        // fall back to the zip.
        using (var server = new Server(new Dictionary<string, byte[]> { { "payload.zip", Zip("YouTube_Downloader.exe") } }))
            Install(dir, server.Url, false);
        Assert.Equal("YouTube_Downloader.exe", File.ReadAllText(Path.Combine(dir, "YouTube_Downloader.exe")));
    }

    [Fact]
    public void InstallsOfflineFromFilesBesideTheInstaller()
    {
        string beside = AppDomain.CurrentDomain.BaseDirectory;
        string[] local = { "payload.zip", "YouTube_Downloader.exe", "app_icon.ico" };
        // The port is free but nothing listens on it, so any download fails and only the local
        // files can be used.
        string offline = "http://127.0.0.1:" + FreePort() + "/";
        try {
            File.WriteAllBytes(Path.Combine(beside, "payload.zip"), Zip("lang/zh.txt"));
            string dir = NewDir();
            Install(dir, offline, false);
            // A second install into the same folder must succeed over the files already there.
            Install(dir, offline, false);
            Assert.Equal("lang/zh.txt", File.ReadAllText(Path.Combine(dir, "lang", "zh.txt")));

            // With payload.zip gone, the loose exe and icon beside the installer are copied as
            // they are.
            File.Delete(Path.Combine(beside, "payload.zip"));
            File.WriteAllText(Path.Combine(beside, "YouTube_Downloader.exe"), "exe");
            File.WriteAllText(Path.Combine(beside, "app_icon.ico"), "ico");
            dir = NewDir();
            Install(dir, offline, false);
            Assert.Equal("exe", File.ReadAllText(Path.Combine(dir, "YouTube_Downloader.exe")));
            Assert.Equal("ico", File.ReadAllText(Path.Combine(dir, "app_icon.ico")));
        } finally {
            foreach (string f in local) File.Delete(Path.Combine(beside, f));
        }
    }

    [Fact]
    public void FailsOnEntryOutsideTheFolderAndOnServerThatDoesNotAnswer()
    {
        var form = new ModernInstaller();
        // Called directly so that failures surface as exceptions, wrapped by reflection in
        // TargetInvocationException.
        MethodInfo execute = typeof(ModernInstaller).GetMethod("ExecuteInstall", BindingFlags.NonPublic | BindingFlags.Instance);
        string dir = NewDir();
        // The entry "../x" resolves to the parent of dir.
        using (var server = new Server(new Dictionary<string, byte[]> { { "payload.zip", Zip("../x") } })) {
            var ex = Assert.Throws<TargetInvocationException>(() => execute.Invoke(form, new object[] { dir, server.Url, false, false }));
            Assert.IsType<IOException>(ex.InnerException);
        }
        // The entry must be refused before anything is written outside the target folder.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(dir), "x")));

        // A port with no listener refuses the connection, which surfaces as a WebException.
        var refused = Assert.Throws<TargetInvocationException>(() => execute.Invoke(form, new object[] { NewDir(), "http://127.0.0.1:" + FreePort() + "/", false, false }));
        Assert.IsType<WebException>(refused.InnerException);
    }

    /// <summary>
    /// Fills the private fields as a user would, clicks, and waits up to 30 seconds for the
    /// finished caption or an error box.
    /// </summary>
    static void Install(string dir, string url, bool shortcuts)
    {
        using (var form = new ModernInstaller()) {
            form.Show();
            Field<TextBox>(form, "txtPath").Text = dir;
            Field<TextBox>(form, "txtServerUrl").Text = url;
            Field<CheckBox>(form, "chkDesktop").Checked = shortcuts;
            Field<CheckBox>(form, "chkStart").Checked = shortcuts;
            Button action = Field<Button>(form, "btnAction");
            string error = null;
            // A failed install shows a modal message box; it is closed here so that the test fails instead of waiting.
            using (var closer = new System.Windows.Forms.Timer { Interval = 200 }) {
                // Ticks run on the UI thread during Pump's DoEvents calls. Any open form other
                // than the installer is taken to be the message box, and its title becomes the
                // error.
                closer.Tick += delegate {
                    foreach (Form f in Application.OpenForms.OfType<Form>().ToList())
                        if (f != form) { error = f.Text; f.Close(); }
                };
                closer.Start();
                action.PerformClick();
                Pump(() => action.Text == "完成" || error != null);
            }
            Assert.Null(error);
        }
    }

    // The path in the shortcut's LinkInfo: the system code page one and the UTF-16 one must agree.
    static string LinkTarget(string lnk)
    {
        byte[] b = File.ReadAllBytes(lnk);
        // The two offsets are stored inside the block at 0x4C and are relative to it, hence the
        // added 0x4C.
        int ansi = 0x4C + BitConverter.ToInt32(b, 0x4C + 0x10), wide = 0x4C + BitConverter.ToInt32(b, 0x4C + 0x1C), end = wide;
        while (b[end] != 0 || b[end + 1] != 0) end += 2;
        // The Unicode path ends at the first aligned pair of zero bytes found by the loop above.
        string path = Encoding.Unicode.GetString(b, wide, end - wide);
        // The ANSI copy ends at its first zero byte.
        Assert.Equal(path, Encoding.Default.GetString(b, ansi, Array.IndexOf(b, (byte)0, ansi) - ansi));
        return path;
    }

    static byte[] Zip(params string[] names)
    {
        var ms = new MemoryStream();
        // leaveOpen keeps ms usable, and disposing the archive writes the central directory before
        // ToArray.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (string name in names)
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(name);
        return ms.ToArray();
    }

    static string NewDir()
    {
        // The returned folder does not exist yet, so the installer must create it. Its unique
        // parent lets the test at 119 look for a sibling "x" without interference.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Guid.NewGuid().ToString("N"), "app");
    }

    internal static string[] Shortcuts()
    {
        // One shortcut on the desktop and one in the Start Menu Programs folder, under the same
        // name.
        return new[] {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "YouTube 影音下載器.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "YouTube 影音下載器.lnk")
        };
    }

    internal static T Field<T>(object form, string name)
    {
        // Throws NullReferenceException if no such private instance field exists.
        return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    internal static void Pump(Func<bool> done)
    {
        // 30-second deadline. The final assert turns a timeout into a test failure instead of a
        // hang.
        DateTime until = DateTime.Now.AddSeconds(30);
        while (!done() && DateTime.Now < until) {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Assert.True(done());
    }

    static int FreePort()
    {
        // Binding port 0 lets the system pick a free port, which is released and returned.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Serves the given files on 127.0.0.1 and notes each name asked for; any other name is 404.
    sealed class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
        public readonly List<string> Asked = new List<string>();

        public Server(Dictionary<string, byte[]> files)
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() => {
                while (true) {
                    HttpListenerContext c;
                    // GetContext throws once Dispose closes the listener, which ends this
                    // background thread.
                    try { c = listener.GetContext(); } catch { return; }
                    string name = c.Request.Url.AbsolutePath.TrimStart('/');
                    // Locked because the test thread reads Asked after the install.
                    lock (Asked) Asked.Add(name);
                    byte[] data;
                    if (files.TryGetValue(name, out data))
                        c.Response.OutputStream.Write(data, 0, data.Length);
                    else
                        c.Response.StatusCode = 404;
                    // Close sends the response, whether it carries the file or the 404 status.
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}

public class UninstallerTests
{
    [Fact]
    public void RemovesShortcutsKeysAndFolder()
    {
        // The uninstaller is tested against this fixed folder under LocalApplicationData.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "YouTube Downloader");
        // Both uninstall keys must be removed.
        string[] keys = {
            InstallerTests.UninstallKey,
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{D3F982A1-5E4C-4B71-9C3E-812C45F20E77}_is1"
        };
        Directory.CreateDirectory(Path.Combine(dir, "lang"));
        File.WriteAllText(Path.Combine(dir, "YouTube_Downloader.exe"), "exe");
        foreach (string lnk in InstallerTests.Shortcuts()) File.WriteAllText(lnk, "lnk");
        // DisplayName is set so that each key actually exists before the uninstall.
        foreach (string key in keys) Registry.CurrentUser.CreateSubKey(key).SetValue("DisplayName", "x");

        using (var form = new ModernUninstaller()) {
            form.Show();
            Button action = InstallerTests.Field<Button>(form, "btnAction");
            // The button must start with the confirmation caption before it is clicked.
            Assert.Equal("確定解除安裝", action.Text);
            action.PerformClick();
            InstallerTests.Pump(() => action.Text == "完成");
            // The folder holds the running uninstaller, so it is removed only after the window closes.
            Thread.Sleep(1500);
            Assert.True(Directory.Exists(dir));
            form.Close();
        }
        foreach (string lnk in InstallerTests.Shortcuts())
            Assert.False(File.Exists(lnk));
        foreach (string key in keys)
            Assert.Null(Registry.CurrentUser.OpenSubKey(key));
        // Waits up to 30 seconds for the folder to disappear after the window has closed.
        InstallerTests.Pump(() => !Directory.Exists(dir));
    }
}
