/*
 * Self-checks the dedicated-host tray behaviour of MainForm, reaching its private fields and
 * methods through reflection. The first failed check throws an InvalidOperationException carrying
 * its German message. Run drives one form through a sequence of host-source reports and close
 * reasons, then builds a second form with the constructor's second argument set to true. Cleanup
 * tears each form down in a finally block, whatever the outcome.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace BelreTo
{
    internal static class DediTraySelfTests
    {
        /// <summary>
        /// Reads a private instance field of MainForm by name.
        /// </summary>
        private static object Field(object target, string name)
        {
            return typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        /// <summary>
        /// DeclaredOnly limits the lookup to methods declared on MainForm, so a same-named
        /// inherited Form member isn't matched. Exceptions thrown inside the target arrive wrapped
        /// in TargetInvocationException.
        /// </summary>
        private static object Call(object target, string name, params object[] args)
        {
            return typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Invoke(target, args);
        }

        private static void Assert(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Asks the form whether a close with this reason would hide it to the tray instead of
        /// closing it.
        /// </summary>
        private static bool Hides(MainForm form, CloseReason reason)
        {
            return (bool)Call(form, "ShouldHideOnClose", reason);
        }

        /// <summary>
        /// Releases the tray icon, the LAN server and the hub client held by the form, then the
        /// form itself.
        /// </summary>
        private static void Cleanup(MainForm form)
        {
            Call(form, "DisposeHostTray");
            ((LanViewerServer)Field(form, "_lanServer")).Dispose();
            ((HubSourceClient)Field(form, "_hubClient")).Dispose();
            form.Dispose();
        }

        public static void Run()
        {
            // The config has hub and LAN viewer off; its HostMode is checked at the end to show
            // that detection never writes back to it.
            AppConfig config = new AppConfig { HubEnabled = false, LanViewerEnabled = false };
            MainForm form = new MainForm(config, false);
            try
            {
                Assert(!Hides(form, CloseReason.UserClosing) && Field(form, "_hostTray") == null, "Desktop darf nicht automatisch im Tray bleiben");
                // Keep these steps in order: each check depends on the tray state left by the
                // report before it.
                Call(form, "ObserveHostSource", "unknown");
                Assert(Field(form, "_hostTray") == null, "Unbekannte Quelle darf keinen Hostmodus aktivieren");
                Call(form, "ObserveHostSource", "dedicated");
                NotifyIcon tray = (NotifyIcon)Field(form, "_hostTray");
                Assert(tray != null && tray.Visible && Hides(form, CloseReason.UserClosing), "Dedicated-Quelle aktiviert den Tray nicht");
                Call(form, "ObserveHostSource", "dedicated");
                Assert(ReferenceEquals(tray, Field(form, "_hostTray")), "Wiederholte Telemetrie erzeugt mehrere Trayicons");
                Assert(!Hides(form, CloseReason.WindowsShutDown) && !Hides(form, CloseReason.ApplicationExitCall), "Windows-Abmeldung oder App-Exit wird blockiert");
                Call(form, "ObserveHostSource", "desktop");
                Assert(Field(form, "_hostTray") == null && !Hides(form, CloseReason.UserClosing), "Desktop-Sitzung stellt normales Schließen nicht wieder her");
                Call(form, "ObserveHostSource", "dedicated");
                // Simulates a user close while in dedicated mode; the handler must cancel it and
                // leave the tray icon visible.
                FormClosingEventArgs close = new FormClosingEventArgs(CloseReason.UserClosing, false);
                Call(form, "OnFormClosing", form, close);
                Assert(close.Cancel && ((NotifyIcon)Field(form, "_hostTray")).Visible, "X beendet den Dedicated-Host statt ihn auszublenden");
                // Setting the private _allowDediExit flag must let a user close go through again.
                typeof(MainForm).GetField("_allowDediExit", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, true);
                Assert(!Hides(form, CloseReason.UserClosing), "Beenden im Tray wird blockiert");
                Assert(config.HostMode == "Desktop", "Automatische Erkennung überschreibt die gespeicherte Hostkonfiguration");
            }
            finally { Cleanup(form); }

            // With the second constructor argument true, a desktop report must not switch off
            // hide-on-close.
            form = new MainForm(new AppConfig { HubEnabled = false, LanViewerEnabled = false }, true);
            try
            {
                Call(form, "ObserveHostSource", "desktop");
                Assert(Hides(form, CloseReason.UserClosing), "Expliziter Dedi-Start wird von Desktop-Telemetrie aufgehoben");
            }
            finally { Cleanup(form); }
        }
    }
}
