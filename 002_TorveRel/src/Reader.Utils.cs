/*
 * Opens and closes the single shared Reader: Open attaches and switches to command mode, while
 * Close returns the reader to autonomous mode and detaches.
 */
using Serilog;

namespace TorveRel
{
    public partial class Reader
    {
        public delegate string GetPasswordDelegate();

        static readonly ILogger _log = Log.ForContext<Reader>();

        private static class Nested
        {
            internal static readonly Reader instance = new Reader();
        }

        /// <summary>
        /// The finalizer runs Close, which sends device commands and blocks for at least 750 ms in
        /// Detach.
        /// </summary>
        ~Reader()
        {
            Close();
        }

        public bool Open()
        {
            _log.Debug("Reader open");
            var result = Attach();
            if (result == Status.Ok)
            {
                IsOpen = true;
                Mode = ReaderOperationMode.Command;
            }
            else IsOpen = false;

            return IsOpen;
        }

        public void Close()
        {
            _log.Debug("Reader close");
            Mode = ReaderOperationMode.Autonomic;
            IsOpen = false;
            Detach();
        }
    }
}
