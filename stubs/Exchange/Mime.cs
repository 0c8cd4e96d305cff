// Stands in for the host's (Exchange's) MIME document API, over MimeKit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Exchange.Data.Globalization;
using Microsoft.Exchange.Data.Transport;
using MimeKit;

namespace Microsoft.Exchange.Data.Mime
{
    public class MimeDocument
    {
        private readonly MailItem _item;

        internal MimeDocument(MailItem item)
        {
            _item = item;
        }

        public MimePart RootPart => new MimePart(_item, null, null);

        internal Stream GetRawMimeReadStream()
        {
            return _item.RawStorage == null ? null : new StreamOnReadableDataStorage(_item.RawStorage);
        }
    }

    // The root part (item given) follows the mail item's current content; other parts hold their entity.
    public class MimePart
    {
        private readonly MailItem _item;
        private readonly MimeEntity _entity;
        private readonly Multipart _parent;

        internal MimePart(MailItem item, MimeEntity entity, Multipart parent)
        {
            _item = item;
            _entity = entity;
            _parent = parent;
        }

        private MimeEntity Entity => _item != null ? _item.Mime.Body : _entity;
        public string ContentType => Entity.ContentType.MimeType.ToLowerInvariant();

        public HeaderList Headers
        {
            get
            {
                MailItem item = _item;
                MimeEntity entity = _entity;
                return new HeaderList(() => item != null ? item.Mime.Headers : entity.Headers);
            }
        }

        public MimePart FirstChild
        {
            get
            {
                var multipart = Entity as Multipart;
                return multipart == null || multipart.Count == 0 ? null : new MimePart(null, multipart[0], multipart);
            }
        }

        public MimePart NextSibling
        {
            get
            {
                int next = _parent == null ? 0 : _parent.IndexOf(_entity) + 1;
                return next == 0 || next >= _parent.Count ? null : new MimePart(null, _parent[next], _parent);
            }
        }

        public Stream GetContentReadStream()
        {
            return Decode(Entity as MimeKit.MimePart);
        }

        internal static Stream Decode(MimeKit.MimePart part)
        {
            var stream = new MemoryStream();
            part?.Content?.DecodeTo(stream);
            stream.Position = 0;
            return stream;
        }
    }

    public abstract class Header
    {
        private static readonly Regex EncodedWord = new Regex(@"=\?([^?*\s]+)(\*[^?\s]*)?\?[bBqQ]\?[^?\s]*\?=");

        static Header()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        internal Header(MimeKit.Header inner)
        {
            Inner = inner;
        }

        internal MimeKit.Header Inner { get; }
        public string Name => Inner.Field;

        public string Value
        {
            get { return Decode(Inner); }
            set { Inner.Value = value; }
        }

        public bool TryGetValue(out string value)
        {
            try
            {
                value = Decode(Inner);
                return true;
            }
            catch (InvalidCharsetException)
            {
                value = null;
                return false;
            }
        }

        // Throws for an encoded word whose charset .NET doesn't know, as the host does.
        internal static string Decode(MimeKit.Header header)
        {
            foreach (Match match in EncodedWord.Matches(Encoding.Latin1.GetString(header.RawValue)))
            {
                try
                {
                    Encoding.GetEncoding(match.Groups[1].Value);
                }
                catch (Exception exception) when (exception is ArgumentException || exception is NotSupportedException)
                {
                    throw new InvalidCharsetException(match.Groups[1].Value);
                }
            }

            return header.Value;
        }
    }

    public class TextHeader : Header
    {
        public TextHeader(string name, string value)
            : base(new MimeKit.Header(name, value))
        {
        }

        internal TextHeader(MimeKit.Header inner)
            : base(inner)
        {
        }
    }

    // Resolves the MimeKit header list at each call, so it follows rewritten content.
    public class HeaderList : IEnumerable<Header>
    {
        private readonly Func<MimeKit.HeaderList> _list;

        internal HeaderList(Func<MimeKit.HeaderList> list)
        {
            _list = list;
        }

        public Header[] FindAll(string name)
        {
            return this.Where(header => header.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        public Header FindFirst(string name)
        {
            return FindAll(name).FirstOrDefault();
        }

        public void AppendChild(Header header)
        {
            _list().Add(header.Inner);
        }

        public void RemoveAll(string name)
        {
            foreach (Header header in FindAll(name))
            {
                _list().Remove(header.Inner);
            }
        }

        public IEnumerator<Header> GetEnumerator()
        {
            return _list().Select(header => (Header)new TextHeader(header)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
