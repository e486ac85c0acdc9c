/*
 * An exception type that carries only a message and no extra data.
 */
using System;

namespace FrameworkExtensions
{
    public class DeviceException : Exception
    {
        public DeviceException(string message) : base(message) { }
    }
}
