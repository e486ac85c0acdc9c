/*
 * Enumerates twelve serial speeds; each member's integer value equals the number in its name, so
 * (int)Baud009600 is 9600.
 */
namespace WindowsExtensions {
    public enum SerialBaudRate {
        Baud001200 = 1200,
        Baud002400 = 2400,
        Baud004800 = 4800,
        Baud009600 = 9600,
        Baud014400 = 14400,
        Baud019200 = 19200,
        Baud038400 = 38400,
        Baud057600 = 57600,
        Baud115200 = 115200,
        Baud230400 = 230400,
        Baud460800 = 460800,
        Baud921600 = 921600
    }
}
