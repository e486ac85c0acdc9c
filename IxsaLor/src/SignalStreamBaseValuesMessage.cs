/*
 * Gives the signal-value messages their shared traits: a list of integer signals, a coded length
 * of 1 to 255 bytes, and the high-frequency flag.
 */
namespace IxsaLor
{
    using System.Collections.Generic;
    using FrameworkExtensions;

    // SignalStreamValues or SignalRecordValues
    abstract class SignalStreamBaseValuesMessage : Message
    {
        public                                          SignalStreamBaseValuesMessage()
                                                        {
                                                            // Starts with an empty list so encoders see no null
                                                            // unless a caller assigns one.
                                                            Signals = new List<int>();
                                                        }

        public        override bool                     IsHighFrequency { get { return true; } }

        public        override int                      MinimumCodedLength { get { return 1; } }
        public        override int                      MaximumCodedLength { get { return 255; } }

        public                IList<int>                Signals { get; set; }
    }
}
