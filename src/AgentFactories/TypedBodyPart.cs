/*
 * Pairs a body stream with its format. Disposing the pair disposes the stream, so whoever disposes
 * it owns that stream.
 */
using System;
using System.IO;
using Microsoft.Exchange.Data.Transport.Email;

namespace Transport.AgentFactories
{
    public class TypedBodyPart : IDisposable
    {
        public TypedBodyPart(Stream bodyStream, BodyFormat bodyFormat)
        {
            BodyStream = bodyStream;
            BodyFormat = bodyFormat;
        }

        public Stream BodyStream { get; private set; }
        public BodyFormat BodyFormat { get; private set; }

        public void Dispose()
        {
            BodyStream.Dispose();
        }
    }
}
