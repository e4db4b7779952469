/*
 * Polls once a second on the UI dispatcher for any of three named game processes. It sends a
 * DayzProcessStateChangedMessage through the messenger only when the running state flips, and
 * DayzRunning returns the last polled state.
 */
using System;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.Messages;

namespace DraneLix.Services.Dayz;

public class DayzProcessMonitor : IDayzProcessMonitor, IDisposable
{
	private readonly IMessenger _messenger;
	private DispatcherTimer? _dayZRunningTimer;
	private bool _isDayZRunning;
	private bool _isStarted;

	public DayzProcessMonitor(IMessenger messenger)
	{
		_messenger = messenger;
	}

	public void StartDayZRunningMonitor()
	{
		if (_isStarted)
		{
			return;
		}
		try
		{
			// The cached state starts false, so this first check sends a message right away if a
			// process is already running and sends none otherwise.
			UpdateDayZRunningState();
			// A DispatcherTimer ticks on the dispatcher of the thread that creates it, so this
			// must be called on the UI thread.
			_dayZRunningTimer = new DispatcherTimer(DispatcherPriority.Background)
			{
				Interval = TimeSpan.FromSeconds(1.0)
			};
			_dayZRunningTimer.Tick += delegate
			{
				UpdateDayZRunningState();
			};
			_dayZRunningTimer.Start();
			// The flag is set only after the timer starts, so after a swallowed failure a later
			// call tries again.
			_isStarted = true;
		}
		catch
		{
		}
	}

	public bool DayzRunning()
	{
		return _isDayZRunning;
	}

	private void UpdateDayZRunningState()
	{
		bool flag = IsDayZProcessRunning();
		if (_isDayZRunning != flag)
		{
			_isDayZRunning = flag;
			_messenger.Send(new DayzProcessStateChangedMessage(_isDayZRunning));
		}
	}

	private static bool IsDayZProcessRunning()
	{
		// The || operator stops at the first name that is found.
		return IsAnyProcessRunning("DayZ_x64") || IsAnyProcessRunning("DayZ_BE") || IsAnyProcessRunning("DayZDiag_x64");
	}

	public void Dispose()
	{
		_dayZRunningTimer?.Stop();
		_dayZRunningTimer = null;
	}

	private static bool IsAnyProcessRunning(string processName)
	{
		try
		{
			System.Diagnostics.Process[] processesByName = System.Diagnostics.Process.GetProcessesByName(processName);
			try
			{
				// The finally block disposes each returned Process after the count is read. If the
				// lookup throws, the process counts as not running.
				return processesByName.Length != 0;
			}
			finally
			{
				System.Diagnostics.Process[] array = processesByName;
				foreach (System.Diagnostics.Process process in array)
				{
					try
					{
						process.Dispose();
					}
					catch
					{
					}
				}
			}
		}
		catch
		{
			return false;
		}
	}
}
