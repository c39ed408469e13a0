// Stands in for Yaulw's SingleThreadTimer (namespace Yaulw.Thread): a repeating timer whose handler never
// runs twice at once; the next interval starts when the handler returns.
using System;
using System.Threading;

namespace Yaulw.Thread
{
	public class SingleThreadTimer
	{
		public class STElapsedEventArgs : EventArgs
		{
			public readonly DateTime SignalTime;

			public STElapsedEventArgs(DateTime signalTime)
			{
				SignalTime = signalTime;
			}
		}

		public delegate void STElapsedEventHandler(object sender, STElapsedEventArgs e);

		readonly STElapsedEventHandler Handler;
		readonly uint IntervalMs;
		readonly Timer Timer;
		bool Stopped;

		public SingleThreadTimer(STElapsedEventHandler handler, uint intervalMs, bool start)
		{
			Handler = handler;
			IntervalMs = intervalMs;
			Timer = new Timer(Elapsed, null, start ? (long)intervalMs : Timeout.Infinite, Timeout.Infinite);
		}

		void Elapsed(object state)
		{
			try
			{
				Handler(this, new STElapsedEventArgs(DateTime.Now));
			}
			finally
			{
				lock (Timer)
				{
					if (!Stopped)
						Timer.Change((long)IntervalMs, Timeout.Infinite);
				}
			}
		}

		public void Stop()
		{
			lock (Timer)
			{
				Stopped = true;
				Timer.Dispose();
			}
		}
	}
}
