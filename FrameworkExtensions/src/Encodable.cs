/*
 * A base class with helpers that write fields to an IDataStream and read them back. The plain
 * Encode/Decode pairs write raw values. The Encode overloads that take an id write a record of id
 * byte, length, then payload, and write nothing for default or empty values. Decode(stream, limit,
 * callback) walks these records and hands each id and record end to the caller, which then calls
 * the matching Decode overload with that end as its limit. Nested lists and integer arrays use the
 * same length-prefixed framing.
 */
namespace FrameworkExtensions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public abstract class Encodable
    {
        /// <summary>
        /// Each value equals the element width in bytes that the switches in DecodeIntegers use.
        /// The code is stored as one byte.
        /// </summary>
        enum IntegerEncodingCode : int { SBytes = 1, Shorts = 2, Ints = 4 }

        protected void Encode(IDataStream stream, DateTime time)
        {
            stream.WriteLong(time.Ticks);
        }

        /// <summary>
        /// new DateTime(long) gives DateTimeKind.Unspecified, so the Kind of the encoded time is
        /// not restored.
        /// </summary>
        protected void Decode(IDataStream stream, ref DateTime time)
        {
            time = new DateTime(stream.ReadLong());
        }

        protected void Encode(IDataStream stream, int number)
        {
            stream.WriteInt(number);
        }

        protected void Decode(IDataStream stream, ref int number)
        {
            number = stream.ReadInt();
        }

        protected void Encode(IDataStream stream, byte number)
        {
            stream.WriteByte(number);
        }

        protected void Decode(IDataStream stream, out byte number)
        {
            number = stream.ReadByte();
        }

        protected void Encode(IDataStream stream, ushort number)
        {
            stream.WriteUShort(number);
        }

        protected void Decode(IDataStream stream, out ushort number)
        {
            number = stream.ReadUShort();
        }

        protected void Encode(IDataStream stream, uint number)
        {
            stream.WriteUInt(number);
        }

        protected void Decode(IDataStream stream, out uint number)
        {
            number = stream.ReadUInt();
        }

        /// <summary>
        /// With asChars the length prefix counts bytes, not characters. For example, "abc" with
        /// BytesPerChar 2 is written as length 6 followed by three chars. A null string is written
        /// as empty, so it decodes as "".
        /// </summary>
        protected void Encode(IDataStream stream, String value, bool asChars)
        {
            if (asChars)
            {
                if (value == null) value = String.Empty;

                stream.WriteLength((uint)(value.Length * stream.BytesPerChar));

                foreach (var c in value)
                    stream.WriteChar(c);
            }
            else
            {
                stream.WriteString(value);
            }
        }

        protected void Decode(IDataStream stream, ref String value, bool asChars)
        {
            if (asChars)
            {
                // Turns the byte length back into a char count. Integer division rounds down a
                // length that is not a multiple of BytesPerChar.
                var count = (long)stream.ReadLength() / stream.BytesPerChar;
                var builder = new System.Text.StringBuilder();

                while (count-- > 0) builder.Append(stream.ReadChar());

                value = builder.ToString();
            }
            else
            {
                value = stream.ReadString();
            }
        }

        protected void Encode(IDataStream stream, IList<byte> bytes)
        {
            stream.WriteBytes(bytes);
        }

        protected void Decode(IDataStream stream, out byte[] bytes, int count)
        {
            bytes = stream.ReadBytes(count);
        }

        /// <summary>
        /// The payload is encoded into a clone first, because its length must be written before its
        /// bytes. A payload of n bytes under id 7 becomes byte 7, then the length n, then the n
        /// bytes.
        /// </summary>
        protected void EncodeWithHeader(
            IDataStream stream,
            byte id,
            Action<IDataStream> encode)
        {
            var clone = stream.Clone(false);
            encode(clone);

            var encoded = clone.ToArray();
            stream.WriteByte(id);
            stream.WriteLength((uint)encoded.Length);
            stream.WriteBytes(encoded);
        }

        /// <summary>
        /// Uses the same framing without the id byte. Each element inside a collection record is
        /// written this way, so Decode&lt;T&gt;(stream, limit, list) can read a length and then an
        /// item.
        /// </summary>
        protected void EncodeWithHeader(
            IDataStream stream,
            Action<IDataStream> encode
        )
        {
            var clone = stream.Clone(false);
            encode(clone);

            stream.WriteLength((uint)clone.Count);
            stream.WriteBytes(clone.ToArray());
        }

        /// <summary>
        /// The filter receives the complete encoded bytes, and its output is written with no length
        /// prefix. The reader must therefore know where the filtered block ends, as FilterAndDecode
        /// does through limit.
        /// </summary>
        protected void EncodeAndFilter(
            IDataStream stream,
            Func<IList<byte>, IList<byte>> filter,
            Action<IDataStream> encode
        )
        {
            var clone = stream.Clone(false);
            encode(clone);

            var filtered = filter(clone.ToArray());
            stream.WriteBytes(filtered);
        }

        protected void FilterAndDecode(
            IDataStream stream,
            int limit,
            Func<IList<byte>, IList<byte>> filter,
            Action<IDataStream, int> decode
        )
        {
            // Reads everything from the cursor up to limit, filters it, and decodes from a rewound
            // scratch stream. That stream's Count becomes the new limit, so the callback works in
            // filtered positions, not the outer stream's.
            var bytes = stream.ReadBytes(limit - stream.Cursor);
            var filtered = filter(bytes);

            var clone = stream.Clone(false);
            clone.WriteBytes(filtered);
            clone.SeekToStart();

            decode(clone, clone.Count);
        }

        /// <summary>
        /// Nothing is written when value is its default. A decoder that never meets this id must
        /// leave the field at its default.
        /// </summary>
        protected void Encode(
            IDataStream stream,
            byte id,
            string value,
            bool asChars = false)
        {
            if (value.IsNotDefaultValue())
            {
                if (asChars)
                {
                    EncodeWithHeader(
                        stream, id, output => output.WriteChars(value));
                }
                else
                {
                    EncodeWithHeader(
                        stream, id, output => output.WriteString(value));
                }
            }
        }

        protected void Decode(
            IDataStream stream,
            int limit,
            ref String value,
            bool asChars = false)
        {
            // With asChars the record holds no separate char count. The characters fill the
            // record, so their number is (limit - Cursor) / BytesPerChar.
            if (asChars)
            {
                var byteCount = limit - stream.Cursor;
                value = stream.ReadChars(byteCount / stream.BytesPerChar);
            }
            else
            {
                value = stream.ReadString();
            }
        }

        protected void Encode(IDataStream stream, byte id, DateTime value)
        {
            if (value.IsNotDefaultValue())
            {
                EncodeWithHeader(
                    stream, id, output => output.WriteLong(value.Ticks));
            }
        }

        protected void Decode(IDataStream stream, int limit, out DateTime value)
        {
            value = new DateTime(stream.ReadLong());
        }

        protected void Encode(IDataStream stream, byte id, int value)
        {
            if (value.IsNotDefaultValue())
            {
                EncodeWithHeader(
                    stream, id, output => output.WriteInt(value));
            }
        }

        protected void Decode(IDataStream stream, int limit, out ushort value)
        {
            value = stream.ReadUShort();
        }

        protected void Encode(IDataStream stream, byte id, ushort value)
        {
            if (value.IsNotDefaultValue())
            {
                EncodeWithHeader(
                    stream, id, output => output.WriteUShort(value));
            }
        }

        protected void Decode(IDataStream stream, int limit, ref uint value)
        {
            value = stream.ReadUInt();
        }

        protected void Encode(IDataStream stream, byte id, uint value)
        {
            if (value.IsNotDefaultValue())
            {
                EncodeWithHeader(
                    stream, id, output => output.WriteUInt(value));
            }
        }

        protected void Decode(IDataStream stream, int limit, out int value)
        {
            value = stream.ReadInt();
        }

        protected void Encode(IDataStream stream, byte id, IEncodable item)
        {
            if (item != null && item.HasData)
            {
                EncodeWithHeader(stream, id, output => item.Encode(output));
            }
        }

        /// <summary>
        /// Creates a new T, which decodes its own fields up to limit. Any previous value is
        /// replaced.
        /// </summary>
        protected void Decode<T>(IDataStream stream, int limit, ref T value)
            where T : IEncodable, new()
        {
            value = new T();
            value.Decode(stream, limit);
        }

        /// <summary>
        /// The collection is materialised once with ToArray, and a null or empty collection writes
        /// nothing. Each element gets its own length-only header inside the outer id record.
        /// </summary>
        protected void Encode<T>(
            IDataStream stream,
            byte id,
            IEnumerable<T> collection) where T : IEncodable
        {
            if (collection != null)
            {
                var list = collection.ToArray();

                if (list.Length > 0)
                {
                    EncodeWithHeader(stream, id, output =>
                    {
                        foreach (var item in list)
                        {
                            EncodeWithHeader(output, o => item.Encode(o));
                        }
                    });
                }
            }
        }

        protected void Decode<T>(
            IDataStream stream,
            int limit,
            IList<T> list) where T : IEncodable, new()
        {
            // Reads length-prefixed items until the cursor reaches limit. Each item's limit is its
            // own end, so the item's Decode must stop there for the next length to be read
            // correctly.
            while (stream.Cursor < limit)
            {
                var item = new T();
                var length = (int)stream.ReadLength();
                item.Decode(stream, stream.Cursor + length);
                list.Add(item);
            }
        }

        protected void Decode(
            IDataStream stream,
            int limit,
            Action<byte, int> decode
        )
        {
            // Each pass reads an id byte and a length, then passes the record's absolute end
            // position to decode. The callback is expected to read the payload so the cursor sits
            // at that end before the next header is read.
            while (stream.Cursor < limit)
            {
                var id = stream.ReadByte();
                var length = (int)stream.ReadLength();
                decode(id, stream.Cursor + length);
            }
        }

        protected void Encode(
            IDataStream stream,
            byte id,
            IList<int> numbers
        )
        {
            if (numbers.HasElements())
            {
                EncodeWithHeader(stream, id, output =>
                {
                    output.WriteInt(numbers.Count);

                    IntegerEncodingCode encoding;

                    // Picks the narrowest width that fits every number. For example, in [5, -3,
                    // 200] no value falls outside short, but 200 exceeds sbyte.MaxValue (127).
                    // Shorts is chosen, so the payload is the int count 3, code byte 2, then three
                    // shorts.
                    if (numbers.Any(n => n < short.MinValue || n > short.MaxValue))
                        encoding = IntegerEncodingCode.Ints;
                    else if (numbers.Any(n => n < sbyte.MinValue || n > sbyte.MaxValue))
                        encoding = IntegerEncodingCode.Shorts;
                    else
                        encoding = IntegerEncodingCode.SBytes;

                    output.WriteByte((byte)encoding);

                    switch (encoding)
                    {
                        case IntegerEncodingCode.SBytes:
                            foreach (var n in numbers) output.WriteSByte(n);
                            break;
                        case IntegerEncodingCode.Shorts:
                            foreach (var n in numbers) output.WriteShort(n);
                            break;
                        case IntegerEncodingCode.Ints:
                            foreach (var n in numbers) output.WriteInt(n);
                            break;
                        default:
                            throw new Exception();
                    }
                });
            }
        }

        protected void DecodeIntegers(
            IDataStream stream,
            int limit,
            IList<int> numbers
        )
        {
            var count = stream.ReadInt();

            var encoding = (IntegerEncodingCode)stream.ReadByte();
            int expectedByteCount;

            switch (encoding)
            {
                case IntegerEncodingCode.SBytes:
                    expectedByteCount = count;
                    break;
                case IntegerEncodingCode.Shorts:
                    expectedByteCount = count * 2;
                    break;
                case IntegerEncodingCode.Ints:
                    expectedByteCount = count * 4;
                    break;
                default:
                    // An unknown code byte throws before any element is read.
                    throw new Exception();
            }

            // The record must end exactly after the elements. For example, count 3 with Shorts
            // needs 6 bytes, so Cursor + 6 must equal limit; otherwise an exception is thrown
            // before anything is added to numbers.
            if (stream.Cursor + expectedByteCount != limit)
                throw new Exception();

            switch (encoding)
            {
                case IntegerEncodingCode.SBytes:
                    while (count-- > 0) numbers.Add(stream.ReadSByte());
                    break;
                case IntegerEncodingCode.Shorts:
                    while (count-- > 0) numbers.Add(stream.ReadShort());
                    break;
                case IntegerEncodingCode.Ints:
                    while (count-- > 0) numbers.Add(stream.ReadInt());
                    break;
                default:
                    throw new Exception();
            }
        }
    }
}
