/*
 * Pairs a period value with a list of signal descriptions.
 */
using System.Collections.Generic;
using FrameworkExtensions;

namespace IxsaLor.Session
{
   public class SignalStreamStatus
   {
      public ushort Period { get; set; }

      public IList<SignalInfo> Signals { get; set; }
   }
}
