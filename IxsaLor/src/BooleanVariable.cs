/*
 * Holds one true/false value, records whether it changed, and codes it as a single byte in a data
 * stream. The Value setter sets the inherited ValueWasChanged flag only on a real change, so
 * decoding or copying an equal value leaves the flag as it was. DecodeValueFrom returns a
 * MessageProblem when no byte is left and null on success.
 */
#region

using FrameworkExtensions;

#endregion

namespace IxsaLor
    {
    /// <summary>
    /// A variable that holds an on/off value.
    /// </summary>
    public class BooleanVariable : Variable
        {
        #region Fields

        private bool value;

        #endregion Fields

        #region Identity

        public BooleanVariable()
            {
            }


        public BooleanVariable( VariableDefinition definition ) : base( definition )
            {
            // Only the access flags are taken here; the base constructor has already copied Id,
            // Name, Description and Length from the same definition.
            this.IsReadOnly = definition.IsReadOnly;
            this.IsWriteOnly = definition.IsWriteOnly;
            }

        #endregion Identity

        #region Properties

        public override VariableTypeCode Type
            {
            get { return VariableTypeCode.Boolean; }
            }

        public override object Object
            {
            get { return Value; }
            }

        /// <summary>
        /// Gets or sets the value of this variable.
        /// </summary>
        public bool Value
            {
            get { return value; }
            set
                {
                if ( this.value != value )
                    {
                    this.value = value;
                    ValueWasChanged = true;
                    }
                }
            }

        public bool IsReadOnly { get; set; }

        public bool IsWriteOnly { get; set; }

        #endregion Properties

        #region Coding

        public override void EncodeValueTo( IDataStream stream )
            {
            // Exactly one byte is written whatever Length holds: 1 for true, 0 for false.
            stream.WriteByte( Value ? 1 : 0 );
            }


        public override MessageProblem DecodeValueFrom( IDataStream stream )
            {
            if ( stream.RemainingBytes < 1 )
                {
                return new MessageProblem { Message = "Buffer too short" };
                }
            // Any nonzero byte reads as true, so a received 0x02 decodes as true and is later
            // encoded back as 1.
            Value = stream.ReadByte() > 0;
            return null;
            }


        protected override void SafeCopyValue( Variable that )
            {
            // Reached through CopyValueFrom, which has already required matching Type and Id;
            // going through Value keeps the change tracking.
            Value = ( that as BooleanVariable ).Value;
            }

        #endregion Coding
        }
    } // ns
