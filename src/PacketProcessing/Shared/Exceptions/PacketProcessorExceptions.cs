/*
 * Two exception types: the parse exception keeps the failing byte offset and appends it to its
 * message.
 */
using System;

namespace AionDpsMeter.Services.PacketProcessing.Shared.Exceptions
{
    public sealed class PacketParseException : Exception
    {
        public int Offset { get; }

        public PacketParseException(string message, int offset)
            : base($"{message} (offset {offset})")
        {
            Offset = offset;
        }
    }

    public sealed class PacketProcessException : Exception
    {
        /// <summary>
        /// A null message becomes an empty string.
        /// </summary>
        public PacketProcessException(string message) : base(message ?? "") { }
    }
}
