// Stands in for Yaulw's TStarter (namespace Yaulw.Thread): starts a named thread whose exceptions are
// caught and traced, so they cannot end the process.
using System;
using System.Diagnostics;
using System.Threading;

namespace Yaulw.Thread
{
	public static class TStarter
	{
		public delegate void ParameterizedThreadMethod(object parameter);

		public static void StartParameterizedThread(ParameterizedThreadMethod method, object parameter, string threadName, ApartmentState apartmentState, bool isBackground, ThreadPriority priority)
		{
			System.Threading.Thread thread = new System.Threading.Thread(p =>
			{
				try
				{
					method(p);
				}
				catch (Exception e)
				{
					Trace.TraceError("Thread '{0}' failed: {1}", threadName, e);
				}
			});
			thread.Name = threadName;
			thread.SetApartmentState(apartmentState);
			thread.IsBackground = isBackground;
			thread.Priority = priority;
			thread.Start(parameter);
		}
	}
}
