/*
 * Holds an opaque block of application bytes inside an encodable session structure. Encode writes
 * the bytes raw, with no length prefix. Decode therefore takes everything from the current cursor
 * up to the limit it is given.
 */
using System.Collections.Generic;
using FrameworkExtensions;

namespace IxsaLor.Session
{
    public class ApplicationStorage : IEncodable
    {
        public static readonly byte EncodingVersion = 1;


                                    public IList<byte> Data { get; set; }
                                    public bool HasData { get { return Data.HasElements(); } }


        public                      void Encode(IDataStream stream)
                                     {
                                        stream.WriteBytes(Data);
                                     }

        public                      void Decode(IDataStream stream, int limit)
                                     {
                                        // limit is an absolute stream position, not a byte count.
                                        // With the cursor at 10 and a limit of 50, this reads 40
                                        // bytes.
                                        Data = stream.ReadBytes(limit - stream.Cursor);
                                     }
    }
}
