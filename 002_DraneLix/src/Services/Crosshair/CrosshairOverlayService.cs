/*
 * Shows a crosshair in one overlay window that is created the first time it is needed and reused
 * afterwards, and every window call runs on the WPF application dispatcher. Show creates the
 * window or shows it again, places it on the target monitor and renders the config. Hide only
 * hides the window, so a later Show reuses it. UpdateCrosshair re-places and re-renders the
 * window, but only while it is visible. Dispose closes the window and clears the field, so the
 * next Show builds a new window.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using System.Windows;
using DraneLix.DTO;
using DraneLix.Windows;

namespace DraneLix.Services.Crosshair;

public sealed class CrosshairOverlayService : ICrosshairOverlayService, IDisposable
{
	private readonly ILogger<CrosshairOverlayService> _logger;
	private CrosshairOverlayWindow? _overlay;

	public bool IsActive
	{
		get
		{
			// The field is copied to a local so that the null check and the visibility read use
			// the same reference.
			CrosshairOverlayWindow? overlay = _overlay;
			if (overlay == null)
			{
				return false;
			}
			return overlay?.IsVisible == true;
		}
	}

	public CrosshairOverlayService(ILogger<CrosshairOverlayService> logger)
	{
		_logger = logger;
	}

	public void Show(CrosshairConfig config)
	{
		// Invoke is synchronous: the caller waits until the window is shown and rendered, so
		// IsActive read right after returns the new state.
		Application.Current.Dispatcher.Invoke(delegate
		{
			if (_overlay == null)
			{
				_overlay = new CrosshairOverlayWindow();
				_overlay.Show();
				// Positioning happens when the window is created or re-shown; a TargetMonitor
				// change while visible is applied by UpdateCrosshair.
				_overlay.PositionOnMonitor(config.TargetMonitor);
			}
			else if (!_overlay.IsVisible)
			{
				_overlay.Show();
				_overlay.PositionOnMonitor(config.TargetMonitor);
			}
			// This runs on every Show, even when the window is already visible, so Show on a
			// visible overlay re-renders the new config without moving the window.
			_overlay.RenderCrosshair(config);
			_logger.LogInformation("Crosshair overlay shown", Array.Empty<object>());
		});
	}

	public void Hide()
	{
		Application.Current.Dispatcher.Invoke(delegate
		{
			_overlay?.Hide();
			_logger.LogInformation("Crosshair overlay hidden", Array.Empty<object>());
		});
	}

	public void Toggle(CrosshairConfig config)
	{
		if (IsActive)
		{
			Hide();
		}
		else
		{
			Show(config);
		}
	}

	public void UpdateCrosshair(CrosshairConfig config)
	{
		// This early return avoids queuing work while the window is hidden. The check is repeated
		// inside the delegate because the window may be hidden or closed before the queued work
		// runs.
		if (_overlay == null || !_overlay.IsVisible)
		{
			return;
		}
		// InvokeAsync returns at once, so callers do not wait for the redraw.
		Application.Current.Dispatcher.InvokeAsync(delegate
		{
			if (_overlay != null && _overlay.IsVisible)
			{
				_overlay.PositionOnMonitor(config.TargetMonitor);
				_overlay.RenderCrosshair(config);
			}
		}, System.Windows.Threading.DispatcherPriority.Render);
	}

	public IReadOnlyList<MonitorInfo> GetMonitors()
	{
		System.Windows.Forms.Screen[] allScreens = System.Windows.Forms.Screen.AllScreens;
		List<MonitorInfo> list = new List<MonitorInfo>(allScreens.Length);
		for (int i = 0; i < allScreens.Length; i++)
		{
			System.Windows.Forms.Screen screen = allScreens[i];
			// The id is the index into Screen.AllScreens. TrimStart removes leading backslashes
			// and dots, so "\\.\DISPLAY1" becomes "DISPLAY1".
			list.Add(new MonitorInfo(i, screen.DeviceName.TrimStart('\\', '.'), screen.Bounds.Width, screen.Bounds.Height, screen.Primary));
		}
		return list;
	}

	public void Dispose()
	{
		// The null-conditional skips the close when Application.Current is null.
		Application.Current?.Dispatcher.Invoke(delegate
		{
			_overlay?.Close();
			_overlay = null;
		});
	}
}
