/*
 * Runs a TCP server on the loopback address that accepts one local client, reads UTF-8 JSON
 * requests from it and answers each with a JSON string built by concatenation. A caller first runs
 * Connect, which blocks until a client arrives, then repeats GetRequest, ProcessRequest and
 * SendResponse, and ends with Disconnect. Each request is served through the EdoImplementation
 * singleton fetched in the constructor. Every socket method clears exceptionText on entry and
 * fills it on failure, so errorText shows only the latest call's error.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DesktopCardService
{
	class EdoProtocolLocal : ServerInterface
	{
		private int port;
		private string task;
		private string exceptionText;
		private CancellationTokenSource can;

		private Socket serverSock;
		private Socket clientSock;

		/// <summary>
		/// One Receive fills at most 16384 bytes, and GetRequest takes whatever a single Receive
		/// returns as the whole request.
		/// </summary>
		private const int maxDataLen = 1024 * 16;

		private EdoImplementation imp;

		public const string PROTOCOL_EDO_LOCAL = "edo_local";

		//wartości pola "certificate_type"
		public const string CERT_TYPE_PRESENCE = "presence";
		public const string CERT_TYPE_AUTHENTICATION = "authentication";
		public const string CERT_TYPE_AUTHORIZATION = "authorization";
		public const string CERT_TYPE_QUALIFIED = "qualified";

		//moźliwe wartości pola "status" w odpowiedzi
		private const string STATUS_OK = "ok";
		private const string STATUS_COMMAND_INVALID = "invalid_command";
		private const string STATUS_PARAMETER_INVALID = "invalid_parameter";
		private const string STATUS_NOT_IMPLEMENTED = "not_implemented";
		private const string STATUS_PKCS_LIBRARY_ERROR = "pkcs_library";
		private const string STATUS_PKCS_ERROR = "pkcs_error";
		private const string STATUS_EID_NOT_FOUND = "id_not_found";
		private const string STATUS_PIN_LENGTH_INVALID = "pin_length_invalid";
		private const string STATUS_PIN_INCORRECT = "pin_incorrect";
		private const string STATUS_PIN_LOCKED = "pin_locked";
		private const string STATUS_INTERNAL_ERROR = "internal_error";
		private const string STATUS_CERTIFICATE_NOT_FOUND = "certificate_not_found";

		//obsługiwane wartości żądań (pole "command")
		private const string COMMAND_GET_CITIZEN_DATA = "get_citizen_data";
		private const string COMMAND_GET_CERTIFICATE = "get_certificate";


		public EdoProtocolLocal(int serverPort, string taskId, CancellationTokenSource cancelSource)
		{
			port = serverPort;
			task = taskId;
			exceptionText = "";
			can = cancelSource;

			// The instance may be null. The library path is then not logged, and ProcessRequest
			// answers every request that parses with the pkcs_library status.
			imp = EdoImplementation.GetInstance();
			if (imp != null)
			{
				MainForm.mLog.Log(false, "PkcsLib:" + EdoImplementation.GetPkcsPath());
			}
		}

		public string errorText { get { return exceptionText; } }

		string ServerInterface.GetInterfaceProtocolName()
		{
			return PROTOCOL_EDO_LOCAL;
		}

		bool ServerInterface.Connect()
		{
			exceptionText = "";

			try
			{
				// Binding to the loopback address keeps the port reachable only from this machine.
				// With a backlog of 1, Accept blocks until one client connects, and only that
				// client is served.
				var serverEP = new IPEndPoint(IPAddress.Loopback, port);
				serverSock = new Socket(IPAddress.Any.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				serverSock.Bind(serverEP);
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
				// Errors while closing the client are swallowed, so the server socket below is
				// still released.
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

			// The loop runs again only when a request is empty after line breaks are removed. A
			// zero-byte receive means the peer has closed, and it is raised as an exception so the
			// method returns false.
			while (true)
			{
				try
				{
					Byte[] bytes = new Byte[maxDataLen];
					Int32 recBytes = clientSock.Receive(bytes);

					if (recBytes == 0)
						throw new Exception("0 bytes received");

					reqString = System.Text.Encoding.UTF8.GetString(bytes, 0, recBytes);

					// Line breaks are removed anywhere in the text, not only at the end, so
					// "{...}\r\n" becomes "{...}".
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
				Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(respString);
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
			return clientSock.Connected;
		}

		/// <summary>
		/// ERROR_INTERNAL and any unlisted code both map to internal_error.
		/// </summary>
		private static string PkcsError2Status(int pkcsError)
		{
			switch (pkcsError)
			{
				case EdoImplementation.ERROR_OK: return STATUS_OK;
				case EdoImplementation.ERROR_PKCS: return STATUS_PKCS_ERROR;
				case EdoImplementation.ERROR_EDO_NOT_FOUND: return STATUS_EID_NOT_FOUND;
				case EdoImplementation.ERROR_PIN_LOCKED: return STATUS_PIN_LOCKED;
				case EdoImplementation.ERROR_PIN_LEN: return STATUS_PIN_LENGTH_INVALID;
				case EdoImplementation.ERROR_PIN_INCORRECT: return STATUS_PIN_INCORRECT;
				case EdoImplementation.ERROR_INTERNAL: return STATUS_INTERNAL_ERROR;
				case EdoImplementation.ERROR_CERTIFICATE_NOT_FOUND: return STATUS_CERTIFICATE_NOT_FOUND;
				default: return STATUS_INTERNAL_ERROR;
			}
		}

		/// <summary>
		/// The match ignores case, so "Qualified" works too. Int32.MaxValue is returned as a
		/// sentinel for an unknown name, and ProcessRequest tests for it. Callers pass a non-null
		/// string, because ToLower would throw on null.
		/// </summary>
		private int certType2Imp(string certType)
		{
			switch (certType.ToLower())
			{
				case (CERT_TYPE_PRESENCE): return EdoImplementation.CERT_TYPE_PRESENCE;
				case (CERT_TYPE_AUTHENTICATION): return EdoImplementation.CERT_TYPE_AUTHENTICATION;
				case (CERT_TYPE_AUTHORIZATION): return EdoImplementation.CERT_TYPE_AUTHORIZATION;
				case (CERT_TYPE_QUALIFIED): return EdoImplementation.CERT_TYPE_QUALIFIED;
				default:
					break;
			}

			return Int32.MaxValue;
		}

		/// <summary>
		/// Returns false only when the request is not valid JSON or has no "command" field. Every
		/// other outcome, including bad parameters and card errors, returns true with the problem
		/// stated in the response's status.
		/// </summary>
		bool ServerInterface.ProcessRequest(string request, byte[] key, ref int iv, out string response, out string errorText)
		{
			response = null;
			errorText = "";
			string command;
			int er;

			string certificateType = null;

			try
			{
				// Only the first element of the parsed table is used. A missing "command" throws
				// so that it reaches the same "json syntax" branch, while "certificate_type" is
				// optional and stays null when absent.
				string jsonRequest = JSONlib.getJsonStringTable(request)[0];

				if (!JSONlib.getJsonStringValue(jsonRequest, "command", out command))
					throw new Exception();

				JSONlib.getJsonStringValue(jsonRequest, "certificate_type", out certificateType);
			}
			catch
			{
				errorText = "json syntax";
				return false;
			}

			//jeżeli nie udało się załadować biblioteki PKCS
			if (imp == null)
			{
				response = "{\"status\":\"" + STATUS_PKCS_LIBRARY_ERROR + "\"}";
				return true;
			}

			switch (command)
			{
				case (COMMAND_GET_CITIZEN_DATA):

					EdoImplementation.IcaoDataGroup[] dgs;

					er = imp.GetCitizenData(out dgs);

					// The "result" object is added only on success with data, otherwise the
					// response holds only "status".
					response = "{\"status\":\"" + PkcsError2Status(er) + "\"";

					if (er == EdoImplementation.ERROR_OK && dgs != null)
					{
						response += ",\"result\":{";

						for (int i = 0; i < dgs.Length; i++)
						{
							// A comma goes before every entry except the first, which keeps the
							// JSON object well formed.
							if(i!=0)
								response += ",";

							//dodajemy pola z MRZ jako uproszczony format
							if(dgs[i].name.ToLower() == "dg1")
							{
								string simplifiedMrz = null;

								try
								{
									string mrz = Encoding.ASCII.GetString(dgs[i].data);
									simplifiedMrz = "\"serial_number\":\"" + (mrz.Substring(10, 9))
										+ "\",\"valid_to\":\"20" + mrz[43] + mrz[44] + "-" + mrz[45] + mrz[46] + "-" + mrz[47] + mrz[48]
										+ "\",\"sex\":\"" + mrz[42]
										+ "\",\"pesel\":\"" + mrz.Substring(53, 11) + "\"";
									
									// Trailing '<' filler is cut. The surname is the text before
									// the first "<<", with any '<' in it turned into '-', and the
									// given names follow it with '<' turned into spaces. For
									// example, "AAA<BB<<CC<DD<<<" gives surname "AAA-BB" and name
									// "CC DD". A string that is too short or has no "<<" throws,
									// and the simplified fields are then left out.
									string name = mrz.Substring(65).TrimEnd(new char[] { '<' });
									simplifiedMrz += ",\"surname\":\"" + (name.Substring(0, name.IndexOf("<<")).Replace('<', '-'))
										+ "\",\"name\":\"" + name.Substring(name.IndexOf("<<") + 2).Replace('<', ' ') + "\",";
								}
								catch
								{
									simplifiedMrz = null;
								}
								
								if (simplifiedMrz != null)
									response += simplifiedMrz;
							}

							// Every group, including dg1, is also sent in raw form as base64 under
							// its own name. This is why the simplified dg1 text ends with a
							// trailing comma.
							response += "\"" + dgs[i].name + "\":\"" + Convert.ToBase64String(dgs[i].data) + "\"";
						}

						response += "}";
					}

					response += "}";

					break;

				case (COMMAND_GET_CERTIFICATE):

					// errorText starts as "" and works as the validation flag. Any non-empty text
					// sends back invalid_parameter without calling the card.
					int ct = int.MaxValue;

					if (certificateType == null)
						errorText = "parameter 'certificate_type' missing";
					else
					{
						ct = certType2Imp(certificateType);
						if (ct == int.MaxValue)
							errorText = "parameter 'certificate_type' has invalid value";
					}

					if (errorText != "")
					{ 
						response = "{\"status\":\"" + STATUS_PARAMETER_INVALID + "\",\"comment\":\"" + errorText + "\"}";
						break;
					}

					EdoImplementation.CertInfo cert;

					er = imp.GetCertificate(ct, out cert);

					response = "{\"status\":\"" + PkcsError2Status(er) + "\"";

					if (er == EdoImplementation.ERROR_OK && cert != null)
					{
						response += ",\"result\":{"
							+ "\"serial_number\":\"" + cert.sn + "\","
							+ "\"issuer\":\"" + cert.issuer + "\","
							+ "\"subject\":\"" + cert.subject + "\","
							+ "\"not_before\":\"" + cert.nbefore + "\","
							+ "\"not_after\":\"" + cert.nafter + "\","
							+ "\"value\":\"" + cert.value + "\","
							+ "\"pin_required\":";

						// The PIN lock state and length limits are sent only when a PIN is
						// required. Otherwise "pin_required" is simply false.
						if (cert.pinRequired)
						{
							response += "true,\"pin_locked\":";

							if (cert.pinLocked)
								response += "true";
							else
								response += "false";

							response += ",\"min_pin_len\":" + cert.minPinLen + ",\"max_pin_len\":" + cert.maxPinLen;
						}
						else
							response += "false";

						response += "}";
					}

					response += "}";

					break;

				default:
					// An unknown command still returns true, so the client gets an invalid_command
					// response and the errorText is also set for the caller.
					errorText = STATUS_COMMAND_INVALID;
					response = "{\"status\":\"" + STATUS_COMMAND_INVALID + "\"}";
					break;
			}

			return true;
		}

		public static int ERROR_OK = 0;
		public static int PROTOCOL_SYNTAX_ERROR = 1;
		public static int PROTOCOL_UNKNOWN_COMMAND = 2;
	}
}
