/*
 * Adapts a MIME header list to IHeaderList. Lookups and enumeration wrap each matching Header in a
 * new HeaderAdapter, so edits made through the results change the underlying headers. Add appends
 * a plain text header, and RemoveAll drops every header with a given name.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Enterprise.Common;
using Microsoft.Exchange.Data.Mime;
using Transport.Interfaces;

namespace Transport.AgentFactories
{
    public class HeaderListAdapter : IHeaderList
    {
        private readonly HeaderList _headerList;

        public HeaderListAdapter(HeaderList headerList)
        {
            _headerList = headerList;
        }

        public IEnumerator<IHeader> GetEnumerator()
        {
            return GetEnumerable().GetEnumerator();
        }
        public IHeader[] FindAll(string name)
        {
            return _headerList
                .FindAll(name)
                .Select(Convert)
                .ToArray();
        }
        /// <summary>
        /// Returns null when no header of that name exists, as the attribute allows.
        /// </summary>
        [NullIsOk]
        public IHeader FindFirst(string name)
        {
            var header = _headerList.FindFirst(name);

            return header == null ? null : Convert(header);
        }
        public void Add(string name, string value)
        {
            // The new header goes after all existing ones, so FindFirst still returns any earlier
            // header with the same name.
            _headerList.AppendChild(new TextHeader(name, value));
        }
        public void RemoveAll(string name)
        {
            _headerList.RemoveAll(name);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private IEnumerable<IHeader> GetEnumerable()
        {
            // Enumeration is deferred, so each pass wraps the headers present at that moment.
            return _headerList
                .Cast<Header>()
                .Select(Convert);
        }
        private static IHeader Convert(Header header)
        {
            return new HeaderAdapter(header);
        }
    }
}
