using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DesktopCardService
{
	/// <summary>
	/// Zarządzanie kartami Certum przez lokalne gniazdo: jedno żądanie i jedna odpowiedź JSON na
	/// wiadomość.
	/// </summary>
	class SokratesProtocolLocal : ServerInterface
	{
		private int port;
		private string task;
		private string exceptionText;
		private CancellationTokenSource can;

		private Socket serverSock;
		private Socket clientSock;

		/// <summary>
		/// Upper bound for a single Receive call: 16384 bytes.
		/// </summary>
		private const int maxDataLen = 1024 * 16;

		private SokratesImplementation imp;

		public const string PROTOCOL_SOKRATES_LOCAL = "sokrates_local";
		public const string PKCS_LIBRARY = "cryptoCertum3PKCS.dll";

		//moźliwe wartości pola "status" w odpowiedzi
		private const string STATUS_OK = "ok";
		private const string STATUS_COMMAND_INVALID = "invalid_command";
		private const string STATUS_PARAMETER_INVALID = "invalid_parameter";
		private const string STATUS_PKCS_LIBRARY_ERROR = "pkcs_library";
		private const string STATUS_INTERNAL_ERROR = "internal_error";

		//obsługiwane wartości żądań (pole "command")
		private const string COMMAND_LIST_READERS = "list_readers";
		private const string COMMAND_LIST_CARDS = "list_cards";
		private const string COMMAND_LIST_KEYS = "list_keys";
		private const string COMMAND_LIST_CERTIFICATES = "list_certificates";
		private const string COMMAND_CHANGE_PIN = "change_pin";
		private const string COMMAND_CHANGE_PUK = "change_puk";
		private const string COMMAND_RESET_PIN = "reset_pin";
		private const string COMMAND_SET_PUK_PIN = "set_puk_pin";
		private const string COMMAND_GENERATE_KEY_PAIR = "generate_key_pair";
		private const string COMMAND_DELETE_KEY_PAIR = "delete_key_pair";
		private const string COMMAND_STORE_CERTIFICATE = "store_certificate";
		private const string COMMAND_DELETE_CERTIFICATE = "delete_certificate";

		public SokratesProtocolLocal(int serverPort, string taskId, CancellationTokenSource cancelSource)
		{
			port = serverPort;
			task = taskId;
			exceptionText = "";
			can = cancelSource;

			// imp is null when the PKCS library could not be loaded. Every well-formed request
			// then gets the pkcs_library status.
			imp = SokratesImplementation.GetInstance(PKCS_LIBRARY);
			if (imp != null)
			{
				MainForm.mLog.Log(false, "PkcsLib:" + imp.GetPkcsPath());
			}
		}

		public string errorText { get { return exceptionText; } }

		string ServerInterface.GetInterfaceProtocolName()
		{
			return PROTOCOL_SOKRATES_LOCAL;
		}

		bool ServerInterface.Connect()
		{
			exceptionText = "";

			try
			{
				var serverEP = new IPEndPoint(IPAddress.Loopback, port);
				serverSock = new Socket(IPAddress.Any.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				serverSock.Bind(serverEP);
				// Backlog of one. Accept blocks until one client connects, and only that client is
				// served.
				serverSock.Listen(1);
				clientSock = serverSock.Accept();
			}
			catch (Exception e)
			{
				exceptionText = e.Message;
				return false;
			}

			return true;
		}

		bool ServerInterface.Disconnect()
		{
			exceptionText = "";

			try
			{
				// Errors while closing the client are ignored, so the listening socket is still
				// disposed.
				clientSock.Shutdown(SocketShutdown.Both);
				clientSock.Close();
			}
			catch { }

			try
			{
				if (serverSock.Connected) serverSock.Disconnect(false);
				serverSock.Dispose();
			}
			catch (Exception e)
			{
				exceptionText = e.Message;
				return false;
			}

			return true;
		}

		bool ServerInterface.GetRequest(out string reqString)
		{
			exceptionText = "";

			int tick = System.Environment.TickCount;

			reqString = null;

			MainForm.mLog.Log(false, "");
			MainForm.mLog.Log(true, "receiving... ", false);

			while (true)
			{
				try
				{
					Byte[] bytes = new Byte[maxDataLen];
					// Each Receive is handled as one whole request of at most maxDataLen bytes.
					// Data is not accumulated across calls.
					Int32 recBytes = clientSock.Receive(bytes);

					// Zero bytes means the peer closed the connection.
					if (recBytes == 0)
						throw new Exception("0 bytes received");

					reqString = Encoding.UTF8.GetString(bytes, 0, recBytes);
					// CR and LF are removed anywhere in the message. A message made only of line
					// breaks becomes empty and is skipped, and the next one is awaited.
					reqString = reqString.Replace("\n", "");
					reqString = reqString.Replace("\r", "");

					if (reqString == "")
						continue;//ignoruj puste żądania
				}
				catch (Exception e)
				{
					MainForm.mLog.Log(false, "failed. reason: " + e.Message, tick);
					exceptionText = e.Message;
					return false;
				}

				break;
			}

			MainForm.mLog.Log(false, "ok", tick);
			MainForm.mLog.Log(false, "received:" + reqString);

			return true;
		}

		bool ServerInterface.SendResponse(string respString)
		{
			exceptionText = "";

			int tick = System.Environment.TickCount;

			MainForm.mLog.Log(false, "sending:" + respString);
			MainForm.mLog.Log(false, "send... ", false);

			try
			{
				Byte[] bytes = Encoding.UTF8.GetBytes(respString);
				clientSock.Send(bytes);
			}
			catch (Exception e)
			{
				MainForm.mLog.Log(false, "failed. reason: " + e.Message, tick);
				exceptionText = e.Message;
				return false;
			}

			MainForm.mLog.Log(false, "ok", tick);

			return true;
		}

		bool ServerInterface.IsConnected()
		{
			MainForm.mLog.Log(false, "client socket state: " + clientSock.Connected.ToString());
			// Connected reflects the state after the last send or receive, not a fresh probe.
			return clientSock.Connected;
		}

		/// <summary>
		/// Kody SokratesImplementation.ERROR_* na statusy odpowiedzi; nieznany kod to internal_error.
		/// </summary>
		private static string Error2Status(int error)
		{
			switch (error)
			{
				case SokratesImplementation.ERROR_OK: return STATUS_OK;
				case SokratesImplementation.ERROR_PKCS: return "pkcs_error";
				case SokratesImplementation.ERROR_CARD_NOT_FOUND: return "card_not_found";
				case SokratesImplementation.ERROR_PIN_LOCKED: return "pin_locked";
				case SokratesImplementation.ERROR_PIN_LEN: return "pin_length_invalid";
				case SokratesImplementation.ERROR_PIN_INCORRECT: return "pin_incorrect";
				case SokratesImplementation.ERROR_CARD_NOT_INITIALIZED: return "card_not_initialized";
				case SokratesImplementation.ERROR_NOT_SUPPORTED: return "not_supported";
				case SokratesImplementation.ERROR_OBJECT_NOT_FOUND: return "object_not_found";
				case SokratesImplementation.ERROR_ALREADY_EXIST: return "already_exist";
				case SokratesImplementation.ERROR_PIN_INVALID: return "pin_invalid";
				case SokratesImplementation.ERROR_PUK_LOCKED: return "puk_locked";
				case SokratesImplementation.ERROR_PUK_LEN: return "puk_length_invalid";
				case SokratesImplementation.ERROR_PUK_INCORRECT: return "puk_incorrect";
				case SokratesImplementation.ERROR_PUK_INVALID: return "puk_invalid";
				default: return STATUS_INTERNAL_ERROR;
			}
		}

		private static string Text(string name, string value)
		{
			// Only the value is escaped. Names passed here are fixed literals.
			return "\"" + name + "\":\"" + JSONlib.encodeJsonString(value) + "\"";
		}

		private static string Key2Json(SokratesImplementation.KeyInfo k)
		{
			string r = "{" + Text("type", k.type) + "," + Text("param", k.param) + "," + Text("value", k.value);
			// proof_of_generation is written only when the library supplied it.
			if (k.proofOfGeneration != null)
				r += "," + Text("proof_of_generation", k.proofOfGeneration);
			return r + "}";
		}

		bool ServerInterface.ProcessRequest(string request, byte[] key, ref int iv, out string response, out string errorText)
		{
			response = null;
			errorText = "";
			string command, card, pin, oldPin, newPin, puk, newPuk, keyType, keyParam, keyValue, certificate;
			bool delOther;

			try
			{
				// Only the first object of an array is used. "[]" throws inside this try and
				// produces "json syntax".
				string jsonRequest = JSONlib.getJsonStringTable(request)[0];

				// A missing or non-string command counts as a syntax error, not as
				// invalid_command.
				if (!JSONlib.getJsonStringValue(jsonRequest, "command", out command))
					throw new Exception();

				JSONlib.getJsonStringValue(jsonRequest, "card", out card);
				JSONlib.getJsonStringValue(jsonRequest, "pin", out pin);
				JSONlib.getJsonStringValue(jsonRequest, "old_pin", out oldPin);
				JSONlib.getJsonStringValue(jsonRequest, "new_pin", out newPin);
				JSONlib.getJsonStringValue(jsonRequest, "puk", out puk);
				JSONlib.getJsonStringValue(jsonRequest, "new_puk", out newPuk);
				JSONlib.getJsonStringValue(jsonRequest, "key_type", out keyType);
				JSONlib.getJsonStringValue(jsonRequest, "key_param", out keyParam);
				JSONlib.getJsonStringValue(jsonRequest, "key", out keyValue);
				JSONlib.getJsonStringValue(jsonRequest, "certificate", out certificate);
				// change_puk reuses the oldPin/newPin slots for old_puk and new_puk. The
				// required-field check and ChangePin can then share them.
				if (command == COMMAND_CHANGE_PUK)
				{
					JSONlib.getJsonStringValue(jsonRequest, "old_puk", out oldPin);
					newPin = newPuk;
				}
				// The same flag reads delete_certificates for delete_key_pair and delete_keys for
				// the other commands. An absent or non-boolean field means false.
				if (!JSONlib.getJsonBoolValue(jsonRequest, command == COMMAND_DELETE_KEY_PAIR ? "delete_certificates" : "delete_keys", out delOther))
					delOther = false;
			}
			catch
			{
				errorText = "json syntax";
				return false;
			}

			//jeżeli nie udało się załadować biblioteki PKCS
			if (imp == null)
			{
				// This check comes before command validation, so without the library even an
				// unknown command gets pkcs_library.
				response = "{\"status\":\"" + STATUS_PKCS_LIBRARY_ERROR + "\"}";
				return true;
			}

			// wymagane pola poleceń
			string[] required;
			// required holds name/value pairs. Only null counts as missing; an empty string
			// passes.
			switch (command)
			{
				case COMMAND_LIST_READERS: case COMMAND_LIST_CARDS: required = new string[0]; break;
				case COMMAND_LIST_KEYS: case COMMAND_LIST_CERTIFICATES: required = new[] { "card", card }; break;
				case COMMAND_CHANGE_PIN: required = new[] { "card", card, "old_pin", oldPin, "new_pin", newPin }; break;
				case COMMAND_CHANGE_PUK: required = new[] { "card", card, "old_puk", oldPin, "new_puk", newPin }; break;
				case COMMAND_RESET_PIN: required = new[] { "card", card, "puk", puk, "new_pin", newPin }; break;
				case COMMAND_SET_PUK_PIN: required = new[] { "card", card, "puk", puk, "new_puk", newPuk, "new_pin", newPin }; break;
				case COMMAND_GENERATE_KEY_PAIR: required = new[] { "card", card, "pin", pin, "key_type", keyType, "key_param", keyParam }; break;
				case COMMAND_DELETE_KEY_PAIR: required = new[] { "card", card, "pin", pin, "key", keyValue }; break;
				case COMMAND_STORE_CERTIFICATE: case COMMAND_DELETE_CERTIFICATE: required = new[] { "card", card, "pin", pin, "certificate", certificate }; break;
				default:
					// An unknown command sets errorText but still returns a normal response with
					// true.
					errorText = STATUS_COMMAND_INVALID;
					response = "{\"status\":\"" + STATUS_COMMAND_INVALID + "\"}";
					return true;
			}
			// Stops at the first missing field, so only that one is reported.
			for (int i = 0; i < required.Length && errorText == ""; i += 2)
				if (required[i + 1] == null)
					errorText = "parameter '" + required[i] + "' missing";
			int rsaLen = 0;
			if (errorText == "" && command == COMMAND_GENERATE_KEY_PAIR)
			{
				// Only RSA needs a numeric key_param, which is parsed into rsaLen. For EC,
				// key_param is passed on as text.
				if (keyType == SokratesImplementation.KeyTypeRSA)
				{
					if (!int.TryParse(keyParam, out rsaLen))
						errorText = "parameter 'key_param' has invalid value";
				}
				else if (keyType != SokratesImplementation.KeyTypeEC)
					errorText = "parameter 'key_type' has invalid value";
			}
			if (errorText != "")
			{
				response = "{\"status\":\"" + STATUS_PARAMETER_INVALID + "\",\"comment\":\"" + errorText + "\"}";
				return true;
			}

			int er;
			uint pinCounter = 0, pukCounter = 0;
			bool deleted = false;
			string result = null, counters = "";

			// Every command reaching here passed the switch above, so default can only be
			// delete_certificate.
			switch (command)
			{
				case COMMAND_LIST_READERS:
					SokratesImplementation.ReaderInfo[] readers;
					er = imp.ListReaders(out readers);
					result = "";
					// A null list from the library still yields "[]".
					if (readers != null)
						foreach (var r in readers)
							result += (result == "" ? "" : ",") + "{" + Text("name", r.name) + ",\"card_present\":" + (r.cardPresent ? "true" : "false") + "}";
					result = "[" + result + "]";
					break;

				case COMMAND_LIST_CARDS:
					SokratesImplementation.CardInfo[] cards;
					er = imp.ListCards(out cards);
					result = "";
					if (cards != null)
						foreach (var c in cards)
						{
							result += (result == "" ? "" : ",") + "{" + Text("reader", c.readerName) + "," + Text("model", c.cardModel) + ","
								+ Text("number", c.cardExtNr) + "," + Text("internal_number", c.cardIntNr)
								+ ",\"initialized\":" + (c.cardInitialized ? "true" : "false")
								+ ",\"min_pin_len\":" + c.minPinLen + ",\"max_pin_len\":" + c.maxPinLen
								+ ",\"pin_counter\":" + c.pinCounter + ",\"puk_counter\":" + c.pukCounter;
							if (c.cardCert != null)
								result += "," + Text("certificate", c.cardCert);
							result += "}";
						}
					result = "[" + result + "]";
					break;

				case COMMAND_LIST_KEYS:
					SokratesImplementation.KeyInfo[] keys;
					er = imp.ListKeys(card, out keys);
					result = "";
					if (keys != null)
						foreach (var k in keys)
							result += (result == "" ? "" : ",") + Key2Json(k);
					result = "[" + result + "]";
					break;

				case COMMAND_LIST_CERTIFICATES:
					SokratesImplementation.CertInfo[] certs;
					er = imp.ListCerts(card, out certs);
					result = "";
					if (certs != null)
						foreach (var c in certs)
							result += (result == "" ? "" : ",") + "{" + Text("serial_number", c.sn) + "," + Text("subject", c.subject_cn) + ","
								+ Text("subject_serial_number", c.subject_sn) + "," + Text("issuer", c.issuer_cn) + ","
								+ Text("not_before", c.nbefore) + "," + Text("not_after", c.nafter) + "," + Text("key_type", c.pubkey_type) + ","
								+ Text("key_param", c.pubkey_param) + "," + Text("key_value", c.pubkey_value) + "," + Text("value", c.value) + "}";
					result = "[" + result + "]";
					break;

				case COMMAND_CHANGE_PIN:
					er = imp.ChangePin(card, false, oldPin, newPin, ref pinCounter);
					counters = ",\"pin_counter\":" + pinCounter;
					break;

				case COMMAND_CHANGE_PUK:
					er = imp.ChangePin(card, true, oldPin, newPin, ref pukCounter);
					counters = ",\"puk_counter\":" + pukCounter;
					break;

				case COMMAND_RESET_PIN:
					er = imp.ResetPin(card, puk, newPin, ref pukCounter, ref pinCounter);
					counters = ",\"puk_counter\":" + pukCounter + ",\"pin_counter\":" + pinCounter;
					break;

				case COMMAND_SET_PUK_PIN:
					er = imp.SetPukPin(card, puk, newPuk, newPin, ref pukCounter, ref pinCounter);
					counters = ",\"puk_counter\":" + pukCounter + ",\"pin_counter\":" + pinCounter;
					break;

				case COMMAND_GENERATE_KEY_PAIR:
					SokratesImplementation.KeyInfo newKey;
					if (keyType == SokratesImplementation.KeyTypeRSA)
						er = imp.GenerateRSAKeyPair(card, pin, rsaLen, out newKey, ref pinCounter);
					else
						er = imp.GenerateECKeyPair(card, pin, keyParam, out newKey, ref pinCounter);
					// With no key returned, the response has no result field.
					if (newKey != null)
						result = Key2Json(newKey);
					counters = ",\"pin_counter\":" + pinCounter;
					break;

				case COMMAND_DELETE_KEY_PAIR:
					er = imp.DeleteKeyPair(card, pin, keyValue, delOther, ref deleted, ref pinCounter);
					counters = ",\"certificates_deleted\":" + (deleted ? "true" : "false") + ",\"pin_counter\":" + pinCounter;
					break;

				case COMMAND_STORE_CERTIFICATE:
					er = imp.StoreCertificate(card, pin, certificate, ref pinCounter);
					counters = ",\"pin_counter\":" + pinCounter;
					break;

				default: // COMMAND_DELETE_CERTIFICATE
					er = imp.DeleteCertificate(card, pin, certificate, delOther, ref deleted, ref pinCounter);
					counters = ",\"keys_deleted\":" + (deleted ? "true" : "false") + ",\"pin_counter\":" + pinCounter;
					break;
			}

			// result is sent only on ERROR_OK, but counters are appended whatever er is. For
			// example, a wrong PIN gives {"status":"pin_incorrect","pin_counter":N}.
			response = "{\"status\":\"" + Error2Status(er) + "\"";
			if (er == SokratesImplementation.ERROR_OK && result != null)
				response += ",\"result\":" + result;
			response += counters + "}";

			return true;
		}
	}
}
