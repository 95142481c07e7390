/*
 * Provides three parts of a local signing service: Lang returns Polish or English interface text,
 * LogClass writes daily log files with secrets masked, and SignerProtocolLocal runs a JSON
 * request/response protocol over a loopback TCP socket. A caller first uses Connect, which blocks
 * until one client connects, then repeats GetRequest, ProcessRequest and SendResponse, and finally
 * calls Disconnect. ProcessRequest passes the commands for listing certificates and signing hashes
 * to SignerImplementation and turns its result codes into status strings. Each network step writes
 * a timed line to the shared MainForm.mLog log, so request and response text goes through LogClass
 * secret masking before it reaches disk.
 */
using System;
using System.Security;
using System.Threading;
using System.Net;
using System.Net.WebSockets;
using System.Net.Security;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;


namespace DesktopCardService
{
	/// <summary>
	/// Maps numeric text IDs to strings in the language chosen by Config.LangID, which is read on
	/// every call, so a language change takes effect at the next lookup.
	/// </summary>
	internal static class Lang
	{
		// ID danych do pobrania z Lang
		public const int AppNameUser				= 0;
		/// <summary>
		/// IDs are grouped in ranges (low numbers for tabs, buttons and settings, 100s for settings
		/// errors, 200s for key generation, 300s for certificate import). They only need to be
		/// distinct, because GetText switches on them and gaps such as 4–7 are never looked up.
		/// </summary>
		public const int TabPageAbout				= 1;
		public const int TabPageConfig				= 2;
		public const int TabPageLicence				= 3;
		public const int BOk						= 8;
		public const int BCancel					= 9;
		public const int BClose						= 10;
		public const int ConfigLogsGroup			= 11;
		public const int ConfigLogsShowFolder		= 12;
		public const int ConfigLogsDeleteOldLogs	= 13;
		public const int ConfigLogsDeleteOldLogsDays= 14;
		public const int ConfigProxyGroup			= 20;
		public const int ConfigProxyEnabled			= 21;
		public const int ConfigProxyAddress			= 22;
		public const int ConfigProxyPort			= 23;
		public const int ConfigProxyUser			= 24;
		public const int ConfigProxyPass			= 25;
		public const int ConfigSave					= 30;
		public const int ConfigSaveErrorMsg			= 100;
		public const int ConfigProxyDataErrorMsg	= 101;
		public const int GeneTitle					= 200;
		public const int GeneCardsData				= 201;
		public const int GeneReaderName				= 202;
		public const int GeneCardSN					= 203;
		public const int GeneKeyData				= 204;
		public const int GeneKeyAlg					= 205;
		public const int GeneKeyParam				= 206;
		public const int GenePINWarning				= 207;
		public const int GenePINEnter				= 208;
		public const int GeneCardWarning			= 209;
		public const int GenePinIncorrect			= 210;
		public const int GenePinLastTry				= 211;
		public const int GenePINLen					= 220;
		public const int StoreTitle					= 300;
		public const int StoreCertData				= 301;
		public const int StoreCertSubject			= 302;
		public const int StoreCertIssuer			= 303;
		public const int StoreCertValidity			= 304;
		public const int StoreCertSN				= 305;
		public const int StoreCertWarning			= 310;

		// pobranie tekstu o podanym ID
		static string[] AppNameT = { "Minevel SignService", "Minevel SignService" };
		/// <summary>
		/// Each array holds the Polish text at index 0 and the English text at index 1, and GetText
		/// indexes it directly with Config.LangID. Every array must keep both entries, and a LangID
		/// outside 0–1 throws IndexOutOfRangeException instead of falling back.
		/// </summary>
		static string[] TabPageAboutT = { "O programie", "About" };
		static string[] TabPageConfigT = { "Ustawienia", "Settings" };
		static string[] TabPageLicenceT = { "Licencja", "Licence" };
		static string[] BOkT = { "&Ok", "&Ok" };
		static string[] BCancelT = { "&Anuluj", "&Cancel" };
		static string[] BCloseT = { "&Zamknij", "&Close" };
		static string[] ConfigLogsGroupT = { "Logi", "Logs" };
		static string[] ConfigLogsShowFolderT = { "Otwórz folder z logami", "Open logs folder" };
		static string[] ConfigLogsDeleteOldLogsT = { "Usuwaj logi starsze niż:", "Delete logs older than:" };
		static string[] ConfigLogsDeleteOldLogsDaysT = { "dni", "days" };
		static string[] ConfigProxyGroupT = { "Proxy", "Proxy" };
		static string[] ConfigProxyEnabledT = { "Używaj serwera proxy", "Use proxy server" };
		static string[] ConfigProxyAddressT = { "Adres:", "Adress:" };
		static string[] ConfigProxyPortT = { "Port:", "Port:" };
		static string[] ConfigProxyUserT = { "Użytkownik:", "User:" };
		static string[] ConfigProxyPassT = { "Hasło:", "Password:" };
		static string[] ConfigSaveT = { "Zastosuj", "Apply" };
		static string[] ConfigSaveErrorMsgT = { "Błąd zapisu ustawień", "Error saving settings" };
		static string[] ConfigProxyDataErrorMsgT = { "Nieprawidłowe dane serwera proxy", "Proxy server data invalid" };
		static string[] GeneTitleT = { "Generacja nowej pary kluczy", "New key pair generation" };
		static string[] GeneCardsDataT = { "Dane karty", "Cards data" };
		static string[] GeneReaderNameT = { "Nazwa czytnika:", "Reader name:" };
		static string[] GeneCardSNT = { "Numer karty:", "Card number:" };
		static string[] GeneKeyDataT = { "Dane klucza", "Key details" };
		static string[] GeneKeyAlgT = { "Algorytm:", "Algorithm:" };
		static string[] GeneKeyParamT = { "Wielkość:", "Size:" };
		static string[] GenePINWarningT = { "Uwaga! Podanie nieprawidłowego kodu PIN\nspowoduje jego zablokowanie!", "Attention! Entering an incorrect PIN\ncauses it to be blocked" };
		static string[] GenePINEnterT = { "PIN profilu zwykłego:", "Common profile PIN:" };
		static string[] GeneCardWarningT = { "W zależności od algorytmu i wielkości klucza\ngeneracja może potrwać do kilku minut\n\nW trakcie operacji nie wyjmuj karty z czytnika", "Depending on the algorithm and size of the key\ngeneration may take up to several minutes\n\nDo not remove the card from the reader during the operation" };
		static string[] GenePINLenT = { "Wprowadzony kod PIN ma nieprawidłową długość", "The entered PIN has the wrong length" };
		static string[] GenePinIncorrectT = { "Wprowadzony kod PIN jest nieprawidłowy!", "The entered PIN is incorrect!" };
		static string[] GenePinLastTryT = { "Została ostatnia próba!", "Last try left!" };
		static string[] StoreTitleT = { "Zapis certyfikatu", "Certificate import" };
		static string[] StoreCertDataT = { "Dane certyfikatu", "Certificate details" };
		static string[] StoreCertSubjectT = { "Podmiot:", "Subject:" };
		static string[] StoreCertIssuerT = { "Wystawca:", "Issuer:" };
		static string[] StoreCertValidityT = { "Okres ważności:", "Validity:" };
		static string[] StoreCertSNT = { "Numer seryjny:", "Serial number:" };
		static string[] StoreCertWarningT = { "W trakcie operacji nie wyjmuj karty z czytnika", "Do not remove the card from the reader during the operation" };

		/// <summary>
		/// A text ID that matches no case returns an empty string. A known ID with an out-of-range
		/// Config.LangID throws from the array access.
		/// </summary>
		public static string GetText(int textId)
		{
			switch (textId)
			{
				case AppNameUser: return (AppNameT[Config.LangID]);
				case TabPageAbout: return (TabPageAboutT[Config.LangID]);
				case TabPageConfig: return (TabPageConfigT[Config.LangID]);
				case TabPageLicence: return (TabPageLicenceT[Config.LangID]);
				case BOk: return (BOkT[Config.LangID]);
				case BCancel: return (BCancelT[Config.LangID]);
				case BClose: return (BCloseT[Config.LangID]);
				case ConfigLogsGroup: return (ConfigLogsGroupT[Config.LangID]);
				case ConfigLogsShowFolder: return (ConfigLogsShowFolderT[Config.LangID]);
				case ConfigLogsDeleteOldLogs: return (ConfigLogsDeleteOldLogsT[Config.LangID]);
				case ConfigLogsDeleteOldLogsDays: return (ConfigLogsDeleteOldLogsDaysT[Config.LangID]);
				case ConfigProxyGroup: return (ConfigProxyGroupT[Config.LangID]);
				case ConfigProxyEnabled: return (ConfigProxyEnabledT[Config.LangID]);
				case ConfigProxyAddress: return (ConfigProxyAddressT[Config.LangID]);
				case ConfigProxyPort: return (ConfigProxyPortT[Config.LangID]);
				case ConfigProxyUser: return (ConfigProxyUserT[Config.LangID]);
				case ConfigProxyPass: return (ConfigProxyPassT[Config.LangID]);
				case ConfigSave: return (ConfigSaveT[Config.LangID]);
				case ConfigSaveErrorMsg: return (ConfigSaveErrorMsgT[Config.LangID]);
				case ConfigProxyDataErrorMsg: return (ConfigProxyDataErrorMsgT[Config.LangID]);
				case GeneTitle: return (GeneTitleT[Config.LangID]);
				case GeneCardsData: return (GeneCardsDataT[Config.LangID]);
				case GeneReaderName: return (GeneReaderNameT[Config.LangID]);
				case GeneCardSN: return (GeneCardSNT[Config.LangID]);
				case GeneKeyData: return (GeneKeyDataT[Config.LangID]);
				case GeneKeyAlg: return (GeneKeyAlgT[Config.LangID]);
				case GeneKeyParam: return (GeneKeyParamT[Config.LangID]);
				case GenePINWarning: return (GenePINWarningT[Config.LangID]);
				case GenePINEnter: return (GenePINEnterT[Config.LangID]);
				case GeneCardWarning: return (GeneCardWarningT[Config.LangID]);
				case GenePINLen: return (GenePINLenT[Config.LangID]);
				case GenePinIncorrect: return (GenePinIncorrectT[Config.LangID]);
				case GenePinLastTry: return (GenePinLastTryT[Config.LangID]);
				case StoreTitle: return (StoreTitleT[Config.LangID]);
				case StoreCertData: return (StoreCertDataT[Config.LangID]);
				case StoreCertSubject: return (StoreCertSubjectT[Config.LangID]);
				case StoreCertIssuer: return (StoreCertIssuerT[Config.LangID]);
				case StoreCertValidity: return (StoreCertValidityT[Config.LangID]);
				case StoreCertSN: return (StoreCertSNT[Config.LangID]);
				case StoreCertWarning: return (StoreCertWarningT[Config.LangID]);
				default: return ("");
			}
		}

		/// <summary>
		/// Builds the allowed PIN length hint in the current language. For example, min 4 and max 8
		/// give "[from 4 to 8 characters]" when LangID is 1. Unlike GetText, an unknown LangID
		/// returns an empty string here.
		/// </summary>
		public static string GetPINLen(int min, int max)
		{
			switch (Config.LangID)
			{
				case 0: return ("[od " + min.ToString() + " do " + max.ToString() + " znaków]");
				case 1: return ("[from " + min.ToString() + " to " + max.ToString() + " characters]");
				default: return ("");
			}
		}
	}

	/// <summary>
	/// Each instance owns one log file for one task. Its static helpers also find the log folder,
	/// format bytes as hex and remove dated log files past a day limit.
	/// </summary>
	public class LogClass // klasa zapisu danych do pliku logu
	{
		//////////////////////////////////////////////////////////////////////
		public LogClass(string taskId) // konstruktor - taskId - id zadania dodawanego do nazwy pliku logu
		{
			try
			{
				// otwarcie pliku
				string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), logPathDir);
				if (!Directory.Exists(logPath))
					Directory.CreateDirectory(logPath);
				// The name has the form CSS_YYYY_MM_DD_taskId_log.txt using the local date.
				// getLogFileDate later parses this exact layout, so the prefix, the underscores
				// and the zero-padded widths must stay in step with it.
				string logFile = logFilePrefix + "_"
					+ DateTime.Now.Year.ToString("D4") + "_"
					+ DateTime.Now.Month.ToString("D2") + "_"
					+ DateTime.Now.Day.ToString("D2") + "_"
					+ taskId + logFileSuffix;
				// FileMode.Create truncates an existing file, so a second instance with the same
				// taskId on the same day overwrites the earlier log. FileShare.ReadWrite lets the
				// file be opened for viewing while it is being written.
				f = new FileStream(Path.Combine(logPath, logFile), FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
			}
			catch
			{
				// On any failure f stays null, and every later Log call returns at once without
				// writing.
				return;
			}
		}

		//////////////////////////////////////////////////////////////////////
		~LogClass() // destruktor
		{
			// The file closes only when the garbage collector finalizes the instance. If the
			// constructor failed, f is null and the resulting exception is swallowed.
			try
			{
				// zamknięcie pliku
				f.Close();
			}
			catch
			{
				return;
			}
		}

		//////////////////////////////////////////////////////////////////////
		readonly static string[] valuesToHide =	{
			"key",
			"old_pin_encrypted",
			"new_pin_encrypted",
			"pin_encrypted",
			"old_puk_encrypted",
			"old_puk",
			"new_puk_encrypted",
			"puk_encrypted",
			"puk",
			"pin",
			"old_pin",
			"new_pin",
			"new_puk"
		};
		/// <summary>
		/// For each sensitive key, JSONlib is asked for that key's string value in the original
		/// text, and every occurrence of that value anywhere in the text is replaced with "***".
		/// For example, {"pin":"1234"} becomes {"pin":"***"}, and any other "1234" in the same line
		/// is masked as well.
		/// </summary>
		private string hideSecrets(string text)
		{
			string retTxt = text;

			// Lookups run against the unmodified text, and the replacements build up in retTxt, so
			// earlier masking cannot hide a later key.
			foreach (string key in valuesToHide)
			{
				string valueStr = null;
				if (JSONlib.getJsonStringValue(text, key, out valueStr))
					retTxt = retTxt.Replace(valueStr, secretText);
			}

			return (retTxt);
		}

		//////////////////////////////////////////////////////////////////////
		public static string bin2txt(byte[] bin, bool uppercase, char spaceChar)
		{
			// Hex-encodes bytes two characters per byte. When spaceChar is not zero, the separator
			// follows every byte, including the last, so the output is 3×n characters long.
			char[] ctmp;

			if (spaceChar == 0)
				ctmp = new char[bin.Length * 2];
			else
				ctmp = new char[bin.Length * 3];

			for (int i = 0, j = 0; i < bin.Length; i++)
			{
				// Takes the high nibble as '0' plus 0–15. Values above '9' (57) are moved into the
				// letters. For example, 0xAF gives 58, plus 7 is 65 'A' in uppercase or plus 39 is
				// 97 'a' in lowercase. The low nibble 15 gives 63, which becomes 'F' or 'f'.
				ctmp[j] = (char)(bin[i] / 16 + 48);
				if (ctmp[j] > 57)
				{
					if (uppercase)
						ctmp[j] += (char)7; // 65-48-10
					else
						ctmp[j] += (char)39; // 97-58
				}
				j++;
				ctmp[j] = (char)(bin[i] % 16 + 48);
				if (ctmp[j] > 57)
				{
					if (uppercase)
						ctmp[j] += (char)7; // 65-48-10
					else
						ctmp[j] += (char)39; // 97-58
				}
				j++;
				// A spaceChar of (char)0 means no separator, which matches the shorter buffer
				// picked above.
				if (spaceChar != (char)0)
				{
					ctmp[j] = spaceChar;
					j++;
				}
			}

			return new string(ctmp);
		}

		//////////////////////////////////////////////////////////////////////
		public static string removeDiacritics(string text)
		{
			// Keeps only characters from space (32) to '}' (125) and turns everything else into
			// '_'. That covers control characters such as tab and newline, '~', and all non-ASCII
			// letters. For example, "Łódź" becomes "_²d_" with both non-ASCII letters replaced, so
			// the output always has the input's length.
			StringBuilder retTxt = new StringBuilder();

			for (int i = 0; i < text.Length; i++)
			{
				if ((text[i] < ' ') || (text[i] > '}'))
					retTxt.Append('_');
				else
					retTxt.Append(text[i]);
			}

			return (retTxt.ToString());
		}

		//////////////////////////////////////////////////////////////////////
		public void Log(bool time, string txt, int ticks, bool endLine)
		{
			// A null stream means the constructor could not open the file, so logging is silently
			// off for this instance.
			if (f == null)
				return;

			try
			{
				// czas
				if (time)
				{
					// The time prefix uses UTC hours, minutes and seconds followed by ';', while
					// the file name uses the local date.
					byte[] time_b = Encoding.UTF8.GetBytes(DateTime.UtcNow.Hour.ToString("D2") + ":"
						+ DateTime.UtcNow.Minute.ToString("D2") + ":"
						+ DateTime.UtcNow.Second.ToString("D2") + ";");
					f.Write(time_b, 0, time_b.Length);
				}
				// treść
				if (txt != null)
				{
					byte[] txt_b = Encoding.UTF8.GetBytes(hideSecrets(txt));
					f.Write(txt_b, 0, txt_b.Length);
				}
				// czas trwania od podanego licznika
				if (ticks != 0)
				{
					// A nonzero ticks value is treated as an earlier Environment.TickCount
					// reading, and the elapsed milliseconds are appended. For example, a start of
					// 1000 and a current count of 1042 add ";[42]". This is why callers pass 0 for
					// "no duration".
					byte[] ticks_b = Encoding.UTF8.GetBytes(";[" + (Environment.TickCount - ticks) + "]");
					f.Write(ticks_b, 0, ticks_b.Length);
				}
				// koniec linii
				if (endLine)
				{
					byte[] endLine_b = Encoding.UTF8.GetBytes(Environment.NewLine);
					f.Write(endLine_b, 0, endLine_b.Length);
				}

				// Flushes to disk after every call, so a line that was written survives a crash at
				// the cost of one disk flush per call. Callers that build one line over several
				// calls rely on endLine=false to hold back the newline.
				f.Flush(true);
			}
			catch
			{ // cokolwiek poszło nie tak - trudno, nie zapisuj logu
				// Any write error drops this piece of the log and is never reported to the caller.
				return;
			}
		}

		//////////////////////////////////////////////////////////////////////
		public void Log(bool time, string txt, bool endLine)
		{
			// These overloads pass ticks 0 (no duration) and/or endLine true to the full Log
			// method.
			Log(time, txt, 0, endLine);
		}

		//////////////////////////////////////////////////////////////////////
		public void Log(bool time, string txt)
		{
			Log(time, txt, 0, true);
		}

		//////////////////////////////////////////////////////////////////////
		public void Log(bool time, string txt, int ticks)
		{
			Log(time, txt, ticks, true);
		}

		//////////////////////////////////////////////////////////////////////
		public static string GetLogsFolder()
		{
			// Returns the log folder under the user's documents folder with a trailing separator
			// and creates it if needed. It returns null if the folder cannot be found or created,
			// and DeleteOldLogs treats that as "nothing to do".
			try
			{
				// sprawdzenie, czy istnieje
				string logFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), logPathDir);
				if (!Directory.Exists(logFilePath)) // jak nie istnieje - utworzenie
					Directory.CreateDirectory(logFilePath);
				return (logFilePath + Path.DirectorySeparatorChar);
			}
			catch
			{
				return (null);
			}
		}

		/// <summary>
		/// Reads the date from a name of the form CSS_YYYY_MM_DD_..., and returns DateTime.MinValue
		/// when the layout does not match or the numbers form no real date.
		/// </summary>
		private static DateTime getLogFileDate(string fileName)
		{
			// założenie: logFilePrefix+"_"+YYYY+"_"+MM+"_"+DD+"..." - tylko takie sa usuwane
			DateTime logDate = DateTime.MinValue;

			char[] txtNum = fileName.ToArray();
			
			// Starts just past the prefix and its underscore, at index 4. The prefix characters
			// and the underscore after them are not compared.
			int i = (logFilePrefix.Length) + 1;
			// Positions i..i+10 must be four digits, '_', two digits, '_', two digits, and the
			// character at i+10 must also be '_'. A name too short to hold all checked positions
			// throws here, and DeleteOldLogs catches that and skips the file.
			if ((txtNum[i + 0] < '0') || (txtNum[i + 0] > '9'))
				return (logDate);
			if ((txtNum[i + 1] < '0') || (txtNum[i + 1] > '9'))
				return (logDate);
			if ((txtNum[i + 2] < '0') || (txtNum[i + 2] > '9'))
				return (logDate);
			if ((txtNum[i + 3] < '0') || (txtNum[i + 3] > '9'))
				return (logDate);
			if (txtNum[i + 4] != '_')
				return (logDate);
			if ((txtNum[i + 5] < '0') || (txtNum[i + 5] > '9'))
				return (logDate);
			if ((txtNum[i + 6] < '0') || (txtNum[i + 6] > '9'))
				return (logDate);
			if (txtNum[i + 7] != '_')
				return (logDate);
			if ((txtNum[i + 8] < '0') || (txtNum[i + 8] > '9'))
				return (logDate);
			if ((txtNum[i + 9] < '0') || (txtNum[i + 9] > '9'))
				return (logDate);
			if (txtNum[i + 10] != '_')
				return (logDate);

			try
			{
				string year = new string(txtNum, i, 4);
				string month = new string(txtNum, i + 5, 2);
				string day = new string(txtNum, i + 8, 2);
				// Digits that pass the checks can still form an impossible date, such as month 13
				// or day 31 in a 30-day month. The constructor then throws, the empty catch keeps
				// logDate at MinValue, and the file is never deleted.
				logDate = new DateTime(Convert.ToInt32(year), Convert.ToInt32(month), Convert.ToInt32(day));
			}
			catch
			{
			}

			return (logDate);
		}

		//////////////////////////////////////////////////////////////////////
		public static void DeleteOldLogs(int oldDays)
		{
			// Considers only files ending in "_log.txt" in the log folder. Files whose names carry
			// no parsable date are left alone.
			string logPath = GetLogsFolder();
			if (logPath == null)
				return;

			foreach (var f in Directory.EnumerateFiles(logPath, "*" + logFileSuffix))
			{
				try
				{
					// This length check measures the full path returned by EnumerateFiles, not the
					// bare file name.
					if (f.Length < 14 + logFileSuffix.Length)
						continue; // nazwa co najmniej logFilePrefix + _nnnn_nn_nn_id + logFileSuffix

					DateTime logDate = getLogFileDate(Path.GetFileName(f));
					if (logDate.Equals(DateTime.MinValue))
						continue;
					// Deletes only files dated strictly before today minus oldDays. With oldDays
					// 7, a file from eight days ago is deleted, while one from exactly seven days
					// ago is kept. Each file's errors are skipped, so one locked file does not
					// stop the rest.
					if (logDate.CompareTo(DateTime.Today.Subtract(new TimeSpan(oldDays, 0, 0, 0))) < 0)
					{
						File.Delete(f);
					}
				}
				catch
				{
					continue;
				}
			}
		}

		//////////////////////////////////////////////////////////////////////
		// - zmienne prywatne
		private FileStream f = null; // dojście do pliku logów
		/// <summary>
		/// These constants define the folder and the name layout shared by the constructor,
		/// GetLogsFolder, getLogFileDate and DeleteOldLogs. The prefix length sets the index where
		/// date parsing starts.
		/// </summary>
		private const string logPathDir = "MinevelServiceLog"; // katalog logów
		private const string logFilePrefix = "CSS"; // prefix nazwy pliki z logiem
		private const string logFileSuffix = "_log.txt"; // sufiks nazwy pliku z logiem
		private const string secretText = "***";
	}

	////////////////////////////////////////////////////////////////////////////////////////////////////
	// obsługa protokołu

	internal class SignerProtocolLocal : ServerInterface
	{
        private int port;
		private string task;
		private string exceptionText;
		private CancellationTokenSource can;
		/// <summary>
		/// Both sockets are set only by Connect, so calling the other ServerInterface methods
		/// before a successful Connect fails on a null socket.
		/// </summary>
		System.Net.Sockets.Socket serverSock;
		System.Net.Sockets.Socket clientSock;
		SignerImplementation imp;

        /// <summary>
        /// The most bytes a single Receive call can return, and so the upper bound on one request.
        /// </summary>
        private const int maxDataLen = 16384;

		/// <summary>
		/// The name this handler reports through GetInterfaceProtocolName.
		/// </summary>
		public const string PROTOCOL_SIGNER_LOCAL = "signer_local";
		private const string STATUS_OK = "ok";
		private const string STATUS_COMMAND_INVALID = "invalid_command";
		private const string STATUS_PARAMETER_INVALID = "invalid_parameter";
		private const string STATUS_NOT_IMPLEMENTED = "not_implemented";
		private const string STATUS_INTERNAL_ERROR = "internal_error";
		private const string STATUS_CERTIFICATE_NOT_FOUND = "certificate_not_found";
		private const string STATUS_KEY_NOT_FOUND = "key_not_found";
		private const string STATUS_USER_CANCELLED = "user_cancelled";
		private const string STATUS_AUTH_FAILED = "authentication_failed";
		private const string STATUS_DEVICE_FAILED = "device_failed";
		private const string COMMAND_GET_CERTIFICATE_LIST = "get_certificate_list";
		private const string COMMAND_SIGN_HASH = "sign_hash";

		/// <summary>
		/// Each instance creates its own SignerImplementation, which ProcessRequest uses for all
		/// certificate and signing calls.
		/// </summary>
		public SignerProtocolLocal(int serverPort, string taskId, CancellationTokenSource cancelSource)
		{
			this.port = serverPort;
			this.task = taskId;
			this.exceptionText = "";
			this.can = cancelSource;
			this.imp = new SignerImplementation();
		}

        public static int ERROR_OK = 0;
        public static int PROTOCOL_SYNTAX_ERROR = 1;
        public static int PROTOCOL_UNKNOWN_COMMAND = 2;

        /// <summary>
        /// Holds the exception message from the most recent Connect, Disconnect, GetRequest or
        /// SendResponse. Each of those calls clears it first, so it describes only the last call.
        /// </summary>
        public string errorText { get { return (exceptionText); } }

		string ServerInterface.GetInterfaceProtocolName()
		{
			return (PROTOCOL_SIGNER_LOCAL);
		}

		bool ServerInterface.Connect() // połączenie z serwerem lokalnym
		{
			exceptionText = "";
			try
			{
				System.Net.IPEndPoint localEndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, port);
				serverSock = new System.Net.Sockets.Socket(System.Net.IPAddress.Any.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
				serverSock.Bind(localEndPoint);
				// The listening socket is kept so that Disconnect can dispose of it, which frees
				// the port.
				serverSock.Listen(1);

				clientSock = serverSock.Accept();
			}
			catch (Exception ex)
			{
				exceptionText = ex.Message;
				return (false);
			}

			return (true);
		}

		bool ServerInterface.Disconnect()
		{
			exceptionText = "";

			// zamknięcie połączenia z klientem
			try
			{
				// Errors while closing the client are ignored, so the listening socket is still
				// released below.
				clientSock.Shutdown(System.Net.Sockets.SocketShutdown.Both);
				clientSock.Close();
			}
			catch
			{
			}

			// zamknięcie połączenia serwera
			try
			{
				// A listening socket normally reports Connected as false, so in practice only
				// Dispose runs. A failure there is the only thing that makes Disconnect return
				// false.
				if (serverSock.Connected) serverSock.Disconnect(false);
				serverSock.Dispose();
			}
			catch (Exception ex)
			{
				exceptionText = ex.Message;
				return (false);
			}

			return (true);
		}

		/// <summary>
		/// Each Receive call is treated as one complete request. Its UTF-8 text with all CR and LF
		/// removed becomes reqString, and the loop only repeats when that text is empty, for
		/// example a bare newline.
		/// </summary>
		bool ServerInterface.GetRequest(out string reqString) // pobranie żądania
		{
			byte[] request;
			int reqLen;

			exceptionText = "";

			int time;

			time = Environment.TickCount;
			reqString = null;


			// Writes a blank line, then starts a "receiving... " line that the outcome and elapsed
			// time below complete.
			MainForm.mLog.Log(false, "", true);
			MainForm.mLog.Log(true, "receiving... ", false);

			while (true) // pobieranie kolejnych linii żądań - aż trafi się niepusta
			{

				try
				{
					request = new byte[maxDataLen];
					reqLen = clientSock.Receive(request);
					// A zero-byte read means the peer closed the connection. It is turned into an
					// exception so it takes the same failure path, and the caller sees false with
					// this message.
					if (reqLen == 0)
						throw new System.Exception("0 bytes received");

					reqString = Encoding.UTF8.GetString(request, 0, reqLen);
					// Line breaks are removed anywhere in the text, not only at its end, so JSON
					// spread over several lines arrives as a single line.
					reqString = reqString.Replace("\n", "");
					reqString = reqString.Replace("\r", "");
					if (reqString == "")
						continue; // puste żądanie - pobieramy kolejne
				}
				catch (Exception ex)
				{
					MainForm.mLog.Log(false, "failed. reason: " + ex.Message, time, true);
					exceptionText = ex.Message;
					return (false);
				}

				break;
			};

			MainForm.mLog.Log(false, STATUS_OK, time, true);
			MainForm.mLog.Log(false, "received:" + reqString, true);

			return (true);
		}

		/// <summary>
		/// Logs the full response text (with secrets masked), then sends it as UTF-8 in one Send
		/// call without adding a line terminator.
		/// </summary>
		bool ServerInterface.SendResponse(string respString) // wysłanie odpowiedzi
		{
			byte[] resp = null;

			exceptionText = "";

			int time;

			time = Environment.TickCount;

			MainForm.mLog.Log(false, "sending:" + respString, true);

			MainForm.mLog.Log(false, "send... ", false);

			try
			{
				resp = Encoding.UTF8.GetBytes(respString);
				clientSock.Send(resp);
			}
			 catch (Exception ex)
			{
				MainForm.mLog.Log(false, "failed. reason: " + ex.Message, time, true);
				exceptionText = ex.Message;
				return (false);
			}

			MainForm.mLog.Log(false, STATUS_OK, time, true);

			return (true);
		}

		/// <summary>
		/// Socket.Connected reflects the state as of the last send or receive, so a peer that has
		/// closed may still read as connected until the next I/O fails.
		/// </summary>
		bool ServerInterface.IsConnected() // sprawdzenie, czy połączenie aktywne
		{
			MainForm.mLog.Log(false, "client socket state: "
				+ clientSock.Connected.ToString(), true);
			return clientSock.Connected;
		}

		/// <summary>
		/// Maps signer result codes to protocol status strings; ERROR_INTERNAL and every unknown
		/// code become internal_error.
		/// </summary>
		private static string SignerError2Status(int sError)
		{
			switch(sError)
			{
				case SignerImplementation.ERROR_OK:
					return STATUS_OK;
				case SignerImplementation.ERROR_CERT_NOT_FOUND:
					return STATUS_CERTIFICATE_NOT_FOUND;
				case SignerImplementation.ERROR_KEY_NOT_FOUND:
					return STATUS_KEY_NOT_FOUND;
				case SignerImplementation.ERROR_CANCELLED:
					return STATUS_USER_CANCELLED;
				case SignerImplementation.ERROR_AUTHENTICATION_FAILED:
					return STATUS_AUTH_FAILED;
				case SignerImplementation.ERROR_CRYPTO_DEVICE_FAILED:
					return STATUS_DEVICE_FAILED;
				default:
					return STATUS_INTERNAL_ERROR;
			}
		}

		/// <summary>
		/// Returns false only when the request or its parameters cannot be read as JSON, which
		/// signals the caller to disconnect. Every other outcome, including bad parameters and
		/// unknown commands, returns true with a JSON response carrying a status. The key and iv
		/// arguments are not read here.
		/// </summary>
		bool ServerInterface.ProcessRequest(string request, byte[] key, ref int iv, out string response, out string errorText) // przetworzenie żądania, zwraca false jak rozłączyć
		{
			response = null;
			errorText = "";

			string reqCommandLine="";
			string reqCommand;

			try
			{
				// The first element returned by getJsonStringTable is treated as the command
				// object, and any further elements are ignored. A missing "command" field is
				// thrown here so it ends up in the same "json syntax" path as a parse failure.
				reqCommandLine = JSONlib.getJsonStringTable(request)[0];
				if (!JSONlib.getJsonStringValue(reqCommandLine, "command", out reqCommand)) throw new System.Exception();
			}
			catch
			{
				errorText = "json syntax";
				return (false);
			}

			switch(reqCommand)
			{
				case COMMAND_GET_CERTIFICATE_LIST:
					bool removableKeysOnly = false;
					string certFilter = "";
					SignerImplementation.CertInfo[] certList = null;
					int imp_status;

					try{
						// Both fields are optional: key_present defaults to false and
						// certificate_filter defaults to "all".
						if (!JSONlib.getJsonBoolValue(reqCommandLine, "key_present", out removableKeysOnly)) removableKeysOnly=false;
						if (!JSONlib.getJsonStringValue(reqCommandLine, "certificate_filter", out certFilter)) certFilter="all";
					}
					catch
					{
						errorText = "json syntax";
						return (false);
					}

					// Filter matching ignores case, so "Qualified" is accepted. Any other value
					// gets an invalid_parameter response and the connection stays open.
					certFilter = certFilter.ToLower();
					if(certFilter!="all" && 
						certFilter!="qualified" &&
						certFilter!="non-qualified")
					{
						response = "{\"status\":\"" + STATUS_PARAMETER_INVALID + "\",\"comment\":\"invalid certificate_filter\"}";
						break;
					}
					imp_status = imp.ListCerts(certFilter, removableKeysOnly, out certList);
					// The status always comes first. The result array is added only on success, so
					// for example a successful call with no certificates returns
					// {"status":"ok","result":[]}.
					response = "{\"status\":\"" + SignerError2Status(imp_status) + "\"";
					if(imp_status==SignerImplementation.ERROR_OK)
					{
						response += ",\"result\":[";
						if (certList != null)
						{
							for(int i=0; i<certList.Length; i++)
							{
								if(i!=0)
									response += ",";
								// Serial number, issuer and subject are JSON-escaped. not_before,
								// not_after and value are inserted as they are, so they must
								// already be free of quotes and backslashes.
								response +="{\"serial_number\":\"" + JSONlib.encodeJsonString(certList[i].sn) + "\",";
								response +="\"qualified\":";
								if (certList[i].qualified)
									response +="true,";
								else
									response +="false,";
								response +="\"issuer\":\"" + JSONlib.encodeJsonString(certList[i].issuer) + "\",";
								response +="\"subject\":\"" + JSONlib.encodeJsonString(certList[i].subject) + "\",";
								response +="\"not_before\":\"" + certList[i].nbefore + "\",";
								response +="\"not_after\":\"" + certList[i].nafter + "\",";
								response +="\"value\":\"" + certList[i].value + "\"}";
							}
						}
						response += "]";
					}
					response += "}";
					break;
				case COMMAND_SIGN_HASH:
					string certSn = null;
					string signParam = null;
					string hashType = null;
					string[] hashes = null;

					try
					{
						// The return values are ignored, so a missing field shows up as a null
						// value and is caught by the checks below. sign_param is read but does not
						// affect the result.
						JSONlib.getJsonStringValue(reqCommandLine, "certificate", out certSn);
						JSONlib.getJsonStringValue(reqCommandLine, "sign_param", out signParam);
						JSONlib.getJsonStringValue(reqCommandLine, "hash_type", out hashType);
						JSONlib.getJsonStringArray(reqCommandLine, "hashes", out hashes);
					}
					catch
					{
						errorText = "json syntax";
						return (false);
					}

					// Parameters are checked in a fixed order (certificate, then hash_type, then
					// hashes), and only the first problem found is reported.
					if(certSn==null)
						errorText = "parameter 'certificate' missing or has invalid value";
					else if(hashType==null)
						errorText = "parameter 'hash_type' missing or has invalid value";
					else if(hashes==null)
						errorText = "parameter 'hashes' missing or has invalid value";
					else
					{
						int hashLength = imp.GetHashLength(hashType);
						if(hashLength==0)
							errorText = "parameter 'hash_type' missing or has invalid value";
						else
						{
							for(int i=0; i<hashes.Length; i++)
							{
								try
								{
									// Each hash must be valid Base64 that decodes to exactly the
									// digest length for hash_type. For example, with a 32-byte
									// digest a 20-byte hash is rejected just like bad Base64.
									if(System.Convert.FromBase64String(hashes[i]).Length!=hashLength) throw new Exception();
								}
								catch
								{
									// The loop does not stop at the first bad item. A later
									// failure overwrites errorText, so if items 2 and 4 are both
									// bad the response names item 4.
									errorText = "parameter 'hashes', item " + (i+1) + " has invalid value";
								}
							}
						}
					}
					
					// Any validation message becomes an invalid_parameter response. No signing is
					// attempted and the method still returns true.
					if(errorText!="")
					{
						response = "{\"status\":\"" + STATUS_PARAMETER_INVALID + "\",\"comment\":\"" + errorText + "\"}";
						break;
					}
					SignerImplementation.Signature[] signs = null;
					// The hash and signature strings from SignHash are copied into the result
					// array without escaping, in the order SignHash returns them.
					int imp_sign_status = imp.SignHash(certSn, hashType, hashes, out signs);
					response = "{\"status\":\"" + SignerError2Status(imp_sign_status) + "\"";
					if(imp_sign_status==SignerImplementation.ERROR_OK)
					{
						response += ",\"result\":[";
						for(int i=0; i<signs.Length; i++)
						{
							if(i!=0)
								response += ",";
							response += "{\"hash\":\"" + signs[i].hash + "\",";
							response += "\"signature\":\"" + signs[i].sign + "\"}";
						}
						response += "]";
					}
					response += "}";
					break;
				// An unknown command sets errorText but still returns true, so the client gets an
				// invalid_command status and the connection stays open.
				default:
					errorText = STATUS_COMMAND_INVALID;
					response = "{\"status\":\"" + STATUS_COMMAND_INVALID + "\"}";
					break;
			}
			return (true);
		}
	}
}
