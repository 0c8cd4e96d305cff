/*
 * Rewrites a MIME message's Subject header into a new output stream and copies everything else.
 * The header section is read line by line through a three-state machine. It drops the old Subject
 * with its folded continuation lines and writes the new one in its place, or writes it just before
 * the blank line that ends the headers when there is no Subject. The rest of the message is then
 * copied in character blocks. The new subject is written as UTF-8 base64 encoded words, split on
 * whole code points so that each fits the line limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Enterprise.Common;

namespace Transport
{
    public sealed class SubjectViaMimeWriter
    {
        private const string SubjectLineStart = "Subject:";
        private static readonly Encoding ExtendedAscii = Encoding.GetEncoding(1252);

        /// <summary>
        /// Supplies the output stream; on success the caller owns the returned stream, and on
        /// failure it is disposed here.
        /// </summary>
        private readonly Func<Stream> _createOutputStream;

        public SubjectViaMimeWriter(Func<Stream> createOutputStream)
        {
            _createOutputStream = createOutputStream;
        }

        public Stream CreateMimeWithChangedSubject(Stream sourceStream, string newSubject)
        {
            Stream mimeWithChangedSubject = _createOutputStream();
            // Wrapping the output in NotDisposableStream keeps it open after the writer is
            // disposed, so it can be rewound and returned. The source is wrapped in the same way
            // so that the caller keeps ownership of it. If writing throws, the output is disposed.
            try
            {
                using (var outputWriter = new StreamWriter(new NotDisposableStream(mimeWithChangedSubject),
                    ExtendedAscii))
                {
                    // MIME header lines end in CRLF whatever the platform's line ending.
                    outputWriter.NewLine = "\r\n";
                    // For example, with headers From, Subject, one continuation line, To and a
                    // blank line: From is copied, Subject and its continuation are dropped, and on
                    // reaching To the new Subject is written before To, after which the rest is
                    // copied.
                    State state = State.SearchingForSubject;
                    using (var reader = new StreamReader(new NotDisposableStream(sourceStream), ExtendedAscii))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            switch (state)
                            {
                                case State.SearchingForSubject:
                                    // A blank line reached while still searching means there was
                                    // no Subject header, so the new one goes in just before the
                                    // blank line, which is then written below.
                                    if (line.Length == 0)
                                    {
                                        WriteNewSubject(outputWriter, newSubject);
                                    }
                                    else if (line.StartsWith(SubjectLineStart, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        // The original Subject line is not written.
                                        state = State.SkippingSubject;
                                        break;
                                    }

                                    outputWriter.WriteLine(line);
                                    break;
                                case State.SkippingSubject:
                                    // Lines starting with space or tab belong to the old Subject
                                    // and are dropped; the first other line, even the blank
                                    // end-of-headers line, triggers writing the new subject
                                    // followed by that line.
                                    if (!StartsWithWhitespace(line))
                                    {
                                        WriteNewSubject(outputWriter, newSubject);
                                        outputWriter.WriteLine(line);
                                        state = State.DumpingTheRestHeaders;
                                    }
                                    break;
                                // Later lines, including any further Subject headers, pass through
                                // unchanged.
                                case State.DumpingTheRestHeaders:
                                    outputWriter.WriteLine(line);
                                    break;
                                default:
                                    throw new InvalidEnumValueException(state);
                            }

                            // Header lines are written back with CRLF endings because ReadLine
                            // strips the originals; once the blank line is seen, the body is no
                            // longer split into lines.
                            if (line.Length == 0)
                            {
                                // we are done with headers, end of headers is blank line
                                // rest of mime message is "as it was"
                                break;
                            }
                        }

                        const int blockCharCount = 1024;
                        var buffer = new char[blockCharCount];
                        int charRead;
                        // Copies the body as characters in 1024-char blocks, keeping its line
                        // endings as they were read.
                        while ((charRead = reader.ReadBlock(buffer, 0, blockCharCount)) > 0)
                        {
                            outputWriter.Write(buffer, 0, charRead);
                        }
                    }
                }
            }
            catch
            {
                mimeWithChangedSubject.Dispose();
                throw;
            }

            // Runs only after the writer has been disposed, which first flushes its buffered
            // output into the stream.
            mimeWithChangedSubject.SetStreamToProcessingSuitableState();
            return mimeWithChangedSubject;
        }

        private enum State
        {
            SearchingForSubject,
            SkippingSubject,
            DumpingTheRestHeaders,
        }

        private static bool StartsWithWhitespace(string line)
        {
            // An empty line is not a continuation, so it ends subject skipping.
            return line.Length > 0 && IsWhiteSpace(line[0]);
        }

        private static bool IsWhiteSpace(char c)
        {
            // it is not char.IsWhiteSpace because headers for multiline values should start 
            // only with space or tab
            if (c == '\t' || c == ' ')
            {
                return true;
            }

            return false;
        }

        private static void WriteNewSubject(TextWriter output, string newSubject)
        {
            // The fixed text is 21 characters, so the limit is 57 base64 characters per chunk. The
            // first line is then at most 78 characters, and each later chunk goes on its own line
            // starting with a space, which makes it a folded continuation line of 70 characters at
            // most.
            int chunkSizeLimitInAsciiChars = 78 - "Subject: =?utf-8?B??=".Length;
            output.Write(SubjectLineStart);
            bool chunkWritten = false;
            foreach (string chunk in GetUtf8InBase64EncodedChunks(newSubject, chunkSizeLimitInAsciiChars))
            {
                output.WriteLine(" =?utf-8?B?" + chunk + "?=");
                chunkWritten = true;
            }

            // An empty subject yields no chunks, so a bare Subject: line is written.
            if (!chunkWritten)
            {
                output.WriteLine();
            }
        }

        private static IEnumerable<string> GetUtf8InBase64EncodedChunks(string source, int chunkSizeLimitInAsciiChars)
        {
            var accumulatedCharacters = new List<char>();
            foreach (char[] unicodeSymbol in GetUnicodeSymbols(source))
            {
                // Re-encodes the accumulated text plus the next symbol, and if that exceeds the
                // limit the accumulated text becomes a chunk. For ASCII with a limit of 57, 42
                // characters give 56 base64 characters and 43 give 60, so a 50-character subject
                // splits into chunks of 42 and 8.
                if (EncodeToUtf8InBase64(accumulatedCharacters.Concat(unicodeSymbol)).Length >
                    chunkSizeLimitInAsciiChars)
                {
                    yield return EncodeToUtf8InBase64(accumulatedCharacters);
                    accumulatedCharacters.Clear();
                }

                accumulatedCharacters.AddRange(unicodeSymbol);
            }

            // Whatever is left forms the last, shorter chunk; an empty source yields nothing.
            if (accumulatedCharacters.Any())
            {
                yield return EncodeToUtf8InBase64(accumulatedCharacters);
            }
        }

        private static string EncodeToUtf8InBase64(IEnumerable<char> characters)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(characters.ToArray()));
        }

        /// <summary>
        /// Splits the string into code points, each either a single char or a high surrogate
        /// together with the low surrogate after it, so a chunk never ends between the two halves
        /// of a pair.
        /// </summary>
        private static IEnumerable<char[]> GetUnicodeSymbols(string source)
        {
            var stringParseState = UnicodeStringParseState.Normal;
            char highSurrogate = '\0';
            foreach (char c in source)
            {
                switch (stringParseState)
                {
                    case UnicodeStringParseState.Normal:
                        if (char.IsHighSurrogate(c))
                        {
                            highSurrogate = c;
                            stringParseState = UnicodeStringParseState.HighSurrogateDetected;
                        }
                        else
                        {
                            yield return new[] {c};
                        }
                        break;
                    case UnicodeStringParseState.HighSurrogateDetected:
                        if (char.IsLowSurrogate(c))
                        {
                            stringParseState = UnicodeStringParseState.Normal;
                            yield return new[] {highSurrogate, c};
                        }
                        else
                        {
                            // A high surrogate not followed by a low one, here or at the end of
                            // the string below, throws out of WriteNewSubject and so makes the
                            // whole rewrite fail.
                            throw new InvalidOperationException("no low surrogate character followed high surrogate one");
                        }
                        break;
                    default:
                        throw new InvalidEnumValueException(stringParseState);
                }
            }

            if (stringParseState == UnicodeStringParseState.HighSurrogateDetected)
            {
                throw new InvalidOperationException("no low surrogate character followed high surrogate one");
            }
        }

        private enum UnicodeStringParseState
        {
            Normal,
            HighSurrogateDetected
        }
    }
}
