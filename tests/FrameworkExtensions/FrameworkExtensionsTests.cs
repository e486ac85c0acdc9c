/*
 * Runs small xUnit checks on the FrameworkExtensions library: a byte pipe split on a delimiter,
 * problems routed to extended observers, write-then-read round trips on ByteStream and BitStream,
 * tagged field encoding through Encodable, change notices through Property, once-only cleanup in
 * Disposable, and the reflection helpers in Objects. Each test builds its own pipe, stream or
 * nested fixture class, each shaped to drive a single feature.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using FrameworkExtensions;
using Xunit;

namespace Tests.Extensions
{
	public class FrameworkExtensionsTests
	{
		/// <summary>
		/// xUnit creates a new instance for each test, so Ensure runs before every test.
		/// </summary>
		public FrameworkExtensionsTests() { TestPlatform.Ensure(); }

		[Fact]
		public void PipeSplitsIntoLinesAndEndsWithTheRemainder()
		{
			var pipe = new Pipe<byte>();
			var lines = new List<string>();
			var completed = false;
			// The delimiter is CR LF (13, 10), so "one\r\ntwo\r\nrest" holds two complete lines
			// plus "rest", which has no delimiter after it.
			pipe.Split(new byte[] { 13, 10 }).SubscribeEx(line => lines.Add(line.ToCharString()), onCompleted: () => completed = true);

			foreach (var b in "one\r\ntwo\r\nrest".ToBytes())
				pipe.OnNext(b);
			pipe.OnCompleted();

			// "rest" is expected as a last line once the pipe completes, and onCompleted is
			// expected to run after it.
			Assert.Equal(new[] { "one", "two", "rest" }, lines);
			Assert.True(completed);
		}

		[Fact]
		public void SubjectPassesProblemsToExtendedObserversOnly()
		{
			var pipe = new Pipe<int>();
			IProblem seen = null;
			var values = new List<int>();
			// Only this extended subscription is given a problem handler.
			pipe.SubscribeEx(values.Add, onProblem: p => seen = p);

			pipe.OnNext(1);
			pipe.OnProblem(new Problem { Message = "bad" });
			pipe.OnNext(2);

			// Both 1 and 2 arrive, so the problem between them neither ends the subscription nor
			// shows up as a value.
			Assert.Equal(new[] { 1, 2 }, values);
			Assert.Equal("bad", seen.Message);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void StreamsReadBackWhatTheyWrote(bool bits)
		{
			// The same writes and reads run against both IDataStream implementations, once per
			// InlineData case.
			IDataStream stream = bits ? (IDataStream)new BitStream() : new ByteStream();
			stream.WriteByte(0);
			stream.WriteLong(-1234567890123L);
			stream.WriteULong(ulong.MaxValue - 5);
			stream.WriteString("héllo");
			stream.WriteLength(300);
			stream.WriteShort(-2);
			// Poke at offset 0 replaces the 0 written by WriteByte, so the reads below expect 0x7F
			// first.
			stream.Poke(0, 0x7F, 1);

			// The copy is built from ToArray, so the reads check the serialized bytes and not the
			// writer's cursor.
			var copy = bits ? (IDataStream)new BitStream(stream.ToArray()) : new ByteStream(stream.ToArray());
			Assert.Equal(0x7F, copy.Peek(1, true));
			// ReadByte returning the same 0x7F shows that Peek did not move the cursor.
			Assert.Equal(0x7F, copy.ReadByte());
			Assert.Equal(-1234567890123L, copy.ReadLong());
			Assert.Equal(ulong.MaxValue - 5, copy.ReadULong());
			Assert.Equal("héllo", copy.ReadString());
			Assert.Equal(300u, copy.ReadLength());
			Assert.Equal(-2, copy.ReadShort());
			// IsAtEnd shows the reads used exactly the bytes that were written, so no field was
			// read with the wrong width.
			Assert.True(copy.IsAtEnd);
		}

		[Fact]
		public void BitStreamFindsAndReadsArraysInByteUnits()
		{
			var stream = new BitStream();
			foreach (var n in new[] { 5, 6, 7, 8 })
				stream.WriteUShort(n);

			// The width is given in bytes but the result is a bit offset: 7 is the third 16-bit
			// value, so it starts at bit 2 * 16 = 32.
			Assert.Equal(2 * 16, stream.Find(7, 2, 0));
			Assert.Equal(-1, stream.Find(9, 2, 0));
			// The writes left the cursor at the end, so it must go back before reading.
			stream.SeekToStart();
			// Reads three 2-byte values, returned as longs.
			Assert.Equal(new long[] { 5, 6, 7 }, stream.ReadArray(3, 2));
		}

		[Fact]
		public void ByteStreamTerminatedStringsUseTwoByteChars()
		{
			// With two bytes per char, the test expects the byte 7 written after the string to be
			// read back intact, so the reader takes exactly the string and its end marker.
			var stream = new ByteStream { BytesPerChar = 2 };
			stream.WriteTerminatedString("Ab");
			stream.WriteByte(7);
			stream.SeekToStart();

			Assert.Equal("Ab", stream.ReadTerminatedString());
			Assert.Equal(7, stream.ReadByte());
		}

		/// <summary>
		/// Writes each field under a numeric id (1, 2, 3), and Decode chooses how to read each
		/// field by the id it reads back.
		/// </summary>
		class Record : Encodable, IEncodable
		{
			public string Name;
			public DateTime When;
			public uint Count;

			public bool HasData { get { return Name != null; } }

			public void Encode(IDataStream stream)
			{
				Encode(stream, 1, Name);
				Encode(stream, 2, When);
				Encode(stream, 3, Count);
			}

			public void Decode(IDataStream stream, int limit)
			{
				// The callback gets each field's id and the position where that field's content
				// ends. An unknown id moves the cursor to that end, so the fields after it still
				// decode.
				Decode(stream, limit, (id, end) =>
				{
					switch (id)
					{
						case 1: Decode(stream, end, ref Name); break;
						case 2: Decode(stream, end, out When); break;
						case 3: Decode(stream, end, ref Count); break;
						default: stream.Cursor = end; break;
					}
				});
			}
		}

		[Fact]
		public void EncodableTaggedFieldsRoundTripAndDefaultsAreLeftOut()
		{
			var stream = new ByteStream();
			// Count = 0 is a default value. The test expects it to be left out of the output, yet
			// still read back as 0 because a new Record starts at 0.
			new Record { Name = "abc", When = new DateTime(2020, 1, 2), Count = 0 }.Encode(stream);
			// The encoded length becomes Decode's limit, which marks where the tagged fields stop.
			var length = stream.Count;
			stream.SeekToStart();

			var back = new Record();
			back.Decode(stream, length);

			Assert.Equal("abc", back.Name);
			Assert.Equal(new DateTime(2020, 1, 2), back.When);
			Assert.Equal(0u, back.Count);
			var empty = new ByteStream();
			// A Record with every field at its default (null Name, default DateTime, zero Count)
			// is expected to encode to zero bytes.
			new Record().Encode(empty);
			Assert.Equal(0, empty.Count);
		}

		/// <summary>
		/// Title is computed from Name, so the Name setter passes both captured properties to
		/// Property.Set to raise a notice for each.
		/// </summary>
		class Person : INotifyPropertyChanged
		{
			public event PropertyChangedEventHandler PropertyChanged;
			public Property<string> NameProperty;
			public Property<string> TitleProperty;
			string name;

			public Person()
			{
				NameProperty = Property.Capture(this, () => Name);
				TitleProperty = Property.Capture(this, () => Title);
			}

			public string Name
			{
				get { return name; }
				// The assertions expect notices only when the value changes, for Name and then
				// Title in that order.
				set { Property.Set(ref name, value, OnPropertyChanged, NameProperty, TitleProperty); }
			}

			public string Title { get { return "Dr " + Name; } }

			void OnPropertyChanged(string propertyName) { PropertyChanged.Fire(this, propertyName); }
		}

		[Fact]
		public void PropertySetNotifiesOnlyOnChange()
		{
			var person = new Person();
			var names = new List<string>();
			var titles = new List<string>();
			person.PropertyChanged += (s, e) => names.Add(e.PropertyName);
			// HasChangedTo hands over the new value, so titles collects the computed Title
			// strings.
			person.TitleProperty.HasChangedTo += titles.Add;

			person.Name = "Ada";
			// Setting the same "Ada" again is expected to raise nothing, which is why names holds
			// four entries and not six.
			person.Name = "Ada";
			// Setting through NameProperty.Value is expected to act like the Name setter and fire
			// both notices.
			person.NameProperty.Value = "Bea";

			Assert.Equal(new[] { "Name", "Title", "Name", "Title" }, names);
			Assert.Equal(new[] { "Dr Ada", "Dr Bea" }, titles);
		}

		/// <summary>
		/// Counts calls to the two cleanup overrides so the test can see that each one runs.
		/// </summary>
		class Resource : Disposable
		{
			public int NativeCalls, ManagedCalls;
			protected override void DisposeNative() { ++NativeCalls; }
			protected override void DisposeManaged() { ++ManagedCalls; }
		}

		[Fact]
		public void DisposableRunsItsCleanupOnce()
		{
			var resource = new Resource();
			var states = new List<DisposeState>();
			resource.DisposeStateProperty.HasChangedTo += states.Add;

			resource.Dispose();
			// The second Dispose is expected to do nothing: both counts stay at 1 and no further
			// state change is reported.
			resource.Dispose();

			Assert.Equal(1, resource.NativeCalls);
			Assert.Equal(1, resource.ManagedCalls);
			Assert.True(resource.IsDisposed);
			Assert.Equal(new List<DisposeState> { DisposeState.IsDisposing, DisposeState.IsDisposed }, states);
		}

		class Hidden
		{
			public int Shown { get; set; }
			/// <summary>
			/// Skip is expected to keep Secret out of the output entirely, including its name.
			/// </summary>
			[Dump(Skip = true)]
			public int Secret { get; set; }
		}

		[Fact]
		public void DumpShowsPropertiesAndSkipsMarkedOnes()
		{
			var text = Objects.Dump(new Hidden { Shown = 7, Secret = 9 });

			Assert.Contains("Shown=7", text);
			Assert.DoesNotContain("Secret", text);
			// For a collection, Dump is expected to give its count, "Count=6", and not the
			// elements.
			Assert.Equal("Count=6", Objects.Dump(new[] { 1, 2, 3, 4, 5, 6 }));
		}

		/// <summary>
		/// The underlying type is byte, not int, so IsDefaultValue is checked on an enum of a
		/// different width. Zero is the default value.
		/// </summary>
		enum Small : byte { Zero, One }

		[Fact]
		public void IsDefaultValueTakesEnumsOfEveryWidth()
		{
			Assert.True(Objects.IsDefaultValue(Small.Zero));
			Assert.False(Objects.IsDefaultValue(Small.One));
		}

		class Pair
		{
			public int Shown { get; set; }
			public int hidden;
			int Hidden { get { return hidden; } set { hidden = value; } }
		}

		[Fact]
		public void CopyMembersCopiesPublicPropertiesOnlyWhenAsked()
		{
			var copy = new Pair();
			// Passing true is expected to copy only the public property Shown. The public field
			// hidden, which the private property Hidden reads, stays 0.
			Objects.CopyMembers(copy, new Pair { Shown = 1, hidden = 2 }, true);

			Assert.Equal(1, copy.Shown);
			Assert.Equal(0, copy.hidden);
		}
	}
}
