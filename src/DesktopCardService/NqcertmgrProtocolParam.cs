/*
 * Handles one card-service task over the koala protocol. The constructor stores a single JSON
 * request, GetRequest hands it out once, ProcessRequest parses and runs it, and SendResponse posts
 * the built reply back over HTTP. ProcessRequest must run before SendResponse, because
 * ProcessRequest sets lastCommandEndPoint from the request's sendResultTo field; until then
 * SendResponse reports success without sending anything. Commands either answer directly (hello)
 * or call NqcertmgrImplementation to make a key pair on a smart card or to store a certificate
 * downloaded from an https URL. All HTTP traffic goes through restCommand, which leaves its
 * failure text in exceptionText for the caller to log, and a server reply carrying close=true
 * clears the connected flag.
 */
using System;
using System.Net;
using System.Threading;
using System.Text;
using System.IO;

namespace DesktopCardService
{
    internal class NqcertmgrProtocolParam: ServerInterface
    {
        /// <summary>
        /// ERROR_OK (0) is what generate_key_pair compares the key generation result against before
        /// it adds the result block to the reply.
        /// </summary>
        public static int ERROR_OK = 0;
        public static int PROTOCOL_SYNTAX_ERROR = 1;
        public static int PROTOCOL_UNKNOWN_COMMAND = 2;

        private string task;
        private string request;
        private bool connected;
        /// <summary>
        /// Failure text from the last restCommand call. It is reset at the start of each call and
        /// of SendResponse, and it is exposed through the errorText property.
        /// </summary>
        private string exceptionText;
        /// <summary>
        /// True until GetRequest has handed out the stored request once.
        /// </summary>
        private bool requestAvailable;
        /// <summary>
        /// Reply URL taken from sendResultTo in ProcessRequest. Null means no command has been
        /// parsed yet, so SendResponse has nothing to post to.
        /// </summary>
        private string lastCommandEndPoint;
        private CancellationTokenSource can;
        /// <summary>
        /// Obtained from NqcertmgrImplementation.GetInstance and used for the card calls in
        /// ProcessRequest.
        /// </summary>
        private NqcertmgrImplementation imp;

        private const string HTTP_METHOD_GET = "GET";
        private const string HTTP_METHOD_POST = "POST";
        private const string HTTP_METHOD_PUT = "PUT";
        private const string HTTP_METHOD_DELETE = "DELETE";
        private const string CONTENT_TYPE_JSON = "application/json";
        private const string ACCEPT_JSON = "application/json; charset=UTF-8";
        public const string PROTOCOL_KOALA = "koala";

        /// <summary>
        /// Values for the status field of each JSON reply. PkcsError2Status maps implementation
        /// codes to these values, and some are set directly for parameter, download and command
        /// errors.
        /// </summary>
        private const string STATUS_OK = "ok";
        private const string STATUS_COMMAND_INVALID = "invalid_command";
        private const string STATUS_PARAMETER_INVALID = "invalid_parameter";
        private const string STATUS_NOT_IMPLEMENTED = "not_implemented";
        private const string STATUS_INTERNAL_ERROR = "internal_error";
        private const string STATUS_PKCS_LIBRARY_ERROR = "pkcs_library";
        private const string STATUS_PKCS_ERROR = "pkcs_error";
        private const string STATUS_CARD_NOT_FOUND = "card_not_found";
        private const string STATUS_CARD_NOT_INITIALIZED = "card_not_initialized";
        private const string STATUS_PIN_LOCKED = "pin_locked";
        private const string STATUS_KEY_NOT_FOUND = "key_not_found";
        private const string STATUS_USER_CANCELLED = "user_cancelled";
        private const string STATUS_AUTH_FAILED = "authentication_failed";
        private const string STATUS_DEVICE_FAILED = "device_failed";
        private const string STATUS_CERTIFICATE_EXIST = "certificate_exist";
        private const string STATUS_KEY_NOT_SUPPORTED = "key_not_supported";
        private const string STATUS_CERTIFICATE_DATA = "certificate_data";
        private const string STATUS_DOWNLOAD_ERROR = "download_error";
        private const string STATUS_DEVICE_MEMORY = "card_memory";

        private const string COMMAND_HELLO = "hello";
        private const string COMMAND_GENERATE_KEY_PAIR = "generate_key_pair";
        private const string COMMAND_STORE_CERTIFICATE = "store_certificate";

        /// <summary>
        /// Accepted key_alg values. Each is matched after the request value is upper-cased and maps
        /// to an algorithm and key length in generate_key_pair.
        /// </summary>
        private const string KEY_ALG_RSA2048 = "RSA2048";
        private const string KEY_ALG_RSA3072 = "RSA3072";
        private const string KEY_ALG_RSA4096 = "RSA4096";
        private const string KEY_ALG_EC_P256 = "EC_P256";
        private const string KEY_ALG_EC_P384 = "EC_P384";
        private const string KEY_ALG_EC_P521 = "EC_P521";
        private const string SEC_CARD = "smartcard";
        private const string SEC_CERTUM_CARD = "smartcard_certum";

        /// <summary>
        /// JSON field names read from requests and written into replies.
        /// </summary>
        private const string KEY_ALG = "key_alg";
        private const string CARD_ID = "smartcard_id";
        private const string CARD_MODEL = "smartcard_model";
        private const string CERTIFICATE = "certificate";
        private const string CERTIFICATE_URL = "certificate_url";

        /// <summary>
        /// Holds one task. taskContent is the whole request that GetRequest will return, and taskId
        /// is echoed as taskId in every reply. The session starts disconnected with a request
        /// pending.
        /// </summary>
        public NqcertmgrProtocolParam(string taskId, string taskContent, CancellationTokenSource cancelSource)
        {
            task = taskId;
            request = taskContent;
            connected = false;
            exceptionText = "";
            requestAvailable = true;
            lastCommandEndPoint = null;
            can = cancelSource;
            imp = NqcertmgrImplementation.GetInstance();
        }

        /// <summary>
        /// Returns exceptionText, the failure text of the last HTTP call; it is empty after a
        /// successful call.
        /// </summary>
        public string errorText
        {
            get { return exceptionText; }
        }

        string ServerInterface.GetInterfaceProtocolName()
        {
            return PROTOCOL_KOALA;
        }

        /// <summary>
        /// Sends one HTTP request to url and returns true, with the body in response, only when the
        /// server answers 200; on failure response is left unchanged. Each failure stage leaves a
        /// tagged message in exceptionText: RC:1 for a URL that Uri cannot parse, RC:2 for proxy
        /// setup, RC:3 and RC:4 for writing the body, RC:5 for an HTTP or network error, and RC:6
        /// for anything else while reading the response.
        /// </summary>
        private bool restCommand(string url,string method,string body, ref string response)
        {
            exceptionText = "";

            var requ = WebRequest.Create(url) as HttpWebRequest;
            requ.ContentType = CONTENT_TYPE_JSON;
            requ.Method = method;
            // Timeout is in milliseconds, so GetRequestStream and GetResponse each get 30 seconds.
            requ.Timeout = 30000;
            requ.KeepAlive = true;
            requ.Accept = ACCEPT_JSON;
            requ.UserAgent = "Mozilla/5.0";

            string responseBody;

            try
            {
                // The Host header is set from the parsed URL; a URL that Uri cannot parse ends the
                // call here with RC:1.
                var uri = new Uri(url);
                requ.Host = uri.Host;

            }
            catch(Exception e)
            {
                exceptionText = "[RC:1] " + e.Message;
                exceptionText += ";details:\n" + e.ToString();
                return false;
            }

            // Proxy settings come from Config. The port overrides the one in ProxyAddr only when
            // it is nonzero, and credentials are attached only when ProxyUser is non-empty; in
            // that branch the true argument makes local addresses bypass the proxy.
            if (Config.UseProxy)
            {
                try
                {
                    var uribuilder = new UriBuilder(Config.ProxyAddr);
                    if (Config.ProxyPort != 0)
                    {
                        uribuilder.Port = Config.ProxyPort;
                    }
                    if (Config.ProxyUser != "")
                    {
                        uribuilder.UserName = Config.ProxyUser;
                        if (Config.ProxyPass != "")
                        {
                            uribuilder.Password = Config.ProxyPass;
                        }
                        var proxyCred = new NetworkCredential(Config.ProxyUser, Config.ProxyPass);
                        requ.Proxy = new WebProxy(uribuilder.Uri, true, null, proxyCred);
                    }
                    else
                    {
                        requ.Proxy = new WebProxy(uribuilder.Uri);
                    }
                }
                catch (Exception e)
                {
                    exceptionText = "[RC:2] " + e.Message;
                    exceptionText += ";details:\n" + e.ToString();
                    return false;
                }
            }


            // A body is sent as UTF-8 with ContentLength set to its byte count, so "é" counts as 2
            // bytes. Without a body, ContentLength is 0 and the request carries no payload.
            if (body != null)
            {
                try
                {
                    byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
                    requ.ContentLength = bodyBytes.Length;
                    Stream strm = requ.GetRequestStream();
                    strm.Write(bodyBytes, 0, bodyBytes.Length);
                    strm.Close();
                }
                catch (WebException e)
                {
                    exceptionText = "[RC:3] " + e.Message + ";status:" + e.Status.ToString();
                    exceptionText += ";details:\n" + e.ToString();
                    return false;
                }
                catch (Exception e)
                {
                    exceptionText = "[RC:4] " + e.Message;
                    exceptionText += ";details:\n" + e.ToString();
                    return false;
                }
            } else
            {
                requ.ContentLength = 0;
            }

            responseBody = "";

            try
            {
                // GetResponse itself throws WebException for error statuses. A success status
                // other than 200, such as 204, is turned into a WebException here so that it also
                // fails, with its body already read into responseBody.
                var resp = requ.GetResponse() as HttpWebResponse;
                responseBody = new StreamReader(resp.GetResponseStream()).ReadToEnd();
                if (resp.StatusCode != HttpStatusCode.OK)
                {
                    throw new WebException("http.error." + resp.StatusCode.ToString());
                }
                if (responseBody == null)
                {
                    responseBody = "";
                }
                response = responseBody;

            }
            catch (WebException e)
            {
                // For a server error, the body of e.Response is read and appended as the message.
                // When e.Response is null, as with a timeout or the exception thrown above, the
                // read fails silently and responseBody keeps whatever was read before.
                try
                {
                    responseBody = new StreamReader(e.Response.GetResponseStream()).ReadToEnd();
                    if (responseBody == null)
                    {
                        responseBody = "";
                    }
                } catch { }

                exceptionText = "[RC:5] " + e.Message + ";status:" + e.Status.ToString();
                if (responseBody != "")
                {
                    exceptionText += ";message: " + responseBody; 
                }
                exceptionText += ";details:\n" + e.ToString();
                return false;
            }
            catch (Exception e)
            {
                exceptionText = "[RC:6] " + e.Message;
                exceptionText += ";details:\n" + e.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Connect and Disconnect only flip the connected flag; no network connection is opened or
        /// closed.
        /// </summary>
        bool ServerInterface.Connect()
        {
            connected = true;
            return true;
        }

        bool ServerInterface.Disconnect()
        {
            connected = false;
            return true;
        }

        /// <summary>
        /// Returns the stored request exactly once and logs it; later calls return false with
        /// reqString null.
        /// </summary>
        bool ServerInterface.GetRequest(out string reqString)
        {
            reqString = null;
            if (requestAvailable == true)
            {
                reqString = request;
                requestAvailable = false;
                MainForm.mLog.Log(false, "received:" + reqString, true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Posts respString to the endpoint set by the last ProcessRequest. A null endpoint returns
        /// true without sending, and an empty one returns false. On success the server's reply is
        /// logged; if that reply holds a boolean close that is true, connected is cleared so
        /// IsConnected reports false. A missing or false close leaves connected as it is.
        /// </summary>
        bool ServerInterface.SendResponse(string respString)
        {
            exceptionText = "";
            if (lastCommandEndPoint == null)
            {
                return true;
            }
            MainForm.mLog.Log(false, "sending:" + respString, true);
            if (lastCommandEndPoint == "")
            {
                MainForm.mLog.Log(false, "cant send response. no endpoint set", true);
                return false;
            }

            MainForm.mLog.Log(false, "posting... ", false);
            int tick = Environment.TickCount;
            string response = null;
            bool res = restCommand(lastCommandEndPoint, HTTP_METHOD_POST, respString, ref response);
            if (res)
            {
                MainForm.mLog.Log(false, STATUS_OK, tick, true);
                MainForm.mLog.Log(false, "response:" + response, true);
                bool close;
                if (JSONlib.getJsonBoolValue(response, "close", out close))
                {
                    if (close)
                    {
                        connected = false;
                        return res;
                    }
                }
            }
            else
            {
                MainForm.mLog.Log(false, "failed. reason: " + exceptionText, tick, true);
            }

           return res;
        }

        bool ServerInterface.IsConnected()
        {
            return connected;
        }

        /// <summary>
        /// Maps imp result codes to protocol status strings. Unlisted codes such as
        /// ERROR_NOT_SUPPORTED and ERROR_PKCS_LIBRARY fall through to internal_error.
        /// </summary>
        private static string PkcsError2Status(int sError)
        {
            switch (sError)
            {
                case NqcertmgrImplementation.ERROR_OK:
                    return STATUS_OK;
                case NqcertmgrImplementation.ERROR_PKCS:
                    return STATUS_PKCS_ERROR;
                case NqcertmgrImplementation.ERROR_CARD_NOT_FOUND:
                    return STATUS_CARD_NOT_FOUND;
                case NqcertmgrImplementation.ERROR_PIN_LOCKED:
                    return STATUS_PIN_LOCKED;
                case NqcertmgrImplementation.ERROR_CARD_NOT_INITIALIZED:
                    return STATUS_CARD_NOT_INITIALIZED;
                case NqcertmgrImplementation.ERROR_INTERNAL:
                    return STATUS_INTERNAL_ERROR;
                case NqcertmgrImplementation.ERROR_PIN_INCORRECT:
                    return STATUS_AUTH_FAILED;
                case NqcertmgrImplementation.ERROR_CERTIFICATE_EXIST:
                    return STATUS_CERTIFICATE_EXIST;
                case NqcertmgrImplementation.ERROR_DEVICE_FAILED:
                    return STATUS_DEVICE_FAILED;
                case NqcertmgrImplementation.ERROR_KEY_NOT_FOUND:
                    return STATUS_KEY_NOT_FOUND;
                case NqcertmgrImplementation.ERROR_USER_CANCELLED:
                    return STATUS_USER_CANCELLED;
                case NqcertmgrImplementation.ERROR_KEY_NOT_SUPPORTED:
                    return STATUS_KEY_NOT_SUPPORTED;
                case NqcertmgrImplementation.ERROR_CERTIFICATE_DATA:
                    return STATUS_CERTIFICATE_DATA;
                case NqcertmgrImplementation.ERROR_DEVICE_MEMORY:
                    return STATUS_DEVICE_MEMORY;
            }
            return STATUS_INTERNAL_ERROR;
        }

        /// <summary>
        /// Takes element 0 of the parsed request and requires command and sendResultTo, then checks
        /// that sendResultTo is an absolute https URL. It then runs the command and builds the JSON
        /// reply in response. Syntax or URL problems return false with errorText set. Command-level
        /// errors such as a bad key_alg or an unknown command go into the reply's status while the
        /// method still returns true. The exception is store_certificate, whose validation and
        /// download failures return false with a reply already built. The parameters request and
        /// errorText hide the field and property of the same names.
        /// </summary>
        bool ServerInterface.ProcessRequest(string request,byte []key,ref int iv, out string response,out string errorText)
        {
            response=null;
            errorText = "";
            string json = "";
            string command = null;

            try
            {
                // Each thrown message names the missing field, so a request without sendResultTo
                // fails with "json syntax: sendResultTo".
                json = JSONlib.getJsonStringTable(request)[0];
                if (JSONlib.getJsonStringValue(json, "command", out command) == false)
                {
                    throw new Exception("command");
                }

                if(JSONlib.getJsonStringValue(json, "sendResultTo", out this.lastCommandEndPoint) == false)
                {
                    throw new Exception("sendResultTo");
                }
            }
            catch (Exception e)
            {
                errorText = "json syntax: " + e.Message;
                return false;
            }

            try
            {
                var uri = new Uri(lastCommandEndPoint);
                bool allow = false;
                if (uri.Scheme == "https")
                {
                    allow = true;
                }
                if (!allow)
                {
                    throw new Exception("invalid scheme(" + uri.Scheme + ")");
                }
            }
            catch (Exception e)
            {
                errorText = "sendResultTo invalid: " + e.Message;
                return false;
            }

            switch (command)
            {
                case COMMAND_HELLO:
                    // hello needs no parameters and reports the running assembly version and the
                    // OS name under result.
                    response = "{\"taskId\":\"" + task + "\",\"status\":\"" + STATUS_OK + "\",\"result\":"  +
                                "{\"version\":\"" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() + "\"" +
                                ",\"system\":\"" + ThreadClass.getOsName() + "\"}" + "}";
                    break;

                case COMMAND_GENERATE_KEY_PAIR:
                    string alg = null;
                    try
                    {
                        // The lookup's return value is ignored, and alg is checked for null below;
                        // only an exception from the parser aborts the command with a syntax
                        // error.
                        JSONlib.getJsonStringValue(json, KEY_ALG, out alg);
                    }
                    catch
                    {
                        errorText = "json syntax";
                        return false;
                    }
                    {


                        int keyAlg = 0;
                        int keyLen = 0;
                        response = "{\"taskId\":\"" + task + "\",";
                        if (alg == null)
                        {
                            response += "\"status\":\"" + STATUS_PARAMETER_INVALID + "\",\"comment\":\"parameter 'key_alg' missing or has invalid value\"}";
                            break;
                        }

                        // Matching is case-insensitive through ToUpper. For example, "ec_p384"
                        // becomes EC_P384, which selects ALG_EC with length 384.
                        alg = alg.ToUpper();
                        switch (alg)
                        {
                            case KEY_ALG_RSA2048:
                                keyAlg = NqcertmgrImplementation.ALG_RSA;
                                keyLen = 2048;
                                break;
                            case KEY_ALG_RSA3072:
                                keyAlg = NqcertmgrImplementation.ALG_RSA;
                                keyLen = 3072;
                                break;
                            case KEY_ALG_RSA4096:
                                keyAlg = NqcertmgrImplementation.ALG_RSA;
                                keyLen = 4096;
                                break;
                            case KEY_ALG_EC_P256:
                                keyAlg = NqcertmgrImplementation.ALG_EC;
                                keyLen = 256;
                                break;
                            case KEY_ALG_EC_P384:
                                keyAlg = NqcertmgrImplementation.ALG_EC;
                                keyLen = 384;
                                break;
                            case KEY_ALG_EC_P521:
                                keyAlg = NqcertmgrImplementation.ALG_EC;
                                keyLen = 521;
                                break;
                            default:
                                response += "\"status\":\"" + STATUS_PARAMETER_INVALID
                                    + "\",\"comment\":\"parameter 'key_alg' has invalid value\"}";
                                break;
                        }
                        // keyAlg stays 0 only in the default branch above, which has already closed
                        // the JSON with an error status.
                        if (keyAlg == 0)
                        {
                            break;
                        }

                        int ret;
                        // Key generation always asks for a smart card key.
                        int keyFlags = NqcertmgrImplementation.ALG_FLAG_SMARTCARD;
                        // GenerateKeyPair returns the card's model, its id and a CSR. The status
                        // is mapped through PkcsError2Status, and the result block with the Base64
                        // CSR is added only when ret equals ERROR_OK.
                        ret = imp.GenerateKeyPair(keyAlg, keyLen, keyFlags, out string cardModel, out string cardId, out byte[] csr);

                        response += "\"status\":\"" + PkcsError2Status(ret) + "\"";
                        if (ret == ERROR_OK)
                        {
                            response += ",\"result\":{\"" + CARD_ID + "\":\"" + cardId + "\",\"" + CARD_MODEL + "\":\"" + cardModel + "\",\"csr\":\""
                                    + System.Convert.ToBase64String(csr) + "\"}";
                        }
                        response += "}";
                    }
                    break;

                case COMMAND_STORE_CERTIFICATE:
                    // All three parameters are read before any check; a null value is reported by
                    // the checks below rather than failing the parse.
                    string cardId2 = null;
                    string cardModel2 = null;
                    string certificateUrl = null;
                    try
                    {
                        JSONlib.getJsonStringValue(json, CARD_ID, out cardId2);
                        JSONlib.getJsonStringValue(json, CARD_MODEL, out cardModel2);
                        JSONlib.getJsonStringValue(json, CERTIFICATE_URL, out certificateUrl);
                    }
                    catch
                    {
                        errorText = "json syntax";
                        return false;
                    }
                    {
                        response = "{\"taskId\":\"" + task + "\",";
                        int cardType = 0;
                        byte[] cert = null;
                        // The checks run in order and the first failure wins: a missing id, model
                        // or URL, then an id over 32 characters, then a model that
                        // GetCardTypeByModel maps to 0, then a URL that is not https. Each check
                        // sets errorText, and any failure ends with invalid_parameter and that
                        // text as the comment.
                        if (cardId2 == null)
                        {
                            errorText = "parameter 'smartcard_id' missing or has invalid value";
                        }
                        else if (cardModel2 == null)
                        {
                            errorText = "parameter 'smartcard_model' missing or has invalid value";
                        }
                        else if (certificateUrl == null)
                        {
                            errorText = "parameter 'certificate_url' missing or has invalid value";
                        }
                        // Length is read only while errorText is still empty, which means none of
                        // the three values is null.
                        if ((errorText == "") && (cardId2.Length > 32))
                        {
                            errorText = "parameter 'smartcard_id' missing or has invalid value";
                        }

                        if (errorText == "")
                        {
                            cardType = NqcertmgrImplementation.GetCardTypeByModel(cardModel2);
                            if (cardType == 0)
                            {
                                errorText = "parameter 'smartcard_model' missing or has invalid value";
                            }
                        }

                        if (errorText == "")
                        {
                            try
                            {
                                var uri2 = new Uri(certificateUrl);
                                bool allow2 = false;
                                if (uri2.Scheme == "https")
                                {
                                    allow2 = true;
                                }
                                if (!allow2)
                                {
                                    throw new Exception("invalid scheme(" + uri2.Scheme + ")");
                                }
                            }
                            catch (Exception e)
                            {
                                errorText = "parameter 'certificate_url' invalid: " + e.Message;
                            }
                        }

                        if (errorText != "")
                        {
                            response += "\"status\":\"" + STATUS_PARAMETER_INVALID + "\",\"comment\":\"" + errorText + "\"}";
                            return false;
                        }

                        // The certificate is fetched with a GET to certificate_url. A failure
                        // gives download_error in the reply, with the detail only in the log.
                        string certificate = null;
                        string responseCert = "";
                        int tick2 = Environment.TickCount;
                        MainForm.mLog.Log(false, "downloading certificate... ", false);
                        if (!restCommand(certificateUrl, HTTP_METHOD_GET, null, ref responseCert))
                        {
                            MainForm.mLog.Log(false, "failed. reason: " + exceptionText, tick2, true);
                            response += "\"status\":\"" + STATUS_DOWNLOAD_ERROR + "\"}";
                            return false;
                        }
                        MainForm.mLog.Log(false, STATUS_OK, tick2, true);
                        MainForm.mLog.Log(false, responseCert, true);
                        try
                        {
                            // The downloaded body must be JSON with a Base64 string in its
                            // certificate field.
                            JSONlib.getJsonStringValue(responseCert, CERTIFICATE, out certificate);
                        }
                        catch
                        {
                            errorText = "json syntax";
                            response += "\"status\":\"" + STATUS_CERTIFICATE_DATA + "\"}";
                            return false;
                        }
                        if (certificate == null)
                        {
                            errorText = "parameter 'certificate' missing or has invalid value";
                        }
                        if (errorText == "")
                        {
                            try
                            {
                                // Base64 text over 11000 characters is rejected before decoding,
                                // which caps the decoded size at 8250 bytes (11000 / 4 * 3). Text
                                // that is not valid Base64 fails the same way.
                                if (certificate.Length > 11000)
                                {
                                    throw new Exception();
                                }
                                cert = Convert.FromBase64String(certificate);
                            }
                            catch
                            {
                                errorText = "parameter 'certificate' has invalid value";
                            }
                        }

                        if (errorText != "")
                        {
                            response += "\"status\":\"" + STATUS_CERTIFICATE_DATA + "\",\"comment\":\"" + errorText + "\"}";
                            return false;
                        }

                        // The card type, the card id and the decoded certificate bytes are passed
                        // to StoreCertificate; its result code becomes the status, and the method
                        // returns true.
                        int ret = imp.StoreCertificate(cardType, cardId2, cert);
                        response += "\"status\":\"" + PkcsError2Status(ret) + "\"}";
                    }
                    break;

                default:
                    // An unknown command sets errorText to invalid_command and still returns true,
                    // with a reply that carries the same status.
                    errorText=STATUS_COMMAND_INVALID;
                    response = "{\"taskId\":\"" + task + "\",\"status\":\"" + STATUS_COMMAND_INVALID + "\"}";
                    break;
            }

            return true;
        }
    }
}
