using System;
using System.Collections.Generic;
using GameCommons.CustomContent;

namespace CyleMex.Net
{
    /// <summary>
    /// Paced, credit-based delivery of one package blob.
    ///
    /// Credit is a released quota of chunks: the receiver adds credit as it takes in
    /// chunks, and the sender spends one credit per chunk sent. Only the requested
    /// ranges can be sent, and each chunk at most once.
    /// </summary>
    public sealed class ContentProvider
    {
        /// <summary>
        /// Percent subtracts this opening grant, so a transfer's progress counts only the credit
        /// that arrived chunks have earned.
        /// </summary>
        public const int InitialCredit = 32;

        private readonly byte[] blob;
        private readonly Queue<int> queue = new Queue<int>();
        private readonly bool[] queued;
        private int credit;
        private int creditGranted;
        private bool requested;

        public ContentProvider(ushort transferId, Hash32 contentHash, byte[] blob, ushort luaApi,
            double now, int chunkSize = 1024)
        {
            // From 1 byte up to 8388608 bytes (8 × 1024 × 1024).
            if (blob == null || blob.Length == 0 || blob.Length > 8388608)
            {
                throw new ArgumentException($"a blob of {blob?.Length ?? 0} bytes can't be sent", nameof(blob));
            }

            if (chunkSize < 256 || chunkSize > 1024)
            {
                throw new ArgumentOutOfRangeException(nameof(chunkSize));
            }

            this.blob = blob;
            Offer = new ContentOffer
            {
                TransferId = transferId,
                ContentHash = contentHash,
                BlobHash = PackageHash.OfBytes(blob),
                BlobSize = blob.Length,
                ChunkSize = chunkSize,
                LuaApi = luaApi,
            };
            // Checked apart from the size because smaller chunks make more of them: 8192 chunks of
            // 256 bytes hold only 2 MiB.
            if (Offer.ChunkCount > 8192)
            {
                throw new ArgumentException($"{Offer.ChunkCount} chunks is over {8192}",
                    nameof(blob));
            }

            // Marks indices already queued, so overlapping ranges send a chunk once.
            queued = new bool[Offer.ChunkCount];
            LastProgressAt = now;
            StartedAt = now;
        }

        public ContentOffer Offer { get; }
        public ushort TransferId => Offer.TransferId;
        public int ChunkCount => Offer.ChunkCount;
        public double LastProgressAt { get; private set; }
        public double StartedAt { get; }
        public int ChunksSent { get; private set; }
        public long BytesSent { get; private set; }

        /// <summary>
        /// Credit granted beyond the opening grant tracks what the needer has taken in, because it
        /// earns 16 per 16 chunks. For example, 1000 chunks with 512 granted gives (512 - 32) × 100
        /// / 1000 = 48. The result is held at 99 because the last chunks earn no credit.
        /// </summary>
        public int Percent => ChunkCount == 0 ? 0
            : Math.Min(99, (int)(100L * Math.Max(0, creditGranted - InitialCredit) / ChunkCount));

        /// <summary>
        /// The client asks for ranges, once per transfer. Every index must lie in
        /// [0, chunks), and an index named twice is queued only once.
        /// </summary>
        public string OnRequest(in ContentRequest request, double now)
        {
            // The flag is set before the ranges are checked, so a rejected request still uses up
            // the transfer's one request.
            if (requested)
            {
                return "a second ContentRequest for one transfer";
            }

            requested = true;
            if (request.Ranges == null || request.Ranges.Length == 0)
            {
                return "no ranges";
            }

            foreach (var range in request.Ranges)
            {
                // Ranges before a bad one stay queued, and the request's credit is not taken.
                if (range.First < 0 || range.Count <= 0 || range.First + range.Count > ChunkCount)
                {
                    return $"range {range.First}+{range.Count} is outside the {ChunkCount} chunks";
                }

                for (int i = range.First; i < range.First + range.Count; i++)
                {
                    if (!queued[i])
                    {
                        queued[i] = true;
                        queue.Enqueue(i);
                    }
                }
            }

            credit = request.Credit;
            creditGranted = request.Credit;
            LastProgressAt = now;
            return null;
        }

        public string OnCredit(in ContentCredit grant, double now)
        {
            if (!requested)
            {
                return "ContentCredit before ContentRequest";
            }

            // At most 128 chunks can be owed at once, however many grants pile up. creditGranted
            // is not capped because Percent reads it as progress.
            credit = Math.Min(credit + grant.Credit, 128);
            creditGranted += grant.Credit;
            LastProgressAt = now;
            return null;
        }

        public bool CanSend => credit > 0 && queue.Count > 0;
        /// <summary>
        /// Before any request the queue is empty, but nothing has been sent, so that case does not
        /// count.
        /// </summary>
        public bool AllSent => requested && queue.Count == 0;

        /// <summary>
        /// The next chunk the client asked for, or nothing. One call is one chunk, so
        /// the caller drives the rate by how often it calls.
        /// </summary>
        public bool TryNextChunk(out ContentChunk chunk)
        {
            chunk = default;
            if (!CanSend)
            {
                return false;
            }

            int index = queue.Dequeue();
            // Example: 5000 bytes in 1024-byte chunks; index 4 starts at 4096 and holds the last
            // 904 bytes.
            int offset = index * Offer.ChunkSize;
            int length = Math.Min(Offer.ChunkSize, blob.Length - offset);
            // The chunk's data is a copy, never a slice of the blob.
            var data = new byte[length];
            Buffer.BlockCopy(blob, offset, data, 0, length);
            credit--;
            ChunksSent++;
            BytesSent += length;
            chunk = new ContentChunk { TransferId = TransferId, Index = index, Data = data };
            return true;
        }
    }

    /// <summary>
    /// Receiving a package, and deciding how fast it can come.
    ///
    /// The client hands out more credit in small steps, one step for every
    /// <see cref="CreditStep"/> chunks it has taken in, and never on a timer: chunks
    /// that do not arrive do not earn the next step, so what is in flight stays
    /// bounded by what has been received.
    /// </summary>
    public sealed class ContentNeeder
    {
        public const int CreditStep = 16;

        private readonly byte[] blob;
        private readonly bool[] received;
        private int receivedCount;
        private int creditGranted;
        private int sinceCredit;

        public ContentNeeder(in ContentOffer offer, double now)
        {
            // The offer came off the wire, so its size is checked again against the provider's
            // 8388608-byte limit.
            if (offer.BlobSize <= 0 || offer.BlobSize > 8388608)
            {
                throw new ArgumentException("the offer's size was not checked", nameof(offer));
            }

            Offer = offer;
            blob = new byte[offer.BlobSize];
            received = new bool[offer.ChunkCount];
            LastProgressAt = now;
            StartedAt = now;
        }

        public ContentOffer Offer { get; }
        public ushort TransferId => Offer.TransferId;
        public double LastProgressAt { get; private set; }
        public double StartedAt { get; }
        public int ChunksReceived => receivedCount;
        public bool Complete => receivedCount == received.Length;
        public int Percent => received.Length == 0 ? 100 : (int)(100L * receivedCount / received.Length);

        /// <summary>
        /// The request for every chunk, opening with the initial credit; further
        /// credit is handed out by <see cref="OnChunk"/>.
        /// </summary>
        public ContentRequest FirstRequest(int credit = ContentProvider.InitialCredit)
        {
            // Until this runs creditGranted is 0, and OnChunk rejects every chunk.
            creditGranted = credit;
            return new ContentRequest
            {
                TransferId = TransferId,
                Ranges = new[] { new ChunkRange(0, received.Length) },
                Credit = credit,
            };
        }

        /// <summary>
        /// Stores a chunk. It must match the offer's exact size and bounds and stay
        /// within the credit granted; every <see cref="CreditStep"/> chunks taken in
        /// earn another step of credit, returned in <paramref name="credit"/>.
        /// </summary>
        public string OnChunk(in ContentChunk chunk, double now, out ContentCredit? credit)
        {
            credit = null;
            if (chunk.Index < 0 || chunk.Index >= received.Length)
            {
                return $"chunk {chunk.Index} is outside the {received.Length} chunks";
            }

            if (received[chunk.Index])
            {
                return $"chunk {chunk.Index} came twice";
            }

            // The count is checked against the running total granted. With 32 to start, a 33rd
            // chunk is refused until the 16th one has earned 16 more, so at most 32 are ever in
            // flight.
            if (receivedCount >= creditGranted)
            {
                return "a chunk beyond the credit granted";
            }

            int offset = chunk.Index * Offer.ChunkSize;
            int length = Math.Min(Offer.ChunkSize, Offer.BlobSize - offset);
            // Every chunk must be exactly ChunkSize long, except the last, which holds what
            // remains of the blob.
            if (chunk.Data == null || chunk.Data.Length != length)
            {
                return $"chunk {chunk.Index} has {chunk.Data?.Length ?? 0} bytes, not {length}";
            }

            Buffer.BlockCopy(chunk.Data, 0, blob, offset, length);
            received[chunk.Index] = true;
            receivedCount++;
            LastProgressAt = now;
            // No credit is granted once complete, since nothing is left to send.
            if (++sinceCredit >= CreditStep && !Complete)
            {
                sinceCredit = 0;
                creditGranted += CreditStep;
                credit = new ContentCredit { TransferId = TransferId, Credit = CreditStep };
            }

            return null;
        }

        /// <summary>The assembled blob, only once it is complete and matches the offer's hash.</summary>
        public byte[] VerifiedBlob()
        {
            // Null both while incomplete and on a hash mismatch; Complete tells the two apart.
            return Complete && PackageHash.OfBytes(blob) == Offer.BlobHash
                ? blob : null;
        }
    }
}
