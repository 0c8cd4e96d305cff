/*
 * Feeds one message file, given as the first argument, through the transport agents the way a host
 * server would, then writes the message's MIME content to standard output. Main builds a MailItem
 * from the file and hands it to Run. Run raises end of data on the SMTP antispam agent, then
 * submitted and categorized on both routing agents, all against that same MailItem. With --pickup
 * the SMTP stage is skipped and the item is marked as file-delivered. Each stage's outcome is
 * printed, and the first one that does not pass ends the run.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using Transport.AgentFactories;

namespace Example
{
    /// <summary>
    /// Does the host's part: receives an .eml file through the SMTP antispam agent (or picks it up
    /// from the pickup folder), then raises submitted and categorized on the two routing agents.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // A missing argument or a path that does not name an existing file returns exit code 2
            // before anything is opened.
            if (args.Length == 0 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: FILE.eml [--pickup] [--helo DOMAIN] [--ip ADDRESS] [--bypass]");
                return 2;
            }

            // Flags are matched anywhere in the argument list, so "--pickup" may come before or
            // after the other options.
            var pickup = args.Contains("--pickup");
            MailItem mailItem;
            using (var file = File.OpenRead(args[0]))
            {
                mailItem = new MailItem(file, pickup ? DeliveryMethod.File : DeliveryMethod.Smtp);
            }

            Run(mailItem, pickup, args);
            Console.WriteLine();
            // The content is printed whatever the agents decided, so stamped headers show up even
            // for a deleted or rejected message.
            using (var reader = new StreamReader(mailItem.GetMimeReadStream()))
            {
                Console.Write(reader.ReadToEnd());
            }

            return 0;
        }

        /// <summary>
        /// Raises each agent's events in turn, and stops once an agent has not passed the message.
        /// </summary>
        private static void Run(MailItem mailItem, bool pickup, string[] args)
        {
            // One server object, whose accepted domains list only example.com, is shared by all
            // three agent factories.
            var server = new SmtpServer(Environment.MachineName, new[] { "example.com" });

            if (!pickup)
            {
                // An unparsable --ip value makes IPAddress.Parse throw a FormatException before
                // any agent runs.
                var session = new SmtpSession(Option(args, "--helo") ?? "client.example.org",
                    IPAddress.Parse(Option(args, "--ip") ?? "127.0.0.1"), args.Contains("--bypass"));
                var source = new ReceiveMessageEventSource();
                new SmtpAntispamFilterFactory().CreateAgent(server).RaiseEndOfData(source, new EndOfDataEventArgs(session, mailItem));
                // A rejection is reported ahead of a discard; only when neither is set does the
                // message count as passed.
                var outcome = source.RejectedWith != null ? "rejected: " + source.RejectedWith : source.Discarded ? "discarded" : "passed";
                Console.WriteLine("SMTP antispam, end of data: " + outcome);
                if (outcome != "passed")
                {
                    return;
                }
            }

            var agents = new[]
            {
                Tuple.Create("routing antivirus", new RoutingAntivirusFilterFactory().CreateAgent(server)),
                Tuple.Create("routing antispam", new RoutingAntispamFilterFactory().CreateAgent(server))
            };
            // The event loop is the outer loop, so the order is antivirus submitted, antispam
            // submitted, antivirus categorized, antispam categorized.
            foreach (var routingEvent in new[] { "submitted", "categorized" })
            {
                foreach (var agent in agents)
                {
                    QueuedMessageEventSource source;
                    if (routingEvent == "submitted")
                    {
                        var submitted = new SubmittedMessageEventSource();
                        agent.Item2.RaiseSubmittedMessage(submitted, new QueuedMessageEventArgs(mailItem));
                        source = submitted;
                    }
                    else
                    {
                        var categorized = new CategorizedMessageEventSource();
                        agent.Item2.RaiseCategorizedMessage(categorized, new QueuedMessageEventArgs(mailItem));
                        source = categorized;
                    }

                    // A deletion is reported ahead of a deferral, and a new event source is made
                    // for each agent, so flags never carry over from one agent to the next.
                    var outcome = source.Deleted ? "deleted" : source.DeferredFor != null ? "deferred for " + source.DeferredFor : "passed";
                    Console.WriteLine(agent.Item1 + ", " + routingEvent + ": " + outcome);
                    if (outcome != "passed")
                    {
                        return;
                    }
                }
            }
        }

        private static string Option(string[] args, string name)
        {
            var index = Array.IndexOf(args, name);
            // Gives the argument after the option, or null when the option is absent or comes
            // last; for example "--helo" as the final argument yields null, so the default HELO
            // name is used.
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        }
    }
}
