/*
 * Installs the app from a zip embedded in the installer assembly into a target folder, then
 * records and configures what it installed. Install extracts every entry under the folder root,
 * moving locked files aside when they can't be overwritten, deletes those leftovers, writes
 * mivelia.bundle.json, optionally creates shortcuts and finally stores the interface language
 * through UiLanguage. Progress goes to the caller's callback at 3, 3–88 during extraction, then
 * 90, 94, 97 and 100. Callers set OwnerWindow and IsSilentMode before Install; together they
 * decide whether a locked file prompts the user or throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MIVELIA.StandaloneInstaller
{
    internal class InstallerEngine
    {
        /// <summary>
        /// Percent runs from 0 to 100; statusText is a Vietnamese message meant for display.
        /// </summary>
        public delegate void ProgressCallback(int percent, string statusText);

        /// <summary>
        /// When this is a Control, the locked-file dialog is marshalled onto its UI thread; when it
        /// is null, a locked file aborts the install.
        /// </summary>
        public static IWin32Window OwnerWindow;
        /// <summary>
        /// True makes a locked file throw at once instead of asking Retry/Abort/Ignore.
        /// </summary>
        public static bool IsSilentMode = false;

        // Cảnh báo nếu đặt ngôn ngữ giao diện mà không được (prefs còn khóa / ghi lỗi)
        public static string LanguageWarning;

        // Danh sách tiến trình app đang chạy từ thư mục cài (cài ghi đè được khi không có).
        public static List<Process> RunningCopies(string targetDir)
        {
            var running = new List<Process>();
            // Only processes whose main module has exactly this full path count, so copies run
            // from another folder don't block an install here.
            string exeAbs = Path.GetFullPath(Path.Combine(targetDir, Config.Exe));
            // Process names omit the extension, so the lookup uses the exe name without ".exe".
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Config.Exe)))
            {
                try
                {
                    // Accessing MainModule can throw for processes that have exited or are
                    // inaccessible. Such processes are skipped and not counted. The caller owns
                    // the returned Process objects; the others are disposed here.
                    if (string.Equals(Path.GetFullPath(p.MainModule.FileName), exeAbs, StringComparison.OrdinalIgnoreCase))
                        running.Add(p);
                    else
                        p.Dispose();
                }
                catch { p.Dispose(); /* quyền từ tiến trình khác / đã thoát */ }
            }
            // Callers own the returned processes and must dispose them; an empty list means
            // nothing blocks overwriting.
            return running;
        }

        /// <summary>
        /// Steps run in a fixed order: extract, remove ".old_" leftovers, write metadata, create
        /// shortcuts, set language. Any exception from extraction or metadata stops the install,
        /// while shortcut and language failures don't.
        /// </summary>
        public static void Install(string targetDir, bool shortcuts, string language, ProgressCallback onProgress)
        {
            if (string.IsNullOrEmpty(targetDir)) targetDir = Config.DefaultTarget;
            // Normalising first makes the root prefix check below compare like with like.
            targetDir = Path.GetFullPath(targetDir);
            Directory.CreateDirectory(targetDir);

            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream zipStream = asm.GetManifestResourceStream("payload.zip"))
            {
                // A null stream means the resource named "payload.zip" is not embedded in this
                // assembly.
                if (zipStream == null) throw new InvalidOperationException("Không tìm thấy gói dữ liệu cài đặt payload.zip bên trong bộ cài!");

                using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
                {
                    // Directory entries count toward the total too, so the percentage can stop a
                    // little short of 88.
                    int totalEntries = archive.Entries.Count;
                    int currentEntry = 0;
                    if (onProgress != null) onProgress(3, "Đang chuẩn bị trích xuất tệp...");

                    // The trailing separator stops C:\App from accepting C:\AppX\... as inside the
                    // root.
                    string root = targetDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        currentEntry++;
                        // Zip paths use forward slashes; they are turned into Windows separators
                        // before combining.
                        string entryPath = entry.FullName.Replace('/', '\\');
                        // GetFullPath resolves any ".." segments, so the prefix check that follows
                        // sees the real destination.
                        string destPath = Path.GetFullPath(Path.Combine(targetDir, entryPath));

                        // Bắt lỗi Zip Slip Path Traversal (ngăn ghi file ra ngoài thư mục cài)
                        if (!destPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Gói cài đặt có đường dẫn không hợp lệ: " + entry.FullName);

                        // Entries whose FullName ends in a slash have an empty Name and are
                        // treated as directories.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(destPath);
                        }
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                            // Example: with 10 entries, entry 5 reports 3 + 0.5 × 85 = 45.5,
                            // truncated to 45; the last entry reports 88.
                            if (onProgress != null) onProgress((int)(3 + ((double)currentEntry / totalEntries * 85)), "Đang trích xuất: " + entry.FullName);
                            ExtractWithShadowRename(entry, destPath);
                        }
                    }
                }
            }

            // This also removes files moved aside during this run, unless they are still locked.
            CleanOldFiles(targetDir);

            if (onProgress != null) onProgress(90, "Đang ghi thông tin cài đặt...");
            // The JSON is assembled by hand, and every value passes through Json; "o" gives a
            // round-trip ISO 8601 UTC timestamp.
            string metadata = "{\r\n" +
                "  \"" + "AppCode" + "\": " + Json(Config.AppCode) + ",\r\n" +
                "  \"" + "BundleFolderName" + "\": " + Json(Config.AppName) + ",\r\n" +
                "  \"" + "Version" + "\": " + Json(Config.AppVersion) + ",\r\n" +
                "  \"" + "InstalledAtUtc" + "\": " + Json(DateTime.UtcNow.ToString("o")) + ",\r\n" +
                "  \"" + "Sha256" + "\": " + Json(Config.PayloadSha256) + ",\r\n" +
                "  \"" + "MainCommand" + "\": " + Json(Config.AppCode) + ",\r\n" +
                "  \"" + "InstalledBy" + "\": " + Json("LorviDex.exe (MIVELIA Standalone Setup)") + "\r\n" +
                "}";
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(Path.Combine(targetDir, "mivelia.bundle.json"), metadata, new UTF8Encoding(false));

            if (shortcuts)
            {
                if (onProgress != null) onProgress(94, "Đang tạo lối tắt Desktop và Start Menu...");
                // The list of created links is ignored; a shortcut that fails is skipped without
                // notice.
                CreateShortcuts(targetDir);
            }

            // Ngôn ngữ giao diện: ghi cùng lúc với cài đặt (ứng dụng đọc ngay lần mở đầu)
            if (UiLanguage.Enabled)
            {
                string current = UiLanguage.ReadCurrent(targetDir); // null = chưa có / không đọc được
                // Chỉ ghi khi cần đổi; chưa có thì đặt mặc định "vi"
                string code = !string.IsNullOrEmpty(language) ? language : (current == null ? Config.LangDefault : null);
                // The comparison ignores case, so "VI" against a stored "vi" causes no write.
                if (!string.IsNullOrEmpty(code) && !string.Equals(code, current, StringComparison.OrdinalIgnoreCase))
                {
                    if (onProgress != null) onProgress(97, "Đang đặt ngôn ngữ giao diện...");
                    bool applied;
                    // An exception from Apply counts as a failed write and only sets
                    // LanguageWarning.
                    try { applied = UiLanguage.Apply(targetDir, code); }
                    catch { applied = false; }
                    if (!applied)
                        LanguageWarning = "Không ghi được ngôn ngữ giao diện; đổi trong ứng dụng ở " + Config.LangHint + ".";
                }
            }

            if (onProgress != null) onProgress(100, "Cài đặt hoàn tất.");
        }

        private static string Json(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20) sb.AppendFormat("\\u{0:x4}", (int)c);
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Returns the .lnk paths that were saved. Each folder is tried on its own, so one failure
        /// does not stop the other.
        /// </summary>
        public static List<string> CreateShortcuts(string targetDir)
        {
            List<string> created = new List<string>();
            string exe = Path.Combine(targetDir, Config.Exe);
            string name = Config.ShortcutName;
            // Characters that are not allowed in file names become underscores.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');

            List<string> linkDirs = new List<string>();
            linkDirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "MIVELIA")); // Start Menu > MIVELIA

            linkDirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));             // Desktop
            foreach (string dir in linkDirs)
            {
                // GetFolderPath can return an empty string when a folder is unavailable.
                if (string.IsNullOrEmpty(dir)) continue;
                try
                {
                    Directory.CreateDirectory(dir);
                    string linkPath = Path.Combine(dir, name + ".lnk");
                    IShellLinkW shellLink = (IShellLinkW)new ShellLinkCoClass();
                    try
                    {
                        shellLink.SetPath(exe);
                        shellLink.SetWorkingDirectory(targetDir);
                        shellLink.SetIconLocation(exe, 0);
                        shellLink.SetDescription(Config.Description);
                        ((System.Runtime.InteropServices.ComTypes.IPersistFile)shellLink).Save(linkPath, true);
                    }
                    finally { Marshal.FinalReleaseComObject(shellLink); }
                    // A path is added only after Save returns without an exception.
                    created.Add(linkPath);
                }
                catch { /* bỏ qua lỗi tạo lối tắt */ }
            }
            return created;
        }

        private static void ExtractWithShadowRename(ZipArchiveEntry entry, string destPath)
        {
            while (true)
            {
                try
                {
                    // ExtractToFile cannot overwrite a read-only file, so that attribute is
                    // cleared first.
                    if (File.Exists(destPath))
                    {
                        FileAttributes attrs = File.GetAttributes(destPath);
                        if ((attrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                            File.SetAttributes(destPath, attrs & ~FileAttributes.ReadOnly);
                    }
                    entry.ExtractToFile(destPath, true);
                    return; // Giải nén thành công
                }
                catch (Exception ex)
                {
                    // Thử Shadow rename: đổi tên file cũ đang bị khóa để giải phóng slot tên cho file mới
                    try
                    {
                        // The name has the form destPath + ".old_" + local time + "_" + 4 hex
                        // characters, which CleanOldFiles later matches with "*.old_*".
                        string oldPath = destPath + ".old_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 4);
                        // If this rename succeeds, the new file takes the original name while the
                        // old one stays under its new name.
                        File.Move(destPath, oldPath);

                        // Giải nén file mới vào tên cũ
                        entry.ExtractToFile(destPath, true);
                        return; // Thành công
                    }
                    catch
                    {
                        // Nếu rename cũng thất bại (tệp đang chạy chiếm rename lock / quyền)
                        // Hỏi user bằng hộp thoại Retry / Abort / Ignore
                        if (IsSilentMode || OwnerWindow == null)
                            throw new IOException("Không ghi được tệp đang bị khóa: " + destPath + " - " + ex.Message);

                        DialogResult choice = DialogResult.Abort;
                        string msg = string.Format("Tệp sau đang bị {0} hoặc một chương trình khác khóa:\n\n{1}\n\nĐóng {0} rồi bấm 'Retry' để thử lại, hoặc 'Ignore' để bỏ qua tệp này.", Config.AppName, Path.GetFileName(destPath));

                        // Install may run on a worker thread; Invoke runs the dialog on the
                        // owner's thread and waits for the answer.
                        var owner = OwnerWindow as Control;
                        MethodInvoker mi = new MethodInvoker(() => {
                            choice = MessageBox.Show(OwnerWindow, msg, "Tệp đang bị khóa", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Warning);
                        });
                        if (owner != null && owner.InvokeRequired) owner.Invoke(mi); else mi();

                        if (choice == DialogResult.Retry)
                        {
                            // Waits briefly before the next attempt, which begins again from the
                            // read-only check.
                            Thread.Sleep(500);
                            continue; // Thử lại vòng while
                        }
                        // Ignore leaves the existing file in place, and extraction goes on with
                        // the next entry.
                        if (choice == DialogResult.Ignore) return;
                        throw new Exception("Cài đặt bị hủy do tệp bị khóa: " + destPath);
                    }
                }
            }
        }

        /// <summary>
        /// Searches the whole tree and swallows every error, including failures of the search
        /// itself.
        /// </summary>
        private static void CleanOldFiles(string dir)
        {
            try
            {
                foreach (string oldFile in Directory.GetFiles(dir, "*.old_*", SearchOption.AllDirectories))
                {
                    try { File.Delete(oldFile); }
                    catch { /* bỏ qua nếu vẫn bị khóa */ }
                }
            }
            catch { }
        }
    }
}
