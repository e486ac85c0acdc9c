/*
 * Defines the common contract every protocol message implements. Each subclass names its
 * MessageType, declares the bounds of its coded length, and turns itself into bytes and back
 * through a MessageCodec. Decode returns an IProblem, or null on success. Response handling comes
 * from virtual members: a non-INVALID ResponseType means a reply is expected within
 * ResponseTimeout. A shared helper reads terminated strings for subclass decoders.
 */
namespace IxsaLor
{
    using System;
    using System.Collections.Generic;
    using FrameworkExtensions;

    // A Message is the service data unit (SDU) for the device protocol at all layers.
    public abstract class Message
    {
        /// <summary>
        /// A static, writable field, so any change applies to every message type at once; 0xFFFF is
        /// 65535 bytes.
        /// </summary>
        public static int MaximumCodedMessageLength = 0xFFFF;

        [Dump(Skip = true)]
        public abstract MessageType              MessageType { get; }

        [Dump(Skip = true)]
        public virtual  MessageType              ResponseType { get { return MessageType.INVALID; } }

        [Dump(Skip = true)]
        public virtual  bool                     IsResponse { get { return false; } }

        [Dump(Skip = true)]
        public virtual  bool                     IsHighFrequency { get { return false; } }

        [Dump(Skip = true)]
        public abstract int                      MinimumCodedLength { get; }

        [Dump(Skip = true)]
        public abstract int                      MaximumCodedLength { get; }

        public abstract IList<byte>              Encode(MessageCodec codec);

        public abstract IProblem                 Decode(IList<byte> buffer, MessageCodec codec);

        [Dump(Skip = true)]
        internal virtual bool                    RequiresResponse => ResponseType == MessageType.INVALID ? false : true;

        [Dump(Skip = true)]
        internal        DateTime                 ResponseTime { get; set; }
        [Dump(Skip = true)]
        internal virtual TimeSpan                ResponseTimeout { get { return TimeSpan.FromSeconds(3); } }

        /// <summary>
        /// Returns false when the stream yields null or when the text has non-printable characters.
        /// Carriage return and line feed are always rejected, and other control characters only
        /// pass when controlsOk is set. An empty string counts as success but comes back as null
        /// output.
        /// </summary>
        public static bool ReadTerminatedString(out string output, IDataStream stream, int maxChars = -1, bool controlsOk = false)
        {
            output = stream.ReadTerminatedString(maxChars);
            if (output == null) return false;
            if (output == string.Empty) {
                output = null;
                return true;
            }
            if (output.HasAllPrintable(controlsOk: controlsOk, crlfOk: false) == false) return false;

            return true;
        }

        public override string ToString() { return this.Dump("null", "empty", 32, 64, 500, 10, "  ", false, true); }
    }
}
