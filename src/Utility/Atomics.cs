/*
 * Wraps a bool and a long so that threads read and write them atomically through Volatile or
 * Interlocked calls on a private field.
 */
using System.Threading;

namespace Pancake.Utility
{
    /// <summary>
    /// A bool shared between threads.
    /// </summary>
    public sealed class AtomicBool
    {
        /// <summary>
        /// Held as an int, 1 for true and 0 for false, because Interlocked has no bool overload.
        /// </summary>
        private int _value;

        public AtomicBool(bool value) => _value = value ? 1 : 0;

        public bool Value
        {
            get => Volatile.Read(ref _value) != 0;
            set => Interlocked.Exchange(ref _value, value ? 1 : 0);
        }
    }

    /// <summary>
    /// A long shared between threads.
    /// </summary>
    public sealed class AtomicLong
    {
        private long _value;

        public AtomicLong(long value) => _value = value;

        public long Value
        {
            // Interlocked.Read keeps the 64-bit read whole even in a 32-bit process.
            get => Interlocked.Read(ref _value);
            set => Interlocked.Exchange(ref _value, value);
        }
    }
}
