/*
 * Serves a WebSocket link to a remote server for the identity card. JSON text requests are
 * dispatched to the EdoImplementation reads, and JSON text responses are sent back. The
 * constructor prepares the socket, with an optional proxy from Config, and obtains the PKCS#11
 * implementation, which may be null. GetRequest, SendResponse and IsConnected work on the socket
 * that Connect opens; each socket call blocks on its async method and keeps any failure message
 * for errorText. ProcessRequest needs no socket: it maps implementation result codes to status
 * strings and builds the reply by string concatenation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.WebSockets.Managed;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace DesktopCardService
{
    class EdoProtocol : ServerInterface
    {
        private Uri server;
        private string task;
        /// <summary>
        /// Message of the last socket exception. It is reset at the start of each socket call, so
        /// errorText reflects only the latest call.
        /// </summary>
        private string exceptionText;

        private System.Net.WebSockets.Managed.ClientWebSocket ws;
        /// <summary>
        /// Shared cancellation source; its token aborts every blocking socket call.
        /// </summary>
        private CancellationTokenSource can;
        /// <summary>
        /// Null when the library could not be loaded or initialized; ProcessRequest then answers
        /// with the pkcs_library status.
        /// </summary>
        private EdoImplementation imp;

        public const string PROTOCOL_EDO = "edo";

        public static int ERROR_OK = 0;
        public static int PROTOCOL_SYNTAX_ERROR = 1;
        public static int PROTOCOL_UNKNOWN_COMMAND = 2;
          
        //this defines max websock message size; must be greater than required certificate size 9742 on 4096-bit key (incl. lv, it, issuer and sn) !!
        private const int maxDataLen = 16384;

        /// <summary>
        /// Values of the "status" field of responses. ERROR_PIN_INVALID and ERROR_INTERNAL both map
        /// to internal_error.
        /// </summary>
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

        /// <summary>
        /// Values accepted in the request's "command" field.
        /// </summary>
        private const string COMMAND_GET_CITIZEN_DATA = "get_citizen_data";
        private const string COMMAND_GET_CERTIFICATE = "get_certificate";

        /// <summary>
        /// Values accepted, in any case, in the "certificate_type" field; certType2Imp maps them to
        /// EdoImplementation codes.
        /// </summary>
        public const string CERT_TYPE_PRESENCE = "presence";
        public const string CERT_TYPE_AUTHENTICATION = "authentication";
        public const string CERT_TYPE_AUTHORIZATION = "authorization";
        public const string CERT_TYPE_QUALIFIED = "qualified";


        /// <summary>
        /// Builds the socket and its proxy settings but does not connect. If building the proxy
        /// throws, the exception is swallowed and the socket keeps whatever proxy settings had been
        /// applied before the failure.
        /// </summary>
        public EdoProtocol(string serverUrl, string taskId, CancellationTokenSource cancelSource)
        {
            server = new Uri(serverUrl);

            task = taskId;
            exceptionText = "";

            ws = new System.Net.WebSockets.Managed.ClientWebSocket();
            if (Config.UseProxy)
            {
                try
                {
                    // Port, user name and password are overridden only when configured. When a
                    // user is given, credentials are also set on the proxy object itself.
                    UriBuilder a = new UriBuilder(Config.ProxyAddr);
                    if (Config.ProxyPort != 0)
                        a.Port = Config.ProxyPort;
                    if (Config.ProxyUser != "")
                        a.UserName = Config.ProxyUser;
                    if (Config.ProxyPass != "")
                        a.Password = Config.ProxyPass;
                    ws.Options.Proxy = new WebProxy(a.Uri);
                    if (Config.ProxyUser != "")
                        ws.Options.Proxy.Credentials = new NetworkCredential(Config.ProxyUser, Config.ProxyPass);
                }
                catch { }
            }

            can = cancelSource;
            // A null result is kept for ProcessRequest to report; the library path is logged only
            // when loading succeeded.
            imp = EdoImplementation.GetInstance();
            if (imp != null)
               MainForm.mLog.Log(false, "PkcsLib:"+EdoImplementation.GetPkcsPath());
        }


        public string errorText
        {
            get { return exceptionText; }
        }

        string ServerInterface.GetInterfaceProtocolName()
        {
            return PROTOCOL_EDO;
        }


        /// <summary>
        /// Blocks until the WebSocket handshake completes or the token is cancelled; any failure
        /// returns false with exceptionText set.
        /// </summary>
        bool ServerInterface.Connect()
        {
            exceptionText = "";

            try
            {
                ws.ConnectAsync(server, can.Token).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                exceptionText = e.Message;
                return false;
            }

            return true;
        }


        /// <summary>
        /// Sends a normal close and disposes the socket. Only the constructor creates the socket,
        /// so this instance cannot reconnect afterwards.
        /// </summary>
        bool ServerInterface.Disconnect()
        {
            exceptionText = "";

            try
            {
                ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "close", can.Token).GetAwaiter().GetResult();
                ws.Dispose();
            }
            catch (Exception e)
            {
                exceptionText = e.Message;
                return false;
            }

            return true;
        }


        /// <summary>
        /// Reads one complete text message. Each ReceiveAsync writes at most maxDataLen bytes into
        /// the same buffer, and those bytes are appended until EndOfMessage, so a longer message is
        /// still assembled in full. Decoding waits for the whole message, so a multi-byte UTF-8
        /// character split across frames still decodes correctly.
        /// </summary>
        bool ServerInterface.GetRequest(out string reqString)
        {
            exceptionText = "";
            // Start tick handed to the completion log entries below.
            int tick = Environment.TickCount;
            reqString = null;

            MainForm.mLog.Log(false, "");
            MainForm.mLog.Log(true, "receiving... ", false);

            try
            {
                List<byte> rcvMsg = new List<byte>();
                ArraySegment<byte> rcvBytes = new ArraySegment<byte>(new byte[maxDataLen]);
                WebSocketReceiveResult wsr;
                do
                {
                    wsr = ws.ReceiveAsync(rcvBytes, can.Token).GetAwaiter().GetResult();
                    for (int i = 0; i < wsr.Count; i++)
                    {
                        rcvMsg.Add(rcvBytes.Array[i]);
                    }
                } while (!wsr.EndOfMessage);

                reqString = Encoding.UTF8.GetString(rcvMsg.ToArray(), 0, rcvMsg.Count);
            }
            catch (Exception e)
            {
                MainForm.mLog.Log(false, "failed. reason: " + e.Message, tick); 
                exceptionText = e.Message;
                return false;
            }

            MainForm.mLog.Log(false, STATUS_OK, tick);
            MainForm.mLog.Log(false, "received:"+reqString);
 
            return true;
        }


        /// <summary>
        /// Sends the whole response, UTF-8 encoded, as one final text frame and blocks until it is
        /// sent.
        /// </summary>
        bool ServerInterface.SendResponse(string respString)
        {
            exceptionText = "";
            int tick = Environment.TickCount;

            MainForm.mLog.Log(false, "sending:" + respString);
            MainForm.mLog.Log(false, "send... ", false);

            try
            {
                ArraySegment<Byte> b = new ArraySegment<byte>(Encoding.UTF8.GetBytes(respString));

                ws.SendAsync(b, WebSocketMessageType.Text, true, can.Token).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                MainForm.mLog.Log(false, "failed. reason: " + e.Message, tick); 
                exceptionText = e.Message;
                return false;
            }

            MainForm.mLog.Log(false, STATUS_OK, tick);

            return true;
        }


        /// <summary>
        /// Only the Open state counts as connected; any other state is logged by name.
        /// </summary>
        bool ServerInterface.IsConnected()
        {
 	        if (ws.State == WebSocketState.Open)
                return true;

            MainForm.mLog.Log(false, "web socket state: " + ws.State.ToString());
            return false;
        }

        /// <summary>
        /// Maps EdoImplementation result codes to protocol status strings, and any unknown code
        /// becomes internal_error. E.g. 9 gives certificate_not_found and 2 gives id_not_found.
        /// </summary>
        private static string PkcsError2Status(int pkcsError)
        {
          if (pkcsError == EdoImplementation.ERROR_OK)
             return STATUS_OK;

          if (pkcsError == EdoImplementation.ERROR_PKCS)
            return STATUS_PKCS_ERROR;

          if (pkcsError == EdoImplementation.ERROR_EDO_NOT_FOUND)
            return STATUS_EID_NOT_FOUND;

          if (pkcsError == EdoImplementation.ERROR_PIN_LOCKED)
            return STATUS_PIN_LOCKED;

          if (pkcsError == EdoImplementation.ERROR_PIN_LEN)
            return STATUS_PIN_LENGTH_INVALID;

          if (pkcsError == EdoImplementation.ERROR_PIN_INCORRECT)
            return STATUS_PIN_INCORRECT;

          if (pkcsError == EdoImplementation.ERROR_PIN_INVALID)
            return STATUS_INTERNAL_ERROR;
          
          if (pkcsError == EdoImplementation.ERROR_INTERNAL)
            return STATUS_INTERNAL_ERROR;

          if (pkcsError == EdoImplementation.ERROR_CERTIFICATE_NOT_FOUND)
            return STATUS_CERTIFICATE_NOT_FOUND;

          return STATUS_INTERNAL_ERROR;
        }


        /// <summary>
        /// Returns int.MaxValue for any unrecognized name, which ProcessRequest reports as an
        /// invalid parameter. Lowercasing lets "Qualified" and "QUALIFIED" both map to
        /// CERT_TYPE_QUALIFIED. The caller must not pass null, because ToLower is called on the
        /// argument.
        /// </summary>
        private int certType2Imp(string certType)
        {
            int t = int.MaxValue;

            switch (certType.ToLower())
            {
                case CERT_TYPE_PRESENCE:
                    t = EdoImplementation.CERT_TYPE_PRESENCE;
                    break;
                case CERT_TYPE_AUTHENTICATION:
                    t = EdoImplementation.CERT_TYPE_AUTHENTICATION;
                    break;
                case CERT_TYPE_AUTHORIZATION:
                    t = EdoImplementation.CERT_TYPE_AUTHORIZATION;
                    break;
                case CERT_TYPE_QUALIFIED:
                    t = EdoImplementation.CERT_TYPE_QUALIFIED;
                    break;
            }

            return t;
        }



 



        /// <summary>
        /// Parses the request, runs the command and builds the JSON response. It returns false only
        /// when parsing throws or "command" is missing. Every other outcome returns true with a
        /// status in response, including an unknown command or a missing library.
        /// </summary>
        bool ServerInterface.ProcessRequest(string request, byte[] key, ref int iv, out string response, out string errorText)
        {
            response = null;
            errorText = "";
            string command;
            int impErr;
            string certType = null;

            try
            {
              // Only the first element of the parsed table is read. A missing "command" is turned
              // into an exception so it shares the syntax-error path. The result of the
              // "certificate_type" lookup is ignored, so that field is optional.
              string[] table = JSONlib.getJsonStringTable(request);
              if (!JSONlib.getJsonStringValue(table[0], "command", out command))
                throw new Exception();

              JSONlib.getJsonStringValue(table[0], "certificate_type", out certType);
            }
            catch
            {
              errorText = "json syntax";
              return false;
            }

            // Checked after parsing, so malformed JSON is still reported as a syntax error when no
            // library is loaded.
            if (imp == null)
            {
              response = "{\"status\":\"" + STATUS_PKCS_LIBRARY_ERROR + "\"}";
              return true;
            }

            switch (command)
            {
                case COMMAND_GET_CITIZEN_DATA: 
                {
                  EdoImplementation.IcaoDataGroup[] data;
                  
                  impErr = imp.GetCitizenData(out data);

                  // The status is written first; "result" is appended only when the read succeeded
                  // and returned data.
                  response = "{\"status\":\"" + PkcsError2Status(impErr) + "\"";

                  if ((impErr != EdoImplementation.ERROR_OK) || (data == null))
                  {
                    response += "}";
                    break;
                  }

                  response += ",\"result\":{";

                  for (int i = 0; i < data.Length; i++)
                  {
                    if (i != 0)
                      response += ",";

                    // For the group named dg1, in any case, extra fields are sliced from its ASCII
                    // text at fixed positions and written before the raw group.
                    if (data[i].name.ToLower() == "dg1")
                    {
                      string addData = null;
                      try
                      {
                        string mrz = Encoding.ASCII.GetString(data[i].data);
                        // serial_number is 9 characters from position 10, sex is character 42 and
                        // pesel is 11 characters from 53. valid_to is "20" plus characters 43 to
                        // 48 taken in pairs, e.g. ABCDEF there gives 20AB-CD-EF.
                        addData = "\"serial_number\":\"" + mrz.Substring(10, 9)
                          + "\",\"valid_to\":\"20" + mrz[43] + mrz[44] + "-" + mrz[45] + mrz[46] + "-" + mrz[47] + mrz[48] + "\""
                          + ",\"sex\":\"" + mrz[42]
                          + "\",\"pesel\":\"" + mrz.Substring(53, 11)+ "\"";
                        // The text from position 65, with trailing '<' removed, is split at the
                        // first "<<". The part before it becomes the surname, with '<' turned into
                        // '-', and the part after it the name, with '<' turned into spaces. E.g.
                        // AAA<BBB<<CCC<DDD gives AAA-BBB and CCC DDD. The trailing comma lets the
                        // raw group key follow.
                        string name = (mrz.Substring(65)).TrimEnd(new char[]{'<'});
                        addData += ",\"surname\":\""+name.Substring(0, name.IndexOf("<<")).Replace('<', '-') +
                            "\",\"name\"" + ":\""+name.Substring(name.IndexOf("<<") + 2).Replace('<', ' ')+"\",";
                      }
                      catch
                      {
                        // Any slicing failure, such as text that is too short or has no "<<",
                        // drops all extracted fields; the raw dg1 group is still sent below.
                        addData = null;
                      }
                      if (addData!=null)
                         response += addData;
                    }

                    // Every group, dg1 included, is sent under its own name as the Base64 of its
                    // raw bytes.
                    response += "\"" + data[i].name + "\":\"" + Convert.ToBase64String(data[i].data) + "\"";
                  }

                  // Closes the result object, then the outer response object.
                  response += "}";
                  response += "}";

                  break;
                }
 
                case COMMAND_GET_CERTIFICATE:
                {
                  int certTypeImp = int.MaxValue;
                  EdoImplementation.CertInfo cert;
                  
                  // A missing or unknown certificate_type produces an invalid_parameter response
                  // with the reason as "comment", and the card is not read; errorText carries the
                  // same reason back to the caller.
                  if (certType == null)
                    errorText = "parameter 'certificate_type' missing";
                  else
                  {
                    certTypeImp = certType2Imp(certType);
                    if (certTypeImp == int.MaxValue)
                      errorText = "parameter 'certificate_type' has invalid value";
                  }
                  
                  if (errorText != "")
                  {
                    response = "{\"status\":\"" + STATUS_PARAMETER_INVALID + "\",\"comment\":\""+errorText+"\"}";
                    break;
                  }

                  impErr = imp.GetCertificate(certTypeImp, out cert);

                  response = "{\"status\":\"" + PkcsError2Status(impErr) +"\"";

                  if (impErr == EdoImplementation.ERROR_OK && cert!=null)
                  {
                    // Issuer and subject go through encodeJsonString, while the other certificate
                    // fields are inserted as they are.
                    response += ",\"result\":{\"serial_number\":\"" + cert.sn
                        + "\",\"issuer\":\"" + JSONlib.encodeJsonString(cert.issuer)
                        + "\",\"subject\":\"" + JSONlib.encodeJsonString(cert.subject)
                        + "\",\"not_before\":\"" + cert.nbefore + "\",\"not_after\":\"" + cert.nafter 
                        + "\",\"value\":\"" + cert.value + "\",\"pin_required\":";

                    // PIN lock state and length limits are included only when the token requires a
                    // login.
                    if (cert.pinRequired)
                    {
                      response += "true,\"pin_locked\":";
                      if (cert.pinLocked)
                         response += "true";
                      else
                         response += "false";
                  
                      response += ",\"min_pin_len\":" + cert.minPinLen.ToString() 
                                + ",\"max_pin_len\":" + cert.maxPinLen.ToString();
                    }
                    else
                      response += "false";
                    
                    response += "}";
                  }

                  response += "}";

                  break;
                }

                // An unknown command still returns true, with invalid_command as both the status
                // and errorText.
                default: 
                {
                  errorText = STATUS_COMMAND_INVALID;
                  response = "{\"status\":\"" + STATUS_COMMAND_INVALID + "\"}";
                  break;
                }
            }

            return true;
        }
    }
}
