#region

using FrameworkExtensions;

#endregion

namespace IxsaLor
    {
    /// <summary>
    /// A variable that holds one of a set of choices, coded in a single byte.
    /// </summary>
    public class EnumerationVariable : IntegerVariable
        {
        public EnumerationVariable()
            {
            // Fixing Length at 1 means that, with IsUnsigned false, values are limited to -128
            // through 127 until it is changed.
            Length = 1;
            }


        public override VariableTypeCode Type
            {
            get { return VariableTypeCode.Enumeration; }
            }
        }
    } // ns
