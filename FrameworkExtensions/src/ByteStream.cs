/*
 * A cursor-based stream over an IList<byte> that reads and writes fixed-width integers in a
 * configurable byte order, characters of one or two bytes, terminator-ended strings, and UTF-8
 * strings prefixed by a 7-bit variable-length count. Typed reads, peeks and writes funnel into
 * Peek(position, bytes, unsigned) and Poke(position, value, bytes). Read and Write forms act at
 * Cursor and then advance it. Peek forms leave Cursor alone and report bytesOccupied, which their
 * Read counterparts add to Cursor. Writes grow the list with zero bytes through InsureCapacity,
 * which creates a List<byte> when none was supplied.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace FrameworkExtensions
{
	public interface IDataStream : ICloneable<IDataStream>
	{
		byte[] ToArray();
		bool IsReadOnly { get; }
		int Cursor { get; set; }
		int Count { get; }
		int RemainingBytes { get; }
		int RemainingBits { get; }
		bool IsAtEnd { get; }

		void SeekToStart();
		void SeekToEnd();
		void SeekToByte(int position);
		void SeekToBit(int position);

		sbyte ReadSByte();
		byte ReadByte();
		short ReadShort();
		ushort ReadUShort();
		int ReadInt();
		uint ReadUInt();
		long ReadLong();
		ulong ReadULong();

		sbyte PeekSByte();
		byte PeekByte();
		short PeekShort();
		ushort PeekUShort();
		int PeekInt();
		uint PeekUInt();
		long PeekLong();
		ulong PeekULong();

		void WriteSByte(long value);
		void WriteByte(long value);
		void WriteShort(long value);
		void WriteUShort(long value);
		void WriteInt(long value);
		void WriteUInt(long value);
		void WriteLong(long value);
		void WriteULong(ulong value);

		string ReadString();
		string PeekString(out int bytesOccupied, int position);
		void WriteString(string str);

		string ReadTerminatedString(int maxChars = -1);
		string PeekTerminatedString(out int bytesOccupied, int position, int maxChars);
		void WriteTerminatedString(string str);

		int BytesPerChar { get; set; }
		char ReadChar();
		char PeekChar(int position = -1);
		char PeekChar(out int bytesOccupied, int position = -1);
		void WriteChar(char chr);

		string ReadChars(int count);
		string PeekChars(int count, int position = -1);
		string PeekChars(int count, out int bytesOccupied, int position = -1);

		char[] ReadCharArray(int count);
		char[] PeekCharArray(int count, int position);
		char[] PeekCharArray(int count, out int bytesOccupied, int position);

		long[] ReadArray(int count, int bytes = 4, bool unsigned = false);
		long[] PeekArray(int count, int bytes = 4, bool unsigned = false, int position = -1);

		void Write(IEnumerable<char> chars);
		void WriteChars(string chars);

		byte[] ReadBytes(int count);
		byte[] PeekBytes(int count, int position = -1);
		void WriteBytes(IList<byte> bytes);

		long Read(int bytes, bool unsigned = false);
		byte ReadBit();
		long ReadBits(int bits, bool unsigned);
		void Write(long value, int bytes);
		void WriteBit(long value);
		void WriteBits(long value, int bits);

		long Peek(int bytes, bool unsigned = false);
		long Peek(int position, int bytes, bool unsigned);

		void Poke(long value, int bytes);
		void Poke(int position, long value, int bytes);

		void WriteLength(uint length);
		uint ReadLength();
		uint PeekLength(out int bytesOccupied, int position = -1);

		int Find(long value, int bytes, int start = -1, int count = -1);
	}

	public class ByteStream : IDataStream
	{
		/// <summary>
		/// Only the length-prefixed string methods use this UTF-8 encoding; the character methods
		/// store raw code units of BytesPerChar bytes instead.
		/// </summary>
		static readonly UTF8Encoding encoding = new UTF8Encoding();
		/// <summary>
		/// May stay null until the first write; Count, IsReadOnly and ToArray treat null as an
		/// empty, writable stream.
		/// </summary>
		IList<byte> stream;
		int cursor;
		
		/// <summary>
		/// Terminator is not set here, so it starts at 0.
		/// </summary>
		public ByteStream()
		{
			ByteOrder = FrameworkExtensions.ByteOrder.LittleEndian;
			BytesPerChar = 1;
		}
		
		/// <summary>
		/// The given list is used in place, so writes land in the caller's list, and a read-only
		/// list makes every write throw in InsureCapacity.
		/// </summary>
		public ByteStream(IList<byte> stream)
			: this()
		{
			this.stream = stream;
		}

		public ByteOrder ByteOrder { get; set; }
		public int Terminator { get; set; }

		public bool IsReadOnly { get { return stream == null ? false : stream.IsReadOnly; } }
		/// <summary>
		/// Cursor may equal Count (just past the last byte) but never exceed it, so SeekToByte
		/// beyond the end throws; writes stay legal because Poke grows the list before Write
		/// advances Cursor.
		/// </summary>
		public int Cursor { get { return cursor; } set { if (value < 0 || value > Count) throw new InvalidOperationException(); cursor = value; } }
		public int Count { get { return stream == null ? 0 : stream.Count; } }
		public int RemainingBytes { get { return Count - Cursor; } }
		public int RemainingBits { 	get { return RemainingBytes * 8; } }
		public bool IsAtEnd { get { return RemainingBytes == 0; } }

		public void SeekToStart() 
		{ 
			Cursor = 0; 
		}

		public void SeekToEnd() 
		{ 
			Cursor = Count; 
		}

		public void SeekToByte(int position) 
		{ 
			Cursor = position; 
		}

		public void SeekToBit(int position) 
		{ 
			// Bit positions are not addressable in a byte stream, so this always throws.
			throw new InvalidOperationException(); 
		}

		/// <summary>
		/// Signed reads sign-extend in Peek, so ReadShort over FF FF gives -1 while ReadUShort
		/// gives 65535.
		/// </summary>
		public sbyte ReadSByte() { return (sbyte)Read(1); }
		public byte ReadByte() { return (byte)Read(1, true); }
		public short ReadShort() { return (short)Read(2); }
		public ushort ReadUShort() { return (ushort)Read(2, true); }
		public int ReadInt() { return (int)Read(4); }
		public uint ReadUInt() { return (uint)Read(4, true); }
		public long ReadLong() { return Read(8); }
		public ulong ReadULong() { return (ulong)Read(8, true); }

		public sbyte PeekSByte() { return (sbyte)Peek(1); }
		public byte PeekByte() { return (byte)Peek(1, true); }
		public short PeekShort() { return (short)Peek(2); }
		public ushort PeekUShort() { return (ushort)Peek(2, true); }
		public int PeekInt() { return (int)Peek(4); }
		public uint PeekUInt() { return (uint)Peek(4, true); }
		public long PeekLong() { return Peek(8); }
		public ulong PeekULong() { return (ulong)Peek(8, true); }

		/// <summary>
		/// Writers take a long and keep only the low bytes, so WriteByte(300) stores 0x2C; signed
		/// and unsigned variants therefore write identically.
		/// </summary>
		public void WriteSByte(long value) { Write(value, 1); }
		public void WriteByte(long value) { Write(value, 1); }
		public void WriteShort(long value) { Write(value, 2); }
		public void WriteUShort(long value) { Write(value, 2); }
		public void WriteInt(long value) { Write(value, 4); }
		public void WriteUInt(long value) { Write(value, 4); }
		public void WriteLong(long value) { Write(value, 8); }
		public void WriteULong(ulong value) { Write((long)value, 8); }

		public string ReadString()
		{
			int bytesOccupied;
			var str = PeekString(out bytesOccupied, Cursor);
			Cursor += bytesOccupied;
			return str;
		}

		/// <summary>
		/// Trace: "hi" stored as 02 68 69 gives prefixSize 1 and size 2, so bytesOccupied is 3.
		/// </summary>
		public string PeekString(out int bytesOccupied, int position)
		{
			int start = position, prefixSize;
			var size = PeekLength(out prefixSize, position);
			position += prefixSize;

			var bytes = PeekBytes((int)size, position);
			position += (int)size;

			bytesOccupied = position - start;
			var chars = encoding.GetChars(bytes);
			return new string(chars);
		}

		public void WriteString(string str)
		{
			// A null string is written as an empty one, i.e. a single 00 length byte.
			if (str == null)
				str = String.Empty;

			var bytes = encoding.GetBytes(str);
			WriteLength((uint)bytes.Length);
			WriteBytes(bytes);
		}

		public string ReadTerminatedString(int maxChars = -1)
		{
			int bytesOccupied;
			string str = PeekTerminatedString(out bytesOccupied, Cursor, maxChars);
			Cursor += bytesOccupied;
			return str;
		}

		public string PeekTerminatedString(out int bytesOccupied, int position, int maxChars)
		{
			int bytes = BytesPerChar;
			// One character more than maxChars is searched so a terminator right after maxChars
			// characters is still found. If it is not found in that range, an exception is thrown.
			int count = (maxChars < 0) ? -1 : (maxChars + 1) * bytes;
			// Find steps in whole characters from position, so with BytesPerChar 2 and maxChars 3
			// it scans 8 bytes and matches only at even offsets from position.
			int found = Find(Terminator, bytes, position, count);

			if (found < 0) throw new Exception("String terminator not found");

			// Example: position 10, terminator found at 16, BytesPerChar 2 gives length 3 and
			// bytesOccupied 8.
			int length = (found - position) / bytes;
			// The terminator character is counted as occupied, so ReadTerminatedString moves the cursor
			// past it.
			bytesOccupied = (length + 1) * bytes;

			return new string(PeekCharArray(length, position));
		}

		public void WriteTerminatedString(string str)
		{
			// A null string passes this check and writes only the terminator.
			if (str != null && str.ToCharArray().Contains((char)Terminator))
				throw new InvalidOperationException("Input string contains terminator character");

			WriteChars(str);
			// The terminator takes BytesPerChar bytes, like every other character.
			Write(Terminator, BytesPerChar);
		}

		public int BytesPerChar { get; set; }

		public char ReadChar()
		{
			int bytesOccupied;
			var chr = PeekChar(out bytesOccupied, Cursor);
			Cursor += bytesOccupied;
			return chr;
		}

		public char PeekChar(int position = -1)
		{
			int bytesOccupied;
			return PeekChar(out bytesOccupied, position);
		}

		public char PeekChar(out int bytesOccupied, int position = -1)
		{
			// Any negative position means the current Cursor.
			if (position < 0) position = Cursor;
			bytesOccupied = BytesPerChar;

			switch (BytesPerChar)
			{
				case 1: return (char)Peek(position, 1, true);
				// Two-byte characters are read as one code unit in the stream's ByteOrder and
				// mapped directly to a char.
				case 2: return Convert.ToChar((ushort)Peek(position, 2, true));
				default: throw new NotSupportedException();
			}
		}

		public void WriteChar(char chr)
		{
			switch (BytesPerChar)
			{
				// One-byte mode keeps only the low 8 bits of the character, so characters above
				// 0xFF do not round-trip.
				case 1: Write(chr, 1); break;
				case 2: Write(Convert.ToUInt16(chr), 2); break;
				default: throw new NotSupportedException();
			}
		}

		public string ReadChars(int count)
		{
			int bytesOccupied;
			var str = PeekChars(count, out bytesOccupied, Cursor);
			Cursor += bytesOccupied;
			return str;
		}

		public string PeekChars(int count, int position = -1)
		{
			return new string(PeekCharArray(count, position));
		}

		public string PeekChars(int count, out int bytesOccupied, int position = -1)
		{
			var chars = PeekCharArray(count, out bytesOccupied, position);
			return new string(chars);
		}

		public char[] ReadCharArray(int count)
		{
			int bytesOccupied;
			var cs = PeekCharArray(count, out bytesOccupied, Cursor);
			Cursor += bytesOccupied;
			return cs;
		}

		public char[] PeekCharArray(int count, int position)
		{
			int bytesOccupied;
			return PeekCharArray(count, out bytesOccupied, position);
		}

		/// <summary>
		/// Each character takes BytesPerChar bytes, so bytesOccupied equals count times
		/// BytesPerChar.
		/// </summary>
		public char[] PeekCharArray(int count, out int bytesOccupied, int position)
		{
			int start = position;
			var chars = new char[count];
			for (int n = 0; n < count; n++)
			{
				int bytes;
				chars[n] = PeekChar(out bytes, position);
				position += bytes;
			}
			bytesOccupied = position - start;
			return chars;
		}

		public long[] ReadArray(int count, int bytes = 4, bool unsigned = false)
		{
			var vals = PeekArray(count, bytes, unsigned, Cursor);
			// Advances by count times bytes, matching how far PeekArray stepped.
			Cursor += count * bytes;
			return vals;
		}

		public long[] PeekArray(int count, int bytes = 4, bool unsigned = false, int position = -1)
		{
			if (position < 0) position = Cursor;

			var vals = new long[count];
			for (int n = 0; n < count; n++)
			{
				// Elements are read back to back, each with the same width, signedness and
				// ByteOrder.
				vals[n] = Peek(position, bytes, unsigned);
				position += bytes;
			}
			return vals;
		}

		public void Write(IEnumerable<char> chars)
		{
			// A null sequence writes nothing and adds no terminator or length.
			if (chars != null)
				foreach (char chr in chars)
					WriteChar(chr);
		}

		public void WriteChars(string chars)
		{
			if (chars != null)
				foreach (char chr in chars)
					WriteChar(chr);
		}

		public byte[] ReadBytes(int count)
		{
			var data = PeekBytes(count, Cursor);
			Cursor += count;
			return data;
		}

		public byte[] PeekBytes(int count, int position = -1)
		{
			if (position < 0) position = Cursor;

			// The whole requested range must already lie within the stream; bytes are read one at
			// a time as unsigned values.
			Diagnostics.Assert(position + count <= Count);
			var data = new byte[count];
			for (int n = 0; n < data.Length; n++)
			{
				data[n] = (byte)Peek(position, 1, true);
				position++;
			}
			return data;
		}

		public void WriteBytes(IList<byte> bytes)
		{
			// Capacity is grown once for the whole run before the per-byte writes, rather than by
			// each WriteByte.
			if (bytes.HasElements())
			{
				InsureCapacity(Cursor + bytes.Count);
				foreach (var b in bytes)
					WriteByte(b);
			}
		}

		public long Read(int bytes, bool unsigned = false)
		{
			var value = Peek(Cursor, bytes, unsigned);
			Cursor += bytes;
			return value;
		}

		public byte ReadBit()
		{
			// Always throws; only widths that are whole bytes are supported.
			throw new InvalidOperationException("Byte stream cannot read or write less than 8 bits");
		}

		public long ReadBits(int bits, bool unsigned)
		{
			// Example: 16 bits becomes Read(2), while 12 bits throws because it is not a multiple
			// of 8.
			if (bits % 8 > 0)
				throw new InvalidOperationException("Byte stream cannot read or write across byte boundaries");

			return Read(bits/8, unsigned);
		}

		public void Write(long value, int bytes)
		{
			Poke(Cursor, value, bytes);
			Cursor += bytes;
		}

		public void WriteBit(long value)
		{
			throw new InvalidOperationException("Byte stream cannot read or write less than 8 bits");
		}

		public void WriteBits(long value, int bits)
		{
			if (bits % 8 > 0)
				throw new InvalidOperationException("Byte stream cannot read or write across byte boundaries");

			Write(value, bits/8);
		}

		public long Peek(int bytes, bool unsigned = false)
		{
			return Peek(Cursor, bytes, unsigned);
		}

		public long Peek(int position, int bytes, bool unsigned)
		{
			Diagnostics.Assert(position >= 0);
			Diagnostics.Assert(position + bytes <= Count);
			Diagnostics.Assert(bytes > 0 && bytes <= 8);

			// The single-byte path needs no ordering; the signed case sign-extends through sbyte,
			// so 0x80 becomes -128.
			if (bytes == 1) return unsigned ? (long)stream[position] : (long)((sbyte)stream[position]);

			bool little = ByteOrder == ByteOrder.LittleEndian;
			long value = 0;
			// Trace for bytes 12 34: big-endian starts shift at 8 and steps down, giving 0x1234;
			// little-endian starts at 0 and steps up, giving 0x3412.
			var shift = little ? 0 : (bytes - 1) * 8;
			var step = little ? 8 : -8;

			var end = position + bytes;
			for (int n = position; n < end; ++n)
			{
				value |= (long)stream[n] << shift;
				shift += step;
			}

			// shift up and down for sign extension, since
			// all the buffer is unsigned
			if (!unsigned && (bytes < 8))
			{
				// Example: two bytes FE FF little-endian assemble to 0xFFFE; shifting left and
				// arithmetically right by 48 yields -2. Eight-byte values already fill the long,
				// so they are skipped.
				shift = (8 - bytes) * 8;
				value = (value << shift) >> shift;
			}

			return value;
		}

		public void Poke(long value, int bytes)
		{
			Poke(Cursor, value, bytes);
		}

		public void Poke(int position, long value, int bytes)
		{
			Diagnostics.Assert(position >= 0);
			Diagnostics.Assert(bytes > 0 && bytes <= 8);

			// Growing first lets a write at or past Count append, padding any gap with zeros.
			InsureCapacity(position + bytes);

			if (bytes == 1) { stream[position] = (byte)value; return; }

			bool little = ByteOrder == ByteOrder.LittleEndian;
			var shift = little ? 0 : (bytes - 1) * 8;
			var step = little ? 8 : -8;

			var end = position + bytes;
			for (int n = position; n < end; ++n)
			{
				// Each byte takes the next 8 bits in ByteOrder; bits above the requested width are
				// silently dropped.
				stream[n] = (byte)(value >> shift);
				shift += step;
			}
		}

		/// <summary>
		/// Lengths are written seven bits per byte, low group first, with bit 7 set on every byte
		/// but the last. Example: 300 becomes AC 02 and 0 becomes a single 00.
		/// </summary>
		public void WriteLength(uint length)
		{
			byte b;
			do
			{
				b = (byte)(length & 0x7f);
				length >>= 7;

				if (length > 0)
					WriteByte(PrimitiveExtensions.SetBit(b, 7));

			} while (length > 0);

			WriteByte(b);
		}

		public uint ReadLength()
		{
			int bytesOccupied;
			var value = PeekLength(out bytesOccupied);
			Cursor += bytesOccupied;
			return value;
		}

		public uint PeekLength(out int bytesOccupied, int position = -1)
		{
			bytesOccupied = 0;
			if (position < 0) position = Cursor;

			uint length = 0;
			byte shift = 0;
			while (true)
			{
				byte b = (byte)Peek(position, 1, true);
				++position;
				++bytesOccupied;

				// Reverses WriteLength: bit 7 marks a following byte and is cleared before the
				// seven payload bits are placed at shift, which grows by 7 per byte.
				bool hasMore = b.IsBitSet(7);
				if (hasMore) b = b.ClearBit(7);

				length |= ((uint)b) << shift;

				if (!hasMore)
					break;

				shift += 7;
			}

			return length;
		}

		/// <summary>
		/// Compares unsigned values of the given width at start, start+bytes and so on, not at
		/// every byte offset. The count limits how many bytes are searched and is clamped to the
		/// end of the stream. Returns the matching position or -1.
		/// </summary>
		public int Find(long value, int bytes, int start = -1, int count = -1)
		{
			Diagnostics.Assert(bytes > 0);

			if (start < 0) start = Cursor;
			if (count < 0) count = Count - start;

			for (int n = start, end = Math.Min(start + count, Count); n + bytes <= end; n += bytes)
			{
				if (Peek(n, bytes, true) == value) 
					return n;
			}

			return -1;
		}

		public void InsureCapacity(int bytes)
		{
			// A missing list is created here on the first write, sized for the request.
			if (stream == null) stream = new List<byte>(bytes);
			// A read-only list throws even when no growth is needed, so every Poke and Write on
			// one fails.
			if (stream.IsReadOnly) throw new Exception("Stream is read only");

			while (stream.Count < bytes)
				stream.Add(0);
		}

		/// <summary>
		/// A stream that never had a list yields an empty array rather than null.
		/// </summary>
		public byte[] ToArray()
		{
			if (stream == null)
				return new byte[0];

			return ListExtensions.ToArray(stream);
		}

		/// <summary>
		/// Sums the byte values, so streams that Equals treats as equal always hash alike, though
		/// byte order within the stream does not affect the hash.
		/// </summary>
		public override int GetHashCode()
		{
			if (stream == null)
				return 0;

			int hash = 0;
			foreach (var b in stream)
				hash += b;

			return hash;
		}

		public static bool operator ==(ByteStream a, ByteStream b)
		{
			// Handles same reference and null operands first so Equals is only called on two
			// non-null streams.
			if (Object.ReferenceEquals(a, b))
				return true;

			if (((object)a == null) || ((object)b == null))
				return false;

			return a.Equals(b);
		}

		public static bool operator !=(ByteStream a, ByteStream b)
		{
			return !(a == b);
		}

		/// <summary>
		/// Compares byte content only; ByteOrder, BytesPerChar, Terminator and Cursor are ignored,
		/// and a stream with no list equals any empty one.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj is ByteStream)
			{
				var other = obj as ByteStream;
				if (Count == other.Count)
				{
					for (int n = 0; n < Count; n++)
						if (stream[n] != other.stream[n])
							return false;

					return true;
				}
			}
			return false;
		}

		public IDataStream Clone(bool copyData)
		{
			// The copy gets the same settings but Cursor starts at 0; with copyData false it is
			// empty until written.
			return new ByteStream(copyData ? ToArray() : null)
			{
				ByteOrder = this.ByteOrder,
				BytesPerChar = this.BytesPerChar,
				Terminator = this.Terminator
			};
		}
	}
}
