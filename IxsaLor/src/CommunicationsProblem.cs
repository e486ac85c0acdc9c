using System.Linq;
using FrameworkExtensions;

namespace IxsaLor
{
   /// <summary>
   /// Superclass of low level errors. It can be obtained from within <see cref="ConnectionErrors"/> types
   /// produced when <see cref="ConnectionState"/> is <see cref="ConnectionState.Error"/>.
   /// </summary>
   public class CommunicationsProblem : Problem
   {
      /// <summary>
      /// Logger prints problems of this type on the console unless they come from a block channel.
      /// </summary>
      public CommunicationsProblem() { }
   }
}
