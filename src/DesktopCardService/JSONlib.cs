using System;
using System.Collections.Generic;
using System.Text;

namespace DesktopCardService
{
	/// <summary>
	/// Prosty JSON dla protokołów: żądanie to obiekt albo tablica obiektów, pola czytane są po
	/// nazwie. Błąd składni zgłaszany jest wyjątkiem (protokoły odpowiadają wtedy "json syntax");
	/// brak pola lub pole innego typu daje false i null.
	/// </summary>
	internal static class JSONlib
	{
		/// <summary>
		/// Obiekty najwyższego poziomu jako teksty: "{...}" daje jeden, "[{...},{...}]" kolejne.
		/// </summary>
		public static string[] getJsonStringTable(string json)
		{
			List<string> table = new List<string>();
			int i = skipSpaces(json, 0);
			if (i < json.Length && json[i] == '[')
			{
				i = skipSpaces(json, i + 1);
				// "[]" gives an empty array, so a caller indexing [0] gets an exception.
				if (i < json.Length && json[i] == ']')
					i++;
				else
					while (true)
					{
						int start = i;
						i = skipObject(json, i);
						table.Add(json.Substring(start, i - start));
						i = skipSpaces(json, i);
						if (i < json.Length && json[i] == ',') { i = skipSpaces(json, i + 1); continue; }
						if (i < json.Length && json[i] == ']') { i++; break; }
						throw new FormatException("json: ',' or ']' expected at " + i);
					}
			}
			else
			{
				int start = i;
				i = skipObject(json, i);
				table.Add(json.Substring(start, i - start));
			}
			// Only whitespace may follow the last object. For example, "{} x" throws.
			if (skipSpaces(json, i) != json.Length)
				throw new FormatException("json: text after the end at " + i);
			return (table.ToArray());
		}

		/// <summary>
		/// Wartość tekstowa pola "key" znalezionego w dowolnym miejscu tekstu.
		/// </summary>
		public static bool getJsonStringValue(string json, string key, out string value)
		{
			value = null;
			int i = findValue(json, key);
			if (i < 0 || json[i] != '"')
				return (false);
			try
			{
				// A bad escape inside the value gives false here, not an exception.
				value = readString(json, ref i);
				return (true);
			}
			catch (FormatException)
			{
				return (false);
			}
		}

		public static bool getJsonBoolValue(string json, string key, out bool value)
		{
			value = false;
			int i = findValue(json, key);
			if (i < 0)
				return (false);
			if (string.CompareOrdinal(json, i, "true", 0, 4) == 0)
				value = true;
			else if (string.CompareOrdinal(json, i, "false", 0, 5) != 0)
				return (false);
			return (true);
		}

		/// <summary>
		/// Tablica tekstów pola "key"; element innego typu daje false.
		/// </summary>
		public static bool getJsonStringArray(string json, string key, out string[] value)
		{
			value = null;
			int i = findValue(json, key);
			if (i < 0 || json[i] != '[')
				return (false);
			List<string> list = new List<string>();
			i = skipSpaces(json, i + 1);
			if (i < json.Length && json[i] == ']')
			{
				value = list.ToArray();
				return (true);
			}
			while (i < json.Length && json[i] == '"')
			{
				list.Add(readString(json, ref i));
				i = skipSpaces(json, i);
				if (i < json.Length && json[i] == ']')
				{
					value = list.ToArray();
					return (true);
				}
				if (i >= json.Length || json[i] != ',')
					throw new FormatException("json: ',' or ']' expected at " + i);
				i = skipSpaces(json, i + 1);
			}
			// Reached when an element is not a string, such as a number, object or null. The
			// result is false and value is null.
			return (false);
		}

		/// <summary>
		/// Tekst do wstawienia między cudzysłowy JSON.
		/// </summary>
		public static string encodeJsonString(string txt)
		{
			if (txt == null)
				return ("");
			StringBuilder sb = new StringBuilder();
			foreach (char c in txt)
			{
				switch (c)
				{
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					default:
						if (c < 0x20)
							sb.Append("\\u" + ((int)c).ToString("x4"));
						else
							sb.Append(c);
						break;
				}
			}
			return (sb.ToString());
		}

		//////////////////////////////////////////////////////////////////////
		// początek wartości pola "key" albo -1
		private static int findValue(string json, string key)
		{
			if (json == null)
				return (-1);
			string name = "\"" + key + "\"";
			// Takes the first quoted occurrence of the key that is followed by a colon, anywhere
			// in the text and at any depth. A field of an inner object can therefore be found
			// before a later top-level field with the same name.
			for (int i = json.IndexOf(name, StringComparison.Ordinal); i >= 0; i = json.IndexOf(name, i + 1, StringComparison.Ordinal))
			{
				int j = skipSpaces(json, i + name.Length);
				if (j < json.Length && json[j] == ':')
				{
					j = skipSpaces(json, j + 1);
					return (j < json.Length ? j : -1);
				}
			}
			return (-1);
		}

		private static int skipSpaces(string json, int i)
		{
			while (i < json.Length && char.IsWhiteSpace(json[i]))
				i++;
			return (i);
		}

		private static int skipObject(string json, int i)
		{
			// Top-level entries must be objects. A bare string, number or literal throws.
			if (i >= json.Length || json[i] != '{')
				throw new FormatException("json: '{' expected at " + i);
			return (skipValue(json, i));
		}

		// koniec wartości zaczynającej się od i
		private static int skipValue(string json, int i)
		{
			if (i >= json.Length)
				throw new FormatException("json: unexpected end");
			char c = json[i];
			if (c == '"')
			{
				readString(json, ref i);
				return (i);
			}
			if (c == '{' || c == '[')
			{
				char end = c == '{' ? '}' : ']';
				i = skipSpaces(json, i + 1);
				if (i < json.Length && json[i] == end)
					return (i + 1);
				while (true)
				{
					if (c == '{')
					{
						if (i >= json.Length || json[i] != '"')
							throw new FormatException("json: name expected at " + i);
						readString(json, ref i);
						i = skipSpaces(json, i);
						if (i >= json.Length || json[i] != ':')
							throw new FormatException("json: ':' expected at " + i);
						i = skipSpaces(json, i + 1);
					}
					i = skipSpaces(json, skipValue(json, i));
					if (i < json.Length && json[i] == ',')
						i = skipSpaces(json, i + 1);
					else if (i < json.Length && json[i] == end)
						return (i + 1);
					else
						throw new FormatException("json: ',' or '" + end + "' expected at " + i);
				}
			}
			int start = i;
			// Numbers and literals are read as one run of letters, digits, '-', '+' and '.', and
			// then checked. For example, "1e-5" passes and "abc" throws.
			while (i < json.Length && (char.IsLetterOrDigit(json[i]) || json[i] == '-' || json[i] == '+' || json[i] == '.'))
				i++;
			string word = json.Substring(start, i - start);
			double number;
			if (word == "true" || word == "false" || word == "null"
				|| (word.Length > 0 && double.TryParse(word, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number)))
				return (i);
			throw new FormatException("json: value expected at " + start);
		}

		// tekst w cudzysłowach od i; i wskazuje potem za nim
		private static string readString(string json, ref int i)
		{
			StringBuilder sb = new StringBuilder();
			// Starts one past the opening quote at i.
			for (i++; i < json.Length; i++)
			{
				char c = json[i];
				if (c == '"')
				{
					i++;
					return (sb.ToString());
				}
				if (c != '\\')
				{
					sb.Append(c);
					continue;
				}
				// A backslash as the last character leaves the loop and ends in "unterminated
				// string".
				if (++i >= json.Length)
					break;
				switch (json[i])
				{
					case '"': sb.Append('"'); break;
					case '\\': sb.Append('\\'); break;
					case '/': sb.Append('/'); break;
					case 'b': sb.Append('\b'); break;
					case 'f': sb.Append('\f'); break;
					case 'n': sb.Append('\n'); break;
					case 'r': sb.Append('\r'); break;
					case 't': sb.Append('\t'); break;
					case 'u':
						// The four hex digits sit at i+1..i+4, so i+4 must still be a valid index.
						if (i + 4 >= json.Length)
							throw new FormatException("json: bad \\u escape at " + i);
						sb.Append((char)Convert.ToInt32(json.Substring(i + 1, 4), 16));
						i += 4;
						break;
					default:
						throw new FormatException("json: bad escape at " + i);
				}
			}
			throw new FormatException("json: unterminated string");
		}
	}
}
