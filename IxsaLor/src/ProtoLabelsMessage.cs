/*
 * Encodes a list of labels as consecutive terminated strings and decodes them back, rejecting any
 * label that is not all printable. Encode throws on a null label and writes nothing for a null
 * list. The coded length is capped at 100 labels of 64 bytes, 6400 in all.
 */
using System;
using System.Collections.Generic;

using FrameworkExtensions;


namespace IxsaLor
  {
  // PROTOTYPE LABELS - 0-6400B
  // ----------------

  public class ProtoLabelsMessage : Message
    {
    const int MaximumLabelLength = 64;

    const int MaximumLabelCount =   100;

    public ProtoLabelsMessage()
      {
      this.Labels = new List<string>();
      }

    public override MessageType MessageType => MessageType.ProtoLabels;

    public override int MinimumCodedLength => 0;

    public override int MaximumCodedLength => MaximumLabelLength * MaximumLabelCount;

    public IList<string> Labels { get; set; }

    public override IList<byte> Encode ( MessageCodec codec )
      {
      var stream = codec.CreateByteStream();

      if ( Labels != null )
        {
        foreach ( var label in Labels )
          {
          if ( label == null )
            throw new InvalidOperationException();

          stream.WriteTerminatedString ( label );
          }
        }

      return stream.ToArray();
      }

    public override IProblem Decode ( IList<byte> buffer, MessageCodec codec )
      {
      var stream = codec.CreateByteStream ( buffer );

      while ( stream.RemainingBytes > 0 )
        {
        // Each label is read with a limit of 64.
        var label = stream.ReadTerminatedString ( MaximumLabelLength );
        
        if ( !label.HasAllPrintable ( false ) )
          {
          return new MessageProblem
            {
            Message = "Invalid label string",
            DiagnosticBytes = buffer
            };
          }

        // Decode appends to Labels without clearing it, so labels already in the list stay ahead
        // of the decoded ones.
        Labels.Add ( label );
        }

      return null;
      }
    }
  }
