/*
 * Wraps one MIME header, passing its name through and reading or writing its value directly on the
 * header.
 */
using Microsoft.Exchange.Data.Mime;
using Transport.Interfaces;

namespace Transport.AgentFactories
{
    public class HeaderAdapter : IHeader
    {
        private readonly Header _header;

        public HeaderAdapter(Header header)
        {
            _header = header;
        }

        public string Name
        {
            get
            {
                return _header.Name;
            }
        }
        public string Value
        {
            get
            {
                string value;
                // When the header yields no value, Value reads as an empty string rather than
                // failing.
                return _header.TryGetValue(out value) == false ? string.Empty : value;
            }
            set
            {
                _header.Value = value;
            }
        }
    }
}
