/*
 * Runs the interactive installer window. The user picks a destination folder and, when
 * UiLanguage.Enabled, an interface language, then starts InstallerEngine.Install on a background
 * thread. Progress and the final result come back to the UI through BeginInvoke, because controls
 * may only be touched on the thread that created them. The destination text is shared state: the
 * running-app warning, the language list and the install all read it. Changing the folder
 * refreshes the warning and the language list. Two flags, isInstalling and isCompleted, guard
 * against starting twice and turn the flow into a close action once the install has finished.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace MIVELIA.StandaloneInstaller
{
    class MainForm : Form
    {
        private TextBox txtDestination;
        private Button btnBrowse;
        private Label lblRunning;
        private ProgressBar progressBar;
        private Label lblStatus;
        private CheckBox chkShortcuts;
        private CheckBox chkRun;
        private ComboBox cboLang;
        /// <summary>
        /// Holds the parallel list of language code (Key) and display label (Value). A combo index
        /// maps straight to an entry here, so the combo items must always be rebuilt from this list
        /// in the same order.
        /// </summary>
        private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> langItems =
            new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
        private Button btnGuide;
        private Button btnInstall;
        private Button btnClose;

        private bool isInstalling = false;
        private bool isCompleted = false;

        /// <summary>
        /// Screen DPI divided by 96, never below 1. S applies it to layout units: at 144 DPI the
        /// scale is 1.5, and S(545) gives 817.5, which rounds to 818.
        /// </summary>
        private float dpiScale = 1f;
        private int S(int value) { return (int)Math.Round(value * dpiScale); }

        /// <summary>
        /// InitializeComponent must run first, because UpdateRunningWarning and FillLanguages read
        /// txtDestination, lblRunning and cboLang.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            InstallerEngine.OwnerWindow = this;
            InstallerEngine.IsSilentMode = false;
            UpdateRunningWarning();
            FillLanguages();
        }

        /// <summary>
        /// Builds the language list from the options plus the language found in the chosen folder.
        /// cboLang is null when the language picker was never created.
        /// </summary>
        private void FillLanguages()
        {
            if (cboLang == null)
            {
                return;
            }
            string current = UiLanguage.ReadCurrent(txtDestination.Text.Trim());
            langItems = UiLanguage.Options();
            // A detected language that is not among the offered options still gets an entry of its
            // own, so the current setting can be kept.
            if (current != null && !UiLanguage.IsOption(current))
            {
                langItems.Add(new System.Collections.Generic.KeyValuePair<string, string>(
                    current, "Giữ nguyên (" + current + ")"));
            }
            int sel = 0;
            // The selection prefers the detected language, then Config.LangDefault. If neither
            // matches (ignoring case), the first item stays selected.
            string want = current != null ? current : Config.LangDefault;
            cboLang.Items.Clear();
            for (int i = 0; i < langItems.Count; i++)
            {
                cboLang.Items.Add(langItems[i].Value);
                if (string.Equals(langItems[i].Key, want, StringComparison.OrdinalIgnoreCase)) sel = i;
            }
            if (cboLang.Items.Count > 0) cboLang.SelectedIndex = sel;
        }

        /// <summary>
        /// Returns null when there is no picker or no valid selection. That null is passed
        /// unchanged to InstallerEngine.Install.
        /// </summary>
        private string SelectedLanguage()
        {
            if (cboLang == null || cboLang.SelectedIndex < 0 || cboLang.SelectedIndex >= langItems.Count)
            {
                return null;
            }
            return langItems[cboLang.SelectedIndex].Key;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                // Centers the window on the monitor that holds the cursor, not on the primary
                // screen. Any failure falls back to CenterToScreen.
                Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
                this.Location = new Point(wa.Left + (wa.Width - this.Width) / 2, wa.Top + (wa.Height - this.Height) / 2);
            }
            catch { CenterToScreen(); }
        }

        /// <summary>
        /// Returns a new bitmap of sizePx square that the caller owns, drawn from the embedded
        /// icon's large frame with high-quality scaling. It falls back to the form's icon, then to
        /// null, and swallows every error.
        /// </summary>
        private Bitmap LoadLogoBitmap(int sizePx)
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("mivelia_logo.ico"))
                {
                    if (stream != null)
                    {
                        using (Icon ico = new Icon(stream, 256, 256))
                        using (Bitmap bmp = ico.ToBitmap())
                        {
                            Bitmap scaled = new Bitmap(sizePx, sizePx);
                            using (Graphics g = Graphics.FromImage(scaled))
                            {
                                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                                g.DrawImage(bmp, new Rectangle(0, 0, sizePx, sizePx));
                            }
                            return scaled;
                        }
                    }
                }
            }
            catch { }
            try
            { if (this.Icon != null) return this.Icon.ToBitmap(); }
            catch { }
            return null;
        }

        /// <summary>
        /// Tries shell execution first and then explorer.exe with the URL. If both fail, nothing is
        /// reported.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(url) { UseShellExecute = true };
                Process.Start(psi);
            }
            catch
            {
                try { Process.Start("explorer.exe", url); } catch { }
            }
        }

        /// <summary>
        /// The scale is read from the desktop's DPI before any control is placed, so every
        /// coordinate below passes through S. langShift pushes all rows below the folder row down
        /// by 36 units when the language row exists, and grows the client height to match.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            try
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                {
                    dpiScale = g.DpiX / 96f;
                }
            }
            catch { dpiScale = 1f; }
            if (dpiScale < 1f) dpiScale = 1f;

            this.AutoScaleMode = AutoScaleMode.None;
            this.Text = string.Format("MIVELIA Setup - {0} v{1}", Config.AppName, Config.AppVersion);
            int langShift = UiLanguage.Enabled ? 36 : 0;
            this.ClientSize = new Size(S(545), S(350 + langShift));
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.BackColor = Color.FromArgb(248, 250, 252);
            this.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            try
            {
                using (Stream iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("mivelia_logo.ico"))
                {
                    if (iconStream != null) this.Icon = new Icon(iconStream);
                    else this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                }
            }
            catch { try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { } }

            Panel pnlHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = S(78),
                BackColor = Color.FromArgb(15, 23, 42)
            };

            int logoDisplaySize = S(44);
            PictureBox picLogo = new PictureBox
            {
                Location = new Point(S(18), S(17)),
                Size = new Size(logoDisplaySize, logoDisplaySize),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Image = LoadLogoBitmap(logoDisplaySize)
            };

            Label lblTitle = new Label
            {
                Text = Config.AppName,
                Font = new Font("Segoe UI", 13.5F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = Color.White,
                Location = new Point(S(72), S(12)),
                AutoSize = true
            };

            Label lblSubtitle = new Label
            {
                Text = string.Format("Ứng dụng chạy độc lập • Phiên bản v{0}{1}", Config.AppVersion, " • Miễn phí 100%"),
                Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(S(74), S(43)),
                AutoSize = true
            };

            Label lblBadge = new Label
            {
                Text = "MIỄN PHÍ",
                Font = new Font("Segoe UI", 8F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(251, 146, 60),
                AutoSize = true
            };

            pnlHeader.Controls.Add(picLogo);
            pnlHeader.Controls.Add(lblTitle);
            pnlHeader.Controls.Add(lblSubtitle);
            pnlHeader.Controls.Add(lblBadge);

            pnlHeader.Resize += (object sender, EventArgs e) =>
            {
                lblBadge.Location = new Point(pnlHeader.ClientSize.Width - lblBadge.PreferredWidth - S(20), S(15));
            };

            Label lblDesc = new Label
            {
                Text = "Thư mục cài đặt:",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(30, 41, 59),
                Location = new Point(S(20), S(96)),
                AutoSize = true
            };

            txtDestination = new TextBox
            {
                Text = Config.DefaultTarget,
                Location = new Point(S(20), S(122)),
                Width = S(410),
                ReadOnly = true,
                BackColor = Color.White
            };
            int btnHeight = Math.Max(S(26), txtDestination.PreferredHeight + S(2));

            btnBrowse = new Button
            {
                Text = "Chọn...",
                Location = new Point(S(440), S(122) - (btnHeight - txtDestination.PreferredHeight) / 2),
                Width = S(85),
                Height = btnHeight,
                FlatStyle = FlatStyle.System
            };
            btnBrowse.Click += BtnBrowse_Click;

            Label lblLang = null;
            if (UiLanguage.Enabled)
            {
                lblLang = new Label
                {
                    Text = "Ngôn ngữ giao diện:",
                    Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point),
                    ForeColor = Color.FromArgb(30, 41, 59),
                    Location = new Point(S(20), S(162)),
                    AutoSize = true
                };
                cboLang = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Location = new Point(S(170), S(158)),
                    Width = S(260)
                };
            }

            lblRunning = new Label
            {
                Text = string.Format("⚠ {0} đang mở. Hãy đóng ứng dụng trước khi cài để cập nhật trọn vẹn.", Config.AppName),
                Font = new Font("Segoe UI", 8.5F, FontStyle.Regular, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(180, 83, 9),
                Location = new Point(S(20), S(154 + langShift)),
                Size = new Size(S(505), S(20)),
                Visible = false
            };

            progressBar = new ProgressBar
            {
                Location = new Point(S(20), S(178 + langShift)),
                Width = S(505),
                Height = S(22),
                Style = ProgressBarStyle.Continuous,
                Minimum = 0,
                Maximum = 100,
                Value = 0
            };

            lblStatus = new Label
            {
                Text = "Sẵn sàng cài đặt. Không cần đăng ký hay bản quyền: bấm 'Cài đặt ngay'.",
                Font = new Font("Segoe UI", 8.5F, FontStyle.Regular, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(71, 85, 105),
                Location = new Point(S(20), S(208 + langShift)),
                Size = new Size(S(505), S(22))
            };

            chkShortcuts = new CheckBox
            {
                Text = "Tạo lối tắt trên Desktop và Start Menu (mục MIVELIA)",
                Checked = true,
                Location = new Point(S(20), S(236 + langShift)),
                AutoSize = true,
                ForeColor = Color.FromArgb(51, 65, 85)
            };

            chkRun = new CheckBox
            {
                Text = string.Format("Mở {0} sau khi cài xong", Config.AppName),
                Checked = true,
                Location = new Point(S(20), S(262 + langShift)),
                AutoSize = true,
                ForeColor = Color.FromArgb(51, 65, 85)
            };

            Panel pnlBottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = S(55),
                BackColor = Color.FromArgb(241, 245, 249)
            };

            LinkLabel linkWeb = new LinkLabel
            {
                Text = "https://app.portal.example",
                Location = new Point(S(20), S(18)),
                AutoSize = true,
                LinkColor = Color.FromArgb(37, 99, 235)
            };
            linkWeb.LinkClicked += (object sender, LinkLabelLinkClickedEventArgs e) => OpenUrl("https://app.portal.example/app/DALDAVO");

            btnGuide = new Button
            {
                Text = "Hướng dẫn",
                Location = new Point(S(205), S(12)),
                Width = S(100),
                Height = S(32),
                BackColor = Color.FromArgb(224, 242, 254),
                ForeColor = Color.FromArgb(3, 105, 161),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point),
                Cursor = Cursors.Hand
            };
            btnGuide.FlatAppearance.BorderSize = 0;
            btnGuide.Click += (object sender, EventArgs e) => OpenUrl("https://app.portal.example/app/DALDAVO#huong-dan-su-dung");

            btnInstall = new Button
            {
                Text = "Cài đặt ngay",
                Location = new Point(S(315), S(12)),
                Width = S(110),
                Height = S(32),
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point),
                Cursor = Cursors.Hand
            };
            btnInstall.FlatAppearance.BorderSize = 0;
            btnInstall.Click += BtnInstall_Click;

            btnClose = new Button
            {
                Text = "Hủy",
                Location = new Point(S(435), S(12)),
                Width = S(90),
                Height = S(32),
                BackColor = Color.FromArgb(226, 232, 240),
                ForeColor = Color.FromArgb(51, 65, 85),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point),
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (object sender, EventArgs e) => this.Close();

            pnlBottom.Controls.Add(linkWeb);
            pnlBottom.Controls.Add(btnGuide);
            pnlBottom.Controls.Add(btnInstall);
            pnlBottom.Controls.Add(btnClose);

            this.Controls.Add(pnlHeader);
            this.Controls.Add(lblDesc);
            this.Controls.Add(txtDestination);
            this.Controls.Add(btnBrowse);
            if (lblLang != null)
            {
                this.Controls.Add(lblLang);
                this.Controls.Add(cboLang);
            }
            this.Controls.Add(lblRunning);
            this.Controls.Add(progressBar);
            this.Controls.Add(lblStatus);
            this.Controls.Add(chkShortcuts);
            this.Controls.Add(chkRun);
            this.Controls.Add(pnlBottom);

            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// The warning is visible whenever InstallerEngine reports at least one running copy for
        /// the trimmed destination.
        /// </summary>
        private void UpdateRunningWarning()
        {
            lblRunning.Visible = InstallerEngine.RunningCopies(txtDestination.Text.Trim()).Count > 0;
        }

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Chọn thư mục cài daldaVo:";
                dlg.SelectedPath = txtDestination.Text;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    txtDestination.Text = dlg.SelectedPath;
                    UpdateRunningWarning();
                    // Both the warning and the language choice depend on the destination, so both
                    // are recomputed after a new folder is picked.
                    FillLanguages();
                }
            }
        }

        private void BtnInstall_Click(object sender, EventArgs e)
        {
            if (isCompleted)
            {
                this.Close();
                return;
            }

            // Ignores clicks while a background install is in progress.
            if (isInstalling) return;

            string targetDir = txtDestination.Text.Trim();
            // Shows one Retry/Cancel prompt, not a loop. The install continues only if the user
            // picks Retry and a fresh check finds no running copy; otherwise the click just ends.
            if (InstallerEngine.RunningCopies(targetDir).Count > 0)
            {
                DialogResult dr = MessageBox.Show(this,
                    string.Format("{0} đang mở từ thư mục cài.\n\nĐóng {0} (lưu tài liệu trước) rồi bấm 'Retry', hoặc 'Cancel' để dừng.", Config.AppName),
                    "Ứng dụng đang chạy",
                    MessageBoxButtons.RetryCancel,
                    MessageBoxIcon.Warning);
                UpdateRunningWarning();
                if (dr != DialogResult.Retry || InstallerEngine.RunningCopies(targetDir).Count > 0) return;
            }

            // Locks the inputs that feed the install. chkRun stays enabled because it is read only
            // when the install completes.
            isInstalling = true;
            btnInstall.Enabled = false;
            btnBrowse.Enabled = false;
            btnClose.Enabled = false;
            chkShortcuts.Enabled = false;
            if (cboLang != null) cboLang.Enabled = false;
            lblStatus.ForeColor = Color.FromArgb(37, 99, 235);

            // Both values are captured here, on the UI thread, because the worker thread must not
            // read controls.
            bool shortcuts = chkShortcuts.Checked;
            string language = SelectedLanguage();

            System.Threading.Thread bgThread = new System.Threading.Thread(new System.Threading.ThreadStart(delegate
            {
                try
                {
                    InstallerEngine.Install(targetDir, shortcuts, language, (int percent, string status) =>
                    {
                        this.BeginInvoke((MethodInvoker)delegate
                        {
                            // Clamps the reported percent, because ProgressBar.Value rejects
                            // values outside 0 to 100. For example, 120 becomes 100 and -5 becomes
                            // 0.
                            progressBar.Value = Math.Min(100, Math.Max(0, percent));
                            lblStatus.Text = status;
                        });
                    });

                    // This is posted after every progress update has been posted, so the final
                    // text and 100% overwrite any earlier status.
                    this.BeginInvoke((MethodInvoker)delegate
                    {
                        isInstalling = false;
                        isCompleted = true;
                        progressBar.Value = 100;
                        lblStatus.Text = string.Format("✓ Đã cài {0} v{1}. Mở từ lối tắt \"{2}\" trên Desktop hoặc Start Menu ▸ MIVELIA.",
                            Config.AppName, Config.AppVersion, Config.ShortcutName);
                        lblStatus.ForeColor = Color.FromArgb(22, 101, 52);
                        // When InstallerEngine.LanguageWarning is set, it replaces the success
                        // text and turns the status amber.
                        if (InstallerEngine.LanguageWarning != null)
                        {
                            lblStatus.Text = "✓ Đã cài. " + InstallerEngine.LanguageWarning;
                            lblStatus.ForeColor = Color.FromArgb(180, 83, 9);
                        }

                        btnInstall.Visible = false;
                        // Moves the guide button into the gap left by the hidden install button.
                        btnGuide.Location = new Point(S(325), S(12));
                        btnClose.Text = "Hoàn tất";
                        btnClose.BackColor = Color.FromArgb(37, 99, 235);
                        btnClose.ForeColor = Color.White;
                        btnClose.Enabled = true;

                        // Starts the installed executable with the target folder as its working
                        // directory. A failure to launch is ignored.
                        if (chkRun.Checked)
                        {
                            try
                            {
                                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(targetDir, Config.Exe))
                                {
                                    WorkingDirectory = targetDir,
                                    UseShellExecute = true
                                };
                                Process.Start(psi);
                            }
                            catch { }
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Restores every control so the user can change settings and try again.
                    // isCompleted stays false.
                    this.BeginInvoke((MethodInvoker)delegate
                    {
                        isInstalling = false;
                        btnInstall.Enabled = true;
                        btnBrowse.Enabled = true;
                        btnClose.Enabled = true;
                        chkShortcuts.Enabled = true;
                        if (cboLang != null) cboLang.Enabled = true;
                        lblStatus.Text = "Lỗi cài đặt: " + ex.Message;
                        lblStatus.ForeColor = Color.FromArgb(220, 38, 38);
                        MessageBox.Show(this, "Có lỗi xảy ra trong quá trình cài đặt:\n\n" + ex.Message,
                            "Lỗi cài đặt", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    });
                }
            }));
            // As a background thread, it does not keep the process alive once the UI thread exits.
            bgThread.IsBackground = true;
            bgThread.Start();
        }
    }
}
