/*
 * Runs a simulated device behind a Link and checks its replies message by message. Each test
 * starts a fresh device with Stream1 encoding and waits for the link to become operational. It
 * then alternates Send with Next<T>, reading each reply as the type the test expects, so replies
 * must be read in the order the device sends them. The first test covers pings, queries, variable
 * reads, writes and subscriptions. The second records, transfers and erases a recording.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FrameworkExtensions;
using IxsaLor;
using Xunit;

namespace Tests.IxsaLor
{
	public class SimulatedDeviceTests
	{
		/// <summary>
		/// This builds a value for TestDevice's first definition, the writable Speed variable.
		/// </summary>
		static IntegerVariable Speed(long value) => new IntegerVariable(TestDevice.Definitions[0]) { Value = value };

		[Fact]
		public void AnswersQueriesAndVariableRequests()
		{
			using (var link = new Link(TestDevice.Fresh(StreamEncodingCode.Stream1)))
			{
				// No message is sent until the link reports it is operational.
				Assert.True(link.WaitOperational());

				link.Send(new HeartbeatMessage());
				link.Next<HeartbeatMessage>();
				link.Send(new PingMessage { Data = new byte[] { 1, 2, 3 } });
				Assert.Equal(new byte[] { 1, 2, 3 }, link.Next<PingMessage>().Data);
				link.Send(new ConsoleMessage { Content = "nonsense" });
				// Console text the device does not know comes back as "Unrecognized command".
				Assert.Equal("Unrecognized command", link.Next<ConsoleMessage>().Content);

				// Replies follow the order of the codes: the summary first, then each property,
				// then PropertiesEndMessage.
				link.Send(new QueryMessage { QueryCodes = new byte[] { (byte)QueryCode.ProductSummary, (byte)QueryCode.Properties } });
				Assert.Equal(ProductCode.Kinnex, link.Next<ProductSummaryMessage>().Product);
				var property = link.Next<PropertyMessage>();
				Assert.Equal("Firmware=1.2", property.Name + "=" + property.Value);
				link.Next<PropertiesEndMessage>();

				// The host learns the variable definitions first; its codec needs them to decode values.
				link.Send(new QueryMessage { QueryCode = (byte)QueryCode.VariableDefinitions });
				var definitions = new[] { link.Next<VariableDefinitionMessage>(), link.Next<VariableDefinitionMessage>() };
				link.Next<VariableDefinitionsEndMessage>();
				Assert.Equal(new[] { "Speed", "Cycles" }, definitions.Select(d => d.Definition.Name));
				// Without these definitions the host codec could not decode the
				// VariableValuesMessage replies below.
				foreach (var d in definitions)
					link.Codec.AddVariableDefinition(d.Definition);

				link.Send(new VariableValuesRequestMessage { VariableIds = new byte[] { 1, 2 } });
				// The device starts with Speed 5 and Cycles 77.
				Assert.Equal(new object[] { 5L, 77L }, link.Next<VariableValuesMessage>().Variables.Select(v => v.Object));

				// A write is acknowledged by id; a write to the read-only variable is refused.
				link.Send(new VariableValuesMessage { Variables = new Variable[] { Speed(42) } });
				Assert.Equal(new byte[] { 1 }, link.Next<VariableValuesResponseMessage>().VariableIds);
				// The write to Cycles draws no reply that is read here. The read that follows
				// shows Cycles still at 77.
				link.Send(new VariableValuesMessage { Variables = new Variable[] { new IntegerVariable(TestDevice.Definitions[1]) { Value = 9 } } });
				link.Send(new VariableValuesRequestMessage { VariableIds = new byte[] { 1, 2 } });
				Assert.Equal(new object[] { 42L, 77L }, link.Next<VariableValuesMessage>().Variables.Select(v => v.Object));

				// Once subscribed, a change is pushed without a request.
				link.Send(new VariableSubscribeRequestMessage { Request = new SubscribeRequest { Id = 1, Period = 10 } });
				// The subscribe response carries the current value, 42.
				var subscribed = link.Next<VariableSubscribeResponseMessage>().Responses.Single();
				Assert.Equal(42L, subscribed.Value.Object);
				link.Send(new VariableValuesMessage { Variables = new Variable[] { Speed(43) } });
				// Writing 43 causes the device to push the new value unasked.
				Assert.Equal(43L, link.Next<VariableValuesMessage>().Variables.Single().Object);
			}
		}

		[Fact]
		public void RecordsAndTransfersTheRecording()
		{
			using (var link = new Link(TestDevice.Fresh(StreamEncodingCode.Stream1)))
			{
				Assert.True(link.WaitOperational());

				// Recording needs its settings first.
				link.Send(new SignalRecordRequestMessage { Request = RecordRequestCode.Record });
				// Record is ignored until recording settings have been sent.
				Assert.Equal(RecordResponseCode.Ignored, link.Next<SignalRecordResponseMessage>().Response);

				link.Send(new SignalRecordSettingsRequestMessage { Period = 1, SignalIds = new byte[] { 1, 2 } });
				Assert.Equal(new byte[] { 1, 2 }, link.Next<SignalRecordSettingsResponseMessage>().SignalIds);
				link.Send(new SignalRecordRequestMessage { Request = RecordRequestCode.Record });
				Assert.Equal(RecordResponseCode.Accepted, link.Next<SignalRecordResponseMessage>().Response);
				// The pause lets samples build up, so SampleCount is above zero when checked.
				Thread.Sleep(100);
				link.Send(new SignalRecordRequestMessage { Request = RecordRequestCode.Stop });
				Assert.Equal(RecordResponseCode.Accepted, link.Next<SignalRecordResponseMessage>().Response);
				// After Stop the status is Recorded, and a further Record is ignored.
				link.Send(new SignalRecordRequestMessage { Request = RecordRequestCode.Record });
				Assert.Equal(RecordResponseCode.Ignored, link.Next<SignalRecordResponseMessage>().Response);

				link.Send(new QueryMessage { QueryCodes = new byte[] { (byte)QueryCode.SignalRecordStatus, (byte)QueryCode.SignalRecordInformation } });
				Assert.Equal(RecordStatusCode.Recorded, link.Next<SignalRecordStatusMessage>().Status);
				var information = link.Next<SignalRecordInformationMessage>();
				Assert.True(information.SampleCount > 0);

				link.Send(new DataTransferStartRequestMessage { TransferId = 7, TransferBuffer = DataTransferBufferCode.Recording });
				Assert.Equal(7, link.Next<DataTransferStartResponseMessage>().TransferId);
				var data = new List<byte>();
				// Chunks arrive until one comes with no elements, which ends the transfer.
				for (IList<byte> chunk; (chunk = link.Next<DataTransferChunkMessage>().Chunk).HasElements(); )
					data.AddRange(chunk);

				var recording = new SignalRecording();
				// FromRaw returns null when it parses the data, splitting samples by the reported
				// count and signal ids.
				Assert.Null(recording.FromRaw(data, information.SampleCount, null, information.SignalIds));
				// The simulated signals are constant: 300 for the first and -40 for the second.
				Assert.All(recording.Signals[0].Samples, v => Assert.Equal(300, v));
				Assert.All(recording.Signals[1].Samples, v => Assert.Equal(-40, v));

				link.Send(new SignalRecordRequestMessage { Request = RecordRequestCode.Erase });
				Assert.Equal(RecordResponseCode.Accepted, link.Next<SignalRecordResponseMessage>().Response);
				// The device may send several status messages before Erased. This loop has no
				// timeout of its own.
				while (link.Next<SignalRecordStatusMessage>().Status != RecordStatusCode.Erased) { }
			}
		}
	}
}
