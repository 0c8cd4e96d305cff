// Stands in for the scanning server: answers the agents' antivirus, antispam and content reputation calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Common.Emailing;
using Enterprise.ObjectStore;
using InterceptorContext;
using InterceptorContext.ContentReputation;
using InterceptorContext.MessageProperties;
using MimeKit;

namespace ScanningService
{
    public sealed class ScanningServer : IDisposable
    {
        private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
        private const string Gtube = "XJS*C4JDBQADN1.NSBN3*2IDNEN*GTUBE-STANDARD-ANTI-UBE-TEST-EMAIL*C.34X";
        private const uint EngineVersion = 1;
        private const string InboundComplete = "X-RENVILIA-Antispam-Inbound-Complete";

        private readonly TcpListener _listener;
        private readonly string _folder;
        private readonly FileObjectStore _store;
        private readonly ConcurrentDictionary<Guid, Quarantined> _quarantine = new ConcurrentDictionary<Guid, Quarantined>();
        private volatile bool _stopped;

        public ScanningServer(string address, string objectStoreFolder)
        {
            _listener = new TcpListener(IPAddress.Loopback, int.Parse(address.Substring(address.LastIndexOf(':') + 1)));
            _folder = objectStoreFolder;
            _store = new FileObjectStore(objectStoreFolder);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(AcceptAsync);
        }

        public void Dispose()
        {
            _stopped = true;
            _listener.Stop();
        }

        private async Task AcceptAsync()
        {
            while (!_stopped)
            {
                try
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
                catch (Exception)
                {
                    // Stopping ends the loop; a failed accept while running is skipped.
                }
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                string response;
                try
                {
                    response = JsonSerializer.Serialize(new { Result = Call(reader.ReadLine()) });
                }
                catch (Exception exception)
                {
                    Console.WriteLine("error: " + exception.Message);
                    response = JsonSerializer.Serialize(new { Error = exception.Message });
                }
                writer.WriteLine(response);
            }
        }

        private object Call(string line)
        {
            using (var document = JsonDocument.Parse(line))
            {
                var method = document.RootElement.GetProperty("Method").GetString();
                var arguments = document.RootElement.GetProperty("Arguments");
                switch (method)
                {
                    case "IAntivirusTransportProcessor.Process":
                        return Antivirus(arguments[0].Deserialize<AntivirusTransportProcessorRequest>());
                    case "IAntispamTransportProcessor.Process":
                        return Antispam(arguments[0].Deserialize<AntispamTransportProcessorRequest>());
                    case "IContentReputationService.AnalyzeMessageContentReputation":
                        return Reputation(arguments[0].Deserialize<Guid>());
                    default:
                        throw new NotSupportedException("Unknown method " + method + ".");
                }
            }
        }

        private AntivirusTransportProcessorResult Antivirus(AntivirusTransportProcessorRequest request)
        {
            var properties = request.PropertySet;
            var verdict = "already stamped";
            if (properties.AntivirusStamp < EngineVersion)
            {
                var whole = Read(request.ContentId);
                var names = new List<string>();
                foreach (var part in MimeMessage.Load(new MemoryStream(Encoding.Latin1.GetBytes(whole))).Attachments.OfType<MimePart>())
                {
                    using (var content = new MemoryStream())
                    {
                        part.Content.DecodeTo(content);
                        if (Encoding.Latin1.GetString(content.ToArray()).Contains(Eicar))
                        {
                            names.Add(part.FileName ?? "attachment");
                        }
                    }
                }

                var infected = new List<string>(names);
                if (names.Count != 0)
                {
                    properties.AttachmentNamesToRemove = names.ToArray();
                    properties.HasInfectedAttachmentsThatShouldBeRemoved = true;
                    properties.AttachmentsToAdd = new[] { new AttachmentToAddInfo("VirusNotice.txt", "Removed, infected: " + string.Join(", ", names)) };
                }

                if ((properties.ObjectStoredMailBodies ?? new BodyPart[0]).Any(body => Read(body.Id).Contains(Eicar)))
                {
                    using (var stored = _store.OpenObject(request.ContentId))
                    {
                        stored.Stream.SetLength(0);
                        stored.Stream.Write(Encoding.Latin1.GetBytes(whole.Replace(Eicar, "")));
                        stored.Stream.Flush();
                    }
                    properties.UpdateContent = true;
                    infected.Add("message body (cured)");
                }

                if (infected.Count != 0)
                {
                    properties.Subject = "[Virus] " + properties.Subject;
                }
                properties.AntivirusStamp = EngineVersion;
                verdict = infected.Count == 0 ? "clean" : "infected: " + string.Join(", ", infected);
            }

            Console.WriteLine("antivirus " + request.ContentId + ": Accept, " + verdict);
            return new AntivirusTransportProcessorResult(new ProcessResult(FilterAction.Accept), new AntivirusTransportMessageChangedPropertySet(properties));
        }

        private AntispamTransportProcessorResult Antispam(AntispamTransportProcessorRequest request)
        {
            var properties = request.PropertySet;
            var id = request.ContentId;
            var bodies = properties.ObjectStoredMailBodyIds ?? new Guid[0];
            var action = FilterAction.Accept;
            string verdict;
            var inbound = properties.InterceptorType != InterceptorType.Routing || properties.IsMessageFromQuarantine;
            if (properties.IsTrustedConnector)
            {
                verdict = "trusted connector";
            }
            else if (!inbound && HeaderList.Load(new MemoryStream(Encoding.Latin1.GetBytes(Read(id)))).Contains(InboundComplete))
            {
                verdict = "inbound scan complete, not scanned";
            }
            else if (!(bodies.Length == 0 ? new[] { id } : bodies).Any(body => Read(body).Contains(Gtube)))
            {
                verdict = "clean";
            }
            else if (properties.IsMessageFromQuarantine)
            {
                properties.Subject = "[Spam] " + properties.Subject;
                verdict = "spam from quarantine";
            }
            else
            {
                _quarantine[id] = new Quarantined { HeloDomain = properties.SessionHelloDomain, ClientAddress = properties.SessionClientAddress };
                var file = Path.Combine(_folder, "quarantine", id + ".eml");
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "X-RENVILIA-QuarantineId: " + id + "\r\n" + Read(id), Encoding.Latin1);
                action = FilterAction.Block;
                verdict = "quarantined as " + id + " -> " + file;
            }

            if (inbound && !properties.IsTrustedConnector && action == FilterAction.Accept)
            {
                properties.AddHeaders(new MessageHeader { Name = InboundComplete, Value = "true" });
            }

            Console.WriteLine("antispam " + id + ": " + action + ", " + verdict);
            return new AntispamTransportProcessorResult(new ProcessResult(action), new AntispamTransportMessageChangedPropertySet(properties));
        }

        private MessageContentReputationAnalyzingResult Reputation(Guid id)
        {
            var result = MessageContentReputationAnalyzingResult.CreateToSkipMessage();
            var verdict = "not quarantined";
            Quarantined record;
            if (_quarantine.TryGetValue(id, out record))
            {
                if (Interlocked.Increment(ref record.Asked) == 1)
                {
                    result.Action = MessageContentReputationAction.Defer;
                    result.DeferPeriod = TimeSpan.FromMinutes(1);
                    verdict = "for " + result.DeferPeriod;
                }
                else
                {
                    result.Action = MessageContentReputationAction.Rescan;
                    result.HeloDomain = record.HeloDomain;
                    result.ClientAddress = record.ClientAddress;
                    verdict = "from " + record.HeloDomain + " " + record.ClientAddress;
                }
            }

            Console.WriteLine("reputation " + id + ": " + result.Action + ", " + verdict);
            return result;
        }

        // One char per byte, so an edited text writes back the same bytes.
        private string Read(Guid id)
        {
            using (var stored = _store.OpenObject(id))
            using (var copy = new MemoryStream())
            {
                stored.Stream.CopyTo(copy);
                return Encoding.Latin1.GetString(copy.ToArray());
            }
        }

        private sealed class Quarantined
        {
            public string HeloDomain;
            public string ClientAddress;
            public int Asked;
        }
    }
}
