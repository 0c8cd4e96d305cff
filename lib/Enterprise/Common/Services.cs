/*
 * Runs a primary call with a fallback and decides which exceptions count as grounds for switching.
 * InvokeSafely calls the primary delegate and, if the predicate accepts the exception it throws,
 * reports it and returns the fallback's result; the standard predicate accepts socket, I/O and
 * timeout errors found anywhere in the exception's chain.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace Enterprise.Common.Services
{
    public enum RemoteProviderEvent
    {
        SwitchToLocal
    }

    public interface IFallbackManager
    {
        T InvokeSafely<T>(Func<T> primary, Func<T> fallback, Func<Exception, bool> isSwitchException,
            Action<Exception> onSwitch, bool useFallbackOnly);
    }

    public sealed class FallbackManager : IFallbackManager
    {
        public T InvokeSafely<T>(Func<T> primary, Func<T> fallback, Func<Exception, bool> isSwitchException,
            Action<Exception> onSwitch, bool useFallbackOnly)
        {
            // In fallback-only mode the primary is never called and onSwitch is not reported.
            if (useFallbackOnly)
            {
                return fallback();
            }
            try
            {
                return primary();
            }
            catch (Exception exception) when (isSwitchException(exception))
            {
                onSwitch(exception);
                return fallback();
            }
        }
    }

    public static class SwitchToFallbackExceptions
    {
        public static bool IsStandardSwitchToFallbackException(Exception e)
        {
            // A null ends the recursion down the inner-exception chain.
            if (e == null)
            {
                return false;
            }
            if (e is SocketException || e is IOException || e is TimeoutException)
            {
                return true;
            }
            if (e is AggregateException aggregate)
            {
                foreach (Exception inner in aggregate.InnerExceptions)
                {
                    if (IsStandardSwitchToFallbackException(inner))
                    {
                        return true;
                    }
                }
                return false;
            }
            // For example, an InvalidOperationException wrapping an IOException returns true after
            // one step down the chain.
            return IsStandardSwitchToFallbackException(e.InnerException);
        }
    }
}
