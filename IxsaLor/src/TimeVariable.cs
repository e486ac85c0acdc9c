using FrameworkExtensions;

using System;
using System.Collections.Generic;
using System.Linq;


namespace IxsaLor
{
  public class TimeVariable: Variable
  {
    /// <summary>
    /// The year is sent as one byte of offset from 2000, so 2255 is the largest year that fits (255
    /// + 2000).
    /// </summary>
    public static int MinimumEncodableYear= 2000;
    public static int MaximumEncodableYear= 2255;

    DateTime value;


    public TimeVariable()
    {
    }

    public TimeVariable(VariableDefinition definition): base(definition)
    {
      IsReadOnly   = definition.IsReadOnly;
      IsWriteOnly  = definition.IsWriteOnly;
    }


    public override VariableTypeCode Type
    {
      get { return VariableTypeCode.Timestamp7; }
    }

    public override object Object
    {
      get { return Value; }
    }

    public DateTime Value
    {
      get { return value;  }

      set
      {
        if(this.value != value)
        {
          this.value= value;
          ValueWasChanged= true;
        }
      }
    }


    public bool IsReadOnly
    {
      get; set;
    }

    public bool IsWriteOnly
    {
      get; set;
    }


    public override void EncodeValueTo(IDataStream stream)
    {
      stream.WriteBytes(ToTimeStamp7(Value));
    }

    public override MessageProblem DecodeValueFrom(IDataStream stream)
    {
      // Checked first so ReadBytes never runs past the end of the buffer.
      if(stream.RemainingBytes < 7)
        return new MessageProblem{Message= "Encoded time variable buffer is too short"};

      Value= FromTimeStamp7(stream.ReadBytes(7));

      return null;
    }


    protected override void SafeCopyValue(Variable that)
    {
      Value= (that as TimeVariable).Value;
    }

    /// <summary>
    /// Compares to the whole second and ignores milliseconds, which the 7-byte form keeps only to
    /// 10 ms anyway. Throws if value is not a DateTime.
    /// </summary>
    public override bool HasSameValueAs(object value)
    {
      var other= (DateTime)value;

      return Value.Year   == other.Year   &&
         this.value.Month == other.Month  &&
         this.value.Day   == other.Day    &&
         this.value.Hour  == other.Hour   &&
         this.value.Minute== other.Minute &&
         this.value.Second== other.Second;
    }


    /* The six-byte timestamp is encoded into an array of bytes as follows:
     *
     *  [0]  Minus MinimumEncodableYear
     *  [1]  Calendar month                       (January = 1)
     *  [2]  Day of month
     *  [3]  Hour  (24-hour time)                 (Midnight = 0)
     *  [4]  Minute
     *  [5]  Second
     */

    public static byte[] ToTimeStamp6(DateTime time)
    {
      var result= new byte[6];

      // A year outside 2000-2255 encodes as all zeros, which decodes back as DateTime.MinValue,
      // not as an error.
      if(time.Year < MinimumEncodableYear || time.Year > MaximumEncodableYear)
        return result;

      result[0]= (byte)(time.Year - MinimumEncodableYear);
      result[1]= (byte)time.Month;
      result[2]= (byte)time.Day;
      result[3]= (byte)time.Hour;
      result[4]= (byte)time.Minute;
      result[5]= (byte)time.Second;

      return result;
    }

    public static DateTime FromTimeStamp6(IList<byte> bytes)
    {
      if(bytes == null || bytes.Count < 6)
        throw new Exception("Input array is too short");

      // All zeros is the empty time stamp, the same bytes an unencodable year produces.
      if(bytes.All(b => b == 0))  // An empty time stamp -> DateTime.MinValue
        return DateTime.MinValue;

      try
      {
        // Example: bytes 24,3,15,13,45,30 decode to 2024-03-15 13:45:30.
        return new DateTime(bytes[0]+MinimumEncodableYear, bytes[1], bytes[2], bytes[3], bytes[4], bytes[5]);
      }
      catch
      {
        return DateTime.MinValue;  // Some device implementations probably encode an empty time stamp as all FFs instead of all 00s
      }
    }


    /* The seven-byte timestamp is encoded into an array of bytes as follows:
     *
     *  [0]  Minus MinimumEncodableYear
     *  [1]  Calendar month                       (January = 1)
     *  [2]  Day of month
     *  [3]  Hour  (24-hour time)                 (Midnight = 0)
     *  [4]  Minute
     *  [5]  Second
     *  [6]  Millisecond in increments of 10 ms   (Range 0-99)
     */

    public static byte[] ToTimeStamp7(DateTime time)
    {
      var result= new byte[7];

      if(time.Year < MinimumEncodableYear || time.Year > MaximumEncodableYear)
        return result;

      result[0]= (byte)(time.Year - MinimumEncodableYear);
      result[1]= (byte)time.Month;
      result[2]= (byte)time.Day;
      result[3]= (byte)time.Hour;
      result[4]= (byte)time.Minute;
      result[5]= (byte)time.Second;
      // Example: 567 ms becomes 56 and decodes as 560 ms, so the last 10 ms are lost.
      result[6]= (byte)(time.Millisecond / 10);

      return result;
    }

    public static DateTime FromTimeStamp7(IList<byte> bytes)
    {
      if(bytes == null || bytes.Count < 7)
        throw new Exception("Input array is too short");

      if(bytes.All(b => b == 0))  // An empty time stamp -> DateTime.MinValue
        return DateTime.MinValue;

      try
      {
        // Byte [6] above 99 gives 1000 ms or more, which the constructor rejects, and the catch
        // returns MinValue.
        return new DateTime(bytes[0]+MinimumEncodableYear, bytes[1], bytes[2], bytes[3], bytes[4], bytes[5], bytes[6]*10);
      }
      catch
      {
        return DateTime.MinValue;  // Some device implementations probably encode an empty time stamp as all FFs instead of all 00s
      }
    }
  }
}
