/*
 * Wraps a PKCS#11 (Cryptoki) function table with managed methods that take and return plain .NET
 * values and hand back the raw CK_RV code as a uint. Each W_ method moves its inputs into
 * unmanaged memory through Marshal or Pkcs11Utils, calls one or more nativeFunc entries, copies
 * results into WK_ structures or arrays, and frees what it allocated before returning.
 * Variable-length outputs use the PKCS#11 two-call pattern: a call with a null buffer learns the
 * size, and a second call fills a buffer of that size. The usual order is W_Initialize or
 * W_InitializeMozilla, then slot and token queries, W_OpenSession and W_Login, then object and
 * crypto calls on the session handle, and W_Finalize last. Vendor extras go through extraFunc and
 * return CKR_FUNCTION_NOT_SUPPORTED when their entry is null.
 */
using System;
using System.Runtime.InteropServices;

namespace PKCS11Wrapper
{
    /// <summary>
    /// Holds no state of its own; every method forwards to the nativeFunc or extraFunc entry points
    /// reached through Pkcs11NativeWrapper and returns that code unchanged unless a method notes
    /// otherwise.
    /// </summary>
    public class Pkcs11Wrapper : Pkcs11NativeWrapper
    {
        /// <summary>
        /// Both constructors only forward to the base class, so the choice of library is made
        /// there, with the string form passing its name through unchanged.
        /// </summary>
        public Pkcs11Wrapper() : base()
        {
        }

        /// <param name="name">name</param>
        public Pkcs11Wrapper(String name) : base(name)
        {
        }

        /// <summary>
        /// Initialize W
        /// </summary>
        /// <param name="flags">flags</param>
        /// <returns>uint</returns>
        public uint W_Initialize(uint flags)
        {
            uint rv;
            // A zero flags value sends a null pointer instead of a structure, which PKCS#11 treats
            // as a request for default initialization with no locking callbacks.
            if (flags == 0)
            {
                
                rv = nativeFunc.C_Initialize(new IntPtr());
            }
            else
            {
                // Only flags is set; every other field of the arguments structure keeps its
                // default of zero, so no mutex callbacks are supplied whatever the flags say.
                CK_C_INITIALIZE_ARGS args = new CK_C_INITIALIZE_ARGS()
                {
                    flags = flags
                };
                // The structure goes into fresh unmanaged memory because C_Initialize takes an
                // untyped pointer; false for fDeleteOld fits because the block holds no earlier
                // structure to release.
                IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CK_C_INITIALIZE_ARGS)));
                Marshal.StructureToPtr(args, p, false);
                rv = nativeFunc.C_Initialize(p);
                // The block is freed as soon as C_Initialize returns, on success and failure
                // alike.
                Marshal.FreeHGlobal(p);
            }



            return rv;
        }
       
        /// <summary>
        /// InitializeMozilla W
        /// </summary>
        /// <param name="flags">flags</param>
        /// <param name="dbPath">path</param>
        /// <returns>uint</returns>
        public uint W_InitializeMozilla(uint flags, string dbPath)
        {
            // Builds the library-parameter text carried in the Mozilla-style arguments structure;
            // it starts with configdir=' and the directory is appended next.
            CK_C_INITIALIZE_ARGS_MOZILLA args = new CK_C_INITIALIZE_ARGS_MOZILLA()
            {
                flags = flags,
                LibraryParameters = "configdir='"
            };

            // Copies dbPath one character at a time so each backslash can be written twice: C:\db
            // becomes C:\\db, giving configdir='C:\\db' in the final text. dbPath must not be
            // null, since its Length is read without a check.
            for (int i = 0; i < dbPath.Length; i++)
            {
                if (dbPath[i] == '\\')
                {
                    args.LibraryParameters += "\\";
                    args.LibraryParameters += "\\";
                }
                else
                {
                    args.LibraryParameters += dbPath[i];
                }
            }

            // Closes the quoted directory and appends the fixed certPrefix, keyPrefix, secmod and
            // flags settings; the text ends with a space after flags=.
            args.LibraryParameters += "' certPrefix='' keyPrefix='' secmod='secmod.db' flags= ";
            // As in W_Initialize, the marshalled structure lives in unmanaged memory only for the
            // length of the C_Initialize call and is freed right after it, whatever rv is.
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CK_C_INITIALIZE_ARGS_MOZILLA)));
            Marshal.StructureToPtr(args, p, false);
            uint rv = nativeFunc.C_Initialize(p);
            Marshal.FreeHGlobal(p);
            return rv;
        }

        /// <summary>
        /// Finalize W
        /// </summary>
        /// <returns>uint</returns>
        public uint W_Finalize()
        {

            // Passes a null reserved pointer, as PKCS#11 requires for C_Finalize.
            return nativeFunc.C_Finalize(new IntPtr());
        }

        /// <summary>
        /// Get Info W
        /// </summary>
        /// <param name="wInfo">wInfo</param>
        /// <returns>uint</returns>
        public unsafe uint W_GetInfo(ref WK_INFO wInfo)
        {
            // The native call writes a CK_INFO into this block; it is freed on every path,
            // including failure.
            IntPtr refCkInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CK_INFO)));



            uint rv = nativeFunc.C_GetInfo(refCkInfo);
            // Fields are copied only on CKR_OK, so on failure wInfo keeps whatever the caller
            // passed in.
            if (rv == Pkcs11Const.CKR_OK)
            {
                CK_INFO info = (CK_INFO)Marshal.PtrToStructure(refCkInfo, typeof(CK_INFO));
                wInfo.cryptokiVersion = info.cryptokiVersion;
                // PKCS#11 text fields are fixed 32-byte arrays padded with blanks and not
                // null-terminated; utf82string decodes the stated width and TrimEnd strips only
                // trailing spaces, so "abc" followed by 29 blanks comes back as "abc".
                wInfo.manufacturerID = Pkcs11Utils.utf82string(info.manufacturerID, 32).TrimEnd(" ".ToCharArray());
                wInfo.flags = info.flags;
                wInfo.libraryDescription = Pkcs11Utils.utf82string(info.libraryDescription, 32).TrimEnd(" ".ToCharArray());
                wInfo.libraryVersion = info.libraryVersion;

            }



            Marshal.FreeHGlobal(refCkInfo);



            return rv;
        }



        /// <summary>
        /// Get Slot List W
        /// </summary>
        /// <param name="tokenPresent">token</param>
        /// <param name="slotList">slot list</param>
        /// <returns>uint</returns>
        public uint W_GetSlotList(bool tokenPresent, out uint[] slotList)
        {
            // slotCount starts at zero; the first call, given a null list pointer, only reports
            // how many slots there are.
            uint slotCount = 0;

            // Maps the managed bool to the CK_BBOOL byte; with CK_TRUE, PKCS#11 counts only slots
            // that currently hold a token.
            byte ckTokenPresent = Pkcs11Const.CK_FALSE;
            if (tokenPresent)
                ckTokenPresent = Pkcs11Const.CK_TRUE;

            // Size query: the null pointer means nothing is written except slotCount.
            uint rv = nativeFunc.C_GetSlotList(ckTokenPresent, new IntPtr(), ref slotCount);

            // slotList is assigned before the early return so the out parameter is always set; a
            // zero count yields an empty array and skips the second call.
            slotList = new uint[slotCount];
            if ((rv != Pkcs11Const.CKR_OK) || (slotCount == 0))
                return rv;



            // The buffer holds slotCount 4-byte entries, so three slots take 12 bytes.
            IntPtr p = Marshal.AllocHGlobal(sizeof(uint) * (int)slotCount);



            // The second call may lower slotCount. Only that many entries are read, and any
            // entries left over in slotList stay zero. On failure nothing is read.
            rv = nativeFunc.C_GetSlotList(ckTokenPresent, p, ref slotCount);

            for (long i = 0; rv == Pkcs11Const.CKR_OK && i < slotCount; i++)
            {
                // Entry i sits at byte offset 4*i, so the third slot ID is read from offset 8.
                slotList[i] = (uint)Marshal.ReadInt32(p, (int)i * sizeof(uint));
            }



            Marshal.FreeHGlobal(p);

            return rv;
        }


        /// <summary>
        /// Get Slot Info W
        /// </summary>
        /// <param name="slotID">slotID</param>
        /// <param name="wSlotInfo">wSlotInfo</param>
        /// <returns>uint</returns>
        public unsafe uint W_GetSlotInfo(uint slotID, ref WK_SLOT_INFO wSlotInfo)
        {
            // The native call writes a CK_SLOT_INFO into this block, which is freed on every path.
            IntPtr refCkSlotInfo =
                Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CK_SLOT_INFO)));



            uint rv = nativeFunc.C_GetSlotInfo(slotID, refCkSlotInfo);
            // CKR_TOKEN_NOT_PRESENT is turned into CKR_OK, so the slot structure is then read and
            // copied exactly as if the call had succeeded, and the caller sees CKR_OK.
            if (rv == Pkcs11Const.CKR_TOKEN_NOT_PRESENT)
            {
                rv = Pkcs11Const.CKR_OK;
            }
            if (rv == Pkcs11Const.CKR_OK)
            {
                CK_SLOT_INFO slotInfo = (CK_SLOT_INFO)Marshal.PtrToStructure(refCkSlotInfo, typeof(CK_SLOT_INFO));

                // Slot descriptions are 64 bytes wide and manufacturer IDs 32, both blank-padded
                // and trimmed the same way as in W_GetInfo.
                wSlotInfo.slotDescription = Pkcs11Utils.utf82string(slotInfo.slotDescription, 64).TrimEnd(" ".ToCharArray());
                wSlotInfo.manufacturerID = Pkcs11Utils.utf82string(slotInfo.manufacturerID, 32).TrimEnd(" ".ToCharArray());
                wSlotInfo.flags = slotInfo.flags;
                wSlotInfo.hardwareVersion = slotInfo.hardwareVersion;
                wSlotInfo.firmwareVersion = slotInfo.firmwareVersion;
            }

            Marshal.FreeHGlobal(refCkSlotInfo);



            return rv;
        }



        /// <summary>
        /// Get Token Info W
        /// </summary>
        /// <param name="slotID">slotID</param>
        /// <param name="wTokenInfo">wTokenInfo</param>
        /// <returns>uint</returns>
        public unsafe uint W_GetTokenInfo(uint slotID, ref WK_TOKEN_INFO wTokenInfo)
        {
            IntPtr refCkTokenInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CK_TOKEN_INFO)));



            // On failure the block is freed without being read, and wTokenInfo keeps the caller's
            // values.
            uint rv = nativeFunc.C_GetTokenInfo(slotID, refCkTokenInfo);
            if (rv == Pkcs11Const.CKR_OK)
            {
                CK_TOKEN_INFO tokenInfo = (CK_TOKEN_INFO)Marshal.PtrToStructure(refCkTokenInfo, typeof(CK_TOKEN_INFO));

                // The widths match CK_TOKEN_INFO: 32 bytes for label and manufacturer ID, 16 for
                // model and serial number; each is decoded at that width and stripped of trailing
                // blanks.
                wTokenInfo.label = Pkcs11Utils.utf82string(tokenInfo.label, 32).TrimEnd(" ".ToCharArray());
                wTokenInfo.manufacturerID = Pkcs11Utils.utf82string(tokenInfo.manufacturerID, 32).TrimEnd(" ".ToCharArray());
                wTokenInfo.model = Pkcs11Utils.utf82string(tokenInfo.model, 16).TrimEnd(" ".ToCharArray());
                wTokenInfo.serialNumber = Pkcs11Utils.utf82string(tokenInfo.serialNumber, 16).TrimEnd(" ".ToCharArray());
                wTokenInfo.flags = tokenInfo.flags;
                wTokenInfo.ulMaxSessionCount = tokenInfo.ulMaxSessionCount;
                wTokenInfo.ulSessionCount = tokenInfo.ulSessionCount;
                wTokenInfo.ulMaxRwSessionCount = tokenInfo.ulMaxRwSessionCount;
                wTokenInfo.ulRwSessionCount = tokenInfo.ulRwSessionCount;
                wTokenInfo.ulMaxPinLen = tokenInfo.ulMaxPinLen;
                wTokenInfo.ulMinPinLen = tokenInfo.ulMinPinLen;
                wTokenInfo.ulTotalPublicMemory = tokenInfo.ulTotalPublicMemory;
                wTokenInfo.ulFreePublicMemory = tokenInfo.ulFreePublicMemory;
                wTokenInfo.ulTotalPrivateMemory = tokenInfo.ulTotalPrivateMemory;
                wTokenInfo.ulFreePrivateMemory = tokenInfo.ulFreePrivateMemory;
                wTokenInfo.hardwareVersion = tokenInfo.hardwareVersion;
                wTokenInfo.firmwareVersion = tokenInfo.firmwareVersion;
                // utcTime is a 16-byte text field kept as text and not parsed; it is trimmed like
                // the others.
                wTokenInfo.utcTime = Pkcs11Utils.utf82string(tokenInfo.utcTime, 16).TrimEnd(" ".ToCharArray());

            }

            Marshal.FreeHGlobal(refCkTokenInfo);



            return rv;
        }



        /// <summary>
        /// Get Mechanism List W
        /// </summary>
        /// <param name="slotID">slotID</param>
        /// <param name="mechanismList">mechanism list</param>
        /// <returns>uint</returns>
        public uint W_GetMechanismList(uint slotID, out uint[] mechanismList)
        {
            uint mechanismCount = 0;

            // The first call passes a null list, so only mechanismCount is filled in.
            uint rv = nativeFunc.C_GetMechanismList(slotID, new IntPtr(), ref mechanismCount);
            // A size query answered with CKR_BUFFER_TOO_SMALL is treated as success, so the count
            // it wrote drives the allocation below.
            if (rv == Pkcs11Const.CKR_BUFFER_TOO_SMALL)
            {
                rv = Pkcs11Const.CKR_OK;
            }
            // Assigned before the early return so callers always get an array; zero mechanisms
            // give an empty one with no second call.
            mechanismList = new uint[mechanismCount];
            if ((rv != Pkcs11Const.CKR_OK) || (mechanismCount == 0))
                return rv;

            // Four bytes per mechanism type: a count of 10 gives a 40-byte buffer.
            IntPtr p = Marshal.AllocHGlobal(sizeof(uint) * (int)mechanismCount);



            rv = nativeFunc.C_GetMechanismList(slotID, p, ref mechanismCount);
            for (long i = 0; i < mechanismCount; i++)
            {
                mechanismList[i] = (uint)Marshal.ReadInt32(p, (int)i * sizeof(uint));
            }



            Marshal.FreeHGlobal(p);



            return rv;
        }



        /// <summary>
        /// Get Mechanism Info W
        /// </summary>
        /// <param name="slotID">slotID</param>
        /// <param name="type">type</param>
        /// <param name="wMechanismInfo">wMechanismInfo</param>
        /// <returns>uint</returns>
        public uint W_GetMechanismInfo(uint slotID, uint type, ref WK_MECHANISM_INFO wMechanismInfo)
        {
            // The native call writes a CK_MECHANISM_INFO into this block, freed whatever the
            // result.
            IntPtr refCkMechanismInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CK_MECHANISM_INFO)));


            // type is a CKM_ mechanism code; on success the minimum and maximum key sizes and the
            // flags are copied, with the key-size unit depending on the mechanism as PKCS#11
            // defines.
            uint rv = nativeFunc.C_GetMechanismInfo(slotID, type, refCkMechanismInfo);

            if (rv == Pkcs11Const.CKR_OK)
            {
                CK_MECHANISM_INFO mechanismInfo = (CK_MECHANISM_INFO)Marshal.PtrToStructure(refCkMechanismInfo, typeof(CK_MECHANISM_INFO));

                wMechanismInfo.ulMinKeySize = mechanismInfo.ulMinKeySize;
                wMechanismInfo.ulMaxKeySize = mechanismInfo.ulMaxKeySize;
                wMechanismInfo.flags = mechanismInfo.flags;
            }



            Marshal.FreeHGlobal(refCkMechanismInfo);



            return rv;
        }



        /// <summary>
        /// Init Token W
        /// </summary>
        /// <param name="slotID">slotID</param>
        /// <param name="pin">pin</param>
        /// <param name="label">label</param>
        /// <returns>uint</returns>
        public uint W_InitToken(uint slotID, string pin, string label)
        {
            // A null pin becomes a null pointer with length zero; under PKCS#11 that asks the
            // token to collect the PIN itself through a protected path.
            byte[] utfPin = null;
            uint utfPinLen = 0;

            if (pin != null)
            {
                // The length passed is the UTF-8 byte count, not the character count, so a
                // character such as é counts as 2.
                utfPin = Pkcs11Utils.string2utf8(pin);
                utfPinLen = (uint)utfPin.Length;
            }

            byte[] utfLabel = null;
            if (label != null)
            {
                // C_InitToken takes no label length and reads a 32-byte blank-padded field, so the
                // label is padded with spaces to 32 characters before encoding; "test" becomes
                // "test" followed by 28 spaces. A null label is passed as a null pointer.
                utfLabel = Pkcs11Utils.string2utf8(label.PadRight(32, ' '));
            }

            return nativeFunc.C_InitToken(slotID, utfPin, utfPinLen, utfLabel);
        }



        /// <summary>
        /// Init PIN W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="pin">pin</param>
        /// <returns>uint</returns>
        public uint W_InitPIN(uint hSession, string pin)
        {
            // Same null and UTF-8 rules as W_InitToken; under PKCS#11 this sets the normal user's
            // PIN from a session logged in as security officer.
            byte[] utfPin = null;
            uint utfPinLen = 0;

            if (pin != null)
            {
                utfPin = Pkcs11Utils.string2utf8(pin);
                utfPinLen = (uint)utfPin.Length;
            }

            return nativeFunc.C_InitPIN(hSession, utfPin, utfPinLen);
        }



        /// <summary>
        /// Set PIN W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="pOldPin">Old pin</param>
        /// <param name="pNewPin">New pin</param>
        /// <returns>uint</returns>
        public uint W_SetPIN(uint hSession, string pOldPin, string pNewPin)
        {
            // Each PIN is converted on its own, so either may be null and is then passed as a null
            // pointer with length zero.
            byte[] utfPOldPin = null;
            uint utfPOldPinLen = 0;

            if (pOldPin != null)
            {
                utfPOldPin = Pkcs11Utils.string2utf8(pOldPin);
                utfPOldPinLen = (uint)utfPOldPin.Length;
            }

            byte[] utfPNewPin = null;
            uint utfPNewPinLen = 0;

            if (pNewPin != null)
            {
                utfPNewPin = Pkcs11Utils.string2utf8(pNewPin);
                utfPNewPinLen = (uint)utfPNewPin.Length;
            }

            return nativeFunc.C_SetPIN(hSession, utfPOldPin, utfPOldPinLen, utfPNewPin, utfPNewPinLen);
        }



        /// <summary>
        /// Open Session W
        /// </summary>
        /// <param name="slotID">slotID</param>
        /// <param name="flags">flags</param>
        /// <param name="phSession">phSession</param>
        /// <returns>uint</returns>
        public uint W_OpenSession(uint slotID, uint flags, ref uint phSession)
        {

            // Null is passed for both the application pointer and the notification callback, so
            // the library gets no callback; on success phSession receives the handle used by the
            // session-based methods below.
            return nativeFunc.C_OpenSession(slotID, flags, new IntPtr(), new IntPtr(), ref phSession);
        }



        /// <summary>
        /// Close Session W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <returns>uint</returns>
        public uint W_CloseSession(uint hSession)
        {

            return nativeFunc.C_CloseSession(hSession);
        }



        /// <summary>
        /// Close All Sessions W
        /// </summary>
        /// <param name="slotID">slotID</param>
        /// <returns>uint</returns>
        public uint W_CloseAllSessions(uint slotID)
        {

            // Under PKCS#11 this closes every session the application holds on slotID, not just
            // one handle.
            return nativeFunc.C_CloseAllSessions(slotID);
        }



        /// <summary>
        /// Get Session Info W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="wSessionInfo">wSessionInfo</param>
        /// <returns>uint</returns>
        public uint W_GetSessionInfo(uint hSession, ref WK_SESSION_INFO wSessionInfo)
        {
            // The native call writes a CK_SESSION_INFO into this block, freed on every path.
            IntPtr refCkSessionInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CK_SESSION_INFO)));



            uint rv = nativeFunc.C_GetSessionInfo(hSession, refCkSessionInfo);
            if (rv == Pkcs11Const.CKR_OK)
            {
                CK_SESSION_INFO sessionInfo = (CK_SESSION_INFO)Marshal.PtrToStructure(refCkSessionInfo, typeof(CK_SESSION_INFO));

                // Only the four CK_SESSION_INFO fields are copied, and state is the raw PKCS#11
                // session state code; on failure wSessionInfo is left as passed.
                wSessionInfo.slotID = sessionInfo.slotID;
                wSessionInfo.state = sessionInfo.state;
                wSessionInfo.flags = sessionInfo.flags;
                wSessionInfo.ulDeviceError = sessionInfo.ulDeviceError;
            }

            Marshal.FreeHGlobal(refCkSessionInfo);



            return rv;
        }


        /// <summary>
        /// Get Operation State W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="operationState">operationState</param>
        /// <returns>uint</returns>
        public uint W_GetOperationState(uint hSession, out byte[] operationState)
        {
            uint operationStateLen = 0;



            // Size query with a null buffer; operationStateLen comes back as the byte count of the
            // saved state.
            uint rv = nativeFunc.C_GetOperationState(hSession, new IntPtr(), ref operationStateLen);
            // Allocated before the early return so the out array is always set; a zero length
            // yields an empty array and no second call.
            operationState = new byte[operationStateLen];
            if ((rv != Pkcs11Const.CKR_OK) || (operationStateLen == 0))
                return rv;



            IntPtr p = Marshal.AllocHGlobal((int)operationStateLen);



            rv = nativeFunc.C_GetOperationState(hSession, p, ref operationStateLen);
            // Copies as many bytes as the second call reported; if that is less than the first
            // length, the tail of operationState stays zero.
            Marshal.Copy(p, operationState, 0, (int)operationStateLen);



            Marshal.FreeHGlobal(p);



            return rv;
        }


        /// <summary>
        /// Set Operation State W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="operationState">operationState</param>
        /// <param name="hEncryptionKey">hEncryptionKey</param>
        /// <param name="hAuthenticationKey">hAuthenticationKey</param>
        /// <returns>uint</returns>
        public uint W_SetOperationState(uint hSession, byte[] operationState, uint hEncryptionKey, uint hAuthenticationKey)
        {

            // operationState must not be null, as its Length is passed as the state size; the key
            // handles are only needed when the saved state involves an encryption or
            // authentication key, and PKCS#11 uses 0 for none.
            return nativeFunc.C_SetOperationState(hSession, operationState, (uint)operationState.Length, hEncryptionKey, hAuthenticationKey);
        }



        /// <summary>
        /// Login W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="userType">userType</param>
        /// <param name="pin">pin</param>
        /// <returns>uint</returns>
        public uint W_Login(uint hSession, uint userType, string pin)
        {
            // userType is the PKCS#11 user type code, such as CKU_USER or CKU_SO; the PIN follows
            // the same null and UTF-8 rules as W_InitToken.
            byte[] utfPin = null;
            uint utfPinLen = 0;

            if (pin != null)
            {
                utfPin = Pkcs11Utils.string2utf8(pin);
                utfPinLen = (uint)utfPin.Length;
            }

            return nativeFunc.C_Login(hSession, userType, utfPin, utfPinLen);
        }



        /// <summary>
        /// Logout W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <returns>uint</returns>
        public uint W_Logout(uint hSession)
        {

            return nativeFunc.C_Logout(hSession);
        }



        /// <summary>
        /// Create Object W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="template">template</param>
        /// <param name="phObject">phObject</param>
        /// <returns>uint</returns>
        public uint W_CreateObject(uint hSession, WK_ATTRIBUTE[] template, ref uint phObject)
        {
            uint rv = 0;

            // The count is taken from the managed template before conversion, so a null template
            // gives a count of zero.
            uint ulCount = 0;
            if (template != null)
                ulCount = (uint)template.Length;


            CK_ATTRIBUTE[] ckTemplate;
            // Conversion errors are returned before any template pointer is built, so this path
            // has nothing to free.
            rv = Pkcs11Utils.WKAttributes2CKAttributes(template, out ckTemplate);
            if (rv != Pkcs11Const.CKR_OK)
                return rv;

            // Builds the unmanaged CK_ATTRIBUTE array that the native call reads.
            IntPtr pTemplate = Pkcs11Utils.CKAttributes2TemplatePtr(ckTemplate);

            rv = nativeFunc.C_CreateObject(hSession, pTemplate, ulCount, ref phObject);

            // The template array and the attribute value buffers are both released after the call,
            // on success and failure alike, the array first and then the values.
            Pkcs11Utils.FreeTemplatePtr(ref pTemplate);
            Pkcs11Utils.FreeCKAttributeValues(ref ckTemplate);

            return rv;
        }



        /// <summary>
        /// Copy Object W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="hObject">hObject</param>
        /// <param name="template">template</param>
        /// <param name="phNewObject">phNewObject</param>
        /// <returns>uint</returns>
        public uint W_CopyObject(uint hSession, uint hObject, WK_ATTRIBUTE[] template, ref uint phNewObject)
        {
            uint rv = 0;

            uint ulCount = 0;
            if (template != null)
                ulCount = (uint)template.Length;



            CK_ATTRIBUTE[] ckTemplate;
            rv = Pkcs11Utils.WKAttributes2CKAttributes(template, out ckTemplate);
            if (rv != Pkcs11Const.CKR_OK)
                return rv;

            IntPtr pTemplate = Pkcs11Utils.CKAttributes2TemplatePtr(ckTemplate);

            // template holds only the attributes to change in the copy; phNewObject receives the
            // new object's handle, and conversion and cleanup match W_CreateObject.
            rv = nativeFunc.C_CopyObject(hSession, hObject, pTemplate, ulCount, ref phNewObject);

            Pkcs11Utils.FreeTemplatePtr(ref pTemplate);
            Pkcs11Utils.FreeCKAttributeValues(ref ckTemplate);

            return rv;
        }



        /// <summary>
        /// Destroy Object W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="hObject">hObject</param>
        /// <returns>uint</returns>
        public uint W_DestroyObject(uint hSession, uint hObject)
        {
            // Under PKCS#11 the handle is no longer valid once this returns CKR_OK.
            return nativeFunc.C_DestroyObject(hSession, hObject);
        }


        /// <summary>
        /// Get Object Size W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="hObject">hObject</param>
        /// <param name="pulSize">pulSize</param>
        /// <returns>uint</returns>
        public uint W_GetObjectSize(uint hSession, uint hObject, ref uint pulSize)
        {
            // pulSize receives the size the token reports, in bytes, passed straight through by
            // reference.
            return nativeFunc.C_GetObjectSize(hSession, hObject, ref pulSize);
        }



        /// <summary>
        /// Get Attribute Value W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="hObject">hObject</param>
        /// <param name="arrayOfAttributeTypes">arrayOfAttributeTypes</param>
        /// <param name="attributes">attributes</param>
        /// <returns>uint</returns>
        public uint W_GetAttributeValue(uint hSession, uint hObject, uint[] arrayOfAttributeTypes, out WK_ATTRIBUTE[] attributes)
        {

            uint ulCount = 0;
            if (arrayOfAttributeTypes != null)
                ulCount = (uint)arrayOfAttributeTypes.Length;

            // Each entry gets only its type; the value pointer and length stay zero, which turns
            // the first C_GetAttributeValue into a length query.
            CK_ATTRIBUTE[] ckTemplate = new CK_ATTRIBUTE[ulCount];
            for (int i = 0; i < ulCount; i++)
                ckTemplate[i].type = arrayOfAttributeTypes[i];

            IntPtr pTemplate = Pkcs11Utils.CKAttributes2TemplatePtr(ckTemplate);


            // First pass: with null value pointers the library writes each attribute's needed
            // length into ulValueLen.
            uint rv = nativeFunc.C_GetAttributeValue(hSession, hObject, pTemplate, ulCount);

            // CKR_ATTRIBUTE_SENSITIVE, CKR_ATTRIBUTE_TYPE_INVALID and CKR_BUFFER_TOO_SMALL are let
            // through because PKCS#11 still processes every attribute in those cases and marks
            // only the failing ones; any other code ends the call with an empty attributes array.
            if ((rv != Pkcs11Const.CKR_OK) && (rv != Pkcs11Const.CKR_ATTRIBUTE_SENSITIVE) && (rv != Pkcs11Const.CKR_ATTRIBUTE_TYPE_INVALID) && rv != Pkcs11Const.CKR_BUFFER_TOO_SMALL)
            {
                attributes = new WK_ATTRIBUTE[0];
                Pkcs11Utils.FreeTemplatePtr(ref pTemplate);
                return rv;
            }
            // Reads the lengths the library wrote back into ckTemplate, so AllocCKAttributeValues
            // knows how big each buffer must be.
            Pkcs11Utils.TemplatePtr2CKAttributes(ref pTemplate, ref ckTemplate);



            // Second pass: a buffer is allocated per attribute, the template is rebuilt with those
            // pointers, and the call is repeated to fetch the values. Asking for a label and a
            // sensitive key value, for example, makes the first pass report the label's length and
            // answer CKR_ATTRIBUTE_SENSITIVE for the key.
            Pkcs11Utils.AllocCKAttributeValues(ref ckTemplate);
            pTemplate = Pkcs11Utils.CKAttributes2TemplatePtr(ckTemplate);
            rv = nativeFunc.C_GetAttributeValue(hSession, hObject, pTemplate, (uint)arrayOfAttributeTypes.Length);
            // The same four codes are accepted here; on any other, the value buffers are freed
            // along with the template before returning.
            if ((rv != Pkcs11Const.CKR_OK) && (rv != Pkcs11Const.CKR_ATTRIBUTE_SENSITIVE) && (rv != Pkcs11Const.CKR_ATTRIBUTE_TYPE_INVALID) && (rv != Pkcs11Const.CKR_BUFFER_TOO_SMALL))
            {
                attributes = new WK_ATTRIBUTE[0];
                Pkcs11Utils.FreeTemplatePtr(ref pTemplate);
                Pkcs11Utils.FreeCKAttributeValues(ref ckTemplate);
                return rv;
            }
            // Copies the filled lengths back so each value is converted at its actual size.
            Pkcs11Utils.TemplatePtr2CKAttributes(ref pTemplate, ref ckTemplate);



            // rv can be one of the three tolerated error codes even though attributes is filled,
            // so callers need to look at each attribute rather than rely on rv alone.
            Pkcs11Utils.CKAttributes2WKAttributes(ckTemplate, out attributes);

            Pkcs11Utils.FreeCKAttributeValues(ref ckTemplate);

            return rv;
        }



        /// <summary>
        /// Set Attribute Value W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="hObject">hObject</param>
        /// <param name="template">template</param>
        /// <returns>uint</returns>
        public uint W_SetAttributeValue(uint hSession, uint hObject, WK_ATTRIBUTE[] template)
        {

            // Writes the listed attributes onto an existing object; counting, conversion and
            // cleanup follow the same steps as W_CreateObject.
            uint rv = 0;

            uint ulCount = 0;
            if (template != null)
                ulCount = (uint)template.Length;



            CK_ATTRIBUTE[] ckTemplate;
            rv = Pkcs11Utils.WKAttributes2CKAttributes(template, out ckTemplate);
            if (rv != Pkcs11Const.CKR_OK)
                return rv;

            IntPtr pTemplate = Pkcs11Utils.CKAttributes2TemplatePtr(ckTemplate);

            rv = nativeFunc.C_SetAttributeValue(hSession, hObject, pTemplate, ulCount);

            Pkcs11Utils.FreeTemplatePtr(ref pTemplate);
            Pkcs11Utils.FreeCKAttributeValues(ref ckTemplate);

            return rv;
        }



        /// <summary>
        /// Find Objects W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="template">template</param>
        /// <param name="objects">objects</param>
        /// <returns>uint</returns>
        public uint W_FindObjects(uint hSession, WK_ATTRIBUTE[] template, out uint[] objects)
        {

            uint rv = 0;

            uint ulCount = 0;
            if (template != null)
                ulCount = (uint)template.Length;



            CK_ATTRIBUTE[] ckTemplate;
            rv = Pkcs11Utils.WKAttributes2CKAttributes(template, out ckTemplate);
            if (rv != Pkcs11Const.CKR_OK)
            {
                objects = new uint[0];
                return rv;
            }
            IntPtr pTemplate = Pkcs11Utils.CKAttributes2TemplatePtr(ckTemplate);


            // Starts the search; the template is freed right after, whatever the result, because
            // the later calls of the search do not take it.
            rv = nativeFunc.C_FindObjectsInit(hSession, pTemplate, ulCount);

            Pkcs11Utils.FreeTemplatePtr(ref pTemplate);
            Pkcs11Utils.FreeCKAttributeValues(ref ckTemplate);

            // If the search did not start, only an empty array is returned and C_FindObjectsFinal
            // is not called.
            if (rv != Pkcs11Const.CKR_OK)
            {
                objects = new uint[0];
                return rv;
            }

            uint objectsCount = 0;
            uint objectCount = 0;



            // Handles are collected in 1024-byte chunks, which is 256 four-byte handles per
            // C_FindObjects call.
            Int32 maxObjectBytes = 1024;
            Int32 bufSize = maxObjectBytes;
            IntPtr p = Marshal.AllocHGlobal(bufSize);


            while (true)
            {
                // Each call writes at byte offset objectsCount*4 from the current start of p,
                // after the handles already gathered, and asks for at most 256 more; the address
                // is recomputed from p every round because ReAllocHGlobal may move the block.
                rv = nativeFunc.C_FindObjects(hSession, (IntPtr)(p.ToInt64() + (objectsCount * sizeof(uint))), (uint)(maxObjectBytes / sizeof(uint)), ref objectCount);
                // On failure the partial results are dropped and the search is still finalized, so
                // the session is not left with an active find.
                if (rv != Pkcs11Const.CKR_OK)
                {
                    Marshal.FreeHGlobal(p);
                    objects = new uint[0];
                    nativeFunc.C_FindObjectsFinal(hSession);
                    return rv;
                }

                objectsCount += objectCount;

                // Fewer than 256 handles means the search is exhausted. With 600 matches: 256 come
                // first, the buffer grows to 2048 bytes, 256 more land at offset 1024, it grows to
                // 3072, and the third call returns 88 at offset 2048, ending with objectsCount
                // 600. Exactly 256 matches take one extra call that returns 0.
                if (objectCount < (maxObjectBytes / sizeof(uint)))
                    break;

                // Grows by one chunk, which always leaves room for exactly 256 more handles past
                // objectsCount.
                bufSize += maxObjectBytes;
                p = Marshal.ReAllocHGlobal(p, (IntPtr)(bufSize));

            }
            objects = new uint[objectsCount];
            for (long i = 0; i < objectsCount; i++)
            {
                objects[i] = (uint)Marshal.ReadInt32(p, (int)i * sizeof(uint));
            }

            Marshal.FreeHGlobal(p);



            // Ends the search on the success path too; PKCS#11 allows one active find per session,
            // so without this the next W_FindObjects on the session would fail at
            // C_FindObjectsInit.
            nativeFunc.C_FindObjectsFinal(hSession);


            return rv;
        }



        /// <summary>
        /// Encrypt W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="mechanism">mechanism</param>
        /// <param name="hKey">hKey</param>
        /// <param name="data">data</param>
        /// <param name="encryptedData">encryptedData</param>
        /// <returns>uint</returns>
        public uint W_Encrypt(uint hSession, WK_MECHANISM mechanism, uint hKey, byte[] data, out byte[] encryptedData)
        {
            CK_MECHANISM ckMchnsm = new CK_MECHANISM();
            // Translates the managed mechanism and its parameters into a CK_MECHANISM; a failure
            // here returns before this method allocates anything.
            uint rv = Pkcs11Utils.CreateCKMechanismFromWKMechanism(mechanism, ref ckMchnsm);

            if (rv != Pkcs11Const.CKR_OK)
            {
                encryptedData = new byte[0];
                return rv;
            }

            // The mechanism pointer and its parameters are only needed by C_EncryptInit, so both
            // are released right after it, on success and failure alike.
            IntPtr p = Pkcs11Utils.CKMechanism2Ptr(ckMchnsm);
            rv = nativeFunc.C_EncryptInit(hSession, p, hKey);
            Pkcs11Utils.FreeMechanismPtr(ref p);
            Pkcs11Utils.FreeCKMechanism(ref ckMchnsm, mechanism.GetType());
            if (rv != Pkcs11Const.CKR_OK)
            {
                encryptedData = new byte[0];
                return rv;
            }


            uint encryptedDataLen = 0;

            // data is copied once to unmanaged memory and reused by both C_Encrypt calls; it must
            // not be null.
            IntPtr x = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, x, data.Length);

            // Size query: a null output pointer makes C_Encrypt only write the needed ciphertext
            // length, and under PKCS#11 the operation stays active for the next call.
            rv = nativeFunc.C_Encrypt(hSession, x, (uint)data.Length, new IntPtr(), ref encryptedDataLen);
            // A failed size query frees the input copy and returns an empty array.
            if (rv != Pkcs11Const.CKR_OK)
            {
                Marshal.FreeHGlobal(x);
                encryptedData = new byte[0];
                return rv;
            }

            // encryptedData is sized from the first call; the second may report a smaller length,
            // and only that many bytes are copied, so a reported 32 followed by an actual 16 gives
            // 16 bytes of output and then 16 zero bytes.
            encryptedData = new byte[encryptedDataLen];
            IntPtr encData = Marshal.AllocHGlobal((int)encryptedDataLen);
            rv = nativeFunc.C_Encrypt(hSession, x, (uint)data.Length, encData, ref encryptedDataLen);
            Marshal.FreeHGlobal(x);
            // Output is copied only on CKR_OK; otherwise encryptedData is the zero-filled array of
            // the first length.
            if (rv == Pkcs11Const.CKR_OK)
            {
                Marshal.Copy(encData, encryptedData, 0, (int)encryptedDataLen);
            }
            Marshal.FreeHGlobal(encData);



            return rv;
        }



        /// <summary>
        /// Decrypt W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="mechanism">mechanism</param>
        /// <param name="hKey">hKey</param>
        /// <param name="encryptedData">encryptedData</param>
        /// <param name="data">data</param>
        /// <returns>uint</returns>
        public uint W_Decrypt(uint hSession, WK_MECHANISM mechanism, uint hKey, byte[] encryptedData, out byte[] data)
        {
            // Same two-call pattern as W_Encrypt with input and output swapped; padded mechanisms
            // can report a first plaintext length larger than the second, and data then ends in
            // zero bytes.
            CK_MECHANISM ckMchnsm = new CK_MECHANISM();
            uint rv = Pkcs11Utils.CreateCKMechanismFromWKMechanism(mechanism, ref ckMchnsm);

            if (rv != Pkcs11Const.CKR_OK)
            {
                data = new byte[0];
                return rv;
            }

            IntPtr p = Pkcs11Utils.CKMechanism2Ptr(ckMchnsm);
            rv = nativeFunc.C_DecryptInit(hSession, p, hKey);
            Pkcs11Utils.FreeMechanismPtr(ref p);
            Pkcs11Utils.FreeCKMechanism(ref ckMchnsm, mechanism.GetType());
            if (rv != Pkcs11Const.CKR_OK)
            {
                data = new byte[0];
                return rv;
            }

            uint dataLen = 0;

            IntPtr x = Marshal.AllocHGlobal(encryptedData.Length);
            Marshal.Copy(encryptedData, 0, x, encryptedData.Length);
            // Size query for the plaintext length, using the same unmanaged copy of encryptedData
            // as the second call.
            rv = nativeFunc.C_Decrypt(hSession, x, (uint)encryptedData.Length, new IntPtr(), ref dataLen);
            if (rv != Pkcs11Const.CKR_OK)
            {
                Marshal.FreeHGlobal(x);
                data = new byte[0];
                return rv;
            }

            data = new byte[dataLen];
            IntPtr out_data = Marshal.AllocHGlobal((int)dataLen);
            rv = nativeFunc.C_Decrypt(hSession, x, (uint)encryptedData.Length, out_data, ref dataLen);
            Marshal.FreeHGlobal(x);
            if (rv == Pkcs11Const.CKR_OK)
            {
                Marshal.Copy(out_data, data, 0, (int)dataLen);
            }
            Marshal.FreeHGlobal(out_data);


            return rv;
        }


        /// <summary>
        /// Digest W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="mechanism">mechanism</param>
        /// <param name="data">data</param>
        /// <param name="digest">digest</param>
        /// <returns>uint</returns>
        public uint W_Digest(uint hSession, WK_MECHANISM mechanism, byte[] data, out byte[] digest)
        {
            // Same two-call pattern without a key, as C_DigestInit takes only the mechanism; for a
            // fixed-size hash such as SHA-256 both calls report 32.
            CK_MECHANISM ckMchnsm = new CK_MECHANISM();
            uint rv = Pkcs11Utils.CreateCKMechanismFromWKMechanism(mechanism, ref ckMchnsm);

            if (rv != Pkcs11Const.CKR_OK)
            {
                digest = new byte[0];
                return rv;
            }

            IntPtr p = Pkcs11Utils.CKMechanism2Ptr(ckMchnsm);
            rv = nativeFunc.C_DigestInit(hSession, p);
            Pkcs11Utils.FreeMechanismPtr(ref p);
            Pkcs11Utils.FreeCKMechanism(ref ckMchnsm, mechanism.GetType());
            if (rv != Pkcs11Const.CKR_OK)
            {
                digest = new byte[0];
                return rv;
            }

            uint digestLen = 0;

            IntPtr x = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, x, data.Length);

            rv = nativeFunc.C_Digest(hSession, x, (uint)data.Length, new IntPtr(), ref digestLen);
            if (rv != Pkcs11Const.CKR_OK)
            {
                Marshal.FreeHGlobal(x);
                digest = new byte[0];
                return rv;
            }

            digest = new byte[digestLen];
            IntPtr dig = Marshal.AllocHGlobal((int)digestLen);
            rv = nativeFunc.C_Digest(hSession, x, (uint)data.Length, dig, ref digestLen);
            Marshal.FreeHGlobal(x);
            if (rv == Pkcs11Const.CKR_OK)
            {
                Marshal.Copy(dig, digest, 0, (int)digestLen);
                
            }
            Marshal.FreeHGlobal(dig);

            return rv;
        }


        /// <summary>
        /// Sign W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="mechanism">mechanism</param>
        /// <param name="hKey">hKey</param>
        /// <param name="data">data</param>
        /// <param name="signature">signature</param>
        /// <returns>uint</returns>
        public uint W_Sign(uint hSession, WK_MECHANISM mechanism, uint hKey, byte[] data, out byte[] signature)
        {

            // Same sequence as W_Encrypt with C_SignInit and C_Sign; hKey is the signing key
            // handle and signature receives the signature bytes.
            CK_MECHANISM ckMchnsm = new CK_MECHANISM();
            uint rv = Pkcs11Utils.CreateCKMechanismFromWKMechanism(mechanism, ref ckMchnsm);

            if (rv != Pkcs11Const.CKR_OK)
            {
                signature = new byte[0];
                return rv;
            }

            IntPtr p = Pkcs11Utils.CKMechanism2Ptr(ckMchnsm);
            rv = nativeFunc.C_SignInit(hSession, p, hKey);
            Pkcs11Utils.FreeMechanismPtr(ref p);
            Pkcs11Utils.FreeCKMechanism(ref ckMchnsm, mechanism.GetType());
            if (rv != Pkcs11Const.CKR_OK)
            {
                signature = new byte[0];
                return rv;
            }

            uint signatureLen = 0;

            IntPtr x = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, x, data.Length);

            // Size query: a null output pointer returns only the signature length and keeps the
            // signing operation active.
            rv = nativeFunc.C_Sign(hSession, x, (uint)data.Length, new IntPtr(), ref signatureLen);
            if (rv != Pkcs11Const.CKR_OK)
            {
                Marshal.FreeHGlobal(x);
                signature = new byte[0];
                return rv;
            }

            signature = new byte[signatureLen];
            IntPtr sig = Marshal.AllocHGlobal((int)signatureLen);
            rv = nativeFunc.C_Sign(hSession, x, (uint)data.Length, sig, ref signatureLen);
            Marshal.FreeHGlobal(x);


            if (rv == Pkcs11Const.CKR_OK)
            {
                Marshal.Copy(sig, signature, 0, (int)signatureLen);
                
            }

            Marshal.FreeHGlobal(sig);

            return rv;
        }



        /// <summary>
        /// Verify W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="mechanism">mechanism</param>
        /// <param name="hKey">hKey</param>
        /// <param name="data">data</param>
        /// <param name="signature">signature</param>
        /// <returns>uint</returns>
        public uint W_Verify(uint hSession, WK_MECHANISM mechanism, uint hKey, byte[] data, byte[] signature)
        {
            CK_MECHANISM ckMchnsm = new CK_MECHANISM();
            uint rv = Pkcs11Utils.CreateCKMechanismFromWKMechanism(mechanism, ref ckMchnsm);

            if (rv != Pkcs11Const.CKR_OK)
                return rv;

            IntPtr p = Pkcs11Utils.CKMechanism2Ptr(ckMchnsm);
            rv = nativeFunc.C_VerifyInit(hSession, p, hKey);
            Pkcs11Utils.FreeMechanismPtr(ref p);
            Pkcs11Utils.FreeCKMechanism(ref ckMchnsm, mechanism.GetType());
            if (rv != Pkcs11Const.CKR_OK)
                return rv;

            // data and signature are copied to separate unmanaged blocks and freed together after
            // the call; neither may be null.
            IntPtr x = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, x, data.Length);

            IntPtr sig = Marshal.AllocHGlobal(signature.Length);
            Marshal.Copy(signature, 0, sig, signature.Length);

            // The verdict is the return code itself: CKR_OK when the signature matches, and under
            // PKCS#11 CKR_SIGNATURE_INVALID or CKR_SIGNATURE_LEN_RANGE when it does not. No output
            // buffer is needed, so C_Verify is called once.
            rv = nativeFunc.C_Verify(hSession, x, (uint)data.Length, sig, (uint)signature.Length);

            Marshal.FreeHGlobal(sig);
            Marshal.FreeHGlobal(x);

            return rv;
        }



        /// <summary>
        /// Generate Key W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="mechanism">mechanism</param>
        /// <param name="template">template</param>
        /// <param name="phKey">phKey</param>
        /// <returns>uint</returns>
        public uint W_GenerateKey(uint hSession, WK_MECHANISM mechanism, WK_ATTRIBUTE[] template, ref uint phKey)
        {
            CK_MECHANISM ckMchnsm = new CK_MECHANISM();
            uint rv = Pkcs11Utils.CreateCKMechanismFromWKMechanism(mechanism, ref ckMchnsm);
            if (rv != Pkcs11Const.CKR_OK)
                return rv;

            IntPtr pMchnsm = Pkcs11Utils.CKMechanism2Ptr(ckMchnsm);

            CK_ATTRIBUTE[] ckTemplate;

            uint ulCount = 0;
            if (template != null)
                ulCount = (uint)template.Length;


            // The mechanism pointer already exists when the template is converted, so this failure
            // branch releases both the pointer and the mechanism parameters.
            rv = Pkcs11Utils.WKAttributes2CKAttributes(template, out ckTemplate);
            if (rv != Pkcs11Const.CKR_OK)
            {
                Pkcs11Utils.FreeMechanismPtr(ref pMchnsm);
                Pkcs11Utils.FreeCKMechanism(ref ckMchnsm, mechanism.GetType());
                return rv;
            }

            IntPtr pTemplate = Pkcs11Utils.CKAttributes2TemplatePtr(ckTemplate);


            // phKey receives the new key's handle on success; all four allocations are released
            // afterwards whatever rv is.
            rv = nativeFunc.C_GenerateKey(hSession, pMchnsm, pTemplate, ulCount, ref phKey);

            Pkcs11Utils.FreeMechanismPtr(ref pMchnsm);
            Pkcs11Utils.FreeCKMechanism(ref ckMchnsm, mechanism.GetType());
            Pkcs11Utils.FreeTemplatePtr(ref pTemplate);
            Pkcs11Utils.FreeCKAttributeValues(ref ckTemplate);

            return rv;
        }



        /// <summary>
        /// Generate Key Pair W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="mechanism">mechanism</param>
        /// <param name="publicKeyTemplate">publicKeyTemplate</param>
        /// <param name="privateKeyTemplate">privateKeyTemplate</param>
        /// <param name="phPublicKey">phPublicKey</param>
        /// <param name="phPrivateKey">phPrivateKey</param>
        /// <returns>uint</returns>
        public uint W_GenerateKeyPair(uint hSession, WK_MECHANISM mechanism, WK_ATTRIBUTE[] publicKeyTemplate, WK_ATTRIBUTE[] privateKeyTemplate, ref uint phPublicKey, ref uint phPrivateKey)
        {
            CK_MECHANISM ckMchnsm = new CK_MECHANISM();
            uint rv = Pkcs11Utils.CreateCKMechanismFromWKMechanism(mechanism, ref ckMchnsm);
            if (rv != Pkcs11Const.CKR_OK)
                return rv;

            IntPtr pMchnsm = Pkcs11Utils.CKMechanism2Ptr(ckMchnsm);

            CK_ATTRIBUTE[] ckPublicKeyTemplate;

            uint pubKeyCount = 0;
            if (publicKeyTemplate != null)
                pubKeyCount = (uint)publicKeyTemplate.Length;

            // The public template is converted first; if that fails only the mechanism has to be
            // released.
            rv = Pkcs11Utils.WKAttributes2CKAttributes(publicKeyTemplate, out ckPublicKeyTemplate);
            if (rv != Pkcs11Const.CKR_OK)
            {
                Pkcs11Utils.FreeMechanismPtr(ref pMchnsm);
                Pkcs11Utils.FreeCKMechanism(ref ckMchnsm, mechanism.GetType());
                return rv;
            }

            IntPtr pTemplatePubKey = Pkcs11Utils.CKAttributes2TemplatePtr(ckPublicKeyTemplate);


            CK_ATTRIBUTE[] ckPrivateKeyTemplate;

            uint privKeyCount = 0;
            if (privateKeyTemplate != null)
                privKeyCount = (uint)privateKeyTemplate.Length;

            // If the private template fails, the public template built just before is freed too,
            // so each failure branch releases exactly what exists at that point.
            rv = Pkcs11Utils.WKAttributes2CKAttributes(privateKeyTemplate, out ckPrivateKeyTemplate);
            if (rv != Pkcs11Const.CKR_OK)
            {
                Pkcs11Utils.FreeMechanismPtr(ref pMchnsm);
                Pkcs11Utils.FreeCKMechanism(ref ckMchnsm, mechanism.GetType());
                Pkcs11Utils.FreeTemplatePtr(ref pTemplatePubKey);
                Pkcs11Utils.FreeCKAttributeValues(ref ckPublicKeyTemplate);
                return rv;
            }

            IntPtr pTemplatePrivKey = Pkcs11Utils.CKAttributes2TemplatePtr(ckPrivateKeyTemplate);



            // pubKeyCount and privKeyCount come from the managed template lengths; both handles
            // come back by reference on success.
            rv = nativeFunc.C_GenerateKeyPair(hSession, pMchnsm, pTemplatePubKey, pubKeyCount, pTemplatePrivKey, privKeyCount, ref phPublicKey, ref phPrivateKey);

            // Six releases, one for each allocation, in the order the allocations were made.
            Pkcs11Utils.FreeMechanismPtr(ref pMchnsm);
            Pkcs11Utils.FreeCKMechanism(ref ckMchnsm, mechanism.GetType());
            Pkcs11Utils.FreeTemplatePtr(ref pTemplatePubKey);
            Pkcs11Utils.FreeCKAttributeValues(ref ckPublicKeyTemplate);
            Pkcs11Utils.FreeTemplatePtr(ref pTemplatePrivKey);
            Pkcs11Utils.FreeCKAttributeValues(ref ckPrivateKeyTemplate);

            return rv;
        }



        /// <summary>
        /// Wrap Key W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="mechanism">mechanism</param>
        /// <param name="hWrappingKey">hWrappingKey</param>
        /// <param name="hKey">hKey</param>
        /// <param name="wrappedKey">wrappedKey</param>
        /// <returns>uint</returns>
        public uint W_WrapKey(uint hSession, WK_MECHANISM mechanism, uint hWrappingKey, uint hKey, out byte[] wrappedKey)
        {
            CK_MECHANISM ckMchnsm = new CK_MECHANISM();
            uint rv = Pkcs11Utils.CreateCKMechanismFromWKMechanism(mechanism, ref ckMchnsm);

            if (rv != Pkcs11Const.CKR_OK)
            {
                wrappedKey = new byte[0];
                return rv;
            }


            IntPtr p = Pkcs11Utils.CKMechanism2Ptr(ckMchnsm);

            uint wrappedKeyLen = 0;
            // Size query: with a null output pointer C_WrapKey writes only the wrapped key's
            // length; the mechanism pointer stays allocated because the second call needs it.
            rv = nativeFunc.C_WrapKey(hSession, p, hWrappingKey, hKey, new IntPtr(), ref wrappedKeyLen);

            // On failure the mechanism is released here, since no second call follows.
            if (rv != Pkcs11Const.CKR_OK)
            {
                Pkcs11Utils.FreeMechanismPtr(ref p);
                Pkcs11Utils.FreeCKMechanism(ref ckMchnsm, mechanism.GetType());
                wrappedKey = new byte[0];
                return rv;
            }

            // Sized from the first call; only the length the second call reports is copied, so any
            // remaining bytes stay zero.
            wrappedKey = new byte[wrappedKeyLen];

            IntPtr wrappedKeyP = Marshal.AllocHGlobal((int)wrappedKeyLen);
            rv = nativeFunc.C_WrapKey(hSession, p, hWrappingKey, hKey, wrappedKeyP, ref wrappedKeyLen);
            Pkcs11Utils.FreeMechanismPtr(ref p);
            Pkcs11Utils.FreeCKMechanism(ref ckMchnsm, mechanism.GetType());

            if (rv == Pkcs11Const.CKR_OK)
            {
                Marshal.Copy(wrappedKeyP, wrappedKey, 0, (int)wrappedKeyLen);
            }
            Pkcs11Utils.FreeMechanismPtr(ref p);
            Pkcs11Utils.FreeCKMechanism(ref ckMchnsm, mechanism.GetType());
            Marshal.FreeHGlobal(wrappedKeyP);
            return rv;
        }



        /// <summary>
        /// Unwrap Key W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="mechanism">mechanism</param>
        /// <param name="hUnwrappingKey">hUnwrappingKey</param>
        /// <param name="wrappedKey">wrappedKey</param>
        /// <param name="template">template</param>
        /// <param name="phKey">phKey</param>
        /// <returns>uint</returns>
        public uint W_UnwrapKey(uint hSession, WK_MECHANISM mechanism, uint hUnwrappingKey, byte[] wrappedKey, WK_ATTRIBUTE[] template, ref uint phKey)
        {
            CK_MECHANISM ckMchnsm = new CK_MECHANISM();
            uint rv = Pkcs11Utils.CreateCKMechanismFromWKMechanism(mechanism, ref ckMchnsm);

            if (rv != Pkcs11Const.CKR_OK)
            {
                wrappedKey = new byte[0];
                return rv;
            }

            IntPtr pMchnsm = Pkcs11Utils.CKMechanism2Ptr(ckMchnsm);

            CK_ATTRIBUTE[] ckTemplate;

            uint ulCount = 0;
            if (template != null)
                ulCount = (uint)template.Length;

            rv = Pkcs11Utils.WKAttributes2CKAttributes(template, out ckTemplate);
            if (rv != Pkcs11Const.CKR_OK)
            {
                Pkcs11Utils.FreeMechanismPtr(ref pMchnsm);
                Pkcs11Utils.FreeCKMechanism(ref ckMchnsm, mechanism.GetType());
                return rv;
            }

            // The wrapped bytes are copied to unmanaged memory, so wrappedKey must not be null;
            // template describes the new key and phKey receives its handle.
            IntPtr pTemplate = Pkcs11Utils.CKAttributes2TemplatePtr(ckTemplate);
            IntPtr pWrappedKey = Marshal.AllocHGlobal(wrappedKey.Length);
            Marshal.Copy(wrappedKey, 0, pWrappedKey, wrappedKey.Length);
            rv = nativeFunc.C_UnwrapKey(hSession, pMchnsm, hUnwrappingKey, pWrappedKey, (uint)wrappedKey.Length, pTemplate, ulCount, ref phKey);
            // Five allocations are released after the call, on success and failure alike.
            Pkcs11Utils.FreeMechanismPtr(ref pMchnsm);
            Pkcs11Utils.FreeCKMechanism(ref ckMchnsm, mechanism.GetType());
            Pkcs11Utils.FreeTemplatePtr(ref pTemplate);
            Pkcs11Utils.FreeCKAttributeValues(ref ckTemplate);
            Marshal.FreeHGlobal(pWrappedKey);
            return rv;
        }



        /// <summary>
        /// Derive Key W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="mechanism">mechanism</param>
        /// <param name="hBaseKey">hBaseKey</param>
        /// <param name="template">template</param>
        /// <param name="phKey">phKey</param>
        /// <returns>uint</returns>
        public uint W_DeriveKey(uint hSession, WK_MECHANISM mechanism, uint hBaseKey, WK_ATTRIBUTE[] template, ref uint phKey)
        {
            // The new key comes from hBaseKey and the mechanism parameters, with its attributes
            // set by template; allocation and release follow W_GenerateKey.
            CK_MECHANISM ckMchnsm = new CK_MECHANISM();
            uint rv = Pkcs11Utils.CreateCKMechanismFromWKMechanism(mechanism, ref ckMchnsm);
            if (rv != Pkcs11Const.CKR_OK)
                return rv;

            IntPtr pMchnsm = Pkcs11Utils.CKMechanism2Ptr(ckMchnsm);

            CK_ATTRIBUTE[] ckTemplate;


            uint ulCount = 0;
            if (template != null)
                ulCount = (uint)template.Length;

            rv = Pkcs11Utils.WKAttributes2CKAttributes(template, out ckTemplate);
            if (rv != Pkcs11Const.CKR_OK)
            {
                Pkcs11Utils.FreeMechanismPtr(ref pMchnsm);
                Pkcs11Utils.FreeCKMechanism(ref ckMchnsm, mechanism.GetType());
                return rv;
            }

            IntPtr pTemplate = Pkcs11Utils.CKAttributes2TemplatePtr(ckTemplate);

            rv = nativeFunc.C_DeriveKey(hSession, pMchnsm, hBaseKey, pTemplate, ulCount, ref phKey);

            Pkcs11Utils.FreeMechanismPtr(ref pMchnsm);
            Pkcs11Utils.FreeCKMechanism(ref ckMchnsm, mechanism.GetType());
            Pkcs11Utils.FreeTemplatePtr(ref pTemplate);
            Pkcs11Utils.FreeCKAttributeValues(ref ckTemplate);

            return rv;
        }



        /// <summary>
        /// Seed Random W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="seed">seed</param>
        /// <returns>uint</returns>
        public uint W_SeedRandom(uint hSession, byte[] seed)
        {
            // seed is passed as a managed array with its byte length; it must not be null.
            return nativeFunc.C_SeedRandom(hSession, seed, (uint)seed.Length);
        }



        /// <summary>
        /// Generate Random W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="randomData">randomData</param>
        /// <returns>uint</returns>
        public uint W_GenerateRandom(uint hSession, ref byte[] randomData)
        {
            // The caller picks how many bytes to produce by the length of randomData: a 16-byte
            // array asks the token for 16 bytes, which are then copied into it.
            IntPtr p = Marshal.AllocHGlobal(randomData.Length);
            uint rv = nativeFunc.C_GenerateRandom(hSession, p, (uint)randomData.Length);
            Marshal.Copy(p, randomData, 0, randomData.Length);
            Marshal.FreeHGlobal(p);
            return rv;
        }


        /// <summary>
        /// Get Function Status W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <returns>uint</returns>
        public uint W_GetFunctionStatus(uint hSession)
        {
            // Passed straight through; PKCS#11 defines this as a legacy call that normally returns
            // CKR_FUNCTION_NOT_PARALLEL, and the same holds for W_CancelFunction.
            return nativeFunc.C_GetFunctionStatus(hSession);
        }


        /// <summary>
        /// Cancel Function W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <returns>uint</returns>
        public uint W_CancelFunction(uint hSession)
        {
            return nativeFunc.C_CancelFunction(hSession);
        }



        /// <summary>
        /// Wait For Slot Event W
        /// </summary>
        /// <param name="flags">Flags</param>
        /// <param name="slot">Slot</param>
        /// <returns>uint</returns>
        public uint W_WaitForSlotEvent(uint flags, ref uint slot)
        {
            // flags such as CKF_DONT_BLOCK choose whether the call waits; slot receives the ID of
            // the slot where the event happened, and the reserved pointer is null.
            return nativeFunc.C_WaitForSlotEvent(flags, ref slot, new IntPtr());
        }

        /// <summary>
        /// Get Pin Counter W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="userType">UserType</param>
        /// <param name="currentCounter">CurrentCounter</param>
        /// <param name="maxCounter">MaxCounter</param>
        /// <returns>uint</returns>
        public uint W_GetPinCounter(uint hSession, uint userType, ref uint currentCounter, ref uint maxCounter)
        {
            // C_GetPINCounter is an extension entry that may be null in extraFunc; the check
            // returns CKR_FUNCTION_NOT_SUPPORTED instead of invoking a null delegate. On success
            // both counters come back by reference.
            if (extraFunc.C_GetPINCounter == null) return Pkcs11Const.CKR_FUNCTION_NOT_SUPPORTED;
            return extraFunc.C_GetPINCounter(hSession, userType, ref currentCounter, ref maxCounter);
        }

        /// <summary>
        /// Set Authentication Mode W
        /// </summary>
        /// <param name="hSession">hSession</param>
        /// <param name="authMode">AuthMode</param>
        /// <returns>uint</returns>
        public uint W_SetAuthenticationMode(uint hSession, uint authMode)
        {
            // Same null guard as W_GetPinCounter; authMode is passed through unchanged.
            if (extraFunc.C_SetAuthenticationMode == null) return Pkcs11Const.CKR_FUNCTION_NOT_SUPPORTED;
            return extraFunc.C_SetAuthenticationMode(hSession, authMode);
        }

        /// <summary>
        /// Set CAN W
        /// </summary>
        /// <param name="slotID">slotID</param>
        /// <param name="can">can</param>
        /// <returns>uint</returns>
        public uint W_SetCAN(uint slotID, string can)
        {
            // The guard runs before can is encoded, so an unsupported library returns early even
            // when can is null.
            if (extraFunc.C_SetCAN == null) return Pkcs11Const.CKR_FUNCTION_NOT_SUPPORTED;
            byte[] utfCAN = Pkcs11Utils.string2utf8(can);
            // The CAN is copied into a buffer one byte longer and ended with a zero byte, so it is
            // also a C string, while the length passed leaves that byte out: "123456" gives a
            // 7-byte buffer and a length of 6.
            byte[] theCAN = new byte[utfCAN.Length + 1];
            Array.Copy(utfCAN, theCAN, utfCAN.Length);
            theCAN[utfCAN.Length] = 0x00;
            return extraFunc.C_SetCAN(slotID, theCAN, (uint)utfCAN.Length);
        }
    }
}
