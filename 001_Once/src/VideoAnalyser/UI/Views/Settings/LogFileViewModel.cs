/*
 * Describes one log file for a list. It marks the file as the current session when its path equals
 * ResourceManager's log path, ignoring case, and parses a timestamp from the file name.
 * DisplayName shows that timestamp, or the bare name when parsing failed.
 */
using System;
using System.IO;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.Infrastructure.Resources;

namespace Once.VideoAnalyser.UI.Views.Settings;

public class LogFileViewModel : ViewModelBase
{
	public string FilePath { get; }
	public string FileName { get; }
	public DateTime Timestamp { get; }
	public bool IsCurrentSession { get; }

	public string DisplayName
	{
		get
		{
			if (Timestamp == DateTime.MinValue)
				return FileName;
			return Timestamp.ToString("dd.MM.yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
		}
	}

	public LogFileViewModel(string filePath)
	{
		FilePath = filePath;
		FileName = Path.GetFileName(filePath);
		IsCurrentSession = string.Equals(filePath, ResourceManager.GetLogPath(), StringComparison.OrdinalIgnoreCase);

		Timestamp = ResourceManager.TryParseLogFileName(FileName, out var parsed) ? parsed : DateTime.MinValue;
	}
}
