/*
 * Flips a library context's IsLocked flag under its Locker and returns a disposable that flips it
 * back.
 */
using System;

namespace CefSharpScraper.Library
{
    public static class LibraryContextExtensions
    {
        public static IDisposable SwitchLocked(this ILibraryContext lockable, bool locked, string notes = null)
        {
            lock (lockable.Locker)
            {
                // Asking for the state already held throws; for example, locking an already locked
                // context reports that it is already locked.
                if (lockable.IsLocked == locked) throw new InvalidOperationException(string.Format("Context [{0}] is {1} locked.", lockable, locked ? "already" : "not yet"));

                lockable.IsLocked = locked;

                return new Utilities.ExplicitDisposable(delegate
                {
                    lock (lockable.Locker)
                    {
                        // Undoing requires the flag to still hold the value set above; if it was
                        // flipped in between, disposal throws instead of restoring.
                        if (lockable.IsLocked == !locked) throw new InvalidOperationException("Context changed unexpectedly to " + (lockable.IsLocked ? "locked" : "unlocked") + ".");

                        lockable.IsLocked = !locked;
                    }
                });
            }
        }
    }
}
