using System;
using Microsoft.Win32;

namespace CysaVik
{
    /// <summary>
    /// Tells the running work that Windows is ending the session, so loops stop early.
    /// </summary>
    public class ShutdownWatcher
    {
        public static readonly ShutdownWatcher Instance = new ShutdownWatcher();

        public event EventHandler OnShuttingDown;
        public bool IsShuttingDown { get; private set; }

        private ShutdownWatcher()
        {
            try
            {
                SystemEvents.SessionEnding += (s, e) => SetShuttingDown();
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
        }

        public void SetShuttingDown()
        {
            IsShuttingDown = true;
            OnShuttingDown?.Invoke(this, EventArgs.Empty);
        }
    }
}
