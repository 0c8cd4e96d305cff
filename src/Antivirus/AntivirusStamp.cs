/*
 * Reads and writes a vendor's engine version in a semicolon-separated stamp header of the form
 * vendor;version;0;0. Headers belong to the vendor when their first field matches, ignoring case.
 * The getter parses the second field of the first match. For each vendor match, the setter removes
 * headers by the stamp header name, then adds one new header unless the value is zero.
 */
using System;
using System.Collections.Generic;
using Transport.Interfaces;

namespace Transport.Antivirus
{
  /// <summary>
  /// Reads and writes the vendor antivirus stamp header of a message.
  /// </summary>
  internal sealed class AntivirusStamp
  {
    private const string AntivirusStampXHeader = "X-MS-Exchange-Organization-AVStamp-Mailbox";

    private readonly string _vendorName;
    private readonly IHeaderList _headers;

    internal AntivirusStamp(IHeaderList headers, string vendorName)
    {
      _headers = headers;
      _vendorName = vendorName;
    }

    /// <summary>
    /// Engine version stored in the vendor's stamp header. Zero means no stamp.
    /// </summary>
    internal uint StampValue
    {
      get
      {
        foreach (IHeader header in GetVendorAntivirusStampHeaders())
        {
          try
          {
            // For "vendor;42;0;0" this returns 42; a non-numeric version field lands in the
            // FormatException catch and yields 0.
            return Convert.ToUInt32(GetAntivirusStampHeaderValue(header, AntivirusStampHeaderValue.EngineVersion));
          }
          catch (FormatException)
          {
            return 0;
          }
        }

        return 0;
      }
      set
      {
        // Skipping an unchanged value avoids rewriting the headers.
        if (value == StampValue)
        {
          return;
        }

        // Array.FindAll returns a separate array, so removing headers inside this loop does not
        // disturb the enumeration.
        foreach (IHeader header in GetVendorAntivirusStampHeaders())
        {
          _headers.RemoveAll(header.Name);
        }

        if (value == 0)
        {
          return;
        }

        string headerValue = string.Format("{0};{1};{2};{3}", _vendorName, value, 0u, "0");
        _headers.Add(AntivirusStampXHeader, headerValue);
      }
    }

    private IEnumerable<IHeader> GetVendorAntivirusStampHeaders()
    {
      return Array.FindAll(_headers.FindAll(AntivirusStampXHeader),
        header => string.Equals(GetAntivirusStampHeaderValue(header, AntivirusStampHeaderValue.VendorName), _vendorName, StringComparison.OrdinalIgnoreCase));
    }

    private static string GetAntivirusStampHeaderValue(IHeader header, AntivirusStampHeaderValue valueIndex)
    {
      try
      {
        // Splitting into at most four fields keeps any further semicolons inside the fourth field;
        // too few fields land in the catch below.
        return header.Value.Split(new[] { ';' }, 4)[(int)valueIndex];
      }
      catch (IndexOutOfRangeException)
      {
        return string.Empty;
      }
    }

    private enum AntivirusStampHeaderValue
    {
      VendorName = 0,
      EngineVersion = 1
    }
  }
}
