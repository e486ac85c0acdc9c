/*
 * Defines two message kinds that share the SignalRecordSettingsMessage body. The request names the
 * settings response as its reply type, and the response marks itself as a response.
 */
using FrameworkExtensions;


namespace IxsaLor
  {
  internal class SignalRecordSettingsResponseMessage : SignalRecordSettingsMessage
    {
    public override MessageType MessageType
      {
      get
        {
        return MessageType.SignalRecordSettingsResponse;
        }
      }


    public override bool IsResponse
      {
      get
        {
        return true;
        }
      }
    }


  internal class SignalRecordSettingsRequestMessage : SignalRecordSettingsMessage
    {
    public override MessageType MessageType
      {
      get
        {
        return MessageType.SignalRecordSettingsRequest;
        }
      }


    /// <summary>
    /// The reply to this request is the response class above.
    /// </summary>
    public override MessageType ResponseType
      {
      get
        {
        return MessageType.SignalRecordSettingsResponse;
        }
      }
    }
  }
