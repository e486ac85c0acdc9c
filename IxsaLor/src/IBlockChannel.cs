/*
 * Describes a byte-block channel: blocks go out through SendAsync, which yields a Boolean, blocks
 * reach IObservable subscribers, and ChannelState is exposed both directly and as a Property.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

using FrameworkExtensions;

namespace IxsaLor
{
    public interface IBlockChannel : IObservable<IList<Byte>>, INotifyPropertyChanged, IDisposable
    {
        ChannelState ChannelState { get; }

        Property<ChannelState> ChannelStateProperty { get; }

        event Action<IList<Byte>> SendSpy;

        Task<bool> SendAsync(IList<Byte> block);
    }
}
