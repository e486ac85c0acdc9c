/*
 * Carries a loaded file's name, an info string and its bytes, all freely settable.
 */
using System.Collections.Generic;

namespace IxsaLor.Session
{
    public class LoadFileResult
    {
        public string Name { get; set; }
        public string Info { get; set; }
        public IList<byte> Data { get; set; }
    }
}
