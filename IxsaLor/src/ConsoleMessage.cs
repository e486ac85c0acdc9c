/*
 * Carries a console text block as a single terminated string of at most 500 characters. Encoding
 * and decoding go through byte streams made by the supplied codec. Decode reports a problem
 * instead of accepting trailing bytes.
 */
using System;
using FrameworkExtensions;
using System.Collections.Generic;
using System.Linq;

namespace IxsaLor
{
   /// <summary>
   /// Wrapper for console blocks.
   /// </summary>
   internal class ConsoleMessage : Message
   {
      public override MessageType MessageType { get { return IxsaLor.MessageType.Console; } }
      private static readonly int MaximumContentLength = 500;

      /// <summary>
      /// ASCII string written to the console.
      /// </summary>
      public String Content { get; set; }

      public override int MinimumCodedLength { get { return 1; } }
      /// <summary>
      /// The limits count the terminator byte: an empty string codes to 1 byte, and a 500-character
      /// string codes to 501.
      /// </summary>
      public override int MaximumCodedLength { get { return MaximumContentLength + 1; } }

      public override IList<Byte> Encode(MessageCodec codec)
      {
         var stream = codec.CreateByteStream();
         stream.WriteTerminatedString(this.Content);
         // When SimulateBadEncode is set, one extra byte follows the terminator, and Decode on the
         // receiving side rejects it as extra bytes.
         if (this.SimulateBadEncode) stream.WriteByte(33); // Bugs can be entertaining
         return stream.ToArray();
      }

      public override IProblem Decode(IList<Byte> buffer, MessageCodec codec)
      {
         var stream = codec.CreateByteStream(buffer);
         this.Content = stream.ReadTerminatedString(MaximumContentLength);
         if (stream.RemainingBytes > 0) return new MessageProblem() { Message = "Extra bytes left in console block buffer", DiagnosticBytes = buffer };
         return null;
      }

      public Boolean SimulateBadEncode { get; set; }
   }
}
