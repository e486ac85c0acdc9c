using System;
using FrameworkExtensions;

namespace IxsaLor
{
   public class SignalInfo
   {
      /// <summary>
      /// Unique signal identifier.
      /// </summary>
      public byte Id { get; set; }

      /// <summary>
      /// Bit shift to prevent overflow. Should be 0 normally.
      /// </summary>
      public byte Shift { get; set; }

      /// <summary>
      /// Writes Id then Shift, one byte each, so the record is always CodedLength (2) bytes;
      /// DecodeFrom must read in the same order.
      /// </summary>
      public void EncodeTo(IDataStream stream)
      {
         stream.WriteByte(Id);
         stream.WriteByte(Shift);
      }

      public void DecodeFrom(IDataStream stream)
      {
         Id = stream.ReadByte();
         Shift = stream.ReadByte();
      }

      public override String ToString() { return "Id={0} Shift={1}".Using(Id, Shift); }

      public static int CodedLength { get { return 2; } }
   }
}
