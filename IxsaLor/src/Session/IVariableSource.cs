/*
 * Accepts variable definitions and hands out trackers, either all of them untyped or one typed by
 * byte id.
 */
using FrameworkExtensions;
using System;
using System.Collections.Generic;

namespace IxsaLor.Session
{
    public interface IVariableSource
    {
        void Define(VariableDefinition definition);

        IEnumerable<IVariableTracker> GetVariables();

        IVariableTracker<T> GetVariable<T>(Byte id);
    }
}
