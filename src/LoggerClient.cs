using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Logger
{
	/// <summary>
	/// Writes the log of the helper to one file in the temp folder, which every browser process shares.
	/// </summary>
	public class LoggerClient
	{
		public static readonly LoggerClient Log = new LoggerClient();

		private static readonly string FileName = Path.Combine(Path.GetTempPath(), "Observer.log");

		/// <summary>
		/// Appends one line with the time, the source and the message.
		/// </summary>
		public void LogInformation(string source, string message)
		{
			byte[] line = Encoding.UTF8.GetBytes(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + source + "\t" + message + Environment.NewLine);
			lock (this)
			{
				// Another browser process may hold the file for a moment, so the write is retried.
				for (int attempt = 0; ; attempt++)
				{
					try
					{
						using (FileStream file = new FileStream(FileName, FileMode.Append, FileAccess.Write, FileShare.Read))
						{
							file.Write(line, 0, line.Length);
						}
						return;
					}
					catch (IOException) when (attempt < 100)
					{
						Thread.Sleep(10);
					}
				}
			}
		}
	}
}
