/*
 * Describes one variable's settings (id, name, type, size, units, limits and flags) and encodes or
 * decodes them as a byte record. IsHermes switches between two record layouts, so it must be set
 * before EncodeTo or DecodeFrom is called. It changes the type numbering, the bit order of the
 * flags byte and which trailing fields appear. When no limits are set, the Actual properties
 * derive a range from the byte length. Comparison, diff and copy helpers check two definitions of
 * the same id against each other.
 */
using FrameworkExtensions;

using System;
using System.Text;


namespace IxsaLor
{
  public class VariableDefinition: IEncodable
  {
    public const    int  MaxLength              = 365;
    /// <summary>
    /// DecodeFrom refuses a buffer shorter than this before it reads any field.
    /// </summary>
    public const    int  MinLength              = 16;
    public static readonly byte EncodingVersion;

    protected string name;
    protected string description;
    protected string enumerations;
    protected string categories;

    /// <summary>
    /// These caps are passed to Message.ReadTerminatedString for each text field during decoding.
    /// </summary>
    const int MaxNameLength                     = 50;
    const int MaxDescLength                     = 100;
    const int MaxEnumerationsLength             = 100;
    const int MaxCategoriesLength               = 100;


    public bool IsHermes
    {
      get; set;
    }


    public byte Id
    {
      get; set;
    }

    public int Length
    {
      get; set;
    }

    public VariableTypeCode Type
    {
      get; set;
    }


    public string Name
    {
      get { return name; }
      set { name= value; }
    }

    public string Description
    {
      get { return description; }
      set { description= value; }
    }

    public string Enumerations
    {
      get { return enumerations; }
      set { enumerations= value; }
    }

    public string Categories
    {
      get { return categories; }
      set { categories= value; }
    }


    public UnitsCode Units
    {
      get; set;
    }

    public byte Decimals
    {
      get; set;
    }

    public int Minimum
    {
      get; set;
    }

    public int Maximum
    {
      get; set;
    }

    public int Default
    {
      get; set;
    }

    public bool IsReadOnly
    {
      get; set;
    }

    public bool IsWriteOnly
    {
      get; set;
    }

    public bool IsVolatile
    {
      get;  set;
    }

    public bool IsSubcribable
    {
      get;  set;
    }

    public bool IsUnsigned
    {
      get; set;
    }

    public bool IsParameter
    {
      get; set;
    }

    public bool HasLimits
    {
      // Limits count as set when either bound is nonzero, so a declared range of exactly 0 to 0
      // counts as no limits and falls back to the size-based range.
      get { return (Minimum != 0 || Maximum != 0); }
    }

    public TimeSpan DefaultPeriod
    {
      get; set;
    }

    public BooleanMeaningCode BooleanMeaning
    {
      get; set;
    }


    // Meta

    public string Information
    {
      get { return String.Format("{0}   (Min: {1},  Max: {2}{3})", description, ActualMinimum, ActualMaximum, (IsReadOnly ? ", Read Only" : null)); }
    }

    public long ActualMinimum
    {
      // Without limits, the bound comes from PrimitiveExtensions for a width of Length*8 bits,
      // signed or unsigned as IsUnsigned says. For example, Length 2 asks for the 16-bit bound.
      get { return (HasLimits? Minimum : PrimitiveExtensions.MinValueOf(Length * 8, IsUnsigned)); }
    }

    public long ActualMaximum
    {
      get { return (HasLimits? Maximum : PrimitiveExtensions.MaxValueOf(Length * 8, IsUnsigned)); }
    }

    public long ActualDefault
    {
      get
      {
        // Clamps Default into the actual range. With Minimum 10, Maximum 20 and Default 0 the
        // result is 10; with Default 25 it is 20.
        long   result= Default;

        if(result < ActualMinimum)
          result= ActualMinimum;

        if(result > ActualMaximum)
          result= ActualMaximum;

        return result;
      }
    }


    public bool HasData
    {
      get { return true; }
    }

    public void Encode(IDataStream stream)
    {
      EncodeTo(stream);
    }

    public void Decode(IDataStream stream,  int limit)
    {
      // Throws with the problem's message instead of returning the problem as DecodeFrom does.
      var problem= DecodeFrom(stream);

      if(problem != null)
        throw new Exception(problem.Message);
    }

    public void EncodeTo(IDataStream stream)
    {
      // Both checks run before any byte is written, so a rejected definition leaves the stream
      // untouched.
      if(IsReadOnly && IsWriteOnly)
        throw new Exception("Variable cannot be both read only and write only");

      if(IsSubcribable && IsWriteOnly)
        throw new Exception("Varible cannot be both subsribable and write only");

      stream.WriteTerminatedString(Name);
      stream.WriteTerminatedString(Description);

      stream.WriteByte(Id);
      // Length is cast to a byte, so a value above 255 loses its high bits.
      stream.WriteByte((byte)Length);
      // Hermes codes Timestamp7 and Timespan one step lower, as DecodeFrom reads them.
      stream.WriteByte((byte)(IsHermes && (Type == VariableTypeCode.Timestamp7 || Type == VariableTypeCode.Timespan) ? Type - 1 : Type));
      stream.WriteByte((byte)Units);
      stream.WriteByte(Decimals);

      stream.WriteInt(Minimum);
      stream.WriteInt(Maximum);

      // The bit order here depends on IsHermes; see Flags.
      stream.WriteByte(Flags);

      // A Hermes record ends after the flags byte, except that a boolean adds its meaning byte.
      // The other layout always carries the meaning byte plus the enumerations and categories
      // strings.
      if(IsHermes)
      {
        if(Type == VariableTypeCode.Boolean)
          stream.WriteByte((byte)BooleanMeaning);
      }
      else
      {
        stream.WriteByte((byte)BooleanMeaning);

        stream.WriteTerminatedString(Enumerations);
        stream.WriteTerminatedString(Categories);
      }
    }

    /// <summary>
    /// Returns a problem instead of throwing. Fields read before the problem stay set on this
    /// instance.
    /// </summary>
    public IProblem DecodeFrom(IDataStream stream)
    {
      if(stream.RemainingBytes < MinLength)
        return new MessageProblem{Message= "Buffer is too short"};

      // Reads straight into the backing field, capped at MaxNameLength.
      if(!Message.ReadTerminatedString(out name, stream, MaxNameLength, false))
        return new MessageProblem{Message= "Invalid name field"};

      if(!Message.ReadTerminatedString(out description, stream, MaxDescLength, false))
        return new MessageProblem{Message= "Invalid description field"};

      Id          = stream.ReadByte();
      Length      = stream.ReadByte();
      Type        = (VariableTypeCode)stream.ReadByte();

      // A Hermes Timestamp6 code is taken as Timestamp7, and a Hermes Timestamp7 code as Timespan;
      // EncodeTo applies the reverse step.
      if(IsHermes)
        switch(Type)
        {
        case VariableTypeCode.Timestamp6:
          Type= VariableTypeCode.Timestamp7;
          break;

        case VariableTypeCode.Timestamp7:
          Type= VariableTypeCode.Timespan;
          break;
        }

      // This check runs after the Hermes remap, so it tests the remapped code.
      if(Type >= VariableTypeCode.MaxValue)
        return new MessageProblem{Message= "Unsupported type"};

      Units       = (UnitsCode)stream.ReadByte();

      if(Units >= UnitsCode.MaxValue)
        return new MessageProblem{Message= "Unsupported units"};

      Decimals    = stream.ReadByte();

      Minimum     = stream.ReadInt();
      Maximum     = stream.ReadInt();

      Flags       = stream.ReadByte();

      if(IsHermes)
      {
        if(Type == VariableTypeCode.Boolean)
          BooleanMeaning= (BooleanMeaningCode)stream.ReadByte();
      }
      else
      {
        BooleanMeaning= (BooleanMeaningCode)stream.ReadByte();

        if(!Message.ReadTerminatedString(out enumerations, stream, MaxEnumerationsLength, false))
          return new MessageProblem{Message= "Invalid enumerations field"};

        if(!Message.ReadTerminatedString(out categories, stream, MaxCategoriesLength, false))
          return new MessageProblem{Message= "Invalid categories field"};
      }

      // Empty text fields are stored as null, so later null checks treat an empty field as absent.
      if(name == String.Empty)
        name= null;
      if(description == String.Empty)
        description= null;
      if(enumerations == String.Empty)
        enumerations= null;
      if(categories == String.Empty)
        categories= null;

      return null;
    }

    public void ThrowIfNotValid()
    {
      var error= (string)null;

      // Only Integer and String definitions are checked, and all other types pass. Integer needs
      // an actual range that is not inverted and a Length from 1 to 4; String needs a positive
      // Length. Only the first failing check is reported.
      switch(Type)
      {
      case VariableTypeCode.Integer:
        if(ActualMinimum > ActualMaximum)
          error= "Invalid range";
        else
        if(Length < 1 || Length > 4)
          error= "Invalid length";
        else
        if(Decimals < 0)
          error= "Invalid decimals";
        break;

      case VariableTypeCode.String:
        if(Length <= 0)
          error= "Invalid length";
        break;
      }

      if(error != null)
        throw new InvalidOperationException("Bad variable definition '{0}'.  {1}".Using(Name, error));
    }

    public bool HasSameSettingsAs(VariableDefinition that)
    {
      // Compares flags through the packed Flags byte, which depends on each side's IsHermes;
      // without Hermes, IsParameter is left out. Description, Enumerations and Categories are not
      // compared.
      return  Id          == that.Id          &&
              Name        == that.Name        &&
              Type        == that.Type        &&
              Length      == that.Length      &&
              Units       == that.Units       &&
              Decimals    == that.Decimals    &&
              Minimum     == that.Minimum     &&
              Maximum     == that.Maximum     &&
              Flags       == that.Flags       &&
              BooleanMeaning == that.BooleanMeaning;
    }

    /// <summary>
    /// Lists each differing field as "Field: this/that" followed by the delimiter, which defaults
    /// to a newline. Equal definitions give an empty string. Id and Description are not compared.
    /// </summary>
    public string Differences(VariableDefinition that, string delimiter= null)
    {
      if(delimiter == null)
        delimiter= Environment.NewLine;

      var result= new StringBuilder();

      result.Append(Name        == that.Name        ? String.Empty : String.Format("Name: {0}/{1}{2}", Name,        that.Name,     delimiter));
      result.Append(Type        == that.Type        ? String.Empty : String.Format("Type: {0}/{1}{2}", Type,        that.Type,     delimiter));
      result.Append(Length      == that.Length      ? String.Empty : String.Format("Length: {0}/{1}{2}", Length,     that.Length,   delimiter));
      result.Append(Units       == that.Units       ? String.Empty : String.Format("Units: {0}/{1}{2}", Units,      that.Units,    delimiter));
      result.Append(Decimals    == that.Decimals    ? String.Empty : String.Format("Decimals: {0}/{1}{2}", Decimals, that.Decimals, delimiter));
      result.Append(Minimum     == that.Minimum     ? String.Empty : String.Format("Minimum: {0}/{1}{2}", Minimum,  that.Minimum,  delimiter));
      result.Append(Maximum     == that.Maximum     ? String.Empty : String.Format("Maximum: {0}/{1}{2}", Maximum,  that.Maximum,  delimiter));
      result.Append(IsReadOnly  == that.IsReadOnly  ? String.Empty : String.Format("IsReadOnly: {0}/{1}{2}", IsReadOnly,   that.IsReadOnly,   delimiter));
      result.Append(IsWriteOnly == that.IsWriteOnly ? String.Empty : String.Format("IsWriteOnly: {0}/{1}{2}", IsWriteOnly,  that.IsWriteOnly,  delimiter));
      result.Append(IsVolatile  == that.IsVolatile  ? String.Empty : String.Format("IsVolatile: {0}/{1}{2}", IsVolatile,   that.IsVolatile,   delimiter));
      result.Append(IsSubcribable == that.IsSubcribable  ? String.Empty : String.Format("IsSubcribable: {0}/{1}{2}", IsSubcribable, that.IsSubcribable, delimiter));
      result.Append(IsUnsigned  == that.IsUnsigned  ? String.Empty : String.Format("IsUnsigned: {0}/{1}{2}", IsUnsigned,   that.IsUnsigned,   delimiter));
      result.Append(IsParameter == that.IsParameter ? String.Empty : String.Format("IsParameter: {0}/{1}{2}", IsParameter,  that.IsParameter,  delimiter));
      result.Append(BooleanMeaning == that.BooleanMeaning ? String.Empty : String.Format("BooleanMeaning: {0}/{1}{2}", BooleanMeaning, that.BooleanMeaning,  delimiter));

      return result.ToString();
    }

    public void CopyFrom(VariableDefinition that)
    {
      // Id and Type must match and are not copied. Default, DefaultPeriod, Enumerations,
      // Categories and IsHermes also keep their current values.
      if(Id != that.Id)
        throw new Exception("Cannot copy settings to definition with different id.");

      if(Type != that.Type)
        throw new Exception("Cannot copy settings to defintion with different type.");

      Name        = that.Name;
      Description = that.Description;
      Length      = that.Length;
      Units       = that.Units;
      Decimals    = that.Decimals;
      Minimum     = that.Minimum;
      Maximum     = that.Maximum;
      IsReadOnly  = that.IsReadOnly;
      IsWriteOnly = that.IsWriteOnly;
      IsVolatile  = that.IsVolatile;
      IsSubcribable = that.IsSubcribable;
      IsUnsigned  = that.IsUnsigned;
      IsParameter = that.IsParameter;
      BooleanMeaning = that.BooleanMeaning;
    }


    public override string ToString()
    {
      return Objects.Dump(this);
    }


    /// <summary>
    /// Packs the boolean properties into one byte, with each array index a flag position. Hermes
    /// uses eight positions, and the fifth and sixth are always false.
    /// </summary>
    byte Flags
    {
      get
      {
        if(IsHermes)
          return (byte)(new bool[] {IsReadOnly, IsVolatile, IsSubcribable, IsUnsigned, false, false, IsParameter, IsWriteOnly }).BoolsToFlags();
        else
          return (byte)(new bool[] {IsReadOnly, IsWriteOnly, IsVolatile, IsSubcribable, IsUnsigned }).BoolsToFlags();
      }
      set
      {
        if(IsHermes)
          {
          var flags= (int)value;

          // The fifth and sixth entries do nothing, so those Hermes flag positions are dropped on
          // decode.
          flags.FlagsToBools(new Action<bool>[] {b => IsReadOnly       = b,
                                                 b => IsVolatile       = b,
                                                 b => IsSubcribable    = b,
                                                 b => IsUnsigned       = b,
                                                 b => {},
                                                 b => {},
                                                 b => IsParameter      = b,
                                                 b => IsWriteOnly      = b});
        }
        else
        {
          var flags= (int)value;

          flags.FlagsToBools(new Action<bool>[] {b => IsReadOnly       = b,
                                                 b => IsWriteOnly      = b,
                                                 b => IsVolatile       = b,
                                                 b => IsSubcribable    = b,
                                                 b => IsUnsigned       = b});
        }
      }
    }
  }
}
