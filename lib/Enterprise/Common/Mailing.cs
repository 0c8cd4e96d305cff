/*
 * Plain value holders for message attachments: one names a stored attachment by file name, content
 * type and id, the other carries the open content and disposes it along with itself.
 */
using System;

namespace Enterprise.Common.Mailing
{
    public sealed class AntispamMessageAttachment
    {
        public AntispamMessageAttachment(string fileName, string contentType, Guid id)
        {
            FileName = fileName;
            ContentType = contentType;
            Id = id;
        }

        public string FileName { get; }

        public string ContentType { get; }

        public Guid Id { get; }
    }

    public sealed class AttachmentStream<T> : IDisposable where T : IDisposable
    {
        /// <summary>
        /// The content object is held, not copied, and disposing this wrapper disposes it.
        /// </summary>
        public AttachmentStream(string fileName, string contentType, T content)
        {
            FileName = fileName;
            ContentType = contentType;
            Content = content;
        }

        public string FileName { get; }

        public string ContentType { get; }

        public T Content { get; }

        public void Dispose()
        {
            // The null check matters only for reference types; a struct content is always
            // disposed.
            if (Content != null)
            {
                Content.Dispose();
            }
        }
    }
}
