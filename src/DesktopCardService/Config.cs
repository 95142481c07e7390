using System;
using System.IO;

namespace DesktopCardService
{
	/// <summary>
	/// Ustawienia użytkownika; czytane przy starcie z pliku, który zapisuje Save (linie nazwa=wartość)
	/// w katalogu danych aplikacji użytkownika.
	/// </summary>
	internal static class Config
	{
		public static int LangID = 0; // 0 - polski, 1 - angielski
		public static bool UseProxy = false;
		public static string ProxyAddr = "";
		public static int ProxyPort = 0;
		public static string ProxyUser = "";
		public static string ProxyPass = "";
		public static int DeleteLogsDays = 0; // 0 - logi nie są usuwane

		/// <summary>
		/// The file is under the user's application data folder, so each Windows user has separate
		/// settings.
		/// </summary>
		private static string FilePath()
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MinevelService", "config.txt");
		}

		/// <summary>
		/// Runs once, on first use of Config. A value that int.Parse rejects stops the reading:
		/// lines before it keep their values and later lines keep defaults. The value is everything
		/// after the first '=', so it may itself contain '='.
		/// </summary>
		static Config()
		{
			try
			{
				foreach (string line in File.ReadAllLines(FilePath()))
				{
					int i = line.IndexOf('=');
					if (i < 0)
						continue;
					string v = line.Substring(i + 1);
					switch (line.Substring(0, i))
					{
						case "LangID": LangID = int.Parse(v) == 1 ? 1 : 0; break;
						case "UseProxy": UseProxy = v == "1"; break;
						case "ProxyAddr": ProxyAddr = v; break;
						case "ProxyPort": ProxyPort = int.Parse(v); break;
						case "ProxyUser": ProxyUser = v; break;
						case "ProxyPass": ProxyPass = v; break;
						case "DeleteLogsDays": DeleteLogsDays = int.Parse(v); break;
					}
				}
			}
			catch
			{ // brak pliku lub błędna wartość - zostają ustawienia domyślne
			}
		}

		/// <summary>
		/// Any I/O error returns false instead of throwing.
		/// </summary>
		public static bool Save()
		{
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(FilePath()));
				File.WriteAllLines(FilePath(), new string[] {
					"LangID=" + LangID,
					"UseProxy=" + (UseProxy ? "1" : "0"),
					"ProxyAddr=" + ProxyAddr,
					"ProxyPort=" + ProxyPort,
					"ProxyUser=" + ProxyUser,
					"ProxyPass=" + ProxyPass,
					"DeleteLogsDays=" + DeleteLogsDays });
				return (true);
			}
			catch
			{
				return (false);
			}
		}
	}
}
