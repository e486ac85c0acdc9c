/*
 * Names five error kinds with implicit values 0 (General) through 4 (Write).
 */
namespace WindowsExtensions
{
    public enum SerialPortError
    {
        General,
        Open,
        Close,
        Read,
        Write
    }
    
}
