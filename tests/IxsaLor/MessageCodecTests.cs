/*
 * Round-trips messages through MessageCodec under each message protocol it supports.
 * AssertRoundTrips encodes, decodes and compares messages by value, naming the message type and
 * any problem when a check fails. The protocol decides which message codes exist. The Kinnex test
 * also registers a variable definition and a signal values codec, which the codec needs for
 * variable values and signal streams. The prototype test also covers relative signal values and
 * the timestamp type code carried by Hermes variable definitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FrameworkExtensions;
using IxsaLor;
using Xunit;

namespace Tests.IxsaLor
{
	public class MessageCodecTests
	{
		/// <summary>
		/// Signal values as 16-bit numbers, the way a host that knows its signals reads a stream.
		/// </summary>
		class ShortSignals : ISignalValuesCodec
		{
			/// <summary>
			/// Each value is written as a 16-bit number, so values must fit in a short. Nothing
			/// states the count: reading stops at the end of the stream.
			/// </summary>
			public void EncodeSignalsTo(IDataStream stream, IList<int> signals) { foreach (var s in signals) stream.WriteShort(s); }
			public IList<int> DecodeSignalsFrom(IDataStream stream) { var list = new List<int>(); while (!stream.IsAtEnd) list.Add(stream.ReadShort()); return list; }
		}

		static void AssertRoundTrips(MessageCodec codec, params Message[] messages)
		{
			foreach (var message in messages)
			{
				// Success alone is not enough. The type and every value must also survive, so the
				// message is compared field by field below.
				var result = codec.DecodeMessage(codec.EncodeMessage(message));
				Assert.True(result.Success, message.MessageType + ": " + result.Problem?.Message);
				Assert.Equal(message.MessageType, result.Message.MessageType);
				// Comparison is by value, because decoding always builds new objects.
				Assert.True(Objects.HaveSameValue(message, result.Message), message.MessageType + " differs: " + result.Message);
			}
		}

		[Fact]
		public void UniversalMessagesRoundTrip()
		{
			// Under Universal only the low-level codes exist, so any Kinnex-only message throws
			// NotImplementedException on encode.
			var codec = new MessageCodec { MessageProtocol = MessageProtocolCode.Universal };
			AssertRoundTrips(codec,
				new PingMessage { Data = new byte[] { 9, 8 } },
				new ConsoleMessage { Content = "hello" },
				new ExceptionMessage { ExceptionCode = ExceptionCode.BadChecksum, Parameter = 513, Description = "bad" },
				new QueryMessage { QueryCodes = new byte[] { 0, 3 } },
				new ProductSummaryMessage { Product = ProductCode.Kinnex, Protocol = MessageProtocolCode.Kinnex, ProductSerial = "SN1" },
				new DisconnectMessage { AndReset = true },
				new PropertyMessage { Name = "Build", Value = "42" },
				new PropertiesEndMessage());
			// Under Universal only the low-level codes exist.
			Assert.Throws<NotImplementedException>(() => codec.EncodeMessage(new VariableDefinitionsEndMessage()));
		}

		[Fact]
		public void KinnexMessagesRoundTripWithVariablesAndSignalValues()
		{
			// SignalValuesCodec is needed to decode signal stream values, which carry no length of
			// their own.
			var codec = new MessageCodec { MessageProtocol = MessageProtocolCode.Kinnex, SignalValuesCodec = new ShortSignals() };
			var speed = new VariableDefinition { Id = 1, Name = "Speed", Type = VariableTypeCode.Integer, Length = 2, Maximum = 1000, IsSubcribable = true };
			// This must happen before any VariableValuesMessage is decoded, because the value's
			// length and type come from the registered definition.
			codec.AddVariableDefinition(speed);
			AssertRoundTrips(codec,
				new DataTransferStartRequestMessage { TransferId = 3, TransferBuffer = DataTransferBufferCode.Cadence, IsUpload = true, Start = 5, Count = 70000, Pitch = 2 },
				new DataTransferStartResponseMessage { TransferId = 3, Length = 1000 },
				new DataTransferChunkMessage { Chunk = new byte[] { 1, 2, 3 } },
				new FirmwareUpdateStatusMessage { State = FirmwareStateCode.Erasing, Progress = 50 },
				new VariableDefinitionMessage { Definition = speed },
				new SignalDefinitionMessage { Definition = TestDevice.SignalDefs[1] },
				// 0.29 times 100 falls just below 29 in binary.
				new SignalDefinitionMessage { Definition = new SignalDefinition { Id = 3, Name = "Hip", Sensor = "hip", Length = 2, DisplayScale = 0.29 } },
				new VariableValuesRequestMessage { VariableIds = new byte[] { 1 } },
				new VariableSubscribeRequestMessage { Request = new SubscribeRequest { Id = 1, Period = 250 } },
				new SignalRecordSettingsRequestMessage { Period = 2, SignalIds = new byte[] { 1, 2 } },
				new SignalRecordRequestMessage { Request = RecordRequestCode.Erase },
				new SignalRecordStatusMessage { Status = RecordStatusCode.Playing, Progress = 7 },
				new SignalStreamRequestMessage { FramePeriod = 20, SignalIds = new byte[] { 2 } },
				new SignalStreamShortValuesMessage { Signals = new List<int> { -300, 300 } },
				new SignalStreamValuesMessage { Signals = new List<int> { -2, 1000 } },
				new ButtonStateMessage { ButtonType = ButtonType.Power, ButtonPress = ButtonPress.Long });

			// Variable values decode only through the definitions the codec was given.
			var values = (VariableValuesMessage)codec.DecodeMessage(codec.EncodeMessage(new VariableValuesMessage { Variables = new Variable[] { new IntegerVariable(speed) { Value = 321 } } })).Message;
			// An integer variable decodes to a long, hence 321L.
			Assert.Equal(321L, values.Variables.Single().Object);
			var unknown = new VariableDefinition { Id = 9, Type = VariableTypeCode.Integer, Length = 1 };
			// Id 9 was never registered, so the value cannot be decoded and the result reports
			// failure.
			Assert.False(codec.DecodeMessage(codec.EncodeMessage(new VariableValuesMessage { Variables = new Variable[] { new IntegerVariable(unknown) } })).Success);

			// A code no table holds is refused.
			Assert.Equal("Invalid message code", codec.DecodeMessage(new byte[] { 200 }).Problem.Message);
		}

		[Fact]
		public void HermesPrototypeMessagesRoundTrip()
		{
			// Prototype messages are in this protocol's table, and ConsoleMessage is shared with
			// Universal.
			var codec = new MessageCodec { MessageProtocol = MessageProtocolCode.HermesPrototype };
			AssertRoundTrips(codec,
				new ProtoVersionMessage { ProductNumber = 1, ProductVersion = 2, ProductSerial = 70000, FirmwareVersion = 3, FirmwareRevision = 4, FirmwareSerial = 5, CustomFields = new byte[] { 6 } },
				new ConsoleMessage { Content = "proto" },
				new ProtoSignalDefinitionsMessage { Signals = new List<ProtoSignalDefinition> { new ProtoSignalDefinition { Id = 1, Name = "Knee", Minimum = -5, Maximum = 500, CalibrationScale = 1.5, DisplayOffset = 20 } } },
				new ProtoTimeSyncMessage { Flags = 1, CurrentTick = 123456, Frequency = 1000, Sampling = 2 },
				new ProtoTimeMessage { Time = 99999, Rate = 4 },
				new ProtoLabelsMessage { Labels = new[] { "A", "B" } },
				new ProtoEventMessage { Name = "STATECHG10", Value = 10 });

			// The first, flagged signal decodes to 20. The second decodes to -3, which is 17 minus
			// 20.
			var signals = (ProtoSignalsMessage)codec.DecodeMessage(codec.EncodeMessage(new ProtoSignalsMessage { Signals = { new ProtoSignalsMessage.Signal(0, 20, true), new ProtoSignalsMessage.Signal(20, 17) } })).Message;
			Assert.Equal(new[] { 20, -3 }, signals.Signals.Select(s => s.Value));

			// A Hermes variable definition sends its timestamp type one code lower and reads it back.
			var stream = codec.CreateByteStream();
			// Encoded with IsHermes set, the Timestamp7 type is written one code lower.
			new VariableDefinition { IsHermes = true, Id = 4, Name = "Stamp", Type = VariableTypeCode.Timestamp7, Length = 7 }.EncodeTo(stream);
			var stamp = new VariableDefinition { IsHermes = true };
			// The reading definition also needs IsHermes set, so the code is raised back to
			// Timestamp7. A null result means decoding found no problem.
			Assert.Null(stamp.DecodeFrom(codec.CreateByteStream(stream.ToArray())));
			Assert.Equal(VariableTypeCode.Timestamp7, stamp.Type);
		}
	}
}
