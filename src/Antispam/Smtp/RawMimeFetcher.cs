using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Enterprise.Common;
using Enterprise.Common.Logging;
using Enterprise.ObjectStore;
using Transport.Interfaces;

namespace Transport.Antispam.Smtp
{
  internal static class RawMimeFetcher
  {
    public static bool TryExtractInternalMime(
      IMailItem mailItem,
      IObjectStore objectStore,
      IComponentLogger logger,
      string serializedHeadersName,
      out AntispamStoredMessageContent antispamStoredMessageContent)
    {
      // Any non-critical exception is logged and treated as no content.
      antispamStoredMessageContent = ExceptionHandling.CriticalExceptionSafeHandle(() =>
      {
        var rawHeaders = TryGetRawHeadersSerializedByFrontend(serializedHeadersName, mailItem);
        using (var rawStream = mailItem.GetRawContentReadStream())
        {
          byte[] rawMime;
          return TryExtractInternalMimeImplementation(rawStream, rawHeaders, logger, out rawMime) ? new AntispamStoredMessageContent(mailItem, objectStore, rawMime) : null;
        }
      }, exception =>
      {
        logger.WriteError(exception);
        return null;
      });

      // The serialized header is removed whether or not extraction succeeded.
      RemoveRawHeadersSerializedByFrontend(serializedHeadersName, mailItem);

      return antispamStoredMessageContent != null;
    }

    private static byte[] TryGetRawHeadersSerializedByFrontend(string serializedHeadersName, IMailItem mailItem)
    {
      var serialized = mailItem.Message.Headers.FindAll(serializedHeadersName);
      // Absent or repeated headers give an empty array, which later means the headers are read
      // from the stored blocks instead.
      if (serialized == null || serialized.Length != 1)
      {
        return new byte[0];
      }

      // A value that is not valid Base64 throws here and is caught by the caller's handler.
      return Convert.FromBase64String(serialized.Single().Value);
    }

    private static void RemoveRawHeadersSerializedByFrontend(string serializedHeadersName, IMailItem mailItem)
    {
      mailItem.Message.Headers.RemoveAll(serializedHeadersName);
    }

    /// <summary>
    /// Method is tightly coupled with TemporaryDataStream. TemporaryDataStreams not always have full content inside
    /// For example when according to current MimeDocWriter settings first text/plain or text/html part becomes large enough for them to be stored on disk, MimeDocWriter will flush mime in "Rfc822compliantStreamMode" - meaning it will write 
    /// "all the \r\n sequences in UTF8 encoded mime part header as \nvalue pairs ".
    /// This means that it will use TemporaryDataStreamOnReadableDataStorage for the rest of the MIME.
    /// TemporaryDataStreamOnReadableDataStorage doesn't contain all the mime body, it consists of multiple parts (initial TemporaryDataStream + chunks from underlying storage). 
    ///
    /// We should get Mime using these chunks instead of original TemporaryDataStream.
    /// 
    ///  There are 3 cases in DefaultTransportMimeDocument::GetRawMimeReadStream():
    /// 
    ///  1) Mime has already been flushed with our \n separator: we already have in TemporaryDataStreamOnReadableDataStorage
    ///  2) Mime is stored in subTempStream: TemporaryDataStreams are stored in messageQueueStorage + InMemoryCache (via WatermarkingDataCacheStorage). Mime with small attachments only are stored in TemporaryDataStream too.
    ///  
    ///     TemporaryDataStream consists of initial TemporaryDataStream, if mime is bigger, contains parts of it from queue storage.
    ///     
    ///     Documentation for TemporaryDataStream:
    ///     "Represents a data stream that is stored in volatile memory until a threshold is exceeded and the cached data is then
    ///     written to disk. The provided caching mechanism through the <see cref="T:Microsoft.Exchange.Data.Storage.TemporaryDataStream" />
    ///     class optimizes the set of allocated storages to minimize the number of large objects stream instances.
    ///     As an optimization, this class represents the stream as a series of 8 kb in-memory caches. When the
    ///     cumulative size of these caches exceeds 512 kb, the stream is considered large
    ///     and the cached data is flushed to disk. When the last reference to the storage is
    ///     released, the storage list enters the next stage in the storage lifecycle.
    ///     
    ///     Storage Lifecycles
    ///     GetStorage => InMemory single block buffer can be used directly;. Cache! Further allocations are backed by an in-memory list of TemporarySegment instances.
    ///     When the cummulative size of these caches exceeds the current threshold (MimeDocumentDefaultMax).
    ///     The storage moves into the DiskBacked stage, where additional parts are allocated from a file storage
    ///     manager retrieved through GetReservedMemoryCache().
    ///     
    ///     When the last reference to the storage is released, the storage list enters
    ///     the PreAppend stage, where the memory backed segments are returned as the head of a
    ///     new list... The memory backed segments are used to reconstruct the head
    ///     of the output list. As the head of the backing store files is consumed, the file backing stores are
    ///     returned as the middle. or tail of the output storage list.
    ///     
    ///     QueueDataBufferCacheDisposer (in MimeDocWriter::Flush) is supposed to do this job of returning segments to FileStorageManager.
    ///     
    ///     numCachedSegments/numTotalSegments is almost every time 2/2, rarely 0/0
    ///  
    ///  3) Else if TemporaryDataBuffer is used for header+attachments, get GetRawMimeInputStream - stream from text/plain and text/html parts and from ObjectStore for big attachments
    /// </summary>
    private static bool TryExtractInternalMimeImplementation([NullIsOk] Stream rawStream, byte[] rawHeaders, IComponentLogger logger, out byte[] rawMime)
    {
      // rawMime stays null on every false return.
      rawMime = null;

      Stream work;
      if (!TryExtractWorkStream(rawStream, logger, 0, out work))
      {
        return false;
      }

      // The internal stream's Start and Length are read by reflection; a missing property throws.
      int rawMimeStart = Convert.ToInt32(GetPropertyByName(work, "Start"));
      int rawMimeLength = Convert.ToInt32(GetPropertyByName(work, "Length"));

      // rawMimeStart becomes the header size, so the body is read in just after the headers.
      var foundBuffer = ReadHeadersFromInternalTemporaryDataStorage(work, rawHeaders, rawMimeLength, logger, ref rawMimeStart, out rawMime);
      if (!foundBuffer)
      {
        return false;
      }

      work.Seek(0, SeekOrigin.Begin);
      // A stream that ends before rawMimeLength bytes throws, and extraction fails.
      work.ReadExactly(rawMime, rawMimeStart, rawMimeLength);

      return true;
    }

    private static object GetPropertyByName(object obj, string name)
    {
      var property = obj.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
      if (property == null)
      {
        throw new ArgumentOutOfRangeException(nameof(name), $"Property {name} was not found in Type {obj.GetType().FullName}");
      }

      return property.GetValue(obj, null);
    }

    public static object GetFieldByName(object obj, string name)
    {
      var field = obj.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
      if (field == null)
      {
        throw new ArgumentOutOfRangeException(nameof(name), $"Field {name} was not found in Type {obj.GetType().FullName}");
      }

      return field.GetValue(obj);
    }

    private static bool TryExtractWorkStream([NullIsOk] Stream rawStream, IComponentLogger logger, int recursionLevel, [NullIsOk] out Stream extractedWorkStream)
    {
      if (rawStream == null)
      {
        extractedWorkStream = null;
        logger.WriteInformation("Cannot extract work stream because rawStream == null");
        return false;
      }

      // Matches by type name only, without namespace.
      if (rawStream.GetType().Name == "StreamOnReadableDataStorage")
      {
        extractedWorkStream = rawStream;
        return true;
      }

      // At most five stream layers are unwrapped, levels 0 to 4.
      if (recursionLevel > 3)
      {
        extractedWorkStream = null;
        logger.WriteInformation("stream is unknown because recursion level exceeded. rawStream=" + rawStream.GetType());
        return false;
      }

      // Each wrapper is unwrapped through its BaseStream property; a stream without one throws.
      var newStream = (Stream)GetPropertyByName(rawStream, "BaseStream");
      return TryExtractWorkStream(newStream, logger, recursionLevel + 1, out extractedWorkStream);
    }

    private static bool ReadHeadersFromInternalTemporaryDataStorage(object stream, byte[] rawHeaders, int bodyLength, IComponentLogger logger, ref int headersSize, out byte[] result)
    {
      result = null;
      var storage = GetPropertyByName(stream, "Storage");

      var buffer = GetFieldByName(storage, "buffer");

      var blockSize = Convert.ToInt64(GetFieldByName(buffer, "blockSize"));

      var firstBlock = (byte[])GetFieldByName(buffer, "firstBlock");

      var totalLength = Convert.ToInt64(GetFieldByName(storage, "totalLength"));

      // Example: totalLength 3,000,001 or 0 is rejected; up to 3,000,000 bytes is allowed.
      if (totalLength > 3 * 1000 * 1000 || totalLength <= 0)
      {
        logger.WriteInformation("invalid totalLength: " + totalLength);
        return false;
      }

      // Headers given by the frontend are used instead of the storage blocks; the result holds
      // headers then room for the body.
      if (rawHeaders.Length !=0)
      { 
        result = new byte[rawHeaders.Length + bodyLength];
        Array.Copy(rawHeaders, result, rawHeaders.Length);
        headersSize = rawHeaders.Length;
        return true;
      }

      // Sized to the stored total, so header size plus body length must fit in it or the later
      // Read overruns.
      result = new byte[totalLength];
      // Example: blockSize 8192 and headersSize 5000 copy 5000 bytes and stop below.
      Array.Copy(firstBlock, result, Math.Min(headersSize, blockSize));

      if (headersSize <= blockSize)
      {
        return true;
      }

      long storedSize = blockSize;
      var followingBlocks = (byte[][])GetFieldByName(buffer, "followingBlocks");
      // Example: headersSize 20000 with blockSize 8192 copies 8192, then 8192, then 3616.
      for (var i = 0; storedSize < headersSize && i < followingBlocks.Length; i++)
      {
        var copyingSize = Math.Min(headersSize - storedSize, blockSize);
        Array.Copy(followingBlocks[i], 0, result, storedSize, copyingSize);
        storedSize += copyingSize;
      }

      // Too few following blocks to cover the headers makes extraction fail.
      if (storedSize < headersSize)
      {
        logger.WriteInformation("Could not get all headers. copiedHeadersSize = " + storedSize + " while is should be " + headersSize);
        return false;
      }

      return true;
    }
  }
}
