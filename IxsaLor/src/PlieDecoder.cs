/*
 * Decodes a paged binary recording stream into Message notifications. The incoming bytes are split
 * on the "%%page " marker. The first piece is parsed as a text header that sets the format
 * version, calibration offsets and signal count, and each later piece is a page of bit-packed
 * 16-bit frames. The header must be handled before any page because it sizes the shared values
 * array, whose last slot holds the current state set by events. Value frames update this array
 * with absolute or delta encodings and, unless marked sync, publish it as a signals message.
 * Errors thrown while handling a buffer are reported and end the subscription, while page faults
 * reported as problems only skip that page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using FrameworkExtensions;

namespace IxsaLor
{
    /// <summary>
    /// Publishes a definitions or labels message once from the header, then signals and event
    /// messages per frame, with Dump and Info as side channels for diagnostic text.
    /// </summary>
    public class PlieDecoder : Observable<Message>
    {
        //>>>> ESSENTIAL CONSTANTS
        private byte LF = 10;

        /// <summary>
        /// Event codes are read as a raw 4-bit number and cast, so member order is the wire
        /// encoding (DIFFTIME is 0, POWERSAVE is 7); codes 8 to 15 have no member and fall into the
        /// ignored default case.
        /// </summary>
        private enum EventType
        {
            DIFFTIME,
            EXTENDCHG,
            STATECHG,
            OVERRUN,
            SOLFIRE,
            USER,
            FILL,
            POWERSAVE,
        }

        //>>>> ENCODING TYPES

        private enum FrameType
        {
            /// <summary>
            /// Version-independent frame kinds; INVALID stands for a code with no mapping and makes
            /// OnPage throw.
            /// </summary>
            Values,
            Time,
            Event,
            INVALID,
        }

        /// <summary>
        /// Raw frame-type codes for versions 4 and 5; LOAD_ABS has no mapping in ToFrameType, so a
        /// frame carrying it is rejected.
        /// </summary>
        private enum FrameType4
        {
            LOAD_DIFF,                 //LOAD_DIFF 0
            LOAD_ABS,
            TIME_ABS,                  //TIME_ABS 2
            EVENT                      //EVENT 3
        }


        /// <summary>
        /// Raw frame-type codes for version 6; VARS shares code 0 with LOAD_DIFF, and code 3 has no
        /// member, so it maps to INVALID.
        /// </summary>
        private enum FrameType6
        {
            VARS,
            TIME_ABS,
            EVENT
        }

        /// <summary>
        /// Version 4 and 5 value encodings: 1W and 2W add packed deltas to the running values, 3W
        /// loads absolute readings, and 3WS does the same but holds back output.
        /// </summary>
        public enum DiffType4
        {
            LOAD_DIFF_TYPE_1W,
            LOAD_DIFF_TYPE_2W,
            LOAD_DIFF_TYPE_3W,
            LOAD_DIFF_TYPE_3WS,
        }

        //NOTE: different from 4
        public enum DiffType6
        {
            /// <summary>
            /// Version 6 encodings all add deltas of 4, 8 or 12 bits per signal; codes 2 and 3
            /// match 3W and 3WS by number, so OnPage's first-frame check accepts them, and 12BS
            /// likewise suppresses output.
            /// </summary>
            VARS_DIFF_TYPE_4B,
            VARS_DIFF_TYPE_8B,
            VARS_DIFF_TYPE_12B,
            VARS_DIFF_TYPE_12BS,
        }

        //>>>> STASTE MACHINE CONSTANTS

        private int stateMult = 100;
        /// <summary>
        /// Display offset and scale given to the State signal definition in versions 4 and 5,
        /// alongside stateMult above.
        /// </summary>
        private int stateOffset = 2000;
        /// <summary>
        /// Display scale for the Angle definition, which is sent with two decimals because
        /// OutputAngle emits hundredths of the table's angle values.
        /// </summary>
        private double angleScale = 25;

        //Angle
        private static int[][] CountsToAngleTable;
        /// <summary>
        /// Precomputed angle for every count from 0 to 2864, filled once by CreateAngleLookup.
        /// </summary>
        private static double[] CountsToAngleLookup;

        //>>>> CONSTRUCTION

        static PlieDecoder()
        {
            // Calibration rows of count and angle in rising count order; CountsToAngle
            // interpolates between neighbouring rows, so the order must stay ascending.
            CountsToAngleTable =
            new[]
            {
                new[] {2, -2},
                new[] {103, 0},
                new[] {333, 5},
                new[] {562, 10},
                new[] {790, 15},
                new[] {1006, 20},
                new[] {1207, 25},
                new[] {1392, 30},
                new[] {1558, 35},
                new[] {1707, 40},
                new[] {1839, 45},
                new[] {1952, 50},
                new[] {2051, 55},
                new[] {2135, 60},
                new[] {2206, 65},
                new[] {2267, 70},
                new[] {2317, 75},
                new[] {2356, 80},
                new[] {2385, 85},
                new[] {2417, 90},
                new[] {2487, 95},
                new[] {2606, 100},
                new[] {2718, 105},
                new[] {2787, 110},
                new[] {2827, 115},
                new[] {2852, 120},
                new[] {2865, 125},
            };
            // Must follow the table assignment, since the lookup is built from the table and sized
            // by its last count.
            CreateAngleLookup();
        }

        //>>>> EVENTS

		private Action<string> dump;
		/// <summary>
		/// Handlers are combined into the backing field with a compare-and-swap loop: if another
		/// thread replaced the delegate between the read and the exchange, CompareExchange returns
		/// the newer value and the combine is retried on it, so no concurrent add or remove is
		/// lost.
		/// </summary>
		public event Action<string> Dump
		{
			add
			{
				Action<string> prev;
				Action<string> current = dump;
				
				do
				{
					prev = current;
                    current = Interlocked.CompareExchange<Action<string>>(ref dump, Delegate.Combine(prev, value) as Action<string>, prev);
				}
				while (current != prev);
			}
			// Same retry loop with Delegate.Remove; removing a handler that was never added leaves
			// the delegate unchanged.
			remove 
			{
				Action<string> prev;
				Action<string> current = dump;
				
				do
				{
					prev = current;
					current = Interlocked.CompareExchange<Action<string>>(ref dump, Delegate.Remove(prev, value) as Action<string>, prev);
				}
				while (current != prev);
			}
		}


		private Action<string> info;
		/// <summary>
		/// Receives the header text and, for version 6, each parsed setting; add and remove use the
		/// same lock-free loop as Dump.
		/// </summary>
		public event Action<string> Info
		{
			add
			{
				Action<string> prev;
				Action<string> current = info;
				
				do
				{
					prev = current;
                    current = Interlocked.CompareExchange<Action<string>>(ref info, Delegate.Combine(prev, value) as Action<string>, prev);
				}
				while (current != prev);
			}
			remove 
			{
				Action<string> prev;
				Action<string> current = info;
				
				do
				{
					prev = current;
					current = Interlocked.CompareExchange<Action<string>>(ref info, Delegate.Remove(prev, value) as Action<string>, prev);
				}
				while (current != prev);
			}
		}

        //>>>> OBSERVABLE INTERFACE

        public IObservable<byte> Input { set { SetInput(value); } }

        //>>>> INDIVIDUAL ACTION INTEFACE
        //NOTE: This is so that decoders are also usable on their own, without a full observable system
        public Action<string> DumpEvent { set { Dump += value; } }
        /// <summary>
        /// Setter-only properties that attach a handler, so a decoder can be wired up in an object
        /// initializer; assigning twice adds both handlers rather than replacing the first.
        /// </summary>
        public Action<string> InfoEvent { set { Info += value; } }

        /// <summary>
        /// The "%%page " marker is consumed by the split, so the first chunk is the header and each
        /// later chunk starts with its page number. An exception while decoding a chunk is
        /// forwarded as an error and disposes the subscription, so later pages are not decoded;
        /// upstream errors and completion pass straight through.
        /// </summary>
        public void SetInput(IObservable<byte> input)
        {
            subscription =
                input.Split("%%page ".ToBytes()).SubscribeEx
                (
                    buffer =>
                    {
                        try
                        {
                            if (!gotHeader)
                            {
                                // First buffer is header text
                                OnHeader(buffer);
                                // Set only after OnHeader returns; a failing header throws first
                                // and the subscription is dropped, so no page is decoded without a
                                // version and a values array.
                                gotHeader = true;
                            }
                            else
                            {
                                OnPage(buffer);
                            }
                        }
                        catch (Exception error)
                        {
                            NotifyError(error);
                            Unsubscribe();
                        }
                    },
                    error => NotifyError(error),
                    () => NotifyCompleted()
                );
        }

        //>>>> PRIVATE ASSETS
        private bool gotHeader;
        /// <summary>
        /// 4 or 5 from "%%ver", or the PLIE3 number plus 5; chooses the frame enum and the
        /// values-frame reader.
        /// </summary>
        private int version;
        private int signalCount;
        /// <summary>
        /// Starts null, and += 1 on a null uint? leaves it null, so it only counts frames once
        /// SetTime has given it a value.
        /// </summary>
        private uint? time;
        /// <summary>
        /// Running values kept across frames and pages, plus a last slot for the state from
        /// STATECHG events; OnHeader allocates signalCount + 1 entries.
        /// </summary>
        private int[] values;
        /// <summary>
        /// Moment and rate offsets are only passed on in the signal definitions, while angleOffset
        /// is added to raw angle counts before the lookup.
        /// </summary>
        private int momentOffset;
        private int angleOffset;
        private int rateOffset;

        private IDisposable subscription;

        //>>>> INPUT HANDLING

        private void OnHeader(IList<byte> buffer)
        {
            // The header must be all printable after end-of-line cleanup, so a binary stream fails
            // here before any version search.
            string header = buffer.ToCharString().CleanUpEols();
            if (!header.HasAllPrintable(true))
                throw new Exception("Invalid file format. Header is not text.");

            info.Fire(header);

            //>>> Process header text

            //>Find Version number
            int ver = ParseInteger(header, @"%%ver\s(\d+)\s", 0);
            // A PLIE3 number takes precedence over "%%ver" when both are present; a missing or
            // zero number counts as absent, since ParseInteger yields 0 for both.
            int pver = ParseInteger(header, @"%%PLIE3\s+Ver\s(\d+)\s", 0);
            if ((ver == 0) && (pver == 0))
                throw new Exception("Invalid file format. Version not found");

            // PLIE3 version 1 gives 6, the only PLIE3 value the switch below accepts; 2 or more
            // gives 7 or higher and hits the default.
            if (pver > 0)
                version = pver + 5; //PLIE3 1 is equal to PLIE4 5
            else
                version = ver;

            //>Load Calibrations
            //Find Calibration values

            switch (version)
            {
                case 4:
                case 5:
                    // Calibrations are stored negated, so a MomentCal of 12 becomes an offset of
                    // -12; a missing line leaves the offset at 0.
                    momentOffset = -ParseInteger(header, @"MomentCal\s+(-?\d+)\s", 0);
                    rateOffset = -ParseInteger(header, @"RateCal\s+(-?\d+)\s", 0);
                    angleOffset = -ParseInteger(header, @"AngleCal\s+\(ac\)(-?\d+)\s", 0);

                    //Send our signal defintions as messages
                    if (version == 4)
                    {
                        // Four raw signals, and State is taken from values[4], the extra slot,
                        // which makes five definitions.
                        signalCount = 4;
                        NotifyNext(new ProtoSignalDefinitionsMessage
                        {
                            Signals = new List<ProtoSignalDefinition>
                            {
                                new ProtoSignalDefinition {Name = "Toe", CalibrationOffset = momentOffset},
                                new ProtoSignalDefinition {Name = "Heel", CalibrationOffset = momentOffset},
                                new ProtoSignalDefinition {Name = "Rate", CalibrationOffset = rateOffset},
                                new ProtoSignalDefinition {Name = "Angle", Units =  UnitsCode.Angle, Decimals = 2, DisplayScale = angleScale},
                                new ProtoSignalDefinition {Name = "State", DisplayOffset = stateOffset, DisplayScale = stateMult},
                            }
                        });
                    }
                    else
                    {
                        // Three raw signals, with State taken from the extra slot, here values[3].
                        signalCount = 3;
                        NotifyNext(new ProtoSignalDefinitionsMessage
                        {
                            Signals = new List<ProtoSignalDefinition>
                            {
                                new ProtoSignalDefinition {Name = "Moment", CalibrationOffset = momentOffset},
                                new ProtoSignalDefinition {Name = "Rate", CalibrationOffset = rateOffset},
                                new ProtoSignalDefinition {Name = "Angle", Units =  UnitsCode.Angle, Decimals= 2, DisplayScale = angleScale},
                                new ProtoSignalDefinition {Name = "State", DisplayOffset = stateOffset, DisplayScale = stateMult},
                            }
                        });
                    }
                    break;

                case 6:
                    {
                        //Load the settings defined in the file
                        var settings =
                            ParseNamesAndIntegers(header, @"\s--\s+(\w+)\s+\(\w+\)\s+=\s+(-?\d+)\s");

                        //Dump set up values
                        foreach (var setting in settings)
                            info.Fire(string.Format("{0}={1}", setting.Key, setting.Value));

                        //Find the signal count
                        signalCount = ParseInteger(header, @"\snVars\s(\d+)\s", 0);
                        // nVars must be present and positive; it sizes values and must equal the
                        // number of name lines read below.
                        if (signalCount <= 0)
                            throw new Exception("Could not find vars info in header");

                        //Find the name of the variables
                        var startIndex = header.IndexOf("nVars");
                        // Everything from seven characters past "nVars" (the keyword, a space and
                        // one count character) to the end of the header is read as one name per
                        // CRLF line, with blank lines dropped; any further text would count as a
                        // name and fail the length check.
                        var rawNames = header.Substring(startIndex + 7).Split(new[] {"\r\n"}, StringSplitOptions.RemoveEmptyEntries);
                        if (rawNames.Length != signalCount)
                            throw new Exception("Number of vars and number of names are not the same");

                        var names = new string[rawNames.Length];
                        var decimals = new int[rawNames.Length];

                        for (var i = 0; i < rawNames.Length; i++)
                        {
                            var rawName = rawNames[i];

                            //A name may be followed by a value or a setting name
                            var nameAndAdjust = rawName.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
                            names[i] = nameAndAdjust[0].Trim();

                            //Is there a corresponding setting:
                            if (nameAndAdjust.Length != 2)
                                continue;

                            //Try plain value
                            int actualAdjust;
                            // A numeric second token is used directly, so "Load 2" gives 2
                            // decimals; otherwise it must be a setting name, so "Load Res" takes
                            // the value parsed for Res.
                            if (int.TryParse(nameAndAdjust[1], out actualAdjust))
                            {
                                decimals[i] = actualAdjust;
                                continue;
                            }

                            //Not a value - must be a setting name
                            if (!settings.Keys.Contains(nameAndAdjust[1]))
                                throw new Exception("Could not match setting in header");

                            decimals[i] = settings[nameAndAdjust[1]];
                        }

                        //Now we have our array of labels we can send it the message decoder
                        NotifyNext(new ProtoLabelsMessage
                        {
                            Labels = names
                        });
                        break;
                    }

                default:
                    throw new Exception("Unsupported file version");
            }

            //Initial values - an extra blanked event value is there for when we get a event BTW
            values = new int[signalCount + 1];
            // The extra slot starts at 0 and only STATECHG events change it; CurrentValues also
            // prints it because it sits in the same array.
            values[signalCount] = 0;
        }

        /// <summary>
        /// Trims the trailer and final LF, reads the ASCII page number, skips a fixed header, then
        /// walks frames from a bit stream until fewer than 16 bits remain. Problems found before
        /// decoding are reported and skip the page. Decode errors throw, except a values-frame
        /// error in the last partial word, which is reported and ends only this page.
        /// </summary>
        private void OnPage(IList<byte> buffer)
        {
            //Cut off a post ending
            var end = buffer.IndexOf("%%END".ToBytes());
            // Only the text before the first "%%END" is kept, so the final page drops the trailer.
            if (end >= 0)
                buffer = buffer.Slice(0, end);

            //Error checking: Remove a redundant terminator (legacy)
            if (buffer.Count == 0)
            {
                OnProblem("Empty page was detected");
                return;
            }

            // A missing final LF is only reported; the page is still decoded with its last byte
            // kept.
            if (buffer[buffer.Count - 1] == LF)
                buffer = buffer.Slice(0, buffer.Count - 1);
            else
                OnProblem("Page buffer does not terminate in LF");

            //Decode page header
            var pageNumberEnd = buffer.IndexOf(LF);
            // The LF after the page number must be at index 1 to 5, giving a 1 to 5 character
            // number; 0 means the page began with LF and -1 means no LF was found.
            if ((pageNumberEnd <= 0) || (pageNumberEnd > 5))
            {
                OnProblem("Page number was not found");
                return;
            }

            int pageNumber;
            var rawnumbers = buffer.Slice(0, pageNumberEnd).ToCharString();
            if (!int.TryParse(rawnumbers, out pageNumber))
                throw new Exception("Could not parse page number");

            dump.Fire("Decoding page: " + pageNumber);

            // Skips the page number, its LF and four more bytes; for "12\n" the data starts at
            // byte 7.
            var offset = pageNumberEnd + 5;

            // The binary dump of the whole page is built only when a Dump handler is attached.
            if (dump != null)
            {
                foreach (var bytes in buffer.DumpBinaryDigits())
                    dump(bytes);
                dump("");
            }

            //Decode data
            buffer = buffer.Slice(offset);
            // An odd byte count cannot be swapped into words, so the exception ends decoding of
            // the whole stream.
            if (buffer.Count%2 > 0)
                throw new Exception("Frame buffer is not composed of 16 bit values");

            //Frame is made of 16 bit values - and presented in reverse order to what we now expect
            buffer.SwapPairs();

            if (dump != null)
            {
                foreach (var bytes in buffer.DumpBinaryDigits())
                    dump(bytes);
            }

            var stream = new BitStream(buffer);

            //Check and disregard "last page"
            // 0000000000000000 000100000100101 xxxxxxxxxxxxxxxx
            //This translates into first variablecount[0-3] of 4 bytes zero, first time offset 4133 ticks, last 16-bits unrelated
            var firstType = (FrameType4)stream.ReadPair();
            // The first frame is read with version 4 codes for every version. A page must open
            // with a values frame of diff code 2 or 3 (3W/3WS, or 12B/12BS in version 6);
            // otherwise it is reported and skipped. For example, an all-zero first word reads as
            // LOAD_DIFF with 1W and is rejected.
            var firstDiffType = (DiffType4) stream.ReadPair();
            if ((firstType != FrameType4.LOAD_DIFF) || ((firstDiffType != DiffType4.LOAD_DIFF_TYPE_3W) && (firstDiffType != DiffType4.LOAD_DIFF_TYPE_3WS)))
            {
                //Guessing this means the last page was bad
                NotifyProblem(new Problem { Message = "Skipping bad page: {0}".Using(pageNumber) });
                return;
            }
            //Reset so we can read as normal
            stream.SeekToStart();

            //Loop over varialbes in page
            while (stream.RemainingBits >= 16)
            {
                //Frame type (bit0,1) 
                var type = version < 6 ? ToFrameType((FrameType4)stream.ReadPair()) : ToFrameType((FrameType6)stream.ReadPair());

                // Versions 4 and 5 read FrameType4 codes and version 6 reads FrameType6; both map
                // to the shared FrameType, and codes without a mapping reach the default and
                // throw.
                switch (type)
                {
                    case FrameType.Values:
                        try
                        {
                            switch (version)
                            {
                                case 4:
                                    ReadVarsFrame4(stream);
                                    break;

                                case 5:
                                    ReadVarsFrame5(stream);
                                    break;

                                case 6:
                                    ReadVarsFrame6(stream);
                                    break;
                                default:
                                    throw new Exception("Unsupported file version");
                            }

                        }
                        catch (Exception error)
                        {
                            // A values frame that fails with fewer than 16 bits left is treated as
                            // padding at the page end: it is reported and the page ends without
                            // the left-over-bits check. Earlier failures are rethrown and stop
                            // decoding.
                            if (stream.RemainingBits < 16)
                            {
                                //Most likely pad problem
                                NotifyProblem(error.ToProblem());
                                return;
                            }
                            throw;
                        }
                        break;

                    case FrameType.Time:
                        dump.Fire("ABS TIME");
                        // The 30 bits plus the two type bits fill exactly two 16-bit words, so
                        // skipping them keeps the next frame aligned.
                        stream.ReadBits(30);
                        //Periodically the device sends a full time code.  
                        //It is not necessary for the final output, so it is skipped.
                        break;

                    case FrameType.Event:
                        // Type and value take 14 bits, filling one word with the frame type; the
                        // cast is unchecked, so codes 8 to 15 become unnamed values handled by the
                        // default branch.
                        var eventType = (EventType) stream.ReadBits(4, true);
                        var eventValue = (int) stream.ReadBits(10, true);

                        dump.Fire(string.Format("EVENT {0} {1}", eventType, eventValue));

                        switch (eventType)
                        {
                            // The state is stored in the extra slot, so later signals frames in
                            // versions 4 and 5 carry it; the event name has the value appended,
                            // e.g. STATECHG3.
                            case EventType.STATECHG: //state change event
                                //Remember new state
                                values[signalCount] = eventValue; //Recall this is an extra value
                                NotifyNext(new ProtoEventMessage {Name = eventType.ToString() + eventValue, Value = eventValue});
                                break;

                            case EventType.SOLFIRE:
                                // Only a value of 0 is published, with a fixed value of 2300;
                                // other SOLFIRE values are dropped.
                                if (eventValue == 0)
                                    NotifyNext(new ProtoEventMessage {Name = eventType.ToString(), Value = 2300});
                                break;

                            case EventType.EXTENDCHG:
                                // Published for every value, with the value appended to the name
                                // and a fixed value of 2800.
                                NotifyNext(new ProtoEventMessage {Name = eventType.ToString() + eventValue, Value = 2800});
                                break;

                            default:
                                //Other events are ignored
                                break;
                        }
                        break;

                    default:
                        throw new Exception("Unexpected frame type: " + type);
                }
            }

            // The loop stops below 16 bits, so anything left here is a partial word that no frame
            // consumed, and it ends decoding.
            if (stream.RemainingBits > 0)
                throw new Exception("Left over bits: " + stream.RemainingBits);
        }

        /// <summary>
        /// Delta encodings add 3 or 7 bits per signal to the running values, while 3W and 3WS
        /// replace them with one 12-bit and three 16-bit readings; with the two 2-bit codes, frames
        /// are 16, 32 or 64 bits long. Unless the frame is 3WS, it publishes the four signals and
        /// the state.
        /// </summary>
        private void ReadVarsFrame4(BitStream stream)
        {
            //Read frame header
            Diagnostics.Assert(signalCount == 4);

            var syncOut = false;

            var diffType = (DiffType4)stream.ReadPair();
            switch (diffType)
            {
                case DiffType4.LOAD_DIFF_TYPE_1W:
                    //Let's read the deltas into our working variables
                    for (var i = 0; i < signalCount; i++)
                        values[i] += (int)stream.ReadBits(3);
                    break;

                case DiffType4.LOAD_DIFF_TYPE_2W:
                    //Let's read the deltas into our working variables
                    for (var i = 0; i < signalCount; i++)
                        values[i] += (int)stream.ReadBits(7);
                    break;

                case DiffType4.LOAD_DIFF_TYPE_3W:
                case DiffType4.LOAD_DIFF_TYPE_3WS:
                    values[0] = (int)stream.ReadBits(12, true);
                    values[1] = (int)stream.ReadBits(16, true);
                    values[2] = (int)stream.ReadBits(16, true);
                    values[3] = (int)stream.ReadBits(16, true);

                    if (diffType == DiffType4.LOAD_DIFF_TYPE_3WS)
                        syncOut = true;

                    break;

                default:
                    dump.Fire("Unsupported encoding type: " + (int)diffType);
                    Diagnostics.Fail("Unsupported encoding type");
                    break;
            }

            dump.Fire(CurrentValues(diffType.ToString(), syncOut));

            if (!syncOut)
            {
                //Output our current frame if we are not a SYNC state type (we complete the frame when we come back to a non-sync type value type)
                var moment1 = values[0];
                var moment2 = values[1];
                var rate = values[2];
                // Angle counts are shifted by the header's AngleCal offset before the lookup; e.g.
                // 218 counts after the offset become 250.
                var angle = OutputAngle(values[3] + angleOffset);
                var state = values[4];

                var signals = new List<ProtoSignalsMessage.Signal>();
                signals.Add(new ProtoSignalsMessage.Signal(moment1));
                signals.Add(new ProtoSignalsMessage.Signal(moment2));
                signals.Add(new ProtoSignalsMessage.Signal(rate));
                signals.Add(new ProtoSignalsMessage.Signal(angle));
                signals.Add(new ProtoSignalsMessage.Signal(state));

                NotifyNext(new ProtoSignalsMessage
                {
                    Signals = signals
                });

                // Advances only for published frames, so sync frames are not counted.
                time += 1;
            }
        }

        /// <summary>
        /// Same flow as ReadVarsFrame4 for three signals: 1W adds 4 bits each (a 16-bit frame), 2W
        /// adds 9, 9 and 10 bits (32), and the absolute forms read 12, 16 and 16 bits (48).
        /// </summary>
        private void ReadVarsFrame5(BitStream stream)
        {
            //Read frame header
            Diagnostics.Assert(signalCount == 3);

            var syncOut = false;

            var diffType = (DiffType4)stream.ReadPair();
            switch (diffType)
            {
                case DiffType4.LOAD_DIFF_TYPE_1W:
                    //Let's read the deltas into our working variables
                    for (var i = 0; i < signalCount; i++)
                        values[i] += (int)stream.ReadBits(4);
                    break;

                case DiffType4.LOAD_DIFF_TYPE_2W:
                    values[0] += (int)stream.ReadBits(9);
                    values[1] += (int)stream.ReadBits(9);
                    values[2] += (int)stream.ReadBits(10);
                    break;

                case DiffType4.LOAD_DIFF_TYPE_3W:
                case DiffType4.LOAD_DIFF_TYPE_3WS:
                    values[0] = (int)stream.ReadBits(12, true);
                    values[1] = (int)stream.ReadBits(16, true);
                    values[2] = (int)stream.ReadBits(16, true);

                    if (diffType == DiffType4.LOAD_DIFF_TYPE_3WS)
                        syncOut = true;
                    break;

                default:
                    dump.Fire("Unsupported encoding type: " + (int)diffType);
                    Diagnostics.Fail("Unsupported encoding type");
                    break;
            }

            dump.Fire(CurrentValues(diffType.ToString(), syncOut));

            if (!syncOut)
            {
                var moment = values[0];
                var rate = values[1];
                // values[2] is the raw angle; the state comes from values[3], the extra slot.
                var angle = OutputAngle(values[2] + angleOffset);
                var state = values[3];

                var signals = new List<ProtoSignalsMessage.Signal>();
                signals.Add(new ProtoSignalsMessage.Signal(moment));
                signals.Add(new ProtoSignalsMessage.Signal(rate));
                signals.Add(new ProtoSignalsMessage.Signal(angle));
                signals.Add(new ProtoSignalsMessage.Signal(state));

                NotifyNext(new ProtoSignalsMessage
                {
                   Signals = signals
                });

                time += 1;
            }
        }

        /// <summary>
        /// Every encoding adds deltas, 4, 8 or 12 bits per signal. Each case first checks that the
        /// page still holds all of them, so a truncated frame throws "Page is too short" before any
        /// value changes.
        /// </summary>
        private void ReadVarsFrame6(BitStream stream)
        {
            //Read frame header
            Diagnostics.Assert((signalCount > 0));

            var syncOut = false;

            var diffType = (DiffType6)stream.ReadPair();
            switch (diffType)
            {
                case DiffType6.VARS_DIFF_TYPE_4B:
                    if (stream.RemainingBits < (signalCount * 4))
                        throw new Exception("Page is too short");

                    for (var i = 0; i < signalCount; i++)
                        values[i] += (int)stream.ReadBits(4);
                    break;

                case DiffType6.VARS_DIFF_TYPE_8B:
                    if (stream.RemainingBits < (signalCount * 8))
                        throw new Exception("Page is too short");

                    for (var i = 0; i < signalCount; i++)
                        values[i] += (int)stream.ReadBits(8);
                    break;

                case DiffType6.VARS_DIFF_TYPE_12B:
                case DiffType6.VARS_DIFF_TYPE_12BS:
                    if (stream.RemainingBits < (signalCount * 12))
                        throw new Exception("Page is too short");

                    for (var i = 0; i < signalCount; i++)
                        values[i] += (int)stream.ReadBits(12);
                    if (diffType == DiffType6.VARS_DIFF_TYPE_12BS)
                        syncOut = true;

                    break;

                default:
                    dump.Fire("Unsupported encoding type: " + (int)diffType);
                    Diagnostics.Fail("Unsupported encoding type");
                    break;
            }
            // Moves the stream on to the next 16-bit boundary, which the OnPage frame loop and its
            // left-over check rely on.
            stream.SeekToNextBits(16);

            dump.Fire(CurrentValues(diffType.ToString(), syncOut));

            if (!syncOut)
            {
                var signals = new List<ProtoSignalsMessage.Signal>();
                // Only the signalCount header signals are published; the extra state slot is not
                // sent in version 6.
                for (int i = 0; i < signalCount; i++)
                {
                    signals.Add(new ProtoSignalsMessage.Signal(values[i]));
                }
                
                NotifyNext(new ProtoSignalsMessage
                {
                    Signals = signals
                });

                time += 1;
            }
        }




        /// <summary>
        /// Records an absolute tick count and, when an earlier count was known and differs, dumps
        /// the gap; e.g. time 100 followed by 105 reports 5 ticks lost.
        /// </summary>
        private void SetTime(uint newTime)
        {
            if (time.HasValue && (time != newTime))
                dump.Fire(string.Format("Ticks lost: {0}",  newTime - time));

            time = newTime;
            dump.Fire("TIME: " + time);
        }

        /// <summary>
        /// Builds a dump line of the time, every value including the state slot, the encoding name
        /// and SYNC for sync frames; a null time or a non-sync flag prints as empty text.
        /// </summary>
        private string CurrentValues(string type, bool sync)
        {
            var builder = new StringBuilder();
            
            builder.AppendFormat("{0}  ", time);
            foreach (var value in values)
                builder.AppendFormat("{0} ", value);

            builder.AppendFormat("{0} {1}", type, sync ? "SYNC" : null);

            return builder.ToString();
        }

        /// <summary>
        /// Returns the first capture group of the first match, so patterns must have exactly one
        /// group. If that group does not parse, int.TryParse sets the result to 0, not to
        /// defaultValue.
        /// </summary>
        private int ParseInteger(string source, string pattern, int defaultValue = 0)
        {
            var value = defaultValue;

            var match = Regex.Match(source, pattern);
            if (match.Success && (match.Groups.Count == 2))
                int.TryParse(match.Groups[1].Value, out value);

            return value;
        }

        /// <summary>
        /// Collects every match as name and value; a value that does not parse skips that match,
        /// and a repeated name throws from Dictionary.Add.
        /// </summary>
        private Dictionary<string, int> ParseNamesAndIntegers(string source, string pattern)
        {
            var collection = new Dictionary<string, int>();

            var matches = Regex.Matches(source, pattern);
            foreach (Match match in matches)
            {
                int value;
                if ((match.Groups.Count == 3) && int.TryParse(match.Groups[2].Value, out value))
                    collection.Add(match.Groups[1].Value, value);
            }

            return collection;
        }

        /// <summary>
        /// Clamps the count to 0 through 2864 and returns the interpolated angle times 100,
        /// rounded; e.g. a negative count uses entry 0, whose angle is -2, giving -200.
        /// </summary>
        private static int OutputAngle(int counts)
        {
            if (counts < 0)
                counts = 0;
            else if (counts >= CountsToAngleLookup.Length)
                counts = CountsToAngleLookup.Length - 1;

            return (int)Math.Round(CountsToAngleLookup[counts] * 100);
        }

        //Support functions to map between pot counts and angle
        private static double CountsToAngle(int counts)
        {
            for (var i = 0; i < CountsToAngleTable.Length; i++)
            {
                if (CountsToAngleTable[i][0] >= counts)
                {
                    if (i == 0)
                        return CountsToAngleTable[i][1];

                    var d1 = CountsToAngleTable[i - 1][0];
                    var d2 = CountsToAngleTable[i][0];
                    var d = d2 - d1;

                    var pos = (counts - d1);

                    var c1 = CountsToAngleTable[i - 1][1];
                    var c2 = CountsToAngleTable[i][1];
                    var c = c2 - c1;

                    var pc = (double)pos / d;

                    return c1 + (c * pc);
                }
            }

            return CountsToAngleTable[CountsToAngleTable.Length - 1][1];
        }


        //Optimisation - we fill a table that will cover our range, so we don't have to look it up all the time
        private static void CreateAngleLookup()
        {
            CountsToAngleLookup = new double[CountsToAngleTable[CountsToAngleTable.Length - 1][0]];
            for (var i = 0; i < CountsToAngleLookup.Length; i++)
                CountsToAngleLookup[i] = CountsToAngle(i);
        }

        /// <summary>
        /// LOAD_ABS and any other unlisted code become INVALID, which OnPage rejects.
        /// </summary>
        private FrameType ToFrameType(FrameType4 type)
        {
            switch (type)
            {
                case FrameType4.LOAD_DIFF:
                    return FrameType.Values;
                case FrameType4.TIME_ABS:
                    return FrameType.Time;
                case FrameType4.EVENT:
                    return FrameType.Event;
                default:
                    return FrameType.INVALID;
            }
        }

        private FrameType ToFrameType(FrameType6 type)
        {
            switch (type)
            {
                case FrameType6.VARS:
                    return FrameType.Values;
                case FrameType6.TIME_ABS:
                    return FrameType.Time;
                case FrameType6.EVENT:
                    return FrameType.Event;
                default:
                    return FrameType.INVALID;
            }
        }

        /// <summary>
        /// Disposes the stored input subscription, if any, so no further buffers arrive.
        /// </summary>
        private void Unsubscribe()
        {
            if (subscription != null)
                subscription.Dispose();
        }

        /// <summary>
        /// Reports a page issue to observers and echoes it on the dump channel without throwing, so
        /// the subscription stays alive.
        /// </summary>
        private void OnProblem(string message)
        {
            NotifyProblem(new Problem { Message = message });

            dump.Fire(message);
        }
    }
}
