/*
 * Exposes one event raised with a button type and its press.
 */
using FrameworkExtensions;
using System;

namespace IxsaLor
{
    public interface IButtonSource
    {
        event Action<ButtonType, ButtonPress> ButtonEvent;
    }
}
