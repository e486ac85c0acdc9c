/*
 * Checks serial-number validation, HashedCache storage and timestamp conversions. Validate is
 * tried on malformed serials and on a serial with a wrong check digit paired with unlock codes.
 * ValidateInternal is checked on prefixes with placeholder fields. HashedCache must decode only
 * with the version and hash it was encoded with. Timestamp32 and the six- and seven-byte time
 * helpers are round-tripped directly and through a Kinnex variable value message.
 */
using System;
using System.Linq;
using FrameworkExtensions;
using IxsaLor;
using Xunit;

namespace Tests.IxsaLor
{
	public class SerialNumberAndTimeTests
	{
		[Fact]
		public void ValidateRefusesBadSerialsAndUnlockCodes()
		{
			TestPlatform.Ensure();
			ProductCode product;
			uint sequence;
			// Refused are null, blank, a serial without a check field, one with too many fields,
			// and one whose check field has two letters.
			foreach (var serial in new[] { null, " ", "KNX-00042", "KNX-A-B-00042", "KNX-AB-00042" })
				Assert.False(SerialNumber.Validate(serial, null, out product, out sequence, true), serial);

			// 5 is not among the check digits, so this check digit is wrong whatever the salt; the
			// serial's own unlock code does not make up for it.
			var wrong = "KNX-5-00042";
			// Even this serial's own unlock code cannot rescue it, and with an unrelated code and
			// the last flag false it is still refused.
			var unlock = SerialNumber.GetUnlockCode(wrong, 5);
			Assert.False(SerialNumber.Validate(wrong, unlock, out product, out sequence, true));
			Assert.False(SerialNumber.Validate(wrong, "BBBBB", out product, out sequence, false));
			// A refused serial leaves product as Unknown.
			Assert.Equal(ProductCode.Unknown, product);

			// Placeholder fields "--" or "-*-" after a known prefix are accepted and give the
			// product. An unknown prefix, or a complete serial, is refused.
			Assert.True(SerialNumber.ValidateInternal("KNX---", out product));
			Assert.Equal(ProductCode.Kinnex, product);
			Assert.True(SerialNumber.ValidateInternal("NST-*-", out product));
			Assert.Equal(ProductCode.Northstar, product);
			Assert.False(SerialNumber.ValidateInternal("ABC---", out product));
			Assert.False(SerialNumber.ValidateInternal("KNX-1-00001", out product));
		}

		[Fact]
		public void HashedCacheReloadsOnlyForItsProduct()
		{
			var settings = new[] { new SignalRecording.Setting { Id = 1, Name = "Gain", Value = "3" }, new SignalRecording.Setting { Id = 2, Name = "Mode", Value = "fast" } };
			var stream = new ByteStream();
			new HashedCache<SignalRecording.Setting>(2, 0xCAFE, settings).Encode(stream);
			var stored = stream.ToArray();

			var cache = new HashedCache<SignalRecording.Setting>(2, 0xCAFE);
			// Decode is given the stored length, and reading with the same version and hash
			// restores the settings by value.
			cache.Decode(new ByteStream(stored), stored.Length);
			Assert.True(Objects.HaveSameValue(settings, cache.Collection));

			// Another product's hash unscrambles the data into something that does not decode.
			Assert.ThrowsAny<Exception>(() => new HashedCache<SignalRecording.Setting>(2, 0xBEEF).Decode(new ByteStream(stored), stored.Length));
			// Version 3 is refused with this message whatever the hash is.
			Assert.Equal("Encoding is not supported", Assert.Throws<Exception>(() => new HashedCache<SignalRecording.Setting>(3, 0xCAFE).Decode(new ByteStream(stored), stored.Length)).Message);
		}

		[Fact]
		public void TimesRoundTrip()
		{
			var time = new DateTime(2031, 12, 30, 23, 59, 58, 567);
			var stream = new ByteStream();
			// Timestamp32 keeps whole seconds, so 58.567 s reads back as 58 s. DateTime.MinValue
			// round-trips unchanged.
			Timestamp32.Write(stream, time);
			Timestamp32.Write(stream, DateTime.MinValue);
			// The stream must be rewound to read back what was just written.
			stream.SeekToStart();
			Assert.Equal(time.AddMilliseconds(-567), Timestamp32.Read(stream));
			Assert.Equal(DateTime.MinValue, Timestamp32.Read(stream));

			// Through a Kinnex message, as a device sends a time variable.
			var definition = new VariableDefinition { Id = 3, Name = "Clock", Type = VariableTypeCode.Timestamp7, Length = 7 };
			var codec = new MessageCodec { MessageProtocol = MessageProtocolCode.Kinnex };
			codec.AddVariableDefinition(definition);
			var block = codec.EncodeMessage(new VariableValuesMessage { Variables = new Variable[] { new TimeVariable(definition) { Value = time } } });
			// Through Timestamp7, 567 ms comes back as 560 ms, losing the last 7 ms.
			Assert.Equal(time.AddMilliseconds(-7), ((VariableValuesMessage)codec.DecodeMessage(block).Message).Variables.Single().Object);

			// A 1999 date does not survive Timestamp7 and comes back as DateTime.MinValue.
			Assert.Equal(DateTime.MinValue, TimeVariable.FromTimeStamp7(TimeVariable.ToTimeStamp7(new DateTime(1999, 1, 1))));
			// A time in whole seconds round-trips exactly through Timestamp6.
			Assert.Equal(new DateTime(2024, 3, 15, 13, 45, 30), TimeVariable.FromTimeStamp6(TimeVariable.ToTimeStamp6(new DateTime(2024, 3, 15, 13, 45, 30))));
		}
	}
}
