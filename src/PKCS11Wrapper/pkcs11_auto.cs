using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace PKCS11Wrapper
{
    /// <summary>
    /// Managed copy of the library information record; it holds .NET strings and so is not meant to
    /// be passed to native code directly, and has to be filled from a raw buffer by the caller.
    /// </summary>
    public struct WK_INFO
    {
        public CK_VERSION cryptokiVersion;
        public String manufacturerID;
        public uint flags;
        public String libraryDescription;
        public CK_VERSION libraryVersion;


    }

    /// <summary>
    /// Managed copy of a mechanism's key size limits and capability flags; the units of the sizes
    /// depend on the mechanism.
    /// </summary>
    public struct WK_MECHANISM_INFO
    {
        public uint ulMinKeySize;
        public uint ulMaxKeySize;
        public uint flags;

    }

    /// <summary>
    /// Field order is the native function table's layout: each delegate field is read as one
    /// function pointer from the table the library returns, so inserting, removing or reordering an
    /// entry shifts every later pointer onto the wrong function. Pack = 1 keeps the version record
    /// directly ahead of the first pointer with no padding added on the managed side.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NativeFunctionListStruct
    {
        /*! \brief <b> [Output] </b> Cryptoki interface version number */
        public CK_VERSION version;
        /*! \brief <b> [Optional] </b> Initializes the Cryptoki library */
        public NC_Initialize C_Initialize;
        /*! \brief <b> [Optional] </b> Finalizes the Cryptoki library */
        public NC_Finalize C_Finalize;
        /*! \brief <b> [Required] </b> Return general information about Cryptoki */
        public NC_GetInfo C_GetInfo;
        /*! \brief <b> [Required] </b> Obtains a copy of the function list structure (as defined in `Pkcs11Functions.h`) */
        public NC_GetFunctionList C_GetFunctionList;
        /*! \brief <b> [Required] </b> Obtains a list of slots in the system */
        public NC_GetSlotList C_GetSlotList;
        /*! \brief <b> [Required] </b> Returns information about a slot */
        public NC_GetSlotInfo C_GetSlotInfo;
        /*! \brief <b> [Required] </b> Returns information about a token */
        public NC_GetTokenInfo C_GetTokenInfo;
        /*! \brief <b> [Required] </b> Obtains a list of mechanisms supported by a token */
        public NC_GetMechanismList C_GetMechanismList;
        /*! \brief <b> [Required] </b> Returns information about a particular mechanism */
        public NC_GetMechanismInfo C_GetMechanismInfo;
        /*! \brief <b> [Required] </b> Initializes a token */
        public NC_InitToken C_InitToken;
        /*! \brief <b> [Required] </b> Initializes the normal user’s PIN */
        public NC_InitPIN C_InitPIN;
        /*! \brief <b> [Required] </b> Modifies the PIN of the user who is logged in */
        public NC_SetPIN C_SetPIN;
        /*! \brief <b> [Required] </b> Opens a session */
        public NC_OpenSession C_OpenSession;
        /*! \brief <b> [Required] </b> Closes a session */
        public NC_CloseSession C_CloseSession;
        /*! \brief <b> [Required] </b> Closes all sessions with a token */
        public NC_CloseAllSessions C_CloseAllSessions;
        /*! \brief <b> [Required] </b> Obtains information about the session */
        public NC_GetSessionInfo C_GetSessionInfo;
        /*! \brief <b> [Required] </b> Obtains the cryptographic operations state of a session */
        public NC_GetOperationState C_GetOperationState;
        /*! \brief <b> [Required] </b> Restores the cryptographic operations state of a session */
        public NC_SetOperationState C_SetOperationState;
        /*! \brief <b> [Required] </b> Login a user */
        public NC_Login C_Login;
        /*! \brief <b> [Required] </b> Log out a user */
        public NC_Logout C_Logout;
        /*! \brief <b> [Required] </b> Create an object */
        public NC_CreateObject C_CreateObject;
        /*! \brief <b> [Required] </b> Copy an object to create a new one */
        public NC_CopyObject C_CopyObject;
        /*! \brief <b> [Required] </b> Destroy an object */
        public NC_DestroyObject C_DestroyObject;
        /*! \brief <b> [Required] </b> Get the size of an object */
        public NC_GetObjectSize C_GetObjectSize;
        /*! \brief <b> [Required] </b> Get the attribute value of an object */
        public NC_GetAttributeValue C_GetAttributeValue;
        /*! \brief <b> [Required] </b> Modify the attribute value of an object */
        public NC_SetAttributeValue C_SetAttributeValue;
        /*! \brief <b> [Required] </b> Initialize an object search operation */
        public NC_FindObjectsInit C_FindObjectsInit;
        /*! \brief <b> [Required] </b> Search for an object */
        public NC_FindObjects C_FindObjects;
        /*! \brief <b> [Required] </b> Finalize an object search operation */
        public NC_FindObjectsFinal C_FindObjectsFinal;
        /*! \brief <b> [Required] </b> Initialize an encryption operation */
        public NC_EncryptInit C_EncryptInit;
        /*! \brief <b>[Required] </b> Encrypt data */
        public NC_Encrypt C_Encrypt;
        /*! \brief <b>[Required] </b> Update an ongoing encryption operation */
        public NC_EncryptUpdate C_EncryptUpdate;
        /*! \brief <b>[Required] </b> Finalize an encryption operation */
        public NC_EncryptFinal C_EncryptFinal;
        /*! \brief <b>[Required] </b> Initialize a decryption operation */
        public NC_DecryptInit C_DecryptInit;
        /*! \brief <b>[Required] </b> Decrypt data */
        public NC_Decrypt C_Decrypt;
        /*! \brief <b>[Required] </b> Update an ongoing decryption operation */
        public NC_DecryptUpdate C_DecryptUpdate;
        /*! \brief <b>[Required] </b> Finalize a decryption operation */
        public NC_DecryptFinal C_DecryptFinal;
        /*! \brief <b>[Required] </b> Initialize a digest operation */
        public NC_DigestInit C_DigestInit;
        /*! \brief <b>[Required] </b> Digest data */
        public NC_Digest C_Digest;
        /*! \brief <b>[Required] </b> Update an ongoing digest operation */
        public NC_DigestUpdate C_DigestUpdate;
        /*! \brief <b>[Required] </b> Digest a private or secret key object */
        public NC_DigestKey C_DigestKey;
        /*! \brief <b>[Required] </b> Finalize a digest operation */
        public NC_DigestFinal C_DigestFinal;
        /*! \brief <b>[Required] </b> Initialize a signing operation */
        public NC_SignInit C_SignInit;
        /*! \brief <b>[Required] </b> Sign data */
        public NC_Sign C_Sign;
        /*! \brief <b>[Required] </b> Update an ongoing sign operation */
        public NC_SignUpdate C_SignUpdate;
        /*! \brief <b>[Required] </b> Finalize a signing operation */
        public NC_SignFinal C_SignFinal;
        /*! \brief <b>[Required] </b> Initialize a recoverable signing operation */
        public NC_SignRecoverInit C_SignRecoverInit;
        /*! \brief <b>[Required] </b> Recoverable signing of data */
        public NC_SignRecover C_SignRecover;
        /*! \brief <b>[Required] </b> Initialize a signature verification operation */
        public NC_VerifyInit C_VerifyInit;
        /*! \brief <b>[Required] </b> Verify a signature over data */
        public NC_Verify C_Verify;
        /*! \brief <b>[Required] </b> Update an ongoing signature verification operation  */
        public NC_VerifyUpdate C_VerifyUpdate;
        /*! \brief <b>[Required] </b> Finalize a signature verification operation */
        public NC_VerifyFinal C_VerifyFinal;
        /*! \brief <b>[Required] </b> Initialize a recoverable signature verification operation */
        public NC_VerifyRecoverInit C_VerifyRecoverInit;
        /*! \brief <b>[Required] </b> Recoverable verification of a signature over data */
        public NC_VerifyRecover C_VerifyRecover;
        /*! \brief <b>[Required] </b> Continue a simultaneous digest and encryption operation */
        public NC_DigestEncryptUpdate C_DigestEncryptUpdate;
        /*! \brief <b>[Required] </b> Continue a simultaneous decryption and digest operation */
        public NC_DecryptDigestUpdate C_DecryptDigestUpdate;
        /*! \brief <b>[Required] </b> Continue a simultaneous signing and encryption operation */
        public NC_SignEncryptUpdate C_SignEncryptUpdate;
        /*! \brief <b>[Required] </b> Continue a simultaneous decryption and verify operation */
        public NC_DecryptVerifyUpdate C_DecryptVerifyUpdate;
        /*! \brief <b>[Required] </b> Generate a secret key */
        public NC_GenerateKey C_GenerateKey;
        /*! \brief <b>[Required] </b> Generate a public/private key pair */
        public NC_GenerateKeyPair C_GenerateKeyPair;
        /*! \brief <b>[Required] </b> Wrap a secret or private key */
        public NC_WrapKey C_WrapKey;
        /*! \brief <b>[Required] </b> Unwrap a secret or private key */
        public NC_UnwrapKey C_UnwrapKey;
        /*! \brief <b>[Required] </b> Derive a key from an existing key */
        public NC_DeriveKey C_DeriveKey;
        /*! \brief <b>[Required] </b> Mix a seed into the random number generator */
        public NC_SeedRandom C_SeedRandom;
        /*! \brief <b>[Required] </b> Generate random data */
        public NC_GenerateRandom C_GenerateRandom;
        /*! \brief <b>[Implementation optional] </b>
         *
         * Get the status of a function executing in parallel (DEPRECATED in v2.40)
         *
         * \since This function is deprecated in v2.40
         */
        public NC_GetFunctionStatus C_GetFunctionStatus;
        /*! \brief <b>[Implementation optional] </b>
         *
         * Cancel a function executing in parallel (DEPRECATED in v2.40)
         *
         * \since This function is deprecated in v2.40
         */
        public NC_CancelFunction C_CancelFunction;
        /*! \brief <b>[Required] </b> Wait for a slot event */
        public NC_WaitForSlotEvent C_WaitForSlotEvent;


    }

    /// <summary>
    /// Managed copy of token information with the fixed-width text fields turned into strings; it
    /// has no explicit layout, so the native buffer must be read field by field rather than
    /// marshalled as this struct.
    /// </summary>
    public struct WK_TOKEN_INFO
    {


        public String label;
        public String manufacturerID;
        public String model;
        public String serialNumber;

        public uint flags;

        /// <summary>
        /// The session counts and memory figures are uint here, so any native value wider than 32
        /// bits is narrowed to fit.
        /// </summary>
        public uint ulMaxSessionCount;

        public uint ulSessionCount;

        public uint ulMaxRwSessionCount;

        public uint ulRwSessionCount;

        public uint ulMaxPinLen;

        public uint ulMinPinLen;

        public uint ulTotalPublicMemory;

        public uint ulFreePublicMemory;

        public uint ulTotalPrivateMemory;

        public uint ulFreePrivateMemory;

        public CK_VERSION hardwareVersion;
        public CK_VERSION firmwareVersion;
        /// <summary>
        /// Kept as a string because the token reports its clock as text, and tokens without a clock
        /// may report it empty.
        /// </summary>
        public String utcTime;
    }

    /// <summary>
    /// The library writes the token information record into pInfo, so the buffer must be allocated
    /// for the native record size, not the size of WK_TOKEN_INFO.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_GetTokenInfo(
        uint slotID,
        IntPtr pInfo);

    /// <summary>
    /// Managed copy of slot information; like the token record, it is filled by reading a native
    /// buffer, not by direct marshalling.
    /// </summary>
    public struct WK_SLOT_INFO
    {
        public string slotDescription;
        public string manufacturerID;
        public uint flags;
        public CK_VERSION hardwareVersion;
        public CK_VERSION firmwareVersion;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_GetSlotInfo(
        uint slotID,
        IntPtr pInfo);

    /// <summary>
    /// Call once with pSlotList set to IntPtr.Zero to learn the count in pulCount, then allocate
    /// pulCount entries of 4 bytes each and call again. For example, a count of 3 needs a 12-byte
    /// buffer. A nonzero tokenPresent restricts the list to slots that have a token.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_GetSlotList(
        byte tokenPresent,
        IntPtr pSlotList,
        ref uint pulCount);

    /// <summary>
    /// Passing IntPtr.Zero as pInitArgs asks for default initialization. This must succeed before
    /// any other table entry other than C_GetFunctionList is used.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_Initialize(
        IntPtr pInitArgs);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_SeedRandom(uint hSession,
        byte[] pSeed,
        uint ulSeedLen);

    /// <summary>
    /// phSession receives the handle that every later session call needs. Passing IntPtr.Zero for
    /// Notify means no callback, so no delegate has to be kept alive for the native side.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_OpenSession(
        uint slotID,
        uint flags,
        IntPtr pApplication,
        IntPtr Notify,
        ref uint phSession);

    /// <summary>
    /// Managed form of the session information record; state and flags are raw codes and are not
    /// interpreted here.
    /// </summary>
    public struct WK_SESSION_INFO
    {
        public uint slotID;

        public uint state;

        public uint flags;

        public uint ulDeviceError;

    }

    /// <summary>
    /// Like the other length-query calls, passing a null buffer returns the required size in
    /// pulOperationStateLen.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_GetOperationState(uint hSession,
        IntPtr pOperationState,
        ref uint pulOperationStateLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_SetOperationState(uint hSession,
        byte[] pOperationState,
        uint ulOperationStateLen,
        uint hEncryptionKey,
        uint hAuthenticationKey);

    /// <summary>
    /// The PIN goes in as raw bytes with an explicit length and no terminator, so ulPinLen must
    /// equal the number of encoded bytes, not the character count.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_Login(uint hSession,
        uint userType,
        byte[] pPin,
        uint ulPinLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_GetSessionInfo(uint hSession,
        IntPtr pInfo);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_Logout(uint hSession);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_InitPIN(
        uint hSession,
        byte[] pPin,
        uint ulPinLen);

    /// <summary>
    /// pLabel has no length argument, so the native side reads a fixed number of bytes from it; the
    /// array must be at least that long and padded.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_InitToken(
        uint slotID,
        byte[] pPin,
        uint ulPinLen,
        byte[] pLabel);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_SetPIN(uint hSession,
        byte[] pOldPin,
        uint ulOldLen,
        byte[] pNewPin,
        uint ulNewLen);

    /// <summary>
    /// Both user-string entries take a length next to a string passed by ref, so the length must
    /// agree with the marshalled byte count.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_SetUserString(uint hSession,
        ref String userString,
        uint stringLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public delegate uint NC_GetUserString(uint hSession,
        ref String userString,
        ref uint stringLen);


    /// <summary>
    /// Managed form of the OAEP parameters. sourceData is a managed array, so this struct cannot be
    /// passed as a mechanism parameter until it is copied into a native block.
    /// </summary>
    public struct WK_RSA_PKCS_OAEP_PARAMS
    {

        public uint hashAlg;
        public uint mgf;
        public uint source;

        public byte[] sourceData;

    }

    /// <summary>
    /// pMechanism must point to a native mechanism record that stays valid until the call returns;
    /// hKey is the handle of the private key object.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_SignInit(uint hSession,
        IntPtr pMechanism,
        uint hKey);

    /// <summary>
    /// Two-call pattern: passing IntPtr.Zero as pSignature returns the needed length in
    /// pulSignatureLen, and the second call fills the buffer. A buffer that is too small returns an
    /// error and updates the length, and the signing operation stays active. Any other result ends
    /// the operation begun by C_SignInit.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_Sign(uint hSession,
        IntPtr pData,
        uint ulDataLen,
        IntPtr pSignature,
        ref uint pulSignatureLen);

    /// <summary>
    /// Managed form of the PSS parameters; sLen is the salt length in bytes, for example 32 for a
    /// SHA-256 salt.
    /// </summary>
    public struct WK_RSA_PKCS_PSS_PARAMS
    {
        public uint hashAlg;
        public uint mgf;
        public uint sLen;

    }

    /// <summary>
    /// Multi-part signing: call SignUpdate zero or more times after SignInit, then call SignFinal
    /// once. Mixing these with a one-shot C_Sign in the same operation is not allowed.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_SignUpdate(uint hSession,
        IntPtr pPart,
        uint ulPartLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_SignFinal(uint hSession,
        IntPtr pSignature,
        ref uint pulSignatureLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_SignRecoverInit(uint hSession,
        IntPtr pMechanism,
        uint hKey);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_SignRecover(uint hSession,
        IntPtr pData,
        uint ulDataLen,
        IntPtr pSignature,
        ref uint pulSignatureLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_VerifyInit(uint hSession,
        IntPtr pMechanism,
        uint hKey);

    /// <summary>
    /// ulSignatureLen is passed by value because verification only reads the signature; a mismatch
    /// is reported through the return code, not through an exception.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_Verify(uint hSession,
        IntPtr pData,
        uint ulDataLen,
        IntPtr pSignature,
        uint ulSignatureLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_VerifyUpdate(uint hSession,
        IntPtr pPart,
        uint ulPartLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_VerifyFinal(uint hSession,
        IntPtr pSignature,
        uint ulSignatureLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_VerifyRecoverInit(uint hSession,
        IntPtr pMechanism,
        uint hKey);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_VerifyRecover(uint hSession,
        IntPtr pSignature,
        uint ulSignatureLen,
        IntPtr pData,
        ref uint pulDataLen);

    /// <summary>
    /// pSlot receives the slot that raised the event. pReserved must be IntPtr.Zero. Whether the
    /// call blocks depends on flags.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_WaitForSlotEvent(uint flags,
        ref uint pSlot,
        IntPtr pReserved);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_WrapKey(uint hSession,
        IntPtr pMechanism,
        uint hWrappingKey,
        uint hKey,
        IntPtr pWrappedKey,
        ref uint pulWrappedKeyLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_UnwrapKey(uint hSession,
        IntPtr pMechanism,
        uint hUnwrappingKey,
        IntPtr pWrappedKey,
        uint ulWrappedKeyLen,
        IntPtr pTemplate,
        uint ulAttributeCount,
        ref uint phKey);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_SetAttributeValue(uint hSession,
        uint hObject,
        IntPtr pTemplate,
        uint ulCount);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_SetAuthenticationMode(uint hSession,
        uint authMode);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_IsAuthenticationModeLocked(uint hSession,
        uint authMode,
        ref uint locked);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_UnlockAuthenticationMode(uint hSession,
        uint authMode);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_LockAuthenticationMode(uint hSession,
        uint authMode);

    /// <summary>
    /// Reports the current and maximum PIN retry counts for the given user type through the ref
    /// parameters.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_GetPINCounter(uint hSession, uint userType,
        ref uint currentCounter,
        ref uint maxCounter);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_SetPINMaxCounter(uint hSession,
        uint userType,
        uint newMaxCounter);

    /// <summary>
    /// The access number is passed as raw bytes with an explicit length against a slot, so it can
    /// be set before any session is opened.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_SetCAN(uint slotID,
        byte[] can,
        uint canLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_SignEncryptUpdate(uint hSession,
        IntPtr pPart,
        uint ulPartLen,
        IntPtr pEncryptedPart,
        ref uint pulEncryptedPartLen);

    /// <summary>
    /// Native records of the cryptoki interface in the layout of the product's Windows platform:
    /// every CK_ULONG is 32 bits wide and the records are packed to 1 byte, as the function table
    /// above. Text fields are fixed-width and blank-padded.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CK_VERSION
    {
        public byte major;
        public byte minor;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct CK_INFO
    {
        public CK_VERSION cryptokiVersion;
        public fixed byte manufacturerID[32];
        public uint flags;
        public fixed byte libraryDescription[32];
        public CK_VERSION libraryVersion;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct CK_SLOT_INFO
    {
        public fixed byte slotDescription[64];
        public fixed byte manufacturerID[32];
        public uint flags;
        public CK_VERSION hardwareVersion;
        public CK_VERSION firmwareVersion;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct CK_TOKEN_INFO
    {
        public fixed byte label[32];
        public fixed byte manufacturerID[32];
        public fixed byte model[16];
        public fixed byte serialNumber[16];
        public uint flags;
        public uint ulMaxSessionCount;
        public uint ulSessionCount;
        public uint ulMaxRwSessionCount;
        public uint ulRwSessionCount;
        public uint ulMaxPinLen;
        public uint ulMinPinLen;
        public uint ulTotalPublicMemory;
        public uint ulFreePublicMemory;
        public uint ulTotalPrivateMemory;
        public uint ulFreePrivateMemory;
        public CK_VERSION hardwareVersion;
        public CK_VERSION firmwareVersion;
        public fixed byte utcTime[16];
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CK_SESSION_INFO
    {
        public uint slotID;
        public uint state;
        public uint flags;
        public uint ulDeviceError;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CK_MECHANISM_INFO
    {
        public uint ulMinKeySize;
        public uint ulMaxKeySize;
        public uint flags;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CK_ATTRIBUTE
    {
        public uint type;
        public IntPtr pValue;
        public uint ulValueLen;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CK_MECHANISM
    {
        public uint mechanism;
        public IntPtr pParameter;
        public uint ulParameterLen;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CK_RSA_PKCS_OAEP_PARAMS
    {
        public uint hashAlg;
        public uint mgf;
        public uint source;
        public IntPtr pSourceData;
        public uint ulSourceDataLen;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CK_RSA_PKCS_PSS_PARAMS
    {
        public uint hashAlg;
        public uint mgf;
        public uint sLen;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CK_C_INITIALIZE_ARGS
    {
        public IntPtr CreateMutex;
        public IntPtr DestroyMutex;
        public IntPtr LockMutex;
        public IntPtr UnlockMutex;
        public uint flags;
        public IntPtr pReserved;
    }

    /// <summary>
    /// The NSS softokn form of the initialization arguments: LibraryParameters is passed as a
    /// pointer to a zero-terminated ANSI string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct CK_C_INITIALIZE_ARGS_MOZILLA
    {
        public IntPtr CreateMutex;
        public IntPtr DestroyMutex;
        public IntPtr LockMutex;
        public IntPtr UnlockMutex;
        public uint flags;
        public string LibraryParameters;
        public IntPtr pReserved;
    }

    /// <summary>
    /// Vendor entry points found by name beside C_GetFunctionList; a missing one stays null.
    /// </summary>
    public struct ExtraFunctionListStruct
    {
        public NC_GetPINCounter C_GetPINCounter;
        public NC_SetAuthenticationMode C_SetAuthenticationMode;
        public NC_SetCAN C_SetCAN;
    }

    /// <summary>
    /// ppFunctionList receives the address of the library's own function table, which stays owned
    /// by the library.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_GetFunctionList(ref IntPtr ppFunctionList);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_Finalize(IntPtr pReserved);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_GetInfo(IntPtr pInfo);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_GetMechanismList(uint slotID,
        IntPtr pMechanismList,
        ref uint pulCount);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_GetMechanismInfo(uint slotID,
        uint type,
        IntPtr pInfo);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_CloseSession(uint hSession);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_CloseAllSessions(uint slotID);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_CreateObject(uint hSession,
        IntPtr pTemplate,
        uint ulCount,
        ref uint phObject);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_CopyObject(uint hSession,
        uint hObject,
        IntPtr pTemplate,
        uint ulCount,
        ref uint phNewObject);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_DestroyObject(uint hSession,
        uint hObject);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_GetObjectSize(uint hSession,
        uint hObject,
        ref uint pulSize);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_GetAttributeValue(uint hSession,
        uint hObject,
        IntPtr pTemplate,
        uint ulCount);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_FindObjectsInit(uint hSession,
        IntPtr pTemplate,
        uint ulCount);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_FindObjects(uint hSession,
        IntPtr phObject,
        uint ulMaxObjectCount,
        ref uint pulObjectCount);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_FindObjectsFinal(uint hSession);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_EncryptInit(uint hSession,
        IntPtr pMechanism,
        uint hKey);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_Encrypt(uint hSession,
        IntPtr pData,
        uint ulDataLen,
        IntPtr pEncryptedData,
        ref uint pulEncryptedDataLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_EncryptUpdate(uint hSession,
        IntPtr pPart,
        uint ulPartLen,
        IntPtr pEncryptedPart,
        ref uint pulEncryptedPartLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_EncryptFinal(uint hSession,
        IntPtr pLastEncryptedPart,
        ref uint pulLastEncryptedPartLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_DecryptInit(uint hSession,
        IntPtr pMechanism,
        uint hKey);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_Decrypt(uint hSession,
        IntPtr pEncryptedData,
        uint ulEncryptedDataLen,
        IntPtr pData,
        ref uint pulDataLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_DecryptUpdate(uint hSession,
        IntPtr pEncryptedPart,
        uint ulEncryptedPartLen,
        IntPtr pPart,
        ref uint pulPartLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_DecryptFinal(uint hSession,
        IntPtr pLastPart,
        ref uint pulLastPartLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_DigestInit(uint hSession,
        IntPtr pMechanism);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_Digest(uint hSession,
        IntPtr pData,
        uint ulDataLen,
        IntPtr pDigest,
        ref uint pulDigestLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_DigestUpdate(uint hSession,
        IntPtr pPart,
        uint ulPartLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_DigestKey(uint hSession,
        uint hKey);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_DigestFinal(uint hSession,
        IntPtr pDigest,
        ref uint pulDigestLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_DigestEncryptUpdate(uint hSession,
        IntPtr pPart,
        uint ulPartLen,
        IntPtr pEncryptedPart,
        ref uint pulEncryptedPartLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_DecryptDigestUpdate(uint hSession,
        IntPtr pEncryptedPart,
        uint ulEncryptedPartLen,
        IntPtr pPart,
        ref uint pulPartLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_DecryptVerifyUpdate(uint hSession,
        IntPtr pEncryptedPart,
        uint ulEncryptedPartLen,
        IntPtr pPart,
        ref uint pulPartLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_GenerateKey(uint hSession,
        IntPtr pMechanism,
        IntPtr pTemplate,
        uint ulCount,
        ref uint phKey);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_GenerateKeyPair(uint hSession,
        IntPtr pMechanism,
        IntPtr pPublicKeyTemplate,
        uint ulPublicKeyAttributeCount,
        IntPtr pPrivateKeyTemplate,
        uint ulPrivateKeyAttributeCount,
        ref uint phPublicKey,
        ref uint phPrivateKey);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_DeriveKey(uint hSession,
        IntPtr pMechanism,
        uint hBaseKey,
        IntPtr pTemplate,
        uint ulAttributeCount,
        ref uint phKey);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_GenerateRandom(uint hSession,
        IntPtr pRandomData,
        uint ulRandomLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_GetFunctionStatus(uint hSession);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint NC_CancelFunction(uint hSession);
}
