/*
 * Carries one or more subscription replies. Each reply is coded back to back as a 16-bit period, a
 * one-byte variable id, and a value encoded by the matching Variable subclass. To decode a value,
 * the codec's variable definition for the id picks the concrete Variable type. Decoding stops at
 * the first unknown id, unsupported type, or value problem.
 */
namespace IxsaLor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using FrameworkExtensions;

    // Response to SubscribeRequest per protocol specification with some changes...
    //
    // The specification suggests that this class only describe one subscription response,
    // but here the class is generalized to have a list of subscriptions. This allows
    // the same class to deal with single- and batch-responses.
    class SubscribeResponse
    {
              /// <summary>
              /// Written to the wire as an unsigned 16-bit value, ahead of Id.
              /// </summary>
              public  ushort                          Period { get; set; }
              public  byte                            Id { get; set; }
              public  Variable                        Value { get; set; }

              /// <summary>
              /// Shows the decoded object only, or null when no value has been attached.
              /// </summary>
              public  override String                 ToString()
                      {
                          return "Id={0} Per={1} Val={2}".Using(Id, Period, Value == null ? null : Value.Object);
                      }
    }

    class VariableSubscribeResponseMessage : Message
    {
        public        VariableSubscribeResponseMessage()
                      {
                          Responses = new List<SubscribeResponse>();
                      }

        public        override MessageType              MessageType { get { return MessageType.VariableSubscribeResponse; } }

        public        override bool                     IsResponse { get { return true; } }

        /// <summary>
        /// A single reply counts as non-batch; two or more make it a batch.
        /// </summary>
        public                bool                      IsBatch { get { return Responses.Count > 1; } }

        public                List<SubscribeResponse>   Responses { get; set; }
                      // Used by application for decoding (Add)
                      public SubscribeResponse          Response { set { Responses.Add(value); } }

        public        override int                      MinimumCodedLength { get { return 3; } }
        /// <summary>
        /// Gives (3 + 7) * 10 = 100 bytes.
        /// </summary>
        public        override int                      MaximumCodedLength { get { return ((MinimumCodedLength+7)*10); } }

        public        override IList<byte>              Encode(MessageCodec codec)
                      {
                          // Encoding needs at least one response, and each must have a Value or
                          // this throws.
                          Diagnostics.Assert(Responses.HasElements());

                          var buffer = codec.CreateByteStream();

                          foreach (var response in Responses)
                          {
                              if (response.Value == null)
                                  throw new Exception("Value property is not set");

                              buffer.WriteUShort(response.Period);
                              buffer.WriteByte(response.Id);
                              // The value's length and format come from the Variable subclass,
                              // which is why Decode must rebuild the same subclass from the id.
                              response.Value.EncodeValueTo(buffer);
                          }

                          return buffer.ToArray();
                      }

        public        override IProblem                 Decode(IList<byte> buffer, MessageCodec codec)
                      {
                          var stream = codec.CreateByteStream(buffer);

                          // Clearing first stops a second Decode from adding to earlier results.
                          Responses.Clear();

                          // Reads entries until the buffer is used up; a decode that fails partway
                          // leaves the earlier entries in Responses.
                          while (stream.RemainingBytes > 0)
                          {
                              var response = new SubscribeResponse() { Period = stream.ReadUShort(), Id = stream.ReadByte() };

                              // Without a definition for the id, the width of the value that
                              // follows cannot be known, so decoding stops here.
                              var vd = codec.GetVariableDefinition(response.Id);
                              if (vd == null) return new MessageProblem() { Message = "Unknown variable id" };

                          switch (vd.Type)
                          {
                              case VariableTypeCode.Integer: response.Value = new IntegerVariable(vd); break;
                              case VariableTypeCode.String: response.Value = new StringVariable(vd); break;
                              // Only Timestamp7 is mapped among time types; any other type code
                              // returns a problem.
                              case VariableTypeCode.Timestamp7: response.Value = new TimeVariable(vd); break;
                              case VariableTypeCode.Boolean: response.Value = new BooleanVariable(vd); break;
                              default: return new MessageProblem() { Message = "Unsupported variable type" };
                          }

                              if (response.Value != null)
                              {
                                  var problem = response.Value.DecodeValueFrom(stream);
                                  if (problem != null) return problem;
                              }
                              else
                                  return new MessageProblem() { Message = "Unable to decode variable" };

                          Responses.Add(response);
                      }
                          return null;
                      }
    }
}
