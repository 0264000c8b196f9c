/*
 * Provides a non-reentrant lock that spins on an integer flag with Interlocked and sleeps between
 * attempts. Lock atomically changes the flag from 0 to 1, and Unlock writes 0 back. Every Lock
 * must be paired with one Unlock. A thread that calls Lock twice without unlocking waits forever.
 */
using System.Threading;

namespace CyviTia.Util.Threading
{
    /// <summary>
    /// A spin lock implemented using "Interlocked", for use in microsoft XNA.
    /// </summary>
    public class SpinLock
    {
        System.TimeSpan waitInterval;

        public long WaitTicks
        {
            get
            {
                return waitInterval.Ticks;
            }
            set
            {
                waitInterval = System.TimeSpan.FromTicks(value);
            }
        }

        /// <summary>
        /// Creates the spinlock with the specified number of ticks for wait interval.
        /// </summary>
        /// <param name="ticks"></param>
        public SpinLock(long ticks)
        {
            this.WaitTicks = ticks;
            locked = 0;
        }

        /// <summary>
        /// Wait while the resource is locked, then lock.
        /// </summary>
        public void Lock()
        {
            // CompareExchange returns the previous value, so a nonzero result means another caller
            // set the flag first and this thread must wait and try again.
            while (Interlocked.CompareExchange(ref locked, 1, 0) != 0)
            {
                // The wait is given as a TimeSpan; 100 ticks, as the callers here pass, is 10
                // microseconds.
                Thread.Sleep(waitInterval);
            }
        }

        /// <summary>
        /// Release the lock.
        /// </summary>
        public void Unlock()
        {
            // Unlock does not check who holds the lock; any caller clears the flag.
            Interlocked.Exchange(ref locked, 0);
        }

        int locked;
    }
}
