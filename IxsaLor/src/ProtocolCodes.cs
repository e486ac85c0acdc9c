/*
 * Defines codes for the message protocol, the stream encoding, the signal encoding and units.
 */
namespace IxsaLor
{
    public enum MessageProtocolCode
    {
        Universal = 0,
        Kinnex = 1,
        HermesPrototype = 100,
        HermesAlpha1 = 101
    }

    public enum StreamEncodingCode
    {
        Unknown = 0,
        Stream1 = 1,
        FUTURE = 10,
        Plie = 100,
        HermesGen3 = 101
    }

    public enum SignalEncodingCode
    {
        Default = 0,
        SByteKeys = 1,
        ShortKeys = 2,
        IntKeys = 3,
        Values = 4
    }

    public enum UnitsCode
    {
        Count = 0,
        Percent = 1,
        Angle = 2,
        Pressure = 3,
        Pound = 4,
        Kilogram = 5,
        INVALID,
        /// <summary>
        /// INVALID takes 6, after Kilogram at 5, and REGISTER and MaxValue are that same 6, so real
        /// units are 0 to 5.
        /// </summary>
        REGISTER = INVALID,
        MaxValue = INVALID
    }
}
