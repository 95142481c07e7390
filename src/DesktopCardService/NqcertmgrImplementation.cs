/*
 * Drives smart-card operations through a PKCS#11 library: it generates a key pair on the card and
 * returns a signed request for it, and it later writes an issued certificate back to the card next
 * to that key. GetInstance loads and initialises the library. GenerateKeyPair and StoreCertificate
 * are the entry points. Each one enumerates cards with ListCards, checks the card state, prompts
 * for the PIN in a loop and logs in via OpenSession. It then calls GenerateKey or StoreCert on the
 * open session and closes it. The two flows are linked by the card serial, returned JSON-encoded
 * and matched again later, and by the CKA_ID that GenerateKey puts on both keys and StoreCert
 * reuses for the certificate.
 */
using PKCS11Wrapper;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

using ASN1Lib;

namespace DesktopCardService
{
    /// <summary>
    /// Status codes are plain ints rather than exceptions: every public method returns one of the
    /// ERROR_ constants, and private helpers return the same codes so callers can pass them
    /// straight up.
    /// </summary>
    class NqcertmgrImplementation
    {
        /// <summary>
        /// Null when loading or initialising the library failed; public entry points check this
        /// first and return ERROR_PKCS_LIBRARY.
        /// </summary>
        private Pkcs11Wrapper pMinevel;

        /// <summary>
        /// Name handed to the wrapper constructor; it comes back from GetName() as the first field
        /// of every PKCS#11 log line.
        /// </summary>
        private const string PKCS_Wrapper_Minevel = "PKCS11_Minevel";

        /// <summary>
        /// Manufacturer prefixes compared against the start of the token's manufacturerID by
        /// getCardModel and getCardType.
        /// </summary>
        private const string PKCS_Manufacturer_Thales = "Gemalto";
        private const string PKCS_Manufacturer_Minevel = "Minevel";
        private const string PKCS_Manufacturer_Gardatro = "Gardatro";

        /// <summary>
        /// Model strings as reported in the token info; getCardModel maps each one to the matching
        /// Model_ name below.
        /// </summary>
        private const string PKCS_Model_Minevel_Starcos30 = "cryptoMinevel3.0";
        private const string PKCS_Model_Minevel_Starcos32 = "cryptoMinevel3.2";
        private const string PKCS_Model_Minevel_Starcos35 = "cryptoMinevel3.5";
        private const string PKCS_Model_Minevel_IDPrime940 = "cryptoMinevel3.6";
        private const string PKCS_Model_Minevel_IDPrime940C = "cryptoMinevel3.7";
        private const string PKCS_Model_Thales_IDPrimeMD = "ID Prime MD";

        /// <summary>
        /// Model names exposed to callers through GenerateKeyPair's cardModel output, and written
        /// into the request subject.
        /// </summary>
        private const string Model_Minevel_Starcos30 = "minevel_starcos3.0";
        private const string Model_Minevel_Starcos32 = "minevel_starcos3.2";
        private const string Model_Minevel_Starcos35 = "minevel_starcos3.5";
        private const string Model_Minevel_IDPrime940 = "minevel_idprime940b";
        private const string Model_Minevel_IDPrime940C = "minevel_idprime940c";
        private const string Model_Thales_IDPrimeMD = "thales_idprimemd";

        /// <summary>
        /// Card type derived from the manufacturer; it is passed to the PIN forms and compared
        /// again before each session to detect a swapped card.
        /// </summary>
        public const int Card_Type_Minevel = 1;
        public const int Card_Type_Thales = 2;

        /// <summary>
        /// Result codes shared by all methods in this class; ERROR_OK is the only success value.
        /// </summary>
        public const int ERROR_OK = 0;
        public const int ERROR_PKCS = 1;
        public const int ERROR_CARD_NOT_FOUND = 2;
        public const int ERROR_PIN_LOCKED = 4;
        public const int ERROR_PIN_INCORRECT = 5;
        public const int ERROR_CARD_NOT_INITIALIZED = 6;
        public const int ERROR_INTERNAL = 7;
        public const int ERROR_NOT_SUPPORTED = 8;
        public const int ERROR_KEY_NOT_FOUND = 9;
        public const int ERROR_CERTIFICATE_EXIST = 10;
        public const int ERROR_DEVICE_FAILED = 11;
        public const int ERROR_USER_CANCELLED = 12;
        public const int ERROR_PKCS_LIBRARY = 13;
        public const int ERROR_KEY_NOT_SUPPORTED = 14;
        public const int ERROR_CERTIFICATE_DATA = 15;
        public const int ERROR_DEVICE_MEMORY = 16;

        /// <summary>
        /// Values accepted in the keyAlg argument of GenerateKeyPair and used internally to pick
        /// templates and mechanisms.
        /// </summary>
        public const int ALG_RSA = 1;
        public const int ALG_EC = 2;

        /// <summary>
        /// Bits of GenerateKeyPair's keyFlags; ALG_FLAG_SMARTCARD must be set or the call returns
        /// ERROR_NOT_SUPPORTED.
        /// </summary>
        public const int ALG_FLAG_SMARTCARD = 1;
        public const int ALG_FLAG_MINEVEL = 2;

        /// <summary>
        /// Sentinel held in a session handle while no session is open; OpenSession resets to it on
        /// failure and CheckCert tests it before closing.
        /// </summary>
        private const UInt32 NO_SESSION = 179;

        /// <summary>
        /// Public exponent set in the RSA key template; getCertificateKey rejects any certificate
        /// whose RSA exponent differs from these bytes.
        /// </summary>
        private static readonly byte[] RSA_F4Exponent = { 0x01, 0x00, 0x01 };

        /// <summary>
        /// Curve parameters, in the encoded form placed in CKA_EC_PARAMS and compared byte for byte
        /// with a certificate's encoded key parameters; getECOidByKeyLen selects them by bit
        /// length.
        /// </summary>
        private static readonly byte[] EcOid_P256 = { 0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07 };
        private static readonly byte[] EcOid_P384 = { 0x06, 0x05, 0x2B, 0x81, 0x04, 0x00, 0x22 };
        private static readonly byte[] EcOid_P521 = { 0x06, 0x05, 0x2B, 0x81, 0x04, 0x00, 0x23 };

        /// <summary>
        /// Library file loaded by GetInstance.
        /// </summary>
        private const string PKCS_Minevel_Name = "crypto3PKCS.dll";

        /// <summary>
        /// Snapshot of one token, built by ListCards and carried through the session, key and
        /// certificate steps of a single request.
        /// </summary>
        private class CardInfo
        {
            /// <summary>
            /// Library instance the card was listed through; every later call for this card goes
            /// through it.
            /// </summary>
            public Pkcs11Wrapper p;
            /// <summary>
            /// Slot handle from the slot list; valid only while the token stays in that reader.
            /// </summary>
            public UInt32 slotID;
            public string readerName;
            /// <summary>
            /// One of the Model_ names; never null, because ListCards skips tokens it cannot map.
            /// </summary>
            public string cardModel;
            public int cardType;
            /// <summary>
            /// Token serial number; it identifies the card in logs, in the JSON-encoded cardId and
            /// in the card-changed checks.
            /// </summary>
            public string cardExtNr;
            public UInt32 minPinLen, maxPinLen;
            /// <summary>
            /// Raw token flags; OpenSession refreshes them after a PIN failure so the next PIN form
            /// sees the current state.
            /// </summary>
            public UInt32 flags;
            public bool cardInitialized, pinLocked;
            /// <summary>
            /// Key-size limits from the key-pair mechanisms; both stay 0 when the mechanism is
            /// missing or its info fails, so every size is then rejected.
            /// </summary>
            public UInt32 minRSALen, maxRSALen;
            public UInt32 minECLen, maxECLen;
        }

        /// <summary>
        /// Loads and initialises the PKCS#11 library once per instance. A failed load still returns
        /// an instance, with pMinevel null. Public calls then return ERROR_PKCS_LIBRARY.
        /// </summary>
        public static NqcertmgrImplementation GetInstance()
        {
            // The instance is returned whatever happens below, so a caller always gets an object
            // and learns of a load failure only from the error codes.
            NqcertmgrImplementation retVal = new NqcertmgrImplementation();

            MainForm.mLog.Log(false, "loading " + PKCS_Minevel_Name + " ... ", false);
            // Log lines here are built in pieces: the first call leaves the line open and the
            // result text below completes it.
            retVal.pMinevel = new Pkcs11Wrapper(PKCS_Wrapper_Minevel);
            // W_Initialize runs only after a successful load; a failure at either step leaves
            // pMinevel null.
            if (retVal.pMinevel.LoadPKCS11(PKCS_Minevel_Name) == 0)
            {
                if (retVal.pMinevel.W_Initialize(0) == 0)
                {
                    MainForm.mLog.Log(false, "ok. ver." + retVal.pMinevel.GetPKCS11FileVersion(), true);
                }
                else
                {
                    MainForm.mLog.Log(false, "failed (init)", true);
                    // The library was loaded but not initialised, so it is unloaded before the
                    // reference is dropped.
                    retVal.pMinevel.UnloadPKCS11();
                    retVal.pMinevel = null;
                }
            }
            else
            {
                MainForm.mLog.Log(false, "failed", true);
                retVal.pMinevel = null;
            }
            return retVal;
        }

        /// <summary>
        /// Unloads the library when the object is collected; GetInstance already cleared pMinevel
        /// if loading failed, so nothing is unloaded twice.
        /// </summary>
        ~NqcertmgrImplementation()
        {
            if (pMinevel != null)
            {
                pMinevel.UnloadPKCS11();
                pMinevel = null;
            }
        }

        /// <summary>
        /// Maps the token's manufacturerID and model to a Model_ name, or null for an unsupported
        /// token. Prefixes are tested in the order PKCS_Manufacturer_Gardatro,
        /// PKCS_Manufacturer_Minevel, PKCS_Manufacturer_Thales. For example, a manufacturerID
        /// starting with PKCS_Manufacturer_Minevel plus model PKCS_Model_Minevel_Starcos35 yields
        /// Model_Minevel_Starcos35. The first family accepts only the two older models.
        /// </summary>
        private string getCardModel(string manufacturer, string model)
        {
            // Substring compares only the leading characters, so trailing text in the manufacturer
            // field does not affect the match.
            if (manufacturer.Substring(0, PKCS_Manufacturer_Gardatro.Length) == PKCS_Manufacturer_Gardatro)
            {
                switch (model)
                {
                    case PKCS_Model_Minevel_Starcos30:
                        return Model_Minevel_Starcos30;
                    case PKCS_Model_Minevel_Starcos32:
                        return Model_Minevel_Starcos32;
                    default:
                        return null;
                }
            }
            else if (manufacturer.Substring(0, PKCS_Manufacturer_Minevel.Length) == PKCS_Manufacturer_Minevel)
            {
                switch (model)
                {
                    case PKCS_Model_Minevel_Starcos30:
                        return Model_Minevel_Starcos30;
                    case PKCS_Model_Minevel_Starcos32:
                        return Model_Minevel_Starcos32;
                    case PKCS_Model_Minevel_Starcos35:
                        return Model_Minevel_Starcos35;
                    case PKCS_Model_Minevel_IDPrime940:
                        return Model_Minevel_IDPrime940;
                    case PKCS_Model_Minevel_IDPrime940C:
                        return Model_Minevel_IDPrime940C;
                    default:
                        return null;
                }
            }
            else if(manufacturer.Substring(0, PKCS_Manufacturer_Thales.Length) == PKCS_Manufacturer_Thales)
            {
                // This family has a single model; anything else falls through to the final null.
                if(model == PKCS_Model_Thales_IDPrimeMD)
                {
                    return Model_Thales_IDPrimeMD;
                }
            }
            // A null result makes ListCards log the token as unknown and leave it out of the list.
            return null;
        }

        /// <summary>
        /// Uses the same prefix order as getCardModel. Both of the first two families give
        /// Card_Type_Minevel, and 0 means no known manufacturer.
        /// </summary>
        private int getCardType(string manufacturer)
        {
            // ListCards calls this only after getCardModel succeeded, so the manufacturer there is
            // already one of the known prefixes.
            if (manufacturer.Substring(0, PKCS_Manufacturer_Gardatro.Length) == PKCS_Manufacturer_Gardatro)
                return Card_Type_Minevel;
            else if (manufacturer.Substring(0, PKCS_Manufacturer_Minevel.Length) == PKCS_Manufacturer_Minevel)
                return Card_Type_Minevel;
            else if (manufacturer.Substring(0, PKCS_Manufacturer_Thales.Length) == PKCS_Manufacturer_Thales)
                return Card_Type_Thales;
            else
                return 0;
        }

        /// <summary>
        /// Only the model names from the Minevel manufacturer family map to a card type. All others
        /// give 0.
        /// </summary>
        public static int GetCardTypeByModel(string model)
        {
            if (model == Model_Minevel_Starcos30 ||
                model == Model_Minevel_Starcos32 ||
                model == Model_Minevel_Starcos35 ||
                model == Model_Minevel_IDPrime940 ||
                model == Model_Minevel_IDPrime940C)
            {
                return Card_Type_Minevel;
            }
            return 0;
        }

        /// <summary>
        /// Bit length to curve parameters: 256, 384 and 521 are the only accepted sizes, and any
        /// other value returns null. GenerateKeyPair relies on that null to reject EC sizes.
        /// </summary>
        private byte[] getECOidByKeyLen(int keyLen)
        {
            // For example, keyLen 384 returns EcOid_P384, and keyLen 512 reaches the default and
            // gives null.
            switch (keyLen)
            {
                case 256:
                    return EcOid_P256;
                case 384:
                    return EcOid_P384;
                case 521:
                    return EcOid_P521;
                default:
                    break;
            }
            return null;
        }

        /// <summary>
        /// Only Card_Type_Minevel resolves to a library; every other type returns null, which
        /// StoreCertificate turns into ERROR_PKCS_LIBRARY.
        /// </summary>
        private Pkcs11Wrapper getCardPKCS(int modelID)
        {
            if (modelID == Card_Type_Minevel)
                return pMinevel;
            else
                return null;
        }

        /// <summary>
        /// Writes one log line in the form name;prefix:codeH devError=codeH suffix. Each part is
        /// optional: prefix and suffix are left out when null, and the code is left out when zero.
        /// For example, error 0xA0 with prefix "X" gives "name;X:A0H ".
        /// </summary>
        private void LogPkcsError(Pkcs11Wrapper p, string prefix, UInt32 ses, UInt32 error, string suffix)
        {
            string xLog = "";
            // Only filled when the session query below succeeds; otherwise it stays unused.
            WK_SESSION_INFO ses_info = new WK_SESSION_INFO();

            xLog += p.GetName() + ";";
            if (prefix != null)
                xLog += prefix + ":";
            if (error != 0)
                xLog += error.ToString("X") + "H ";
            // The device error is read only when a session was passed in and the call failed with
            // CKR_FUNCTION_FAILED. Callers without a session pass 0, which skips this lookup.
            if ((ses != 0) && (error == Pkcs11Const.CKR_FUNCTION_FAILED) && (p.W_GetSessionInfo(ses, ref ses_info) == 0))
            {
                xLog += "devError=" + ses_info.ulDeviceError.ToString("X") + "H ";
            }
            if (suffix != null)
                xLog += suffix;

            MainForm.mLog.Log(false, xLog, true);
        }

        /// <summary>
        /// Appends a CardInfo for every present token whose manufacturer and model are recognised.
        /// It returns ERROR_PKCS only when the slot list itself cannot be read. Tokens that fail
        /// slot or token queries are skipped silently; unknown models are logged and then skipped.
        /// An empty list is still ERROR_OK, and callers check the count themselves.
        /// </summary>
        private int ListCards(Pkcs11Wrapper p, ref List<CardInfo> retVal)
        {
            UInt32 rv;
            UInt32[] slotList = null, mechList = null;
            WK_SLOT_INFO slotInfo = new WK_SLOT_INFO();
            WK_TOKEN_INFO tokenInfo = new WK_TOKEN_INFO();
            WK_MECHANISM_INFO mechInfo = new WK_MECHANISM_INFO();

            // The true argument limits the list to slots that currently hold a token.
            rv = p.W_GetSlotList(true, out slotList);
            if (rv != 0)
            {
                LogPkcsError(p, "ListCards.GetSlotList", 0, rv, null);
                return ERROR_PKCS;
            }

            // A new CardInfo is built for every slot, but only fully queried and recognised ones
            // reach the list.
            for (int i = 0; i < slotList.Length; i++)
            {
                CardInfo cInfo = new CardInfo();
                cInfo.slotID = slotList[i];
                // slotInfo and tokenInfo are reused across iterations, so each value must be
                // copied into cInfo before the next slot overwrites it.
                rv = p.W_GetSlotInfo(slotList[i], ref slotInfo);
                if (rv == 0)
                {
                    rv = p.W_GetTokenInfo(slotList[i], ref tokenInfo);
                    if (rv == 0)
                    {
                        // This check comes before any other field is set, so a skipped token never
                        // leaves a half-filled entry in the list.
                        cInfo.cardModel = getCardModel(tokenInfo.manufacturerID, tokenInfo.model);
                        if (cInfo.cardModel == null)
                        {
                            LogPkcsError(p, "ListCards: unknown model;" +
                                            tokenInfo.manufacturerID + ";" + tokenInfo.model, 0, 0, null);
                            // The unknown token is skipped, and the scan moves on to the next
                            // slot.
                            continue;
                        }

                        // The reader name is shown in the PIN forms so the user can tell which
                        // reader is being used.
                        cInfo.readerName = slotInfo.slotDescription;
                        cInfo.cardType = getCardType(tokenInfo.manufacturerID);
                        cInfo.cardExtNr = tokenInfo.serialNumber;
                        cInfo.minPinLen = tokenInfo.ulMinPinLen;
                        cInfo.maxPinLen = tokenInfo.ulMaxPinLen;
                        cInfo.flags = tokenInfo.flags;
                        // The PIN-locked flag is only honoured on an initialised token; an
                        // uninitialised token is reported as not locked.
                        cInfo.cardInitialized = false;
                        cInfo.pinLocked = false;
                        if ((tokenInfo.flags & Pkcs11Const.CKF_TOKEN_INITIALIZED) != 0)
                        {
                            cInfo.cardInitialized = true;
                            if ((tokenInfo.flags & Pkcs11Const.CKF_USER_PIN_LOCKED) != 0)
                            {
                                cInfo.pinLocked = true;
                            }
                        }
                        // The key-size limits default to 0 so a token without the key-generation
                        // mechanisms rejects every size in GenerateKeyPair.
                        cInfo.minRSALen = 0;
                        cInfo.maxRSALen = 0;
                        cInfo.minECLen = 0;
                        cInfo.maxECLen = 0;

                        // A failed mechanism query is not an error here; the card is still listed,
                        // with zero key-size limits.
                        rv = p.W_GetMechanismList(slotList[i], out mechList);
                        if (rv == 0)
                        {
                            for (int j = 0; j < mechList.Length; j++)
                            {
                                // Only the RSA and EC key-pair generation mechanisms are queried;
                                // the others in the list are ignored.
                                if ((mechList[j] == Pkcs11Const.CKM_RSA_PKCS_KEY_PAIR_GEN) || (mechList[j] == Pkcs11Const.CKM_EC_KEY_PAIR_GEN))
                                {
                                    // mechInfo is reused, so its sizes are copied out immediately
                                    // inside the switch.
                                    rv = p.W_GetMechanismInfo(slotList[i], mechList[j], ref mechInfo);
                                    if (rv == 0)
                                    {
                                        switch (mechList[j])
                                        {
                                            case Pkcs11Const.CKM_RSA_PKCS_KEY_PAIR_GEN:
                                                cInfo.minRSALen = mechInfo.ulMinKeySize;
                                                cInfo.maxRSALen = mechInfo.ulMaxKeySize;
                                                break;
                                            case Pkcs11Const.CKM_EC_KEY_PAIR_GEN:
                                                cInfo.minECLen = mechInfo.ulMinKeySize;
                                                cInfo.maxECLen = mechInfo.ulMaxKeySize;
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                        // The library reference is stored last, just before the entry is added to
                        // the list.
                        cInfo.p = p;
                        retVal.Add(cInfo);

                        // The log line records model, serial, raw flags, initialisation and lock
                        // state for each accepted card.
                        string xLog = p.GetName() + ";" + "ListCards:" + cInfo.cardModel + ";" + cInfo.cardExtNr +
                                      ";flags:" + cInfo.flags.ToString("X") + "H" +
                                      ",init:";
                        if (cInfo.cardInitialized)
                        {
                            xLog += "true,pin_locked:";
                            if (cInfo.pinLocked)
                                xLog += "true";
                            else
                                xLog += "false;";
                        }
                        else
                            xLog += "false";

                        MainForm.mLog.Log(false, xLog, true);
                    }
                }
            }

            return ERROR_OK;
        }

        /// <summary>
        /// Reopens the card for a read-write user session. It first re-reads the token and returns
        /// ERROR_USER_CANCELLED when the type or serial no longer match cInfo, meaning another card
        /// was inserted after listing. On success hSes holds the logged-in session and the caller
        /// must close it. On every failure hSes is NO_SESSION. PIN errors return
        /// ERROR_PIN_INCORRECT and update cInfo's flags and lock state.
        /// </summary>
        private int OpenSession(ref CardInfo cInfo, string pin, ref UInt32 hSes)
        {
            UInt32 rv;
            WK_TOKEN_INFO tokenInfo = new WK_TOKEN_INFO();

            // Set first so every early return leaves the caller with the sentinel rather than a
            // stale handle.
            hSes = NO_SESSION;
            // The token is re-read because the PIN form may have been open long enough for the
            // card to be swapped.
            rv = cInfo.p.W_GetTokenInfo(cInfo.slotID, ref tokenInfo);
            if (rv != 0)
            {
                LogPkcsError(cInfo.p, "OpenSession.GetTokenInfo", 0, rv, null);
                return ERROR_PKCS;
            }
            // Both the manufacturer-derived type and the serial must match; either difference
            // counts as a different card.
            if ((cInfo.cardType != getCardType(tokenInfo.manufacturerID)) || (cInfo.cardExtNr != tokenInfo.serialNumber))
            {
                LogPkcsError(cInfo.p, "OpenSession card changed", 0, rv, null);
                return ERROR_USER_CANCELLED;
            }

            // A read-write session is needed because key generation, attribute updates and
            // certificate creation all write to the token.
            rv = cInfo.p.W_OpenSession(cInfo.slotID, Pkcs11Const.CKF_SERIAL_SESSION | Pkcs11Const.CKF_RW_SESSION, ref hSes);
            if (rv != 0)
            {
                LogPkcsError(cInfo.p, "OpenSession.OpenSession", 0, rv, null);
                return ERROR_PKCS;
            }
            // Login is always done as the normal user (CKU_USER) with the PIN typed in the form.
            rv = cInfo.p.W_Login(hSes, Pkcs11Const.CKU_USER, pin);
            if (rv != 0)
            {
                LogPkcsError(cInfo.p, "OpenSession.Login", 0, rv, null);
                // The session is closed before the error is analysed, so no failed path leaves a
                // session open.
                cInfo.p.W_CloseSession(hSes);
                hSes = NO_SESSION;

                // Every PIN-related return value, including an already locked PIN, is collapsed
                // into ERROR_PIN_INCORRECT after the lock state is refreshed.
                if ((rv == Pkcs11Const.CKR_PIN_INCORRECT) || (rv == Pkcs11Const.CKR_PIN_INVALID) || (rv == Pkcs11Const.CKR_PIN_LEN_RANGE) || (rv == Pkcs11Const.CKR_PIN_LOCKED))
                {
                    // The token is queried again because a failed attempt may have just locked the
                    // PIN, and the retry loop needs the new state.
                    rv = cInfo.p.W_GetTokenInfo(cInfo.slotID, ref tokenInfo);
                    if (rv != 0)
                    {
                        LogPkcsError(cInfo.p, "OpenSession.GetTokenInfo2", 0, rv, null);
                        return ERROR_PKCS;
                    }
                    // cInfo is passed by ref so this refreshed state reaches the caller's PIN loop
                    // and the next form.
                    cInfo.flags = tokenInfo.flags;
                    if ((tokenInfo.flags & Pkcs11Const.CKF_USER_PIN_LOCKED) != 0)
                    {
                        cInfo.pinLocked = true;
                    }
                    // The caller tells "retry" from "give up" by cInfo.pinLocked, not by a
                    // separate code.
                    return ERROR_PIN_INCORRECT;
                }
                return ERROR_PKCS;
            }
            return ERROR_OK;
        }

        /// <summary>
        /// Generates a token key pair and builds a signed request for it. The sequence is: generate
        /// with a temporary ID, read the public value, derive the final ID as a SHA-1 hash, write
        /// it to both keys, encode the request body, sign its SHA-256 digest with the new private
        /// key, and wrap the result. Any failure after generation destroys both keys.
        /// CKR_DEVICE_MEMORY becomes ERROR_DEVICE_MEMORY.
        /// </summary>
        private int GenerateKey(CardInfo cInfo, UInt32 hSes, int keyAlg, int keyLen, out byte[] csr)
        {
            int retVal = ERROR_PKCS;
            UInt32 rv;
            WK_MECHANISM mech = new WK_MECHANISM();
            List<WK_ATTRIBUTE> pubTpl = new List<WK_ATTRIBUTE>();
            List<WK_ATTRIBUTE> privTpl = new List<WK_ATTRIBUTE>();
            UInt32 hPubKey = Pkcs11Const.CK_INVALID_HANDLE, hPrivKey = Pkcs11Const.CK_INVALID_HANDLE;
            UInt32[] attTyp;
            byte[] pubKey = null, keyId = null;

            csr = null;
            retVal = ERROR_PKCS;

            // Temporary 20-byte CKA_ID so both new objects carry an ID from the start; it is
            // replaced further down.
            keyId = new byte[20];
            Random rnd = new Random();
            rnd.NextBytes(keyId);

            // Public-key template: a persistent token object that can encrypt and verify.
            pubTpl.Add(new WK_ATTRIBUTE(Pkcs11Const.CKA_CLASS, Pkcs11Const.CKO_PUBLIC_KEY));
            pubTpl.Add(new WK_ATTRIBUTE(Pkcs11Const.CKA_TOKEN, Pkcs11Const.CK_TRUE));
            pubTpl.Add(new WK_ATTRIBUTE(Pkcs11Const.CKA_MODIFIABLE, Pkcs11Const.CK_TRUE));
            pubTpl.Add(new WK_ATTRIBUTE(Pkcs11Const.CKA_ENCRYPT, Pkcs11Const.CK_TRUE));
            pubTpl.Add(new WK_ATTRIBUTE(Pkcs11Const.CKA_VERIFY, Pkcs11Const.CK_TRUE));
            pubTpl.Add(new WK_ATTRIBUTE(Pkcs11Const.CKA_ID, keyId));

            // Private-key template: a persistent, private, sensitive token object that can decrypt
            // and sign.
            privTpl.Add(new WK_ATTRIBUTE(Pkcs11Const.CKA_CLASS, Pkcs11Const.CKO_PRIVATE_KEY));
            privTpl.Add(new WK_ATTRIBUTE(Pkcs11Const.CKA_TOKEN, Pkcs11Const.CK_TRUE));
            privTpl.Add(new WK_ATTRIBUTE(Pkcs11Const.CKA_PRIVATE, Pkcs11Const.CK_TRUE));
            privTpl.Add(new WK_ATTRIBUTE(Pkcs11Const.CKA_MODIFIABLE, Pkcs11Const.CK_TRUE));
            privTpl.Add(new WK_ATTRIBUTE(Pkcs11Const.CKA_SENSITIVE, Pkcs11Const.CK_TRUE));
            privTpl.Add(new WK_ATTRIBUTE(Pkcs11Const.CKA_DECRYPT, Pkcs11Const.CK_TRUE));
            privTpl.Add(new WK_ATTRIBUTE(Pkcs11Const.CKA_SIGN, Pkcs11Const.CK_TRUE));
            privTpl.Add(new WK_ATTRIBUTE(Pkcs11Const.CKA_ID, keyId));

            // RSA adds the modulus size and the fixed exponent. EC passes only the curve
            // parameters, because the curve fixes the size.
            if (keyAlg == ALG_RSA)
            {
                mech.mechanism = Pkcs11Const.CKM_RSA_PKCS_KEY_PAIR_GEN;
                pubTpl.Add(new WK_ATTRIBUTE(Pkcs11Const.CKA_MODULUS_BITS, (UInt32)keyLen));
                pubTpl.Add(new WK_ATTRIBUTE(Pkcs11Const.CKA_PUBLIC_EXPONENT, RSA_F4Exponent));
            }
            else if (keyAlg == ALG_EC)
            {
                mech.mechanism = Pkcs11Const.CKM_EC_KEY_PAIR_GEN;
                // keyLen was already checked by GenerateKeyPair, so getECOidByKeyLen returns a
                // value here.
                pubTpl.Add(new WK_ATTRIBUTE(Pkcs11Const.CKA_EC_PARAMS, getECOidByKeyLen(keyLen)));
            }
            else
            {
                // Returned before anything is created, so there are no keys to clean up.
                return ERROR_INTERNAL;
            }
            // On failure the handles keep CK_INVALID_HANDLE, so the cleanup at exit skips them.
            rv = cInfo.p.W_GenerateKeyPair(hSes, mech, pubTpl.ToArray(), privTpl.ToArray(), ref hPubKey, ref hPrivKey);
            if (rv != 0)
            {
                LogPkcsError(cInfo.p, "GenerateKey.GenerateKeyPair", 0, rv, null);
                goto exit;
            }

            // Only the public part is read: the modulus for RSA, the encoded point for EC.
            attTyp = new UInt32[1];
            if (keyAlg == ALG_RSA)
            {
                attTyp[0] = Pkcs11Const.CKA_MODULUS;
            }
            else if (keyAlg == ALG_EC)
            {
                attTyp[0] = Pkcs11Const.CKA_EC_POINT;
            }

            WK_ATTRIBUTE[] attrs;
            rv = cInfo.p.W_GetAttributeValue(hSes, hPubKey, attTyp, out attrs);
            if (rv != 0)
            {
                LogPkcsError(cInfo.p, "GenerateKey.GetAttributeValue(pubKey)", 0, rv, null);
                goto exit;
            }
            // attrs[0] is assumed to hold a byte array for the single attribute requested.
            pubKey = (byte[])attrs[0].value;
            if (keyAlg == ALG_RSA)
            {
                // The RSA ID is the SHA-1 of the DER RSAPublicKey built from the modulus and the
                // fixed exponent.
                PKCS1RSAPublicKey pub = new PKCS1RSAPublicKey(pubKey, RSA_F4Exponent);
                Asn1TLV pubDER = PKCS1Utils.encodeRSAPublicKey(pub);
                byte[] pubEncoded = pubDER.Encode();
                SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
                keyId = sha1.ComputeHash(pubEncoded);
            }
            else if (keyAlg == ALG_EC)
            {
                // CKA_EC_POINT arrives wrapped in a TLV header, and the header is skipped so the
                // hash covers the bare point.
                switch (keyLen)
                {
                    case 256:
                    case 384:
                        {
                            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
                            // A 65- or 97-byte point fits a one-byte length, so the header is 2
                            // bytes: tag and length.
                            keyId = sha1.ComputeHash(pubKey, 2, pubKey.Length - 2);
                            break;
                        }
                    case 521:
                        {
                            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
                            // A 133-byte point needs long-form length, so the header grows to 3
                            // bytes: tag, 0x81 and the length.
                            keyId = sha1.ComputeHash(pubKey, 3, pubKey.Length - 3);
                            break;
                        }
                }
            }
            // The same ID goes onto both keys; StoreCert later reads it from the public key and
            // uses it to find the private key.
            attrs = new WK_ATTRIBUTE[] { new WK_ATTRIBUTE(Pkcs11Const.CKA_ID, keyId) };
            rv = cInfo.p.W_SetAttributeValue(hSes, hPubKey, attrs);
            if (rv != 0)
            {
                LogPkcsError(cInfo.p, "GenerateKey.SetAttributeValue(pubKey)", 0, rv, null);
                goto exit;
            }
            // If this write fails, the public key already has the new ID, but cleanup destroys
            // both keys anyway.
            rv = cInfo.p.W_SetAttributeValue(hSes, hPrivKey, attrs);
            if (rv != 0)
            {
                LogPkcsError(cInfo.p, "GenerateKey.SetAttributeValue(privKey)", 0, rv, null);
                goto exit;
            }
            
            // Builds the SubjectPublicKeyInfo for the request from the same public value the ID
            // was hashed from.
            Asn1TLV pubInfo = null;
            if (keyAlg == ALG_RSA)
            {
                pubInfo = PKCS1Utils.RSAPublicKey2PublicKeyInfo(PKCS1Utils.encodeRSAPublicKey(new PKCS1RSAPublicKey(pubKey, RSA_F4Exponent)));
            }
            else if (keyAlg == ALG_EC)
            {
                // For EC, the curve parameters and the raw point are combined into the key info.
                pubInfo = ECUtils.ECPublicKey2PublicKeyInfo(ECUtils.createECPublicKey(getECOidByKeyLen(keyLen), pubKey, true));
            }
            // The request subject is one common name, cardModel;cardExtNr. For example, model
            // Model_Minevel_Starcos32 with serial 1234 gives the name "minevel_starcos3.2;1234".
            byte[] reqInfo = X509Utils.createCertificationRequestInfo(X509Utils.createName(new List<Asn1TLV> { X509Utils.createStringAttribute(X509Utils.nameAttributeOIDCommonName, cInfo.cardModel + ";" + cInfo.cardExtNr, 12) }), pubInfo).Encode();
            SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider();
            // The request body is hashed on the host; the card only signs the digest.
            byte[] reqInfoDigest = sha256.ComputeHash(reqInfo);
            byte[] reqSign = null;
            if (keyAlg == ALG_RSA)
            {
                mech.mechanism = Pkcs11Const.CKM_RSA_PKCS;
                // CKM_RSA_PKCS signs raw input, so the digest is first wrapped in a DigestInfo
                // naming SHA-256.
                reqInfoDigest = PKCS1Utils.createDigestInfo(X509Utils.oidSha256, reqInfoDigest).Encode();
            }
            else if (keyAlg == ALG_EC)
            {
                // For CKM_ECDSA, the bare SHA-256 digest is signed directly.
                mech.mechanism = Pkcs11Const.CKM_ECDSA;
            }
            // mech is reused from key generation with only the mechanism changed.
            rv = cInfo.p.W_Sign(hSes, mech, hPrivKey, reqInfoDigest, out reqSign);
            if (rv != 0)
            {
                LogPkcsError(cInfo.p, "GenerateKey.Sign(" + mech.mechanism.ToString("X") + ")", 0, rv, null);
                goto exit;
            }

            // The request is assembled from the encoded body, the signature algorithm matching the
            // mechanism, and the card's signature.
            if (keyAlg == ALG_RSA)
            {
                csr = X509Utils.createCertificate(reqInfo, X509Utils.oidSha256WithRSAEncryption, true, reqSign).Encode();
            }
            else if (keyAlg == ALG_EC)
            {
                csr = X509Utils.createCertificate(reqInfo, X509Utils.oidEcdsaWithSHA256, false, reqSign).Encode();
            }

            retVal = ERROR_OK;

        // Every failure after key generation arrives here with retVal still ERROR_PKCS.
        exit:
            if (retVal != ERROR_OK)
            {//DESTROY KEYS
                if (hPubKey != Pkcs11Const.CK_INVALID_HANDLE)
                {
                    cInfo.p.W_DestroyObject(hSes, hPubKey);
                }
                if (hPrivKey != Pkcs11Const.CK_INVALID_HANDLE)
                {
                    cInfo.p.W_DestroyObject(hSes, hPrivKey);
                }
                // Only the device-memory case gets its own code; rv is the result of the last
                // PKCS#11 call that ran.
                if ((retVal == ERROR_PKCS) && (rv == Pkcs11Const.CKR_DEVICE_MEMORY))
                {
                    retVal = ERROR_DEVICE_MEMORY;
                }

            }
            return retVal;
        }

        /// <summary>
        /// Validates the request and picks the first listed card. It checks the size against the
        /// card's mechanism limits, requires an initialised card with an unlocked PIN, asks for the
        /// PIN until login succeeds or the PIN locks, then generates the key. On success it returns
        /// the model name, the JSON-encoded serial as cardId and the encoded request.
        /// StoreCertificate expects the same cardId format later.
        /// </summary>
        public int GenerateKeyPair(int keyAlg, int keyLen, int keyFlags, out string cardModel, out string cardId, out byte[] csr)
        {
            int rv;
            List<CardInfo> cards = new List<CardInfo>();
            CardInfo cInfo = null;
            UInt32 hSes = NO_SESSION;

            cardModel = null;
            cardId = null;
            csr = null;

            // The library check comes first so no other validation runs without a library.
            if (pMinevel == null)
            {
                return ERROR_PKCS_LIBRARY;
            }

            // The smartcard bit must be present; other bits do not affect the result.
            if ((keyFlags & ALG_FLAG_SMARTCARD) != ALG_FLAG_SMARTCARD)
            {
                return ERROR_NOT_SUPPORTED;
            }
            // Static size check. RSA accepts only 2048, 3072 and 4096. EC accepts only the sizes
            // getECOidByKeyLen knows.
            switch (keyAlg)
            {
                case ALG_RSA:
                    switch (keyLen)
                    {
                        case 2048:
                        case 3072:
                        case 4096:
                            break;
                        default:
                            return ERROR_KEY_NOT_SUPPORTED;
                    }
                    break;
                case ALG_EC:
                        if(getECOidByKeyLen(keyLen) == null)
                        {
                            return ERROR_KEY_NOT_SUPPORTED;
                        }
                    break;
                default:
                    return ERROR_KEY_NOT_SUPPORTED;
            }

            // Cards are listed again on every call, so the result reflects the tokens present now.
            cards = new List<CardInfo>();
            rv = ListCards(pMinevel, ref cards);
            if (rv != ERROR_OK)
            {
                return rv;
            }
            if (cards.Count == 0)
            {
                return ERROR_CARD_NOT_FOUND;
            }
            // With several tokens present, the first one in slot-list order is used.
            cInfo = cards[0];

            MainForm.mLog.Log(false, "card selected: " + cInfo.cardExtNr, true);

            // Card-specific limits. For example, with a maxRSALen of 2048 a 4096-bit request fails
            // here, and with limits of 0 every request fails.
            switch (keyAlg)
            {
                case ALG_RSA:
                    if (keyLen < cInfo.minRSALen)
                    {
                        return ERROR_KEY_NOT_SUPPORTED;
                    }
                    if (keyLen > cInfo.maxRSALen)
                    {
                        return ERROR_KEY_NOT_SUPPORTED;
                    }
                    break;
                case ALG_EC:
                    if (keyLen < cInfo.minECLen)
                    {
                        return ERROR_KEY_NOT_SUPPORTED;
                    }
                    if (keyLen > cInfo.maxECLen)
                    {
                        return ERROR_KEY_NOT_SUPPORTED;
                    }
                    break;
                default:
                    return ERROR_KEY_NOT_SUPPORTED;
            }
            
            // These checks use the state read by ListCards; OpenSession rechecks the PIN state
            // only after a failed login.
            if (!cInfo.cardInitialized)
            {
                return ERROR_CARD_NOT_INITIALIZED;
            }
            if (cInfo.pinLocked)
            {
                return ERROR_PIN_LOCKED;
            }

            // firstTime is passed to the form and switched to true after a wrong PIN, so each form
            // after the first is told a retry is under way.
            bool firstTime = false;
            while (true)
            {
                // A new form is built each round so it gets the flags that OpenSession just
                // refreshed.
                GenerateForm pinForm = new GenerateForm(cInfo.readerName, cInfo.cardType, cInfo.cardExtNr, (int)cInfo.minPinLen, (int)cInfo.maxPinLen, cInfo.flags, keyAlg, keyLen, firstTime);
                if (pinForm.ShowDialog() == DialogResult.Cancel)
                {
                    return ERROR_USER_CANCELLED;
                }
                // OpenSession also detects a card swap, returning ERROR_USER_CANCELLED, which ends
                // the loop below.
                rv = OpenSession(ref cInfo, pinForm.pin, ref hSes);
                if(rv == ERROR_PIN_INCORRECT)
                {
                    MainForm.mLog.Log(false, "pin incorrent. locked = " + cInfo.pinLocked, true);
                    if (cInfo.pinLocked)
                    {
                        // A locked PIN ends the loop with rv still ERROR_PIN_INCORRECT, which is
                        // returned below.
                        break;
                    }
                    firstTime = true;
                    continue;
                }
                // Any other result, success or error, leaves the loop.
                break;
            }

            if (rv != ERROR_OK)
            {
                return rv;
            }

            MainForm.mLog.Log(false, "logged in", true);

            // The session is owned here: GenerateKey uses it but does not close it.
            rv = GenerateKey(cInfo, hSes, keyAlg, keyLen, out csr);
            if (rv == ERROR_OK)
            {
                cardModel = cInfo.cardModel;
                // The serial is JSON-encoded so StoreCertificate can match it against the same
                // encoding.
                cardId = JSONlib.encodeJsonString(cInfo.cardExtNr);

                MainForm.mLog.Log(false, "key pair has been generated", true);
            }

            // The session is closed whether generation succeeded or failed.
            cInfo.p.W_CloseSession(hSes);
            return rv;
        }
       
        /// <summary>
        /// Checks the certificate's outer DER shape, then reads display fields with
        /// X509Certificate2. The outputs start as empty strings, so they hold "" on every failure.
        /// Any decode problem returns ERROR_CERTIFICATE_DATA.
        /// </summary>
        private int parseCertificate(byte[] certDer, out string sn, out string subject, out string issuer, out string validity)
        {
            sn = "";
            subject = "";
            issuer = "";
            validity = "";

            // The outer element must be a SEQUENCE with exactly three children: two SEQUENCEs,
            // then a BIT STRING for the signature.
            Asn1TLV cert = Asn1TLV.decodeTLV(certDer);
            if(cert == null)
                return ERROR_CERTIFICATE_DATA;
            if(cert.tag != 0x30)
                return ERROR_CERTIFICATE_DATA;
            if(cert.valList == null)
                return ERROR_CERTIFICATE_DATA;
            if(cert.valList.Count != 3)
                return ERROR_CERTIFICATE_DATA;
            if(cert.valList[0].tag != 0x30)
                return ERROR_CERTIFICATE_DATA;
            if(cert.valList[1].tag != 0x30)
                return ERROR_CERTIFICATE_DATA;
            if (cert.valList[2].tag != 0x03)
                return ERROR_CERTIFICATE_DATA;

            // Parsing errors in the framework class are caught and turned into the same data
            // error.
            try
            {
                X509Certificate2 xcert = new X509Certificate2(certDer);

                sn = xcert.GetSerialNumberString();
                subject = xcert.GetNameInfo(X509NameType.SimpleName, false);
                issuer = xcert.GetNameInfo(X509NameType.SimpleName, true);
                // Validity is formatted as "NotBefore - NotAfter" in the current culture's short
                // date format.
                validity = xcert.NotBefore.ToShortDateString() + " - " + xcert.NotAfter.ToShortDateString();
            }
            catch
            {
                return ERROR_CERTIFICATE_DATA;
            }
            
            return ERROR_OK;
        }

        /// <summary>
        /// Extracts the certificate's key as algorithm, bit length and raw value, in the same form
        /// GetPubKeyHandle searches for. RSA gives the modulus bytes, and the bit length is the
        /// byte count times 8. EC gives the uncompressed point and the length of its curve. Every
        /// rejection throws internally and becomes ERROR_CERTIFICATE_DATA.
        /// </summary>
        private int getCertificateKey(byte[] certDer, ref int keyAlg, ref int keyLen, out byte[] keyValue)
        {
            keyAlg = 0;
            keyLen = 0;
            keyValue = null;

            try
            {
                X509Certificate2 cert = new X509Certificate2(certDer);

                // The algorithm is chosen by the framework's friendly name; names other than "RSA"
                // and "ECC" are rejected.
                switch (cert.PublicKey.Oid.FriendlyName)
                {
                    case "RSA":
                        keyAlg = ALG_RSA;
                        PKCS1RSAPublicKey rsaPub = PKCS1Utils.decodeRSAPublicKey(Asn1TLV.decodeTLV(cert.PublicKey.EncodedKeyValue.RawData));
                        // This first decode only checks that the key is a readable RSAPublicKey;
                        // the value itself is taken further down.
                        if(rsaPub == null)
                            throw new Exception();

                        break;
                    case "ECC":
                        keyAlg = ALG_EC;
                        keyValue = cert.PublicKey.EncodedKeyValue.RawData;
                        // The EC point must start with 0x04, the uncompressed form.
                        if ((keyValue[0] != 0x04))
                            throw new Exception();
                        break;
                    default:
                        throw new Exception();
                }
                // For RSA, the key is decoded again, and a certificate whose exponent is not the
                // fixed one is refused.
                if(keyAlg == ALG_RSA)
                {
                    PKCS1RSAPublicKey rsaPub = PKCS1Utils.decodeRSAPublicKey(Asn1TLV.decodeTLV(cert.PublicKey.EncodedKeyValue.RawData));
                    if (!Asn1Utils.byteArrayCompare(rsaPub.e, RSA_F4Exponent))
                    {
                        throw new Exception();
                    }
                    // For example, a 256-byte modulus gives keyLen 2048.
                    keyLen = rsaPub.n.Length * 8;
                    keyValue = rsaPub.n;
                }
                else if(keyAlg == ALG_EC)
                {
                    // The curve is identified by comparing the certificate's encoded parameters
                    // with the same constants used on the card.
                    if (Asn1Utils.byteArrayCompare(cert.PublicKey.EncodedParameters.RawData, EcOid_P256))
                    {
                        keyLen = 256;
                        // An uncompressed point is 1 byte plus two coordinates: 1 + 2×32 = 65 for
                        // 256 bits, 1 + 2×48 = 97 for 384, and 1 + 2×66 = 133 for 521.
                        if (keyValue.Length != 65)
                        {
                            throw new Exception();
                        }
                    }
                    else if (Asn1Utils.byteArrayCompare(cert.PublicKey.EncodedParameters.RawData, EcOid_P384))
                    {
                        keyLen = 384;
                        if (keyValue.Length != 97)
                        {
                            throw new Exception();
                        }
                    }
                    else if (Asn1Utils.byteArrayCompare(cert.PublicKey.EncodedParameters.RawData, EcOid_P521))
                    {
                        keyLen = 521;
                        if (keyValue.Length != 133)
                        {
                            throw new Exception();
                        }
                    }
                    else
                    {
                        throw new Exception();
                    }
                }
            }
            catch
            {
                return ERROR_CERTIFICATE_DATA;
            }

            return ERROR_OK;
        }

        /// <summary>
        /// Finds a token public key matching the given key value and returns the first match. It
        /// returns ERROR_KEY_NOT_FOUND when none matches. The session may be logged in or not.
        /// </summary>
        private int GetPubKeyHandle(CardInfo cInfo, UInt32 ses, int keyAlg, int keyLen, byte[] keyValue, ref UInt32 hPubKey)
        {
            UInt32 rv;
            UInt32[] objs;
            List<WK_ATTRIBUTE> attrs = new List<WK_ATTRIBUTE>();

            // The search matches only persistent public-key objects.
            attrs.Add(new WK_ATTRIBUTE(Pkcs11Const.CKA_TOKEN, Pkcs11Const.CK_TRUE));
            attrs.Add(new WK_ATTRIBUTE(Pkcs11Const.CKA_CLASS, Pkcs11Const.CKO_PUBLIC_KEY));
            switch (keyAlg)
            {
                case ALG_RSA:
                    attrs.Add(new WK_ATTRIBUTE(Pkcs11Const.CKA_MODULUS, keyValue));
                    break;
                case ALG_EC:
                    attrs.Add(new WK_ATTRIBUTE(Pkcs11Const.CKA_EC_PARAMS, getECOidByKeyLen(keyLen)));
                    // The bare point is wrapped in a 0x04 TLV so it matches the stored
                    // CKA_EC_POINT, whose header GenerateKey skipped when hashing.
                    attrs.Add(new WK_ATTRIBUTE(Pkcs11Const.CKA_EC_POINT, (new Asn1TLV(0x04, keyValue)).Encode()));
                    break;
                default:
                    return ERROR_INTERNAL;
            }

            rv = cInfo.p.W_FindObjects(ses, attrs.ToArray(), out objs);
            if (rv != Pkcs11Const.CKR_OK)
            {
                LogPkcsError(cInfo.p, "GetPubKeyHandle.FindObjects", ses, rv, null);
                return ERROR_PKCS;
            }
            // An empty match is a normal outcome, reported with its own code.
            if (objs.Length == 0)
            {
                return ERROR_KEY_NOT_FOUND;
            }
            // With several matches, only the first handle is used.
            hPubKey = objs[0];
            return ERROR_OK;
        }

        /// <summary>
        /// Pre-check for StoreCertificate, run before asking for the PIN. It opens a session
        /// without login, so only public objects are seen. It returns ERROR_CERTIFICATE_EXIST when
        /// a certificate with the same key is already on the card, and the GetPubKeyHandle code
        /// when the matching public key is absent. It opens and closes its own session.
        /// </summary>
        private int CheckCert(CardInfo cInfo, byte[] newCert)
        {
            int rv;
            UInt32 rv32;
            WK_TOKEN_INFO tokenInfo = new WK_TOKEN_INFO();
            UInt32 hSes = NO_SESSION;
            UInt32 hPubKey = Pkcs11Const.CK_INVALID_HANDLE;

            UInt32[] objs;
            int newCertKeyAlg = 0, newCertKeyLen = 0;
            byte[] newCertKeyVal = null;
            // The new certificate's key is extracted first; a bad certificate returns before the
            // card is touched.
            rv = getCertificateKey(newCert, ref newCertKeyAlg, ref newCertKeyLen, out newCertKeyVal);
            if (rv != ERROR_OK)
            {
                MainForm.mLog.Log(false, "CheckCert.getCertificateKey(newCert) failed", true);
                return rv;
            }

            // Same card-swap check as in OpenSession, since time may have passed since ListCards.
            rv32 = cInfo.p.W_GetTokenInfo(cInfo.slotID, ref tokenInfo);
            if (rv32 != 0)
            {
                LogPkcsError(cInfo.p, "CheckCert.GetTokenInfo", 0, rv32, null);
                return ERROR_PKCS;
            }
            if ((cInfo.cardType != getCardType(tokenInfo.manufacturerID)) || (cInfo.cardExtNr != tokenInfo.serialNumber))
            {
                LogPkcsError(cInfo.p, "CheckCert card changed", 0, rv32, null);
                return ERROR_USER_CANCELLED;
            }

            // This session has no CKF_RW_SESSION flag, because this step only reads.
            rv32 = cInfo.p.W_OpenSession(cInfo.slotID, Pkcs11Const.CKF_SERIAL_SESSION, ref hSes);
            if (rv32 != 0)
            {
                LogPkcsError(cInfo.p, "CheckCert.OpenSession", 0, rv32, null);
                return ERROR_PKCS;
            }
            // Every persistent certificate object visible without login is listed.
            rv32 = cInfo.p.W_FindObjects(hSes,
                new WK_ATTRIBUTE[] { 
                    new WK_ATTRIBUTE( Pkcs11Const.CKA_TOKEN, Pkcs11Const.CK_TRUE ), 
                    new WK_ATTRIBUTE( Pkcs11Const.CKA_CLASS, Pkcs11Const.CKO_CERTIFICATE )
                },
                out objs);
            if (rv32 != Pkcs11Const.CKR_OK)
            {
                LogPkcsError(cInfo.p, "CheckCert.FindObjects(cert)", hSes, rv32, null);
                rv = ERROR_PKCS;
                goto exit;
            }
            // Each stored certificate is compared by key, not by serial, so a different
            // certificate for the same key also counts as existing.
            foreach(UInt32 o in objs)
            {   
                WK_ATTRIBUTE[] attrs = null;

                rv32 = cInfo.p.W_GetAttributeValue(hSes, o, new UInt32[] { Pkcs11Const.CKA_VALUE }, out attrs);
                if ( rv32 != Pkcs11Const.CKR_OK)
                {
                    LogPkcsError(cInfo.p, "CheckCert.GetAttributeValue", hSes, rv32, null);
                    continue;
                }
                // Objects whose value cannot be read, or whose key cannot be extracted, are
                // skipped rather than failing the whole check.
                if( attrs.Length != 1)
                {
                    continue;
                }
                int alg = 0, len = 0;
                Byte[] val = null;
                if (getCertificateKey((byte[])attrs[0].value, ref alg, ref len, out val) != ERROR_OK)
                {
                    LogPkcsError(cInfo.p, "CheckCert.getCertificateKey failed", 0, 0, null);
                    continue;
                }
                // A match needs the same algorithm, the same bit length and identical key bytes.
                if((alg == newCertKeyAlg) && (len == newCertKeyLen) && Asn1Utils.byteArrayCompare(val, newCertKeyVal))
                {
                    string xLog = "certificate found on card. sn:";
                    string sn, subject, issuer, validity;
                    if (parseCertificate((byte[])attrs[0].value, out sn, out subject, out issuer, out validity) == ERROR_OK)
                    {
                        xLog += sn;
                    }
                    MainForm.mLog.Log(false, xLog, true);
                    
                    // The existing certificate's serial is logged only when it parses; the result
                    // is the same either way.
                    rv = ERROR_CERTIFICATE_EXIST;
                    goto exit;
                }
            }
            // rv from this call becomes the result, so a missing public key yields
            // ERROR_KEY_NOT_FOUND.
            rv = GetPubKeyHandle(cInfo, hSes, newCertKeyAlg, newCertKeyLen, newCertKeyVal, ref hPubKey);
            if(rv == ERROR_OK)
            {
                MainForm.mLog.Log(false, "public key found", true);
            }

        // Every path after the session opened passes through here, so the session is always
        // closed.
        exit:
            if(hSes != NO_SESSION)
            {
                cInfo.p.W_CloseSession(hSes);
            }
            return rv;
        }

        /// <summary>
        /// Writes the certificate next to its key pair using a logged-in read-write session owned
        /// by the caller. It finds the public key by value and reads its CKA_ID. It finds the
        /// private key with that ID, puts the label and subject on both keys, and creates a
        /// certificate object with the same ID. On failure, any label or subject already written
        /// stays on the keys.
        /// </summary>
        private int StoreCert(CardInfo cInfo, UInt32 hSes, string label, byte[] cert)
        {
            int rv = ERROR_PKCS;
            UInt32 rv32;
            UInt32 hPubKey = Pkcs11Const.CK_INVALID_HANDLE, hPrivKey = Pkcs11Const.CK_INVALID_HANDLE, hCert = Pkcs11Const.CK_INVALID_HANDLE;
            UInt32[] objs;
            WK_ATTRIBUTE[] attrs;

            int newCertKeyAlg = 0, newCertKeyLen = 0;
            byte[] newCertKeyVal = null, pubId = null, certSerial = null, certSubject = null, certIssuer = null;
            // The key is extracted again here, because this method does not depend on CheckCert's
            // results.
            rv = getCertificateKey(cert, ref newCertKeyAlg, ref newCertKeyLen, out newCertKeyVal);
            if (rv != ERROR_OK)
            {
                MainForm.mLog.Log(false, "StoreCert.getCertificateKey(newCert) failed", true);
                return rv;
            }

            // The subject and issuer are taken as raw DER name bytes, as stored in CKA_SUBJECT and
            // CKA_ISSUER.
            try
            {
                X509Certificate2 xCert = new X509Certificate2(cert);
                certSubject = xCert.SubjectName.RawData;
                certIssuer = xCert.IssuerName.RawData;
                // GetSerialNumber returns the bytes least significant first, so they are reversed
                // below.
                byte[] xCertSerial = xCert.GetSerialNumber();
                // The serial is stored as a DER INTEGER: tag 0x02, a one-byte length, then the
                // value.
                certSerial = new byte[xCertSerial.Length + 2];
                certSerial[0] = 0x02;
                certSerial[1] = (byte)xCertSerial.Length;
                for (int i = 0; i < xCertSerial.Length; i++)
                {
                    // For example, serial bytes {0x34,0x12} become {0x02,0x02,0x12,0x34}.
                    certSerial[i + 2] = xCertSerial[xCertSerial.Length - 1 - i];
                }
            }
            catch
            {
                MainForm.mLog.Log(false, "StoreCert.X509Certificate2 failed", true);
                return ERROR_INTERNAL;
            }

            // A missing public key ends the method with that code, before any change is made.
            rv = GetPubKeyHandle(cInfo, hSes, newCertKeyAlg, newCertKeyLen, newCertKeyVal, ref hPubKey);
            if (rv != ERROR_OK)
            {
                return rv;
            }

            // From here on, failures exit with ERROR_PKCS unless the device-memory mapping changes
            // it.
            rv = ERROR_PKCS;
            // The public key's ID links the objects: GenerateKey set the same ID on both keys.
            rv32 = cInfo.p.W_GetAttributeValue(hSes, hPubKey, new UInt32[] { Pkcs11Const.CKA_ID }, out attrs);
            if (rv32 != Pkcs11Const.CKR_OK)
            {
                LogPkcsError(cInfo.p, "StoreCert.GetAttributeValue(pub id)", hSes, rv32, null);
                goto exit;
            }
            // An empty ID would match unrelated objects in the private-key search, so it is
            // rejected.
            pubId = (byte[])attrs[0].value;
            if (pubId.Length == 0)
            {//SHOULD NEVER HAPPEND
                MainForm.mLog.Log(false, "StoreCert:public key id len = 0", true);
                goto exit;
            }
            MainForm.mLog.Log(false, "key id:" + LogClass.bin2txt(pubId, false, '\0'), true);

            // The private key is located by its shared CKA_ID; the first match is used.
            rv32 = cInfo.p.W_FindObjects(hSes,
                new WK_ATTRIBUTE[] { 
                    new WK_ATTRIBUTE( Pkcs11Const.CKA_TOKEN, Pkcs11Const.CK_TRUE ), 
                    new WK_ATTRIBUTE( Pkcs11Const.CKA_CLASS, Pkcs11Const.CKO_PRIVATE_KEY ),
                    new WK_ATTRIBUTE( Pkcs11Const.CKA_ID, pubId )
                },
                out objs);
            if (rv32 != Pkcs11Const.CKR_OK)
            {
                LogPkcsError(cInfo.p, "StoreCert.FindObjects(priv)", hSes, rv32, null);
                goto exit;
            }
            if(objs.Length == 0)
            {
                MainForm.mLog.Log(false, "StoreCert: private key not found", true);
                goto exit;
            }
            hPrivKey = objs[0];

            // The label and subject are copied onto both keys so all three objects carry the same
            // label and subject.
            attrs = new WK_ATTRIBUTE[] { 
                new WK_ATTRIBUTE( Pkcs11Const.CKA_LABEL, label ),
                new WK_ATTRIBUTE( Pkcs11Const.CKA_SUBJECT, certSubject )
            };
            rv32 = cInfo.p.W_SetAttributeValue(hSes, hPubKey, attrs );
            if (rv32 != Pkcs11Const.CKR_OK)
            {
                LogPkcsError(cInfo.p, "StoreCert.SetAttributeValue(pubKey)", hSes, rv32, null);
                goto exit;
            }
            rv32 = cInfo.p.W_SetAttributeValue(hSes, hPrivKey, attrs);
            if (rv32 != Pkcs11Const.CKR_OK)
            {
                LogPkcsError(cInfo.p, "StoreCert.SetAttributeValue(privKey)", hSes, rv32, null);
                goto exit;
            }
            // The certificate object reuses pubId as its CKA_ID, which ties it to the key pair.
            rv32 = cInfo.p.W_CreateObject( hSes,
                new WK_ATTRIBUTE[] 
                { 
                    new WK_ATTRIBUTE( Pkcs11Const.CKA_TOKEN, Pkcs11Const.CK_TRUE ),
                    new WK_ATTRIBUTE( Pkcs11Const.CKA_CLASS, Pkcs11Const.CKO_CERTIFICATE ),
                    new WK_ATTRIBUTE( Pkcs11Const.CKA_CERTIFICATE_TYPE, Pkcs11Const.CKC_X_509 ),
                    new WK_ATTRIBUTE( Pkcs11Const.CKA_ID, pubId ),
                    new WK_ATTRIBUTE( Pkcs11Const.CKA_MODIFIABLE, Pkcs11Const.CK_TRUE ),
                    new WK_ATTRIBUTE( Pkcs11Const.CKA_LABEL, label ),
                    new WK_ATTRIBUTE( Pkcs11Const.CKA_SUBJECT, certSubject ),
                    new WK_ATTRIBUTE( Pkcs11Const.CKA_ISSUER, certIssuer ),
                    new WK_ATTRIBUTE( Pkcs11Const.CKA_SERIAL_NUMBER, certSerial ),
                    new WK_ATTRIBUTE( Pkcs11Const.CKA_VALUE, cert )
                },
                ref hCert);
            if (rv32 != Pkcs11Const.CKR_OK)
            {
                LogPkcsError(cInfo.p, "StoreCert.CreateObject", hSes, rv32, null);
                goto exit;
            }

            // Success is set only after the certificate object exists.
            rv = ERROR_OK;

        // rv32 holds the last PKCS#11 result, so a full token is reported as ERROR_DEVICE_MEMORY.
        exit:
            if ((rv == ERROR_PKCS) && (rv32 == Pkcs11Const.CKR_DEVICE_MEMORY))
            {
                rv = ERROR_DEVICE_MEMORY;
            }
            return rv;
        }

        /// <summary>
        /// Stores a certificate on the card named by cardId. The order is: parse the certificate,
        /// find the card by its JSON-encoded serial, check initialisation and PIN lock, run
        /// CheckCert without a PIN, then run the PIN loop and StoreCert in a logged-in session.
        /// cModel only selects whether a library is available.
        /// </summary>
        public int StoreCertificate(int cModel, string cardId, byte[] certDer)
        {
            int rv;
            List<CardInfo> cards;
            uint hSes = NO_SESSION;
            CardInfo cInfo = null;
            string certSerialNr, certSubject, certIssuer, certValidity;

            // The parsed serial, subject, issuer and validity are shown in the PIN form and used
            // as the label.
            rv = parseCertificate(certDer, out certSerialNr, out certSubject, out certIssuer, out certValidity);
            if (rv != ERROR_OK)
            {
                MainForm.mLog.Log(false, "parseCertificate failed", true);
                return rv;
            }
            MainForm.mLog.Log(false, "certificate sn:" + certSerialNr, true);

            // Only the Minevel card type maps to a loaded library. The card list is always read
            // through pMinevel.
            if(getCardPKCS(cModel) == null)
            {
                return ERROR_PKCS_LIBRARY;
            }

            // The card list is taken from pMinevel, the only library getCardPKCS resolves to.
            cards = new List<CardInfo>();
            rv = ListCards(pMinevel, ref cards);
            if (rv != ERROR_OK)
            {
                return rv;
            }
            // cardId is compared with the same JSON encoding GenerateKeyPair returned; the first
            // card that matches is used.
            for(int i = 0; i < cards.Count; i++)
            {
                if(JSONlib.encodeJsonString(cards[i].cardExtNr) == cardId)
                {
                    cInfo = cards[i];
                    break;
                }
            }
            // No card with that serial among the recognised tokens gives ERROR_CARD_NOT_FOUND.
            if (cInfo == null)
            {
                return ERROR_CARD_NOT_FOUND;
            }
            MainForm.mLog.Log(false, "card " + cardId + " found", true);
            // Both states come from the fresh listing above.
            if (!cInfo.cardInitialized)
            {
                return ERROR_CARD_NOT_INITIALIZED;
            }
            if (cInfo.pinLocked)
            {
                return ERROR_PIN_LOCKED;
            }

            // This runs before the PIN prompt, so a duplicate certificate or a missing key is
            // reported without asking for the PIN.
            rv = CheckCert(cInfo, certDer);
            if(rv != ERROR_OK)
            {
                return rv;
            }

            // Same retry loop as GenerateKeyPair: a wrong PIN shows the form again with firstTime
            // set, until the PIN locks or the user cancels.
            bool firstTime = false;
            while (true)
            {
                StoreCertForm pinForm = new StoreCertForm(cInfo.readerName, cInfo.cardType, cInfo.cardExtNr, (int)cInfo.minPinLen, (int)cInfo.maxPinLen, cInfo.flags, certSerialNr, certSubject, certIssuer, certValidity, firstTime);
                if (pinForm.ShowDialog() == DialogResult.Cancel)
                {
                    return ERROR_USER_CANCELLED;
                }
                // OpenSession's card-swap check also covers a card changed after CheckCert.
                rv = OpenSession(ref cInfo, pinForm.pin, ref hSes);
                if (rv == ERROR_PIN_INCORRECT)
                {
                    MainForm.mLog.Log(false, "pin incorrent. locked = " + cInfo.pinLocked, true);
                    if (cInfo.pinLocked)
                    {
                        break;
                    }
                    firstTime = true;
                    continue;
                }
                break;
            }

            if (rv != ERROR_OK)
            {
                return rv;
            }

            MainForm.mLog.Log(false, "logged in", true);

            // The label is the certificate's simple subject name with diacritics removed.
            rv = StoreCert(cInfo, hSes, LogClass.removeDiacritics(certSubject), certDer);
            if (rv == ERROR_OK)
            {
                MainForm.mLog.Log(false, "certificate stored on card", true);
            }

            // The session is closed whether storing succeeded or failed.
            cInfo.p.W_CloseSession(hSes);

            return rv;
        }

    }
}
