/*
 * A resumable stopwatch built on System.Diagnostics.Stopwatch timestamps, with a frame count the
 * caller keeps up to date. Each Stop adds the running span to the stored ticks, so running 100
 * ticks, stopping, then running 50 more gives ElapsedTicks of 150. Reset clears that total, and
 * Restart also begins a new run. Divide by TicksPerSecond to get seconds.
 */
#region Using Directives

using System;

#endregion

namespace WindowsExtensions
{
	// stopwatch
	public class Stopwatch
	{
		#region Methods

		public void Start ()
		{
			this.startTime = GetTimestamp ();
			this.isRunning = true;
		}

		public void Stop ()
		{
			if (this.isRunning)
			{
				this.prevousTicks += this.CurrentTicks;
				this.isRunning = false;
			}
		}

		public void Reset ()
		{
			this.prevousTicks = 0;
			this.frameCount = 0;
			this.isRunning = false;
		}

		public void Restart ()
		{
			this.startTime = GetTimestamp ();
			this.prevousTicks = 0;
			this.frameCount = 0;
			this.isRunning = true;
		}

		#endregion

		#region Properties

		public Int64 StartTime
		{
			get
			{
				return this.startTime;
			}
		}

		public Int64 FrameCount
		{
			get
			{
				return this.frameCount;
			}

			set
			{
				this.frameCount = value;
			}
		}

		public Int64 ElapsedTicks
		{
			get
			{
				return this.prevousTicks + this.CurrentTicks;
			}
		}

		#endregion

		#region Methods

		public static Int64 GetTimestamp ()
		{
			return System.Diagnostics.Stopwatch.GetTimestamp ();
		}

		#endregion

		#region Properties

		public static Int64 TicksPerSecond
		{
			get
			{
				return System.Diagnostics.Stopwatch.Frequency;
			}
		}

		/// <summary>
		/// Counts ticks of the current run only, and is zero while stopped.
		/// </summary>
		Int64 CurrentTicks
		{
			get
			{
				if (this.isRunning)
					return Stopwatch.GetTimestamp () - this.startTime;

				return 0;
			}
		}

		#endregion

		#region Fields

		bool isRunning;
		Int64 startTime;
		Int64 prevousTicks;
		Int64 frameCount;

		#endregion
	}
}
