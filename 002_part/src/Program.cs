// Program start: DorrobexOnlineLauncher.exe [--preview] [--render=<png>] [--register] [--editor-pipe=<name> --editor-pid=<n>].
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Dorrobex.LauncherBridge;

namespace Talmelix.DorrobexLauncher
{
    static class Program
    {
        /// <summary>
        /// Marking the process DPI-aware before any window is created keeps Windows from
        /// bitmap-scaling the form on high-DPI displays.
        /// </summary>
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

        [STAThread]
        static int Main(string[] args)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) SetProcessDPIAware();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Exceptions on the UI thread go to the ThreadException handler instead of ending the
            // program. IOException and InvalidDataException messages are shown as they are.
            // WebException gets a connectivity hint, and anything else gets a generic message. The
            // full exception goes to stderr.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => { Console.Error.WriteLine(e.Exception); MessageBox.Show(e.Exception is IOException || e.Exception is InvalidDataException ? e.Exception.Message : e.Exception is System.Net.WebException ? "Sunucuya ulaşılamadı. İnternetini kontrol edip yeniden dene." : "İşlem tamamlanamadı. Lütfen tekrar dene.", "DORROBEX ONLINE", MessageBoxButtons.OK, MessageBoxIcon.Warning); };
            string render = DorrobexLauncherWireR35.Argument(args, "--render");
            // --render implies preview mode.
            bool preview = Array.IndexOf(args, "--preview") >= 0 || render != null;
            bool register = Array.IndexOf(args, "--register") >= 0;
            string editorPipe = DorrobexLauncherWireR35.Argument(args, "--editor-pipe");
            int editorPid = 0;
            try
            {
                // The Editor arguments are all-or-nothing: a pipe name needs a valid name and a
                // positive integer --editor-pid. --editor-pid alone is ignored.
                if (editorPipe != null && (!DorrobexLauncherWireR35.ValidName(editorPipe) || !int.TryParse(DorrobexLauncherWireR35.Argument(args, "--editor-pid"), out editorPid) || editorPid <= 0))
                    throw new InvalidDataException("Unity Editor bağlantı bilgisi geçersiz.");
                // Config is looked up beside the executable, not in the working directory.
                LauncherConfig config = LauncherConfig.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.json"));
                Application.Run(new LauncherForm(config, preview, editorPipe, editorPid, render == null ? null : Path.GetFullPath(render), register));
                return 0;
            }
            catch (Exception caught) when (caught is IOException || caught is InvalidDataException)
            {
                Console.Error.WriteLine(caught.Message);
                if (render == null) MessageBox.Show(caught.Message, "DORROBEX ONLINE", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
