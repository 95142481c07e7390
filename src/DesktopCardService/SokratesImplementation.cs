/*
 * Wraps a PKCS #11 module to manage smart cards: it lists readers, cards, keys and certificates,
 * changes and resets PINs, generates RSA and EC key pairs, and stores or deletes certificates.
 * GetInstance loads and initializes the module. Every card operation then calls getSession, which
 * runs ListCards again, picks the card whose serial number matches and opens a read-write session
 * that the operation closes before it returns. Operations that need the user or SO PIN go through
 * loginSession, which maps PKCS #11 PIN results to this class's ERROR_ codes and refreshes the
 * retry counter read from the token info. Results come back as int ERROR_ codes with data in out
 * parameters, diagnostics go through LogPkcsError, and storing or deleting a certificate also
 * calls exports of native libraries that are loaded for each call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using ASN1Lib;
using PKCS11Wrapper;
using System.Linq;

namespace DesktopCardService
{
    /// <summary>
    /// All methods share the single wrapper in p, with no locking. Each public card operation opens
    /// its own session through getSession and closes it before returning normally.
    /// </summary>
    internal class SokratesImplementation
    {
        /// <summary>
        /// Assigned only in GetInstance, so an instance made with the implicit constructor has p
        /// null; the finalizer checks for that.
        /// </summary>
        private Pkcs11Wrapper p;

        // Card types
        public const string CardModelUnknown     = "unknown";
        /// <summary>
        /// These model strings are compared with the model that GetTokenInfo reports. The key
        /// generation methods use them to decide which key lengths or curves are accepted, and a
        /// model matching none of them skips those checks.
        /// </summary>
        public const string CardModelStarcos30   = "cryptoCertum 3.0";
        public const string CardModelStarcos32   = "cryptoCertum 3.2";
        public const string CardModelStarcos35   = "cryptoCertum 3.5";
        public const string CardModelStarcos36   = "cryptoCertum 3.6";
        public const string CardModelStarcos37   = "cryptoCertum 3.7";

        // Key types
        public const string KeyTypeRSA           = "RSA";
        /// <summary>
        /// These strings fill KeyInfo.type and CertInfo.pubkey_type. KeyTypeRSA is also compared
        /// with the public key OID friendly name in the certificate registration helpers, so
        /// changing it changes which native library gets called; EC certificates are matched there
        /// by the literal "ECC" instead.
        /// </summary>
        public const string KeyTypeEC            = "EC";

        // Date time format (UTC)
        private const string IvDateTimeFormat    = "u";   // same as "yyyy'-'MM'-'dd HH':'mm':'ss'Z'"

        // Readers
        public const string WindowsHelloReader   = "Windows Hello";

        // ECC curves (NOTE: only F(p) curves supported, no F(2^m))
        public const string EcName_secp256k1     = "secp256k1";
        /// <summary>
        /// Each curve has a display name and a byte array. EcParams2CurveName compares the card's
        /// CKA_EC_PARAMS bytes, and a certificate's key algorithm parameters, against these arrays
        /// byte for byte. EcCurveName2Params returns one of the arrays itself, not a copy, and that
        /// array is sent to the card as CKA_EC_PARAMS.
        /// </summary>
        public static readonly byte[] EcOid_secp256k1 = new byte[] { 0x06, 0x05, 0x2b, 0x81, 0x04, 0x00, 0x0A };
        public const string EcName_P256          = "P-256";
        public static readonly byte[] EcOid_P256 = new byte[] { 0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07 };
        public const string EcName_P384          = "P-384"; 
        public static readonly byte[] EcOid_P384 = new byte[] { 0x06, 0x05, 0x2B, 0x81, 0x04, 0x00, 0x22 };
        public const string EcName_P521          = "P-521";
        public static readonly byte[] EcOid_P521 = new byte[] { 0x06, 0x05, 0x2B, 0x81, 0x04, 0x00, 0x23 };
        public const string EcName_brainpoolP256r1   = "brainpoolP256r1";
        public static readonly byte[] EcOid_brainpoolP256r1 = new byte[] { 0x06, 0x09, 0x2B, 0x24, 0x03, 0x03, 0x02, 0x08, 0x01, 0x01, 0x07 };
        public const string EcName_brainpoolP384r1   = "brainpoolP384r1";
        public static readonly byte[] EcOid_brainpoolP384r1 = new byte[] { 0x06, 0x09, 0x2B, 0x24, 0x03, 0x03, 0x02, 0x08, 0x01, 0x01, 0x0B };
        public const string EcName_brainpoolP512r1   = "brainpoolP512r1";
        public static readonly byte[] EcOid_brainpoolP512r1 = new byte[] { 0x06, 0x09, 0x2B, 0x24, 0x03, 0x03, 0x02, 0x08, 0x01, 0x01, 0x0D };

        // Errors
        public const int ERROR_OK                    = 0x00; // No error / success
        public const int ERROR_PKCS                  = 0x01; // Other PKCS #11 errors
        public const int ERROR_CARD_NOT_FOUND        = 0x02; // supported card not found
        public const int ERROR_PIN_LOCKED            = 0x03; // PIN is blocked
        public const int ERROR_PIN_LEN               = 0x04; // PIN is of invalid length
        public const int ERROR_PIN_INCORRECT         = 0x05; // PIN is unrecognizable
        /// <summary>
        /// Returned by getSession when the matching token does not report an initialized user PIN.
        /// </summary>
        public const int ERROR_CARD_NOT_INITIALIZED  = 0x06;
        /// <summary>
        /// Also returned when an attribute comes back with an unexpected count or value type, and
        /// by StoreCertificate when the certificate cannot be parsed.
        /// </summary>
        public const int ERROR_INTERNAL              = 0x07; // internal error
        /// <summary>
        /// Returned by the key generation methods, before any login, when the card model rejects
        /// the requested key length or curve.
        /// </summary>
        public const int ERROR_NOT_SUPPORTED         = 0x08; // function not supported
        /// <summary>
        /// Returned when no public key (DeleteKeyPair, StoreCertificate) or no certificate
        /// (DeleteCertificate) matches the value given.
        /// </summary>
        public const int ERROR_OBJECT_NOT_FOUND      = 0x09;
        /// <summary>
        /// Returned by StoreCertificate when the card already holds a certificate with the key's
        /// CKA_ID.
        /// </summary>
        public const int ERROR_ALREADY_EXIST         = 0x0A;
        /// <summary>
        /// Mapped from CKR_PIN_INVALID for the user PIN; ERROR_PUK_INVALID is the SO counterpart.
        /// </summary>
        public const int ERROR_PIN_INVALID           = 0x0B;
        public const int ERROR_PUK_LOCKED            = 0x0C; // PUK is blocked
        public const int ERROR_PUK_LEN               = 0x0D; // PUK is of invalid length
        public const int ERROR_PUK_INCORRECT         = 0x0E; // PUK is unrecognizable
        public const int ERROR_PUK_INVALID           = 0x0F;

        // P/Invoke
        [System.Runtime.InteropServices.DllImport("kernel32", CharSet=System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern IntPtr LoadLibrary(string libName);
        /// <summary>
        /// These kernel32 imports let the certificate registration helpers load a native library
        /// for one call, look up one export by name and release the library afterwards. The ANSI
        /// charset fits GetProcAddress, which takes only ANSI names.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32", CharSet=System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern IntPtr GetProcAddress(IntPtr libHandle, string funcName);
        [System.Runtime.InteropServices.DllImport("kernel32")]
        public static extern bool FreeLibrary(IntPtr libHandle);

        /// <summary>
        /// Loads the named PKCS #11 module and calls its initialize function with argument 0. It
        /// returns null if either step fails, and unloads the module when only initialization
        /// failed, so no half-initialized instance is returned. Callers must check for null before
        /// using any other method.
        /// </summary>
        public static SokratesImplementation GetInstance(string pkcsName)
        {
            SokratesImplementation r = new SokratesImplementation();
            r.p = new Pkcs11Wrapper();
            // A module that failed to load has nothing to unload, so null is returned directly.
            if (r.p.LoadPKCS11(pkcsName) != Pkcs11Const.CKR_OK)
                return null;
            if (r.p.W_Initialize(0) != Pkcs11Const.CKR_OK)
            {
                r.p.UnloadPKCS11();
                return null;
            }
            return r;
        }

        /// <summary>
        /// The module is unloaded only here, when the instance is garbage collected; there is no
        /// explicit release method.
        /// </summary>
        ~SokratesImplementation()
        {
            if (p != null)
                p.UnloadPKCS11();
        }

        /// <summary>
        /// Builds one log line from its parts: "prefix:" when a prefix is given, the error in hex
        /// with an H suffix when it is not CKR_OK, the session's device error when available, then
        /// the suffix. For example, prefix "ListKeys", error 0 and suffix "keys count = 2" give
        /// "ListKeys:keys count = 2", while error 160 with no suffix gives "ListKeys:A0H ". Callers
        /// pass 0 for both session and error to use it as a plain log call.
        /// </summary>
        private void LogPkcsError(string prefix, uint ses, uint error, string suffix)
        {
            string s = "";
            WK_SESSION_INFO si = new WK_SESSION_INFO();

            if (prefix != null)
                s += prefix + ":";
            if (error != Pkcs11Const.CKR_OK)
                s += error.ToString("X") + "H ";

            // Device error details are fetched only for CKR_FUNCTION_FAILED with a real session handle.
            // For any other result the session info is not queried.
            if (ses != 0 && error == Pkcs11Const.CKR_FUNCTION_FAILED)
                if (p.W_GetSessionInfo(ses, ref si) == Pkcs11Const.CKR_OK)
                    s += "devError=" + si.ulDeviceError.ToString("X") + "H ";

            if (suffix != null)
                s += suffix;

            MainForm.mLog.Log(false, s, true);
        }

        /// <summary>
        /// Both getters report the module's file name and version as the wrapper reads them,
        /// without touching any card.
        /// </summary>
        public string GetPkcsPath()
        {
            return p.GetPKCS11FileName();
        }
        public string GetPkcsVersion()
        {
            return p.GetPKCS11FileVersion();
        }

        // Readers and cards
        public class ReaderInfo
        {
            public string name;
            /// <summary>
            /// Set from the slot's CKF_TOKEN_PRESENT flag at the moment of listing.
            /// </summary>
            public bool cardPresent;
        }
        /// <summary>
        /// Reports each reader's description and whether a card is in it, covering every slot and
        /// not only those holding a token. A slot whose info cannot be read is logged and skipped
        /// rather than failing the call; only a failing slot list returns ERROR_PKCS. With no
        /// usable readers the method still returns ERROR_OK but leaves retVal null, not an empty
        /// array, so callers must check for null.
        /// </summary>
        public int ListReaders(out ReaderInfo[] retVal)
        {
            uint pkcsRes;
            uint[] slotList;
            WK_SLOT_INFO si = new WK_SLOT_INFO();
            List<ReaderInfo> rlist = new List<ReaderInfo>();
            ReaderInfo ri;

            retVal = null;

            // false asks for all slots, empty readers included, unlike the true passed in
            // ListCards.
            pkcsRes = p.W_GetSlotList(false, out slotList);
            if(pkcsRes != 0)
            {
                LogPkcsError("ListReaders.GetSlotList", 0, pkcsRes, null);
                return ERROR_PKCS;
            }

            for (int i = 0; i < slotList.Length; i++)
            {
                pkcsRes = p.W_GetSlotInfo(slotList[i], ref si);
                if(pkcsRes != 0)
                {
                    // The number in this log prefix is the 1-based position in slotList, not the
                    // slot ID.
                    LogPkcsError("ListReaders.GetSlotInfo(" + (i+1).ToString() + ")", 0, pkcsRes, null);
                    continue;
                }
                // Slots whose description starts with WindowsHelloReader, compared without regard
                // to case, are left out.
                if (si.slotDescription.StartsWith(WindowsHelloReader, StringComparison.OrdinalIgnoreCase))
                    continue;
                ri = new ReaderInfo();
                ri.name = si.slotDescription;
                if ((si.flags & Pkcs11Const.CKF_TOKEN_PRESENT) != 0)
                    ri.cardPresent = true;
                else
                    ri.cardPresent = false;
                rlist.Add(ri);
            }
            if (rlist.Count > 0)
                retVal = rlist.ToArray();

            LogPkcsError("ListReaders", 0, pkcsRes, "readers count = " + rlist.Count.ToString());

            return ERROR_OK;
        }

        /// <summary>
        /// One entry per token-bearing slot whose token info could be read. pinCounter and
        /// pukCounter are filled only when cardInitialized is true and stay 0 otherwise.
        /// </summary>
        public class CardInfo
        {
            /// <summary>
            /// The PKCS #11 slot ID that getSession uses to open a session on this card.
            /// </summary>
            public uint slotID;
            public string readerName;
            public string cardModel;
            /// <summary>
            /// Token serial number; getSession matches the caller's card number against this exact
            /// string.
            /// </summary>
            public string cardExtNr;
            public string cardIntNr;
            public uint minPinLen;
            public uint maxPinLen;
            public bool cardInitialized;
            public uint pinCounter;
            public uint pukCounter;
            public string cardCert;
        }
        /// <summary>
        /// Fills a CardInfo for each token-bearing slot from that token's info, skipping
        /// WindowsHelloReader slots. A token whose info cannot be read is logged and left out of
        /// the result, even though its CardInfo had already been given the unknown model. Like
        /// ListReaders, it returns ERROR_OK with retVal null when nothing is found. getSession
        /// calls it again for every card operation, so any probing done here repeats on each call.
        /// </summary>
        public int ListCards(out CardInfo[] retVal)
        {
            uint pkcsRes;
            uint[] slotList;
            WK_SLOT_INFO si = new WK_SLOT_INFO();
            WK_TOKEN_INFO ti = new WK_TOKEN_INFO();
            List<CardInfo> clist = new List<CardInfo>();
            CardInfo ci;

            retVal = null;

            // true limits the list to slots with a token present.
            pkcsRes = p.W_GetSlotList(true, out slotList);
            if(pkcsRes != 0)
            {
                LogPkcsError("ListCards.GetSlotList", 0, pkcsRes, null);
                return ERROR_PKCS;
            }

            for (int i = 0; i < slotList.Length; i++)
            {
                pkcsRes = p.W_GetSlotInfo(slotList[i], ref si);
                if(pkcsRes != 0)
                {
                    LogPkcsError("ListCards.GetSlotInfo(" + (i+1).ToString() + ")", 0, pkcsRes, null);
                    continue;
                }
                if (si.slotDescription.StartsWith(WindowsHelloReader, StringComparison.OrdinalIgnoreCase))
                    continue;
                
                ci = new CardInfo();
                ci.slotID = slotList[i];
                ci.readerName = si.slotDescription;

                // Token info supplies the model, the serial number, the PIN length limits and the
                // flags; cardIntNr is taken from the token's utcTime field.
                pkcsRes = p.W_GetTokenInfo(slotList[i], ref ti); 
                if (pkcsRes != 0)
                {
                    LogPkcsError("ListCards.GetTokenInfo(" + ci.readerName + ")", 0, pkcsRes, null);
                    ci.cardModel = CardModelUnknown;
                }
                else
                {
                    ci.cardModel = ti.model;
                    ci.cardExtNr = ti.serialNumber;
                    ci.cardIntNr = ti.utcTime;
                    ci.minPinLen = ti.ulMinPinLen;
                    ci.maxPinLen = ti.ulMaxPinLen;
                    // Retry counters are read only for initialized tokens: the user PIN counter
                    // from firmwareVersion.minor and the SO counter from hardwareVersion.minor,
                    // the same mapping getPinCounter uses.
                    if ((ti.flags & Pkcs11Const.CKF_USER_PIN_INITIALIZED) != 0)
                    {
                        ci.cardInitialized = true;
                        ci.pinCounter = ti.firmwareVersion.minor;
                        ci.pukCounter = ti.hardwareVersion.minor;
                    }
                    else
                    {
                        ci.cardInitialized = false;
                    }

                    // ulMaxRwSessionCount is read as two 16-bit halves: the upper half must be
                    // 0xFFFF and the lower half must lie strictly between 256 and 4096. For
                    // example, 0xFFFF0400 passes with a length of 1024, so a session is opened,
                    // 1024 random bytes are requested from the token and their Base64 text is
                    // stored in cardCert. 0xFFFF0100 (256), or any other upper half, leaves
                    // cardCert null.
                    if (ti.ulMaxRwSessionCount >> 16 == 0xFFFF && (ti.ulMaxRwSessionCount & 0xFFFF) > 256 && (ti.ulMaxRwSessionCount & 0xFFFF) < 4096)
                    {
                        uint ses = 0;
                        if (p.W_OpenSession(slotList[i], Pkcs11Const.CKF_SERIAL_SESSION, ref ses) == Pkcs11Const.CKR_OK)
                        {
                            byte[] d = new byte[ti.ulMaxRwSessionCount & 0xFFFF];
                            if (p.W_GenerateRandom(ses, ref d) == Pkcs11Const.CKR_OK)
                                ci.cardCert = Convert.ToBase64String(d);
                            // The probe session is closed whether or not random generation
                            // succeeded.
                            p.W_CloseSession(ses);
                        }
                    }

                    clist.Add(ci);
                }
            }
            if (clist.Count > 0)
                retVal = clist.ToArray();

            LogPkcsError("ListCards", 0, pkcsRes, "card count = " + clist.Count.ToString());
            
            return ERROR_OK;
        }

        // Certs
        public class CertInfo
        {
            /// <summary>
            /// Filled by ListCards' sibling ListCerts: sn is the certificate serial as hex text and
            /// the dates are UTC in the "u" format. The pubkey_ fields stay empty strings for keys
            /// that are neither RSA nor EC, or whose encoding cannot be parsed.
            /// </summary>
            public string sn;
            public string subject_cn;
            /// <summary>
            /// Holds the subject's SERIALNUMBER attribute, or an empty string when there is none.
            /// </summary>
            public string subject_sn;
            public string issuer_cn;
            public string nbefore;
            public string nafter;
            public string pubkey_type;
            public string pubkey_param;
            public string pubkey_value;
            public string value;
        }

        // Calls
        private int getSession(string cardExtNr, ref uint ses, out string cardModel)
        {
            // Finds the card by serial number in a fresh ListCards result and opens a read-write
            // serial session on its slot, returning the handle in ses and the token model in
            // cardModel. Errors from ListCards are passed through unchanged. A missing card gives
            // ERROR_CARD_NOT_FOUND, and a session that cannot be opened gives ERROR_PKCS.
            int err;
            uint pkcsRes;
            CardInfo[] cardList = null;

            // cardModel stays null on every failure path.
            cardModel = null;

            err = ListCards(out cardList);
            if (err != ERROR_OK)
                return err;

            // ses is cleared only after ListCards succeeds. If ListCards fails, callers rely on
            // their own initial value of 0, which every caller in this class sets before calling.
            ses = 0;
            
            uint slotID = 0;
            bool found = false;
            if (cardList != null)
                for (int i = 0; i < cardList.Length; i++)
                {
                    // The comparison is ordinal and case-sensitive, and the first card with a
                    // matching serial wins. An uninitialized match ends the search with
                    // ERROR_CARD_NOT_INITIALIZED instead of trying later cards.
                    if (cardList[i].cardExtNr == cardExtNr)
                    {
                        if (!cardList[i].cardInitialized)
                            return ERROR_CARD_NOT_INITIALIZED;
                        slotID = cardList[i].slotID;
                        cardModel = cardList[i].cardModel;
                        found = true;
                        break;
                    }
                }
            if (!found)
                return ERROR_CARD_NOT_FOUND;

            // The session is read-write because callers create and destroy token objects in it;
            // each caller closes it when ses is nonzero.
            pkcsRes = p.W_OpenSession(slotID, Pkcs11Const.CKF_SERIAL_SESSION | Pkcs11Const.CKF_RW_SESSION, ref ses);
            if (pkcsRes != Pkcs11Const.CKR_OK)
            {
                LogPkcsError("getSession.OpenSession", 0, pkcsRes, null);
                return ERROR_PKCS;
            }

            // err still holds ERROR_OK from ListCards at this point.
            return err;
        }

        /// <summary>
        /// Overload for callers that do not need the card model.
        /// </summary>
        private int getSession(string cardExtNr, ref uint ses)
        {
            string cardModel;
            return getSession(cardExtNr, ref ses, out cardModel);
        }

        /// <summary>
        /// Reads the retry counter for the token behind an open session. The slot comes from the
        /// session info; then the SO counter is taken from hardwareVersion.minor, or the user
        /// counter from firmwareVersion.minor. pinCounter is assigned only on success, so on
        /// ERROR_PKCS the caller's previous value is kept.
        /// </summary>
        private int getPinCounter(uint ses, bool so, ref uint pinCounter)
        {
            uint pkcsRes;
            WK_SESSION_INFO si = new WK_SESSION_INFO();
            WK_TOKEN_INFO ti = new WK_TOKEN_INFO();

            pkcsRes = p.W_GetSessionInfo(ses, ref si);
            if (pkcsRes != Pkcs11Const.CKR_OK)
            {
                LogPkcsError("getPinCounter.GetSessionInfo", 0, pkcsRes, null);
                return ERROR_PKCS;
            }
            pkcsRes = p.W_GetTokenInfo(si.slotID, ref ti);
            if (pkcsRes != Pkcs11Const.CKR_OK)
            {
                LogPkcsError("getPinCounter.GetTokenInfo", 0, pkcsRes, null);
                return ERROR_PKCS;
            }
            if (so)
                pinCounter = ti.hardwareVersion.minor;
            else
                pinCounter = ti.firmwareVersion.minor;

            return ERROR_OK;
        }

        /// <summary>
        /// Reads the token's minimum and maximum PIN lengths through the session's slot. SetPukPin
        /// applies the same bounds to both the new PUK and the new PIN. The outputs are left
        /// unchanged when either query fails.
        /// </summary>
        private int getPinMinMax(uint ses, ref uint pinMin, ref uint pinMax)
        {
            uint pkcsRes;
            WK_SESSION_INFO si = new WK_SESSION_INFO();
            WK_TOKEN_INFO ti = new WK_TOKEN_INFO();

            pkcsRes = p.W_GetSessionInfo(ses, ref si);
            if (pkcsRes != Pkcs11Const.CKR_OK)
            {
                LogPkcsError("getPinMinMax.GetSessionInfo", 0, pkcsRes, null);
                return ERROR_PKCS;
            }
            pkcsRes = p.W_GetTokenInfo(si.slotID, ref ti);
            if (pkcsRes != Pkcs11Const.CKR_OK)
            {
                LogPkcsError("getPinMinMax.GetTokenInfo", 0, pkcsRes, null);
                return ERROR_PKCS;
            }

            pinMin = ti.ulMinPinLen;
            pinMax = ti.ulMaxPinLen;

            return ERROR_OK;
        }

        /// <summary>
        /// Logs the session in as SO (so true, with the PIN treated as the PUK) or as user, and
        /// turns the four PIN-related results into the matching PUK_ or PIN_ code. Any other
        /// failure is logged with device detail and returns ERROR_PKCS immediately, without reading
        /// the counter. For the four PIN errors the counter is still refreshed but the refresh
        /// result is dropped, so the caller gets the PIN error together with the remaining tries.
        /// After a successful login, a failed counter read becomes the return value.
        /// </summary>
        private int loginSession(uint ses, bool so, string pin, ref uint pinCounter)
        {
            uint pkcsRes;
            int err = ERROR_OK;
            
            // so selects both the PKCS #11 user type and which family of ERROR_ codes is returned;
            // the two branches differ only in those.
            if (so)
            {
                pkcsRes = p.W_Login(ses, Pkcs11Const.CKU_SO, pin);
                switch (pkcsRes)
                {
                    case Pkcs11Const.CKR_OK:
                        break;
                    case Pkcs11Const.CKR_PIN_INVALID:
                        err = ERROR_PUK_INVALID;
                        break;
                    case Pkcs11Const.CKR_PIN_LEN_RANGE:
                        err = ERROR_PUK_LEN;
                        break;
                    case Pkcs11Const.CKR_PIN_INCORRECT:
                        err = ERROR_PUK_INCORRECT;
                        break;
                    case Pkcs11Const.CKR_PIN_LOCKED:
                        err = ERROR_PUK_LOCKED;
                        break;
                    default:
                        LogPkcsError("loginSession.Login(so)", ses, pkcsRes, null);
                        return ERROR_PKCS;
                }
            }
            else
            {
                pkcsRes = p.W_Login(ses, Pkcs11Const.CKU_USER, pin);
                switch (pkcsRes)
                {
                    case Pkcs11Const.CKR_OK:
                        break;
                    case Pkcs11Const.CKR_PIN_INVALID:
                        err = ERROR_PIN_INVALID;
                        break;
                    case Pkcs11Const.CKR_PIN_LEN_RANGE:
                        err = ERROR_PIN_LEN;
                        break;
                    case Pkcs11Const.CKR_PIN_INCORRECT:
                        err = ERROR_PIN_INCORRECT;
                        break;
                    case Pkcs11Const.CKR_PIN_LOCKED:
                        err = ERROR_PIN_LOCKED;
                        break;
                    default:
                        LogPkcsError("loginSession.Login(user)", ses, pkcsRes, null);
                        return ERROR_PKCS;
                }
            }

            if (err == ERROR_OK)
                err = getPinCounter(ses, so, ref pinCounter);
            else
                getPinCounter(ses, so, ref pinCounter);

            return err;
        }

        /// <summary>
        /// Maps encoded curve parameters to a display name by exact byte comparison with each
        /// EcOid_ array, in order. Null or unmatched input returns CardModelUnknown, the string
        /// "unknown", which is reused here for an unknown curve. It recognizes more curves than
        /// EcCurveName2Params can request.
        /// </summary>
        public static string EcParams2CurveName(byte[] oid)
        {
            if (oid != null)
            {
                if (oid.SequenceEqual(EcOid_secp256k1)) return EcName_secp256k1;
                if (oid.SequenceEqual(EcOid_P256)) return EcName_P256;
                if (oid.SequenceEqual(EcOid_P384)) return EcName_P384;
                if (oid.SequenceEqual(EcOid_P521)) return EcName_P521;
                if (oid.SequenceEqual(EcOid_brainpoolP256r1)) return EcName_brainpoolP256r1;
                if (oid.SequenceEqual(EcOid_brainpoolP384r1)) return EcName_brainpoolP384r1;
                if (oid.SequenceEqual(EcOid_brainpoolP512r1)) return EcName_brainpoolP512r1;
            }
            return CardModelUnknown;
        }

        /// <summary>
        /// Accepts only P-256, P-384 and P-521, compared without regard to case, so "p-384" returns
        /// EcOid_P384. The other named curves can be recognized on a card but not requested. A null
        /// curveName throws inside the try and, like any unknown name, yields null;
        /// GenerateECKeyPair treats null as unsupported for the newer card models.
        /// </summary>
        public static byte[] EcCurveName2Params(string curveName)
        {
            try
            {
                if (curveName.Equals(EcName_P256, StringComparison.InvariantCultureIgnoreCase)) return EcOid_P256;
                if (curveName.Equals(EcName_P384, StringComparison.InvariantCultureIgnoreCase)) return EcOid_P384;
                if (curveName.Equals(EcName_P521, StringComparison.InvariantCultureIgnoreCase)) return EcOid_P521;
            }
            catch { }

            return null;
        }


        /// <summary>
        /// type is KeyTypeRSA or KeyTypeEC. param is the modulus length in bits as decimal text for
        /// RSA, or a curve name for EC. value is the Base64 CKA_PUBLIC_KEY_INFO of the public key,
        /// the same form DeleteKeyPair expects as keyValue. proofOfGeneration is the optional
        /// Base64 vendor attribute.
        /// </summary>
        public class KeyInfo
        {
            public string type;
            public string param;
            public string value;
            public string proofOfGeneration;
        }
        /// <summary>
        /// Lists the token's public key objects without logging in and describes each RSA or EC
        /// key. Keys whose type or key-specific attributes cannot be read are logged and skipped,
        /// and other key types are skipped silently. An attribute that comes back with the wrong
        /// count or value type instead stops the whole listing with ERROR_INTERNAL. On any error
        /// retVal is returned as null, even if some keys had already been collected.
        /// </summary>
        public int ListKeys(string cardNr, out KeyInfo[] retVal)
        {
            int err;
            uint ses = 0;
            retVal = null;

            err = getSession(cardNr, ref ses);
            if (err == ERROR_OK)
            {
                uint pkcsRes;
                uint[] objList;
                pkcsRes = p.W_FindObjects(ses, 
                    new WK_ATTRIBUTE[] { 
                        new WK_ATTRIBUTE(Pkcs11Const.CKA_TOKEN, Pkcs11Const.CK_TRUE), 
                        new WK_ATTRIBUTE(Pkcs11Const.CKA_CLASS, Pkcs11Const.CKO_PUBLIC_KEY) 
                    },
                    out objList);
                if (pkcsRes != Pkcs11Const.CKR_OK)
                {
                    LogPkcsError("ListKeys.FindObjects", ses, pkcsRes, null);
                    err = ERROR_PKCS;
                }
                else
                {
                    WK_ATTRIBUTE[] attrs;
                    List<KeyInfo> klist = new List<KeyInfo>();
                    KeyInfo ki = null;
                    // In this loop, continue inside the switch moves on to the next object, while
                    // break leaves only the switch; the err check after the switch then breaks out
                    // of the loop.
                    for (int i = 0; i < objList.Length; i++)
                    {
                        pkcsRes = p.W_GetAttributeValue(ses, objList[i], new uint[] { Pkcs11Const.CKA_KEY_TYPE }, out attrs);
                        if(pkcsRes != Pkcs11Const.CKR_OK || attrs == null)
                        {
                            LogPkcsError("ListKeys.GetAttributeValue(type)", ses, pkcsRes, null);
                            continue;
                        }
                        // An object whose key type does not come back as a single uint is skipped
                        // without logging.
                        if (attrs.Length == 1 && attrs[0].value.GetType() == typeof(uint))
                        {
                            uint ktype = (uint)attrs[0].value;
                            switch (ktype)
                            {
                                case Pkcs11Const.CKK_RSA:
                                    pkcsRes = p.W_GetAttributeValue(ses, objList[i], new uint[] { Pkcs11Const.CKA_MODULUS_BITS, Pkcs11Const.CKA_PUBLIC_KEY_INFO }, out attrs);
                                    if (pkcsRes != Pkcs11Const.CKR_OK || attrs == null)
                                    {
                                        LogPkcsError("ListKeys.GetAttributeValue(RSA)", ses, pkcsRes, null);
                                        continue;
                                    }
                                    if (attrs.Length != 2)
                                    {
                                        err = ERROR_INTERNAL;
                                        break;
                                    }
                                    if (attrs[0].value.GetType() != typeof(uint) || attrs[1].value.GetType() != typeof(byte[]))
                                    {
                                        err = ERROR_INTERNAL;
                                        break;
                                    }
                                    ki = new KeyInfo();
                                    ki.type = KeyTypeRSA;
                                    // For RSA, param is CKA_MODULUS_BITS as decimal text, for
                                    // example "2048".
                                    ki.param = ((uint)attrs[0].value).ToString();
                                    ki.value = Convert.ToBase64String((byte[])attrs[1].value);
                                    break;
                                case Pkcs11Const.CKK_EC:
                                    pkcsRes = p.W_GetAttributeValue(ses, objList[i], new uint[] { Pkcs11Const.CKA_EC_PARAMS, Pkcs11Const.CKA_PUBLIC_KEY_INFO }, out attrs);
                                    if (pkcsRes != Pkcs11Const.CKR_OK || attrs == null)
                                    {
                                        LogPkcsError("ListKeys.GetAttributeValue(EC)", ses, pkcsRes, null);
                                        continue;
                                    }
                                    if (attrs.Length != 2)
                                    {
                                        err = ERROR_INTERNAL;
                                        break;
                                    }
                                    if (attrs[0].value.GetType() != typeof(byte[]) || attrs[1].value.GetType() != typeof(byte[]))
                                    {
                                        err = ERROR_INTERNAL;
                                        break;
                                    }
                                    ki = new KeyInfo();
                                    ki.type = KeyTypeEC;
                                    // For EC, param is the curve name, or "unknown" for parameters
                                    // that are not in the table.
                                    ki.param = EcParams2CurveName((byte[])attrs[0].value);
                                    ki.value = Convert.ToBase64String((byte[])attrs[1].value);
                                    break;
                                default:
                                    continue;
                            }
                            if (err != ERROR_OK)
                                break;
                            // CKA_VENDOR_DEFINED + 1 is optional: when it cannot be read or has
                            // the wrong shape, the key is still listed, with proofOfGeneration
                            // null.
                            pkcsRes = p.W_GetAttributeValue(ses, objList[i], new uint[] { Pkcs11Const.CKA_VENDOR_DEFINED + 1 }, out attrs);
                            if (pkcsRes == Pkcs11Const.CKR_OK && attrs != null)
                                if(attrs.Length == 1) 
                                    if(attrs[0].value.GetType() == typeof(byte[]))
                                        ki.proofOfGeneration = Convert.ToBase64String((byte[])attrs[0].value);
                            klist.Add(ki);
                        }
                    }
                    // On success this is an empty array, not null, when the card holds no public
                    // keys, unlike ListReaders and ListCards.
                    retVal = klist.ToArray();
                }
            }

            if (ses != 0)
                p.W_CloseSession(ses);

            // retVal has always been assigned when err is still ERROR_OK, because every failure
            // before the assignment changes err.
            if (err == ERROR_OK)
                LogPkcsError("ListKeys", 0, 0, "keys count = " + retVal.Length.ToString());
            else
                retVal = null;

            return err;
        }


        /// <summary>
        /// Lists certificate objects without logging in and decodes each CKA_VALUE with
        /// X509Certificate2. Values that cannot be read are logged and skipped, and values of the
        /// wrong shape are skipped silently. A certificate that throws while being parsed is logged
        /// with the exception message and left out. Unlike ListKeys, no attribute problem fails the
        /// call, so success returns every parsable certificate, possibly as an empty array.
        /// </summary>
        public int ListCerts(string cardNr, out CertInfo[] retVal)
        {
            int err;
            uint ses = 0;
            retVal = null;

            err = getSession(cardNr, ref ses);
            if (err == ERROR_OK)
            {
                uint pkcsRes;
                uint[] objList;
                pkcsRes = p.W_FindObjects(ses, 
                    new WK_ATTRIBUTE[] { 
                        new WK_ATTRIBUTE(Pkcs11Const.CKA_TOKEN, Pkcs11Const.CK_TRUE), 
                        new WK_ATTRIBUTE(Pkcs11Const.CKA_CLASS, Pkcs11Const.CKO_CERTIFICATE) 
                    },
                    out objList);
                if (pkcsRes != Pkcs11Const.CKR_OK)
                {
                    LogPkcsError("ListCerts.FindObjects", ses, pkcsRes, null);
                    err = ERROR_PKCS;
                }
                else
                {
                    WK_ATTRIBUTE[] attrs;
                    List<CertInfo> clist = new List<CertInfo>();
                    CertInfo ci;
                    for (int i = 0; i < objList.Length; i++)
                    {
                        pkcsRes = p.W_GetAttributeValue(ses, objList[i], new uint[] { Pkcs11Const.CKA_VALUE }, out attrs);
                        if (pkcsRes != Pkcs11Const.CKR_OK || attrs == null)
                        {
                            LogPkcsError("ListCerts.GetAttributeValue(value)", ses, pkcsRes, null);
                            continue;
                        }
                        if (attrs.Length == 1 && attrs[0].value.GetType() == typeof(byte[]))
                        {
                            ci = new CertInfo();
                            try
                            {
                                // X509Certificate2 throws for bytes it cannot parse; the catch
                                // below logs the message and skips only this object.
                                X509Certificate2 cert = new X509Certificate2((byte[])attrs[0].value);
                                ci.sn = cert.SerialNumber; 
                                ci.issuer_cn = cert.GetNameInfo(X509NameType.SimpleName, true);
                                ci.subject_cn = cert.GetNameInfo(X509NameType.SimpleName, false);
                                ci.subject_sn = "";
                                // SubjectName.Format(true) puts each name component on its own
                                // line. The SERIALNUMBER line's value becomes subject_sn, and when
                                // there are several, the last one is kept.
                                foreach(string rdn in cert.SubjectName.Format(true).Split(new string[]{Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    if(rdn.StartsWith("SERIALNUMBER="))
                                        ci.subject_sn = rdn.Substring("SERIALNUMBER=".Length);
                                }
                                ci.nbefore = cert.NotBefore.ToUniversalTime().ToString(IvDateTimeFormat);
                                ci.nafter = cert.NotAfter.ToUniversalTime().ToString(IvDateTimeFormat);
                                ci.pubkey_type = "";
                                ci.pubkey_param = "";
                                ci.pubkey_value = "";
                                // The algorithm is chosen by the public key OID. The RSA
                                // encryption OID gives the key size in bits, and the EC public key
                                // OID gives the curve name through the encoded algorithm
                                // parameters and EcParams2CurveName. Any other algorithm keeps an
                                // empty type and parameter.
                                if (cert.PublicKey.Oid.Value == "1.2.840.113549.1.1.1")
                                {
                                    ci.pubkey_type = KeyTypeRSA;
                                    ci.pubkey_param = cert.PublicKey.Key.KeySize.ToString();
                                }
                                else if (cert.PublicKey.Oid.Value == "1.2.840.10045.2.1")
                                {
                                    ci.pubkey_type = KeyTypeEC;
                                    ci.pubkey_param = EcParams2CurveName(cert.GetKeyAlgorithmParameters());
                                }
                                byte[] certRoot;
                                uint parsedTo = 0;
                                ASN1Lib.X509Utils.TBSCertificate tbsCert;
                                byte[] certSig, certSigAlg;
                                // pubkey_value is the subject public key info re-encoded by
                                // ASN1Lib, not by X509Certificate2. StoreCertificate searches
                                // CKA_PUBLIC_KEY_INFO with this same encoding, so it has to match
                                // the card's attribute byte for byte for certificates and keys to
                                // pair up. If either parse step returns false, the field stays
                                // empty but the certificate is still listed.
                                if (ASN1Lib.X509Utils.parseCertificate((byte[])attrs[0].value, out certRoot, ref parsedTo, out certSigAlg, out certSig))
                                {
                                    if (ASN1Lib.X509Utils.parseTBSCertificate(certRoot, out tbsCert))
                                        ci.pubkey_value = Convert.ToBase64String(tbsCert.subjectPublicKeyInfo.Encode());
                                }
                                // The raw CKA_VALUE bytes as Base64, the form DeleteCertificate
                                // takes as certValue.
                                ci.value = Convert.ToBase64String((byte[])attrs[0].value);
                            }
                            catch (Exception ex)
                            {
                                LogPkcsError("ListCerts.X509Certificate2", 0, 0, ex.Message);
                                continue;
                            }
                            clist.Add(ci);
                        }

                    }
                    retVal = clist.ToArray();
                }
            }

            if (ses != 0)
                p.W_CloseSession(ses);

            if (err == ERROR_OK)
                LogPkcsError("ListCerts", 0, 0, "certs count = " + retVal.Length.ToString());
            else
                retVal = null;

            return err;
        }


        /// <summary>
        /// Changes the user PIN (so false) or the SO PIN (so true). It logs in with oldPin as that
        /// user, then calls SetPIN with the old and new values on the logged-in session. SetPIN
        /// errors map to the same PIN or PUK codes as in loginSession, and pinCounter is refreshed
        /// afterwards, so the caller gets the latest count for every recognized outcome.
        /// </summary>
        public int ChangePin(string cardNr, bool so, string oldPin, string newPin, ref uint pinCounter)
        {
            int err = ERROR_OK;
            uint pkcsRes;
            uint ses = 0;
            
            err = getSession(cardNr, ref ses);
            if (err == ERROR_OK)
            {
                err = loginSession(ses, so, oldPin, ref pinCounter);
                if (err == ERROR_OK)
                {
                    // Called while the login is still active, so SetPIN changes the credential of
                    // the user type just logged in.
                    pkcsRes = p.W_SetPIN(ses, oldPin, newPin);
                    switch (pkcsRes)
                    {
                        case Pkcs11Const.CKR_OK:
                            break;
                        case Pkcs11Const.CKR_PIN_INVALID:
                            if (so) err = ERROR_PUK_INVALID;
                            else err = ERROR_PIN_INVALID;
                            break;
                        case Pkcs11Const.CKR_PIN_LEN_RANGE:
                            if (so) err = ERROR_PUK_LEN;
                            else err = ERROR_PIN_LEN;
                            break;
                        case Pkcs11Const.CKR_PIN_INCORRECT:
                            if (so) err = ERROR_PUK_INCORRECT;
                            else err = ERROR_PIN_INCORRECT;
                            break;
                        case Pkcs11Const.CKR_PIN_LOCKED:
                            if (so) err = ERROR_PUK_LOCKED;
                            else err = ERROR_PIN_LOCKED;
                            break;
                        default:
                            LogPkcsError("ChangePin", ses, pkcsRes, null);
                            err = ERROR_PKCS;
                            // goto L_exit skips the counter refresh for results that are not
                            // recognized.
                            goto L_exit;
                    }
                    if(err == ERROR_OK)
                        err = getPinCounter(ses, so, ref pinCounter);
                    else
                        getPinCounter(ses, so, ref pinCounter);
                }
            }

            // Shared exit for every path: the session from getSession is closed only if one was
            // opened.
            L_exit:
            if (ses != 0)
                p.W_CloseSession(ses);

            // Outcomes that reflect a PIN decision log the counter alongside the code; other
            // errors log only the code.
            switch (err)
            {
                case ERROR_OK:
                case ERROR_PIN_LOCKED:
                case ERROR_PIN_LEN:
                case ERROR_PIN_INCORRECT:
                case ERROR_PIN_INVALID:
                case ERROR_PUK_LOCKED:
                case ERROR_PUK_LEN:
                case ERROR_PUK_INCORRECT:
                case ERROR_PUK_INVALID:
                    LogPkcsError("ChangePin", 0, 0, "err = "+err.ToString()+", pinCount = "+pinCounter.ToString());
                    break;
                default:
                    LogPkcsError("ChangePin", 0, 0, "err = "+err.ToString());
                    break;
            }

            return err;
        }


        /// <summary>
        /// Unblocks the user PIN: it logs in as SO with the PUK, which updates pukCounter, and then
        /// InitPIN sets newPin as the user PIN. On success pinCounter is first set to 3 and then
        /// re-read from the token, so 3 remains only if that read fails. InitPIN errors become PIN
        /// codes and the counter is still re-read for them; an unrecognized result skips to L_exit.
        /// </summary>
        public int ResetPin(string cardNr, string puk, string newPin, ref uint pukCounter, ref uint pinCounter)
        {
            int err = ERROR_OK;
            uint pkcsRes;
            uint ses = 0;
            
            err = getSession(cardNr, ref ses);
            if (err == ERROR_OK)
            {
                err = loginSession(ses, true, puk, ref pukCounter);
                if (err == ERROR_OK)
                {
                    // InitPIN, issued on the SO session, sets the user PIN without needing the old
                    // one.
                    pkcsRes = p.W_InitPIN(ses, newPin);
                    switch (pkcsRes)
                    {
                        case Pkcs11Const.CKR_OK:
                            pinCounter = 3;
                            break;
                        case Pkcs11Const.CKR_PIN_INVALID:
                            err = ERROR_PIN_INVALID;
                            break;
                        case Pkcs11Const.CKR_PIN_LEN_RANGE:
                            err = ERROR_PIN_LEN;
                            break;
                        case Pkcs11Const.CKR_PIN_INCORRECT:
                            err = ERROR_PIN_INCORRECT;
                            break;
                        default:
                            LogPkcsError("ResetPin", ses, pkcsRes, null);
                            err = ERROR_PKCS;
                            goto L_exit;
                    }
                    // The refresh result is ignored so that it cannot replace the InitPIN outcome.
                    getPinCounter(ses, false, ref pinCounter);
                }
            }

            L_exit:
            if (ses != 0)
                p.W_CloseSession(ses);

            // Same logging rule as ChangePin, except that the count written is pukCounter.
            switch (err)
            {
                case ERROR_OK:
                case ERROR_PIN_LOCKED:
                case ERROR_PIN_LEN:
                case ERROR_PIN_INCORRECT:
                case ERROR_PIN_INVALID:
                case ERROR_PUK_LOCKED:
                case ERROR_PUK_LEN:
                case ERROR_PUK_INCORRECT:
                case ERROR_PUK_INVALID:
                    LogPkcsError("ResetPin", 0, 0, "err = "+err.ToString()+", pukCount = "+pukCounter.ToString());
                    break;
                default:
                    LogPkcsError("ResetPin", 0, 0, "err = "+err.ToString());
                    break;
            }
            
            return err;
        }


        /// <summary>
        /// Replaces the PUK (the SO PIN) and then the user PIN in one session, logged in as SO with
        /// the current PUK. Both new values are checked against the token's PIN length limits
        /// before any login, so a bad length costs no PUK attempt. If setting the new user PIN
        /// fails, the PUK is changed back to the old value and the result of that revert is logged;
        /// the method still returns the PIN error.
        /// </summary>
        public int SetPukPin(string cardNr, string puk, string newPuk, string newPin, ref uint pukCounter, ref uint pinCounter)
        {
            int err = ERROR_OK;
            uint pkcsRes;
            uint ses = 0;

            uint pinMin = 0;
            uint pinMax = 0;
            int tmpCnt;
            
            err = getSession(cardNr, ref ses);
            if (err == ERROR_OK)
            {
                err = getPinMinMax(ses, ref pinMin, ref pinMax);
                if (err == ERROR_OK)
                {
                    // Lengths are counted in UTF-8 bytes, not characters. With limits 4 and 8, a
                    // new PUK of "123" (3 bytes) gives ERROR_PUK_LEN and the new PIN is not
                    // checked at all, while "ää" counts as 4 bytes and passes.
                    tmpCnt = System.Text.Encoding.UTF8.GetByteCount(newPuk);
                    if (tmpCnt < pinMin || tmpCnt > pinMax)
                        err = ERROR_PUK_LEN;
                    else
                    {
                        tmpCnt = System.Text.Encoding.UTF8.GetByteCount(newPin);
                        if (tmpCnt < pinMin || tmpCnt > pinMax)
                            err = ERROR_PIN_LEN;
                    }
                    if (err == ERROR_OK)
                    {
                        err = loginSession(ses, true, puk, ref pukCounter);
                        if (err == ERROR_OK)
                        {
                            // SetPIN on the SO session changes the SO credential, here the PUK,
                            // from puk to newPuk. Any failure becomes ERROR_PKCS rather than a PUK
                            // code.
                            pkcsRes = p.W_SetPIN(ses, puk, newPuk);
                            if (pkcsRes != Pkcs11Const.CKR_OK)
                            {
                                LogPkcsError("SetPukPin(1)", ses, pkcsRes, null);
                                err = ERROR_PKCS;
                            }
                            else
                            {
                                // Refreshes the PUK counter after the change; its result is
                                // ignored.
                                getPinCounter(ses, true, ref pukCounter);
                                pkcsRes = p.W_InitPIN(ses, newPin);
                                switch (pkcsRes)
                                {
                                    case Pkcs11Const.CKR_OK:
                                        // 3 stays only until the refresh that follows replaces it
                                        // with the token's count.
                                        pinCounter = 3;
                                        break;
                                    case Pkcs11Const.CKR_PIN_INVALID:
                                        err = ERROR_PIN_INVALID;
                                        break;
                                    case Pkcs11Const.CKR_PIN_LEN_RANGE:
                                        err = ERROR_PIN_LEN;
                                        break;
                                    case Pkcs11Const.CKR_PIN_INCORRECT:
                                        err = ERROR_PIN_INCORRECT;
                                        break;
                                    default:
                                        LogPkcsError("SetPukPin(2)", ses, pkcsRes, null);
                                        err = ERROR_PKCS;
                                        break;
                                }
                                if (err == ERROR_OK)
                                    getPinCounter(ses, false, ref pinCounter);
                                else
                                {
                                    // The revert passes newPuk as the current value and puk as the
                                    // new one, undoing the earlier SetPIN so the card keeps the
                                    // old PUK when the PIN step fails.
                                    uint pkcsRes2 = p.W_SetPIN(ses, newPuk, puk);
                                    LogPkcsError("SetPukPin(revert)", ses, pkcsRes2, null);
                                }
                            }
                        }
                    }
                }
            }

            if (ses != 0)
                p.W_CloseSession(ses);

            // ERROR_PIN_LEN and ERROR_PUK_LEN are not in this list, so length failures are logged
            // without the count, unlike in ChangePin and ResetPin.
            switch (err)
            {
                case ERROR_OK:
                case ERROR_PIN_LOCKED:
                case ERROR_PIN_INCORRECT:
                case ERROR_PIN_INVALID:
                case ERROR_PUK_LOCKED:
                case ERROR_PUK_INCORRECT:
                case ERROR_PUK_INVALID:
                    LogPkcsError("SetPukPin", 0, 0, "err = " + err.ToString() + ", pukCount = " + pukCounter.ToString());
                    break;
                default:
                    LogPkcsError("SetPukPin", 0, 0, "err = " + err.ToString());
                    break;
            }

            return err;
        }


        /// <summary>
        /// Generates an RSA key pair on the card after checking keyLen against the card model and
        /// logging in as user. CardModelStarcos30 and CardModelStarcos32 accept only 2048 bits, the
        /// three newer models accept 2048, 3072 or 4096, and other models get no length check. The
        /// checks come before login, so an unsupported length uses no PIN attempt. On success, key
        /// holds the new public key info in Base64 and, when the card provides it, the proof of
        /// generation.
        /// </summary>
        public int GenerateRSAKeyPair(string cardNr, string pin, int keyLen, out KeyInfo key, ref uint pinCounter)
        {
            int err;
            uint pkcsRes;
            uint ses = 0;
            uint pubKey = 0;
            uint privKey = 0;
            key = null;

            string cardModel = null;
            err = getSession(cardNr, ref ses, out cardModel);
            if (err == ERROR_OK)
            {
                if(cardModel.Equals(CardModelStarcos30) || cardModel.Equals(CardModelStarcos32))
                    if(keyLen != 2048)
                        { err = ERROR_NOT_SUPPORTED; goto L_exit; }
                if(cardModel.Equals(CardModelStarcos35) || cardModel.Equals(CardModelStarcos36) || cardModel.Equals(CardModelStarcos37))
                    switch(keyLen)
                    {
                        case 2048 : 
                        case 3072 : 
                        case 4096 : break;
                        default : 
                            err = ERROR_NOT_SUPPORTED;
                            goto L_exit;
                    }
            
                err = loginSession(ses, false, pin, ref pinCounter);
                if (err == ERROR_OK)
                {
                    // The 20 random bytes become the CKA_ID of both keys; DeleteKeyPair and
                    // StoreCertificate later find the private key and certificate through this
                    // shared ID.
                    byte[] seed = new byte[20];
                    new Random().NextBytes(seed);
                    // The exponent bytes 01 00 01 encode 65537. Both objects are token objects, so
                    // they stay on the card, and the private key is marked private and sensitive.
                    pkcsRes = p.W_GenerateKeyPair(ses,
                        new WK_MECHANISM(Pkcs11Const.CKM_RSA_PKCS_KEY_PAIR_GEN, null),
                        new WK_ATTRIBUTE[] { 
                            new WK_ATTRIBUTE(Pkcs11Const.CKA_TOKEN, Pkcs11Const.CK_TRUE),
                            new WK_ATTRIBUTE(Pkcs11Const.CKA_CLASS, Pkcs11Const.CKO_PUBLIC_KEY),
                            new WK_ATTRIBUTE(Pkcs11Const.CKA_KEY_TYPE, Pkcs11Const.CKK_RSA),
                            new WK_ATTRIBUTE(Pkcs11Const.CKA_MODULUS_BITS, keyLen),
                            new WK_ATTRIBUTE(Pkcs11Const.CKA_PUBLIC_EXPONENT, new byte[]{ 0x01, 0x00, 0x01 }),
                            new WK_ATTRIBUTE(Pkcs11Const.CKA_ID, seed)
                        },
                        new WK_ATTRIBUTE[] {
                            new WK_ATTRIBUTE(Pkcs11Const.CKA_TOKEN, Pkcs11Const.CK_TRUE),
                            new WK_ATTRIBUTE(Pkcs11Const.CKA_CLASS, Pkcs11Const.CKO_PRIVATE_KEY),
                            new WK_ATTRIBUTE(Pkcs11Const.CKA_KEY_TYPE, Pkcs11Const.CKK_RSA),
                            new WK_ATTRIBUTE(Pkcs11Const.CKA_PRIVATE, Pkcs11Const.CK_TRUE),
                            new WK_ATTRIBUTE(Pkcs11Const.CKA_SENSITIVE, Pkcs11Const.CK_TRUE),
                            new WK_ATTRIBUTE(Pkcs11Const.CKA_ID, seed)
                        }, 
                        ref pubKey, ref privKey);
                    // 0 is passed as the session here, so LogPkcsError does not fetch device error
                    // detail.
                    if (pkcsRes != Pkcs11Const.CKR_OK)
                    {
                        LogPkcsError("GenerateRSAKeyPair.GenerateKeyPair", 0, pkcsRes, null);
                        err = ERROR_PKCS;
                    }
                    else
                    {
                        WK_ATTRIBUTE[] attrs = null;
                        pkcsRes = p.W_GetAttributeValue(ses, pubKey, new uint[] { Pkcs11Const.CKA_PUBLIC_KEY_INFO }, out attrs);
                        if (pkcsRes != Pkcs11Const.CKR_OK)
                        {
                            LogPkcsError("GenerateRSAKeyPair.GetAttributeValue", 0, pkcsRes, null);
                            err = ERROR_PKCS;
                        }
                        else if (attrs.Length != 1)
                            err = ERROR_INTERNAL;
                        else if (attrs[0].value.GetType() != typeof(byte[]))
                            err = ERROR_INTERNAL;
                        else
                        {
                            key = new KeyInfo();
                            key.type = KeyTypeRSA;
                            key.param = keyLen.ToString();
                            key.value = Convert.ToBase64String((byte[])attrs[0].value);
                            // Unlike the key itself, a missing or unreadable proof attribute is
                            // only logged; the method still returns ERROR_OK with
                            // proofOfGeneration null.
                            pkcsRes = p.W_GetAttributeValue(ses, pubKey, new uint[] { Pkcs11Const.CKA_VENDOR_DEFINED + 1 }, out attrs);
                            if (pkcsRes != Pkcs11Const.CKR_OK || attrs == null)
                                LogPkcsError("GenerateRSAKeyPair.GetAttributeValue(CKA_VENDOR_DEFINED_1)", ses, pkcsRes, null);
                            else if (attrs.Length == 1)
                                if (attrs[0].value.GetType() == typeof(byte[]))
                                    key.proofOfGeneration = Convert.ToBase64String((byte[])attrs[0].value);
                        }
                    }
                }
            }

            // The model checks jump here with the session still open, so the close below releases
            // it.
            L_exit:
            if (ses != 0)
                p.W_CloseSession(ses);

            return err;
        }

        /// <summary>
        /// Generates an EC key pair on the named curve after model checks and a user login.
        /// CardModelStarcos30 and CardModelStarcos32 reject EC entirely, the three newer models
        /// accept only curves that EcCurveName2Params knows, and other models skip the curve check.
        /// The returned key has no proofOfGeneration, because this path reads no vendor attribute.
        /// </summary>
        public int GenerateECKeyPair(string cardNr, string pin, string curve, out KeyInfo key, ref uint pinCounter)
        {
            int err;
            uint pkcsRes;
            uint ses = 0;
            uint pubKey = 0;
            uint privKey = 0;
            key = null;

            string cardModel = null;
            err = getSession(cardNr, ref ses, out cardModel);
            if (err == ERROR_OK)
            {
                if(cardModel.Equals(CardModelStarcos30) || cardModel.Equals(CardModelStarcos32))
                {
                    err = ERROR_NOT_SUPPORTED;
                    goto L_exit;
                }
                if(cardModel.Equals(CardModelStarcos35) || cardModel.Equals(CardModelStarcos36) || cardModel.Equals(CardModelStarcos37))
                    if(EcCurveName2Params(curve) == null)
                        { err = ERROR_NOT_SUPPORTED; goto L_exit; }
            
                err = loginSession(ses, false, pin, ref pinCounter);
                if (err == ERROR_OK)
                {
                    byte[] seed = new byte[20];
                    new Random().NextBytes(seed);
                    pkcsRes = p.W_GenerateKeyPair(ses,
                        new WK_MECHANISM(Pkcs11Const.CKM_EC_KEY_PAIR_GEN, null),
                        new WK_ATTRIBUTE[] { 
                                new WK_ATTRIBUTE(Pkcs11Const.CKA_TOKEN, Pkcs11Const.CK_TRUE),
                                new WK_ATTRIBUTE(Pkcs11Const.CKA_CLASS, Pkcs11Const.CKO_PUBLIC_KEY),
                                new WK_ATTRIBUTE(Pkcs11Const.CKA_KEY_TYPE, Pkcs11Const.CKK_EC),
                                new WK_ATTRIBUTE(Pkcs11Const.CKA_EC_PARAMS, EcCurveName2Params(curve)),
                                new WK_ATTRIBUTE(Pkcs11Const.CKA_ID, seed)
                        },
                        new WK_ATTRIBUTE[] {
                                new WK_ATTRIBUTE(Pkcs11Const.CKA_TOKEN, Pkcs11Const.CK_TRUE),
                                new WK_ATTRIBUTE(Pkcs11Const.CKA_CLASS, Pkcs11Const.CKO_PRIVATE_KEY),
                                new WK_ATTRIBUTE(Pkcs11Const.CKA_KEY_TYPE, Pkcs11Const.CKK_EC),
                                new WK_ATTRIBUTE(Pkcs11Const.CKA_PRIVATE, Pkcs11Const.CK_TRUE),
                                new WK_ATTRIBUTE(Pkcs11Const.CKA_SENSITIVE, Pkcs11Const.CK_TRUE),
                                new WK_ATTRIBUTE(Pkcs11Const.CKA_ID, seed)
                        }, 
                        ref pubKey, ref privKey);
                    if (pkcsRes != Pkcs11Const.CKR_OK)
                    {
                        LogPkcsError("GenerateECKeyPair.GenerateKeyPair", 0, pkcsRes, null);
                        err = ERROR_PKCS;
                    }
                    else
                    {
                        WK_ATTRIBUTE[] attrs = null;
                        pkcsRes = p.W_GetAttributeValue(ses, pubKey, new uint[] { Pkcs11Const.CKA_PUBLIC_KEY_INFO }, out attrs);
                        if (pkcsRes != Pkcs11Const.CKR_OK)
                        {
                            LogPkcsError("GenerateECKeyPair.GetAttributeValue", 0, pkcsRes, null);
                            err = ERROR_PKCS;
                        }
                        else if (attrs.Length != 1)
                            err = ERROR_INTERNAL;
                        else if (attrs[0].value.GetType() != typeof(byte[]))
                            err = ERROR_INTERNAL;
                        else
                        {
                            key = new KeyInfo();
                            key.type = KeyTypeEC;
                            // Passes the name through the OID table to normalize it: "p-256"
                            // becomes EcOid_P256 and then "P-256".
                            key.param = EcParams2CurveName(EcCurveName2Params(curve));
                            key.value = Convert.ToBase64String((byte[])attrs[0].value);
                        }
                    }
                }
            }

            L_exit:
            if (ses != 0)
                p.W_CloseSession(ses);

            return err;
        }

        /// <summary>
        /// Deletes the key pair whose public key info equals keyValue, and optionally its
        /// certificates. The public key and its CKA_ID are found before login, and the private key
        /// is searched after login. A missing private key is tolerated, so the public key is still
        /// destroyed. With delCert, every certificate sharing the CKA_ID is unregistered through
        /// the native helper and destroyed; certDeleted becomes true only if all of them were
        /// destroyed and stays false when there are none. certDeleted is untouched when delCert is
        /// false.
        /// </summary>
        public int DeleteKeyPair(string cardNr, string pin, string keyValue, bool delCert, ref bool certDeleted, ref uint pinCounter)
        {
            int err = ERROR_OK;
            uint pkcsRes;
            uint ses = 0;

            err = getSession(cardNr, ref ses);
            if (err == ERROR_OK)
            {
                uint[] objList;
                // keyValue is decoded with Convert.FromBase64String, which throws FormatException
                // on invalid text; this method does not catch it.
                pkcsRes = p.W_FindObjects(ses,
                    new WK_ATTRIBUTE[] { 
                        new WK_ATTRIBUTE(Pkcs11Const.CKA_CLASS, Pkcs11Const.CKO_PUBLIC_KEY),
                        new WK_ATTRIBUTE(Pkcs11Const.CKA_PUBLIC_KEY_INFO, Convert.FromBase64String(keyValue))
                    }, 
                    out objList);
                if (pkcsRes != Pkcs11Const.CKR_OK)
                {
                    LogPkcsError("DeleteKeyPair.FindObjects(pub)", 0, pkcsRes, null);
                    err = ERROR_PKCS;
                }
                else if (objList.Length == 0)
                    err = ERROR_OBJECT_NOT_FOUND;
                else
                {
                    // If several public keys share the same encoding, only the first match is
                    // used.
                    uint pubKey = objList[0], privKey;
                    WK_ATTRIBUTE[] attrs;
                    pkcsRes = p.W_GetAttributeValue(ses, pubKey, new uint[] { Pkcs11Const.CKA_ID }, out attrs);
                    if (pkcsRes != Pkcs11Const.CKR_OK)
                    {
                        LogPkcsError("DeleteKeyPair.GetAttributeValue(pub)", 0, pkcsRes, null);
                        err = ERROR_PKCS;
                    }
                    else if (attrs.Length != 1)
                        err = ERROR_INTERNAL;
                    else if (attrs[0].value.GetType() != typeof(byte[]))
                        err = ERROR_INTERNAL;
                    else
                    {
                        byte[] keyID = (byte[])attrs[0].value;
                        err = loginSession(ses, false, pin, ref pinCounter);
                        if (err == ERROR_OK)
                        {
                            // Private keys are private objects, so this search follows the login;
                            // the public key search above did not need one.
                            pkcsRes = p.W_FindObjects(ses, 
                                new WK_ATTRIBUTE[] { 
                                    new WK_ATTRIBUTE(Pkcs11Const.CKA_CLASS, Pkcs11Const.CKO_PRIVATE_KEY),
                                    new WK_ATTRIBUTE(Pkcs11Const.CKA_ID, keyID)
                                }, 
                                out objList);
                            if (pkcsRes != Pkcs11Const.CKR_OK)
                            {
                                LogPkcsError("DeleteKeyPair.FindObjects(priv)", 0, pkcsRes, null);
                                err = ERROR_PKCS;
                            }
                            else
                            {
                                if (objList.Length != 0)
                                {
                                    privKey = objList[0];
                                    // The private key is destroyed first. If that fails, the
                                    // method exits with the public key left in place, so the pair
                                    // can still be found by the same keyValue.
                                    pkcsRes = p.W_DestroyObject(ses, privKey);
                                    if (pkcsRes != Pkcs11Const.CKR_OK)
                                    {
                                        LogPkcsError("DeleteKeyPair.DestroyObject(priv)", 0, pkcsRes, null);
                                        err = ERROR_PKCS;
                                        goto L_exit;
                                    }
                                }
                                pkcsRes = p.W_DestroyObject(ses, pubKey);
                                if (pkcsRes != Pkcs11Const.CKR_OK)
                                {
                                    LogPkcsError("DeleteKeyPair.DestroyObject(pub)", 0, pkcsRes, null);
                                    err = ERROR_PKCS;
                                }
                                else if (delCert)
                                {
                                    certDeleted = false;
                                    if (p.W_FindObjects(ses, 
                                        new WK_ATTRIBUTE[] { 
                                            new WK_ATTRIBUTE(Pkcs11Const.CKA_CLASS, Pkcs11Const.CKO_CERTIFICATE),
                                            new WK_ATTRIBUTE(Pkcs11Const.CKA_ID, keyID)
                                        }, 
                                        out objList) == Pkcs11Const.CKR_OK)
                                            if(objList.Length != 0)
                                            {
                                                int c = 0;
                                                for (int i = 0; i < objList.Length; i++)
                                                    if (p.W_GetAttributeValue(ses, objList[i], new uint[] { Pkcs11Const.CKA_VALUE }, out attrs) == Pkcs11Const.CKR_OK)
                                                        if (attrs.Length == 1)
                                                            if (attrs[0].value.GetType() == typeof(byte[]))
                                                            {
                                                                // Unregistration runs for each readable certificate
                                                                // before its destroy is attempted, so it happens
                                                                // even when destroying that object then fails.
                                                                UnregisterCertificate((byte[])attrs[0].value);
                                                                if (p.W_DestroyObject(ses, objList[i]) == Pkcs11Const.CKR_OK)
                                                                    c++;
                                                            }
                                                // c counts successful destroys; a single failure
                                                // leaves certDeleted false even though the other
                                                // certificates are gone.
                                                if (c == objList.Length)
                                                    certDeleted = true;
                                            }
                                }
                            }
                        }
                    }
                }
            }

            L_exit:
            if (ses != 0)
                p.W_CloseSession(ses);

            return err;
        }


        /// <summary>
        /// Managed signatures for the native exports, with each byte array passed together with its
        /// length; the callers below discard the uint results.
        /// </summary>
        public delegate uint N_RegisterCertificate(byte[] id, int idLen, byte[] cert, int certLen);
        public delegate uint N_UnregisterCertificate(byte[] cert, int certLen);
        /// <summary>
        /// Loads the native library chosen by ksp, calls its RegisterCertificate export with the
        /// key ID and the certificate bytes, and frees the library again, all within one call. A
        /// missing library or export makes it return quietly with nothing registered.
        /// </summary>
        private static void RegisterCertificate(bool ksp, byte[] id, byte[] cert)
        {
            IntPtr lib = IntPtr.Zero;
            if(ksp)
                lib = LoadLibrary("cryptoCertum3KSP.dll");
            else
                lib = LoadLibrary("cryptoCertum3CSP.dll");
            if (lib == IntPtr.Zero)
                return;

            IntPtr func = GetProcAddress(lib, "RegisterCertificate");
            if(func != IntPtr.Zero)
                ((N_RegisterCertificate)System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(func, typeof(N_RegisterCertificate))).Invoke(id, id.Length, cert, cert.Length);

            // lib is nonzero at this point, so the library loaded above is always freed.
            if(lib != IntPtr.Zero)
                FreeLibrary(lib);
        }
        /// <summary>
        /// Same pattern as the registration call, but it calls the UnregisterCertificate export
        /// with only the certificate bytes.
        /// </summary>
        private static void UnregisterCertificate(bool ksp, byte[] cert)
        {
            IntPtr lib = IntPtr.Zero;
            if(ksp)
                lib = LoadLibrary("cryptoCertum3KSP.dll");
            else
                lib = LoadLibrary("cryptoCertum3CSP.dll");
            if (lib == IntPtr.Zero)
                return;

            IntPtr func = GetProcAddress(lib, "UnregisterCertificate");
            if(func != IntPtr.Zero)
                ((N_UnregisterCertificate)System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(func, typeof(N_UnregisterCertificate))).Invoke(cert, cert.Length);

            if(lib != IntPtr.Zero)
                FreeLibrary(lib);
        }

        /// <summary>
        /// Chooses the library by the certificate's public key algorithm friendly name: "RSA" picks
        /// the non-ksp library and "ECC" the ksp one, and other algorithms register nothing. Null
        /// inputs return early, and any exception, including an unparsable certificate, is
        /// swallowed, so callers never see a registration failure.
        /// </summary>
        private static void RegisterCertificate(byte[] id, byte[] cert)
        {
            if (id == null || cert == null)
                return;

            try 
            { 
                X509Certificate2 x509 = new X509Certificate2(cert);
                if (x509.PublicKey.Oid.FriendlyName == KeyTypeRSA) 
                    RegisterCertificate(false, id, cert);
                if (x509.PublicKey.Oid.FriendlyName == "ECC") 
                    RegisterCertificate(true, id, cert);
            } catch {}
        }
        /// <summary>
        /// Removal counterpart of the dispatcher above, with the same library choice; it needs only
        /// the certificate bytes.
        /// </summary>
        private static void UnregisterCertificate(byte[] cert)
        {
            if (cert == null)
                return;

            try 
            { 
                X509Certificate2 x509 = new X509Certificate2(cert);
                if (x509.PublicKey.Oid.FriendlyName == KeyTypeRSA) 
                    UnregisterCertificate(false, cert);
                if (x509.PublicKey.Oid.FriendlyName == "ECC") 
                    UnregisterCertificate(true, cert);
            } catch {}
        }

        /// <summary>
        /// Writes an X.509 certificate to the card next to its key pair. The certificate is parsed
        /// before any card access, and any parse failure returns ERROR_INTERNAL. Its public key
        /// info must match an existing public key, whose CKA_ID is reused for the new certificate
        /// object to link it to the pair. A certificate already carrying that ID gives
        /// ERROR_ALREADY_EXIST before login. After the session is closed, a successful store also
        /// registers the certificate through the native helper.
        /// </summary>
        public int StoreCertificate(string cardNr, string pin, string certValue, ref uint pinCounter)
        {
            int err = ERROR_OK;
            uint pkcsRes;
            uint ses = 0;
            uint obj = 0;
            uint[] objList;
            WK_ATTRIBUTE[] attrs;
            byte[] pubKey = null;
            byte[] keyID = null;
            string subject_cn = null;
            byte[] cert = null;
            try
            {
                cert = Convert.FromBase64String(certValue);

                X509Certificate2 x509 = new X509Certificate2(cert);
                // The subject common name becomes the certificate object's CKA_LABEL.
                subject_cn = x509.GetNameInfo(X509NameType.SimpleName, false);

                byte[] certRoot, certSig, certSigAlg;
                uint parsedTo = 0;
                ASN1Lib.X509Utils.TBSCertificate tbsCert;
                ASN1Lib.X509Utils.parseCertificate(cert, out certRoot, ref parsedTo, out certSigAlg, out certSig);
                ASN1Lib.X509Utils.parseTBSCertificate(certRoot, out tbsCert);
                // This re-encoded subject public key info is the value searched as
                // CKA_PUBLIC_KEY_INFO, the same encoding ListCerts reports as pubkey_value.
                pubKey = tbsCert.subjectPublicKeyInfo.Encode();
            } 
            catch
            {
                return ERROR_INTERNAL;
            }
            
            err = getSession(cardNr, ref ses);
            if (err == ERROR_OK)
            {
                pkcsRes = p.W_FindObjects(ses, 
                    new WK_ATTRIBUTE[] { 
                        new WK_ATTRIBUTE(Pkcs11Const.CKA_CLASS, Pkcs11Const.CKO_PUBLIC_KEY),
                        new WK_ATTRIBUTE(Pkcs11Const.CKA_PUBLIC_KEY_INFO, pubKey)
                    }, 
                    out objList);
                if (pkcsRes != Pkcs11Const.CKR_OK)
                {
                    LogPkcsError("StoreCertificate.FindObjects(pub)", 0, pkcsRes, null);
                    err = ERROR_PKCS;
                }
                else if (objList.Length == 0)
                    err = ERROR_OBJECT_NOT_FOUND;
                else
                {
                    pkcsRes = p.W_GetAttributeValue(ses, objList[0], new uint[] { Pkcs11Const.CKA_ID }, out attrs);
                    if (pkcsRes != Pkcs11Const.CKR_OK)
                    {
                        LogPkcsError("StoreCertificate.GetAttributeValue(pub)", 0, pkcsRes, null);
                        err = ERROR_PKCS;
                    }
                    else if (attrs.Length != 1)
                        err = ERROR_INTERNAL;
                    else if (attrs[0].value.GetType() != typeof(byte[]))
                        err = ERROR_INTERNAL;
                    else
                    {
                        keyID = (byte[])attrs[0].value;
                        // The duplicate check looks only for a certificate with the same CKA_ID,
                        // not for the same certificate bytes.
                        pkcsRes = p.W_FindObjects(ses, 
                            new WK_ATTRIBUTE[] { 
                                new WK_ATTRIBUTE(Pkcs11Const.CKA_CLASS, Pkcs11Const.CKO_CERTIFICATE),
                                new WK_ATTRIBUTE(Pkcs11Const.CKA_ID, keyID)
                            }, 
                            out objList);
                        if (pkcsRes != Pkcs11Const.CKR_OK)
                        {
                            LogPkcsError("StoreCertificate.FindObjects(cert)", 0, pkcsRes, null);
                            err = ERROR_PKCS;
                        }
                        else if (objList.Length != 0)
                            err = ERROR_ALREADY_EXIST;
                        else
                        {
                            // Login comes only after all lookups succeed, so a missing key or a
                            // duplicate certificate costs no PIN attempt.
                            err = loginSession(ses, false, pin, ref pinCounter);
                            if (err == ERROR_OK)
                            {
                                // The new object is a token X.509 certificate labeled with the
                                // subject common name and sharing the key's CKA_ID.
                                pkcsRes = p.W_CreateObject(ses,
                                    new WK_ATTRIBUTE[] {
                                        new WK_ATTRIBUTE(Pkcs11Const.CKA_TOKEN, Pkcs11Const.CK_TRUE),
                                        new WK_ATTRIBUTE(Pkcs11Const.CKA_CLASS, Pkcs11Const.CKO_CERTIFICATE),
                                        new WK_ATTRIBUTE(Pkcs11Const.CKA_CERTIFICATE_TYPE, Pkcs11Const.CKC_X_509),
                                        new WK_ATTRIBUTE(Pkcs11Const.CKA_ID, keyID),
                                        new WK_ATTRIBUTE(Pkcs11Const.CKA_LABEL, subject_cn),
                                        new WK_ATTRIBUTE(Pkcs11Const.CKA_VALUE, cert)
                                    }, ref obj);
                                if (pkcsRes != Pkcs11Const.CKR_OK)
                                {
                                    LogPkcsError("StoreCertificate.CreateObject", 0, pkcsRes, null);
                                    err = ERROR_PKCS;
                                }
                            }
                        }
                    }
                }
            }

            if (ses != 0)
                p.W_CloseSession(ses);

            // Registration runs after the session is closed and only on ERROR_OK; its outcome does
            // not change the return value.
            if (err == ERROR_OK)
                RegisterCertificate(keyID, cert);

            return err;
        }


        /// <summary>
        /// Deletes the certificate whose value equals the given Base64 bytes, then optionally every
        /// object sharing its CKA_ID. The certificate and its ID are found before login, and the
        /// certificate is unregistered through the native helper only after the card object is
        /// destroyed. With delKeys, keysDeleted becomes true only if every object found was
        /// destroyed, and it stays false when none were found.
        /// </summary>
        public int DeleteCertificate(string cardNr, string pin, string certValue, bool delKeys, ref bool keysDeleted, ref uint pinCounter)
        {
            int err = ERROR_OK;
            uint pkcsRes;
            uint ses = 0;

            err = getSession(cardNr, ref ses);
            if (err == ERROR_OK)
            {
                uint[] objList;
                // certValue is decoded here and again for unregistration; invalid Base64 throws
                // FormatException from this search, and the method does not catch it.
                pkcsRes = p.W_FindObjects(ses, 
                    new WK_ATTRIBUTE[] { 
                        new WK_ATTRIBUTE(Pkcs11Const.CKA_CLASS, Pkcs11Const.CKO_CERTIFICATE),
                        new WK_ATTRIBUTE(Pkcs11Const.CKA_VALUE, Convert.FromBase64String(certValue))
                    },
                    out objList);
                if (pkcsRes != Pkcs11Const.CKR_OK)
                {
                    LogPkcsError("DeleteCertificate.FindObjects(cert)", 0, pkcsRes, null);
                    err = ERROR_PKCS;
                }
                else if (objList.Length == 0)
                    err = ERROR_OBJECT_NOT_FOUND;
                else
                {
                    // If the same value occurs more than once, only the first matching certificate
                    // object is used.
                    uint cert = objList[0];
                    WK_ATTRIBUTE[] attrs;
                    pkcsRes = p.W_GetAttributeValue(ses, cert, new uint[] { Pkcs11Const.CKA_ID }, out attrs);
                    if (pkcsRes != Pkcs11Const.CKR_OK)
                    {
                        LogPkcsError("DeleteCertificate.GetAttributeValue(cert)", 0, pkcsRes, null);
                        err = ERROR_PKCS;
                    }
                    else if (attrs.Length != 1)
                        err = ERROR_INTERNAL;
                    else if (attrs[0].value.GetType() != typeof(byte[]))
                        err = ERROR_INTERNAL;
                    else
                    {
                        byte[] keyID = (byte[])attrs[0].value;
                        err = loginSession(ses, false, pin, ref pinCounter);
                        if (err == ERROR_OK)
                        {
                            // The certificate is destroyed before any key, so a failure here
                            // leaves the keys untouched even with delKeys.
                            pkcsRes = p.W_DestroyObject(ses, cert);
                            if (pkcsRes != Pkcs11Const.CKR_OK)
                            {
                                LogPkcsError("DeleteCertificate.DestroyObject(cert)", 0, pkcsRes, null);
                                err = ERROR_PKCS;
                            }
                            else
                            {
                                // Unregistration uses the caller's bytes, which equal the
                                // destroyed object's value because that value was the search key.
                                UnregisterCertificate(Convert.FromBase64String(certValue));
                                if (delKeys)
                                {
                                    keysDeleted = false;
                                    // The template holds only CKA_ID, so it matches objects of
                                    // every class with that ID: public and private keys and any
                                    // other certificate.
                                    if (p.W_FindObjects(ses, 
                                        new WK_ATTRIBUTE[] { 
                                            new WK_ATTRIBUTE(Pkcs11Const.CKA_ID, keyID)
                                        }, 
                                        out objList) == Pkcs11Const.CKR_OK)
                                            if(objList.Length != 0)
                                            {
                                                int c = 0;
                                                for (int i = 0; i < objList.Length; i++)
                                                    if (p.W_DestroyObject(ses, objList[i]) == Pkcs11Const.CKR_OK)
                                                        c++;
                                                if (c == objList.Length)
                                                    keysDeleted = true;
                                            }
                                }
                            }
                        }
                    }
                }
            }

            if (ses != 0)
                p.W_CloseSession(ses);

            return err;
        }
    }
}
