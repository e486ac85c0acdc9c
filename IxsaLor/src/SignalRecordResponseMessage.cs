/*
 * Carries the device's reply to a signal record request as a single response-code byte.
 */
namespace IxsaLor
{
    using System.Collections.Generic;
    using System.Linq;
    using FrameworkExtensions;

    class SignalRecordResponseMessage : Message
    {
        public        override MessageType           MessageType { get { return MessageType.SignalRecordResponse; } }

        public        override bool                  IsResponse { get { return true; } }

        public        RecordResponseCode             Response { get; set; }

        public        override int                   MinimumCodedLength { get { return 1; } }
        public        override int                   MaximumCodedLength { get { return 1; } }

        public        override IList<byte>           Encode(MessageCodec codec)
                      {
                          var buffer = codec.CreateByteStream();

                          // The enum travels as one byte, so response codes must fit in 0 to 255.
                          buffer.WriteByte((byte)Response);

                          return buffer.ToArray();
                      }

        public        override IProblem              Decode(IList<byte> buffer, MessageCodec codec)
                      {
                          var byteStream = codec.CreateByteStream(buffer);

                          // A plain enum cast, so byte values with no named RecordResponseCode
                          // member pass through unchecked.
                          Response = (RecordResponseCode) byteStream.ReadByte();

                          return null;
                      }
    }
}
