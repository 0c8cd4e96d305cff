/*
 * Wraps stored antivirus content so that Update first replaces the stored MIME with a copy whose
 * subject is changed, then updates the wrapped content. Id, Size and body parts come from the
 * wrapped content. Dispose does nothing, leaving the wrapped content to its owner.
 */
using System;
using System.IO;
using Enterprise.Common;
using Enterprise.ObjectStore;
using InterceptorContext;
using InterceptorContext.MessageProperties;

namespace Transport.Antivirus
{
  public class SubjectRewritingStoredMessageContent : IAntivirusStoredMessageContent
  {
    private readonly IAntivirusStoredMessageContent _wrapped;
    private readonly IObjectStore _objectStore;
    private readonly string _newSubject;

    public SubjectRewritingStoredMessageContent(IObjectStore objectStore, IAntivirusStoredMessageContent wrapped, string newSubject)
    {
      _wrapped = wrapped;
      _objectStore = objectStore;
      _newSubject = newSubject;
    }

    public Guid Id => _wrapped.Id;

    public long Size => _wrapped.Size;

    public BodyPart[] BodyParts => _wrapped.BodyParts;

    public void Update()
    {
      var rewriter = new SubjectViaMimeWriter(() => _objectStore.CreateObject().Stream);

      using (var openedObject = _objectStore.OpenObject(_wrapped.Id))
      {
        // The rewritten MIME is built in a new object-store stream and copied over the original
        // after truncation, so a shorter result leaves no old bytes at the end.
        using (Stream rewritedStream = rewriter.CreateMimeWithChangedSubject(openedObject.Stream, _newSubject))
        {
          rewritedStream.SetStreamToProcessingSuitableState();

          // truncate modified stream
          openedObject.Stream.SetLength(0);

          // write content of the rewritedStream into openedObject.Stream
          rewritedStream.CopyTo(openedObject.Stream);
        }
      }

      _wrapped.Update();
    }

    public void Dispose()
    {
      //
      // do not release wrapped resources here!
      //
    }
  }
}
