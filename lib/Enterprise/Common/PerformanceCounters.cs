/*
 * Measures how long a stretch of code takes: Start returns a measurement, and disposing it adds
 * the elapsed time to the counter's total and increments its count. Both sums are updated
 * atomically, so many threads may measure at once.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Enterprise.Common.PerformanceCounters
{
    public interface IStopwatchCounter
    {
        IDisposable Start();
    }

    public sealed class StopwatchCounter : IStopwatchCounter
    {
        private long _count;
        private long _totalTicks;

        public StopwatchCounter(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Interlocked.Read keeps 64-bit reads whole even on 32-bit platforms.
        /// </summary>
        public long Count => Interlocked.Read(ref _count);

        public TimeSpan Total => TimeSpan.FromTicks(Interlocked.Read(ref _totalTicks));

        public IDisposable Start()
        {
            return new Measurement(this);
        }

        private sealed class Measurement : IDisposable
        {
            /// <summary>
            /// The clock starts when the measurement is created, that is, inside Start.
            /// </summary>
            private readonly long _started = Stopwatch.GetTimestamp();
            private StopwatchCounter _counter;

            public Measurement(StopwatchCounter counter)
            {
                _counter = counter;
            }

            public void Dispose()
            {
                // Only the first Dispose records; for example, three measurements of 10 ms each
                // leave Count at 3 and Total at 30 ms, however often each one is disposed.
                StopwatchCounter counter = Interlocked.Exchange(ref _counter, null);
                if (counter != null)
                {
                    Interlocked.Add(ref counter._totalTicks, Stopwatch.GetElapsedTime(_started).Ticks);
                    Interlocked.Increment(ref counter._count);
                }
            }
        }
    }
}
