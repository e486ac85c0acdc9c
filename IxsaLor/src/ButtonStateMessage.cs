/*
 * Carries a button event as one flag byte. Six booleans record which button (shoe, wireless,
 * power) and which kind of press (single, double, long). The ButtonType and ButtonPress properties
 * read and write these flags as enums. The private Flags property packs and unpacks them in a
 * fixed bit layout. Encode and Decode move that single byte through a codec byte stream.
 */
namespace IxsaLor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using FrameworkExtensions;

    // ButtonStateMessage (unsolicited; Server->Client):
    //
    // Client must have subscribed to button events or this message is ignored by the device.
    // This message is not forwarded to the phone.

    class ButtonStateMessage : Message
    {
        public        override MessageType           MessageType { get { return MessageType.ButtonState; } }

        public        RecordResponseCode             Response { get; set; }

        public        override int                   MinimumCodedLength { get { return 1; } }
        public        override int                   MaximumCodedLength { get { return 1; } }

        /// <summary>
        /// The button flags can be set at the same time; bits 0 to 2 of the coded byte carry them.
        /// </summary>
        public        bool                           IsPowerPressed { get; set; }
        public        bool                           IsWirelessPressed { get; set; }
        public        bool                           IsShoePressed { get; set; }

        /// <summary>
        /// The press-kind flags occupy bits 4 to 6 of the coded byte and, like the button flags,
        /// can all be true together.
        /// </summary>
        public        bool                           IsSinglePress { get; set; }
        public        bool                           IsDoublePress { get; set; }
        public        bool                           IsLongPress { get; set; }


        /// <summary>
        /// The getter resolves several set flags by priority: Power, then Wireless, otherwise Shoe.
        /// So a message with no flags set still reads as Shoe.
        /// </summary>
        public        ButtonType                     ButtonType
                      {
                          get
                          {
                              if (IsPowerPressed) return ButtonType.Power;
                              if (IsWirelessPressed) return ButtonType.Wireless;
                              return ButtonType.Shoe;
                          }
                          // The setter only sets the matching flag to true and never clears the
                          // others. Setting Wireless on a message whose Power flag is already set
                          // still reads back as Power.
                          set
                          {
                              switch(value)
                              {
                                  case ButtonType.Power: IsPowerPressed = true; break;
                                  case ButtonType.Wireless: IsWirelessPressed = true; break;
                                  default: IsShoePressed = true; break;
                              }
                          }
                      }

        /// <summary>
        /// The getter has the same priority scheme as ButtonType: Single, then Double, otherwise
        /// Long. An all-false message therefore reads as Long.
        /// </summary>
        public        ButtonPress                    ButtonPress
                      {
                          get
                          {
                              if (IsSinglePress) return ButtonPress.Single;
                              if (IsDoublePress) return ButtonPress.Double;
                              return ButtonPress.Long;
                          }
                          // Sets one press flag to true and leaves the other two as they are.
                          set
                          {
                              switch (value)
                              {
                                  case ButtonPress.Single: IsSinglePress = true; break;
                                  case ButtonPress.Double: IsDoublePress = true; break;
                                  default: IsLongPress = true; break;
                              }
                          }
                      }

        /// <summary>
        /// Lists every set flag, not only the prioritized one. Shoe plus a double press gives "Shoe
        /// (double)"; with no flags set it returns an empty string.
        /// </summary>
        public        override String ToString()
                      {
                          var sb = new StringBuilder();

                          if (IsPowerPressed)     sb.Append("Power ");
                          if (IsWirelessPressed)  sb.Append("Wireless ");
                          if (IsShoePressed)      sb.Append("Shoe ");

                          if (IsSinglePress)      sb.Append("(single)");
                          if (IsDoublePress)      sb.Append("(double)");
                          if (IsLongPress)        sb.Append("(long)");

                          return sb.ToString();
                      }

                      /// <summary>
                      /// Bit i of the byte maps to array index i. Bits 3 and 7 stay zero on encode.
                      /// Example: shoe plus double press sets bits 0 and 5, giving 0x21 (33).
                      /// </summary>
                      private byte Flags
                      {
                          get
                          {
                              var flags = new bool[8];

                              flags[0] = IsShoePressed;
                              flags[1] = IsWirelessPressed;
                              flags[2] = IsPowerPressed;
                              // bit 3 reserved
                              flags[4] = IsSinglePress;
                              flags[5] = IsDoublePress;
                              flags[6] = IsLongPress;
                              // bit 7 reserved

                              return (byte) flags.BoolsToFlags();
                          }
                          // Unpacks bits 0 to 7 in the same order the getter packs them. The two
                          // no-op lambdas throw away reserved bits 3 and 7, so they do not survive
                          // a decode/encode round trip.
                          set
                          {
                              ((int)value).FlagsToBools(
                                  b => IsShoePressed = b,
                                  b => IsWirelessPressed = b,
                                  b => IsPowerPressed = b,
                                  b => { },

                                  b => IsSinglePress = b,
                                  b => IsDoublePress = b,
                                  b => IsLongPress = b,
                                  b => { });
                          }
                      }

        /// <summary>
        /// Writes exactly one byte, matching the fixed coded length of 1.
        /// </summary>
        public        override IList<byte>           Encode(MessageCodec codec)
                      {
                          var byteStream = codec.CreateByteStream();

                          byteStream.WriteByte(Flags);

                          return byteStream.ToArray();
                      }

        /// <summary>
        /// Reading the byte overwrites all six flags at once. A null return means the decode
        /// reported no problem.
        /// </summary>
        public        override IProblem              Decode(IList<byte> buffer, MessageCodec codec)
                      {
                          var byteStream = codec.CreateByteStream(buffer);

                          Flags = byteStream.ReadByte();

                          return null;
                      }
    }
}
