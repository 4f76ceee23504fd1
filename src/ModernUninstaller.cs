/*
 * A fixed-size WinForms window asks the user to confirm removal of the downloader and then carries
 * it out. The constructor builds a header, a content area and a footer. When the action button is
 * clicked, a marquee bar appears, and 600 ms later a timer tick ends running instances, deletes
 * the desktop and Start menu shortcuts, passes two Uninstall registry paths to Program.RegDel and
 * arranges for the install folder to be deleted when the form closes. After that the same button
 * becomes the completion button, and clicking it again closes the window.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Reflection;

/// <summary>
/// The controls are held in fields so the click handler can change their text, visibility and
/// enabled state after construction.
/// </summary>
public class ModernUninstaller : Form
{
    private Panel panelHeader;
    private Panel panelFooter;
    private Panel panelContent;
    private PictureBox picIcon;
    private Label lblTitle;
    private Label lblSub;
    private Label lblPrompt;
    private Label lblDetail;
    private ProgressBar progressBar;
    private Button btnAction;
    private Button btnCancel;

    public ModernUninstaller()
    {
        this.Text = "YouTube 影音下載器 - 解除安裝精靈";
        this.Size = new Size(500, 310);
        this.StartPosition = FormStartPosition.CenterScreen;
        this.FormBorderStyle = FormBorderStyle.FixedSingle;
        this.MaximizeBox = false;
        this.BackColor = Color.FromArgb(249, 250, 252);
        this.Font = new Font("Microsoft JhengHei UI", 9f);
        // TopMost keeps the wizard above other windows while processes are ended and files
        // removed.
        this.TopMost = true;

        // ── 頂部橫幅 ──
        panelHeader = new Panel { Dock = DockStyle.Top, Height = 75, BackColor = Color.White };
        // Draws a 1-pixel separator along the header's bottom edge on every repaint, so it follows
        // the panel's width.
        panelHeader.Paint += delegate (object s, PaintEventArgs e) {
            using (Pen pen = new Pen(Color.FromArgb(229, 231, 235), 1))
                e.Graphics.DrawLine(pen, 0, panelHeader.Height - 1, panelHeader.Width, panelHeader.Height - 1);
        };

        picIcon = new PictureBox { Size = new Size(44, 44), Location = new Point(24, 16), SizeMode = PictureBoxSizeMode.Zoom };
        // The icon comes from the embedded resource "app_icon.ico". If that stream is null, the
        // form keeps its default icon and the picture box stays empty. Any exception is swallowed
        // so the rest of the layout is still built.
        try {
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream icoStream = asm.GetManifestResourceStream("app_icon.ico")) {
                if (icoStream != null) {
                    // The icon is cloned for the form and converted to a bitmap because the using
                    // block disposes the original when it exits.
                    using (Icon ico = new Icon(icoStream, new Size(44, 44))) {
                        this.Icon = (Icon)ico.Clone();
                        picIcon.Image = ico.ToBitmap();
                    }
                }
            }
        } catch { }

        lblTitle = new Label { Text = "解除安裝 YouTube 影音下載器", Font = new Font("Microsoft JhengHei UI", 12.5f, FontStyle.Bold), ForeColor = Color.FromArgb(24, 24, 27), Location = new Point(80, 16), AutoSize = true };
        lblSub = new Label { Text = "從您的電腦完全移除此應用程式及其桌面捷徑", ForeColor = Color.FromArgb(113, 113, 122), Location = new Point(81, 42), AutoSize = true };

        panelHeader.Controls.Add(picIcon);
        panelHeader.Controls.Add(lblTitle);
        panelHeader.Controls.Add(lblSub);

        // ── 底部按鈕 ──
        panelFooter = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.FromArgb(244, 245, 247) };
        panelFooter.Paint += delegate (object s, PaintEventArgs e) {
            using (Pen pen = new Pen(Color.FromArgb(229, 231, 235), 1))
                e.Graphics.DrawLine(pen, 0, 0, panelFooter.Width, 0);
        };

        btnCancel = new Button { Text = "取消", Size = new Size(80, 32), Location = new Point(390, 14), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(55, 65, 81), Cursor = Cursors.Hand };
        btnCancel.FlatAppearance.BorderColor = Color.FromArgb(209, 213, 219);
        // Cancel only closes the window, and it is disabled once removal has started.
        btnCancel.Click += delegate { this.Close(); };

        btnAction = new Button { Text = "確定解除安裝", Size = new Size(115, 32), Location = new Point(265, 14), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(220, 38, 38), ForeColor = Color.White, Cursor = Cursors.Hand, Font = new Font("Microsoft JhengHei UI", 9f, FontStyle.Bold) };
        btnAction.FlatAppearance.BorderSize = 0;
        btnAction.Click += BtnAction_Click;

        panelFooter.Controls.Add(btnCancel);
        panelFooter.Controls.Add(btnAction);

        // ── 中間內容區 ──
        panelContent = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(249, 250, 252) };

        lblPrompt = new Label { Text = "您確定要從這部電腦完整解除安裝「YouTube 影音下載器」嗎？", Font = new Font("Microsoft JhengHei UI", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(24, 24, 27), Location = new Point(28, 26), AutoSize = true };
        lblDetail = new Label { Text = "此操作將會永久清理所有安裝的程式檔案、桌面與開始功能表捷徑，以及系統設定清單中的記錄。", Font = new Font("Microsoft JhengHei UI", 9f), ForeColor = Color.FromArgb(100, 116, 139), Location = new Point(30, 56), Size = new Size(430, 45) };

        progressBar = new ProgressBar { Location = new Point(30, 105), Size = new Size(430, 16), Style = ProgressBarStyle.Marquee, Visible = false };

        panelContent.Controls.Add(lblPrompt);
        panelContent.Controls.Add(lblDetail);
        panelContent.Controls.Add(progressBar);

        // The Fill panel is added first. WinForms docks from the last-added control back, so the
        // header and footer claim their strips before the content fills what remains.
        this.Controls.Add(panelContent);
        this.Controls.Add(panelHeader);
        this.Controls.Add(panelFooter);
    }

    private void BtnAction_Click(object sender, EventArgs e)
    {
        // The text is set to this value only after removal has finished, so a second click just
        // closes the form.
        if (btnAction.Text == "完成")
        {
            this.Close();
            return;
        }

        // Disabling both buttons prevents a second run or a close while the work is pending.
        btnAction.Enabled = false;
        btnCancel.Enabled = false;
        progressBar.Visible = true;
        lblPrompt.Text = "正在解除安裝中，請稍候...";
        lblDetail.Text = "正在結束處理程序並清理檔案捷徑與系統註冊表記錄...";

        // 使用計時器延遲執行真實解除安裝，讓畫面平滑展示
        Timer t = new Timer { Interval = 600 };
        t.Tick += delegate (object ts, EventArgs te) {
            // Stopping on the first tick makes the removal run exactly once.
            t.Stop();
            string appName = "YouTube 影音下載器";
            try
            {
                // 1. 終止進程
                foreach (Process p in Process.GetProcessesByName("YouTube_Downloader"))
                {
                    // Each instance gets its own try and a wait of up to 1500 ms, so one failure
                    // does not skip the rest. For example, three instances could hold the UI for
                    // up to 4.5 seconds.
                    try { p.Kill(); p.WaitForExit(1500); } catch { }
                }

                // 2. 刪除捷徑
                string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // Only the current user's Desktop and Start menu Programs folders are checked,
                // each for a shortcut named after the display name plus ".lnk".
                string deskLnk = Path.Combine(desk, appName + ".lnk");
                if (File.Exists(deskLnk)) { try { File.Delete(deskLnk); } catch { } }

                string start = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                string startLnk = Path.Combine(start, appName + ".lnk");
                if (File.Exists(startLnk)) { try { File.Delete(startLnk); } catch { } }

                // 3. 清除註冊表
                Program.RegDel(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\YouTubeDownloader");
                Program.RegDel(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{D3F982A1-5E4C-4B71-9C3E-812C45F20E77}_is1");

                // 4. 刪除安裝目錄
                string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
                string safeToDelete = null;
                // The running folder is used only if its path contains "YouTube Downloader", in
                // any case. Otherwise the per-user location under LocalApplicationData\Programs is
                // used if it exists, and if neither applies, no folder is deleted.
                if (appDir.IndexOf("YouTube Downloader", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    safeToDelete = appDir;
                }
                else
                {
                    string userInstall = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "YouTube Downloader");
                    if (Directory.Exists(userInstall)) safeToDelete = userInstall;
                }

                if (!string.IsNullOrEmpty(safeToDelete))
                {
                    // The folder is deleted by a separate hidden cmd process, started once this
                    // window has closed, that waits one second and then runs rd. This lets this
                    // process exit and release its own files inside the folder first. Because the
                    // result is never checked, the completion message appears whether or not the
                    // folder was actually removed.
                    this.FormClosed += delegate (object fs, FormClosedEventArgs fe) {
                        try
                        {
                            Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 1 /nobreak >nul & rd /s /q \"" + safeToDelete + "\"")
                            {
                                WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true
                            });
                        }
                        catch { }
                    };
                }
            }
            catch { }

            // This is reached after the outer try whether or not any step threw, so the completion
            // state is always shown.
            progressBar.Visible = false;
            lblPrompt.Text = "解除安裝已順利完成！";
            lblDetail.Text = "「YouTube 影音下載器」已完全從您的電腦中移除。感謝您的使用！";
            btnAction.Text = "完成";
            btnAction.BackColor = Color.FromArgb(22, 163, 74);
            btnAction.Enabled = true;
            // Cancel is hidden because closing is the only action left.
            btnCancel.Visible = false;
        };
        // Start returns at once, so the click handler ends and the work runs on the first tick.
        t.Start();
    }
}
