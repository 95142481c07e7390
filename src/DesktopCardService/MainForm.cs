namespace DesktopCardService
{
	/// <summary>
	/// Okno główne nie jest pokazywane; trzyma log zadania, do którego piszą wszystkie klasy.
	/// </summary>
	internal static class MainForm
	{
		public static LogClass mLog; // log zadania, tworzony w Program.Main
	}
}
