/*
 * A logging interface with helper extensions, and an implementation that writes every entry as one
 * line on standard error. Each line carries a UTC timestamp, the source name given at
 * construction, the severity and the message; event-id entries are written at information severity
 * with the id in front.
 */
using System;
using System.Globalization;

namespace Enterprise.Common.Logging
{
    public enum EventSeverity
    {
        Information,
        Warning,
        Error
    }

    public interface IComponentLogger
    {
        void Write(EventSeverity severity, string message);
    }

    /// <summary>
    /// The type parameter is contravariant, so a logger for a base event type can be used where a
    /// logger for a derived type is asked for.
    /// </summary>
    public interface IComponentLogger<in TEvent> : IComponentLogger
    {
        void Write(string message, TEvent eventId);
    }

    public static class ComponentLoggerExtensions
    {
        public static void WriteInformation(this IComponentLogger logger, string message)
        {
            logger.Write(EventSeverity.Information, message);
        }

        public static void WriteError(this IComponentLogger logger, Exception exception)
        {
            // Exception.ToString includes the type, message, inner exceptions and stack trace, so
            // the whole chain lands in one entry.
            logger.Write(EventSeverity.Error, exception.ToString());
        }

        public static void WriteException(this IComponentLogger logger, Exception exception)
        {
            logger.Write(EventSeverity.Error, exception.ToString());
        }

        public static void WriteException(this IComponentLogger logger, EventSeverity severity, string message, Exception exception)
        {
            // The exception follows the message after a single space, again in its full ToString
            // form.
            logger.Write(severity, message + " " + exception);
        }
    }

    public class ComponentLogger<TEvent> : IComponentLogger<TEvent>
    {
        private readonly string _source;

        public ComponentLogger(string source)
        {
            _source = source;
        }

        public void Write(EventSeverity severity, string message)
        {
            // The timestamp is UTC, fixed to year-month-day, a literal T, hours, minutes, seconds
            // and a trailing Z, with invariant digits.
            string timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            Console.Error.WriteLine(timestamp + " [" + _source + "] " + severity + ": " + message);
        }

        public void Write(string message, TEvent eventId)
        {
            // An entry for event SwitchToLocal with message "m" is written as "SwitchToLocal: m"
            // at information severity.
            Write(EventSeverity.Information, eventId + ": " + message);
        }
    }

    public static class StartupEmergencyLogger
    {
        // logName names the system log the original wrote to; standard error has only one.
        public static IComponentLogger CreateDefault(string source, string logName)
        {
            // The event type argument matters only for the event-id overload, which this interface
            // does not expose.
            return new ComponentLogger<EventSeverity>(source);
        }
    }
}
