/*
 * Holds a ReaderWriterLockSlim mode for the life of a using block: the constructor enters the lock
 * and Dispose exits it. Enter runs before exit is stored, so a failing enter throws from the
 * constructor and leaves nothing to release.
 */
using System;
using System.Threading;

namespace MetroPlayOutServer.Tools
{
    /// <summary>Holds one side of a ReaderWriterLockSlim from construction until disposed.</summary>
    internal abstract class LockHold : IDisposable
    {
        private readonly Action exit;

        protected LockHold(Action enter, Action exit)
        {
            enter();
            this.exit = exit;
        }

        public void Dispose() => exit();
    }

    internal sealed class ReadLock : LockHold
    {
        public ReadLock(ReaderWriterLockSlim rwLock) : base(rwLock.EnterReadLock, rwLock.ExitReadLock) { }
    }

    internal sealed class WriteLock : LockHold
    {
        public WriteLock(ReaderWriterLockSlim rwLock) : base(rwLock.EnterWriteLock, rwLock.ExitWriteLock) { }
    }

    internal sealed class UpgradeableReadLock : LockHold
    {
        public UpgradeableReadLock(ReaderWriterLockSlim rwLock) : base(rwLock.EnterUpgradeableReadLock, rwLock.ExitUpgradeableReadLock) { }
    }
}
