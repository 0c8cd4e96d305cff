/*
 * Pairs a store object with the body format it holds and owns that object, so disposing the pair
 * disposes the store object.
 */
using System;
using Enterprise.ObjectStore;
using InterceptorContext.MessageProperties;

namespace Transport
{
    public class BodyPartStream : IDisposable
    {
        public BodyPartStream(IStoreObject content, BodyPartType bodyPartType)
        {
            Content = content;
            BodyPartType = bodyPartType;
        }

        public BodyPartType BodyPartType { get; }
        public IStoreObject Content { get; }

        public void Dispose()
        {
            Content.Dispose();
        }
    }
}
