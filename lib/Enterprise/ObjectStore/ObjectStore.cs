/*
 * Stores objects as files named by a GUID in one folder, each opened as a read-write stream.
 * Objects made by CreateObject are deleted when their stream closes, while OpenObject reaches an
 * existing file by its id.
 */
using System;
using System.IO;

namespace Enterprise.ObjectStore
{
    public interface IStoreObject : IDisposable
    {
        Guid Id { get; }

        Stream Stream { get; }
    }

    public interface IObjectStore
    {
        IStoreObject CreateObject();

        IStoreObject OpenObject(Guid id);
    }

    public static class StoreObjectExtensions
    {
        /// <summary>
        /// If initialization throws, the object is disposed before the exception goes on, so a
        /// half-written object does not stay open.
        /// </summary>
        public static T InitializeWith<T>(this T storeObject, Action<IStoreObject> initialize) where T : IStoreObject
        {
            try
            {
                initialize(storeObject);
            }
            catch
            {
                storeObject.Dispose();
                throw;
            }
            return storeObject;
        }
    }

    public sealed class FileObjectStore : IObjectStore
    {
        /// <summary>
        /// Other handles may read, write or delete the same file while it is open here, which lets
        /// another process work on an object this one still holds.
        /// </summary>
        private const FileShare Sharing = FileShare.ReadWrite | FileShare.Delete;
        private readonly string _folder;

        public FileObjectStore(string folder)
        {
            _folder = folder;
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(folder);
        }

        public IStoreObject CreateObject()
        {
            Guid id = Guid.NewGuid();
            // CreateNew throws if the file exists; DeleteOnClose removes the file once its stream
            // is disposed, so such an object lives only as long as its handle.
            return new FileStoreObject(id, new FileStream(GetPath(id), FileMode.CreateNew, FileAccess.ReadWrite, Sharing,
                4096, FileOptions.DeleteOnClose));
        }

        public IStoreObject OpenObject(Guid id)
        {
            // FileMode.Open throws FileNotFoundException when no file exists for the id.
            return new FileStoreObject(id, new FileStream(GetPath(id), FileMode.Open, FileAccess.ReadWrite, Sharing));
        }

        private string GetPath(Guid id)
        {
            return Path.Combine(_folder, id.ToString());
        }

        private sealed class FileStoreObject : IStoreObject
        {
            public FileStoreObject(Guid id, Stream stream)
            {
                Id = id;
                Stream = stream;
            }

            public Guid Id { get; }

            public Stream Stream { get; }

            public void Dispose()
            {
                // Disposing the object closes its stream, which also triggers the deletion set up
                // by CreateObject.
                Stream.Dispose();
            }
        }
    }
}
