/*
 * Lets one app instance per user run by taking a named mutex without waiting and, off Windows NT,
 * also a lock on a file named after it. It also declines when a process with the name checked
 * below already runs in the same session. Acquired reports success, and Dispose releases whatever
 * was taken.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Threading;

namespace BelreTo
{
    internal sealed class AppInstanceGuard : IDisposable
    {
        private readonly Mutex _mutex;
        private readonly FileStream _lock;
        private bool _owned;

        public bool Acquired { get; private set; }

        /// <summary>
        /// The Global prefix makes the mutex visible across sessions, and the user's SID in the
        /// name keeps different users apart.
        /// </summary>
        public AppInstanceGuard() : this("Global\\BelreTo.App." + CurrentUserId(), true) { }
        private static string CurrentUserId()
        {
            try { return WindowsIdentity.GetCurrent().User.Value; }
            catch (NotImplementedException) { return Environment.UserName; }
        }
        internal AppInstanceGuard(string name, bool checkLegacy)
        {
            _mutex = new Mutex(false, name);
            try { _owned = _mutex.WaitOne(0); }
            catch (AbandonedMutexException) { _owned = true; }
            if (!_owned) return;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                // Backslashes are replaced so the mutex name can serve as a file name, for example
                // "Global.BelreTo.App.<sid>.lock".
                _lock = new FileStream(Path.Combine(AppLog.DataDirectory, name.Replace('\\', '.') + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                try { _lock.Lock(0, 0); }
                catch (IOException) { return; }
            }
            if (checkLegacy)
            {
                using (var current = System.Diagnostics.Process.GetCurrentProcess())
                    foreach (var other in System.Diagnostics.Process.GetProcessesByName("SELVILOR External Map"))
                        using (other)
                            try { if (other.Id != current.Id && other.SessionId == current.SessionId) return; }
                            catch (InvalidOperationException) { }
            }
            Acquired = true;
        }

        public void Dispose()
        {
            // ReleaseMutex must run on the thread that took ownership, so dispose on the
            // constructing thread.
            if (_owned) { _mutex.ReleaseMutex(); _owned = false; }
            if (_lock != null) _lock.Dispose();
            _mutex.Dispose();
        }
    }
}
