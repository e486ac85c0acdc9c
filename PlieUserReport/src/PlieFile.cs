/*
 * Decodes a Plie recording into calibrated signal samples and heel-strike events, then works out
 * walking cadence from the gaps between strikes. Load feeds the file's bytes through a Pipe into a
 * PlieDecoder, and the subscribed handler collects samples and, at each heel strike, the number of
 * samples since the previous one. Error state set inside the handlers is checked once the input is
 * completed, and any error other than the tolerated invalid-frame message ends the call with
 * placeholder outputs. The strike intervals are then filtered around their median twice: once as
 * sample counts for the reported rate, and once as per-minute rates for the spread. Progress and
 * results are written out through the Log event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxsaLor;
using System.Windows.Forms;

using System.Windows;
using PlieUserReport.Properties;

using FrameworkExtensions;
using WindowsExtensions;
using System.Windows.Ink;


using System.Drawing.Printing;
using System.Runtime.CompilerServices;
using System.Windows.Controls;



namespace PlieUserReport
{
    class PlieFile

    {
        /// <summary>
        /// Receives each diagnostic line: signal definitions, events, errors, sample count and the
        /// sorted interval list.
        /// </summary>
        public event Action<string> Log;

        /// <summary>
        /// Returns null on success, or the exception that stopped the analysis; on failure mean is
        /// 0, std is 1, data and graph are null and steps is 0.
        /// </summary>
        public Exception Load( string filePath, out double mean, out Int32 std, out List<Double> data, 
            out List<Int32> graph, out int steps )
        {
            List<Int32> ticks = new List<Int32>();
            // Every converted value from every Signals message in arrival order, so with two
            // signals the entries alternate signal 0, signal 1; it is returned as graph.
            List<Int32> raw = new List<Int32>();
            var fileSave = new SaveFileDialog();
            // Per-interval rates, 60000 divided by the samples between consecutive heel strikes;
            // the entry at each index matches the same-index entry of delta2 until both are
            // sorted.
            List<Double> delta = new List<Double>();
            // Samples between consecutive heel strikes, stored as doubles.
            List<Double> delta2 = new List<Double>();
            // Sample count at the last heel strike; zero means no strike has been recorded yet.
            int previousCount = 0;
            var bytes = File.ReadAllBytes( filePath );
            var input = new Pipe<byte>();
            var decoder = new PlieDecoder
                {
                    Input = input
                };

            // Set by the handlers and read after the input completes; a later failure overwrites
            // an earlier one.
            Exception error = null;


            ProtoSignalDefinitionsMessage definitions = null;
            IDisposable subscription = null;

            // One array per Signals message, each holding one value per defined signal; its count
            // marks the position of each event.
            var samples = new List<int[]>();

            subscription = decoder.SubscribeEx(
                message =>
                    {
                        try
                        {
                            switch ( message.MessageType )
                            {
                                // This yields the same unsupported-format error whatever the
                                // decoder reported.
                                case MessageType.DecodeError:
                                    // Close the input so we stop trying to read more data.
                                    // This will also shutdown the decoder.
                                    subscription.Dispose();

                                    error = new ApplicationException("Plie 3 files are not supported");

                                    break;

                                // Signals messages are converted with the definitions stored here,
                                // so they must arrive first.
                                case MessageType.Definition:
                                    definitions = message as ProtoSignalDefinitionsMessage;

                                    foreach ( var definition in definitions.Signals )
                                    {
                                        Log.Fire( "Signal: {0}".Using( definition.Name ) );
                                        Log.Fire(
                                            "   Calibrate scale={0} offset={1}".Using( definition.CalibrationScale,
                                                                                       definition.CalibrationOffset ) );
                                        Log.Fire(
                                            "   Display scale={0} offset={1} decimals={2}\n".Using(
                                                definition.DisplayScale, definition.DisplayOffset,
                                                definition.Decimals ) );
                                    }

                                    break;

                                case MessageType.Signals:
                                    if ( definitions == null )
                                    {
                                        subscription.Dispose();
                                        error = new ApplicationException("Signals are undefined");

                                        return;
                                    }

                                    var signals = message as ProtoSignalsMessage;
                                    // Indexed by definition position, so the Signals message is
                                    // expected to carry at least as many values as there are
                                    // definitions.
                                    var values = new Int32[definitions.Signals.Count];

                                    for ( int index = 0; index < definitions.Signals.Count; ++index )
                                    {
                                        double proto = signals.Signals[index].Value;

                                        // Calibration is applied before display scaling.
                                        proto *= definitions.Signals[index].CalibrationScale;
                                        proto += definitions.Signals[index].CalibrationOffset;

                                        var scale = definitions.Signals[index].DisplayScale;
                                        var offset = definitions.Signals[index].DisplayOffset;
                                        var decimals = definitions.Signals[index].Decimals;

                                        // With decimals = 2, a calibrated 1234 becomes 12.34 and
                                        // then 12.34 * scale + offset; with decimals of 0 or less
                                        // the value is used unshifted.
                                        if (decimals > 0)
                                        {
                                            var decimalFactor = 1d / Math.Pow( 10.0, decimals );
                                            proto = (proto*decimalFactor)*scale + offset;
                                            
                                            
                                        }
                                        else
                                        {
                                            proto = proto * scale + offset;
                                        }

                                        // The cast drops the fractional part, so 12.9 is stored as
                                        // 12.
                                        values[index] = (Int32)proto;
                       
                                        raw.Add( (Int32)proto );
                                    }

                                    samples.Add( values );

                                break;

                                case MessageType.Event:
                                    var eventMessage = message as ProtoEventMessage;
                                    Log.Fire( "Event: {0} ({1}) at {2}".Using( eventMessage.Name,  eventMessage.Value, samples.Count
                                         ) );
                                    
                                    // Other event values are logged but never counted toward
                                    // stride intervals.
                                    if(eventMessage.Value == 10) //gives the Heelstrike.
                                    {
                                        // A strike that arrives before any sample leaves this at
                                        // zero, so the next strike is again treated as the first.
                                        if (previousCount == 0)
                                        {
                                            previousCount = samples.Count;
                                        }
                                        else
                                        {
                                            var count = samples.Count - previousCount;
                                            delta2.Add( count );
                                            
                                            // Treats each sample as one millisecond: 1100 samples
                                            // between strikes give 60000 / 1100 ≈ 54.5 per minute.
                                            var d = (1.0/(samples.Count - previousCount))*1000.0*60.0;
                                            delta.Add( d );
                                            ticks.Add( samples.Count );
                                            previousCount = samples.Count;
                                        }
                                    }
                                    break;
                                default:
                                    Log.Fire( "Unexpected message: {0}".Using( message ) );
                                    break;
                            }
                        }
                        catch ( Exception ex )
                        {
                            //Aren't ignoring problems...
                            Log.Fire( "Logic Error: {0}".Using( ex ) );

                            // Close the input so we stop trying to read more data.
                            // This will also shutdown the decoder.
                            subscription.Dispose();

                            error = ex;

                            // If you wish to have the exception crash the application then remove this try/catch
                            // and let the Rx scheduler catch it.
                        }
                    },
                exception =>
                    {
                        // Errors raised by the decoder itself, as opposed to exceptions thrown in
                        // the message handler.
                        Log.Fire( "Decoding Error: {0}".Using( exception ) );
                        error = exception;
                    },
                () => Log.Fire( "End of input" ),
                problem => { Log.Fire( "Problem detected: {0}\n".Using( problem ) ); }
                );

            // Bytes are pushed one at a time in file order.
            foreach ( var @byte in bytes )
            {
                input.OnNext( @byte );
            }

            // Completion signals end of input to the decoder before the collected state is
            // inspected.
            input.OnCompleted();

            // Fewer than two heel strikes close no interval, so there is no cadence to work out.
            if ( delta2.Count == 0 && ( error == null || error.Message == "Unexpected frame type: INVALID" ) )
            {
                error = new ApplicationException( "Fewer than two heel strikes in the recording" );
            }

            // An error whose message is the invalid-frame text is allowed through, so results are
            // still computed from whatever was decoded before it.
            if ( error != null && error.Message != "Unexpected frame type: INVALID" )
            {
                mean = 0d;
                std = 1;
                data = null;
                graph = null;
                steps = 0;
                return error;
            }

            Log.Fire("\nSample count: {0}".Using(samples.Count));
            // Sample count is shown as milliseconds, matching the one-sample-per-millisecond rate
            // assumed for cadence.
            Log.Fire("Time: {0}".Using(TimeSpan.FromMilliseconds(samples.Count)));


            List<Double> data2 = new List<Double>();
            double median;
            int size = delta2.Count();

            // Sorting is needed for the median; delta2 is sorted independently of delta.
            delta2.Sort();

            // With four intervals 900, 1000, 1100, 1500 the median is (1000 + 1100) / 2 = 1050;
            // with an odd count it is the middle entry.
            if ( size % 2 == 0)
            {
                median = (delta2[size / 2 - 1] + delta2[size / 2])/2d; //Median of dataset
            }
            else
            {
                median = delta2[size / 2]; //Median of dataset
            }

            // Keeps intervals within 35 percent of the median: for a median of 1050 that is 682.5
            // to 1417.5, so 1500 is dropped.
            var upperFence = 1.35d*median;
            var lowerFence = .65d*median;

            for (int index = 0; index < delta2.Count(); index++)
            {
                if ((delta2[index] <= upperFence) &&(delta2[index] >= lowerFence))
                {
                    data2.Add((Int32)delta2[index]);
                }
            }

            // Strides so far apart that none lies near their median leave nothing to average.
            if ( data2.Count == 0 )
            {
                mean = 0d;
                std = 1;
                data = null;
                graph = null;
                steps = 0;
                return new ApplicationException( "No regular strides in the recording" );
            }

            // Mean stride length in samples, treated as milliseconds.
            var ave = data2.Average(); //Average of dataset
            var msPS = (ave/1000);  
            var spS = 1/msPS;
            var spM = spS*60;
            // An average of 1100 ms is 1.1 s per stride, about 0.909 strides per second and 54.5
            // per minute; doubling gives about 109 steps per minute for both feet.
            var spMBS = spM*2; //Steps Per Min on Both Walking Sides


            var x = string.Format( "msPerStride={0} StepsPerMin={1} Outliners={2}", ave, spMBS, delta2.Count() - data2.Count());

            var data3 = new List<Double>();

            // The rate list is filtered separately because the fence on rates does not select
            // exactly the same intervals as the fence on sample counts.
            delta.Sort();
            size = delta.Count;

            if ( size%2 == 0 )
            {
                median = (delta[size/2 - 1] + delta[size/2])/2d;
            }
            else
            {
                median = delta[size/2];
            }
            
            for ( int index = 0; index < delta.Count(); index++ )
            {
                // Same 0.65 to 1.35 band as for the counts, applied to rates.
                if ( (delta[index] <= 1.35*median) && (delta[index] >= 0.65*median) )
                {
                    data3.Add( delta[index] );
                }
            }

            ave = data3.Average();

            // Population standard deviation, divided by the count rather than count minus one:
            // rates 50, 54, 58 give mean 54, variance 32 / 3 ≈ 10.67 and sigma ≈ 3.27.
            var sigma = Math.Sqrt(data3.Sum(val => (val - ave) * (val - ave)) / data3.Count);

            Log.Fire( "\n\nDeltas" ); 
            
            // delta is already sorted here, so the rates are logged in ascending order and
            // truncated to whole numbers.
            foreach ( var d in delta )
            {
                Log.Fire( "\n {0}".Using( (Int32)d ) );
            }

            // mean comes from the sample-count route and is strides per minute for one side, not
            // the doubled step rate.
            mean = spM;
            // Truncated toward zero, so a sigma of 3.27 is reported as 3.
            std = (Int32) sigma;
            data = data3;
            graph = raw;  //returns left and right sensor graph(pressure measurements)
            // Counts only intervals kept by the rate filter, not every heel strike.
            steps = data3.Count; //returns number of steps recorded
            var x4 = string.Format( "average={0} Outliners={1}", ave*2d, delta.Count() - data3.Count() );
            return null;
        }
    }
}
