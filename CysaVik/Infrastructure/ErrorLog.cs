using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace CysaVik
{
    public class ErrorLogItem
    {
        public DateTime Date { get; } = DateTime.Now;
        public Exception Exception { get; }
        public string Info { get; }

        public ErrorLogItem(Exception exception, string info = "")
        {
            Exception = exception;
            Info = info ?? "";
        }

        /// <summary>
        /// RPC errors are the COM errors Outlook gives while it is busy or gone.
        /// </summary>
        public bool IsRPCError
        {
            get
            {
                uint hResult = (uint)(Exception?.HResult ?? 0);
                return Exception is COMException && (hResult == 0x800706BA || hResult == 0x800706BE || hResult == 0x80010001 || hResult == 0x8001010A);
            }
        }

        public override string ToString()
        {
            return string.Format("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}\t{3}", Date, Exception?.GetType().Name, Exception?.Message, Info)
                + Environment.NewLine + Exception?.StackTrace;
        }
    }

    /// <summary>
    /// The error log: one file in the app data folder that every error is appended to.
    /// </summary>
    public class ErrorLog
    {
        public const string cFileName = "ErrorLog.txt";
        public static readonly ErrorLog Instance = new ErrorLog();

        private readonly object _lock = new object();
        private DateTime _lastRPCError = DateTime.MinValue;

        private ErrorLog()
        { }

        public void Add(ErrorLogItem item)
        {
            lock (_lock)
            {
                if (item.IsRPCError)
                    _lastRPCError = item.Date;
                try
                {
                    Directory.CreateDirectory(AppData.GetAppDataDirectory());
                    File.AppendAllText(AppData.GetAppDataPath(cFileName), item + Environment.NewLine);
                }
                catch (IOException)
                {
                    // The log itself can't be written; the error is dropped.
                }
            }
        }

        /// <summary>
        /// True when Outlook has answered with an RPC error within the last minute.
        /// </summary>
        public static bool GetHasRecentRPCErrors()
        {
            return (DateTime.Now - Instance._lastRPCError).TotalMinutes < 1;
        }
    }
}
