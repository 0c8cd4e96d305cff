/*
 * String and enum helpers, plus a lock that is held through a disposable object. Guard enters a
 * monitor and returns a releaser; disposing that releaser exits the monitor once, however many
 * times Dispose is called.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Threading;

namespace Enterprise.Common.ExtensionAlgorithms
{
    public static class StringExtensions
    {
        public static bool EqualsIgnoreCase(this string a, string b)
        {
            // Ordinal comparison ignores case without regard to culture, and two nulls count as
            // equal.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace Enterprise.Common.Utilities
{
    public static class EnumDescription
    {
        public static string TryGet(Enum value)
        {
            string name = value.ToString();
            // A value with no field of its own, such as a combination of flags written "A, B" or
            // an undefined number, finds no field, so its plain ToString text is returned.
            FieldInfo field = value.GetType().GetField(name);
            DescriptionAttribute description = field == null ? null : field.GetCustomAttribute<DescriptionAttribute>();
            return description == null ? name : description.Description;
        }
    }
}

namespace Enterprise.Common.Threading
{
    public sealed class ConcurrenceGuard
    {
        private readonly object _lock = new object();

        public IDisposable Guard()
        {
            // This blocks until the lock is free; the same thread may enter again, and each nested
            // guard must be disposed for the lock to be fully released.
            Monitor.Enter(_lock);
            return new Releaser(_lock);
        }

        private sealed class Releaser : IDisposable
        {
            private object _lock;

            public Releaser(object lockObject)
            {
                _lock = lockObject;
            }

            public void Dispose()
            {
                // Swapping in null lets only the first Dispose exit the monitor, so a second
                // Dispose cannot release a lock taken by someone else.
                object lockObject = Interlocked.Exchange(ref _lock, null);
                if (lockObject != null)
                {
                    Monitor.Exit(lockObject);
                }
            }
        }
    }
}

namespace Enterprise.Common.Aop
{
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class NotEmptyAttribute : Attribute
    {
    }
}
