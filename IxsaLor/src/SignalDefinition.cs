/*
 * Writes a signal's description to an IDataStream and reads it back, with a field layout chosen by
 * the protocol fixed at construction. EncodeTo and DecodeFrom walk the same fields in the same
 * order, switching per protocol on which fields are present and how wide the limits and scales
 * are. DecodeFrom reports bad input as a returned MessageProblem; Decode wraps it for IEncodable
 * callers and throws instead. ActualMinimum and ActualMaximum turn the decoded limits, or the
 * sample length when there are none, into the range values are checked against. HasSameSettingsAs
 * and Differences compare two definitions field by field.
 */
using System;
using System.Text;

using FrameworkExtensions;


namespace IxsaLor
  {
  /// <summary>
  /// A signal's description, coded differently per protocol: the Hermes protocols omit sensor and
  /// length and use 16-bit limits, Kinnex adds display scaling and categories.
  /// </summary>
  public class SignalDefinition : IEncodable
    {
    public static readonly byte EncodingVersion = 1;

    /// <summary>
    /// These caps are passed to Message.ReadTerminatedString in DecodeFrom, where a false return
    /// from that read becomes a MessageProblem; EncodeTo does not check string lengths.
    /// </summary>
    const int MaxNameLength        = 50;
    const int MaxDescLength        = 100;
    const int MaxSensorLength      = 25;
    const int MaxCategoriesLength  = 100;

    /// <summary>
    /// Scales travel as integers in hundredths, e.g. 1.25 is sent as 125.
    /// </summary>
    const float ScaleMultiple      = 100;

    /// <summary>
    /// MinLength is compared with the stream's remaining bytes before any field is read.
    /// </summary>
    public const int MinLength = 9;
    public const int MaxLength = 271;


    /// <summary>
    /// Default protocol is Kinnex; scales stay 0 unless set.
    /// </summary>
    public SignalDefinition()
      {
      Protocol = MessageProtocolCode.Kinnex;
      }


    public SignalDefinition(MessageProtocolCode protocol)
      {
      Protocol = protocol;

      // Any protocol other than the two Hermes ones keeps both scales at 0 until they are decoded
      // or set.
      switch (Protocol)
        {
        case MessageProtocolCode.HermesPrototype:
        case MessageProtocolCode.HermesAlpha1:

          // Hermes definitions start with unit scales so that an unscaled signal is not multiplied
          // by zero.
          CalibrationScale = 1.0f;
          DisplayScale = 1.0f;
          break;
        }
      }


    /// <summary>
    /// Private and set only by the constructors, so a definition encodes and decodes with the
    /// protocol it was built with; to decode a Hermes message, build it with the Hermes
    /// constructor.
    /// </summary>
    MessageProtocolCode Protocol
      {
      get;
      set;
      }


    /// <summary>
    /// The string backing fields are fields rather than auto-properties because DecodeFrom passes
    /// them as out arguments, which C# does not allow for properties.
    /// </summary>
    protected string name;

    public string Name
      {
      get
        {
        return name;
        }
      set
        {
        name = value;
        }
      }


    protected string description;

    public string Description
      {
      get
        {
        return description;
        }
      set
        {
        description = value;
        }
      }


    protected string sensor;

    public string Sensor
      {
      get
        {
        return sensor;
        }
      set
        {
        sensor = value;
        }
      }


    protected string categories;

    public string Categories
      {
      get
        {
        return categories;
        }
      set
        {
        categories = value;
        }
      }


    public byte Id
      {
      get;
      set;
      }

    /// <summary>
    /// Sample size in bytes. Only non-Hermes protocols carry it on the wire, so a Hermes definition
    /// keeps whatever was set, 0 by default, which ThrowIfNotValid rejects.
    /// </summary>
    public byte Length
      {
      get;
      set;
      }

    public UnitsCode Units
      {
      get;
      set;
      }

    public byte Decimals
      {
      get;
      set;
      }

    public int Minimum
      {
      get;
      set;
      }

    public int Maximum
      {
      get;
      set;
      }

    /// <summary>
    /// With no limits set, the range is the full span of a Length-byte integer, signed or not.
    /// </summary>
    public long ActualMinimum
      {
      get
        {
        // Length * 8 gives the bit width: with no limits, a 2-byte sample asks PrimitiveExtensions
        // for the bounds of a 16-bit integer, signed unless IsUnsigned.
        if (HasLimits)
          return Minimum;

        else
          return PrimitiveExtensions.MinValueOf(Length * 8, IsUnsigned);
        }
      }

    public long ActualMaximum
      {
      get
        {
        if (HasLimits)
          return Maximum;

        else
          return PrimitiveExtensions.MaxValueOf(Length * 8, IsUnsigned);
        }
      }

    public double CalibrationScale
      {
      get;
      set;
      }

    public int CalibrationOffset
      {
      get;
      set;
      }

    public double DisplayScale
      {
      get;
      set;
      }

    public int DisplayOffset
      {
      get;
      set;
      }

    public bool IsUnsigned
      {
      get;
      set;
      }

    public bool IsDisabledByDefault
      {
      get;
      set;
      }


    /// <summary>
    /// Hermes and Kinnex use the same flag bit for different meanings, so the flag byte must be
    /// read after Protocol is fixed.
    /// </summary>
    byte Flags
      {
      get
        {
        switch (Protocol)
          {
          case MessageProtocolCode.HermesPrototype:
          case MessageProtocolCode.HermesAlpha1:

            // The single flag carries IsDisabledByDefault for Hermes and IsUnsigned otherwise, so
            // neither protocol sends the other property.
            return (byte)PrimitiveExtensions.BoolsToFlags(
              IsDisabledByDefault);

          default:

            return (byte)PrimitiveExtensions.BoolsToFlags(
              IsUnsigned);
          }
        }

      set
        {
        switch (Protocol)
          {
          case MessageProtocolCode.HermesPrototype:
          case MessageProtocolCode.HermesAlpha1:

            ((int)value).FlagsToBools(
              b => IsDisabledByDefault = b);

            break;

          default:

            ((int)value).FlagsToBools(
              b => IsUnsigned = b);

            break;
          }
        }
      }


    public bool HasLimits
      {
      get
        {
        // A range of 0 to 0 means no limits, so a real 0..0 range cannot be expressed.
        return Minimum != 0 || Maximum != 0;
        }
      }


    /// <summary>
    /// Delegates to EncodeTo with no version or length header.
    /// </summary>
    public void Encode(IDataStream stream)
      {
      EncodeTo(stream);
      }


    /// <summary>
    /// The limit argument is ignored; decode errors surface as exceptions.
    /// </summary>
    public void Decode(IDataStream stream, int limit)
      {
      IProblem error = DecodeFrom(stream);

      // Only the problem's message text reaches the exception.
      if (error != null)
        throw new Exception(error.Message);
      }


    /// <summary>
    /// Field order here must match DecodeFrom exactly for each protocol.
    /// </summary>
    public void EncodeTo(IDataStream stream)
      {
      stream.WriteTerminatedString(Name);
      stream.WriteTerminatedString(Description);

      // Sensor is written only for non-Hermes protocols.
      switch (Protocol)
        {
        case MessageProtocolCode.HermesPrototype:
        case MessageProtocolCode.HermesAlpha1:

          break;

        default:

          stream.WriteTerminatedString(Sensor);
          break;
        }

      stream.WriteByte(Id);

      switch (Protocol)
        {
        case MessageProtocolCode.HermesPrototype:
        case MessageProtocolCode.HermesAlpha1:

          break;

        default:

          stream.WriteByte(Length);
          break;
        }

      stream.WriteByte((byte)Units);
      stream.WriteByte(Decimals);

      switch (Protocol)
        {
        case MessageProtocolCode.HermesPrototype:
        case MessageProtocolCode.HermesAlpha1:

          // Hermes limits are truncated to 16 bits; values outside the short range do not
          // round-trip.
          stream.WriteShort((short)Minimum);
          stream.WriteShort((short)Maximum);
          break;

        default:

          // The non-Hermes flag byte precedes the 32-bit limits, while HermesPrototype writes its
          // flags last, after the scales. HermesAlpha1 writes no flag byte at all, so
          // IsDisabledByDefault does not travel for it.
          stream.WriteByte(Flags);
          stream.WriteInt(Minimum);
          stream.WriteInt(Maximum);
          break;
        }

      switch (Protocol)
        {
        case MessageProtocolCode.HermesPrototype:

          // Rounded to hundredths on the wire: 1.004 becomes 100, decoding to 1.0.
          stream.WriteShort((short)Math.Round(CalibrationScale * ScaleMultiple));
          stream.WriteShort((short)CalibrationOffset);

          stream.WriteShort((short)Math.Round(DisplayScale * ScaleMultiple));
          stream.WriteShort((short)DisplayOffset);
          stream.WriteByte(Flags);
          break;

        // Kinnex sends display scale and offset as 32-bit ints and sends no calibration fields, so
        // after decoding they keep whatever the object already held.
        case MessageProtocolCode.Kinnex:

          stream.WriteInt((int)Math.Round(DisplayScale * ScaleMultiple));
          stream.WriteInt(DisplayOffset);
          stream.WriteTerminatedString(Categories);
          break;

        // A HermesAlpha1 definition ends right after its 16-bit limits.
        case MessageProtocolCode.HermesAlpha1:

          break;

        // An unknown protocol throws only after the earlier fields have already been written to
        // the stream.
        default:

          throw new NotSupportedException("Unsupported protocol");
        }
      }


    public IProblem DecodeFrom(IDataStream stream)
      {
      // MinLength is the smallest total for any protocol, so the later reads may still run short.
      if (stream.RemainingBytes < MinLength)
        return new MessageProblem { Message = "Buffer is too short"};

      if (!Message.ReadTerminatedString(out name, stream, MaxNameLength))
        return new MessageProblem { Message = "Invalid name field"};

      if (!Message.ReadTerminatedString(out description, stream, MaxDescLength))
        return new MessageProblem { Message = "Invalid description field"};

      switch (Protocol)
        {
        case MessageProtocolCode.HermesPrototype:
        case MessageProtocolCode.HermesAlpha1:

          break;

        default:

          if (!Message.ReadTerminatedString(out sensor, stream, MaxSensorLength))
            return new MessageProblem { Message = "Invalid sensor field"};

          break;
        }

      // The id is taken as-is, with no range check.
      Id = stream.ReadByte();

      switch (Protocol)
        {
        case MessageProtocolCode.HermesPrototype:
        case MessageProtocolCode.HermesAlpha1:

          break;

        default:

          Length = stream.ReadByte();

          // Only 1, 2 and 4 byte samples are accepted.
          switch (Length)
            {
            case 1:
            case 2:
            case 4:

              break;

            default:

              return new MessageProblem { Message = "Invalid length"};
            }

          break;
        }

      // The units byte is cast without checking; the range check happens at the end of DecodeFrom.
      Units = (UnitsCode)stream.ReadByte();

      Decimals = stream.ReadByte();

      switch (Protocol)
        {
        case MessageProtocolCode.HermesPrototype:
        case MessageProtocolCode.HermesAlpha1:

          Minimum = stream.ReadShort();
          Maximum = stream.ReadShort();
          break;

        default:

          // The Flags setter branches on Protocol, so for these protocols this read sets
          // IsUnsigned.
          Flags = stream.ReadByte();
          Minimum = stream.ReadInt();
          Maximum = stream.ReadInt();
          break;
        }

      switch (Protocol)
        {
        case MessageProtocolCode.HermesPrototype:

          // Example: a wire value of 125 divides to 1.25. Since the field is a short, the scales
          // that can be carried run from -327.68 to 327.67.
          CalibrationScale = stream.ReadShort() / (double)ScaleMultiple;
          CalibrationOffset = stream.ReadShort();

          DisplayScale = stream.ReadShort() / (double)ScaleMultiple;
          DisplayOffset = stream.ReadShort();

          // For HermesPrototype this trailing flag byte sets IsDisabledByDefault.
          Flags = stream.ReadByte();
          break;

        case MessageProtocolCode.Kinnex:

          DisplayScale = stream.ReadInt() / (double)ScaleMultiple;
          DisplayOffset = stream.ReadInt();

          if (!Message.ReadTerminatedString(out categories, stream, MaxCategoriesLength))
            return new MessageProblem { Message = "Invalid categories field"};

          break;

        case MessageProtocolCode.HermesAlpha1:

          break;

        // Unlike the other decode failures this throws instead of returning a problem, so it
        // reaches Decode's callers as NotSupportedException.
        default:

          throw new NotSupportedException("Unsupported protocol");
        }

      // Checked after all fields are read, so the stream position is past the whole definition
      // even on this error.
      if (Units >= UnitsCode.REGISTER)
        return new MessageProblem { Message = "Unsupported units"};

      // Empty strings from the wire become null so they compare equal to unset fields.
      if (name == string.Empty)
        name = null;

      if (description == string.Empty)
        description = null;

      if (sensor == string.Empty)
        sensor = null;

      if (categories == string.Empty)
        categories = null;

      return null;
      }

    /// <summary>
    /// This checks the raw Minimum and Maximum, so the 0,0 "no limits" pair passes. Lengths 1 to 4
    /// are accepted here, including 3, which DecodeFrom rejects.
    /// </summary>
    public void ThrowIfNotValid()
      {
      string message = null;

      if (Minimum > Maximum)
        message = "Invalid range";

      else if (Length < 1 || Length > 4)
        message = "Invalid length";

      else if (Decimals < 0)
        message = "Invalid decimals";

      if (message != null)
        throw new InvalidOperationException(
          "Bad signal definition '{0}'.  {1}".Using(Name, message));
      }

    /// <summary>
    /// Description, Categories and the flags other than the current protocol's bit are not
    /// compared.
    /// </summary>
    public bool HasSameSettingsAs(SignalDefinition that)
      {
      // Scales are doubles compared exactly: 1.25 typed in and 125 / 100.0 decoded are equal, but
      // a value that does not survive rounding to hundredths will not match its decoded copy.
      // Flags is computed from each object's own Protocol.
      return

        Id                == that.Id                &&
        Name              == that.Name              &&
        Sensor            == that.Sensor            &&
        Length            == that.Length            &&
        Units             == that.Units             &&
        Decimals          == that.Decimals          &&
        Minimum           == that.Minimum           &&
        Maximum           == that.Maximum           &&
        CalibrationScale  == that.CalibrationScale  &&
        CalibrationOffset == that.CalibrationOffset &&
        DisplayScale      == that.DisplayScale      &&
        DisplayOffset     == that.DisplayOffset     &&
        Flags             == that.Flags;
      }

    /// <summary>
    /// Returns an empty string when no listed field differs; each difference ends with the
    /// delimiter.
    /// </summary>
    public string Differences(SignalDefinition that, string delimiter = null)
      {
      // A null delimiter falls back to Environment.NewLine, so by default each difference sits on
      // its own line.
      if (delimiter == null)
        delimiter = Environment.NewLine;
      
      var result = new StringBuilder();

      // Id, Description and Categories are not listed. Both IsUnsigned and IsDisabledByDefault are
      // listed whatever the protocol, so this can report a difference that HasSameSettingsAs
      // ignores.
      result.Append(Name == that.Name ? string.Empty :
        "Name: {0}/{1}{2}".Using(Name, that.Name, delimiter));

      result.Append(Sensor == that.Sensor ? string.Empty :
        "Sensor: {0}/{1}{2}".Using(Sensor, that.Sensor, delimiter));

      result.Append(Length == that.Length ? string.Empty :
        "Length: {0}/{1}{2}".Using(Length, that.Length, delimiter));

      result.Append(Units == that.Units ? string.Empty :
        "Units: {0}/{1}{2}".Using(Units, that.Units, delimiter));

      result.Append(Decimals == that.Decimals ? string.Empty :
        "Decimals: {0}/{1}{2}".Using(Decimals, that.Decimals, delimiter));

      result.Append(Minimum == that.Minimum ? string.Empty :
        "Minimum: {0}/{1}{2}".Using(Minimum, that.Minimum, delimiter));

      result.Append(Maximum == that.Maximum ? string.Empty :
        "Maximum: {0}/{1}{2}".Using(Maximum, that.Maximum, delimiter));

      result.Append(CalibrationScale == that.CalibrationScale ? string.Empty :
        "CalibrationScale: {0}/{1}{2}".Using(CalibrationScale, that.CalibrationScale, delimiter));

      result.Append(CalibrationOffset == that.CalibrationOffset ? string.Empty :
        "CalibrationOffset: {0}/{1}{2}".Using(CalibrationOffset, that.CalibrationOffset, delimiter));

      result.Append(DisplayScale == that.DisplayScale ? string.Empty :
        "DisplayScale: {0}/{1}{2}".Using(DisplayScale, that.DisplayScale, delimiter));

      result.Append(DisplayOffset == that.DisplayOffset ? string.Empty :
        "DisplayOffset: {0}/{1}{2}".Using(DisplayOffset, that.DisplayOffset, delimiter));

      result.Append(IsUnsigned == that.IsUnsigned ? string.Empty :
        "IsUnsigned: {0}/{1}{2}".Using(IsUnsigned, that.IsUnsigned, delimiter));

      result.Append(IsDisabledByDefault == that.IsDisabledByDefault ? string.Empty :
        "IsDisabledByDefault: {0}/{1}{2}".Using(IsDisabledByDefault, that.IsDisabledByDefault, delimiter));

      return result.ToString();
      }

    /// <summary>
    /// Always true; every definition counts as carrying data.
    /// </summary>
    public bool HasData
      {
      get
        {
        return true;
        }
      }
    }
  }
