/*
 * Runs the IxsaLor channel against simulated TestDevice instances with different stream encodings.
 * A Stream1 device is detected and echoes a console message, a Hermes gen3 device is reported as a
 * problem and left idle, and a Plie device is detected again on each new connection. Link wraps a
 * device so a test can wait until it is operational, send messages, and take back the messages and
 * problems it receives.
 */
using System;
using System.Collections.Concurrent;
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

				// The device answers "echo hello" with "hello", which shows that blocks travel in
				// both directions.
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
				// Detection runs asynchronously, so the problem is awaited for up to 10000 ms.
				Assert.True(link.Problems.TryTake(out problem, 10000));
				Assert.Equal("Hermes gen3 firmware is no longer supported", problem.Message);
				Assert.Equal(ChannelState.Idle, link.Channel.ChannelState);
				// Once the device is refused, the channel stays idle and SendAsync gives false.
				Assert.False(link.Channel.SendAsync(new byte[] { 1 }).Result);
			}
		}

		[Fact]
		public void LegacyDetectionStartsOverFromTheGreetingOnEachConnection()
		{
			// The simulated Plie greeting is no Freedom line, so each connection runs every stage.
			var found = new BlockingCollection<StreamEncodingCode>();
			var logs = new BlockingCollection<string>();
			using (var device = TestDevice.Fresh(StreamEncodingCode.Plie))
			using (var detector = new StreamEncodingDetector(device, TimeSpan.FromMilliseconds(250), false, true))
			{
				detector.Detected += found.Add;
				detector.LogMessage += logs.Add;
				StreamEncodingCode first, second;
				device.ConnectAsync().Wait();
				Assert.True(found.TryTake(out first, 5000));
				// After the reconnect, detection must run again and give the same result and the
				// same log line, so nothing from the first connection is reused.
				device.DisconnectAsync().Wait();
				device.ConnectAsync().Wait();
				Assert.True(found.TryTake(out second, 5000));
				Assert.Equal(first, second);
				Assert.Equal(new[] { "No preamble detected", "No preamble detected" }, logs);
			}
		}
	}
}
