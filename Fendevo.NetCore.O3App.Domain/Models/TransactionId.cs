/*
 * Value-type identifier built from an agent id, an agent start timestamp and a sequence, joined by
 * '^' into text such as "a1^1000^7". The constructor builds that text once and caches it along
 * with its hash code and a byte array, so ToString, GetHashCode and ToBytes simply return stored
 * values. TryParse reverses the text form. Equality compares the three components rather than the
 * cached text.
 */
using System;
using System.Linq;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Domain.Models
{
    using System;
    using System.Linq;

    public struct TransactionId : IEquatable<TransactionId>
    {
        private const char _delimiter = '^';

        private readonly int _hashCode;

        private string _description;
        private readonly byte[] _bytes;

        public string AgentId { get; }

        public long AgentStartTimestamp { get; }

        public long Sequence { get; }

        public TransactionId(string agentId, long agentStartTimestamp, long sequence)
        {
            this.AgentId = agentId ?? throw new ArgumentNullException(nameof(agentId));
            this.AgentStartTimestamp = agentStartTimestamp;
            this.Sequence = sequence;

            this._description = $"{this.AgentId}{_delimiter}{agentStartTimestamp}{_delimiter}{this.Sequence}";

            this._hashCode = this._description.GetHashCode();

            // Each char is cast to one byte, keeping only its low 8 bits; for ASCII text this
            // equals the ASCII encoding.
            this._bytes = this._description.ToCharArray().Select(it => (byte)it).ToArray();
        }

        public static bool TryParse(string payload, out TransactionId transactionId)
        {
            Guard.ArgumentNotNullOrWhiteSpace(payload, nameof(payload));

            transactionId = default;

            var parts = payload.Split(_delimiter);

            // Exactly three parts are required, so an agent id that itself contains '^' cannot
            // round-trip: "a^b^1^2" splits into four parts and returns false.
            if (parts.Length != 3)
            {
                return false;
            }

            var agentId = parts[0];

            if (!long.TryParse(parts[1], out var agentStartTimestamp))
            {
                return false;
            }

            if (!long.TryParse(parts[2], out var sequence))
            {
                return false;
            }

            transactionId = new TransactionId(agentId, agentStartTimestamp, sequence);

            return true;
        }

        public bool Equals(TransactionId other) => this.AgentId == other.AgentId
                                                   && this.AgentStartTimestamp == other.AgentStartTimestamp
                                                   && this.Sequence == other.Sequence;

        public override bool Equals(object obj)
            => obj is TransactionId id
                   ? this.Equals(id)
                   : false;

        /// <summary>
        /// For default(TransactionId), as left by a failed TryParse, the cached fields are unset:
        /// the hash code is 0, and both ToString and ToBytes return null.
        /// </summary>
        public override int GetHashCode() => this._hashCode;

        public override string ToString() => this._description;

        public static bool operator ==(TransactionId transactionId1, TransactionId transactionId2)
            => transactionId1.Equals(transactionId2);

        public static bool operator !=(TransactionId transactionId1, TransactionId transactionId2)
            => !transactionId1.Equals(transactionId2);

        public byte[] ToBytes()
        {
            return _bytes;
        }
    }
}
