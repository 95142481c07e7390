using System.Drawing;
using System.IO;

namespace DesktopCardService.Properties
{
	/// <summary>
	/// Grafika programu, osadzona w zestawie (Properties/*.ico, *.png); obecne pliki to puste
	/// zaślepki w miejsce brakującej grafiki.
	/// </summary>
	internal static class Resources
	{
		private static Stream Get(string name)
		{
			return typeof(Resources).Assembly.GetManifestResourceStream("DesktopCardService.Properties." + name);
		}

		internal static Icon css { get { return new Icon(Get("css.ico")); } }

		internal static Bitmap css_logo { get { return new Bitmap(Get("css_logo.png")); } }

		internal static Bitmap folder { get { return new Bitmap(Get("folder.png")); } }
	}
}
