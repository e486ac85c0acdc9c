/*
 * ProtoVersionMessage carries product and firmware identification: six fixed fields, a
 * length-prefixed block of custom bytes and a terminated description string. Encode writes them in
 * that order through a codec byte stream, and Decode reads them back. Decode returns a
 * MessageProblem when the custom-field count or the remaining description bytes don't fit.
 */
using System;
using System.Collections.Generic;
using FrameworkExtensions;

namespace IxsaLor
{
	public class ProtoVersionMessage : Message
	{
		private const int MaximumCustomLength = 255;

		private const int MaximumDescriptionLength = 255;

		/// <summary>
		/// This backing field exists because Decode passes it as an out argument, which a property
		/// cannot be.
		/// </summary>
		private string description;

		/// <summary>
		/// 14 bytes covers the fixed fields (1 + 1 + 4 + 1 + 1 + 4 = 12), the custom-field count
		/// byte, and at least one byte for the description.
		/// </summary>
		private static readonly int MinimumLength = 14;

		/// <summary>
		/// 14 + 255 + 255 = 524 bytes.
		/// </summary>
		private static readonly int MaximumLength = (MinimumLength + MaximumCustomLength + MaximumDescriptionLength);

		public override MessageType MessageType
		{
			get { return MessageType.ProtoVersion; }
		}

		public byte ProductNumber { get; set; }

		public byte ProductVersion { get; set; }

		public uint ProductSerial { get; set; }

		public byte FirmwareVersion { get; set; }

		public byte FirmwareRevision { get; set; }

		public uint FirmwareSerial { get; set; }

		public IList<byte> CustomFields { get; set; }

		public string Description
		{
			get { return description; }
			set { description = value; }
		}

		public override int MinimumCodedLength
		{
			get { return MinimumLength; }
		}

		public override int MaximumCodedLength
		{
			get { return MaximumLength; }
		}

		public override IList<byte> Encode(MessageCodec codec)
		{
			var stream = codec.CreateByteStream();

			stream.WriteByte(ProductNumber);
			stream.WriteByte(ProductVersion);
			stream.WriteUInt(ProductSerial);

			stream.WriteByte(FirmwareVersion);
			stream.WriteByte(FirmwareRevision);
			stream.WriteUInt(FirmwareSerial);

			if (CustomFields == null)
			{
				// Written as zero-length field
				stream.WriteByte(0);
			}
			else
			{
				// The count is a single byte, so CustomFields must hold at most 255 bytes for the
				// count to match the data written.
				stream.WriteByte((byte)CustomFields.Count);
				foreach (var b in CustomFields)
				{
					stream.WriteByte(b);
				}
			}

			stream.WriteTerminatedString(Description);

			return stream.ToArray();
		}

		public override IProblem Decode(IList<byte> buffer, MessageCodec codec)
		{
			var stream = codec.CreateByteStream(buffer);

			ProductNumber = stream.ReadByte();
			ProductVersion = stream.ReadByte();
			ProductSerial = stream.ReadUInt();

			FirmwareVersion = stream.ReadByte();
			FirmwareRevision = stream.ReadByte();
			FirmwareSerial = stream.ReadUInt();

			{
				// A zero count leaves CustomFields unassigned, so on a new instance it stays null,
				// matching how Encode writes a null list.
				byte customFieldsLen = stream.ReadByte();
				if (customFieldsLen > 0)
				{
					if (customFieldsLen > MaximumCustomLength)
					{
						return new MessageProblem
						{
							Message = "Custom fields length is too long"
						};
					}
					// A count larger than the bytes that remain is reported as a problem before
					// ReadBytes runs.
					if (stream.RemainingBytes < customFieldsLen)
					{
						return new MessageProblem
						{
							Message = "Message length is too short",
							DiagnosticBytes = buffer
						};
					}
					CustomFields = stream.ReadBytes(customFieldsLen);
				}

			}


			// The description needs at least one byte, so having nothing left after the custom
			// fields is too short.
			if (stream.RemainingBytes == 0)
			{
				return new MessageProblem
				{
					Message = "Message length is too short",
					DiagnosticBytes = buffer
				};
			}

			// Everything after the custom fields is taken as the description, which is limited to
			// 255 bytes.
			if (stream.RemainingBytes > MaximumDescriptionLength)
			{
				return new MessageProblem
				{
					Message = "Description is too long",
					DiagnosticBytes = buffer
				};
			}

			if (!ReadTerminatedString(out description, stream, -1))
			{
				return new MessageProblem
				{
					Message = "Invalid description"
				};
			}


			return null;
		}

		public override string ToString()
		{
			return Objects.Dump(this);
		}
	}
}
