/*
 * Holds chunked uploads in memory in one synchronized hashtable that is static and keyed by upload
 * id, so every instance in the process shares it. A chunk at offset zero starts a new stream, and
 * each later chunk must continue exactly at the current stream end. IsFinalChunk reports when the
 * collected length equals the declared file length, and OpenRead rewinds the finished stream. Each
 * access refreshes a last-request time, which RemoveExpired uses to drop idle uploads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Prirador.SharePoint.FileUploaderWeb
{
    internal sealed class InMemoryFileTemporaryStorage : IFileTemporaryStorage
    {
        static InMemoryFileTemporaryStorage()
        {
            hashTable = Hashtable.Synchronized(new Hashtable());
        }
        public void SaveChunk(UploadChunk chunk)
        {
            if (chunk == null)
            {
                throw new ArgumentNullException("chunk");
            }

            // Offset zero always starts a fresh stream for this id and replaces whatever was
            // stored under it.
            if (chunk.Offset == 0)
            {
                var ms = new MemoryStream();
                ms.Write(chunk.Data, 0, chunk.Data.Length);
                hashTable[chunk.Uid] = new InMemoryItem(ms);
            }
            else
            {
                var info = (InMemoryItem)hashTable[chunk.Uid];
                if (info == null)
                {
                    throw new ArgumentOutOfRangeException("uid");
                }
                // The stream position equals the bytes received so far, so a chunk is accepted
                // only where it continues the data. For example, after two 100-byte chunks the
                // next offset must be 200. Any other offset discards the whole upload and then
                // throws.
                if (info.Stream.Position != chunk.Offset)
                {
                    Clear(chunk.Uid);
                    throw new ArgumentOutOfRangeException("offset");
                }
                info.Stream.Write(chunk.Data, 0, chunk.Data.Length);
                info.LastRequest = DateTime.Now;
                // The size check runs after the write: a chunk that overshoots the declared
                // FileLength is written first, and then the whole upload is discarded.
                if (info.Stream.Length > chunk.FileLength)
                {
                    Clear(chunk.Uid);
                    throw new ArgumentOutOfRangeException("length");
                }
            }
        }

        public bool IsFinalChunk(UploadChunk chunk)
        {
            if (chunk == null)
            {
                throw new ArgumentNullException("chunk");
            }

            var info = (InMemoryItem)hashTable[chunk.Uid];
            if (info == null)
            {
                throw new ArgumentOutOfRangeException("uid");
            }
            info.LastRequest = DateTime.Now;

            // The upload counts as final only when the collected bytes match the declared length
            // exactly, for example 300 collected for a 300-byte file.
            return info.Stream.Length == chunk.FileLength;
        }

        public Stream OpenRead(Guid uid)
        {
            var info = (InMemoryItem)hashTable[uid];
            if (info == null)
            {
                throw new ArgumentOutOfRangeException("uid");
            }
            // Rewinds because the last write left the stream at its end. The caller receives the
            // stored stream itself, which stays in the table until Clear is called.
            info.Stream.Position = 0;
            info.LastRequest = DateTime.Now;
            return info.Stream;
        }

        public void Clear(Guid uid)
        {
            InnerClear(uid);
        }

        private static void InnerClear(Guid uid)
        {
            // An absent id simply yields null and nothing else happens; any exception from removal
            // or disposal is swallowed.
            try
            {
                var info = (InMemoryItem)hashTable[uid];
                hashTable.Remove(uid);
                if (info != null)
                {
                    info.Dispose();
                }
            }
            catch (Exception)
            {
            }
        }

        private static Hashtable hashTable;

        protected sealed class InMemoryItem : IDisposable
        {
            public InMemoryItem(MemoryStream stream)
            {
                if (stream == null)
                {
                    throw new ArgumentNullException("stream");
                }

                LastRequest = DateTime.Now;
                Stream = stream;
            }

            public DateTime LastRequest { get; set; }

            public MemoryStream Stream { get; set; }

            public void Dispose()
            {
                if (Stream != null)
                {
                    try
                    {
                        Stream.Close();
                    }
                    catch (Exception)
                    {
                    }
                    Stream = null;
                }
            }
        }

        internal static void RemoveExpired(int minutesTimeout)
        {
            var removingIds = new List<Guid>();
            // Items last touched before this border are expired. For example, with a 30-minute
            // timeout at 12:00, anything last touched before 11:30 is removed.
            var minBorder = DateTime.Now.AddMinutes(-minutesTimeout);
            // Expired ids are only collected while the table's lock is held and are cleared
            // afterwards outside it, because removing entries while enumerating the keys would
            // break the enumeration.
            lock (hashTable.SyncRoot)
            {
                foreach (var key in hashTable.Keys)
                {
                    var item = (InMemoryItem)hashTable[key];
                    if (item != null && minBorder > item.LastRequest)
                    {
                        removingIds.Add((Guid)key);
                    }
                }
            }
            foreach (var id in removingIds)
            {
                InnerClear(id);
            }
        }
    }
}
