/*
 * Watches and deletes log-type files (.log, .rpt, .mdmp) in the top level of a fixed folder under
 * the user's local application data. StartWatching attaches a FileSystemWatcher to that folder.
 * Each matching file event restarts a one-shot 1.5-second timer, so a burst of writes raises
 * LogsChanged only once, after the activity stops. GetLogFilesSizeBytes and ClearLogs go over the
 * same files with the same extension filter and swallow folder and per-file errors. FormatSize
 * turns a byte count into display text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DraneLix.Services.Dayz;

public class DayZLogsCleaner : IDisposable
{
	/// <summary>
	/// Each use compares with OrdinalIgnoreCase, and the entries include the leading dot because
	/// Path.GetExtension and FileInfo.Extension both return it.
	/// </summary>
	private static readonly string[] LogExtensions = new string[3] { ".log", ".rpt", ".mdmp" };
	private FileSystemWatcher? _watcher;
	private System.Threading.Timer? _debounceTimer;

	private bool _disposed;

	public string LogsFolderPath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DayZ");

	public event Action? LogsChanged;

	public void StartWatching()
	{
		// A call made while a watcher exists does nothing. If the folder is missing, no watcher is
		// created, and a later call tries again.
		if (_watcher != null)
		{
			return;
		}
		try
		{
			if (!Directory.Exists(LogsFolderPath))
			{
				return;
			}
			// With only FileName and Size in the filter, Changed fires for size changes but not
			// for timestamp or attribute changes.
			_watcher = new FileSystemWatcher(LogsFolderPath)
			{
				NotifyFilter = (NotifyFilters.FileName | NotifyFilters.Size),
				IncludeSubdirectories = false,
				EnableRaisingEvents = true
			};
			_watcher.Created += OnFileEvent;
			_watcher.Deleted += OnFileEvent;
			_watcher.Changed += OnFileEvent;
			_watcher.Renamed += OnFileEvent;
		}
		catch
		{
			StopWatching();
		}
	}

	public void StopWatching()
	{
		if (_watcher != null)
		{
			_watcher.EnableRaisingEvents = false;
			_watcher.Created -= OnFileEvent;
			_watcher.Deleted -= OnFileEvent;
			_watcher.Changed -= OnFileEvent;
			_watcher.Renamed -= OnFileEvent;
			_watcher.Dispose();
			_watcher = null;
		}
		_debounceTimer?.Dispose();
		_debounceTimer = null;
	}

	private void OnFileEvent(object sender, FileSystemEventArgs e)
	{
		if (!IsLogFile(e.FullPath))
		{
			return;
		}
		// Each event replaces the pending timer. For example, events at 0, 0.5 and 1.0 s produce a
		// single LogsChanged at about 2.5 s.
		_debounceTimer?.Dispose();
		// The -1 period makes the timer one-shot. The callback runs on a thread-pool thread, so
		// subscribers must move UI work to the dispatcher themselves, and their exceptions are
		// swallowed here.
		_debounceTimer = new System.Threading.Timer(delegate
		{
			try
			{
				this.LogsChanged?.Invoke();
			}
			catch
			{
			}
		}, null, 1500, -1);
	}

	private static bool IsLogFile(string path)
	{
		string extension = Path.GetExtension(path);
		return LogExtensions.Any((string e) => e.Equals(extension, StringComparison.OrdinalIgnoreCase));
	}

	public long GetLogFilesSizeBytes()
	{
		try
		{
			if (!Directory.Exists(LogsFolderPath))
			{
				return 0L;
			}
			DirectoryInfo directoryInfo = new DirectoryInfo(LogsFolderPath);
			// A file whose Length read fails, for example because it vanished after enumeration,
			// counts as 0. Any folder-level error also returns 0, so 0 can mean either no logs or
			// an unreadable folder.
			return (from f in directoryInfo.EnumerateFiles("*", SearchOption.TopDirectoryOnly)
				where LogExtensions.Any((string ext) => f.Extension.Equals(ext, StringComparison.OrdinalIgnoreCase))
				select f).Sum(delegate(FileInfo f)
			{
				try
				{
					return f.Length;
				}
				catch
				{
					return 0L;
				}
			});
		}
		catch
		{
			return 0L;
		}
	}

	/// <summary>
	/// Returns the number of files actually deleted. Files that fail to delete are skipped without
	/// notice, and an enumeration error returns the count reached so far.
	/// </summary>
	public int ClearLogs()
	{
		if (!Directory.Exists(LogsFolderPath))
		{
			return 0;
		}
		int num = 0;
		try
		{
			DirectoryInfo obj = new DirectoryInfo(LogsFolderPath);
			using (IEnumerator<FileInfo> enumerator = obj.EnumerateFiles("*", SearchOption.TopDirectoryOnly).GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					FileInfo file = enumerator.Current;
					if (!LogExtensions.Any((string ext) => file.Extension.Equals(ext, StringComparison.OrdinalIgnoreCase)))
					{
						continue;
					}
					try
					{
						file.Delete();
						num++;
					}
					catch
					{
					}
				}
				return num;
			}
		}
		catch
		{
			return num;
		}
	}

	public static string FormatSize(long bytes)
	{
		// Worked values: 1023 gives "1023 B", 1536 gives "1.5 KB", 5242880 gives "5.0 MB", and
		// 1610612736 gives "1.50 GB". Invariant culture always uses a dot as the decimal
		// separator.
		return bytes switch
		{
			< 1048576 => bytes switch
			{
				< 1024 => $"{bytes} B", 
				_ => (bytes / 1024.0).ToString("F1", CultureInfo.InvariantCulture) + " KB", 
			}, 
			< 1073741824 => (bytes / 1048576.0).ToString("F1", CultureInfo.InvariantCulture) + " MB", 
			_ => (bytes / 1073741824.0).ToString("F2", CultureInfo.InvariantCulture) + " GB", 
		};
	}

	public void Dispose()
	{
		// The flag makes a second Dispose do nothing.
		if (!_disposed)
		{
			_disposed = true;
			StopWatching();
		}
	}
}
