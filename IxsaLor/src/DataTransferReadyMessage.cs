/*
 * High-frequency message with no payload that says the peer is ready for transfer data.
 */
namespace IxsaLor
{
  class DataTransferReadyMessage : EmptyMessage
  {
    public override MessageType MessageType { get { return MessageType.DataTransferReady; } }
    public override bool IsHighFrequency { get { return true; } }
  }
}
