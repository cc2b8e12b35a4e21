/*
 * Builds per-user folders under the roaming application data folder's "dalroren" directory and creates
 * each missing level. GetAppDataPath does all the creating, so each named getter also makes sure
 * its folder exists. Other helpers find the executable's folder and its Resources subfolder, the
 * auto-backup file, and unused temporary file names.
 */
using System;
using System.Diagnostics;
using System.IO;
using NLog;

namespace dalroren.Base
{
	public static class PathUtil
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// A null or empty dir_name returns the "dalroren" root. Any failure is logged and returns an
		/// empty string instead of throwing.
		/// </summary>
		public static string GetAppDataPath(string dir_name)
		{
			try
			{
				var result = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
				if (!Directory.Exists(result))
				{
					Directory.CreateDirectory(result);
				}
				result = Path.Combine(result, "dalroren");
				if (!Directory.Exists(result))
				{
					Directory.CreateDirectory(result);
				}
				if (dir_name != null && dir_name.Length > 0)
				{
					result = Path.Combine(result, dir_name);
					if (!Directory.Exists(result))
					{
						Directory.CreateDirectory(result);
					}
				}

				return result;
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
				return string.Empty;
			}
		}

		public static string GetAIAssistPath()
		{
			return GetAppDataPath("AIAssist");
		}

		public static string GetSingerInfoPath()
		{
			return GetAppDataPath("singer_info");
		}

		public static string GetVSingerPath()
		{
			return GetAppDataPath("singer");
		}

		public static string GetUserHistoryPath()
		{
			return GetAppDataPath("UserHistory");
		}

		public static string GetProcessDir()
		{
			return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
		}

		public static string GetRecourceDir()
		{
			return Path.Combine(GetProcessDir(), "Resources");
		}

		public static string GetBackPath()
		{
			// A Combine of one element just returns the Backup folder, so the result is
			// Backup\auto_backup.gj.
			var result = Path.Combine(Path.Combine(new string[] { GetAppDataPath("Backup") }), "auto_backup.gj");
			return result;
		}

		public static string GetTempFileNameWithExtension(string ext)
		{
			string text;
			// Only checks names and never creates the file; for example, extension "wav" turns a
			// random "k3f9a2xq.d1z" into "k3f9a2xq.wav".
			do
			{
				text = Path.ChangeExtension(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), ext);
			}
			while (System.IO.File.Exists(text));
			return text;
		}
	}
}
