/*
 * Packs a date and time to the second into four bytes and back again. The layout is a 6-bit year
 * offset from 2000, then a 4-bit month, 5-bit day, 5-bit hour, 6-bit minute and 6-bit second, 32
 * bits in all. DateTime.MinValue maps to zero in both directions.
 */
using System;
using System.Linq;
using FrameworkExtensions;

namespace IxsaLor
{
   /// <summary>
   /// Static functions to manage Timestamp32 values.
   /// </summary>
   public static class Timestamp32
   {
      public static DateTime Read(IDataStream stream)
      {
         var bytes = stream.ReadBytes(4).ToList();
         // No real time codes to all zeros, because month and day are always at least 1.
         if (bytes.All(val => val == 0)) return DateTime.MinValue;

         // The bytes are reversed before the bits are read, which mirrors the reversal in Write.
         bytes.Reverse();

         var values = new BitStream(bytes);

         var year = (int)values.ReadBits(6, true) + 2000;
         var month = (int)values.ReadBits(4, true);
         var day = (int)values.ReadBits(5, true);
         var hour = (int)values.ReadBits(5, true);
         var min = (int)values.ReadBits(6, true);
         var sec = (int)values.ReadBits(6, true);

         return new DateTime(year, month, day, hour, min, sec);
      }

      public static void Write(IDataStream stream, DateTime time)
      {
         if (time == DateTime.MinValue)
         {
            // Read's all-zero check turns this zero back into MinValue.
            stream.WriteUInt(0);
            return;
         }

         var data = new BitStream();

         data.WriteBits(time.Year - 2000, 6);
         data.WriteBits(time.Month, 4);
         data.WriteBits(time.Day, 5);
         data.WriteBits(time.Hour, 5);
         data.WriteBits(time.Minute, 6);
         data.WriteBits(time.Second, 6);

         var bytes = data.ToArray().ToList();
         bytes.Reverse();
         stream.WriteBytes(bytes);
      }
   }
}
