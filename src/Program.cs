/*
 * Runs a per-user Windows installer: Main reads the command line and opens either an uninstall
 * form or the installer wizard. The wizard collects a target folder, shortcut choices and a
 * download base URL. It then hands them to a worker thread, which fills the folder from a
 * payload.zip or exe beside the installer, or else downloads the package whole or in
 * manifest-listed chunks. Every zip entry is checked to stay inside the folder. The worker then
 * copies the running installer into the folder, writes shortcuts through CreateLnk and registers
 * an uninstall entry through RegisterApp. It reports progress with UpdateProgress and BeginInvoke,
 * and the footer button's text switches the click handler from installing to launching.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Win32;

static class Program
{
    /// <summary>
    /// Set only by a /url= argument in Main and read once by the ModernInstaller constructor as the
    /// first choice for the download base URL, ahead of setup_config.ini and the built-in default.
    /// </summary>
    public static string CustomUrl;

    /// <summary>
    /// Windows Forms needs a single-threaded apartment, and FolderBrowserDialog in the wizard fails
    /// without one.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        bool uninstall = false;
        // Arguments are matched case-insensitively and unknown ones are ignored; if /url= appears
        // more than once the last one wins, and Substring(5) drops exactly the five characters of
        // "/url=".
        foreach (string arg in args) {
            if (arg.Equals("/uninstall", StringComparison.OrdinalIgnoreCase))
                uninstall = true;
            else if (arg.StartsWith("/url=", StringComparison.OrdinalIgnoreCase))
                CustomUrl = arg.Substring(5);
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The /uninstall switch is what the registered UninstallString passes, so launching the
        // copied setup exe from Windows settings lands here on the uninstaller form.
        Application.Run(uninstall ? (Form)new ModernUninstaller() : new ModernInstaller());
    }

    // 寫入目前使用者的解除安裝項目，讓 Windows 設定可直接啟動解除安裝精靈
    public static void RegisterApp(string installDir, string iconPath, string setupPath, string appName)
    {
        // Living under HKCU, the entry needs no administrator rights; CreateSubKey opens the key
        // if it already exists, so a reinstall just overwrites the four values.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\YouTubeDownloader")) {
            key.SetValue("DisplayName", appName);
            key.SetValue("DisplayIcon", iconPath);
            key.SetValue("InstallLocation", installDir);
            // The setup path is quoted so that install folders containing spaces still parse as
            // one program path before the /uninstall switch.
            key.SetValue("UninstallString", "\"" + setupPath + "\" /uninstall");
        }
    }

    public static void RegDel(string subKey)
    {
        // Passing false means a missing key is not an error, so removing an entry that was never
        // written does nothing.
        Registry.CurrentUser.DeleteSubKeyTree(subKey, false);
    }

    // Writes the .lnk in the Shell Link binary format itself ([MS-SHLLINK]): a header, a LinkInfo
    // with the local path, then the working folder and the icon. A shortcut that cannot be
    // written is skipped.
    public static void CreateLnk(string lnkPath, string targetPath, string iconPath, string workingDir)
    {
        byte[] ansiPath = Encoding.Default.GetBytes(targetPath + "\0");
        byte[] widePath = Encoding.Unicode.GetBytes(targetPath + "\0");
        // LinkInfo layout: a 0x24-byte header of nine ints, then a 0x11-byte VolumeID, so the ANSI
        // path starts at byte 53. For a target of "C:\a.exe" the ANSI path is 9 bytes, the empty
        // suffix sits at 62, the UTF-16 path at 63 for 18 bytes, and the empty UTF-16 suffix at
        // 81, making LinkInfoSize 83.
        int basePathOffset = 0x24 + 0x11, suffixOffset = basePathOffset + ansiPath.Length;
        int widePathOffset = suffixOffset + 1, wideSuffixOffset = widePathOffset + widePath.Length;
        try {
            using (BinaryWriter w = new BinaryWriter(File.Create(lnkPath))) {
                // Writing an int emits four little-endian bytes, so this is the 76-byte header
                // size that the following fields add up to: 4 + 16 + 4 + 36 + 4 + 12.
                w.Write(0x4C);
                w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                w.Write(0x02 | 0x10 | 0x40 | 0x80); // HasLinkInfo | HasWorkingDir | HasIconLocation | IsUnicode
                w.Write(new byte[36]); // attributes, three times, file size, icon index
                w.Write(1); // ShowCommand: normal
                w.Write(new byte[12]); // hot key, reserved

                // LinkInfo: header, VolumeID (fixed drive, empty label), paths, empty suffixes
                foreach (int v in new int[] { wideSuffixOffset + 2, 0x24, 1, 0x24, basePathOffset, 0, suffixOffset, widePathOffset, wideSuffixOffset, 0x11, 3, 0, 0x10 })
                    w.Write(v);
                // This single zero byte is the empty volume label at VolumeID offset 0x10; it
                // brings the VolumeID to its declared 17 bytes.
                w.Write((byte)0);
                w.Write(ansiPath);
                w.Write((byte)0);
                w.Write(widePath);
                w.Write((short)0);

                // With IsUnicode set, each string is a character count followed by UTF-16 text
                // with no terminator. The working folder must come before the icon location
                // because that is the order the format reads them.
                foreach (string s in new string[] { workingDir, iconPath }) {
                    w.Write((short)s.Length);
                    w.Write(Encoding.Unicode.GetBytes(s));
                }
                // Four zero bytes end the file as the terminal extra-data block.
                w.Write(0);
            }
        } catch {}
    }
}

/// <summary>
/// A three-screen wizard in one form: welcome, progress and done panels share the content area and
/// are swapped by toggling Visible, while one footer button serves first as the install button and
/// later as the finish button.
/// </summary>
public class ModernInstaller : Form
{
    /// <summary>
    /// The last fallback for the download base URL, used when neither the command line nor
    /// setup_config.ini supplies one.
    /// </summary>
    public const string DEFAULT_CF_URL = "https://downloads.example/assets/";

    private Panel panelHeader, panelContent, panelFooter;
    private PictureBox picIcon;
    private Label lblTitle, lblSub;
    
    // Welcome Screen
    private Panel pnlWelcome;
    private TextBox txtPath;
    private Button btnBrowse;
    private CheckBox chkDesktop, chkStart, chkLaunch;
    private TextBox txtServerUrl;
    
    // Install Screen
    private Panel pnlProgress;
    private Label lblProgTitle;
    private ProgressBar progressBar;
    private Label lblProgDetail;
    
    // Finish Screen
    private Panel pnlDone;
    private Label lblDoneTitle;
    private Label lblDoneDesc;
    
    // Buttons
    private Button btnAction, btnCancel;

    public ModernInstaller()
    {
        this.Text = "YouTube 影音下載器 - 安裝精靈";
        this.Size = new Size(540, 460);
        this.StartPosition = FormStartPosition.CenterScreen;
        this.FormBorderStyle = FormBorderStyle.FixedSingle;
        this.MaximizeBox = false;
        this.BackColor = Color.FromArgb(249, 250, 252);
        this.Font = new Font("Microsoft JhengHei UI", 9f);

        // 1. Header
        panelHeader = new Panel() { Dock = DockStyle.Top, Height = 84, BackColor = Color.White };
        // The 1-pixel line at y=83 is the bottom edge of the 84-pixel header; the footer draws its
        // matching line at y=0.
        panelHeader.Paint += (s, e) => {
            using (Pen borderPen = new Pen(Color.FromArgb(229, 231, 235), 1)) {
                e.Graphics.DrawLine(borderPen, 0, 83, panelHeader.Width, 83);
            }
        };
        
        picIcon = new PictureBox() { Size = new Size(52, 52), Location = new Point(24, 16), SizeMode = PictureBoxSizeMode.Zoom };
        try {
            Assembly asm = Assembly.GetExecutingAssembly();
            // If the resource is missing the stream is null and the window keeps its default icon;
            // any other failure is swallowed with the same result.
            using (Stream iconStream = asm.GetManifestResourceStream("app_icon.ico")) {
                if (iconStream != null) {
                    using (Icon ico = new Icon(iconStream, 48, 48)) {
                        // The icon is cloned and the bitmap copied because the using block
                        // disposes the loaded Icon right after.
                        this.Icon = (Icon)ico.Clone();
                        picIcon.Image = ico.ToBitmap();
                    }
                }
            }
        } catch {}

        lblTitle = new Label() {
            Text = "YouTube 影音下載器",
            Font = new Font("Microsoft JhengHei UI", 13.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(24, 24, 27), // zinc-900
            Location = new Point(88, 16),
            AutoSize = true
        };
        lblSub = new Label() {
            Text = "超輕量線上安裝器 ｜ 支援 4K 影片與 MP3 音訊下載",
            Font = new Font("Microsoft JhengHei UI", 9f),
            ForeColor = Color.FromArgb(113, 113, 122), // zinc-500
            Location = new Point(89, 46),
            AutoSize = true
        };
        panelHeader.Controls.Add(picIcon);
        panelHeader.Controls.Add(lblTitle);
        panelHeader.Controls.Add(lblSub);

        // 2. Footer
        panelFooter = new Panel() { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.FromArgb(244, 245, 247) };
        panelFooter.Paint += (s, e) => {
            using (Pen borderPen = new Pen(Color.FromArgb(229, 231, 235), 1)) {
                e.Graphics.DrawLine(borderPen, 0, 0, panelFooter.Width, 0);
            }
        };

        btnCancel = new Button() {
            Text = "取消",
            Size = new Size(88, 34),
            Location = new Point(426, 15),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            ForeColor = Color.FromArgb(55, 65, 81),
            Cursor = Cursors.Hand
        };
        btnCancel.FlatAppearance.BorderColor = Color.FromArgb(209, 213, 219);
        btnCancel.Click += (s, e) => { this.Close(); };

        // btnAction's Text doubles as the wizard state: BtnAction_Click checks it to choose
        // between starting the install and finishing.
        btnAction = new Button() {
            Text = "立即安裝",
            Size = new Size(110, 34),
            Location = new Point(306, 15),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(0, 103, 192),
            ForeColor = Color.White,
            Cursor = Cursors.Hand,
            Font = new Font("Microsoft JhengHei UI", 9f, FontStyle.Bold)
        };
        btnAction.FlatAppearance.BorderSize = 0;
        btnAction.Click += BtnAction_Click;

        panelFooter.Controls.Add(btnCancel);
        panelFooter.Controls.Add(btnAction);

        // 3. Content Container
        panelContent = new Panel() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(249, 250, 252) };

        // Welcome Panel
        pnlWelcome = new Panel() { Dock = DockStyle.Fill };
        
        Label lblPathTitle = new Label() {
            Text = "安裝目的地資料夾：",
            Font = new Font("Microsoft JhengHei UI", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(55, 65, 81),
            Location = new Point(28, 16),
            AutoSize = true
        };
        pnlWelcome.Controls.Add(lblPathTitle);

        // The default folder sits under the user's local application data, matching the per-user
        // registry entry so the install runs without elevation.
        string defaultPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "YouTube Downloader");
        txtPath = new TextBox() {
            Text = defaultPath,
            Location = new Point(30, 40),
            Size = new Size(385, 23),
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };
        pnlWelcome.Controls.Add(txtPath);

        btnBrowse = new Button() {
            Text = "瀏覽...",
            Location = new Point(425, 39),
            Size = new Size(75, 25),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            Cursor = Cursors.Hand
        };
        btnBrowse.FlatAppearance.BorderColor = Color.FromArgb(209, 213, 219);
        btnBrowse.Click += (s, e) => {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog()) {
                dlg.Description = "選擇 YouTube 影音下載器 的安裝目錄";
                dlg.SelectedPath = txtPath.Text;
                if (dlg.ShowDialog() == DialogResult.OK) {
                    txtPath.Text = dlg.SelectedPath;
                }
            }
        };
        pnlWelcome.Controls.Add(btnBrowse);

        chkDesktop = new CheckBox() {
            Text = "在桌面建立捷徑",
            Checked = true,
            Location = new Point(30, 80),
            AutoSize = true,
            Cursor = Cursors.Hand
        };
        chkStart = new CheckBox() {
            Text = "在開始功能表建立捷徑",
            Checked = true,
            Location = new Point(30, 108),
            AutoSize = true,
            Cursor = Cursors.Hand
        };
        chkLaunch = new CheckBox() {
            Text = "安裝完成後立即啟動程式",
            Checked = true,
            Location = new Point(30, 136),
            AutoSize = true,
            Cursor = Cursors.Hand
        };
        pnlWelcome.Controls.Add(chkDesktop);
        pnlWelcome.Controls.Add(chkStart);
        pnlWelcome.Controls.Add(chkLaunch);

        Label lblUrlTitle = new Label() {
            Text = "雲端下載來源 (Cloudflare Pages CDN)：",
            Font = new Font("Microsoft JhengHei UI", 8.5f, FontStyle.Regular),
            ForeColor = Color.FromArgb(107, 114, 128),
            Location = new Point(28, 175),
            AutoSize = true
        };
        pnlWelcome.Controls.Add(lblUrlTitle);

        // URL precedence is /url= argument, then the first url= line in setup_config.ini next to
        // the installer, then DEFAULT_CF_URL; a value that is empty after Trim falls through to
        // the next source.
        string initialUrl = Program.CustomUrl;
        if (string.IsNullOrEmpty(initialUrl)) {
            string iniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup_config.ini");
            if (File.Exists(iniPath)) {
                try {
                    // Read errors on the ini file are swallowed, which leaves initialUrl empty and
                    // so selects the default.
                    foreach (string line in File.ReadAllLines(iniPath)) {
                        if (line.StartsWith("url=", StringComparison.OrdinalIgnoreCase)) {
                            initialUrl = line.Substring(4).Trim();
                            break;
                        }
                    }
                } catch {}
            }
        }
        if (string.IsNullOrEmpty(initialUrl)) {
            initialUrl = DEFAULT_CF_URL;
        }

        txtServerUrl = new TextBox() {
            Text = initialUrl,
            Location = new Point(30, 198),
            Size = new Size(470, 23),
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            ForeColor = Color.FromArgb(55, 65, 81)
        };
        pnlWelcome.Controls.Add(txtServerUrl);

        Label lblInfo = new Label() {
            Text = "提示：安裝器僅約 35 KB，將自動自雲端取得核心組件並完成安裝配置。",
            Font = new Font("Microsoft JhengHei UI", 8f),
            ForeColor = Color.FromArgb(156, 163, 175),
            Location = new Point(28, 230),
            AutoSize = true
        };
        pnlWelcome.Controls.Add(lblInfo);

        // Progress Panel
        pnlProgress = new Panel() { Dock = DockStyle.Fill, Visible = false };
        lblProgTitle = new Label() {
            Text = "正在準備安裝環境...",
            Font = new Font("Microsoft JhengHei UI", 10.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(31, 41, 55),
            Location = new Point(28, 50),
            AutoSize = true
        };
        progressBar = new ProgressBar() {
            Location = new Point(30, 85),
            Size = new Size(470, 22),
            Style = ProgressBarStyle.Continuous,
            Value = 0
        };
        lblProgDetail = new Label() {
            Text = "正在連接雲端伺服器...",
            Font = new Font("Microsoft JhengHei UI", 8.5f),
            ForeColor = Color.FromArgb(107, 114, 128),
            Location = new Point(30, 118),
            Size = new Size(470, 45)
        };
        pnlProgress.Controls.Add(lblProgTitle);
        pnlProgress.Controls.Add(progressBar);
        pnlProgress.Controls.Add(lblProgDetail);

        // Done Panel
        pnlDone = new Panel() { Dock = DockStyle.Fill, Visible = false };
        lblDoneTitle = new Label() {
            Text = "安裝順利完成！",
            Font = new Font("Microsoft JhengHei UI", 13.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(22, 163, 74), // green-600
            Location = new Point(28, 50),
            AutoSize = true
        };
        lblDoneDesc = new Label() {
            Text = "YouTube 影音下載器 已成功安裝至您的電腦。\r\n您已可透過桌面捷徑或開始功能表隨時開啟使用。",
            Font = new Font("Microsoft JhengHei UI", 9.5f),
            ForeColor = Color.FromArgb(55, 65, 81),
            Location = new Point(30, 95),
            Size = new Size(470, 50)
        };
        pnlDone.Controls.Add(lblDoneTitle);
        pnlDone.Controls.Add(lblDoneDesc);

        // The Fill panel is added before header and footer so it sits at the front of the z-order,
        // is docked last and takes only the space left between them.
        panelContent.Controls.Add(pnlWelcome);
        panelContent.Controls.Add(pnlProgress);
        panelContent.Controls.Add(pnlDone);

        this.Controls.Add(panelContent);
        this.Controls.Add(panelHeader);
        this.Controls.Add(panelFooter);
    }

    /// <summary>
    /// Callable from any thread: off the UI thread it queues itself with BeginInvoke, which returns
    /// at once so the worker never waits on the UI. A pct outside 0 to 100 or an empty string
    /// leaves that part of the display unchanged.
    /// </summary>
    private void UpdateProgress(int pct, string title, string detail)
    {
        if (this.InvokeRequired)
        {
            this.BeginInvoke(new Action(() => UpdateProgress(pct, title, detail)));
            return;
        }
        if (pct >= 0 && pct <= 100)
            progressBar.Value = pct;
        if (!string.IsNullOrEmpty(title))
            lblProgTitle.Text = title;
        if (!string.IsNullOrEmpty(detail))
            lblProgDetail.Text = detail;
    }

    private void BtnAction_Click(object sender, EventArgs e)
    {
        // After ExecuteInstall succeeds the button reads 完成, so this branch finishes the wizard
        // instead of installing again.
        if (btnAction.Text == "完成")
        {
            if (chkLaunch.Checked)
            {
                // The launch uses the folder still shown in the text box, and is silently skipped
                // if the exe is not there or fails to start.
                string exe = Path.Combine(txtPath.Text.Trim(), "YouTube_Downloader.exe");
                if (File.Exists(exe))
                {
                    try {
                        Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = txtPath.Text.Trim() });
                    } catch {}
                }
            }
            this.Close();
            return;
        }

        // Go to progress screen
        pnlWelcome.Visible = false;
        pnlProgress.Visible = true;
        btnAction.Enabled = false;
        btnCancel.Enabled = false;

        // All control values are copied into locals here because the worker thread below must not
        // read Windows Forms controls.
        string targetDir = txtPath.Text.Trim();
        string serverUrl = txtServerUrl.Text.Trim().TrimEnd('/') + "/";
        bool createDesk = chkDesktop.Checked;
        bool createStart = chkStart.Checked;

        // The install runs on a pool thread to keep the window responsive; both buttons stay
        // disabled until it either finishes or fails.
        ThreadPool.QueueUserWorkItem(delegate(object state) {
            try {
                ExecuteInstall(targetDir, serverUrl, createDesk, createStart);
            } catch (Exception ex) {
                // Any exception from ExecuteInstall returns the user to the welcome screen with
                // their entries intact so they can change the URL or folder and retry.
                this.BeginInvoke(new Action(() => {
                    pnlProgress.Visible = false;
                    pnlWelcome.Visible = true;
                    btnAction.Enabled = true;
                    btnCancel.Enabled = true;
                    MessageBox.Show(this, "安裝過程發生錯誤:\n" + ex.Message + "\n\n提示：若無法自雲端下載，可將 payload.zip 置於安裝檔同目錄下進行離線安裝。", "安裝錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }));
            }
        });
    }

    /// <summary>
    /// Runs on a worker thread. Sources are tried in order: payload.zip beside the installer, then
    /// a bare exe beside it, then the server. After that it copies setup, writes shortcuts and
    /// registers. Any uncaught exception stops the remaining steps and is reported by
    /// BtnAction_Click's handler.
    /// </summary>
    private void ExecuteInstall(string targetDir, string serverUrl, bool createDesk, bool createStart)
    {
        UpdateProgress(5, "正在建立安裝資料夾...", targetDir);
        if (!Directory.Exists(targetDir))
            Directory.CreateDirectory(targetDir);

        string exePath = Path.Combine(targetDir, "YouTube_Downloader.exe");
        string iconPath = Path.Combine(targetDir, "app_icon.ico");
        string setupPath = Path.Combine(targetDir, "YouTube_Downloader_Setup.exe");
        string appName = "YouTube 影音下載器";

        // Check for local payload.zip side-by-side offline installation
        string localDir = AppDomain.CurrentDomain.BaseDirectory;
        string localZip = Path.Combine(localDir, "payload.zip");
        string localExe = Path.Combine(localDir, "YouTube_Downloader.exe");
        bool localExtracted = false;

        // An existing local payload.zip wins even when a local exe is also present, and it skips
        // any network access.
        if (File.Exists(localZip))
        {
            UpdateProgress(30, "正在從本機離線檔案解壓縮組件...", localZip);
            using (ZipArchive archive = ZipFile.OpenRead(localZip))
            {
                // The trailing separator makes the prefix check exact: with a base of C:\App\, an
                // entry resolving to C:\App2\x fails, where a bare C:\App prefix would pass.
                string baseFull = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // GetFullPath collapses any ".." in the entry name before the check, so
                    // "../x.dll" resolves outside the folder and aborts the whole install with an
                    // IOException.
                    string dest = Path.GetFullPath(Path.Combine(baseFull, entry.FullName));
                    if (!dest.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("壓縮檔項目路徑位於安裝資料夾之外: " + entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // Entries with an empty Name are directory entries; they only get the folder
                    // created above.
                    if (!string.IsNullOrEmpty(entry.Name))
                        entry.ExtractToFile(dest, true);
                }
            }
            localExtracted = true;
        }
        else if (File.Exists(localExe))
        {
            // This branch copies just the exe and, if present, the icon; nothing else from the
            // installer's folder is installed.
            UpdateProgress(30, "正在複製本機組件...", localExe);
            File.Copy(localExe, exePath, true);
            string localIco = Path.Combine(localDir, "app_icon.ico");
            if (File.Exists(localIco)) File.Copy(localIco, iconPath, true);
            localExtracted = true;
        }

        if (!localExtracted)
        {
            UpdateProgress(10, "正在連接 Cloudflare Pages 伺服器...", serverUrl);
            // A GUID in the name keeps concurrent runs from sharing a temp file; the finally block
            // below deletes it whether download and extraction succeed or fail.
            string tempZip = Path.Combine(Path.GetTempPath(), "yt_payload_" + Guid.NewGuid().ToString("N") + ".zip");
            
            try
            {
                using (WebClient wc = new WebClient())
                {
                    // This User-Agent is used only for the manifest request; the chunk and
                    // whole-package requests replace it below.
                    wc.Headers.Add("User-Agent", "YouTubeDownloaderSetup/1.0");
                    
                    // Try splitting first
                    string manifestUrl = serverUrl + "manifest.json";
                    string manifestJson = null;
                    // A missing or failed manifest is not an error: manifestJson stays null, no
                    // chunks are found and the whole payload.zip is downloaded instead.
                    try {
                        manifestJson = wc.DownloadString(manifestUrl);
                    } catch {}

                    List<string> chunks = new List<string>();
                    long totalSize = 0;
                    if (!string.IsNullOrEmpty(manifestJson))
                    {
                        // The manifest is scanned with regular expressions rather than parsed, so
                        // every "name" string anywhere in it becomes a chunk, in document order,
                        // and only the first totalSize number is used.
                        MatchCollection nameMatches = Regex.Matches(manifestJson, "\"name\"\\s*:\\s*\"([^\"]+)\"");
                        foreach (Match m in nameMatches) {
                            chunks.Add(m.Groups[1].Value);
                        }
                        Match totMatch = Regex.Match(manifestJson, "\"totalSize\"\\s*:\\s*(\\d+)");
                        if (totMatch.Success) {
                            long.TryParse(totMatch.Groups[1].Value, out totalSize);
                        }
                    }

                    if (chunks.Count > 0)
                    {
                        long current = 0;
                        // A missing, zero or unparsable totalSize falls back to 44040192 bytes,
                        // which is 42 × 1048576, only so the progress arithmetic has a divisor.
                        if (totalSize <= 0) totalSize = 44040192; // ~42 MB fallback

                        using (FileStream fs = new FileStream(tempZip, FileMode.Create, FileAccess.Write))
                        {
                            // Chunks are appended to one file in manifest order, so their
                            // concatenation must be the zip; a failed chunk throws out of
                            // ExecuteInstall.
                            for (int ci = 0; ci < chunks.Count; ci++)
                            {
                                string chunkName = chunks[ci];
                                string fullChunkUrl = serverUrl + chunkName;
                                // Downloading spans 15 to 75 percent and is reported before each
                                // chunk: with totalSize 40 MB and 20 MB done, 15 + 20*60/40 = 45.
                                // If the real data exceeds the declared size the value can pass
                                // 100, which UpdateProgress ignores.
                                UpdateProgress(15 + (int)(current * 60 / totalSize), 
                                    string.Format("正在下載雲端核心組件 ({0}/{1})...", ci + 1, chunks.Count),
                                    string.Format("分段: {0} ｜ 已下載 {1:0.0} MB / {2:0.0} MB", chunkName, (double)current / 1048576, (double)totalSize / 1048576));
                                
                                wc.Headers[HttpRequestHeader.UserAgent] = "Mozilla/5.0 (Windows NT 10.0; Win64; x64)";
                                byte[] chunkData = wc.DownloadData(fullChunkUrl);
                                fs.Write(chunkData, 0, chunkData.Length);
                                current += chunkData.Length;
                            }
                        }
                    }
                    else
                    {
                        // Fallback to whole payload.zip
                        string fullPayloadUrl = serverUrl + "payload.zip";
                        UpdateProgress(20, "正在下載完整套件 payload.zip...", fullPayloadUrl);
                        wc.Headers[HttpRequestHeader.UserAgent] = "Mozilla/5.0 (Windows NT 10.0; Win64; x64)";
                        wc.DownloadFile(fullPayloadUrl, tempZip);
                    }
                }

                // By this point tempZip holds the full package from either path; extraction
                // follows the same containment rules as the local zip.
                UpdateProgress(80, "正在解壓縮應用程式檔案...", "解開核心套件中");
                using (ZipArchive archive = ZipFile.OpenRead(tempZip))
                {
                    // Same trailing-separator rule as the local branch, added only when
                    // GetFullPath did not already end with one.
                    string baseFull = Path.GetFullPath(targetDir);
                    if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                        baseFull += Path.DirectorySeparatorChar;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string dest = Path.GetFullPath(Path.Combine(baseFull, entry.FullName));
                        if (!dest.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("壓縮檔項目路徑位於安裝資料夾之外: " + entry.FullName);
                        string destDir = Path.GetDirectoryName(dest);
                        if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                            Directory.CreateDirectory(destDir);
                        // Directory entries are skipped after their folder has been created.
                        if (string.IsNullOrEmpty(entry.Name))
                            continue;
                        entry.ExtractToFile(dest, true);
                    }
                }
            }
            finally
            {
                if (File.Exists(tempZip)) {
                    try { File.Delete(tempZip); } catch {}
                }
            }
        }

        // Save a copy of this installer into target dir for uninstallation
        string currentExe = Application.ExecutablePath;
        if (File.Exists(currentExe))
        {
            try {
                File.Copy(currentExe, setupPath, true);
            } catch {}
        }

        // The shortcuts point at the exe and icon in the install folder regardless of which source
        // supplied the files; each is written only if its box was checked.
        UpdateProgress(90, "正在建立捷徑與系統關聯...", "桌面與開始功能表");
        if (createDesk)
        {
            string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Program.CreateLnk(Path.Combine(desktopDir, appName + ".lnk"), exePath, iconPath, targetDir);
        }
        if (createStart)
        {
            // SpecialFolder.Programs is the current user's Start menu Programs folder, so no
            // shared location is touched.
            string progDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            Program.CreateLnk(Path.Combine(progDir, appName + ".lnk"), exePath, iconPath, targetDir);
        }

        UpdateProgress(96, "正在向 Windows 註冊應用程式資訊...", "支援 Windows 設定直接解除安裝");
        // setupPath is the installer copy made above, which the uninstall entry launches with
        // /uninstall.
        Program.RegisterApp(targetDir, iconPath, setupPath, appName);

        UpdateProgress(100, "安裝完成！", "所有組件已配置完畢");
        // Queued after the final UpdateProgress, so the 100 percent update runs first. Changing
        // the button text to 完成 switches BtnAction_Click to its launch-and-close branch, and
        // hiding Cancel leaves that as the only exit button.
        this.BeginInvoke(new Action(() => {
            pnlProgress.Visible = false;
            pnlDone.Visible = true;
            btnAction.Text = "完成";
            btnAction.BackColor = Color.FromArgb(22, 163, 74);
            btnAction.Enabled = true;
            btnCancel.Visible = false;
        }));
    }
}
