/*
 * Streams signal values. The actual packing of the integer list is handed to the codec's
 * SignalValuesCodec, so this class only wraps a byte stream around it.
 */
namespace IxsaLor
{
    using System.Collections.Generic;
    using System.Linq;
    using FrameworkExtensions;

    class SignalStreamValuesMessage : SignalStreamBaseValuesMessage
    {
        public        override MessageType              MessageType { get { return MessageType.SignalStreamValues; } }

        public        override IList<byte>              Encode(MessageCodec codec)
                      {
                          var byteStream = codec.CreateByteStream();

                          codec.SignalValuesCodec.EncodeSignalsTo(byteStream, Signals);

                          return byteStream.ToArray();
                      }

        public        override IProblem                 Decode(IList<byte> buffer, MessageCodec codec)
                      {
                          var byteStream = codec.CreateByteStream(buffer);

                          // Replaces the list outright instead of appending to the one created by
                          // the constructor.
                          Signals = codec.SignalValuesCodec.DecodeSignalsFrom(byteStream);

                          return null;
                      }
    }
}
