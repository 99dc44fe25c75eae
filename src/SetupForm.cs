/*
 * Installs a program from a zip payload appended to the end of this executable, and can uninstall
 * it. The form collects an install folder. A background thread then stops any running copy,
 * extracts the payload, creates shortcuts and a per-user uninstall registry entry, and starts the
 * backend. Progress reaches the UI through UpdateUi and BeginInvoke. isRunning blocks a second
 * start, and isInstalled turns the action button into a launcher. Two static entry points serve
 * Program: RunHeadlessTestExtract reuses the payload reading and SmartExtractEntry without the UI,
 * and RunUninstall removes the shortcuts and registry entry, then schedules deletion of its own
 * folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using Microsoft.Win32;

namespace SetupStubLoginAuto
{
    public class SetupForm : Form
    {
        /// <summary>
        /// The ASCII marker that must fill the last eight bytes of the executable. Without it, no
        /// payload is read.
        /// </summary>
        private const string SfxMagic = "LA2026OK";

        private TextBox txtDir;
        private Button btnBrowse;
        private Button btnAction;
        private ProgressBar progressBar;
        private Label lblStatus;
        private CheckBox chkLaunchAfter;

        /// <summary>
        /// Set only when an install completes. From then on the action button launches the app
        /// instead of installing.
        /// </summary>
        private bool isInstalled = false;
        /// <summary>
        /// True from the install click until the worker posts success or failure. It is read and
        /// written only on the UI thread.
        /// </summary>
        private bool isRunning = false;

        public SetupForm()
        {
            this.Text = "Cài Đặt Phần Mềm — LoginAuto Pro v2.0.0 (Nam Phong Labs)";
            this.ClientSize = new Size(620, 405);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(248, 250, 252);
            this.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

            try
            {
                // The window takes the executable's own icon, and the default icon stays if
                // extraction fails.
                this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { }

            var panelHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = 104,
                BackColor = Color.FromArgb(15, 23, 42)
            };
            var lblBrand = new Label
            {
                Text = "👑 Bản quyền thuộc: Nam Phong Labs",
                ForeColor = Color.FromArgb(56, 189, 248),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(24, 14)
            };
            var lblTitle = new Label
            {
                Text = "CÀI ĐẶT LOGINAUTO PRO v2.0.0",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 15f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(22, 36)
            };
            var lblSub = new Label
            {
                Text = "Phát triển & Sở hữu độc quyền bởi Nam Phong Labs",
                ForeColor = Color.FromArgb(203, 213, 225),
                Font = new Font("Segoe UI", 9.2f, FontStyle.Regular),
                AutoSize = true,
                Location = new Point(24, 68)
            };
            panelHeader.Controls.AddRange(new Control[] { lblBrand, lblTitle, lblSub });
            this.Controls.Add(panelHeader);

            // Thư mục mặc định
            var lblDirInfo = new Label
            {
                Text = "Thư mục cài đặt cố định trên máy tính:",
                ForeColor = Color.FromArgb(30, 41, 59),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(24, 122)
            };
            this.Controls.Add(lblDirInfo);

            // The default is a per-user folder, which matches the uninstall entry written under
            // HKEY_CURRENT_USER.
            string defaultDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "LoginAuto Pro");

            txtDir = new TextBox
            {
                Text = defaultDir,
                Location = new Point(24, 148),
                Size = new Size(442, 28),
                Font = new Font("Segoe UI", 9.5f)
            };
            btnBrowse = new Button
            {
                Text = "Chọn thư mục...",
                Location = new Point(474, 146),
                Size = new Size(122, 30),
                BackColor = Color.White,
                FlatStyle = FlatStyle.System
            };
            btnBrowse.Click += OnBrowseClick;

            // Trạng thái
            lblStatus = new Label
            {
                Text = "Sẵn sàng cài đặt LoginAuto Pro v2.0.0 cố định vào máy tính của bạn.",
                ForeColor = Color.FromArgb(51, 65, 85),
                AutoSize = false,
                Location = new Point(24, 194),
                Size = new Size(572, 24)
            };
            progressBar = new ProgressBar
            {
                Location = new Point(24, 222),
                Size = new Size(572, 24),
                Minimum = 0,
                Maximum = 100,
                Value = 0
            };

            // Tùy chọn
            chkLaunchAfter = new CheckBox
            {
                Text = "Mở ngay LoginAuto Pro sau khi hoàn tất cài đặt",
                Checked = true,
                AutoSize = true,
                ForeColor = Color.FromArgb(15, 23, 42),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Location = new Point(24, 260)
            };

            // Nút hành động
            btnAction = new Button
            {
                Text = "BẮT ĐẦU CÀI ĐẶT",
                Location = new Point(24, 296),
                Size = new Size(572, 46),
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnAction.FlatAppearance.BorderSize = 0;
            btnAction.Click += OnActionClick;

            this.Controls.AddRange(new Control[] { txtDir, btnBrowse, lblStatus, progressBar, chkLaunchAfter, btnAction });

            // Footer
            var panelFooter = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 44,
                BackColor = Color.FromArgb(241, 245, 249)
            };
            var lblFooter = new Label
            {
                Text = "👑 Bản quyền thuộc: Nam Phong Labs   •   Phát triển & Sở hữu độc quyền bởi Nam Phong Labs",
                ForeColor = Color.FromArgb(71, 85, 105),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill
            };
            panelFooter.Controls.Add(lblFooter);
            this.Controls.Add(panelFooter);

            // Bring window to foreground
            this.Shown += (s, e) =>
            {
                // Setting TopMost and clearing it at once brings the window to the front when it
                // first shows, without keeping it always on top.
                this.TopMost = true;
                this.Activate();
                this.TopMost = false;
            };
        }

        private void OnBrowseClick(object sender, EventArgs e)
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                fbd.Description = "Chọn thư mục cài đặt phần mềm LoginAuto Pro:";
                fbd.SelectedPath = txtDir.Text;
                if (fbd.ShowDialog(this) == DialogResult.OK)
                {
                    if (!string.IsNullOrWhiteSpace(fbd.SelectedPath))
                    {
                        string chosen = fbd.SelectedPath.Trim();
                        // The program folder name is appended unless the path already ends with
                        // it. Choosing D:\Apps gives D:\Apps\LoginAuto Pro, and D:\Apps\LoginAuto
                        // Pro stays as it is.
                        if (!chosen.EndsWith("LoginAuto Pro", StringComparison.OrdinalIgnoreCase))
                        {
                            chosen = Path.Combine(chosen, "LoginAuto Pro");
                        }
                        txtDir.Text = chosen;
                    }
                }
            }
        }

        private void OnActionClick(object sender, EventArgs e)
        {
            // Clicks are ignored while the worker runs, even though the button is also disabled.
            if (isRunning) return;

            // Nếu đã cài đặt xong, nút chuyển thành Mở ứng dụng
            if (isInstalled)
            {
                // Ẩn Setup để không đè vào App
                this.Hide();
                // DoEvents lets the hide take effect before the app starts.
                Application.DoEvents();
                LaunchInstalledApp(txtDir.Text.Trim());
                this.Close();
                return;
            }

            string targetDir = txtDir.Text.Trim();
            if (string.IsNullOrEmpty(targetDir)) return;
            // A typed path gets the program folder appended as a browsed one does, because
            // uninstall deletes the whole install folder.
            if (!targetDir.EndsWith("LoginAuto Pro", StringComparison.OrdinalIgnoreCase))
            {
                targetDir = Path.Combine(targetDir, "LoginAuto Pro");
                txtDir.Text = targetDir;
            }

            // The controls are locked before the thread starts so the folder cannot change
            // mid-install. They are re-enabled only by the failure path.
            isRunning = true;
            txtDir.Enabled = false;
            btnBrowse.Enabled = false;
            btnAction.Enabled = false;
            btnAction.Text = "ĐANG CÀI ĐẶT... VUI LÒNG ĐỢI";

            // A background thread does not keep the process alive after the window closes.
            // targetDir is captured by value for the lambda.
            Thread worker = new Thread(() => RunInstallation(targetDir));
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Callable from the worker thread. It re-posts itself through BeginInvoke, which does not
        /// wait, and clamps the percentage, so 120 shows as 100 and -5 as 0.
        /// </summary>
        private void UpdateUi(int pct, string msg)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => UpdateUi(pct, msg)));
                return;
            }
            progressBar.Value = Math.Max(0, Math.Min(100, pct));
            lblStatus.Text = msg;
        }

        /// <summary>
        /// Stops a running instance before files are written or removed, in three steps whose
        /// failures are all swallowed. First it POSTs a shutdown request to local port 18950 with
        /// 800 ms timeouts. Next it force-kills whatever process listens on that port. Last it
        /// kills processes named LoginAutoPro other than this one. Both install and uninstall call
        /// it.
        /// </summary>
        public static void StopOldBackendBeforeInstall()
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:18950/api/system/shutdown");
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Timeout = 800;
                req.ReadWriteTimeout = 800;
                byte[] data = Encoding.UTF8.GetBytes("{}");
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream())
                {
                    s.Write(data, 0, data.Length);
                }
                // Getting the response completes the request, and the body is discarded. An error
                // status throws, and the catch below swallows it.
                using (var resp = req.GetResponse())
                {
                    // no body needed
                }
            }
            catch { }

            // Tắt tiến trình đang giữ cổng 18950 và mọi tiến trình LoginAutoPro
            try
            {
                ProcessStartInfo killStart = new ProcessStartInfo();
                killStart.FileName = "cmd.exe";
                // For each netstat line that is LISTENING and contains :18950, the fifth
                // whitespace token is the PID, which taskkill then force-ends. %a takes a single
                // percent sign because it runs under cmd /c, not in a batch file.
                killStart.Arguments =
                    "/c for /f \"tokens=5\" %a in ('netstat -ano ^| findstr \"LISTENING\" ^| findstr \":18950\"') do @taskkill /F /PID %a >nul 2>&1";
                killStart.CreateNoWindow = true;
                killStart.UseShellExecute = false;
                killStart.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process killProc = Process.Start(killStart))
                {
                    // Waits at most 2.5 seconds for the kill loop.
                    if (killProc != null) killProc.WaitForExit(2500);
                }
            }
            catch { }

            try
            {
                foreach (Process p in Process.GetProcessesByName("LoginAutoPro"))
                {
                    try
                    {
                        // Skips this process in case the running setup carries the same name.
                        if (p.Id != Process.GetCurrentProcess().Id)
                            p.Kill();
                    }
                    catch { }
                }
            }
            catch { }

            // A 350 ms pause gives the ended processes time to exit before files are touched.
            Thread.Sleep(350);
        }

        private static string ToWinPath(string fullPath)
        {
            // Paths of 245 characters or more get the \\?\ prefix, which lets file APIs go past
            // the classic path length limit. Shorter paths, and paths already prefixed, pass
            // unchanged.
            if (fullPath.Length >= 245 && !fullPath.StartsWith("\\\\?\\"))
            {
                return "\\\\?\\" + fullPath;
            }
            return fullPath;
        }

        /// <summary>
        /// Extracts one entry with overwrite. Under runtime/, an existing file whose length equals
        /// the entry's uncompressed length is left alone. When overwriting fails, the existing file
        /// is renamed to a .old_ backup and extraction is retried. RunInstallation deletes leftover
        /// backups at the top of the install folder before the next install.
        /// </summary>
        private static void SmartExtractEntry(ZipArchiveEntry entry, string destFullPath, string relNorm)
        {
            string longPath = ToWinPath(destFullPath);
            string parentDir = Path.GetDirectoryName(longPath);
            if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
            {
                Directory.CreateDirectory(parentDir);
            }

            bool isRuntime = relNorm.StartsWith("runtime/", StringComparison.OrdinalIgnoreCase);
            // Only the byte length is compared, so a changed runtime file of identical size is not
            // rewritten. Zero-length entries are always extracted.
            if (isRuntime && File.Exists(longPath) && entry.Length > 0)
            {
                try
                {
                    FileInfo fi = new FileInfo(longPath);
                    if (fi.Length == entry.Length)
                        return;
                }
                catch { }
            }

            try
            {
                entry.ExtractToFile(longPath, true);
            }
            catch (Exception)
            {
                if (File.Exists(longPath))
                {
                    // The tick-count suffix gives distinct backup names, such as
                    // python.dll.old_123456.
                    string backupName = longPath + ".old_" + Environment.TickCount.ToString();
                    try
                    {
                        File.Move(longPath, backupName);
                        entry.ExtractToFile(longPath, true);
                        return;
                    }
                    catch
                    {
                        // If the retry also fails, the old file is moved back, so runtime files,
                        // .exe and .dll are left as they are and the install continues. Any other
                        // file rethrows and aborts the install.
                        try
                        {
                            if (File.Exists(backupName))
                            {
                                File.Delete(longPath);
                                File.Move(backupName, longPath);
                            }
                        }
                        catch { }
                        if (isRuntime ||
                            relNorm.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                            relNorm.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }
                    }
                }
                // Rethrows the original error when no file was in the way. This aborts
                // RunInstallation into its catch.
                throw;
            }
        }

        /// <summary>
        /// Runs on the worker thread. Progress goes 5% while preparing, 8–92% during extraction,
        /// 95% for shortcuts, and 100% on completion. Any exception inside the try reaches the
        /// catch, which restores the controls and shows the message.
        /// </summary>
        private void RunInstallation(string installDir)
        {
            try
            {
                UpdateUi(5, "Đang chuẩn bị môi trường cài đặt... (5%)");
                StopOldBackendBeforeInstall();

                string exePath = Application.ExecutablePath;
                byte[] footerBuf = new byte[16];
                using (var fs = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long fileLen = fs.Length;
                    if (fileLen < 4128)
                        throw new InvalidDataException("Bộ cài đặt không hợp lệ.");

                    fs.Seek(fileLen - 16L, SeekOrigin.Begin);
                    int read = fs.Read(footerBuf, 0, 16);
                    // The last 16 bytes are a footer: bytes 0-7 hold the payload start offset as a
                    // UInt64 (read in machine byte order) and bytes 8-15 the ASCII marker. With a
                    // 10,000,000-byte file and offset 9,000,000, the zip is 10,000,000 - 16 -
                    // 9,000,000 = 999,984 bytes.
                    if (read != 16 || Encoding.ASCII.GetString(footerBuf, 8, 8) != SfxMagic)
                        throw new InvalidDataException("Không tìm thấy gói dữ liệu nén LA2026OK trong bộ cài.");

                    ulong offset = BitConverter.ToUInt64(footerBuf, 0);
                    long zipSize = fileLen - 16L - (long)offset;
                    // The offset must be at least 4096 and the zip larger than 1024 bytes. An
                    // offset past the footer makes zipSize negative and fails too.
                    if (offset < 4096 || zipSize <= 1024)
                        throw new InvalidDataException("Cấu trúc gói nén bên trong bộ cài không hợp lệ.");

                    // Creating an existing folder is harmless. The folder must exist before the
                    // backup cleanup and extraction.
                    Directory.CreateDirectory(ToWinPath(installDir));

                    // Dọn dẹp tàn dư *.old_* trước khi cài để tránh file bị khóa ảo
                    try
                    {
                        // Only the folder's top level is searched for backups.
                        foreach (string oldFile in Directory.GetFiles(installDir, "*.old_*", SearchOption.TopDirectoryOnly))
                        {
                            try { File.Delete(oldFile); } catch { }
                        }
                    }
                    catch { }

                    fs.Seek((long)offset, SeekOrigin.Begin);
                    // The whole payload is read into memory so that ZipArchive gets a seekable
                    // stream. If the file ends early, the loop stops and only the bytes read are
                    // used.
                    byte[] buffer = new byte[zipSize];
                    int totalRead = 0;
                    while (totalRead < buffer.Length)
                    {
                        int r = fs.Read(buffer, totalRead, buffer.Length - totalRead);
                        if (r <= 0) break;
                        totalRead += r;
                    }

                    using (MemoryStream ms = new MemoryStream(buffer, 0, totalRead, false))
                    {
                        using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Read))
                        {
                            // The floor of 1 keeps the percentage formula from dividing by zero on
                            // an empty archive.
                            int totalEntries = Math.Max(1, archive.Entries.Count);
                            int entryIndex = 0;
                            foreach (var entry in archive.Entries)
                            {
                                entryIndex++;
                                // Backslashes are normalised and leading slashes stripped, so
                                // "/runtime\python\a" becomes "runtime/python/a".
                                // SmartExtractEntry relies on this form for its runtime/ test.
                                string rel = entry.FullName.Replace('\\', '/').TrimStart('/');
                                if (string.IsNullOrEmpty(rel)) continue;

                                string destFull = Path.GetFullPath(Path.Combine(installDir, rel.Replace('/', Path.DirectorySeparatorChar)));
                                string safeBase = Path.GetFullPath(installDir);
                                // Entries whose resolved path does not begin with the install
                                // folder's full path, such as names climbing out with "..", are
                                // skipped.
                                if (!destFull.StartsWith(safeBase, StringComparison.OrdinalIgnoreCase)) continue;

                                // Directory entries have an empty Name and a trailing slash.
                                if (string.IsNullOrEmpty(entry.Name) && entry.FullName.EndsWith("/"))
                                {
                                    Directory.CreateDirectory(ToWinPath(destFull));
                                }
                                else
                                {
                                    SmartExtractEntry(entry, destFull, rel);
                                }

                                // Progress is reported on every tenth entry and on the last. With
                                // 200 entries, entry 100 gives 8 + 100*84/200 = 50%, and entry 200
                                // gives 92%.
                                if (entryIndex % 10 == 0 || entryIndex == totalEntries)
                                {
                                    int pct = 8 + (int)((entryIndex * 84.0) / totalEntries);
                                    UpdateUi(pct, "Đang cài đặt LoginAuto Pro v2.0.0... (" + pct + "%)");
                                }
                            }
                        }
                    }
                }

                UpdateUi(95, "Đang tạo biểu tượng Desktop & hoàn tất hệ thống... (95%)");
                // Runs after extraction because it checks for the icon and the uninstaller inside
                // the install folder.
                CreateShortcutsAndRegistry(installDir);
                PrewarmBackend(installDir);

                // Success is posted to the UI thread. Setting isInstalled here turns the button
                // into a launcher for a later click.
                this.BeginInvoke(new Action(() =>
                {
                    isRunning = false;
                    isInstalled = true;
                    progressBar.Value = 100;
                    lblStatus.Text = "✓ Đã cài đặt thành công LoginAuto Pro v2.0.0!";
                    lblStatus.ForeColor = Color.FromArgb(5, 150, 105);
                    btnAction.Enabled = true;
                    btnAction.BackColor = Color.FromArgb(5, 150, 105);
                    btnAction.Text = "✓ HOÀN TẤT & MỞ PHẦN MỀM";

                    // When the box is unchecked, the window stays open until the user clicks the
                    // button, which launches the app through OnActionClick.
                    if (chkLaunchAfter.Checked)
                    {
                        this.Hide();
                        Application.DoEvents();
                        LaunchInstalledApp(installDir);
                        this.Close();
                    }
                }));
            }
            catch (Exception ex)
            {
                // isInstalled stays false, so the next click repeats the whole install, including
                // stopping the backend.
                this.BeginInvoke(new Action(() =>
                {
                    isRunning = false;
                    txtDir.Enabled = true;
                    btnBrowse.Enabled = true;
                    btnAction.Enabled = true;
                    btnAction.Text = "THỬ LẠI CÀI ĐẶT";
                    lblStatus.ForeColor = Color.FromArgb(220, 38, 38);
                    lblStatus.Text = "Lỗi cài đặt: " + ex.Message;
                    MessageBox.Show(this, "Chi tiết lỗi: " + ex.Message, "Cài đặt LoginAuto Pro",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }));
            }
        }

        /// <summary>
        /// Prefers pythonw.exe and falls back to python.exe, and does nothing if the interpreter or
        /// the script is missing. -B and PYTHONDONTWRITEBYTECODE stop .pyc writing, and the other
        /// two variables force UTF-8. The port is passed both as an argument and in the
        /// environment. The process is not waited on.
        /// </summary>
        private static void PrewarmBackend(string installDir)
        {
            try
            {
                string pyw = Path.Combine(installDir, "runtime", "python", "pythonw.exe");
                string py = Path.Combine(installDir, "runtime", "python", "python.exe");
                string backend = Path.Combine(installDir, "loginauto_pro_app.py");
                string pythonExe = File.Exists(pyw) ? pyw : py;
                if (!File.Exists(pythonExe) || !File.Exists(backend))
                    return;

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = pythonExe;
                psi.Arguments = "-B \"" + backend + "\" --port 18950 --no-window";
                psi.WorkingDirectory = installDir;
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.EnvironmentVariables["LOGINAUTO_PORT"] = "18950";
                psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
                psi.EnvironmentVariables["PYTHONUTF8"] = "1";
                psi.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"] = "1";
                Process.Start(psi);
            }
            catch { }
        }

        private static void CreateShortcutFile(string lnkPath, string targetExe, string workingDir, string iconPath)
        {
            // Uses late-bound COM through the WScript.Shell ProgID, so no interop assembly is
            // referenced. It returns quietly if that ProgID is not registered. Other COM errors
            // reach the caller's catch.
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;

            object shell = Activator.CreateInstance(shellType);
            object shortcut = shellType.InvokeMember("CreateShortcut",
                BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
            Type shortcutType = shortcut.GetType();

            shortcutType.InvokeMember("TargetPath",
                BindingFlags.SetProperty, null, shortcut, new object[] { targetExe });
            shortcutType.InvokeMember("WorkingDirectory",
                BindingFlags.SetProperty, null, shortcut, new object[] { workingDir });

            // The icon is set only when the file exists, so otherwise the shortcut shows the
            // target's own icon.
            if (File.Exists(iconPath))
            {
                shortcutType.InvokeMember("IconLocation",
                    BindingFlags.SetProperty, null, shortcut, new object[] { iconPath });
            }
            shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
        }

        private static void CreateShortcutsAndRegistry(string installDir)
        {
            string exePath = Path.Combine(installDir, "LoginAutoPro.exe");
            string icoPath = Path.Combine(installDir, "loginauto.ico");
            string uninstPath = Path.Combine(installDir, "Uninstall_LoginAuto_Pro.exe");

            // Biểu tượng Desktop
            try
            {
                // Both shortcuts share one try, so a desktop failure also skips the Start menu
                // shortcut.
                string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (!string.IsNullOrEmpty(desktopDir))
                {
                    string lnk = Path.Combine(desktopDir, "LoginAuto Pro.lnk");
                    CreateShortcutFile(lnk, exePath, installDir, icoPath);
                }

                string startMenuPrograms = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                string programsDir = Path.Combine(startMenuPrograms, "LoginAuto Pro");
                Directory.CreateDirectory(programsDir);
                string startLnk = Path.Combine(programsDir, "LoginAuto Pro.lnk");
                CreateShortcutFile(startLnk, exePath, installDir, icoPath);
            }
            catch { }

            // Control Panel & Settings
            try
            {
                // A key under the per-user Uninstall path lists the program among installed apps
                // for this user. The uninstall strings are written only when the uninstaller file
                // exists. The quiet string adds /S, which Program reads as silent. NoModify and
                // NoRepair set to DWORD 1 hide those actions.
                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\LoginAutoPro"))
                {
                    if (rk != null)
                    {
                        rk.SetValue("DisplayName", "LoginAuto Pro — Nam Phong Labs");
                        rk.SetValue("DisplayVersion", "2.0.0");
                        rk.SetValue("Publisher", "Nam Phong Labs");
                        rk.SetValue("InstallLocation", installDir);
                        rk.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                        if (File.Exists(icoPath))
                            rk.SetValue("DisplayIcon", icoPath);

                        if (File.Exists(uninstPath))
                        {
                            rk.SetValue("UninstallString", "\"" + uninstPath + "\"");
                            rk.SetValue("QuietUninstallString", "\"" + uninstPath + "\" /S");
                        }
                        rk.SetValue("NoModify", 1, RegistryValueKind.DWord);
                        rk.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    }
                }
            }
            catch { }
        }

        private static void LaunchInstalledApp(string installDir)
        {
            try
            {
                // Starts the main executable with the install folder as its working directory. A
                // missing file or a start failure does nothing.
                string exe = Path.Combine(installDir, "LoginAutoPro.exe");
                if (File.Exists(exe))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exe,
                        WorkingDirectory = installDir,
                        UseShellExecute = false
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Extracts the payload without a UI, stopping old processes, cleaning backups, shortcuts
        /// or the registry. It returns 2 when the footer marker is absent and 0 after extraction.
        /// Other exceptions leave Main.
        /// </summary>
        public static int RunHeadlessTestExtract(string installDir)
        {
            string exePath = Application.ExecutablePath;
            byte[] footerBuf = new byte[16];
            using (var fs = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long fileLen = fs.Length;
                fs.Seek(fileLen - 16L, SeekOrigin.Begin);
                int read = fs.Read(footerBuf, 0, 16);
                if (read != 16 || Encoding.ASCII.GetString(footerBuf, 8, 8) != SfxMagic)
                    return 2;

                ulong offset = BitConverter.ToUInt64(footerBuf, 0);
                long zipSize = fileLen - 16L - (long)offset;

                Directory.CreateDirectory(ToWinPath(installDir));

                fs.Seek((long)offset, SeekOrigin.Begin);
                byte[] buffer = new byte[zipSize];
                int totalRead = 0;
                while (totalRead < buffer.Length)
                {
                    int r = fs.Read(buffer, totalRead, buffer.Length - totalRead);
                    if (r <= 0) break;
                    totalRead += r;
                }

                using (MemoryStream ms = new MemoryStream(buffer, 0, totalRead, false))
                using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Read))
                {
                    foreach (var entry in archive.Entries)
                    {
                        string rel = entry.FullName.Replace('\\', '/').TrimStart('/');
                        if (string.IsNullOrEmpty(rel)) continue;
                        string destFull = Path.GetFullPath(Path.Combine(installDir, rel.Replace('/', Path.DirectorySeparatorChar)));
                        string safeBase = Path.GetFullPath(installDir);
                        if (!destFull.StartsWith(safeBase, StringComparison.OrdinalIgnoreCase)) continue;

                        if (string.IsNullOrEmpty(entry.Name) && entry.FullName.EndsWith("/"))
                            Directory.CreateDirectory(ToWinPath(destFull));
                        else
                            SmartExtractEntry(entry, destFull, rel);
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Asks for confirmation unless silent, then stops the backend. Shortcuts, the Start menu
        /// folder and the registry key are removed in one try, so an early failure skips the later
        /// steps. Passing false keeps DeleteSubKeyTree from throwing when the key is missing. The
        /// folder holding this executable is then removed by a separate cmd process after a
        /// two-second wait.
        /// </summary>
        public static void RunUninstall(bool silent)
        {
            if (!silent)
            {
                DialogResult r = MessageBox.Show(
                    "Bạn có chắc chắn muốn gỡ cài đặt phần mềm LoginAuto Pro khỏi máy tính này?",
                    "Gỡ Cài Đặt LoginAuto Pro",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (r != DialogResult.Yes) return;
            }

            StopOldBackendBeforeInstall();

            try
            {
                string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string lnk = Path.Combine(desktopDir, "LoginAuto Pro.lnk");
                if (File.Exists(lnk)) File.Delete(lnk);

                string startMenuPrograms = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                string programsDir = Path.Combine(startMenuPrograms, "LoginAuto Pro");
                if (Directory.Exists(programsDir)) Directory.Delete(programsDir, true);

                Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\LoginAutoPro", false);
            }
            catch { }

            // The trailing separator is trimmed from the base directory before it is quoted on the
            // command line.
            string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "cmd.exe";
                psi.Arguments = "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"%LOGINAUTO_UNINSTALL_DIR%\"";
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                // The folder path travels in an environment variable that cmd expands, instead of
                // being spliced into the argument text.
                psi.EnvironmentVariables["LOGINAUTO_UNINSTALL_DIR"] = dir;
                Process.Start(psi);
            }
            catch { }

            if (!silent)
            {
                // This message is shown without waiting for the folder removal, which the cmd
                // process does on its own.
                MessageBox.Show("Đã gỡ cài đặt LoginAuto Pro khỏi máy tính.", "LoginAuto Pro",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
