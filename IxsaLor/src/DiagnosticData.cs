using System.Linq;
using FrameworkExtensions;
using IxsaLor.Session;
using System;
using System.Collections.Generic;

namespace IxsaLor
{
  public class DiagnosticData : Encodable
  {
    /// <summary>
    /// Input formats accepted by Decode; Raw has no decoder and is reported as unsupported.
    /// </summary>
    public enum DataType
    {
      Raw = 0,
      Frd,
      Csv,
      Kdf
    }

    #region Encoding

    public byte[] Encode()
    {
      // Little-endian order and two bytes per character must match what DecodeFrd sets up, or
      // strings and numbers will not read back.
      var bytes = new ByteStream
      {
        ByteOrder = ByteOrder.LittleEndian,
        BytesPerChar = 2
      };

      frdVersion = Version;
      Encode(bytes, Signature);
      Encode(bytes, Version);
      Encode(bytes, DateTime.UtcNow);
      // Each element is written under its ElementCode tag. DecodeFrd matches tags rather than
      // positions, so the order here is free, but the tag values are fixed.
      EncodeAndFilter(bytes, Obfuscate, working =>
      {
        Encode(working, (byte)ElementCode.Application, Application);
        Encode(working, (byte)ElementCode.Notes, Notes);
        Encode(working, (byte)ElementCode.Session, Session);
        Encode(working, (byte)ElementCode.Recordings, Recordings);
      });

      // The checksum covers every byte written so far, signature included; DecodeFrd recomputes it
      // over all but the last two bytes.
      bytes.WriteShort(bytes.ToArray().Fletcher16());  // End-of-stream checksum

      return bytes.ToArray();
    }

    #endregion

    #region Decoding

    /// <summary>
    /// Dispatches on the format the caller declares and does not inspect the bytes, except that
    /// DecodeFrd falls back when its signature is missing.
    /// </summary>
    public Exception Decode(IList<byte> bytes, DataType type)
    {
      switch (type)
      {
        case DataType.Frd: return DecodeFrd(bytes);
        case DataType.Csv: return DecodeCsv(bytes);
        case DataType.Kdf: return DecodeKdf(bytes);
        default: return new Exception("Unsupported input data type");
      }
    }

    public Exception DecodeFrd(IList<byte> bytes)
    {
      try
      {
        var stream = new ByteStream(bytes)
        {
          ByteOrder = ByteOrder.LittleEndian,
          BytesPerChar = 2
        };

        byte[] signature;
        Decode(stream, out signature, Signature.Length);

        // Data without the signature is treated as a framed prototype message stream and decoded
        // from the start of the buffer.
        if (!signature.HasSameValueAs(Signature)) return DecodeProtoStream(bytes);

        DiagnosticVersionCode version;
        Decode(stream, out version);
        frdVersion = version;

        switch (version)
        {
          case DiagnosticVersionCode.v2013_05_08:
          case DiagnosticVersionCode.v2014_06_28:
            // The last two bytes hold the checksum that Encode wrote. Any truncated or altered
            // byte in the rest makes the recomputed value differ, so the file is rejected before
            // any field is read.
            var expectedBytes = bytes.Slice(0, bytes.Count - 2);
            var expectedChecksum = stream.Peek(expectedBytes.Count, sizeof(ushort), true);
            if (expectedBytes.Fletcher16() != expectedChecksum)
              return new Exception("Incomplete or corrupted data.");

            Decode(stream, ref CreationTimeUtc);

            // Ends the element loop before the two checksum bytes.
            var workingLimit = stream.Count - 2;
            FilterAndDecode(stream, workingLimit, Obfuscate, (working, limit) =>
                Decode(working, limit, (id, elementLimit) =>
                {
                  switch ((ElementCode)id)
                  {
                    case ElementCode.Application: Decode(working, elementLimit, ref Application); break;
                    case ElementCode.Notes: Decode(working, elementLimit, ref Notes); break;
                    case ElementCode.Session: Decode(working, elementLimit, ref Session); break;
                    case ElementCode.Recordings: Decode(working, elementLimit, Recordings); break;
                    // An element with an unrecognized tag is skipped by jumping to its end instead
                    // of failing the decode.
                    default: working.Cursor = elementLimit; break;
                  }
                  // Each handler must consume exactly the bytes of its element; a mismatch means
                  // the element's length and content disagree.
                  Diagnostics.Assert(working.Cursor == elementLimit);
                }));

            Diagnostics.Assert(stream.RemainingBytes == 2);  // End-of-stream checksum
            break;
          default:
            // A stream that carries the signature but has a version byte outside the known codes
            // is rejected.
            return new Exception("Unsupported version");
        }
      }
      catch (Exception exception)
      {
        return new Exception("Unexpected decoding error.", exception);
      }

      return null;
    }

    /// <summary>
    /// Builds one recording from delimited text, with one signal per column and one sample per
    /// non-empty line; cells are parsed as integers only.
    /// </summary>
    public Exception DecodeCsv(IList<byte> bytes)
    {
      try
      {
        var recording = new SignalRecording();

        var text = bytes.ToCharString();
        if (!text.HasAllPrintable()) return new Exception("Input is not in text format.");

        // Splitting on Environment.NewLine with empty entries removed drops blank lines, and at
        // least two lines must remain.
        var lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 2)  return new Exception("Input is too short.");

        var startIndex = 0;
        var header = lines[0];
        // The delimiters are detected from the first line and reused for every row.
        var delimit = header.DetectDelimiters();
        if (delimit.Length == 0) return new Exception("Unable to detect column delimiters.");
        var columns = header.Split(delimit);
        if (columns.Length == 0) return new Exception("Unable to detect columns.");

        if (header.HasOnly("0123456789\t,;-. "))  // Check for numbers instead of a header
        {
          for (var i = 0; i < columns.Length; i++)
            recording.Signals.Add(new SignalRecording.Signal { Name = "Signal " + i.ToString() });
        }
        else  // Header is present
        {
          foreach (var column in columns)
            recording.Signals.Add(new SignalRecording.Signal { Name = column.Trim(' ', '"') });

          startIndex = 1;
        }

        // One array is reused for every row, and cells past the column count are ignored. A cell
        // that is missing or fails int.TryParse, such as 1.5, keeps the previous row's value for
        // that column, or 0 on the first row. With header a,b and rows 3,4 then 7,x, the second
        // sample holds 7 and 4.
        var sample = new int[columns.Length];
        for (var i = startIndex; i < lines.Length; i++)
        {
          var line = lines[i].Trim();
          if (line.Length == 0) continue;

          var values = line.Split(delimit);
          for (var j = 0; j < columns.Length; j++)
          {
            var value = 0;
            if (j < values.Length)
            {
              var success = int.TryParse(values[j], out value);
              if (success) sample[j] = value;
            }
          }

          recording.AddSample(sample);
        }

        Recordings.Add(recording);
      }
      catch (Exception exception)
      {
        return new Exception("Unexpected decoding error.", exception);
      }

      return null;  // No problems
    }

    /// <summary>
    /// Feeds the bytes one at a time through a PlieDecoder and builds one recording. Definitions
    /// add signal names and write their scaling to Notes, and each signals message becomes one
    /// sample of scaled values.
    /// </summary>
    public Exception DecodeKdf(IList<byte> bytes)
    {
      try
      {
        var recording = new SignalRecording();

        #region Prototype mesage stream decoding

        Exception error = null;
        var pipe = new Pipe<byte>();
        var source = new PlieDecoder { Input = pipe };
        ProtoSignalDefinitionsMessage definitions = null;
        IDisposable subscription = null;
        // Errors from the decoder or from handling a message are kept in error and returned once
        // all input is fed. A failure in the handler also disposes the subscription to stop
        // further messages. Reported problems are appended to Notes.
        subscription = source.SubscribeEx(message =>
        {
          try
          {
            switch (message.MessageType)
            {
              case MessageType.ProtoSignalDefinitions:
                definitions = message as ProtoSignalDefinitionsMessage;

                foreach (var signal in definitions.Signals)
                {
                  recording.Signals.Add(new SignalRecording.Signal { Name = signal.Name });
                  Notes += "\nSignal: {0}\n".Using(signal.Name);
                  Notes += "   Calibrate scale={0} offset={1}\n".Using(signal.CalibrationScale, signal.CalibrationOffset);
                  Notes += "   Display scale={0} offset={1} decimals={2}\n".Using(signal.DisplayScale, signal.DisplayOffset, signal.Decimals);
                }

                break;
              case MessageType.ProtoSignals:
                var signals = message as ProtoSignalsMessage;
                // Sized by the signals defined so far, so values beyond that count in a message
                // are ignored.
                var sample = new int[recording.Signals.Count];
                for (var i = 0; i < recording.Signals.Count; i++)
                {
                  // Example: raw 1234, calibration scale 1 and offset 0, decimals 2, display scale
                  // 1 and offset 0 give 1234 × 0.01 = 12.34. This is stored as 12 because the int
                  // cast truncates.
                  var value = (double)signals.Signals[i].Value;
                  value *= definitions.Signals[i].CalibrationScale;
                  value += definitions.Signals[i].CalibrationOffset;
                  var displayScale = definitions.Signals[i].DisplayScale;
                  var displayOffset = definitions.Signals[i].DisplayOffset;
                  var decimals = definitions.Signals[i].Decimals;

                  if (decimals > 0)
                  {
                    var decimalsScale = 1 / Math.Pow(10, decimals);
                    value = (value * decimalsScale * displayScale) + displayOffset;
                  }
                  else
                  {
                    value = (value * displayScale) + displayOffset;
                  }
                  sample[i] = (int)value;
                }

                recording.AddSample(sample);
                break;
              // Time, time-sync and event messages carry nothing this decoder keeps.
              case MessageType.ProtoTime:
                break;
              case MessageType.ProtoTimeSync:
                break;
              case MessageType.ProtoEvent:
                break;
              default:
                break;
            }
          }
          catch (Exception exception)
          {
            subscription.Dispose();
            error = exception;
          }
        }, exception => error = exception, null, problem => Notes += "Problem detected: {0}\n".Using(problem));

        foreach (var b in bytes)
          pipe.OnNext(b);
        // Completing the input lets the decoder read the last page, which no marker follows.
        pipe.OnCompleted();

        // A stored error takes precedence, and the partial recording is then discarded.
        if (error != null) return error;
        Recordings.Add(recording);  // Do any available signals from the decoded file

        #endregion
      }
      catch (Exception exception)
      {
        return new Exception("Unexpected decoding error.", exception);
      }

      return null;
    }

    /// <summary>
    /// Decodes a framed prototype message stream, as found in data without the FRD signature, and
    /// rebuilds samples from absolute and delta signal values.
    /// </summary>
    public Exception DecodeProtoStream(IList<byte> bytes)
    {
      try
      {
        var recording = new SignalRecording();
        var pipe = new Pipe<IList<byte>>();
        var source = new ProtoMessageSource(pipe);
        int[] sample = null;
        bool[] sync = null;
        bool synced = false;
        source.SubscribeEx(message =>
        {
          switch (message.MessageType)
          {
            // Labels or definitions start a new signal set: they drop earlier names and reset the
            // accumulated values and the sync state.
            case MessageType.ProtoLabels:
              var labels = message as ProtoLabelsMessage;
              recording.Signals.Clear();
              foreach (var label in labels.Labels) recording.Signals.Add(new SignalRecording.Signal { Name = label });
              sample = new int[labels.Labels.Count];
              sync = new bool[labels.Labels.Count];
              synced = false;
              break;
            case MessageType.ProtoSignalDefinitions:
              var definitions = message as ProtoSignalDefinitionsMessage;
              recording.Signals.Clear();
              foreach (var signal in definitions.Signals)
                recording.Signals.Add(new SignalRecording.Signal { Name = signal.Name, Description = signal.Description });

              sample = new int[definitions.Signals.Count];
              sync = new bool[definitions.Signals.Count];
              synced = false;
              break;
            case MessageType.ProtoSignals:
              var signals = message as ProtoSignalsMessage;
              for (var i = 0; i < signals.Signals.Count; i++)
              {
                var signal = signals.Signals[i];
                // A delta adds to the last value of that signal; an absolute value replaces it and
                // marks the signal as seen.
                if (signal.IsDelta) sample[i] += signal.Value;
                else
                {
                  sample[i] = signal.Value;
                  sync[i] = true;
                  synced = sync.All(s => s);
                }
              }
              // Samples are recorded only after every signal has received an absolute value, since
              // earlier deltas have no base. With two signals, a message with only signal 0
              // absolute records nothing; once signal 1 also arrives absolute, that message and
              // all later ones are recorded.
              if (synced) recording.AddSample(sample);
              break;
          }
        });

        // The whole buffer goes in as one chunk; ProtoMessageSource splits it into frames.
        pipe.OnNext(bytes);
        // A stream that never defined any signals is reported as containing no data.
        if (recording.Signals.Count == 0) return new Exception("No signal data found.");
        Recordings.Add(recording);  // Do any available signals from the decoded file
      }
      catch (Exception exception)
      {
        return new Exception("Unexpected decoding error.", exception);
      }

      return null;
    }

    /// <summary>
    /// The version is stored as a single byte, so its codes must stay between 0 and 255.
    /// </summary>
    protected void Encode(IDataStream stream, DiagnosticVersionCode version)
    {
      stream.WriteByte((byte)version);
    }

    protected void Decode(IDataStream stream, out DiagnosticVersionCode version)
    {
      version = (DiagnosticVersionCode)stream.ReadByte();
    }

    #endregion

    /// <summary>
    /// Turns a stream of byte chunks into decoded messages. Chunks are flattened, split at the
    /// frame delimiter, unescaped and decoded with the prototype protocol codec. Empty frames and
    /// frames that fail to decode are dropped without notice.
    /// </summary>
    public class ProtoMessageSource : Observable<Message>
    {
      public ProtoMessageSource(IObservable<IList<byte>> source)
      {
        var codec = new MessageCodec { MessageProtocol = MessageProtocolCode.HermesPrototype };
        var decoder = new ProtoFrameCodec();
        var bytes = source.Spread();
        var split = bytes.Split(decoder.Delimiter);
        split.SubscribeEx(frame =>
        {
          var encodedMessage = decoder.Decode(frame, unscape: true);
          if (encodedMessage.IsNullOrEmpty()) return;

          var result = codec.DecodeMessage(encodedMessage);
          if (result.Success) NotifyNext(result.Message);
        });
      }
    }

    private IList<byte> Obfuscate(IList<byte> input)
    {
      switch (frdVersion)
      {
        case DiagnosticVersionCode.v2014_06_28:
          return input.Obfuscated(1576u);
      }

      return input;
    }

    /// <summary>
    /// Session and Recordings start non-null. Application and Notes start null, which string
    /// concatenation in the decoders treats as empty.
    /// </summary>
    public DiagnosticData()
    {
      Session = new SessionInformation();
      Recordings = new List<SignalRecording>();
    }

    public List<SignalRecording> Recordings { get; protected set; }
    /// <summary>
    /// Encode writes the current time instead of this field; only DecodeFrd fills it.
    /// </summary>
    public DateTime CreationTimeUtc;
    public string Application; // Host app that produced this file
    public string Notes;
    public SessionInformation Session;

    public class SessionInformation : Encodable, IEncodable
    {
      public string Product;
      public string Board;
      public string Version;
      public string Build;
      public string Date;
      public string Repo;
      public string Application;
      public string ProductSerial;
      public string BoardSerial;

      public SessionInformation() { }

      /// <summary>
      /// A null session leaves every field null, which HasData reports as false.
      /// </summary>
      public SessionInformation(ISession session)
      {
        if (session != null)
        {
          Product = session.GetProductProperty(ProductPropertyName.Product);
          Board = session.GetProductProperty(ProductPropertyName.Board);
          Version = session.GetProductProperty(ProductPropertyName.Firmware);
          Build = session.GetProductProperty(ProductPropertyName.Build);
          Date = session.GetProductProperty(ProductPropertyName.BuildDate);
          Repo = session.GetProductProperty(ProductPropertyName.Repo);
          Application = session.GetProductProperty(ProductPropertyName.Application);
          ProductSerial = session.GetProductProperty(ProductPropertyName.Serial);
          BoardSerial = session.GetProductProperty(ProductPropertyName.BoardSerial);
        }
      }

      /// <summary>
      /// True when at least one field is neither null nor blank.
      /// </summary>
      public bool HasData
      {
        get
        {
          var properties = new List<string>();
          properties.Add(Product);
          properties.Add(Board);
          properties.Add(Version);
          properties.Add(Build);
          properties.Add(Date);
          properties.Add(Repo);
          properties.Add(Application);
          properties.Add(ProductSerial);
          properties.Add(BoardSerial);
          return properties.Any(str => str.IsNotNullOrBlank());
        }
      }

      /// <summary>
      /// These numbers are the tags stored in the data, so members must not be renumbered or
      /// reordered. Encode writes fields in a different order, which need not match.
      /// </summary>
      private enum Element
      {
        ProductSerial = 1,
        Product,
        Version,
        Board,
        Build,
        Date,
        Application,
        BoardSerial,
        Repo,
      };

      public void Encode(IDataStream stream)
      {
        Encode(stream, (byte)Element.Product, Product);
        Encode(stream, (byte)Element.Board, Board);
        Encode(stream, (byte)Element.Version, Version);
        Encode(stream, (byte)Element.Build, Build);
        Encode(stream, (byte)Element.Date, Date);
        Encode(stream, (byte)Element.Repo, Repo);
        Encode(stream, (byte)Element.Application, Application);
        Encode(stream, (byte)Element.ProductSerial, ProductSerial);
        Encode(stream, (byte)Element.BoardSerial, BoardSerial);
      }

      /// <summary>
      /// Reads tagged fields up to limit and matches them by tag. Unknown tags are skipped, and
      /// fields that are absent keep their current values.
      /// </summary>
      public void Decode(IDataStream stream, int limit)
      {
        Decode(stream, limit, (id, elementLimit) =>
        {
          switch ((Element)id)
          {
            case Element.Product: Decode(stream, elementLimit, ref Product); break;
            case Element.Board: Decode(stream, elementLimit, ref Board); break;
            case Element.Version: Decode(stream, elementLimit, ref Version); break;
            case Element.Build: Decode(stream, elementLimit, ref Build); break;
            case Element.Date: Decode(stream, elementLimit, ref Date); break;
            case Element.Repo: Decode(stream, elementLimit, ref Repo); break;
            case Element.Application: Decode(stream, elementLimit, ref Application); break;
            case Element.ProductSerial: Decode(stream, elementLimit, ref ProductSerial); break;
            case Element.BoardSerial: Decode(stream, elementLimit, ref BoardSerial); break;
            default: stream.Cursor = elementLimit; break;
          }
          Diagnostics.Assert(stream.Cursor == elementLimit);
        });
      }
    }

    /// <summary>
    /// Top-level element tags written into the block; their numeric values are part of the stored
    /// format.
    /// </summary>
    private enum ElementCode
    {
      Application = 1,
      Notes,
      Session,
      Recordings
    }

    public enum DiagnosticVersionCode
    {
      v2013_05_08 = 1,
      v2014_06_28,
    }

    /// <summary>
    /// Encode writes this first, and DecodeFrd compares it to tell this format from a prototype
    /// message stream.
    /// </summary>
    public static readonly byte[] Signature = "FRDM~DIAG".ToBytes();
    public static readonly DiagnosticVersionCode Version = DiagnosticVersionCode.v2014_06_28;
    private DiagnosticVersionCode frdVersion;
  }
}
