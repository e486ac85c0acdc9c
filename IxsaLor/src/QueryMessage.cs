/*
 * Implements a query message whose payload is a list of query code bytes, held in the inherited
 * buffer. A response is expected, and its type is known, only when the list holds exactly one code
 * and that code is ProductSummary, SignalRecordStatus or SignalRecordInformation. Setting
 * QueryCode replaces the list with that single code.
 */
using System;
using System.Collections.Generic;

using FrameworkExtensions;


namespace IxsaLor
  {
  internal class QueryMessage : BufferMessage
    {
    public override MessageType MessageType
      {
      get
        {
        return MessageType.Query;
        }
      }


    internal override bool RequiresResponse
      {
      get
        {
        if (!QueryCodes.HasElements())
          return false;

        // Several codes in one query never expect a reply, even if each code would on its own.
        if (QueryCodes.Count > 1)
          return false;

        // QueryCode reads buffer[0], which exists here because the count is exactly one.
        switch ((QueryCode)QueryCode)
          {
          case IxsaLor.QueryCode.ProductSummary:
          case IxsaLor.QueryCode.SignalRecordStatus:
          case IxsaLor.QueryCode.SignalRecordInformation:

            return true;

          default:

            return false;
          }
        }
      }


    public override MessageType ResponseType
      {
      get
        {
        if (!QueryCodes.HasElements())
          return MessageType.INVALID;

        if (QueryCodes.Count > 1)
          return MessageType.INVALID;

        switch ((QueryCode)QueryCode)
          {
          case IxsaLor.QueryCode.ProductSummary:

            return MessageType.ProductSummary;

          case IxsaLor.QueryCode.SignalRecordInformation:

            return MessageType.SignalRecordInformation;

          case IxsaLor.QueryCode.SignalRecordStatus:

            return MessageType.SignalRecordStatus;

          // Any other single code has no matching response type, just as RequiresResponse returns
          // false for it.
          default:

            return MessageType.INVALID;
          }
        }
      }


    public override int MinimumCodedLength
      {
      get
        {
        return 1;
        }
      }


    public override int MaximumCodedLength
      {
      get
        {
        // 0xff allows up to 255 code bytes in one message.
        return 0xff;
        }
      }


    public IList<byte> QueryCodes
      {
      get
        {
        return buffer;
        }
      set
        {
        buffer = value;
        }
      }


    public byte QueryCode
      {
      get
        {
        if (buffer.HasElements())
          return buffer[0];

        // With no codes present there is no first code to return, so reading throws instead of
        // giving a default.
        throw new InvalidOperationException("Message has not been decoded");
        }

      set
        {
        // Any earlier multi-code list is replaced.
        QueryCodes = new byte[]{ value };
        }
      }
    }
  }
