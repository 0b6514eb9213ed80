/*
 * Starts the application. Two command-line switches run a test or a measurement and return its
 * result as the exit code; otherwise a single-instance guard decides whether the main window
 * opens. The guard is held for the whole Application.Run. Logging hooks, config loading and the
 * choice between desktop and dedicated-host mode all happen before MainForm is created.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace BelreTo
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Runs before the switch checks, so the test modes get the directories too.
            AppStorage.EnsureDirectories();
            if(args.Length>0&&string.Equals(args[0],"--self-test",StringComparison.OrdinalIgnoreCase))
            {
                // A second argument overrides the report path; otherwise the report is written
                // next to the executable.
                string reportPath=args.Length>1?args[1]:Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"self-test-report.txt");
                return SelfTests.Run(reportPath);
            }
            if(args.Length>0&&string.Equals(args[0],"--lan-performance",StringComparison.OrdinalIgnoreCase))
            {
                string reportPath=args.Length>1?args[1]:Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"lan-performance.txt");
                return LanViewerPerformance.Run(reportPath);
            }
            using(AppInstanceGuard guard=new AppInstanceGuard())
            {
                Application.EnableVisualStyles();
                // Must run before any window is created, including the message box shown when
                // another instance holds the guard.
                Application.SetCompatibleTextRenderingDefault(false);
                if(!guard.Acquired)
                {
                    WfMessageBox.Show("SELVILOR External Map läuft bereits. Öffne die laufende App im Tray. Für einen Versionswechsel beende sie dort vollständig über „Beenden“, bevor du die neue Version startest.","SELVILOR External Map",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);
                    return 0;
                }
                // The performance switch may appear at any argument position.
                AppLog.PerformanceEnabled=Array.Exists(args,a=>string.Equals(a,"--performance-test",StringComparison.OrdinalIgnoreCase));
                AppLog.StartPerformanceSession();
                // UI-thread exceptions go to the handler below, which logs them and informs the
                // user without ending the process; exceptions on other threads are only logged.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException+=(sender,e)=>
                {
                    AppLog.Write("Unerwarteter UI-Fehler: "+e.Exception);
                    WfMessageBox.Show(UiText.Get("unexpectedError"),"SELVILOR External Map",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
                };
                AppDomain.CurrentDomain.UnhandledException+=(sender,e)=>
                {
                    AppLog.Write("Unerwarteter Fehler: "+e.ExceptionObject);
                };
                AppConfig config=AppConfig.Load();
                bool dediHostArgument=Array.Exists(args,a=>string.Equals(a,"--dedi-host",StringComparison.OrdinalIgnoreCase));
                bool dediHost=dediHostArgument||config.HostMode=="DediHost";
                // The switch also enables the LAN viewer in the loaded config, while HostMode
                // alone does not.
                if(dediHostArgument)config.LanViewerEnabled=true;
                AppLog.Write("Anwendung gestartet · Modus: "+(dediHost?"Dedi Host":"Desktop")+(AppLog.PerformanceEnabled?" · Performance-Messung aktiv":""));
                Application.Run(new MainForm(config,dediHost));
                return 0;
            }
        }
    }
}
