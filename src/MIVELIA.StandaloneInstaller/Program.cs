/*
 * Entry point that either installs silently from command-line switches or shows MainForm. Switches
 * are matched case-insensitively. A language that UiLanguage does not offer is dropped to null.
 * Silent mode skips the window entirely and reports the result as an exit code: 2 when a copy is
 * running from the target, 1 on any exception (with the message on stderr), and 0 on success.
 */
using System;
using System.Windows.Forms;

namespace MIVELIA.StandaloneInstaller
{
    static class Program
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiFlag);

        [System.Runtime.InteropServices.DllImport("shcore.dll")]
        private static extern int SetProcessDpiAwareness(int value);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// Tries three DPI-awareness calls from newest to oldest API and stops at the first that
        /// reports success. Exceptions, such as an entry point missing on older Windows, are
        /// swallowed so the next call is tried.
        /// </summary>
        private static void EnableHighDpi()
        {
            try { if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return; }
            catch { }
            try { if (SetProcessDpiAwareness(2) == 0) return; }
            catch { }
            try { SetProcessDPIAware(); }
            catch { }
        }

        [STAThread]
        static int Main(string[] args)
        {
            bool isSilentMode = false;
            bool createShortcuts = true;
            string customTarget = null;
            string language = null;

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                string lower = arg.ToLowerInvariant();

                if (lower == "/s" || lower == "/silent" || lower == "-s" || lower == "--silent" || lower == "/q" || lower == "-q")
                    isSilentMode = true;
                else if (lower == "/noshortcut" || lower == "--noshortcut")
                    createShortcuts = false;
                else if (lower == "/norun" || lower == "--norun")
                    continue;
                else if (lower.StartsWith("/target:") || lower.StartsWith("-target:"))
                    customTarget = arg.Substring(8).Trim('"');
                else if (lower == "/target" || lower == "-target")
                {
                    // The spaced form takes the next argument and skips past it. A trailing
                    // /target with nothing after it is ignored.
                    if (i + 1 < args.Length) customTarget = args[++i].Trim('"');
                }
                else if (lower.StartsWith("/lang:") || lower.StartsWith("-lang:"))
                    language = arg.Substring(6).Trim('"').Trim();
            }
            if (language != null && !UiLanguage.IsOption(language))
            {
                language = null;
            }

            if (isSilentMode)
            {
                InstallerEngine.IsSilentMode = true;
                try
                {
                    // An empty or missing target falls back to Config.DefaultTarget.
                    string target = string.IsNullOrEmpty(customTarget) ? Config.DefaultTarget : customTarget;
                    if (InstallerEngine.RunningCopies(target).Count > 0)
                    {
                        return 2;
                    }
                    // Progress reports are discarded in silent mode.
                    InstallerEngine.Install(target, createShortcuts, language, (int p, string s) => { });
                    return 0;
                }
                catch (Exception ex)
                {
                    try { Console.Error.WriteLine(ex.Message); } catch { }
                    return 1;
                }
            }
            else
            {
                // Awareness is set before any window exists, so the DPI that MainForm reads
                // reflects the real display scale.
                EnableHighDpi();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
                return 0;
            }
        }
    }
}
