/*
 * Sends text commands, returning a Boolean, and raises an event with response strings.
 */
using System;

using FrameworkExtensions;

namespace IxsaLor.Session
{
    public interface IConsole
    {
        Boolean Send(String command);

        event Action<String> ResponseReceived;
    }
}
