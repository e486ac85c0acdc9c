using System;
using System.Collections.Generic;
using System.Linq;
using FrameworkExtensions;
using IxsaLor;
using Xunit;

namespace Tests.IxsaLor
{
	public class ChannelTests
	{
		[Fact]
		public void Stream1DeviceIsDetectedAndCarriesBlocksBothWays()
		{
			using (var link = new Link(TestDevice.Fresh(StreamEncodingCode.Stream1)))
			{
				Assert.True(link.WaitOperational());
				Assert.Equal(StreamEncodingCode.Stream1, link.Channel.StreamEncoding);

				link.Send(new ConsoleMessage { Content = "echo hello" });
				Assert.Equal("hello", link.Next<ConsoleMessage>().Content);
			}
		}

		[Fact]
		public void HermesGen3DeviceIsDetectedAndRefused()
		{
			using (var link = new Link(TestDevice.Fresh(StreamEncodingCode.HermesGen3)))
			{
				IProblem problem;
				Assert.True(link.Problems.TryTake(out problem, 3000));
				Assert.Equal("Hermes gen3 firmware is no longer supported", problem.Message);
				Assert.Equal(ChannelState.Idle, link.Channel.ChannelState);
				Assert.False(link.Channel.SendAsync(new byte[] { 1 }).Result);
			}
		}
	}
}
