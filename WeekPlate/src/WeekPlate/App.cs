/*
 * Limits Week Plate to one instance per user session: the first process creates and holds a named
 * mutex and starts normally, a later one shows a notice and shuts down, and OnExit releases the
 * mutex only when this process owns it.
 */
using System.Threading;
using System.Windows;

namespace WeekPlate
{
    public partial class App : Application
    {
        private Mutex _singleInstanceMutex;
        private bool _ownsMutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            bool createdNew;
            _singleInstanceMutex = new Mutex(true, "Local\\WeekPlate.SingleInstance", out createdNew);
            // Remembered because OnExit also runs in an instance that shut itself down, and
            // ReleaseMutex throws if the caller doesn't own the mutex.
            _ownsMutex = createdNew;

            if (!createdNew)
            {
                MessageBox.Show(
                    "Week Plate is already running.",
                    "Week Plate",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                Shutdown();
                return;
            }

            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_singleInstanceMutex != null)
            {
                if (_ownsMutex)
                    _singleInstanceMutex.ReleaseMutex();
                _singleInstanceMutex.Dispose();
            }

            base.OnExit(e);
        }
    }
}
