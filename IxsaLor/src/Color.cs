using System;

namespace IxsaLor
{
   /// <summary>
   /// A structure definition of colors.
   /// </summary>
   public struct Color
   {
      /// <summary>
      /// Gets or sets the value of the alpha channel.
      /// </summary>
      public Byte A;

      /// <summary>
      /// Gets or sets the value of the red channel. This channel is also used for the gray scale.
      /// </summary>
      public Byte R;

      /// <summary>
      /// Gets or sets the value of the green channel.
      /// </summary>
      public Byte G;

      /// <summary>
      /// Gets or sets the value of the blue channel.
      /// </summary>
      public Byte B;

      /// <summary>
      /// Creates a color object from unsigned byte representations of alpha, red, green and blue channels.
      /// </summary>
      /// <param name="a">Alpha channel value.</param>
      /// <param name="r">Red channel value.</param>
      /// <param name="g">Green channel value.</param>
      /// <param name="b">Blue channel value.</param>
      public Color(Byte a,
                   Byte r,
                   Byte g,
                   Byte b)
      {
         A = a;
         R = r;
         G = g;
         B = b;
      }

      /// <summary>
      /// Creates a color object from unsigned byte representations of red, green and blue channels.
      /// The alpha channel is filled with a value of 255.
      /// </summary>
      /// <param name="r">Red channel value.</param>
      /// <param name="g">Green channel value.</param>
      /// <param name="b">Blue channel value.</param>
      public Color(Byte r,
                   Byte g,
                   Byte b)
      {
         A = 255;
         R = r;
         G = g;
         B = b;
      }

      /// <summary>
      /// Creates a color object from unsigned byte representations of a single channel,
      /// repeated for red, green and blue channels. The alpha channel is filled with a
      /// value of 255.
      /// </summary>
      /// <param name="v">Value used for the red, green and blue channels.</param>
      public Color(Byte v)
      {
         A = 255;
         R = v;
         G = v;
         B = v;
      }

      /// <summary>
      /// Call this before assigning colours to a new plot so that the cycle starts again at Black.
      /// </summary>
      public static void ResetColors() { colorIndex = 0; }
      /// <summary>
      /// Known signal labels are matched without regard to case and always get the same colour; any
      /// other label takes the next colour in the cycle.
      /// </summary>
      public static Color StandardColor(string label)
      {
         // A null label throws here.
         label = label.ToLower();
         if (label == "angle") return Teal;
         else if (label == "rate") return Olive;
         else if (label == "angle rate") return Olive;
         else if (label.StartsWith("moment")) return Black;
         else if (label.StartsWith("load")) return Gray;
         else if (label == "pressure a") return Red;
         else if (label == "pressure b") return Green;
         else if (label == "state") return Purple;
         else if (label == "accel x") return LightRed;
         else if (label == "accel y") return LightGreen;
         else if (label == "accel z") return LightBlue;
         else if (label == "gyro x") return DarkRed;
         else if (label == "gyro y") return DarkGreen;
         else if (label == "gyro z") return DarkBlue;
         else if (label == "sine") return Black;
         else if (label == "incline") return Aqua;
         else return GetNextColor();
      }

      /// <summary>
      /// Cycles through the Colors array and wraps to the start after the last entry. The shared
      /// index has no lock, so concurrent callers can get the same colour.
      /// </summary>
      public static Color GetNextColor()
      {
         if (colorIndex >= Colors.Length) colorIndex = 0;
         return Colors[colorIndex++];
      }

      private static Int32 colorIndex = 0;

      public static readonly Color // No alpha values used
         Black = new Color(0, 0, 0),
         Silver = new Color(192, 192, 192),
         Gray = new Color(128, 128, 128),
         White = new Color(255, 255, 255),
         Maroon = new Color(128, 0, 0),
         Red = new Color(255, 0, 0),
         Purple = new Color(128, 0, 128),
         Fuchsia = new Color(255, 0, 255),
         LightRed = new Color(255, 128, 128),
         DarkRed = new Color(119, 0, 25),
         Green = new Color(0, 255, 0),
         Lime = new Color(119, 221, 102),
         Olive = new Color(128, 128, 0),
         Yellow = new Color(255, 255, 0),
         LightGreen = new Color(128, 255, 128),
         DarkGreen = new Color(0, 68, 0),
         Navy = new Color(0, 0, 128),
         Blue = new Color(0, 0, 255),
         Teal = new Color(0, 128, 128),
         Aqua = new Color(0, 255, 255),
         LightBlue = new Color(128, 128, 255),
         DarkBlue = new Color(0, 0, 128),
         Brown = new Color(165, 42, 42),
         Gold = new Color(255, 215, 0),
         Turquoise = new Color(64, 224, 208),
         Orange = new Color(255, 165, 0),
         DarkOrange = new Color(170, 85, 0),
         FreedomRed = new Color(196, 32, 50);

      /// <summary>
      /// Declared after the colour fields, so static initialisation fills this array with the
      /// colour values rather than defaults; moving it above them would make every entry black with
      /// zero alpha.
      /// </summary>
      private static Color[] Colors = new Color[] { Black, Red, Green, Blue, Gray, Purple, Orange, Lime, Brown, Teal, Fuchsia, Aqua, Silver, Navy, Olive, Gold,
         Maroon, DarkBlue, DarkGreen, DarkRed, DarkOrange, LightRed, LightGreen, LightBlue };
   }
}
