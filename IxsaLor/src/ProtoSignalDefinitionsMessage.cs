/*
 * Holds a list of signal definitions. Encode writes each definition in list order into one codec
 * byte stream and returns its bytes. Decode reads definitions back from a buffer and appends them
 * to Signals without clearing it first. It stops at the first definition that reports a problem.
 */
using System;
using System.Collections.Generic;

using FrameworkExtensions;


namespace IxsaLor
  {
  public class ProtoSignalDefinitionsMessage : Message
    {
    public const int MaxSignals = 100;

    public List<ProtoSignalDefinition> Signals = new List<ProtoSignalDefinition>();


    public ProtoSignalDefinitionsMessage() { }


    public override MessageType MessageType => MessageType.ProtoSignalDefinitions;

    public override int MinimumCodedLength => ProtoSignalDefinition.MinimumCodedLength;

    /// <summary>
    /// The largest accepted payload is MaxSignals definitions, each at its maximum coded length.
    /// </summary>
    public override int MaximumCodedLength => ProtoSignalDefinition.MaximumCodedLength * MaxSignals;

    public override string ToString()
      {
      var buffer = new System.Text.StringBuilder();

      // The message's own fields come first, with continuation lines indented three spaces. Each
      // signal follows on its own line, indented further.
      buffer.Append ( Objects.Dump ( this, delimiter: Environment.NewLine + "   " ) );
      buffer.Append ( Environment.NewLine );

      foreach( var sig in Signals )
        {
        buffer.Append ( "   " + Objects.Dump ( sig, delimiter: Environment.NewLine + "      " ) );
        buffer.Append ( Environment.NewLine );
        }

      return buffer.ToString();
      }

    public override IList<byte> Encode ( MessageCodec codec )
      {
      var stream = codec.CreateByteStream();

      foreach ( var signal in Signals )
        signal.EncodeTo ( stream );

      return stream.ToArray();
      }

    public override IProblem Decode ( IList<byte> buffer, MessageCodec codec )
      {
      var stream = codec.CreateByteStream ( buffer );

      // Decoding stops once fewer bytes remain than the smallest definition; any such tail is
      // reported as leftover afterwards.
      while ( stream.RemainingBytes >= ProtoSignalDefinition.MinimumCodedLength )
        {
        var definition = new ProtoSignalDefinition();
        var problem = definition.DecodeFrom ( stream );

        // Definitions decoded before a failing one stay in Signals even when a problem is
        // returned.
        if ( problem == null )
          Signals.Add ( definition );
        else
          {
          // The full buffer is attached for diagnostics only when the problem is a Problem
          // instance; other IProblem types come back unchanged.
          if ( problem is Problem )
            ( problem as Problem ).DiagnosticBytes = buffer;

          return problem;
          }
        }

      if ( stream.RemainingBytes > 0 )
        {
        return new MessageProblem
          {
          Message = "Leftover bytes in buffer: " + stream.RemainingBytes,
          DiagnosticBytes = buffer
          };
        }

      // A null result means the whole buffer was consumed as complete definitions.
      return null;
      }
    }
  }
