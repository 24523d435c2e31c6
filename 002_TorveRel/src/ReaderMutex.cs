using System;
using System.Threading;

namespace TorveRel
{
    internal class ReaderMutex : IDisposable
    {
        private bool _createdNew;
        private bool _disposed;
        private Mutex _mutex;

        public ReaderMutex()
        {
            // The fixed name is shared system-wide; if the mutex already existed, another holder
            // has the reader, so the handle just opened is closed and this constructor throws.
            _mutex = new Mutex(false, "ReaderLockAttach", out _createdNew);
            if (!_createdNew)
            {
                _mutex.Dispose();
                throw new ReaderException(ReaderErrors.AllreadyAttached);
            }
        }

        ~ReaderMutex()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (_disposed) return;

            // Only the instance that created the mutex releases it; ApplicationException from a
            // release on another thread is ignored.
            if (_mutex != null && _createdNew)
            {
                try
                {
                    _mutex?.ReleaseMutex();
                }
                catch (ApplicationException)
                {
                }

                _mutex.Dispose();
            }
            _disposed = true;
            GC.SuppressFinalize(this);
        }
    }
}
