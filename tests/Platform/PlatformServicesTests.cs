/*
 * Checks platform services through their public calls: local storage for both store types, named
 * background threads, a timer that does not overlap, SHA-256, property-change firing and a modal
 * message box. The constructor calls TestPlatform.Ensure before each test. The storage test uses a
 * GUID-based name, so a store left by an earlier run cannot affect it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using FrameworkExtensions;
using Xunit;

namespace Tests.Platform
{
	public class PlatformServicesTests
	{
		public PlatformServicesTests()
		{
			TestPlatform.Ensure();
		}

		// Both kinds of store: Cache, and System as IxsaLor's SimulatedDevice uses.
		[Theory]
		[InlineData(StorageType.Cache)]
		[InlineData(StorageType.System)]
		public void LocalStorageRoundTrip(StorageType type)
		{
			// A fresh GUID-based name cannot match an existing store, so Has must start false.
			var name = "PlatformTest-" + Guid.NewGuid().ToString("N");
			Assert.False(LocalStorage.Has(type, name));
			// The test expects Get on a missing store to give an empty array when its last
			// argument is true, and null when it is false (checked below, after deletion).
			Assert.Empty(LocalStorage.Get(type, name, true));

			LocalStorage.Set(type, name, new byte[] { 1, 2, 250 }, true);
			Assert.True(LocalStorage.Has(type, name));
			// 250 checks that a byte above 127 comes back unchanged.
			Assert.Equal(new byte[] { 1, 2, 250 }, LocalStorage.Get(type, name, false));

			// Null data deletes the store.
			LocalStorage.Set(type, name, null, false);
			Assert.False(LocalStorage.Has(type, name));
			Assert.Null(LocalStorage.Get(type, name, false));
		}

		[Fact]
		public void StartThreadRunsNamedBackgroundThread()
		{
			string name = null;
			bool background = false;
			// The name and background flag are checked only after this event shows that the thread
			// body has run.
			var ran = new ManualResetEventSlim();
			Threads.Start("PlatformTestThread", () =>
			{
				name = Thread.CurrentThread.Name;
				background = Thread.CurrentThread.IsBackground;
				ran.Set();
			});

			Assert.True(ran.Wait(TimeSpan.FromSeconds(5)));
			Assert.Equal("PlatformTestThread", name);
			Assert.True(background);
		}

		// The timer is not overlapped, so each tick is rescheduled after its handler; it stops when
		// disabled.
		[Fact]
		public void TimerFiresRepeatedlyUntilDisabled()
		{
			int ticks = 0;
			var timer = Threads.CreateTimer();
			timer.Period = TimeSpan.FromMilliseconds(20);
			timer.Elapsed = () => Interlocked.Increment(ref ticks);
			timer.IsEnabled = true;

			// At a 20 ms period, three ticks should arrive well within 5 seconds.
			Assert.True(Time.WaitFor(() => ticks >= 3, TimeSpan.FromSeconds(5)));
			timer.IsEnabled = false;
			// The first sleep lets a tick already in progress finish before the count is taken.
			// The second sleep spans ten periods, so any tick after disabling would change the
			// count.
			Thread.Sleep(100);
			var stopped = ticks;
			Thread.Sleep(200);
			Assert.Equal(stopped, ticks);
		}

		[Fact]
		public void ComputeSha256MatchesTheStandardHash()
		{
			var data = System.Text.Encoding.ASCII.GetBytes("abc");
			var hash = Crypto.ComputeSha256(data);

			Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
				string.Concat(hash.Select(b => b.ToString("x2"))));
		}

		class Named : INotifyPropertyChanged
		{
			public event PropertyChangedEventHandler PropertyChanged;
			int level;

			// Fire with no name takes it from the setter that called it.
			public int Level
			{
				get { return level; }
				set { PropertyChanged.Fire(this, () => level = value); }
			}
		}

		[Fact]
		public void PropertyChangedFireNamesTheCallingSetter()
		{
			var named = new Named();
			string raised = null;
			named.PropertyChanged += (s, e) => raised = e.PropertyName;

			named.Level = 3;

			Assert.Equal("Level", raised);
			Assert.Equal(3, named.Level);
		}

		// The box's OK is pressed from its own thread, so nothing is left open.
		[Theory]
		[InlineData("OK", new string[0], "OK")]
		[InlineData("Cancel", new[] { "OK" }, "OK")]
		[InlineData("Cancel", new[] { "Yes", "No" }, "Cancel")]
		public void ModalUserMessageAnswersWithTheButtonPressed(string cancel, string[] options, string expected)
		{
			string answer = null;
			// Press returns false if the box stayed open. Its third case shows that with options
			// that lack OK, pressing OK answers with the cancel text.
			Assert.True(TestPlatform.Press("OK", () => UserInterface.ModalUserMessage(a => answer = a, "Title", "Message", cancel, options)), "The message box was not closed");
			Assert.Equal(expected, answer);
		}
	}
}
