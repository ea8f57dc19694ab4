using System;
using System.Threading;

namespace MetroPlayOutServer.Tools
{
    /// <summary>Holds the read side of the lock until disposed.</summary>
    internal sealed class ReadLock : IDisposable
    {
        private readonly ReaderWriterLockSlim rwLock;

        public ReadLock(ReaderWriterLockSlim rwLock)
        {
            this.rwLock = rwLock;
            rwLock.EnterReadLock();
        }

        public void Dispose() => rwLock.ExitReadLock();
    }

    /// <summary>Holds the write side of the lock until disposed.</summary>
    internal sealed class WriteLock : IDisposable
    {
        private readonly ReaderWriterLockSlim rwLock;

        public WriteLock(ReaderWriterLockSlim rwLock)
        {
            this.rwLock = rwLock;
            rwLock.EnterWriteLock();
        }

        public void Dispose() => rwLock.ExitWriteLock();
    }

    /// <summary>Holds the upgradeable read side of the lock until disposed.</summary>
    internal sealed class UpgradeableReadLock : IDisposable
    {
        private readonly ReaderWriterLockSlim rwLock;

        public UpgradeableReadLock(ReaderWriterLockSlim rwLock)
        {
            this.rwLock = rwLock;
            rwLock.EnterUpgradeableReadLock();
        }

        public void Dispose() => rwLock.ExitUpgradeableReadLock();
    }
}
