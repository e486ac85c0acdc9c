/*
 * Runs a console walkthrough against a simulated device. It installs the Windows platform services
 * and an inline dispatcher, then links the device to a session through a stream block channel and
 * waits for the session to become operational. It then prints the product properties and shared
 * variables, raises one variable, records both signals for a second, downloads the recording, and
 * writes it as a diagnostic file in the temp folder. Finally it reads that file back. Main returns
 * 1 if the session is not operational within ten seconds, and 0 after a full run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using FrameworkExtensions;
using IxsaLor;
using IxsaLor.Session;

namespace Example
{
    /// <summary>
    /// A simulated Kinnex with three variables, two signals and a few properties.
    /// </summary>
    class Device : SimulatedDevice
    {
        /// <summary>
        /// Variable Ids 1 to 3 line up with definitions[0] to [2] used in GetVariables, and Main
        /// reads Speed through Id 1.
        /// </summary>
        static readonly VariableDefinition[] definitions =
        {
            new VariableDefinition { Id = 1, Name = "Speed", Length = 2, Type = VariableTypeCode.Integer, Maximum = 1000 },
            new VariableDefinition { Id = 2, Name = "Owner", Length = 20, Type = VariableTypeCode.String },
            new VariableDefinition { Id = 3, Name = "Enabled", Length = 1, Type = VariableTypeCode.Boolean },
        };

        Variable[] variables;

        public Device() : base(ProductCode.Kinnex, StreamEncodingCode.Stream1, MessageProtocolCode.Kinnex, SignalEncodingCode.Values)
        {
        }

        protected override IEnumerable<VariableDefinition> GetVariableDefinitions() => definitions;

        /// <summary>
        /// The variables are built on the first call and cached, so later calls return the same
        /// instances and any written values persist. Speed starts at 120 and Enabled keeps its
        /// default.
        /// </summary>
        protected override IEnumerable<Variable> GetVariables() => variables ?? (variables = new Variable[]
        {
            new IntegerVariable(definitions[0]) { Value = 120 }, new StringVariable(definitions[1]) { Value = "bench" }, new BooleanVariable(definitions[2]),
        });

        protected override IEnumerable<SignalDefinition> GetSignalDefinitions() => new[]
        {
            new SignalDefinition { Id = 1, Name = "Knee", Length = 2 }, new SignalDefinition { Id = 2, Name = "Load", Length = 2, IsUnsigned = true },
        };

        /// <summary>
        /// Signal Ids 1 and 2 are the ones Main requests in the record settings.
        /// </summary>
        readonly SignalInstance[] signals = { new SignalInstance { Id = 1, Value = -300 }, new SignalInstance { Id = 2, Value = 40000 } };

        protected override IEnumerable<SignalInstance> GetSignals() => signals;

        protected override IEnumerable<NameValuePair> GetProperties() => new[]
        {
            new NameValuePair { Name = "Serial", Value = "KX-0001" }, new NameValuePair { Name = "Firmware", Value = "3.0.2" },
            new NameValuePair { Name = "Build", Value = "88" }, new NameValuePair { Name = "BuildDate", Value = "2024-05-01" },
        };

        public override byte SimulatedBatteryCharge { get; set; }
    }

    static class Program
    {
        static int Main()
        {
            FrameworkExtensions.Platform.Services = new global::Platform.Windows.PlatformServices();
            // A console program has no UI thread: what would be queued on one runs where it is raised.
            UserInterface.Dispatcher = (action, wait) => action();

            var device = new Device();
            var channel = new StreamBlockChannel(device, true);
            using (var session = new Session(channel, new SessionSettings()))
            {
                device.ConnectAsync().Wait();
                session.IsActive = true;
                // A false result means the session never reached Operational within ten seconds.
                if (!Time.WaitFor(() => session.SessionState == SessionState.Operational, TimeSpan.FromSeconds(10)))
                {
                    Console.WriteLine("The product did not answer.");
                    return 1;
                }

                foreach (ProductPropertyName name in Enum.GetValues(typeof(ProductPropertyName)))
                    if (session.GetProductProperty(name) != null)
                        Console.WriteLine("{0,-10} {1}", name, session.GetProductProperty(name));

                var variables = session.SharedVariableSource;
                variables.FetchSharedVariableValuesAsync().Wait();
                foreach (var variable in variables.SharedVariables)
                    Console.WriteLine("{0,-10} {1}", variable.Definition.Name, variable.Capture().Object);

                var speed = variables.GetSharedVariable<long>(1);
                // On a fresh simulated device Value is 120, so 130 is written. The modulo wraps
                // the result below 1000, the Maximum given in Speed's definition.
                speed.SetValueAsync((speed.Value + 10) % 1000).Wait();
                Console.WriteLine("Speed set to {0}", speed.GetValueAsync().Result);

                // Record both signals for a second, download the recording and save it as a diagnostic file.
                var source = session.SignalSource;
                // Both signal ids defined on Device are recorded.
                source.RequestSignalRecordSettingsAsync(new SignalRecordSettings { Period = 5, SignalIds = new List<byte> { 1, 2 } }).Wait();
                source.RequestSignalRecordActionAsync(SignalRecordAction.Record).Wait();
                Thread.Sleep(1000);
                source.RequestSignalRecordActionAsync(SignalRecordAction.Stop).Wait();
                Time.WaitFor(() => source.SignalRecordInformation != null, TimeSpan.FromSeconds(5));
                // The start time, period and sample count from this information are what FromRaw
                // needs to decode the raw download.
                var information = source.SignalRecordInformation;
                var download = session.DataTransfer.GetAsync(DataTransferBuffer.Recording, null, CancellationToken.None).Result;
                var recording = new SignalRecording { StartTimeUtc = information.StartTimeUtc, Period = information.Period };
                recording.FromRaw(download.Data, information.SampleCount, source.GetSignalDefinitions());
                var data = new DiagnosticData { Application = "Example", Session = new DiagnosticData.SessionInformation(session) };
                data.Recordings.Add(recording);
                var file = Path.Combine(Path.GetTempPath(), "Example.frd");
                File.WriteAllBytes(file, data.Encode());
                // The file is decoded again, and the printed counts come from this decoded copy
                // rather than from the recording in memory.
                var saved = new DiagnosticData();
                saved.Decode(File.ReadAllBytes(file), DiagnosticData.DataType.Frd);
                Console.WriteLine("Recording  {0} samples of {1} signals in {2}", saved.Recordings[0].Samples, saved.Recordings[0].Signals.Count, file);

                session.IsActive = false;
            }
            // The channel is disposed only after the session that uses it has been disposed.
            channel.Dispose();
            return 0;
        }
    }
}
