/*
 * Declares a Bluetooth device class enumeration whose single member, Uncategorized, is zero.
 */
namespace Platform.Windows
{
    public enum BluetoothDeviceClass
    {
        Uncategorized = 0,
    }
}
