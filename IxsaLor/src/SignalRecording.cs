/*
 * Holds a multi-channel recording: a start time, a period, a description, signals that each keep
 * their own integer sample list, and named settings. Samples are stored per signal. AddSample,
 * GetSample, ToRaw and ToCsv match signals and values by position, and counts come from the first
 * signal. Data comes in through Decode, FromRaw from an interleaved byte buffer, or FromSensorCsv
 * from text with a title row. It goes out through Encode, ToRaw or ToCsv. The nested Signal and
 * Setting types use the same encoding: fixed leading fields, then optional elements keyed by a
 * byte code, with unknown codes skipped on decode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using FrameworkExtensions;
using System.Linq;

namespace IxsaLor
{
	public class SignalRecording : Encodable, IEncodable
	{
		public DateTime StartTimeUtc;
		public int Period;
		public string Description;

		public SignalRecording()
		{
			Signals = new List<Signal>();
			Settings = new List<Setting>();
		}

		public List<Signal> Signals { get; private set; }

		public List<Setting> Settings { get; private set; }

		/// <summary>
		/// Counts only the first signal's samples, and gives 0 when there are no signals.
		/// </summary>
		public int Samples
		{
			get
			{
				// Assume all signals have same count
				if (Signals.Count == 0) return 0;
				return Signals[0].Samples.Count;
			}
		}

		public void AddSignal(byte id)
		{
			Signals.Add(new Signal() { Id = id });
		}

		/// <summary>
		/// Value i goes to Signals[i]. Extra values are ignored, and too few make the indexer
		/// throw.
		/// </summary>
		public void AddSample(IList<int> sample)
		{
			for (var i = 0; i < Signals.Count; i ++)
				Signals[i].Samples.Add(sample[i]);
		}

		public List<byte> GetSignalIds()
		{
			var ids = new List<byte>();
			foreach (var signal in Signals)
				ids.Add(signal.Id);
			return ids;
		}

		/// <summary>
		/// Returns the first signal with a matching Id, so a later duplicate is never found.
		/// Returns null when none matches.
		/// </summary>
		public Signal GetSignal(byte id)
		{
			foreach (var signal in Signals)
				if (signal.Id == id)
					return signal;
			return null;
		}

		/// <summary>
		/// The index must be valid for every signal, not just the first.
		/// </summary>
		public List<int> GetSample(int sampleIndex)
		{
			var values = new List<int>();

			for (var i = 0; i < Signals.Count; i ++)
				values.Add(Signals[i].Samples[sampleIndex]);

			return values;
		}

		public bool HasData
		{
			get { return StartTimeUtc != DateTime.MinValue || Period > 0 || Description.IsNotNullOrBlank() || Signals.Count > 0 || Settings.Count > 0; }
		}


		/// <summary>
		/// StartTimeUtc and Period are written without codes, so Decode must read them first and in
		/// this order.
		/// </summary>
		public void Encode(IDataStream stream)
		{
			Encode(stream, StartTimeUtc);
			Encode(stream, Period);
			Encode(stream, (byte) ElementCode.Description, Description, true);
			Encode(stream, (byte) ElementCode.Signals, Signals);
			Encode(stream, (byte) ElementCode.Settings, Settings);
		}

		/// <summary>
		/// These codes are written into encoded data, so changing a value breaks existing data.
		/// </summary>
		private enum ElementCode
		{
			Description = 1,
			Signals = 2,
			Settings = 3,
		}

		public void Decode(IDataStream stream, int limit)
		{
			Decode(stream, ref StartTimeUtc);
			Decode(stream, ref Period);

			// The callback runs once per element with its code and end position, and it must leave
			// the cursor at that end.
			Decode(stream, limit, (id, elementLimit) =>
			{
				switch ((ElementCode) id)
				{
					case ElementCode.Description:
					Decode(stream, elementLimit, ref Description, true);
					break;

					case ElementCode.Signals:
					Decode(stream, elementLimit, Signals);
					break;

					case ElementCode.Settings:
					Decode(stream, elementLimit, Settings);
					break;

					default:
					// Skipping to the element's end lets data with unknown element codes still
					// decode.
					stream.Cursor = elementLimit;
					break;
				}

				Diagnostics.Assert(stream.Cursor == elementLimit);
			});
		}

		/// <summary>
		/// Reports most failures as a returned Exception, with null meaning success. A definition
		/// length other than 2 throws instead. Definitions take priority over bare ids. Signals
		/// built from ids are two-byte and signed, because IsUnigned defaults to false.
		/// </summary>
		public Exception FromRaw(IList<byte> buffer, uint samples, IList<SignalDefinition> signals, IList<byte> signalIds = null, IList<Variable> variables = null)
		{
			Diagnostics.Assert(Signals.Count == 0);

			if (signals != null)
			{
				foreach (var signal in signals)
				{
					if (signal.Length != 2)
						throw new Exception("Unsupported signal length");

					Signals.Add(new Signal()
					{
						Id = signal.Id,
						Name = signal.Name,
						Description = signal.Description,
						Sensor = signal.Sensor,
						Length = signal.Length,
						IsUnigned = signal.IsUnsigned
					});
				}
			}
			else if (signalIds != null)
			{
				foreach (var signalId in signalIds)
				{
					Signals.Add(new Signal()
					{
						Id = signalId,
						Length = 2,
					});
				}
			}

			if (Signals.Count == 0)
				return new Exception("No signals are defined");

			// For example, 3 signals and 100 samples need exactly 600 bytes, and any other buffer
			// length is rejected.
			var sampleBytes = Signals.Count * 2;
			var totalBytes = sampleBytes * (int) samples;
			if (buffer == null)
				return new Exception("No data was received");
			if (buffer.Count != totalBytes)
				return new Exception("Input buffer length does not match recording information");

			var stream = new ByteStream(buffer);

			// Each pass reads one value per signal in Signals order, so the buffer is interleaved
			// sample by sample. The exact length check makes the loop end on a sample boundary.
			while (stream.RemainingBytes > 0)
			{
				var sample = new List<int>();
				foreach (var signal in Signals)
				{
					int value;
					switch (signal.Length)
					{
						case 1:
						value = signal.IsUnigned ? stream.ReadByte() : stream.ReadSByte();
						break;

						case 2:
						value = signal.IsUnigned ? stream.ReadUShort() : stream.ReadShort();
						break;

						default:
						throw new Exception("Unsupported signal length");
					}
					sample.Add(value);
				}

				AddSample(sample);
			}

			if (variables != null)
			{
				// Fake setting to make it look like they came with the recording
				foreach (var variable in variables)
				{
					// A null variable object is stored as the literal text "null".
					Settings.Add(new Setting()
					{
						Id = variable.Id,
						Name = variable.Name,
						Description = variable.Description,
						Value = variable.Object == null ? "null" : variable.Object.ToString()
					});
				}
			}

			return null;
		}

		/// <summary>
		/// Writes every value as a short in the same interleaved order FromRaw reads, whatever each
		/// signal's Length or IsUnigned. Returns an empty array when there are no signals or no
		/// samples.
		/// </summary>
		public IList<byte> ToRaw()
		{
			if (Signals.Count == 0)
				return new byte[0];
			var samples = Signals[0].Samples.Count;

			if (samples == 0)
				return new byte[0];

			var stream = new ByteStream();
			for (var i = 0; i < samples; i ++)
				foreach (var signal in Signals)
					stream.WriteShort(signal.Samples[i]);

			return stream.ToArray();
		}

		/// <summary>
		/// Matches title columns to definitions by sensor name, ignoring case. One column can match
		/// several definitions, giving one signal each. For example, titles "a,b" and sensors A, B,
		/// A give signals for columns 0, 0, 1, and columnIndexes holds [0, 0, 1] in step with
		/// Signals.
		/// </summary>
		public Exception FromSensorCsv(string data, IList<SignalDefinition> signals, bool matchAllSensors, bool skipBadSamples)
		{
			if (data.IsNullOrBlank())
				return new Exception("CSV input is empty");

			// Splits on Environment.NewLine and drops empty entries, so blank lines are never seen
			// as bad samples.
			var lines = data.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
			if (lines.Length < 2)
				return new Exception("CSV input has too few lines");

			var columns = lines[0].Split(',');
			if (columns.Length == 0)
				return new Exception("CSV input has no columns");

			var columnIndexes = new List<int>();
			for (var i = 0; i < columns.Length; i ++)
			{
				// Titles may be quoted, as ToCsv writes them.
				var col = columns[i].Trim(' ', '"');
				foreach (var signal in signals)
				{
					if (col.ToLower() == signal.Sensor.EmptyIfNull().ToLower())
					{
						Signals.Add(new Signal()
						{
							Id = signal.Id,
							Name = signal.Name,
							Description = signal.Description,
							Sensor = signal.Sensor
						});

						columnIndexes.Add(i);
					}
				}
			}

			if (Signals.Count == 0)
				return new Exception("CSV input contains no matching sensor names");

			// Every column must be mapped at least once; a column mapped twice counts once.
			if (matchAllSensors && columns.Length != columnIndexes.Distinct().Count())
				return new Exception("One or more columns could not be mapped to a signal");

			// Each data line must parse fully and have as many fields as the title row. Otherwise
			// it is skipped or ends the import, depending on skipBadSamples.
			for (var line = 1; line < lines.Length; line ++)
			{
				var lineText = lines[line];
				var sample = TryParseCsvLine(lineText);
				if (sample == null)
				{
					if (!skipBadSamples)
						return new Exception("Non numeric sample data encountered");
				}
				else if (sample.Length != columns.Length)
				{
					if (!skipBadSamples)
						return new Exception("Encountered a line that does not match titles");
				}
				else
				{
					// columnIndexes[i] picks the CSV field for Signals[i]. A field mapped to two
					// signals is copied into both.
					for (var i = 0; i < Signals.Count; i ++)
						Signals[i].Samples.Add(sample[columnIndexes[i]]);
				}
			}

			return null;
		}

		/// <summary>
		/// Returns null for a blank line or any field that Int32.TryParse rejects, so quoted values
		/// fail.
		/// </summary>
		int[] TryParseCsvLine(string line)
		{
			if (line.IsNullOrBlank())
				return null;

			var strings = line.Split(',');
			var ints = new int[strings.Length];
			for (var i = 0; i < strings.Length; i ++)
			{
				if (!Int32.TryParse(strings[i], out ints[i]))
					return null;
			}
			return ints;
		}

		/// <summary>
		/// The title row holds each signal's quoted Name, and each later row holds one sample.
		/// Removing the last character drops the trailing comma.
		/// </summary>
		public string ToCsv()
		{
			if (Signals.Count == 0)
				return String.Empty;

			var samples = Signals[0].Samples.Count;
			if (samples == 0)
				return String.Empty;

			var sb = new StringBuilder();
			foreach (var signal in Signals)
				sb.Append("\"{0}\",".Using(signal.Name));
			sb.Length --;
			sb.Append(Environment.NewLine);

			for (var i = 0; i < samples; i ++)
			{
				foreach (var signal in Signals)
					sb.Append("{0},".Using(signal.Samples[i]));
				sb.Length --;
				sb.Append(Environment.NewLine);
			}

			return sb.ToString();
		}

		/// <summary>
		/// Length is the byte width FromRaw reads, and IsUnigned selects unsigned reading. Neither
		/// is encoded, so decoded signals have 0 and false.
		/// </summary>
		public class Signal : Encodable, IEncodable
		{
			public byte Id;
			public string Name;
			public string Description;
			public string Sensor;
			public int Length;
			public bool IsUnigned;

			public Signal()
			{
				Samples = new List<int>();
			}

			public List<int> Samples { get; protected set; }

			public bool HasData
			{
				get { return Id > 0 || Name.IsNotNullOrBlank() || Description.IsNotNullOrBlank() || Samples.Count > 0; }
			}

			public void Encode(IDataStream stream)
			{
				// Id and Name have no codes and must be decoded first in this order.
				Encode(stream, Id);
				Encode(stream, Name, true);
				Encode(stream, (byte) ElementCode.Description, Description, true);
				Encode(stream, (byte) ElementCode.Sensor, Sensor, true);
				Encode(stream, (byte) ElementCode.Samples, Samples);
			}

			/// <summary>
			/// These codes are separate from the outer recording codes, and their values are stored
			/// in encoded data.
			/// </summary>
			private enum ElementCode
			{
				Description = 1,
				Samples = 2,
				Sensor = 3,
			}

			public void Decode(IDataStream stream, int limit)
			{
				Decode(stream, out Id);
				Decode(stream, ref Name, true);

				Decode(stream, limit, (id, elementLimit) =>
				{
					switch ((ElementCode) id)
					{
						case ElementCode.Description:
						Decode(stream, elementLimit, ref Description, true);
						break;

						case ElementCode.Sensor:
						Decode(stream, elementLimit, ref Sensor, true);
						break;

						case ElementCode.Samples:
						DecodeIntegers(stream, elementLimit, Samples);
						break;

						default:
						stream.Cursor = elementLimit;
						break;
					}

					Diagnostics.Assert(stream.Cursor == elementLimit);
				});
			}
		}

		/// <summary>
		/// Id, Name and Value are fixed leading fields, and Description is the only optional
		/// element.
		/// </summary>
		public class Setting : Encodable, IEncodable
		{
			public byte Id;
			public string Name;
			public string Value;
			public string Description;

			public bool HasData
			{
				get { return Id > 0 || Name.IsNotNullOrBlank() || Value.IsNotNullOrBlank() || Description.IsNotNullOrBlank(); }
			}

			public void Encode(IDataStream stream)
			{
				Encode(stream, Id);
				Encode(stream, Name, true);
				Encode(stream, Value, true);
				// With no enum of its own here, ElementCode resolves to the outer recording's
				// enum, so Description is written with code 1.
				Encode(stream, (byte) ElementCode.Description, Description, true);
			}

			public void Decode(IDataStream stream, int limit)
			{
				Decode(stream, out Id);
				Decode(stream, ref Name, true);
				Decode(stream, ref Value, true);

				Decode(stream, limit, (id, elementLimit) =>
				{
					switch ((ElementCode) id)
					{
						case ElementCode.Description:
						Decode(stream, elementLimit, ref Description, true);
						break;

						default:
						stream.Cursor = elementLimit;
						break;
					}

					Diagnostics.Assert(stream.Cursor == elementLimit);
				});
			}
		}
	}
}
