namespace FrameworkExtensions
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;

	/// <summary>
	/// Provides binary data stream services
	/// </summary>
	public partial class BitStream : IDataStream
	{
		#region Fields

		const int BitsPerPair = 2;
		const int BitsPerNibble = 4;
		const int BitsPerByte = 8;
		const int BitsPerShort = 16;
		const int BitsPerInt = 32;
		const int BitsPerLong = 64;

		private BitArray stream;
		/// <summary>
		/// Logical length in bits; the BitArray is usually longer, and positions from count up to
		/// its Length are spare capacity.
		/// </summary>
		private int count;
		private int cursor;
		private int growBy;

		#endregion

		#region Constructors

		public BitStream()
		{
			// GrowBy counts bits, so 65536 bits are 8192 bytes.
			this.GrowBy = 65536;
			this.BytesPerChar = 1;
		}

		public BitStream(IList<byte> streamToCopy)
			: this()
		{
			if (streamToCopy != null)
			{
				this.InsureByteCapacity(streamToCopy.Count);

				for (int i = 0, bitOffset = 0; i < streamToCopy.Count; i++, bitOffset += BitsPerByte)
				{
					// The backing array was just allocated by InsureByteCapacity with every bit
					// false, so setting only the 1 bits reproduces each byte exactly. The cursor
					// stays at 0, so reads start at the copied data.
					this.PokeBitsUnsafe(bitOffset, streamToCopy[i], BitsPerByte);
				}
			}
		}
		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets byte order
		/// </summary>
		public ByteOrder ByteOrder
		{
			// Only big-endian is supported: multi-bit values are always stored most significant
			// bit first.
			get { return ByteOrder.BigEndian; }
			set
			{
				if (value != ByteOrder.BigEndian)
				{
					// Assigning BigEndian is a no-op; any other value throws.
					throw new NotSupportedException();
				}
			}
		}

		/// <summary>
		/// Gets/sets bytes used per character
		/// </summary>
		public int BytesPerChar { get; set; }

		/// <summary>
		/// Gets/sets string terminator character
		/// </summary>
		public int Terminator { get; set; }

		/// <summary>
		/// Gets a boolean value indicating whether the stream is read-only (always returns false)
		/// </summary>
		public bool IsReadOnly
		{
			get { return false; }
		}

		/// <summary>
		/// BytesPerChar 2 gives 16-bit characters.
		/// </summary>
		private int BitsPerChar
		{
			get { return this.BytesPerChar * BitsPerByte; }
		}

		/// <summary>
		/// Gets or sets the cursor position
		/// </summary>
		public int Cursor
		{
			get { return this.cursor; }
			set
			{
				// The cursor may equal Count, the end position where writes append, but never
				// exceed it, so seeking cannot leave gaps in the stream.
				if (value < 0 || value > this.Count)
				{
					throw new System.InvalidOperationException();
				}

				this.cursor = value;
			}
		}

		/// <summary>
		/// Gets/sets minimum bit capacity growth algorithm
		/// </summary>
		public int GrowBy
		{
			// Minimum amount to grow the backing array when needed
			get { return this.growBy; }
			set
			{
				// Zero is accepted and removes the minimum, leaving growth to the size
				// InsureBitCapacity computes from each request.
				if (value < 0)
				{
					throw new System.InvalidOperationException();
				}

				this.growBy = value;
			}
		}

		/// <summary>
		/// Gets the number of bits in the data stream
		/// </summary>
		public int Count
		{
			get { return this.count; }
			private set
			{
				Diagnostics.Assert(value >= 0);
				this.count = value;
			}
		}

		/// <summary>
		/// Gets the number of bits from the cursor to the end of the stream
		/// </summary>
		public int RemainingBits
		{
			get { return this.Count - this.Cursor; }
		}

		/// <summary>
		/// Gets the number of bytes from the cursor to the end of the stream
		/// </summary>
		public int RemainingBytes
		{
			// Truncates toward zero: 13 remaining bits count as 1 byte.
			get { return this.RemainingBits / BitsPerByte; }
		}

		/// <summary>
		/// Gets a value indicating whether the cursor is at the end of the stream
		/// </summary>
		public bool IsAtEnd
		{
			get { return this.RemainingBits == 0; }
		}
		#endregion

		#region Methods

		#region Cursor

		/// <summary>
		/// Resets the cursor to the start of the stream
		/// </summary>
		public void SeekToStart()
		{
			this.Cursor = 0;
		}

		/// <summary>
		/// Resets the cursor to the end of the stream
		/// </summary>
		public void SeekToEnd()
		{
			this.Cursor = this.Count;
		}

		/// <summary>
		/// Moves the cursor to the specified byte location in the stream
		/// </summary>
		/// <param name="position">byte offset from the start of the stream</param>
		public void SeekToByte(int position)
		{
			this.Cursor = (position * BitsPerByte);
		}

		/// <summary>
		/// Moves the cursor to the specified bit location in the stream
		/// </summary>
		/// <param name="position">bit offset from the start of the stream</param>
		public void SeekToBit(int position)
		{
			this.Cursor = position;
		}
		#endregion

		#region Read

		/// <summary>
		/// Reads an unsigned integral bit from the stream and advances the cursor
		/// </summary>
		/// <returns>An integral value</returns>
		public byte ReadBit()
		{ return (byte)this.ReadBits(bits: 1, unsigned: true); }

		/// <summary>
		/// Reads a signed integral 2-bit pair from the stream and advances the cursor
		/// </summary>
		/// <returns>An integral value</returns>
		public byte ReadSPair()
		{ return (byte)this.ReadBits(bits: BitsPerPair, unsigned: false); }

		/// <summary>
		/// Reads an unsigned integral 2-bit pair from the stream and advances the cursor
		/// </summary>
		/// <returns>An integral value</returns>
		public byte ReadPair()
		{ return (byte)this.ReadBits(bits: BitsPerPair, unsigned: true); }

		/// <summary>
		/// Reads a signed integral nibble (4 bits) from the stream and advances the cursor
		/// </summary>
		/// <returns>An integral value</returns>
		public byte ReadSNibble()
		{ return (byte)this.ReadBits(bits: BitsPerNibble, unsigned: false); }

		/// <summary>
		/// Reads an unsigned integral nibble (4 bits) from the stream and advances the cursor
		/// </summary>
		/// <returns>An integral value</returns>
		public byte ReadNibble()
		{ return (byte)this.ReadBits(bits: BitsPerNibble, unsigned: true); }

		/// <summary>
		/// Reads a signed integral byte from the stream and advances the cursor
		/// </summary>
		/// <returns>An integral value</returns>
		public sbyte ReadSByte()
		{ return (sbyte)this.ReadBits(bits: BitsPerByte, unsigned: false); }

		/// <summary>
		/// Reads an unsigned integral byte from the stream and advances the cursor
		/// </summary>
		/// <returns>An integral value</returns>
		public byte ReadByte()
		{ return (byte)this.ReadBits(bits: BitsPerByte, unsigned: true); }

		/// <summary>
		/// Reads a signed short integral value from the stream and advances the cursor
		/// </summary>
		/// <returns>An integral value</returns>
		public short ReadShort()
		{ return (short)this.ReadBits(bits: BitsPerShort, unsigned: false); }

		/// <summary>
		/// Reads an unsigned short integral value from the stream and advances the cursor
		/// </summary>
		/// <returns>An integral value</returns>
		public ushort ReadUShort()
		{ return (ushort)this.ReadBits(bits: BitsPerShort, unsigned: true); }

		/// <summary>
		/// Reads a signed integral value from the stream and advances the cursor
		/// </summary>
		/// <returns>An integral value</returns>
		public int ReadInt()
		{ return (int)this.ReadBits(bits: BitsPerInt, unsigned: false); }

		/// <summary>
		/// Reads an unsigned integral value from the stream and advances the cursor
		/// </summary>
		/// <returns>An integral value</returns>
		public uint ReadUInt()
		{ return (uint)this.ReadBits(bits: BitsPerInt, unsigned: true); }

		/// <summary>
		/// Reads a signed long integral value from the stream and advances the cursor
		/// </summary>
		public long ReadLong()
		{ return this.ReadBits(bits: BitsPerLong, unsigned: false); }

		/// <summary>
		/// Reads an unsigned long integral value from the stream and advances the cursor
		/// </summary>
		public ulong ReadULong()
		{ return (ulong)this.ReadBits(bits: BitsPerLong, unsigned: true); }
		#endregion

		#region Peek

		/// <summary>
		/// Reads an unsigned integral 1-bit value from the stream without advancing the cursor
		/// </summary>
		/// <returns>An integral value</returns>
		public byte PeekBit()
		{ return (byte)this.PeekBits(bits: 1, unsigned: true); }

		/// <summary>
		/// Reads a signed integral bit pair (2 bits) from the stream without advancing the cursor
		/// </summary>
		/// <returns>An integral value</returns>
		public byte PeekSPair()
		{ return (byte)this.PeekBits(bits: BitsPerPair, unsigned: false); }

		/// <summary>
		/// Reads an unsigned integral bit pair (2 bits) from the stream without advancing the cursor
		/// </summary>
		/// <returns>An integral value</returns>
		public byte PeekPair()
		{ return (byte)this.PeekBits(bits: BitsPerPair, unsigned: true); }

		/// <summary>
		/// Reads a signed integral nibble (4 bits) from the stream without advancing the cursor
		/// </summary>
		/// <returns>An integral value</returns>
		public byte PeekSNibble()
		{ return (byte)this.PeekBits(bits: BitsPerNibble, unsigned: false); }

		/// <summary>
		/// Reads an unsigned integral nibble (4 bits) from the stream without advancing the cursor
		/// </summary>
		/// <returns>An integral value</returns>
		public byte PeekNibble()
		{ return (byte)this.PeekBits(bits: BitsPerNibble, unsigned: true); }

		/// <summary>
		/// Reads a signed integral byte from the stream without advancing the cursor
		/// </summary>
		/// <returns>An integral value</returns>
		public sbyte PeekSByte()
		{ return (sbyte)this.PeekBits(bits: BitsPerByte, unsigned: false); }

		/// <summary>
		/// Reads an unsigned integral byte from the stream without advancing the cursor
		/// </summary>
		/// <returns>An integral value</returns>
		public byte PeekByte()
		{ return (byte)this.PeekBits(bits: BitsPerByte, unsigned: true); }

		/// <summary>
		/// Reads a signed short integral value from the stream without advancing the cursor
		/// </summary>
		/// <returns>An integral value</returns>
		public short PeekShort()
		{ return (short)this.PeekBits(bits: BitsPerShort, unsigned: false); }

		/// <summary>
		/// Reads an unsigned short integral value from the stream without advancing the cursor
		/// </summary>
		/// <returns>An integral value</returns>
		public ushort PeekUShort()
		{ return (ushort)this.PeekBits(bits: BitsPerShort, unsigned: true); }

		/// <summary>
		/// Reads a signed integral value from the stream without advancing the cursor
		/// </summary>
		/// <returns>An integral value</returns>
		public int PeekInt()
		{ return (int)this.PeekBits(bits: BitsPerInt, unsigned: false); }

		/// <summary>
		/// Reads an unsigned integral value from the stream without advancing the cursor
		/// </summary>
		/// <returns>An integral value</returns>
		public uint PeekUInt()
		{ return (uint)this.PeekBits(bits: BitsPerInt, unsigned: true); }

		/// <summary>
		/// Reads a signed long integral value from the stream without advancing the cursor
		/// </summary>
		public long PeekLong()
		{ return this.PeekBits(bits: BitsPerLong, unsigned: false); }

		/// <summary>
		/// Reads an unsigned long integral value from the stream without advancing the cursor
		/// </summary>
		public ulong PeekULong()
		{ return (ulong)this.PeekBits(bits: BitsPerLong, unsigned: true); }
		#endregion

		#region Write

		/// <summary>
		/// Writes a binary integral value to the backing store and advances the cursor
		/// </summary>
		/// <param name="value">Value to write</param>
		public void WriteBit(long value)
		{ this.WriteBits(value, bits: 1); }

		/// <summary>
		/// Writes a binary integral value to the backing store and advances the cursor
		/// </summary>
		/// <param name="value">Value to write</param>
		public void WritePair(long value)
		{ this.WriteBits(value, bits: BitsPerPair); }

		/// <summary>
		/// Writes a binary integral value to the backing store and advances the cursor
		/// </summary>
		/// <param name="value">Value to write</param>
		public void WriteSNibble(long value)
		{ this.WriteBits(value, bits: BitsPerNibble); }

		/// <summary>
		/// Writes a binary integral value to the backing store and advances the cursor
		/// </summary>
		/// <param name="value">Value to write</param>
		public void WriteNibble(long value)
		{ this.WriteBits(value, bits: BitsPerNibble); }

		/// <summary>
		/// Writes a binary integral value to the backing store and advances the cursor
		/// </summary>
		/// <param name="value">Value to write</param>
		public void WriteSByte(long value)
		{ this.WriteBits(value, bits: BitsPerByte); }

		/// <summary>
		/// Writes a binary integral value to the backing store and advances the cursor
		/// </summary>
		/// <param name="value">Value to write</param>
		public void WriteByte(long value)
		{ this.WriteBits(value, bits: BitsPerByte); }

		/// <summary>
		/// Writes a binary integral value to the backing store and advances the cursor
		/// </summary>
		/// <param name="value">Value to write</param>
		public void WriteShort(long value)
		{ this.WriteBits(value, bits: BitsPerShort); }

		/// <summary>
		/// Writes a binary integral value to the backing store and advances the cursor
		/// </summary>
		/// <param name="value">Value to write</param>
		public void WriteUShort(long value)
		{ this.WriteBits(value, bits: BitsPerShort); }

		/// <summary>
		/// Writes a binary integral value to the backing store and advances the cursor
		/// </summary>
		/// <param name="value">Value to write</param>
		public void WriteInt(long value)
		{ this.WriteBits(value, bits: BitsPerInt); }

		/// <summary>
		/// Writes a binary integral value to the backing store and advances the cursor
		/// </summary>
		/// <param name="value">Value to write</param>
		public void WriteUInt(long value)
		{ this.WriteBits(value, bits: BitsPerInt); }

		/// <summary>
		/// Writes a 64-bit integral value to the backing store and advances the cursor
		/// </summary>
		public void WriteLong(long value)
		{ this.WriteBits(value, bits: BitsPerLong); }

		/// <summary>
		/// Writes a 64-bit integral value to the backing store and advances the cursor
		/// </summary>
		public void WriteULong(ulong value)
		{ this.WriteBits((long)value, bits: BitsPerLong); }
		#endregion

		#region String

		/// <summary>
		/// Reads a string from the backing store and advances the cursor
		/// </summary>
		/// <returns>A string read from the stream</returns>
		public string ReadString()
		{
			int bitsOccupied;
			string str = this.PeekString(out bitsOccupied, this.Cursor);

			this.Cursor += bitsOccupied;
			return str;
		}

		/// <summary>
		/// Reads a string from the backing store and advances the cursor
		/// </summary>
		/// <param name="maxChars">The maximum number of allowable characters in the string</param>
		/// <returns>A string read from the stream</returns>
		public string ReadTerminatedString(int maxChars = -1)
		{
			int bitsOccupied;
			string str = this.PeekTerminatedString(out bitsOccupied, this.Cursor, maxChars);

			this.Cursor += bitsOccupied;
			return str;
		}

		/// <summary>
		/// Reads a string from the backing store without advancing the cursor
		/// </summary>
		/// <param name="position">Position in the stream to start reading (-1 means current position)</param>
		/// <returns>A string read from the stream</returns>
		public string PeekString(int position = -1)
		{
			int bitsOccupied;
			return this.PeekString(out bitsOccupied, position);
		}

		/// <summary>
		/// Reads a length-prefixed UTF-8 string (ByteStream's format) without advancing the cursor
		/// </summary>
		/// <param name="bitsOccupied">Outputs the number of bits taken by the length prefix and the text</param>
		/// <param name="position">Position in the stream to start reading (-1 means current position)</param>
		public string PeekString(out int bitsOccupied, int position)
		{
			if (position < 0)
			{
				position = this.Cursor;
			}

			int prefixBits;
			int size = (int)this.PeekLength(out prefixBits, position);

			bitsOccupied = prefixBits + (size * BitsPerByte);
			return Encoding.UTF8.GetString(this.PeekBytes(size, position + prefixBits));
		}

		/// <summary>
		/// Writes a string as its UTF-8 byte length followed by its UTF-8 bytes and advances the cursor
		/// </summary>
		/// <param name="str">The string to write; null is written as empty</param>
		public void WriteString(string str)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(str ?? string.Empty);

			this.WriteLength((uint)bytes.Length);
			this.WriteBytes(bytes);
		}

		/// <summary>
		/// Reads a string from the backing store without advancing the cursor and provides the bit-length
		/// of the embedded encoded string
		/// </summary>
		/// <param name="bitsOccupied">Outputs the number of bits consumed by the encoded string</param>
		/// <param name="position">Position in the stream to start reading (-1 means current position)</param>
		/// <param name="maxChars">The maximum number of allowable characters in the string</param>
		/// <returns>A string read from the stream</returns>
		public string PeekTerminatedString(out int bitsOccupied, int position = -1, int maxChars = -1)
		{
			if (position < 0)
			{
				position = this.Cursor;
			}

			// The extra character leaves room for the terminator: maxChars 3 with 1-byte
			// characters searches 32 bits. A negative maxChars searches to the end of the stream.
			int maxBits = (maxChars < 0) ? -1 : (maxChars + 1) * this.BitsPerChar;

			// FindBits steps by the character width from position, so the terminator only matches
			// on character boundaries and termpos - position is always a whole number of
			// characters.
			int termpos = this.FindBits((uint)this.Terminator, this.BitsPerChar, position, maxBits);
			if (termpos < 0)
			{
				// Thrown when no terminator lies within the search range; ReadTerminatedString
				// then leaves the cursor where it was.
				throw new Exception("String terminator not found");
			}

			int count = (termpos - position) / this.BitsPerChar;
			// bitsOccupied includes the terminator so a read moves past it: 3 characters of 8 bits
			// occupy 32 bits.
			bitsOccupied = (count + 1) * this.BitsPerChar;
			return new string(PeekCharArray(count, position));
		}

		/// <summary>
		/// Returns the bit offset of a value within the stream, or -1 if the value does not exist
		/// in the stream between the given start offset and bit count
		/// </summary>
		/// <param name="value">Pattern to search for in the stream. The number of bits to compare must
		/// be specified in the bits argument.  Only unsigned bit comparisons are supported.</param>
		/// <param name="bits">Number of bits to use to compare the value</param>
		/// <param name="start">Bit offset in the stream to start search</param>
		/// <param name="bitCount">Number of bits to search from the start offset</param>
		/// <returns>The bit offset of the beginning of the pattern in the stream, or -1 if the 
		/// pattern was not found</returns>
		public int FindBits(long value, int bits, int start = -1, int bitCount = -1)
		{
			Diagnostics.Assert(bits > 0);

			if (start < 0)
			{ start = this.Cursor; }
			if (bitCount < 0)
			{ bitCount = this.Count - start; }

			int end = Math.Min((start + bitCount), this.Count);
			// Matches are tried only at start, start + bits, start + 2 * bits and so on, not at
			// every bit offset, so a pattern lying across those steps is not found. The search
			// never reads past Count, and an empty range returns -1.
			for (int pos = start; pos + bits <= end; pos += bits)
			{
				if (this.PeekBits(pos, bits, true) == value)
				{
					return pos;
				}
			}

			return -1;
		}

		/// <summary>
		/// Returns the bit offset of a bytes-wide value, searching every bytes * 8 bits; start and
		/// count are in bits, as for FindBits
		/// </summary>
		public int Find(long value, int bytes, int start = -1, int count = -1)
		{ return this.FindBits(value, bytes * BitsPerByte, start, count); }

		/// <summary>
		/// Writes a string to the backing store - including an appended terminator - and advances the cursor
		/// </summary>
		/// <param name="str">The string to write to the stream, without a terminator character</param>
		public void WriteTerminatedString(string str)
		{
			// Checked before anything is written, so a rejected call leaves the stream untouched;
			// a terminator inside the text would end a later terminated read early. A null string
			// writes only the terminator.
			if ((str != null) && str.ToCharArray().Contains((char)this.Terminator))
			{
				throw new InvalidOperationException("Input string contains terminator character");
			}

			// Each character keeps only its low BitsPerChar bits, so with 1 byte per character
			// U+0141 is stored as 0x41.
			this.WriteChars(str);
			this.WriteBits(this.Terminator, this.BitsPerChar);
		}

		/// <summary>
		/// Reads a character from the backing store and advances the cursor
		/// </summary>
		/// <returns>A character read from the stream</returns>
		public char ReadChar()
		{
			int bitsOccupied;
			char ch = this.PeekChar(out bitsOccupied, this.Cursor);

			this.Cursor += bitsOccupied;
			return ch;
		}

		/// <summary>
		/// Reads a character from the backing store without advancing the cursor
		/// </summary>
		/// <param name="position">Position in the stream to start reading (-1 means current position)</param>
		/// <returns>A character value read from the stream</returns>
		public char PeekChar(int position = -1)
		{
			int bitsOccupied;
			return this.PeekChar(out bitsOccupied, position);
		}

		/// <summary>
		/// Reads a character from the backing store without advancing the cursor and provides the bit-length of the char
		/// </summary>
		/// <param name="bitsOccupied">Outputs the number of bits consumed by the encoded character</param>
		/// <param name="position">Position in the stream to start reading (-1 means current position)</param>
		/// <returns>A character read from the stream</returns>
		public char PeekChar(out int bitsOccupied, int position = -1)
		{
			if (position < 0)
			{
				position = this.Cursor;
			}

			bitsOccupied = this.BitsPerChar;
			return (char)this.PeekBits(position, this.BitsPerChar, true);
		}

		/// <summary>
		/// Writes a character to the backing store and advances the cursor
		/// </summary>
		/// <param name="chr">The character value to write to the stream</param>
		public void WriteChar(char chr)
		{ this.WriteBits(chr, this.BitsPerChar); }

		/// <summary>
		/// Reads a fixed-size array of characters from the backing store and advances the cursor
		/// </summary>
		/// <param name="count">The number of characters to read from the stream</param>
		/// <returns>A string read from the stream</returns>
		public string ReadChars(int count)
		{
			int bitsOccupied;
			string str = this.PeekChars(count, out bitsOccupied, this.Cursor);

			this.Cursor += bitsOccupied;
			return str;
		}

		/// <summary>
		/// Reads a fixed-size array of chararacters from the backing store without advancing the cursor
		/// </summary>
		/// <param name="count">The number of characters to read from the stream</param>
		/// <param name="position">Position in the stream to start reading (-1 means current position)</param>
		/// <returns>A string read from the stream</returns>
		public string PeekChars(int count, int position = -1)
		{ return new string(this.PeekCharArray(count, position)); }

		/// <summary>
		/// Reads a fixed-size array of chararacters from the backing store without advancing the cursor
		/// </summary>
		/// <param name="count">The number of characters to read from the stream</param>
		/// <param name="bitsOccupied">Outputs the number of bits consumed by the array of characters</param>
		/// <param name="position">Position in the stream to start reading (-1 means current position)</param>
		/// <returns>A string read from the stream</returns>
		public string PeekChars(int count, out int bitsOccupied, int position = -1)
		{
			char[] chars = this.PeekCharArray(count, out bitsOccupied, position);
			return new string(chars);
		}

		/// <summary>
		/// Reads a fixed-sized of characters from the backing store and advances the cursor
		/// </summary>
		/// <param name="count">The number of encoded characters to read from the stream</param>
		/// <returns>An array of characters</returns>
		public char[] ReadCharArray(int count)
		{
			int bitsOccuppied;
			char[] chars = this.PeekCharArray(count, out bitsOccuppied, this.Cursor);

			this.Cursor += bitsOccuppied;
			return chars;
		}

		/// <summary>
		/// Reads a fixed-sized of characters from the backing store without advancing the cursor
		/// </summary>
		/// <param name="count">The number of encoded characters to read from the stream</param>
		/// <param name="position">Position in the stream to start reading (-1 means current position)</param>
		/// <returns>An array of characters read from the stream</returns>
		public char[] PeekCharArray(int count, int position = -1)
		{
			int bitsOccupied;
			return this.PeekCharArray(count, out bitsOccupied, position);
		}

		/// <summary>
		/// Reads a fixed-sized of characters from the backing store without advancing the cursor
		/// </summary>
		/// <param name="count">The number of encoded characters to read from the stream</param>
		/// <param name="bitsOccupied">Outputs the number of bits consumed by the array of characters</param>
		/// <param name="position">Position in the stream to start reading (-1 means current position)</param>
		/// <returns>An array of characters read from the stream</returns>
		public char[] PeekCharArray(int count, out int bitsOccupied, int position = -1)
		{
			if (position < 0)
			{
				position = this.Cursor;
			}

			int start = position;
			char[] array = new char[count];
			for (int i = 0; i < count; i++)
			{
				int charBits;
				array[i] = this.PeekChar(out charBits, position);
				position += charBits;
			}

			// Always count * BitsPerChar, because every character occupies the same width.
			bitsOccupied = position - start;
			return array;
		}
		#endregion

		#region Length

		/// <summary>
		/// Writes a length in ByteStream's format and advances the cursor: 7 bits per byte, lowest
		/// group first, with bit 7 set on every byte but the last (300 writes 0xAC 0x02)
		/// </summary>
		public void WriteLength(uint length)
		{
			while (length > 0x7f)
			{
				this.WriteByte((length & 0x7f) | 0x80);
				length >>= 7;
			}

			this.WriteByte(length);
		}

		/// <summary>
		/// Reads a length written by WriteLength and advances the cursor
		/// </summary>
		public uint ReadLength()
		{
			int bitsOccupied;
			uint length = this.PeekLength(out bitsOccupied, this.Cursor);

			this.Cursor += bitsOccupied;
			return length;
		}

		/// <summary>
		/// Reads a length written by WriteLength without advancing the cursor
		/// </summary>
		/// <param name="bitsOccupied">Outputs the number of bits the encoded length takes (a multiple of 8)</param>
		/// <param name="position">Position in the stream to start reading (-1 means current position)</param>
		public uint PeekLength(out int bitsOccupied, int position = -1)
		{
			if (position < 0)
			{
				position = this.Cursor;
			}

			int start = position;
			uint length = 0;
			long group;
			int shift = 0;
			do
			{
				group = this.PeekBits(position, BitsPerByte, true);
				position += BitsPerByte;
				length |= (uint)(group & 0x7f) << shift;
				shift += 7;
			}
			while (group > 0x7f);

			bitsOccupied = position - start;
			return length;
		}
		#endregion

		#region Typed Arrays
		/// <summary>
		/// Reads an array of integral values from the backing store and advances the cursor
		/// </summary>
		/// <param name="count">The number of items to deserialize from the stream</param>
		/// <param name="bits">The number of bits per item deserialize per item</param>
		/// <param name="unsigned">Specifies whether the item values are to be best as unsigned values</param>
		/// <returns>A collection of values deserialized from the stream</returns>
		public long[] ReadArrayBits(int count, int bits = BitsPerInt, bool unsigned = false)
		{
			long[] array = this.PeekArrayBits(count, bits, unsigned, this.Cursor);
			// Advances by exactly the width PeekArrayBits stepped over: 3 items of 12 bits move 36
			// bits.
			this.Cursor += (count * bits); // No unaligned array bit serialization at this time
			return array;
		}

		/// <summary>
		/// Reads an array of integral values from the backing store without advancing the cursor
		/// </summary>
		/// <param name="count">The number of items to deserialize from the stream</param>
		/// <param name="bits">The number of bits per item deserialize per item</param>
		/// <param name="unsigned">Specifies whether the item values are to be best as unsigned values</param>
		/// <param name="position">Position in the stream to start reading (-1 means current position)</param>
		/// <returns>A collection of values deserialized from the stream</returns>
		public long[] PeekArrayBits(int count, int bits = BitsPerInt, bool unsigned = false, int position = -1)
		{
			if (position < 0)
			{
				position = this.Cursor;
			}

			long[] array = new long[count];
			for (int i = 0; i < count; i++)
			{
				array[i] = this.PeekBits(position, bits, unsigned);
				position += bits;
			}

			return array;
		}

		/// <summary>
		/// Reads an array of bytes-wide integral values from the backing store and advances the cursor
		/// </summary>
		public long[] ReadArray(int count, int bytes = 4, bool unsigned = false)
		{ return this.ReadArrayBits(count, bytes * BitsPerByte, unsigned); }

		/// <summary>
		/// Reads an array of bytes-wide integral values from the backing store without advancing the cursor
		/// </summary>
		public long[] PeekArray(int count, int bytes = 4, bool unsigned = false, int position = -1)
		{ return this.PeekArrayBits(count, bytes * BitsPerByte, unsigned, position); }
		#endregion

		#region Byte Arrays

		/// <summary>
		/// Writes an enumeration of characters to the backing store and advances the cursor
		/// </summary>
		/// <param name="chars">Enumeration of characters to write to the stream</param>
		public void Write(IEnumerable<char> chars)
		{
			if (chars != null)
			{
				foreach (var chr in chars)
				{
					this.WriteChar(chr);
				}
			}
		}

		/// <summary>
		/// Writes the characters of a string to the backing store and advances the cursor
		/// </summary>
		/// <param name="chars">The string of characters to write to the stream</param>
		public void WriteChars(String chars)
		{
			if (chars != null)
			{
				foreach (var chr in chars)
				{
					this.WriteChar(chr);
				}
			}
		}

		/// <summary>
		/// Reads an array of bytes from the backing store and advances the cursor
		/// </summary>
		/// <param name="count">The number of bytes to read from the stream</param>
		/// <returns>A collection of bytes read from the stream</returns>
		public byte[] ReadBytes(int count)
		{
			byte[] array = this.PeekBytes(count, this.Cursor);

			// Matches the 8-bit stride of PeekBytes: 4 bytes move the cursor 32 bits.
			this.Cursor += (count * BitsPerByte); // No unaligned array bit serialization at this time
			return array;
		}

		/// <summary>
		/// Reads an array of bytes from the backing store without advancing the cursor
		/// </summary>
		/// <param name="count">The number of bytes to read from the stream</param>
		/// <param name="position">Position in the stream to start reading (-1 means current position)</param>
		/// <returns>A collection of bytes read from the stream</returns>
		public byte[] PeekBytes(int count, int position = -1)
		{
			if (position < 0)
			{
				position = this.Cursor;
			}

			// The whole run of bytes must lie within Count.
			Diagnostics.Assert((position + (count * BitsPerByte)) <= this.Count);
			byte[] array = new byte[count];
			for (int i = 0; i < array.Length; i++)
			{
				array[i] = (byte)this.PeekBits(position, BitsPerByte, true);
				position += BitsPerByte;
			}

			return array;
		}

		/// <summary>
		/// Writes an array of bytes to the backing store and advances the cursor
		/// </summary>
		/// <param name="bytes">The array of bytes to write to the stream</param>
		public void WriteBytes(IList<byte> bytes)
		{
			if (bytes.HasElements())
			{
				this.InsureByteCapacity(this.Cursor + bytes.Count);
				foreach (var bytevalue in bytes)
				{
					this.WriteByte(bytevalue);
				}
			}
		}
		#endregion

		#region Bits
		/// <summary>
		/// Reads a bit-array value from the backing store and advances the cursor
		/// </summary>
		/// <param name="bytes">Number of bytes to read</param>
		/// <param name="unsigned">Specifies whether the value is unsigned</param>
		/// <returns>A value fetched from the stream</returns>
		public long Read(int bytes, bool unsigned)
		{
			// The byte count is converted to bits: 2 bytes read 16 bits.
			return this.ReadBits(bytes * BitsPerByte, unsigned);
		}

		/// <summary>
		/// Reads a bit-array value from the backing store and advances the cursor
		/// </summary>
		/// <param name="bits">Number of bits to read</param>
		/// <param name="unsigned">Specifies whether the value is unsigned</param>
		/// <returns>A value fetched from the stream</returns>
		public long ReadBits(int bits, bool unsigned = false)
		{
			long value = this.PeekBits(this.Cursor, bits, unsigned);
			// Advances only after the peek; moving the cursor past Count would make the setter
			// throw.
			this.Cursor += bits;
			return value;
		}

		/// <summary>
		/// Reads a bit-array value from the backing store without advancing the cursor
		/// </summary>
		/// <param name="bits">Number of bits to read</param>
		/// <param name="unsigned">Specifies whether the value is unsigned</param>
		/// <returns>A value fetched from the stream</returns>
		public long PeekBits(int bits, bool unsigned = false)
		{
			return this.PeekBits(this.Cursor, bits, unsigned);
		}

		/// <summary>
		/// Reads a bytes-wide value at the cursor without advancing the cursor
		/// </summary>
		public long Peek(int bytes, bool unsigned = false)
		{ return this.PeekBits(bytes * BitsPerByte, unsigned); }

		/// <summary>
		/// Reads a bytes-wide value at the given bit offset without advancing the cursor
		/// </summary>
		public long Peek(int position, int bytes, bool unsigned)
		{ return this.PeekBits(position, bytes * BitsPerByte, unsigned); }

		/// <summary>
		/// Writes a value to the backing store and advances the cursor
		/// </summary>
		/// <param name="value">A value to write to the stream</param>
		/// <param name="bytes">Overridable number of bytes to write</param>
		public void Write(long value, int bytes)
		{
			// The byte count is converted to bits: 2 bytes write the low 16 bits of value.
			this.WriteBits(value, bytes * BitsPerByte);
		}

		/// <summary>
		/// Writes a value to the backing store and advances the cursor
		/// </summary>
		/// <param name="value">A value to write to the stream</param>
		/// <param name="bits">Overridable number of bits to write</param>
		public void WriteBits(long value, int bits)
		{
			Diagnostics.Assert(bits > 0);
			// The poke must come first: it raises Count to cover the new bits, and only then can
			// the cursor move there, because the Cursor setter rejects positions beyond Count.
			this.PokeBits(this.Cursor, value, bits);
			this.Cursor += bits;
		}

		/// <summary>
		/// Writes bits to the backing store at the cursor, but does not advance the cursor
		/// </summary>
		/// <param name="value">Value to write</param>
		/// <param name="bits">The bit width to write</param>
		public void PokeBits(int value, int bits)
		{ this.PokeBits(this.Cursor, value, bits); }

		/// <summary>
		/// Writes a bytes-wide value at the cursor, but does not advance the cursor
		/// </summary>
		public void Poke(long value, int bytes)
		{ this.Poke(this.Cursor, value, bytes); }

		/// <summary>
		/// Writes a bytes-wide value at the given bit offset, but does not advance the cursor
		/// </summary>
		public void Poke(int position, long value, int bytes)
		{ this.PokeBits(position, value, bytes * BitsPerByte); }

		/// <summary>
		/// Reads a value from the backing store without advancing the cursor
		/// </summary>
		/// <param name="position">Bit offset in the stream to start reading</param>
		/// <param name="bits">Bit width to read</param>
		/// <param name="unsigned">Specifies whether the value is unsigned</param>
		/// <returns>A value read from the stream</returns>
		public long PeekBits(int position, int bits, bool unsigned)
		{
			Diagnostics.Assert(position >= 0);
			Diagnostics.Assert((position + bits) <= this.Count);
			Diagnostics.Assert(bits > 0 && bits <= BitsPerLong);

			long value = 0;
			int shl = 0;

			if (unsigned == false)
			{
				shl = BitsPerLong - bits;
			}

			// Bits are taken most significant first, so the bit at the lowest position ends up
			// highest in the result; 1,0,1 read as 3 bits gives 5.
			while (bits-- > 0)
			{
				value <<= 1;

				if (this.stream.Get(position++))
				{
					value |= 1;
				}
			}

			if (shl > 0)
			{
				// For signed reads the field's top bit is moved to bit 63 and shifted back
				// arithmetically, which copies it into every higher bit. For 4 bits holding 1110
				// (14), shl is 60, 14 << 60 is 0xE000000000000000, and >> 60 gives -2. A 64-bit
				// signed read has shl 0 and needs no extension.
				value = (value << shl) >> shl;
			}

			return value;
		}

		/// <summary>
		/// Writes bits to the backing store at the given bit offset - does not advance the cursor
		/// </summary>
		/// <param name="position">Bit offset in the backing store to begin writing</param>
		/// <param name="value">Value to write</param>
		/// <param name="bits">The bit width to write</param>
		public void PokeBits(int position, long value, int bits)
		{
			Diagnostics.Assert(position >= 0);
			Diagnostics.Assert(bits > 0 && bits <= BitsPerLong);

			this.InsureBitCapacity(position + bits);

			int end = position + bits;
			// Fills the field from its last position backwards, taking the lowest value bit each
			// time, so the most significant kept bit lands at the lowest position; 5 written in 3
			// bits stores 1,0,1. Value bits above the width are dropped, so 0x1FF in 8 bits stores
			// 0xFF. A negative value stores its two's-complement low bits.
			while (end > position)
			{
				this.stream[--end] = ((value & 0x1) == 0x1);
				value >>= 1;
			}

			// Count only grows; writing inside existing data overwrites it and leaves the length
			// unchanged.
			this.Count = Math.Max(this.Count, position + bits);
		}

		/// <summary>
		/// Sets bits in the backing store at the given bit offset without clearing existing bits - does not advance the cursor
		/// </summary>
		/// <param name="position">Bit offset in the backing store to begin writing</param>
		/// <param name="value">Value to write</param>
		/// <param name="bits">The bit width to write</param>
		public void PokeBitsUnsafe(int position, long value, int bits)
		{
			Diagnostics.Assert(position >= 0);
			Diagnostics.Assert(bits > 0 && bits <= BitsPerLong);

			this.InsureBitCapacity(position + bits);

			// Only 1 bits are set and 0 bits leave whatever is already stored, so the result is
			// the OR of old and new bits. It matches PokeBits only where the target bits are still
			// clear.
			int end = position + bits;
			while (end > position)
			{
				--end;
				if ((value & 0x1) == 0x1)
				{
					this.stream[end] = true;
				}

				value >>= 1;
			}

			this.Count = Math.Max(this.Count, position + bits);
		}
		#endregion

		#region Extract
		/// <summary>
		/// Converts aligned data in the current stream to an array of bytes
		/// Returns an empty array if there are no bytes in the stream
		/// </summary>
		public byte[] ToArray()
		{
			// Rounds up to whole bytes: 12 bits give 2 bytes, and 0 bits give an empty array.
			int bytes = (this.Count / BitsPerByte) + (((this.Count % BitsPerByte) == 0) ? 0 : 1);

			byte[] array = new byte[bytes];

			for (int i = 0, start = 0; i < array.Length; i++, start += BitsPerByte)
			{
				array[i] = (byte)this.PeekBits(start, BitsPerByte, true);
			}

			return array;
		}

		/// <summary>
		/// If the cursor is not aligned to the given boundary,
		/// Appends zero or more pad bits to the stream until the cursor is aligned to the next bit boundary
		/// </summary>
		/// <param name="bits">The boundary to align the cursor</param>
		/// <param name="setBits">Specifies whether the padding should contain 1s (true) or 0s (false)</param>
		public void PadToNextBits(int bits, bool setBits = false)
		{
			int fillValue = (setBits ? 1 : 0);

			// Writes at the cursor, so when the cursor is inside the stream the padding overwrites
			// existing bits instead of appending. Cursor 13 with bits 8 writes 3 bits and stops at
			// 16. A bits value of 0 makes the modulo throw DivideByZeroException.
			while ((this.Cursor % bits) > 0)
			{
				this.WriteBits(fillValue, 1);
			}
		}

		/// <summary>
		/// If the cursor is not aligned to a 4-bit boundary,
		/// Appends zero or more pad bits to the stream until the cursor is aligned to the next nibble (4-bit from 0,1,2,3,..) boundary
		/// </summary>
		/// <param name="setBits">Specifies whether the padding should contain 1s (true) or 0s (false)</param>
		public void PadToNextNibble(bool setBits = false)
		{ this.PadToNextBits(BitsPerNibble, setBits); }

		/// <summary>
		/// If the cursor is not aligned to a 8-bit boundary,
		/// Appends zero or more pad bits to the stream until the cursor is aligned to the next byte (8-bit from 0,1,2,3..) boundary
		/// </summary>
		/// <param name="setBits">Specifies whether the padding should contain 1s (true) or 0s (false)</param>
		public void PadToNextByte(bool setBits = false)
		{ this.PadToNextBits(BitsPerByte, setBits); }

		/// <summary>
		/// If the cursor is not aligned to a 16-bit boundary,
		/// Appends zero or more pad bits to the stream until the cursor is aligned to the next short (16-bit from 0,1,2,3..) boundary
		/// </summary>
		/// <param name="setBits">Specifies whether the padding should contain 1s (true) or 0s (false)</param>
		public void PadToNextShort(bool setBits = false)
		{ this.PadToNextBits(BitsPerShort, setBits); }

		/// <summary>
		/// If the cursor is not aligned to a 32-bit boundary,
		/// Appends zero or more pad bits to the stream until the cursor is aligned to the next int (32-bit from 0,1,2,3..) boundary
		/// </summary>
		/// <param name="setBits">Specifies whether the padding should contain 1s (true) or 0s (false)</param>
		public void PadToNextInt(bool setBits = false)
		{ this.PadToNextBits(BitsPerInt, setBits); }

		/// <summary>
		/// If the cursor is not aligned to a 64-bit boundary,
		/// Appends zero or more pad bits to the stream until the cursor is aligned to the next long (64-bit from 0,1,2,3..) boundary
		/// </summary>
		/// <param name="setBits">Specifies whether the padding should contain 1s (true) or 0s (false)</param>
		public void PadToNextLong(bool setBits = false)
		{ this.PadToNextBits(BitsPerLong, setBits); }

		/// <summary>
		/// If the cursor is not aligned to the given boundary,
		/// Seeks the cursor  forward until it is aligned to the next bit-width boundary
		/// </summary>
		/// <param name="bits">The boundary to align the cursor</param>
		public void SeekToNextBits(int bits)
		{
			// Each step goes through the Cursor setter, so this throws if the next boundary lies
			// beyond Count, after the cursor has already moved partway; cursor 13 with Count 14
			// stops at 14 and then throws.
			while ((this.Cursor % bits) > 0)
			{
				++this.Cursor;
			}
		}

		/// <summary>
		/// If the cursor is not aligned to a 4-bit boundary,
		/// Seeks the cursor  forward until it is aligned to the next nibble (4-bit from 0,1,2,3,..) boundary
		/// </summary>
		public void SeekToNextNibble()
		{ this.SeekToNextBits(BitsPerNibble); }

		/// <summary>
		/// If the cursor is not aligned to a 8-bit boundary,
		/// Seeks the cursor  forward until it is aligned to the next byte (8-bit from 0,1,2,3..) boundary
		/// </summary>
		public void SeekToNextByte()
		{ this.SeekToNextBits(BitsPerByte); }

		/// <summary>
		/// If the cursor is not aligned to a 16-bit boundary,
		/// Seeks the cursor  forward until it is aligned to the next short (16-bit from 0,1,2,3..) boundary
		/// </summary>
		public void SeekToNextShort()
		{ this.SeekToNextBits(BitsPerShort); }

		/// <summary>
		/// If the cursor is not aligned to a 32-bit boundary,
		/// Seeks the cursor  forward until it is aligned to the next int (32-bit from 0,1,2,3..) boundary
		/// </summary>
		public void SeekToNextInt()
		{ this.SeekToNextBits(BitsPerInt); }

		/// <summary>
		/// If the cursor is not aligned to a 64-bit boundary,
		/// Seeks the cursor forward until it is aligned to the next long (64-bit from 0,1,2,3..) boundary
		/// </summary>
		public void SeekToNextLong()
		{ this.SeekToNextBits(BitsPerLong); }
		#endregion

		#region Object Overrides

		/// <summary>
		/// Gets a relatively unique hash code from this object
		/// </summary>
		/// <returns>The sum of the bytes in the stream</returns>
		public override int GetHashCode()
		{
			int sum = 0;
			// Equal streams produce equal byte arrays and therefore equal sums, which keeps the
			// hash consistent with Equals.
			foreach (var byteValue in this.ToArray())
			{
				sum = sum + byteValue;
			}

			return sum;
		}

		/// <summary>
		/// Defines equality operator for BitStreams
		/// </summary>
		/// <param name="a">BitStream A to test equality against B</param>
		/// <param name="b">BitStream B to test equality against A</param>
		/// <returns>True if A and B contain identical data, otherwise false.</returns>
		public static bool operator ==(BitStream a, BitStream b)
		{
			// Also returns true when both are null.
			if (object.ReferenceEquals(a, b))
			{
				return true;
			}

			// The casts to object make these reference comparisons; comparing the BitStream
			// operands with == here would call this operator again.
			if (((object)a == null) || ((object)b == null))
			{
				return false;
			}

			return a.Equals(b);
		}

		/// <summary>
		/// Defines inequality operator for BitStreams
		/// </summary>
		/// <param name="a">BitStream A to test equality against B</param>
		/// <param name="b">BitStream B to test equality against A</param>
		/// <returns>True if A and B do not contain identical data, otherwise false.</returns>
		public static bool operator !=(BitStream a, BitStream b)
		{ return (a == b) == false; }

		/// <summary>
		/// Determines whether this instance and another specified System.Object have the same value.
		/// </summary>
		/// <param name="obj">The object to compare to this instance</param>
		/// <returns>True if obj is a BitStream and its value is the same as this instance, otherwise False</returns>
		public override bool Equals(object obj)
		{
			if (obj is BitStream)
			{
				BitStream other = obj as BitStream;

				// Equal Count gives equal array lengths, so indexing b with a's length stays in
				// range. Cursor, BytesPerChar and Terminator are not compared.
				if (this.Count == other.Count)
				{
					byte[] a = this.ToArray();
					byte[] b = other.ToArray();

					for (int i = 0; i < a.Length; i++)
					{
						if (a[i] != b[i])
						{
							return false;
						}
					}

					// If we get here, then all data in both is known to be equal
					return true;
				}
			}

			return false;
		}
		#endregion
		#endregion

		#region Workers

		/// <summary>
		/// Checks the backing store for enough capacity to hold the given number of bits.  If not enough room, automatically adds memory
		/// </summary>
		/// <param name="bits">The number of bits the store must hold</param>
		public void InsureBitCapacity(int bits)
		{
			if (this.stream == null)
			{
				// The first allocation happens here on first use; with GrowBy 0 it is exactly the
				// requested size.
				this.stream = new BitArray(Math.Max(bits, this.GrowBy));
			}
			else
			{
				if (this.stream.Length < bits)
				{
					// Growth adds at least GrowBy bits and at least the requested size on top of
					// the current length; a length of 65536 needing 65537 becomes 131073. BitArray
					// keeps existing bits when Length grows and clears the added ones.
					this.stream.Length = Math.Max(this.stream.Length + bits, this.stream.Length + this.GrowBy);
				}
			}
		}

		/// <summary>
		/// Checks the backing store for enough capacity to hold the given number of bytes.  If not enough room, automatically adds memory
		/// </summary>
		/// <param name="bytes">The number of bytes the store must hold</param>
		public void InsureByteCapacity(int bytes)
		{ this.InsureBitCapacity(bytes * BitsPerByte); }

		/// <summary>
		/// Returns a string of packed bytes that describes the current buffer, inserting delimiters where the cursor is located
		/// </summary>
		/// <param name="start">Starting bit position</param>
		/// <param name="stop">Ending bit position</param>
		/// <returns>A string describing the stream</returns>
		public string Dump(int start, int stop)
		{
			start = Math.Max(0, start);
			// Clamps the range to existing data, so a stop past the end shows up to the last bit.
			stop = Math.Min(this.Count - 1, stop);

			StringBuilder sb = new StringBuilder(this.stream.Length);
			sb.AppendFormat("[{0}]  ", start);
			// Runs one step past stop so the hex value of a byte ending at stop, and a cursor
			// marker just after the last bit, are still printed.
			for (int i = start; i <= stop + 1; i++)
			{
				// Nibbles are separated by "-" and bytes by two spaces, each completed byte
				// followed by its hex value in parentheses, as in "1010-0101(A5)  ".
				if ((i != 0) && ((i % BitsPerNibble) == 0))
				{
					if ((i % BitsPerByte) == 0)
					{
						if ((i > start) && (i >= BitsPerByte))
						{
							// Reads bits i - 8 to i - 1; since i is at most stop + 1 and stop is
							// at most Count - 1, the read stays within Count.
							sb.AppendFormat("({0,2:X2})", (byte)this.PeekBits(i - BitsPerByte, BitsPerByte, true));
						}

						sb.Append("  ");
					}
					else
					{
						sb.Append("-");
					}
				}

				// The marker goes before the bit the cursor points at, or after the last bit when
				// the cursor equals Count.
				if (i == this.Cursor)
				{
					sb.Append(">>");
				}

				if (i <= stop)
				{
					sb.Append((this.stream.Get(i)) ? "1" : "0");
				}
			}

			sb.AppendFormat("  [{0}]", stop);

			return sb.ToString();
		}
		#endregion

		#region Implement Object

		/// <summary>
		/// Provides a string representation of the bits in the stream - around the area where the current cursor is positioned
		/// </summary>
		/// <returns>A string of bits in the current internal list</returns>
		public override string ToString()
		{
			try
			{
				// Returned before Dump, which reads the backing array that an empty stream may not
				// have allocated yet.
				if (this.Count == 0)
				{
					return "Empty";
				}

				// Shows at most 64 bits, beginning 32 bits before the cursor: cursor 100 with
				// Count 200 shows bits 68 to 131.
				int start = Math.Max(0, this.Cursor - BitsPerInt);
				int stop = Math.Min(start + (BitsPerInt * 2) - 1, this.Count - 1);
				return this.Dump(start, stop);
			}
			catch (Exception fault)
			{
				// Any failure is passed to Diagnostics.Fail and an empty string is returned, so
				// ToString itself never throws.
				Diagnostics.Fail(fault);
				return string.Empty;
			}
		}
		#endregion

		#region ICloneable AND IDataStream

		/// <summary>
		/// Creates a new copy of a IDataStream implementation
		/// </summary>
		/// <param name="copyData">if true, then bit data is duplicated</param>
		/// <returns>A new stream with the same settings</returns>
		public IDataStream Clone(bool copyData)
		{
			// The copy comes from ToArray, so its Count is rounded up to whole bytes and its
			// cursor starts at 0; GrowBy is not carried over and keeps the default. Without
			// copyData the new stream allocates no backing array until its first write. Setting
			// ByteOrder cannot throw here because the getter only returns BigEndian.
			return new BitStream(copyData ? this.ToArray() : null) { ByteOrder = this.ByteOrder, BytesPerChar = this.BytesPerChar, Terminator = this.Terminator };
		}
		#endregion
	}
}
