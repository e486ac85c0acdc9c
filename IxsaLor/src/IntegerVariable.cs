/*
 * Holds a signed or unsigned whole number coded in Length bytes, checks each new value against
 * what those bytes can hold, and reports changes. Setting Value to a different number validates it
 * with IsValidValue, marks ValueWasChanged and raises ValueChangedTo with the new number, while
 * setting an equal number does nothing, not even validation. Decoding and copying store through
 * that same setter, so they validate and notify too. Units, Decimals, Minimum and Maximum are
 * carried from the definition but play no part in the checks shown here.
 */
#region

using System;
using FrameworkExtensions;

#endregion

namespace IxsaLor
    {
    /// <summary>
    /// A variable that holds a whole number of 1, 2 or 4 bytes.
    /// </summary>
    public class IntegerVariable : Variable
        {
        #region Fields

        private Action<long> valueChangedTo;
        private long value;

        #endregion Fields

        #region Events

        /// <summary>
        /// Fires when the value has been changed.
        /// </summary>
        public event Action<long> ValueChangedTo { add { valueChangedTo += value; } remove { valueChangedTo -= value; } }

        #endregion Events

        #region Identity

        public IntegerVariable()
            {
            }


        public IntegerVariable( VariableDefinition definition ) : base( definition )
            {
            this.Units = definition.Units;
            this.Decimals = definition.Decimals;
            this.Minimum = definition.ActualMinimum;
            this.Maximum = definition.ActualMaximum;
            this.IsReadOnly = definition.IsReadOnly;
            this.IsWriteOnly = definition.IsWriteOnly;
            this.IsUnsigned = definition.IsUnsigned;
            // Order matters: Length (set by the base constructor) and IsUnsigned must already be
            // in place, because the setter validates against them.
            this.Value = (int)definition.ActualDefault;
            }

        #endregion Identity

        #region Properties

        public override VariableTypeCode Type
            {
            get { return VariableTypeCode.Integer; }
            }

        public override object Object
            {
            get { return Value; }
            }

        /// <summary>
        /// Gets or sets the value of this variable.
        /// </summary>
        public long Value
            {
            get { return value; }
            set
                {
                if ( this.value != value )
                    {
                    if ( !IsValidValue( value ) )
                        {
                        // Only a changed value gets here: with Length 1 and IsUnsigned, 255 passes
                        // but 256 throws, and with a Length other than 1, 2 or 4 every new value
                        // throws.
                        throw new ArgumentOutOfRangeException( "Value" );
                        }
                    this.value = value;
                    ValueWasChanged = true;
                    // Listeners run after the value is stored and the changed flag is set.
                    valueChangedTo.Fire( this.value );
                    }
                }
            }

        /// <summary>
        /// In the default unchecked context these views keep only the low bits, so 200 read through
        /// AsSByte gives -56.
        /// </summary>
        public sbyte AsSByte
            {
            get { return (sbyte)Value; }
            }

        public byte AsByte
            {
            get { return (byte)Value; }
            }

        public short AsShort
            {
            get { return (short)Value; }
            }

        public ushort AsUShort
            {
            get { return (ushort)Value; }
            }

        public int AsInt
            {
            get { return (int)Value; }
            }

        public uint AsUInt
            {
            get { return (uint)Value; }
            }

        public UnitsCode Units { get; set; }

        public int Decimals { get; set; }

        public long Minimum { get; set; }

        public long Maximum { get; set; }

        public bool IsReadOnly { get; set; }

        public bool IsWriteOnly { get; set; }

        public bool IsUnsigned { get; set; }

        #endregion Properties

        #region Coding

        public override void EncodeValueTo( IDataStream stream )
            {
            // The value is narrowed to int before IDataStream.Write, which is given Length as the
            // byte count.
            stream.Write( (int)Value, Length );
            }


        public override MessageProblem DecodeValueFrom( IDataStream stream )
            {
            // A short stream is reported as a problem instead of being read past its end; Value is
            // left untouched in that case.
            if ( stream.RemainingBytes < Length )
                {
                return new MessageProblem { Message = "Buffer is too short" };
                }
            // IsUnsigned picks the Read flag, and the unsigned result is widened through uint
            // before being stored as a long.
            if ( IsUnsigned )
                {
                Value = (uint)stream.Read( Length, true );
                }
            else
                {
                Value = stream.Read( Length, false );
                }
            return null;
            }


        /// <summary>
        /// Gets whether the value fits in the length and signedness of this variable.
        /// </summary>
        public bool IsValidValue( long value )
            {
            // The bounds are those of the built-in type with the same size and signedness:
            // unsigned Length 2 allows 0 to 65535, signed Length 2 allows -32768 to 32767.
            if ( IsUnsigned )
                {
                switch ( Length )
                    {
                    case 1:
                        return value >= 0 && value <= byte.MaxValue;
                    case 2:
                        return value >= 0 && value <= ushort.MaxValue;
                    case 4:
                        return value >= 0 && value <= uint.MaxValue;
                    default:
                        return false;
                    }
                }

            switch ( Length )
                {
                case 1:
                    return value >= sbyte.MinValue && value <= sbyte.MaxValue;
                case 2:
                    return value >= short.MinValue && value <= short.MaxValue;
                case 4:
                    return value >= int.MinValue && value <= int.MaxValue;
                default:
                    return false;
                }
            }


        protected override void SafeCopyValue( Variable that )
            {
            // Reached through CopyValueFrom after Type and Id have matched; going through Value
            // validates the copied number and raises ValueChangedTo when it differs.
            Value = ( that as IntegerVariable ).Value;
            }

        #endregion Coding
        }
    } // ns
