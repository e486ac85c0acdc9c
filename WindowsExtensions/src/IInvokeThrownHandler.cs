/*
 * Declares one callback method that receives an Exception object.
 */
using System;

namespace WindowsExtensions
{
    public interface IInvokeThrownHandler
    {
        void OnInvokeThrown(Exception e);
    }
}
