/*
 * Small shared pieces: rewinding a stream before it is read, guards that turn a null into an
 * exception, a wrapper that catches every exception except critical ones, and the exception and
 * attribute types these use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Enterprise.Common
{
    public static class StreamExtensions
    {
        public static void SetStreamToProcessingSuitableState(this Stream stream)
        {
            // Flushing first pushes buffered writes into the stream, so a reader starting at
            // position 0 sees all of them; a stream that cannot seek is only flushed and stays
            // where it is.
            stream.Flush();
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }
        }
    }

    public static class ContractExtensions
    {
        /// <summary>
        /// Builds the exception only when the value is null, so the factory costs nothing on the
        /// normal path.
        /// </summary>
        public static T GetNotNull<T>(this T value, Func<Exception> createException) where T : class
        {
            if (value == null)
            {
                throw createException();
            }
            return value;
        }

        public static Func<T> ToNotNullResultGuarded<T>(this Func<T> func) where T : class
        {
            // Each call of the returned function runs the factory again; a null result raises a
            // ContractViolationException whose message names the type, for example "String factory
            // returned null".
            return () => func().GetNotNull(() => new ContractViolationException(typeof(T).Name + " factory returned null"));
        }
    }

    public static class ExceptionHandling
    {
        public static T CriticalExceptionSafeHandle<T>(Func<T> action, Func<Exception, T> handler)
        {
            try
            {
                return action();
            }
            catch (Exception exception) when (!IsCritical(exception))
            {
                return handler(exception);
            }
        }

        private static bool IsCritical(Exception exception)
        {
            return exception is OutOfMemoryException
                || exception is StackOverflowException
                || exception is AccessViolationException
                || exception is ThreadAbortException
                || exception is ThreadInterruptedException;
        }
    }

    public class InvalidEnumValueException : Exception
    {
        public InvalidEnumValueException(Enum value)
            : base("Invalid " + value.GetType().Name + " value: " + value)
        {
        }
    }

    public class ContractViolationException : Exception
    {
        public ContractViolationException(string message)
            : base(message)
        {
        }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class NullIsOkAttribute : Attribute
    {
    }

    public static class StringEnumerableExtensions
    {
        /// <summary>
        /// An empty source gives false, and a null item equals a null value under every comparison.
        /// </summary>
        public static bool Contains(this IEnumerable<string> source, string value, StringComparison comparison)
        {
            return source.Any(item => string.Equals(item, value, comparison));
        }
    }
}
