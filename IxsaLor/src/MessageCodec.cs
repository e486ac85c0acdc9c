/*
 * MessageCodec turns Message objects into byte blocks and back, using a per-protocol table that
 * maps each MessageType to a one-byte code. EncodeMessage writes that code followed by the bytes
 * the message's own Encode produces. DecodeMessage reads the code, builds an empty message of the
 * matching class, checks the payload length against that message's limits and lets the message
 * fill itself through Decode. Both directions pass the codec into the message, so the message's
 * streams use the byte order chosen by MessageProtocol. MessageProtocol therefore has to be set
 * before any call and kept the same while encoding and decoding the same traffic. The codec also
 * keeps variable definitions keyed by their byte id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FrameworkExtensions;

namespace IxsaLor
{
	public class MessageCodec
	{
		public ProductCode Product { get; set; }

		/// <summary>
		/// Normally set through MessageProtocol. A value assigned here directly lasts only until
		/// the protocol next changes, which overwrites it.
		/// </summary>
		public ByteOrder ByteOrder { get; set; }

		private MessageProtocolCode messageProtocol;

		public MessageProtocolCode MessageProtocol
		{
			get { return messageProtocol; }
			// Only a real change of protocol resets ByteOrder, so assigning the current protocol
			// again keeps a byte order set by hand. Universal, Kinnex and any unlisted value get
			// big-endian, while the two Hermes codes get little-endian.
			set
			{
				if (messageProtocol != value)
				{
					messageProtocol = value;
					switch (messageProtocol)
					{
						default:
						case MessageProtocolCode.Universal:
						case MessageProtocolCode.Kinnex:
							{
								ByteOrder = ByteOrder.BigEndian;
								break;
							}

						case MessageProtocolCode.HermesPrototype:
						case MessageProtocolCode.HermesAlpha1:
							{
								ByteOrder = ByteOrder.LittleEndian;
								break;
							}
					}
				}
			}
		}

		internal ISignalValuesCodec SignalValuesCodec { get; set; }

		/// <summary>
		/// The first definition for an id wins: a later one with the same id is ignored rather than
		/// replacing it or throwing. A null definition fails when its Id is read.
		/// </summary>
		public void AddVariableDefinition(VariableDefinition definition)
		{
			if (variables.ContainsKey(definition.Id))
				return;

			this.variables.Add(definition.Id, definition);
		}

		/// <summary>
		/// Returns null for an id never added, so callers must check the result before using it.
		/// </summary>
		public VariableDefinition GetVariableDefinition(byte id)
		{
			if (variables.ContainsKey(id))
				return variables[id];
			else
				return null;
		}

		/// <summary>
		/// Keyed by the definition's byte id, so it can hold at most 256 entries.
		/// </summary>
		private Dictionary<byte, VariableDefinition> variables = new Dictionary<byte, VariableDefinition>();

		/// <summary>
		/// A heartbeat gets no code byte, so with no payload its encoding is empty, which is
		/// exactly what DecodeMessage reads back as a heartbeat. Every other type is prefixed with
		/// ToMessageCode's byte, which throws when the current protocol has no code for the type.
		/// For example, a ProtoTimeMessage under HermesPrototype becomes code 84 followed by the 5
		/// bytes its Encode writes, 6 bytes in all.
		/// </summary>
		public IList<byte> EncodeMessage(Message message)
		{
			var result = new List<byte>();

			if (message.MessageType != MessageType.Heartbeat)
			{
				result.Add(ToMessageCode(message.MessageType));
			}

			// The message writes its own payload and receives the codec so its streams use the
			// protocol's byte order. A null or empty payload leaves only the code byte.
			var data = message.Encode(this);      

			if (data != null && data.Count > 0)
			{
				result.AddRange(data);
			}

			return result;
		}

		/// <summary>
		/// A null block throws, and so does ToMessageType when MessageProtocol has no code table.
		/// The other failures handled here come back in DecodeResult.Problem instead of as
		/// exceptions.
		/// </summary>
		public DecodeResult DecodeMessage(IList<byte> block)
		{
			if (block == null)
				throw new ArgumentNullException("block");

			// Zero-length messages are heartbeats
			if (block.Count == 0)
			{
				return new DecodeResult
				{
					Message = new HeartbeatMessage()
				};
			}


			// Extract the message code
			byte messageCode = block[0];
			// A code missing from the current protocol's table maps to MessageType.INVALID. It is
			// turned away here when that value is 64 or above, and otherwise by the default branch
			// of the switch below. Rejected codes keep the whole block, code byte included, as
			// diagnostic bytes.
			if (!IsValidMessageCode(messageCode))
			{
				return new DecodeResult
				{
					Problem = new MessageProblem
					{
						Message = "Invalid message code",
						DiagnosticBytes = block
					}
				};
			}

			Message message;

			// The switch only builds an empty instance of the right class, while the code-to-type
			// mapping itself lives in ToMessageType. A type reachable there but missing here, such
			// as LegacyIdentification or LegacyDiagnostics under HermesPrototype, ends in the
			// default branch. Adding a message type means adding it to ToMessageCode,
			// ToMessageType and this switch.
			MessageType messageType = ToMessageType(messageCode);
			switch (messageType)
			{
				case MessageType.Heartbeat:
					message = new HeartbeatMessage();
					break;

				case MessageType.Ping:
					message = new PingMessage();
					break;

				case MessageType.Console:
					message = new ConsoleMessage();
					break;

				case MessageType.Exception:
					message = new ExceptionMessage();
					break;

				case MessageType.Query:
					message = new QueryMessage();
					break;

				case MessageType.ProductSummary:
					message = new ProductSummaryMessage();
					break;

				case MessageType.Disconnect:
					message = new DisconnectMessage();
					break;

				case MessageType.Property:
					message = new PropertyMessage();
					break;

				case MessageType.PropertiesEnd:
					message = new PropertiesEndMessage();
					break;

				case MessageType.DataTransferStartRequest:
					message = new DataTransferStartRequestMessage();
					break;

				case MessageType.DataTransferStartResponse:
					message = new DataTransferStartResponseMessage();
					break;

				case MessageType.DataTransferChunk:
					message = new DataTransferChunkMessage();
					break;

				case MessageType.DataTransferReady:
					message = new DataTransferReadyMessage();
					break;

				case MessageType.DataTransferComplete:
					message = new DataTransferCompleteMessage();
					break;

				case MessageType.FirmwareUpdateStart:
					message = new FirmwareUpdateStartMessage();
					break;

				case MessageType.FirmwareUpdateStatus:
					message = new FirmwareUpdateStatusMessage();
					break;

				case MessageType.VariableDefinition:
					message = new VariableDefinitionMessage();
					break;

				case MessageType.VariableDefinitionsEnd:
					message = new VariableDefinitionsEndMessage();
					break;

				case MessageType.VariableValuesRequest:
					message = new VariableValuesRequestMessage();
					break;

				case MessageType.VariableValues:
					message = new VariableValuesMessage();
					break;

				case MessageType.VariableValuesResponse:
					message = new VariableValuesResponseMessage();
					break;

				case MessageType.VariableSubscribeRequest:
					message = new VariableSubscribeRequestMessage();
					break;

				case MessageType.VariableSubscribeResponse:
					message = new VariableSubscribeResponseMessage();
					break;

				case MessageType.SignalDefinition:
					message = new SignalDefinitionMessage();
					break;

				case MessageType.SignalDefinitionsEnd:
					message = new SignalDefinitionsEndMessage();
					break;

				case MessageType.SignalRecordSettingsRequest:
					message = new SignalRecordSettingsRequestMessage();
					break;

				case MessageType.SignalRecordSettingsResponse:
					message = new SignalRecordSettingsResponseMessage();
					break;

				case MessageType.SignalRecordRequest:
					message = new SignalRecordRequestMessage();
					break;

				case MessageType.SignalRecordResponse:
					message = new SignalRecordResponseMessage();
					break;

				case MessageType.SignalRecordStatus:
					message = new SignalRecordStatusMessage();
					break;

				case MessageType.SignalRecordInformation:
					message = new SignalRecordInformationMessage();
					break;

				case MessageType.SignalStreamRequest:
					message = new SignalStreamRequestMessage();
					break;

				case MessageType.SignalStreamResponse:
					message = new SignalStreamResponseMessage();
					break;

				case MessageType.SignalStreamSByteValues:
					message = new SignalStreamSByteValuesMessage();
					break;

				case MessageType.SignalStreamShortValues:
					message = new SignalStreamShortValuesMessage();
					break;

				case MessageType.SignalStreamIntValues:
					message = new SignalStreamIntValuesMessage();
					break;

				case MessageType.SignalStreamValues:
					message = new SignalStreamValuesMessage();
					break;

				case MessageType.ButtonState:
					message = new ButtonStateMessage();
					break;

				case MessageType.ProtoVersion:
					message = new ProtoVersionMessage();
					break;

				case MessageType.ProtoSignalDefinitions:
					message = new ProtoSignalDefinitionsMessage();
					break;

				case MessageType.ProtoSignals:
					message = new ProtoSignalsMessage();
					break;

				case MessageType.ProtoTime:
					message = new ProtoTimeMessage();
					break;

				case MessageType.ProtoTimeSync:
					message = new ProtoTimeSyncMessage();
					break;

				case MessageType.ProtoLabels:
					message = new ProtoLabelsMessage();
					break;

				case MessageType.ProtoEvent:
					message = new ProtoEventMessage();
					break;

				// This branch returns a plain Problem with no diagnostic bytes, unlike the
				// MessageProblem results elsewhere in this method.
				default:
					return new DecodeResult
					{
						Problem = new Problem
						{
							Message = "Unable to create instance of undefined message type"
						}
					};
			}

			// If the codec is initialized with just a message code, this is the
			// same as a heartbeat, and should be returned as success.
			if (block.Count == 1)
			{
				// A block holding just the code byte is accepted only for a type whose payload may
				// be empty. A type that needs data fails here, before the code byte is sliced off,
				// and the result carries no diagnostic bytes.
				if (message.MinimumCodedLength == 0)
				{
					return new DecodeResult
					{
						Message = message
					};
				}

				return new DecodeResult
				{
					Problem = new MessageProblem
					{
						Message = "Message has no data"
					}
				};
			}

			// Extract the message data
			block = block.Slice(1);

			// Is this message code valid for the length of the message?
			if (block.Count < message.MinimumCodedLength || block.Count > message.MaximumCodedLength)
			{
				// The range is checked on the payload alone, with the code byte removed.
				// ProtoTimeMessage has a minimum and maximum of 5, so a 6-byte block passes while
				// 5 or 7 bytes fail. Because of this check, a message's Decode can read fixed
				// fields without checking the length itself.
				return new DecodeResult
				{
					Problem = new MessageProblem
					{
						Message = "Message length is not within expected range ({0})".Using(message.MessageType),
						DiagnosticBytes = block
					}
				};
			}

			// Decode the message
			IProblem decodeProblem = message.Decode(block, this);

			// Message is returned only when the message's Decode reported no problem, so a partly
			// filled message never reaches the caller and Success matches Message being non-null.
			return new DecodeResult
			{
				Message = (decodeProblem == null ? message : null),
				Problem = decodeProblem
			};
		}

		/// <summary>
		/// Maps a type to the byte sent for it under the current MessageProtocol. INVALID and any
		/// type numbered 64 or above throw InvalidOperationException. A type the protocol has no
		/// code for throws NotImplementedException, and an unsupported protocol throws a plain
		/// Exception. Every code here must match the inverse entry in ToMessageType, or a message
		/// would decode as a different type.
		/// </summary>
		public byte ToMessageCode(MessageType type)
		{
			if (type == MessageType.INVALID || ((int)type >= 64))
				throw new InvalidOperationException();

			switch (this.MessageProtocol)
			{
				// Universal carries only the management codes 0 to 7, which Kinnex uses with the
				// same values.
				case MessageProtocolCode.Universal:
					switch (type)
					{
						// Low-level management

						case MessageType.Ping:
							return 0;

						case MessageType.Console:
							return 1;

						case MessageType.Exception:
							return 2;

						case MessageType.Query:
							return 3;

						case MessageType.ProductSummary:
							return 4;

						case MessageType.Disconnect:
							return 5;

						case MessageType.Property:
							return 6;

						case MessageType.PropertiesEnd:
							return 7;

						default:
							throw new NotImplementedException("Message is not supported");
					}

				// Kinnex groups its codes by feature in blocks of tens, leaving gaps between the
				// groups.
				case MessageProtocolCode.Kinnex:
					switch (type)
					{
						// Low-level stuff

						case MessageType.Ping:
							return 0;

						case MessageType.Console:
							return 1;

						case MessageType.Exception:
							return 2;

						case MessageType.Query:
							return 3;

						case MessageType.ProductSummary:
							return 4;

						case MessageType.Disconnect:
							return 5;

						case MessageType.Property:
							return 6;

						case MessageType.PropertiesEnd:
							return 7;

						// Data transfer mechanism

						case MessageType.DataTransferStartRequest:
							return 20;

						case MessageType.DataTransferStartResponse:
							return 21;

						case MessageType.DataTransferChunk:
							return 22;

						case MessageType.DataTransferReady:
							return 23;

						case MessageType.DataTransferComplete:
							return 24;


						// Firmware update

						case MessageType.FirmwareUpdateStart:
							return 30;

						case MessageType.FirmwareUpdateStatus:
							return 31;


						// Variables

						case MessageType.VariableDefinition:
							return 40;

						case MessageType.VariableDefinitionsEnd:
							return 41;

						case MessageType.VariableValuesRequest:
							return 50;

						case MessageType.VariableValues:
							return 51;

						case MessageType.VariableValuesResponse:
							return 52;

						case MessageType.VariableSubscribeRequest:
							return 53;

						case MessageType.VariableSubscribeResponse:
							return 54;

						// Signals

						case MessageType.SignalDefinition:
							return 60;

						case MessageType.SignalDefinitionsEnd:
							return 61;

						case MessageType.SignalRecordSettingsRequest:
							return 70;

						case MessageType.SignalRecordSettingsResponse:
							return 71;

						case MessageType.SignalRecordRequest:
							return 72;

						case MessageType.SignalRecordResponse:
							return 73;

						case MessageType.SignalRecordStatus:
							return 74;

						case MessageType.SignalRecordInformation:
							return 75;

						case MessageType.SignalStreamRequest:
							return 80;

						case MessageType.SignalStreamResponse:
							return 81;

						case MessageType.SignalStreamSByteValues:
							return 82;

						case MessageType.SignalStreamShortValues:
							return 83;

						case MessageType.SignalStreamIntValues:
							return 84;

						case MessageType.SignalStreamValues:
							return 85;

						case MessageType.ButtonState:
							return 90;

						default:
							throw new NotImplementedException("Message is not supported");
					}

				// The same byte can mean different types across protocols. 83 and 84 are
				// ProtoSignals and ProtoTime here but SignalStreamShortValues and
				// SignalStreamIntValues under Kinnex, so a block decoded under the wrong protocol
				// can yield the wrong message.
				case MessageProtocolCode.HermesPrototype:
					switch (type)
					{
						// Used by Hermes prototype but codes are no longer valid in Kinnex belt-store
						case MessageType.ProtoVersion:
							return 0;

						case MessageType.LegacyIdentification:
							return 1;

						case MessageType.Console:
							return 2;

						case MessageType.LegacyDiagnostics:
							return 3;

						case MessageType.ProtoSignalDefinitions:
							return 16;

						case MessageType.ProtoTimeSync:
							return 17;

						// Valid codes in all protocols

						case MessageType.ProtoTime:
							return 84;

						case MessageType.ProtoSignals:
							return 83;

						case MessageType.ProtoLabels:
							return 76;

						case MessageType.ProtoEvent:
							return 69;

						default:
							throw new NotImplementedException("Message is not supported");
					}

				default:
					throw new Exception("Device is unsupported");
			}

		}

		/// <summary>
		/// Inverse of ToMessageCode for the current protocol. An unknown code yields
		/// MessageType.INVALID instead of throwing, while an unsupported protocol still throws.
		/// </summary>
		public MessageType ToMessageType(byte code)
		{
			switch (MessageProtocol)
			{
				case MessageProtocolCode.Universal:
					switch (code)
					{
						// Low-level stuff

						case 0:
							return MessageType.Ping;

						case 1:
							return MessageType.Console;

						case 2:
							return MessageType.Exception;

						case 3:
							return MessageType.Query;

						case 4:
							return MessageType.ProductSummary;

						case 5:
							return MessageType.Disconnect;

						case 6:
							return MessageType.Property;

						case 7:
							return MessageType.PropertiesEnd;

						default:
							return MessageType.INVALID;
					}

				case MessageProtocolCode.Kinnex:
					switch (code)
					{
						// Low-level stuff

						case 0:
							return MessageType.Ping;

						case 1:
							return MessageType.Console;

						case 2:
							return MessageType.Exception;

						case 3:
							return MessageType.Query;

						case 4:
							return MessageType.ProductSummary;

						case 5:
							return MessageType.Disconnect;

						case 6:
							return MessageType.Property;

						case 7:
							return MessageType.PropertiesEnd;

						// Data transfer mechanism

						case 20:
							return MessageType.DataTransferStartRequest;

						case 21:
							return MessageType.DataTransferStartResponse;

						case 22:
							return MessageType.DataTransferChunk;

						case 23:
							return MessageType.DataTransferReady;

						case 24:
							return MessageType.DataTransferComplete;


						// Firmware update

						case 30:
							return MessageType.FirmwareUpdateStart;

						case 31:
							return MessageType.FirmwareUpdateStatus;


						// Variables

						case 40:
							return MessageType.VariableDefinition;

						case 41:
							return MessageType.VariableDefinitionsEnd;

						case 50:
							return MessageType.VariableValuesRequest;

						case 51:
							return MessageType.VariableValues;

						case 52:
							return MessageType.VariableValuesResponse;

						case 53:
							return MessageType.VariableSubscribeRequest;

						case 54:
							return MessageType.VariableSubscribeResponse;

						// Signals

						case 60:
							return MessageType.SignalDefinition;

						case 61:
							return MessageType.SignalDefinitionsEnd;

						case 70:
							return MessageType.SignalRecordSettingsRequest;

						case 71:
							return MessageType.SignalRecordSettingsResponse;

						case 72:
							return MessageType.SignalRecordRequest;

						case 73:
							return MessageType.SignalRecordResponse;

						case 74:
							return MessageType.SignalRecordStatus;

						case 75:
							return MessageType.SignalRecordInformation;

						case 80:
							return MessageType.SignalStreamRequest;

						case 81:
							return MessageType.SignalStreamResponse;

						case 82:
							return MessageType.SignalStreamSByteValues;

						case 83:
							return MessageType.SignalStreamShortValues;

						case 84:
							return MessageType.SignalStreamIntValues;

						case 85:
							return MessageType.SignalStreamValues;

						case 90:
							return MessageType.ButtonState;

						default:
							return MessageType.INVALID;
					}

				case MessageProtocolCode.HermesPrototype:
					switch (code)
					{
					// Used by Hermes prototype but codes are no longer valid in Kinnex belt-store

						case 0:
							return MessageType.ProtoVersion;

						case 1:
							return MessageType.LegacyIdentification;

						case 2:
							return MessageType.Console;

						case 3:
							return MessageType.LegacyDiagnostics;

						case 16:
							return MessageType.ProtoSignalDefinitions;

						case 17:
							return MessageType.ProtoTimeSync;

					// Valid codes in all protocols

						case 84:
							return MessageType.ProtoTime;

						case 83:
							return MessageType.ProtoSignals;

						case 76:
							return MessageType.ProtoLabels;

						case 69:
							return MessageType.ProtoEvent;

						default:
							return MessageType.INVALID;
					}


				default:
					throw new Exception("Device is unsupported");
			}
		}

		/// <summary>
		/// A code counts as valid when its mapped type is numbered below 64, the same bound
		/// ToMessageCode enforces on the way out.
		/// </summary>
		public bool IsValidMessageCode(byte code)
		{
			return (int)ToMessageType(code) < 64;
		}


		/// <summary>
		/// Every byte stream takes the codec's current byte order, so message classes never choose
		/// endianness themselves.
		/// </summary>
		public IDataStream CreateByteStream()
		{
			return new ByteStream { ByteOrder = ByteOrder };
		}

		/// <summary>
		/// Wraps received payload bytes for reading with the same byte order used when encoding, so
		/// values written under one protocol read back unchanged under it.
		/// </summary>
		public IDataStream CreateByteStream(IList<byte> stream)
		{
			return new ByteStream(stream) { ByteOrder = ByteOrder };
		}

		/// <summary>
		/// Bit streams run most significant bit first whatever the protocol's byte order, which
		/// BitStream refuses to change.
		/// </summary>
		public IDataStream CreateBitStream()
		{
			return new BitStream();
		}

		public IDataStream CreateBitStream(IList<byte> stream)
		{
			return new BitStream(stream);
		}


		/// <summary>
		/// Success is derived from Problem alone. The setters are internal, so results are filled
		/// in only within this assembly, and every successful result from DecodeMessage carries a
		/// Message.
		/// </summary>
		public class DecodeResult
		{
			public bool Success
			{
				get { return Problem == null; }
			}


			public Message Message { get; internal set; }


			public IProblem Problem { get; internal set; }
		}
	}
}
