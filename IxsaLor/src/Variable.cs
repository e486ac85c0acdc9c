#region

using FrameworkExtensions;

#endregion

namespace IxsaLor
    {
    /// <summary>
    /// Defines a single-value that may be sent or received in a communication message.
    /// This class should be base-extended to define the specific kind of variable.
    /// </summary>
    public abstract class Variable
        {
        #region Connstants

        /// <summary>
        /// These are the bounds on the encoded size of one variable in a message.
        /// </summary>
        public const int MinimumCodedLength = 2;
        public const int MaximumCodedLength = 7;

        #endregion Connstants

        #region Fields

        #endregion Fields

        #region Properties

        /// <summary>
        /// The type of variable.
        /// </summary>
        public abstract VariableTypeCode Type { get; }

        /// <summary>
        /// Gets the value of this variable as a .NET object.
        /// </summary>
        public abstract object Object { get; }

        #endregion Properties

        #region Coding

        /// <summary>
        /// Writes/Encodes the value of this variable to a buffer.
        /// </summary>
        public abstract void EncodeValueTo( IDataStream stream );


        /// <summary>
        /// Reads/Decodes from a buffer the value of this variable.
        /// </summary>
        /// <returns>If there is a problem, it is returned, else null.</returns>
        public abstract MessageProblem DecodeValueFrom( IDataStream stream );


        /// <summary>
        /// Directly copies the value from another variable.
        /// The inheriting class may use a fix-cast.
        /// </summary>
        protected abstract void SafeCopyValue( Variable that );

        #endregion Coding

        #region Identity

        public Variable()
            {
            }


        /// <summary>
        /// Only identity and length are copied here; subclasses copy their own range, flag and
        /// default fields.
        /// </summary>
        public Variable( VariableDefinition definition )
            {
            this.Id = definition.Id;
            this.Name = definition.Name;
            this.Description = definition.Description;
            this.Length = definition.Length;
            }

        /// <summary>
        /// Gets or sets the unique id of this variable.
        /// </summary>
        public byte Id { get; set; }

        /// <summary>
        /// Gets the name of this variable.
        /// For non-known variables this may be populated whenever possible.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets the description of this variable.
        /// For non-known variable this may be populated whenever possible.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the number of bytes of length required to encode this variable.
        /// </summary>
        public int Length { get; set; }

        /// <summary>
        /// Gets or sets whether this variable's value has been changed from it's original value.
        /// Value changes are tracked by inheriting classes.
        /// </summary>
        public bool ValueWasChanged { get; set; }

        // ====================================================================================================================
        /// <summary>
        /// Copies the value from another variable. Both variables must have the same type and id.
        /// </summary>
        // ====================================================================================================================
        public void CopyValueFrom( Variable that )
            {
            // The type is checked first, so SafeCopyValue implementations can cast that to their
            // own type without checking.
            if ( this.Type != that.Type )
                {
                throw new System.Exception( "Variable types do not match" );
                }
            if (this.Id != that.Id)
                {
                throw new System.Exception( "Variable Ids to not match" );
                }
            // This goes through the subclass's Value setter, so change tracking and range checks
            // still apply.
            this.SafeCopyValue(that);
            }

        // ====================================================================================================================
        /// <summary>
        /// Gets whether this variable has the same value as the specified object.
        /// </summary>
        // ====================================================================================================================
        public virtual bool HasSameValueAs( object value )
            {
            // This compares the boxed value, so for example an IntegerVariable is compared as a
            // long.
            return Object.HasSameValueAs(value);
            }

        #endregion Identity

        #region Base Overrides

        public override string ToString()
            {
            return Object.ToString();
            }

        #endregion
        }
    } // ns
