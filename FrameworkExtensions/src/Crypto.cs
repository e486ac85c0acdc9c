/*
 * Computes a SHA-256 digest by handing the data to the platform services.
 */
namespace FrameworkExtensions
{
    public static class Crypto
    {
        public static byte[] ComputeSha256(byte[] data)
        {
            return Platform.Services.ComputeSha256(data);
        }
    }
}
