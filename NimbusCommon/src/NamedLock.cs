using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace NimbusCommon
{
    /// <summary>
    /// A lock known by name to every process on the machine: the holder keeps a lock file in the
    /// temp folder open and locked, and the lock goes when the holder is disposed (or its process
    /// ends).
    /// </summary>
    public class NamedLock : IDisposable
    {
        private const int RETRY_MS = 100;
        private FileStream m_file;

        /// <summary>
        /// Waits up to timeoutMs for the lock; isAcquired tells whether it was had.
        /// </summary>
        public NamedLock(String name, int timeoutMs, bool global)
        {
            String path = Path.Combine(Path.GetTempPath(), name + ".lock");
            Stopwatch waited = Stopwatch.StartNew();
            while (!tryLock(path) && waited.ElapsedMilliseconds < timeoutMs)
            {
                Thread.Sleep(RETRY_MS);
            }
        }

        public bool isAcquired { get { return m_file != null; } }

        private bool tryLock(String path)
        {
            FileStream fs = null;
            try
            {
                // FileShare.None keeps other holders out; the byte lock does so across processes
                // where the runtime checks sharing inside the process only.
                fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                fs.Lock(0, 1);
                m_file = fs;
                return true;
            }
            catch (IOException)
            {
                if (fs != null)
                {
                    fs.Dispose();
                }
                return false;
            }
        }

        public void Dispose()
        {
            if (m_file == null)
            {
                return;
            }
            m_file.Unlock(0, 1);
            m_file.Dispose();
            m_file = null;
        }
    }
}
