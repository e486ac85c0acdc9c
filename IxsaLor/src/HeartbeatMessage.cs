/*
 * Defines the heartbeat message, which carries no payload and only reports its message type.
 */
using FrameworkExtensions;


namespace IxsaLor
  {
  // HEARTBEAT - 0B
  // -------------

  class HeartbeatMessage : EmptyMessage
    {
    public override MessageType MessageType => MessageType.Heartbeat;
    }
  }
