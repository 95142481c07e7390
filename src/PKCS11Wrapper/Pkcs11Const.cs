/*
 * Gives numeric uint values to PKCS#11 (Cryptoki) identifiers: return codes, attribute types,
 * object classes, key and certificate types, mechanisms, flags and session states. It also
 * converts between those numbers and their symbolic names. The *2txt methods take a number and
 * return its name. When nothing matches, they return a text built from the number instead, mostly
 * in uppercase hex. txt2CKA and txt2CKK go the other way with case-insensitive string compares and
 * return CK_UNAVAILABLE_INFORMATION when no name matches. Every member is a compile-time constant
 * or a static method that uses only locals, so no method depends on another having been called
 * first. Because the converters use the constants as switch case labels, two constants that share
 * a value can never both appear in one switch, and only one of them gets a name.
 */
using System;

namespace PKCS11Wrapper
{
    /// <summary>
    /// Group of constants used as result of method call or as parameters in future PKCS#11 wrapper functions
    /// </summary>
    public static class Pkcs11Const
    {
        // Cryptoki API version
        public const uint CRYPTOKI_VERSION_MAJOR = 2;
        /// <summary>
        /// Together with the major number above, these read as version 2.20, amendment 3; no method
        /// in this class reads any of the three values.
        /// </summary>
        public const uint CRYPTOKI_VERSION_MINOR = 20;
        public const uint CRYPTOKI_VERSION_AMENDMENT = 3;


        /// <summary>
        /// CK_TRUE and CK_FALSE are single bytes because boolean attribute values are one byte
        /// wide; CKbool2txt(byte) treats any nonzero byte as true, so CK_TRUE gives "true", and so
        /// would 2 or 255.
        /// </summary>
        public const byte CK_TRUE = 1;
        public const byte CK_FALSE = 0;

        /// <summary>
        /// All 32 bits set (4294967295). Besides its role in info structures, txt2CKA and txt2CKK
        /// return it to mean no name matched. None of the attribute or key type constants in this
        /// class has this value, so a returned 0xFFFFFFFF from those two parsers can only mean a
        /// failed lookup.
        /// </summary>
        public const uint CK_UNAVAILABLE_INFORMATION = 0xFFFFFFFF;
        /// <summary>
        /// Zero has this name only in sessionCountTxt, which tests for it explicitly;
        /// memoryAmountTxt has no such test and prints a zero amount as plain "0".
        /// </summary>
        public const uint CK_EFFECTIVELY_INFINITE = 0;

        /// <summary>
        /// A handle equal to zero therefore never refers to a real slot, session or object; callers
        /// compare returned handles against this value to see whether a lookup produced anything.
        /// </summary>
        public const uint CK_INVALID_HANDLE = 0;

        // dlopen: symbole biblioteki wiązane przy pierwszym użyciu
        public const int RTLD_LAZY = 0x00001;

        // Notification state (they are called as events in .NET - typesafe as seen in "System.Windows.Forms")
        public const uint CKN_SURRENDER = 0;
        /// <summary>
        /// The notification codes are plain enumerated values starting at 0, not bit flags, and no
        /// method here turns them into text.
        /// </summary>
        public const uint CKN_OTP_CHANGED = 1;

        /* CK_SLOT_INFO */
        public const uint CKF_TOKEN_PRESENT = 0x00000001;
        /// <summary>
        /// Slot flags are single bits that are ORed into one flags word and tested with a mask: a
        /// removable hardware slot holding a token reports 0x1 | 0x2 | 0x4 = 0x7, and (flags &amp;
        /// CKF_TOKEN_PRESENT) != 0 tells whether a token is inserted.
        /// </summary>
        public const uint CKF_REMOVABLE_DEVICE = 0x00000002;
        public const uint CKF_HW_SLOT = 0x00000004;

        /* CK_TOKEN_INFO */
        public const uint CKF_RNG = 0x00000001;
        /// <summary>
        /// Token flags are also single bits, but they live in a different flags word than slot
        /// flags: CKF_RNG and CKF_TOKEN_PRESENT are both 0x1. Which name applies depends only on
        /// which structure the flags came from, so masks from one group must not be used on the
        /// other's field.
        /// </summary>
        public const uint CKF_WRITE_PROTECTED = 0x00000002;
        public const uint CKF_LOGIN_REQUIRED = 0x00000004;
        public const uint CKF_USER_PIN_INITIALIZED = 0x00000008;
        public const uint CKF_RESTORE_KEY_NOT_NEEDED = 0x00000020;
        public const uint CKF_CLOCK_ON_TOKEN = 0x00000040;
        public const uint CKF_PROTECTED_AUTHENTICATION_PATH = 0x00000100;
        public const uint CKF_DUAL_CRYPTO_OPERATIONS = 0x00000200;
        public const uint CKF_TOKEN_INITIALIZED = 0x00000400;
        public const uint CKF_SECONDARY_AUTHENTICATION = 0x00000800;
        /// <summary>
        /// The PIN status bits sit in the upper half of the word. Each security-officer bit is the
        /// matching user bit shifted left by four: CKF_USER_PIN_COUNT_LOW 0x10000 &lt;&lt; 4 =
        /// CKF_SO_PIN_COUNT_LOW 0x100000. A single flags value can therefore report both PINs'
        /// states at once.
        /// </summary>
        public const uint CKF_USER_PIN_COUNT_LOW = 0x00010000;
        public const uint CKF_USER_PIN_FINAL_TRY = 0x00020000;
        public const uint CKF_USER_PIN_LOCKED = 0x00040000;
        public const uint CKF_USER_PIN_TO_BE_CHANGED = 0x00080000;
        public const uint CKF_SO_PIN_COUNT_LOW = 0x00100000;
        public const uint CKF_SO_PIN_FINAL_TRY = 0x00200000;
        public const uint CKF_SO_PIN_LOCKED = 0x00400000;
        public const uint CKF_SO_PIN_TO_BE_CHANGED = 0x00800000;

        /* CK_USER_TYPE */
        public const uint CKU_SO = 0;
        /// <summary>
        /// User types are passed as single values, not masks, so they are compared with == and
        /// never ORed together.
        /// </summary>
        public const uint CKU_USER = 1;
        public const uint CKU_CONTEXT_SPECIFIC = 2;

        /* CK_SESSION_INFO */
        public const uint CKS_RO_PUBLIC_SESSION = 0;
        /// <summary>
        /// Session states are consecutive values 0 to 4. CKS2txt matches them by these literal
        /// numbers rather than by the constant names, so changing a value here would not change
        /// that method's output.
        /// </summary>
        public const uint CKS_RO_USER_FUNCTIONS = 1;
        public const uint CKS_RW_PUBLIC_SESSION = 2;
        public const uint CKS_RW_USER_FUNCTIONS = 3;
        public const uint CKS_RW_SO_FUNCTIONS = 4;

        /// <summary>
        /// These two session-opening flags are bits that are ORed: a read-write serial session is
        /// requested with 2 | 4 = 6. CKF_RW_SESSION has the same value as CKF_WRITE_PROTECTED, but
        /// belongs to a different flags word.
        /// </summary>
        public const uint CKF_RW_SESSION = 2;
        public const uint CKF_SERIAL_SESSION = 4;

        //***********************************************************************
        // Object Classes
        //***********************************************************************
        public const uint CKO_DATA = 0x00000000;
        /// <summary>
        /// Object classes are enumerated values compared with ==, not bit masks. CKO2txt has a case
        /// for each of 0 to 8 and sends anything else, including CKO_VENDOR_DEFINED, to its
        /// "unknown object type" text.
        /// </summary>
        public const uint CKO_CERTIFICATE = 0x00000001;
        public const uint CKO_PUBLIC_KEY = 0x00000002;
        public const uint CKO_PRIVATE_KEY = 0x00000003;
        public const uint CKO_SECRET_KEY = 0x00000004;
        public const uint CKO_HW_FEATURE = 0x00000005;
        public const uint CKO_DOMAIN_PARAMETERS = 0x00000006;
        public const uint CKO_MECHANISM = 0x00000007;
        public const uint CKO_OTP_KEY = 0x00000008;
        /// <summary>
        /// Only the top bit is set; vendor-specific classes start at this value, and CKO2txt prints
        /// them through its default branch, for example 0x80000000 as "unknown object type
        /// [80000000H]".
        /// </summary>
        public const uint CKO_VENDOR_DEFINED = 0x80000000;

        /* CK_HW_FEATURE_TYPE, 'hardware' feature types */
        public const uint CKH_MONOTONIC_COUNTER = 0x00000001;
        /// <summary>
        /// Hardware feature types are enumerated values 1 to 3 plus the vendor base, and no method
        /// in this class turns them into text.
        /// </summary>
        public const uint CKH_CLOCK = 0x00000002;
        public const uint CKH_USER_INTERFACE = 0x00000003;
        public const uint CKH_VENDOR_DEFINED = 0x80000000;

        //***********************************************************************
        // Key Types
        //***********************************************************************
        public const uint CKK_RSA = 0x00000000;
        /// <summary>
        /// Key types are enumerated values compared with ==; CKK2txt turns them into names and
        /// txt2CKK parses names back.
        /// </summary>
        public const uint CKK_DSA = 0x00000001;
        public const uint CKK_DH = 0x00000002;
        public const uint CKK_ECDSA = 0x00000003;
        /// <summary>
        /// CKK_ECDSA and CKK_EC are two names for the same value 3. A switch may carry only one of
        /// them as a case label, so CKK2txt lists CKK_EC and prints "CKK_EC" for 3, while txt2CKK
        /// accepts either spelling and returns 3 for both.
        /// </summary>
        public const uint CKK_EC = 0x00000003;
        public const uint CKK_X9_42_DH = 0x00000004;
        public const uint CKK_KEA = 0x00000005;

        public const uint CKK_GENERIC_SECRET = 0x00000010;
        public const uint CKK_RC2 = 0x00000011;
        public const uint CKK_RC4 = 0x00000012;
        public const uint CKK_DES = 0x00000013;
        public const uint CKK_DES2 = 0x00000014;
        public const uint CKK_DES3 = 0x00000015;
        public const uint CKK_CAST = 0x00000016;
        public const uint CKK_CAST3 = 0x00000017;
        public const uint CKK_CAST5 = 0x00000018; // value is deprecated as per amendment 4 - use CKK_CAST128
        /// <summary>
        /// Same value 0x18 as CKK_CAST5. CKK2txt uses this name, so 0x18 prints as "CKK_CAST128",
        /// and txt2CKK maps both "CKK_CAST5" and "CKK_CAST128" to it.
        /// </summary>
        public const uint CKK_CAST128 = 0x00000018;
        public const uint CKK_RC5 = 0x00000019;
        public const uint CKK_IDEA = 0x0000001A;
        public const uint CKK_SKIPJACK = 0x0000001B;
        public const uint CKK_BATON = 0x0000001C;
        public const uint CKK_JUNIPER = 0x0000001D;
        public const uint CKK_CDMF = 0x0000001E;
        /// <summary>
        /// Symmetric key types run consecutively from CKK_GENERIC_SECRET 0x10 upward, so AES at
        /// 0x1F is the sixteenth entry after the generic base.
        /// </summary>
        public const uint CKK_AES = 0x0000001F;
        public const uint CKK_BLOWFISH = 0x00000020;
        public const uint CKK_TWOFISH = 0x00000021;
        public const uint CKK_SECURID = 0x00000022;
        public const uint CKK_HOTP = 0x00000023;
        public const uint CKK_ACTI = 0x00000024;
        public const uint CKK_CAMELLIA = 0x00000025;
        public const uint CKK_ARIA = 0x00000026;

        /// <summary>
        /// CKK2txt has no vendor branch, so any key type at or above this base falls to its default
        /// and prints as hex, for example 0x80000000 as "unknown key type [80000000H]".
        /// </summary>
        public const uint CKK_VENDOR_DEFINED = 0x80000000;

        //***********************************************************************
        // Certificate Types
        //***********************************************************************
        public const uint CKC_X_509 = 0x00000000;
        /// <summary>
        /// Certificate types 0 to 2 each have a case in CKCertificateType2txt; any other value, the
        /// vendor base included, reaches its default text.
        /// </summary>
        public const uint CKC_X_509_ATTR_CERT = 0x00000001;
        public const uint CKC_WTLS = 0x00000002;
        /// <summary>
        /// Values at or above this base print through the default branch of CKCertificateType2txt,
        /// for example "unknown certyficate type [80000000H]".
        /// </summary>
        public const uint CKC_VENDOR_DEFINED = 0x80000000;

        //***********************************************************************
        // Attribute flags
        //***********************************************************************
        public const uint CKF_ARRAY_ATTRIBUTE = 0x40000000;

        //***********************************************************************
        // OTP values
        //***********************************************************************
        public const uint CK_OTP_FORMAT_DECIMAL = 0;
        /// <summary>
        /// Output format codes are consecutive enumerated values 0 to 3. The same numbers also
        /// appear among the OTP parameter requirement and OTP parameter type codes, so the field a
        /// value came from decides its meaning.
        /// </summary>
        public const uint CK_OTP_FORMAT_HEXADECIMAL = 1;
        public const uint CK_OTP_FORMAT_ALPHANUMERIC = 2;
        public const uint CK_OTP_FORMAT_BINARY = 3;

        //***********************************************************************
        // OTP parameter types
        //***********************************************************************
        public const uint CK_OTP_PARAM_IGNORED = 0;
        /// <summary>
        /// Parameter requirement levels are ordered 0 to 2, from ignored through optional to
        /// mandatory, and are single values rather than flags.
        /// </summary>
        public const uint CK_OTP_PARAM_OPTIONAL = 1;
        public const uint CK_OTP_PARAM_MANDATORY = 2;

        //***********************************************************************
        // Attribute Types
        //***********************************************************************
        public const uint CKA_CLASS = 0x00000000;
        /// <summary>
        /// Attribute types are plain identifiers that are matched with ==. CKA2txt and txt2CKA
        /// convert them to and from names. CKA_CLASS is 0, so a zero attribute type is a real
        /// attribute and not an empty value.
        /// </summary>
        public const uint CKA_TOKEN = 0x00000001;
        public const uint CKA_PRIVATE = 0x00000002;
        public const uint CKA_LABEL = 0x00000003;
        public const uint CKA_APPLICATION = 0x00000010;
        public const uint CKA_VALUE = 0x00000011;
        public const uint CKA_OBJECT_ID = 0x00000012;

        /// <summary>
        /// Certificate-related attributes occupy 0x80 to 0x8B with no gaps, and each has its own
        /// case in CKA2txt and its own string in txt2CKA.
        /// </summary>
        public const uint CKA_CERTIFICATE_TYPE = 0x00000080;
        public const uint CKA_ISSUER = 0x00000081;
        public const uint CKA_SERIAL_NUMBER = 0x00000082;
        public const uint CKA_AC_ISSUER = 0x00000083;
        public const uint CKA_OWNER = 0x00000084;
        public const uint CKA_ATTR_TYPES = 0x00000085;
        public const uint CKA_TRUSTED = 0x00000086;
        public const uint CKA_CERTIFICATE_CATEGORY = 0x00000087;
        public const uint CKA_JAVA_MIDP_SECURITY_DOMAIN = 0x00000088;
        public const uint CKA_URL = 0x00000089;
        public const uint CKA_HASH_OF_SUBJECT_PUBLIC_KEY = 0x0000008A;
        public const uint CKA_HASH_OF_ISSUER_PUBLIC_KEY = 0x0000008B;
        /// <summary>
        /// CKA_CHECK_VALUE stands alone at 0x90, between the certificate block and the key block
        /// that starts at 0x100.
        /// </summary>
        public const uint CKA_CHECK_VALUE = 0x00000090;

        /// <summary>
        /// Key attributes occupy 0x100 to 0x10C. Usage permissions such as CKA_ENCRYPT (0x104) and
        /// CKA_SIGN (0x108) are separate attribute types, each queried on its own, not bits inside
        /// one value.
        /// </summary>
        public const uint CKA_KEY_TYPE = 0x00000100;
        public const uint CKA_SUBJECT = 0x00000101;
        public const uint CKA_ID = 0x00000102;
        public const uint CKA_SENSITIVE = 0x00000103;
        public const uint CKA_ENCRYPT = 0x00000104;
        public const uint CKA_DECRYPT = 0x00000105;
        public const uint CKA_WRAP = 0x00000106;
        public const uint CKA_UNWRAP = 0x00000107;
        public const uint CKA_SIGN = 0x00000108;
        public const uint CKA_SIGN_RECOVER = 0x00000109;
        public const uint CKA_VERIFY = 0x0000010A;
        public const uint CKA_VERIFY_RECOVER = 0x0000010B;
        public const uint CKA_DERIVE = 0x0000010C;

        /// <summary>
        /// Dates sit at 0x110 and 0x111, and the RSA key components follow consecutively from
        /// CKA_MODULUS 0x120 up to CKA_PUBLIC_KEY_INFO 0x129.
        /// </summary>
        public const uint CKA_START_DATE = 0x00000110;
        public const uint CKA_END_DATE = 0x00000111;
        public const uint CKA_MODULUS = 0x00000120;
        public const uint CKA_MODULUS_BITS = 0x00000121;
        public const uint CKA_PUBLIC_EXPONENT = 0x00000122;
        public const uint CKA_PRIVATE_EXPONENT = 0x00000123;
        public const uint CKA_PRIME_1 = 0x00000124;
        public const uint CKA_PRIME_2 = 0x00000125;
        public const uint CKA_EXPONENT_1 = 0x00000126;
        public const uint CKA_EXPONENT_2 = 0x00000127;
        public const uint CKA_COEFFICIENT = 0x00000128;
        public const uint CKA_PUBLIC_KEY_INFO = 0x00000129;

        /// <summary>
        /// Domain parameter components use 0x130 to 0x132, and their bit lengths follow directly at
        /// 0x133 and 0x134.
        /// </summary>
        public const uint CKA_PRIME = 0x00000130;
        public const uint CKA_SUBPRIME = 0x00000131;
        public const uint CKA_BASE = 0x00000132;

        /// <summary>
        /// Size attributes hold bit counts, not byte arrays; they share the 0x13x block with the
        /// parameters they measure.
        /// </summary>
        public const uint CKA_PRIME_BITS = 0x00000133;
        public const uint CKA_SUBPRIME_BITS = 0x00000134;
        /// <summary>
        /// A second name for 0x134. Both names compile to the same number, so CKA2txt can list only
        /// one of them and prints "CKA_SUB_PRIME_BITS". txt2CKA recognises only that spelling, so
        /// parsing "CKA_SUBPRIME_BITS" returns CK_UNAVAILABLE_INFORMATION.
        /// </summary>
        public const uint CKA_SUB_PRIME_BITS = CKA_SUBPRIME_BITS;
        /// <summary>
        /// Key length and key life-cycle attributes run from 0x160 to 0x166. CKA_VALUE_LEN (0x161)
        /// is a length, kept apart from CKA_VALUE_BITS (0x160).
        /// </summary>
        public const uint CKA_VALUE_BITS = 0x00000160;
        public const uint CKA_VALUE_LEN = 0x00000161;
        public const uint CKA_EXTRACTABLE = 0x00000162;
        public const uint CKA_LOCAL = 0x00000163;
        public const uint CKA_NEVER_EXTRACTABLE = 0x00000164;
        public const uint CKA_ALWAYS_SENSITIVE = 0x00000165;
        public const uint CKA_KEY_GEN_MECHANISM = 0x00000166;

        /// <summary>
        /// Object-permission attributes use the consecutive values 0x170 to 0x172.
        /// </summary>
        public const uint CKA_MODIFIABLE = 0x00000170;
        public const uint CKA_COPYABLE = 0x00000171;
        public const uint CKA_DESTROYABLE = 0x00000172;

        /// <summary>
        /// The two elliptic-curve attributes are 0x180 and 0x181, and each has a case in CKA2txt
        /// and a string in txt2CKA.
        /// </summary>
        public const uint CKA_EC_PARAMS = 0x00000180;
        public const uint CKA_EC_POINT = 0x00000181;

        /* Attributes used for secondary PINs */
        public const uint CKA_SECONDARY_AUTH = 0x00000200;
        /// <summary>
        /// Secondary-authentication attributes run from 0x200 to 0x202.
        /// </summary>
        public const uint CKA_AUTH_PIN_FLAGS = 0x00000201;
        public const uint CKA_ALWAYS_AUTHENTICATE = 0x00000202;

        /// <summary>
        /// CKA_WRAP_WITH_TRUSTED is at 0x210, next to the two template attributes that follow at
        /// 0x211 and 0x212.
        /// </summary>
        public const uint CKA_WRAP_WITH_TRUSTED = 0x00000210;

        /// <summary>
        /// CKF_ARRAY_ATTRIBUTE (0x40000000, bit 30) is ORed into the base number to mark attributes
        /// whose value is an array of further attributes: 0x40000000 | 0x211 = 0x40000211. Bit 31
        /// stays clear, so the result is below CKA_VENDOR_DEFINED and CKA2txt matches it by its own
        /// case label instead of the vendor branch.
        /// </summary>
        public const uint CKA_WRAP_TEMPLATE = (CKF_ARRAY_ATTRIBUTE | 0x00000211);
        /// <summary>
        /// Built the same way as the wrap template: 0x40000000 | 0x212 = 0x40000212.
        /// </summary>
        public const uint CKA_UNWRAP_TEMPLATE = (CKF_ARRAY_ATTRIBUTE | 0x00000212);

        /// <summary>
        /// OTP attributes fill 0x220 to 0x22F. The counter and time constants (0x22E, 0x22F) are
        /// declared before 0x22A to 0x22D; order of declaration has no effect, since each is looked
        /// up by value.
        /// </summary>
        public const uint CKA_OTP_FORMAT = 0x00000220;
        public const uint CKA_OTP_LENGTH = 0x00000221;
        public const uint CKA_OTP_TIME_INTERVAL = 0x00000222;
        public const uint CKA_OTP_USER_FRIENDLY_MODE = 0x00000223;
        public const uint CKA_OTP_CHALLENGE_REQUIREMENT = 0x00000224;
        public const uint CKA_OTP_TIME_REQUIREMENT = 0x00000225;
        public const uint CKA_OTP_COUNTER_REQUIREMENT = 0x00000226;
        public const uint CKA_OTP_PIN_REQUIREMENT = 0x00000227;
        public const uint CKA_OTP_COUNTER = 0x0000022E;
        public const uint CKA_OTP_TIME = 0x0000022F;
        public const uint CKA_OTP_USER_IDENTIFIER = 0x0000022A;
        public const uint CKA_OTP_SERVICE_IDENTIFIER = 0x0000022B;
        public const uint CKA_OTP_SERVICE_LOGO = 0x0000022C;
        public const uint CKA_OTP_SERVICE_LOGO_TYPE = 0x0000022D;

        /// <summary>
        /// Hardware-feature attributes use 0x300 to 0x302.
        /// </summary>
        public const uint CKA_HW_FEATURE_TYPE = 0x00000300;
        public const uint CKA_RESET_ON_INIT = 0x00000301;
        public const uint CKA_HAS_RESET = 0x00000302;

        /// <summary>
        /// Display-related attributes take the consecutive values 0x400 to 0x406.
        /// </summary>
        public const uint CKA_PIXEL_X = 0x00000400;
        public const uint CKA_PIXEL_Y = 0x00000401;
        public const uint CKA_RESOLUTION = 0x00000402;
        public const uint CKA_CHAR_ROWS = 0x00000403;
        public const uint CKA_CHAR_COLUMNS = 0x00000404;
        public const uint CKA_COLOR = 0x00000405;
        public const uint CKA_BITS_PER_PIXEL = 0x00000406;

        /// <summary>
        /// The character-set, encoding and MIME attributes sit at 0x480 to 0x482, a separate block
        /// after the display attributes.
        /// </summary>
        public const uint CKA_CHAR_SETS = 0x00000480;
        public const uint CKA_ENCODING_METHODS = 0x00000481;
        public const uint CKA_MIME_TYPES = 0x00000482;

        /// <summary>
        /// Mechanism-object attributes start at 0x500. CKA_ALLOWED_MECHANISMS below is again an
        /// array attribute: 0x40000000 | 0x600 = 0x40000600.
        /// </summary>
        public const uint CKA_MECHANISM_TYPE = 0x00000500;
        public const uint CKA_REQUIRED_CMS_ATTRIBUTES = 0x00000501;
        public const uint CKA_DEFAULT_CMS_ATTRIBUTES = 0x00000502;
        public const uint CKA_SUPPORTED_CMS_ATTRIBUTES = 0x00000503;
        public const uint CKA_ALLOWED_MECHANISMS = (CKF_ARRAY_ATTRIBUTE | 0x00000600);

        /// <summary>
        /// Attribute numbers strictly above this base are printed by CKA2txt as an offset from it,
        /// so 0x80000005 becomes "CKA_VENDOR_DEFINED+5".
        /// </summary>
        public const uint CKA_VENDOR_DEFINED = 0x80000000;
        /// <summary>
        /// The only vendor attribute with its own constant. txt2CKA maps the text
        /// "CKA_VENDOR_DEFINED+1" to it, which is exactly what CKA2txt produces for 0x80000001, so
        /// this one vendor attribute converts in both directions. "CKA_VENDOR_DEFINED+2" and other
        /// offsets return CK_UNAVAILABLE_INFORMATION.
        /// </summary>
        public const uint CKA_VENDOR_DEFINED_1 = 0x80000001;

        //***********************************************************************
        // Mechanism Types
        //***********************************************************************
        public const uint CKM_RSA_PKCS_KEY_PAIR_GEN = 0x00000000;
        /// <summary>
        /// Mechanism types are enumerated values; RSA key-pair generation is 0, so a mechanism
        /// value of zero is a real mechanism. CKM2txt names each constant listed here except the
        /// vendor base.
        /// </summary>
        public const uint CKM_RSA_PKCS = 0x00000001;
        public const uint CKM_RSA_9796 = 0x00000002;
        public const uint CKM_RSA_X_509 = 0x00000003;
        public const uint CKM_MD2_RSA_PKCS = 0x00000004;
        public const uint CKM_MD5_RSA_PKCS = 0x00000005;
        public const uint CKM_SHA1_RSA_PKCS = 0x00000006;
        public const uint CKM_RIPEMD128_RSA_PKCS = 0x00000007;
        public const uint CKM_RIPEMD160_RSA_PKCS = 0x00000008;
        public const uint CKM_RSA_PKCS_OAEP = 0x00000009;
        public const uint CKM_RSA_X9_31_KEY_PAIR_GEN = 0x0000000A;
        public const uint CKM_RSA_X9_31 = 0x0000000B;
        public const uint CKM_SHA1_RSA_X9_31 = 0x0000000C;
        public const uint CKM_RSA_PKCS_PSS = 0x0000000D;
        public const uint CKM_SHA1_RSA_PKCS_PSS = 0x0000000E;

        /// <summary>
        /// DSA mechanisms sit at 0x10 to 0x12, parameter generation apart at 0x2000.
        /// </summary>
        public const uint CKM_DSA_KEY_PAIR_GEN = 0x00000010;
        public const uint CKM_DSA = 0x00000011;
        public const uint CKM_DSA_SHA1 = 0x00000012;

        /// <summary>
        /// PKCS#3 Diffie-Hellman uses 0x20 and 0x21, and the X9.42 variants below use 0x30 to 0x33.
        /// </summary>
        public const uint CKM_DH_PKCS_KEY_PAIR_GEN = 0x00000020;
        public const uint CKM_DH_PKCS_DERIVE = 0x00000021;

        public const uint CKM_X9_42_DH_KEY_PAIR_GEN = 0x00000030;
        public const uint CKM_X9_42_DH_DERIVE = 0x00000031;
        public const uint CKM_X9_42_DH_HYBRID_DERIVE = 0x00000032;
        public const uint CKM_X9_42_MQV_DERIVE = 0x00000033;

        /// <summary>
        /// SHA-2 RSA mechanisms use 0x40 to 0x47. The SHA-224 pair comes last at 0x46 and 0x47
        /// rather than before SHA-256.
        /// </summary>
        public const uint CKM_SHA256_RSA_PKCS = 0x00000040;
        public const uint CKM_SHA384_RSA_PKCS = 0x00000041;
        public const uint CKM_SHA512_RSA_PKCS = 0x00000042;
        public const uint CKM_SHA256_RSA_PKCS_PSS = 0x00000043;
        public const uint CKM_SHA384_RSA_PKCS_PSS = 0x00000044;
        public const uint CKM_SHA512_RSA_PKCS_PSS = 0x00000045;
        public const uint CKM_SHA224_RSA_PKCS = 0x00000046;
        public const uint CKM_SHA224_RSA_PKCS_PSS = 0x00000047;

        /// <summary>
        /// Block-cipher families follow one pattern from a base value: KEY_GEN = base, ECB =
        /// base+1, CBC = base+2, MAC = base+3, MAC_GENERAL = base+4, CBC_PAD = base+5. For RC2 the
        /// base is 0x100, so CKM_RC2_CBC_PAD = 0x100 + 5 = 0x105.
        /// </summary>
        public const uint CKM_RC2_KEY_GEN = 0x00000100;
        public const uint CKM_RC2_ECB = 0x00000101;
        public const uint CKM_RC2_CBC = 0x00000102;
        public const uint CKM_RC2_MAC = 0x00000103;
        public const uint CKM_RC2_MAC_GENERAL = 0x00000104;
        public const uint CKM_RC2_CBC_PAD = 0x00000105;

        /// <summary>
        /// RC4 has only key generation and the stream mechanism (0x110, 0x111). DES follows the
        /// block pattern from base 0x120.
        /// </summary>
        public const uint CKM_RC4_KEY_GEN = 0x00000110;
        public const uint CKM_RC4 = 0x00000111;
        public const uint CKM_DES_KEY_GEN = 0x00000120;
        public const uint CKM_DES_ECB = 0x00000121;
        public const uint CKM_DES_CBC = 0x00000122;
        public const uint CKM_DES_MAC = 0x00000123;
        public const uint CKM_DES_MAC_GENERAL = 0x00000124;
        public const uint CKM_DES_CBC_PAD = 0x00000125;

        /// <summary>
        /// CKM_DES2_KEY_GEN takes 0x130, so the triple-DES family starts its pattern one higher at
        /// 0x131: ECB 0x132, up to CBC_PAD 0x136. CDMF then follows the plain pattern from 0x140.
        /// </summary>
        public const uint CKM_DES2_KEY_GEN = 0x00000130;
        public const uint CKM_DES3_KEY_GEN = 0x00000131;
        public const uint CKM_DES3_ECB = 0x00000132;
        public const uint CKM_DES3_CBC = 0x00000133;
        public const uint CKM_DES3_MAC = 0x00000134;
        public const uint CKM_DES3_MAC_GENERAL = 0x00000135;
        public const uint CKM_DES3_CBC_PAD = 0x00000136;
        public const uint CKM_CDMF_KEY_GEN = 0x00000140;
        public const uint CKM_CDMF_ECB = 0x00000141;
        public const uint CKM_CDMF_CBC = 0x00000142;
        public const uint CKM_CDMF_MAC = 0x00000143;
        public const uint CKM_CDMF_MAC_GENERAL = 0x00000144;
        public const uint CKM_CDMF_CBC_PAD = 0x00000145;

        /// <summary>
        /// DES feedback modes are grouped separately at 0x150 to 0x153.
        /// </summary>
        public const uint CKM_DES_OFB64 = 0x00000150;
        public const uint CKM_DES_OFB8 = 0x00000151;
        public const uint CKM_DES_CFB64 = 0x00000152;
        public const uint CKM_DES_CFB8 = 0x00000153;

        /// <summary>
        /// Digest families follow a three-step pattern: hash = base, HMAC = base+1, HMAC_GENERAL =
        /// base+2. MD2 uses 0x200 and MD5 0x210, and SHA-1 sits at 0x220 to 0x222.
        /// </summary>
        public const uint CKM_MD2 = 0x00000200;
        public const uint CKM_MD2_HMAC = 0x00000201;
        public const uint CKM_MD2_HMAC_GENERAL = 0x00000202;

        public const uint CKM_MD5 = 0x00000210;
        public const uint CKM_MD5_HMAC = 0x00000211;
        public const uint CKM_MD5_HMAC_GENERAL = 0x00000212;

        public const uint CKM_SHA_1 = 0x00000220;
        public const uint CKM_SHA_1_HMAC = 0x00000221;
        public const uint CKM_SHA_1_HMAC_GENERAL = 0x00000222;

        public const uint CKM_RIPEMD128 = 0x00000230;
        public const uint CKM_RIPEMD128_HMAC = 0x00000231;
        public const uint CKM_RIPEMD128_HMAC_GENERAL = 0x00000232;
        public const uint CKM_RIPEMD160 = 0x00000240;
        public const uint CKM_RIPEMD160_HMAC = 0x00000241;
        public const uint CKM_RIPEMD160_HMAC_GENERAL = 0x00000242;

        /// <summary>
        /// SHA-256 uses 0x250 to 0x252; SHA-224 then fits in the same block at 0x255 to 0x257
        /// instead of getting its own base.
        /// </summary>
        public const uint CKM_SHA256 = 0x00000250;
        public const uint CKM_SHA256_HMAC = 0x00000251;
        public const uint CKM_SHA256_HMAC_GENERAL = 0x00000252;

        public const uint CKM_SHA224 = 0x00000255;
        public const uint CKM_SHA224_HMAC = 0x00000256;
        public const uint CKM_SHA224_HMAC_GENERAL = 0x00000257;

        public const uint CKM_SHA384 = 0x00000260;
        public const uint CKM_SHA384_HMAC = 0x00000261;
        public const uint CKM_SHA384_HMAC_GENERAL = 0x00000262;

        public const uint CKM_SHA512 = 0x00000270;
        public const uint CKM_SHA512_HMAC = 0x00000271;
        public const uint CKM_SHA512_HMAC_GENERAL = 0x00000272;

        /// <summary>
        /// CKM_SECURID sits at 0x282 after its key generator at 0x280. For ACTI the order is
        /// reversed: the mechanism is 0x2A0 and its key generator is 0x2A1.
        /// </summary>
        public const uint CKM_SECURID_KEY_GEN = 0x00000280;
        public const uint CKM_SECURID = 0x00000282;
        public const uint CKM_HOTP_KEY_GEN = 0x00000290;
        public const uint CKM_HOTP = 0x00000291;
        public const uint CKM_ACTI = 0x000002A0;
        public const uint CKM_ACTI_KEY_GEN = 0x000002A1;

        /// <summary>
        /// The CAST families use the six-step block pattern from bases 0x300, 0x310 and 0x320.
        /// </summary>
        public const uint CKM_CAST_KEY_GEN = 0x00000300;
        public const uint CKM_CAST_ECB = 0x00000301;
        public const uint CKM_CAST_CBC = 0x00000302;
        public const uint CKM_CAST_MAC = 0x00000303;
        public const uint CKM_CAST_MAC_GENERAL = 0x00000304;
        public const uint CKM_CAST_CBC_PAD = 0x00000305;
        public const uint CKM_CAST3_KEY_GEN = 0x00000310;
        public const uint CKM_CAST3_ECB = 0x00000311;
        public const uint CKM_CAST3_CBC = 0x00000312;
        public const uint CKM_CAST3_MAC = 0x00000313;
        public const uint CKM_CAST3_MAC_GENERAL = 0x00000314;
        public const uint CKM_CAST3_CBC_PAD = 0x00000315;
        /// <summary>
        /// Each CAST5 name shares its value with a CAST128 name, 0x320 to 0x325. CKM2txt can carry
        /// only one label per value and uses the CAST128 names, so 0x321 prints "CKM_CAST128_ECB"
        /// even when the caller used CKM_CAST5_ECB.
        /// </summary>
        public const uint CKM_CAST5_KEY_GEN = 0x00000320;
        public const uint CKM_CAST128_KEY_GEN = 0x00000320;
        public const uint CKM_CAST5_ECB = 0x00000321;
        public const uint CKM_CAST128_ECB = 0x00000321;
        public const uint CKM_CAST5_CBC = 0x00000322;
        public const uint CKM_CAST128_CBC = 0x00000322;
        public const uint CKM_CAST5_MAC = 0x00000323;
        public const uint CKM_CAST128_MAC = 0x00000323;
        public const uint CKM_CAST5_MAC_GENERAL = 0x00000324;
        public const uint CKM_CAST128_MAC_GENERAL = 0x00000324;
        public const uint CKM_CAST5_CBC_PAD = 0x00000325;
        public const uint CKM_CAST128_CBC_PAD = 0x00000325;
        /// <summary>
        /// RC5 (base 0x330) and IDEA (base 0x340) again follow the six-step block pattern.
        /// </summary>
        public const uint CKM_RC5_KEY_GEN = 0x00000330;
        public const uint CKM_RC5_ECB = 0x00000331;
        public const uint CKM_RC5_CBC = 0x00000332;
        public const uint CKM_RC5_MAC = 0x00000333;
        public const uint CKM_RC5_MAC_GENERAL = 0x00000334;
        public const uint CKM_RC5_CBC_PAD = 0x00000335;
        public const uint CKM_IDEA_KEY_GEN = 0x00000340;
        public const uint CKM_IDEA_ECB = 0x00000341;
        public const uint CKM_IDEA_CBC = 0x00000342;
        public const uint CKM_IDEA_MAC = 0x00000343;
        public const uint CKM_IDEA_MAC_GENERAL = 0x00000344;
        public const uint CKM_IDEA_CBC_PAD = 0x00000345;
        /// <summary>
        /// Generic-secret key generation is 0x350; the mechanisms that combine a base key with
        /// other keys or data run from 0x360 to 0x365, with 0x361 unused by any constant here.
        /// </summary>
        public const uint CKM_GENERIC_SECRET_KEY_GEN = 0x00000350;
        public const uint CKM_CONCATENATE_BASE_AND_KEY = 0x00000360;
        public const uint CKM_CONCATENATE_BASE_AND_DATA = 0x00000362;
        public const uint CKM_CONCATENATE_DATA_AND_BASE = 0x00000363;
        public const uint CKM_XOR_BASE_AND_DATA = 0x00000364;
        public const uint CKM_EXTRACT_KEY_FROM_KEY = 0x00000365;
        /// <summary>
        /// SSL 3 mechanisms occupy 0x370 to 0x373 and TLS 0x374 to 0x378, each family in the same
        /// order: pre-master generation, master derivation, key-and-MAC derivation, DH master
        /// derivation.
        /// </summary>
        public const uint CKM_SSL3_PRE_MASTER_KEY_GEN = 0x00000370;
        public const uint CKM_SSL3_MASTER_KEY_DERIVE = 0x00000371;
        public const uint CKM_SSL3_KEY_AND_MAC_DERIVE = 0x00000372;
        public const uint CKM_SSL3_MASTER_KEY_DERIVE_DH = 0x00000373;
        public const uint CKM_TLS_PRE_MASTER_KEY_GEN = 0x00000374;
        public const uint CKM_TLS_MASTER_KEY_DERIVE = 0x00000375;
        public const uint CKM_TLS_KEY_AND_MAC_DERIVE = 0x00000376;
        public const uint CKM_TLS_MASTER_KEY_DERIVE_DH = 0x00000377;
        public const uint CKM_TLS_PRF = 0x00000378;
        public const uint CKM_SSL3_MD5_MAC = 0x00000380;
        public const uint CKM_SSL3_SHA1_MAC = 0x00000381;
        /// <summary>
        /// Hash-based key derivation runs from 0x390 to 0x396. As with the digests, SHA-224 comes
        /// last (0x396) rather than in hash-size order.
        /// </summary>
        public const uint CKM_MD5_KEY_DERIVATION = 0x00000390;
        public const uint CKM_MD2_KEY_DERIVATION = 0x00000391;
        public const uint CKM_SHA1_KEY_DERIVATION = 0x00000392;

        public const uint CKM_SHA256_KEY_DERIVATION = 0x00000393;
        public const uint CKM_SHA384_KEY_DERIVATION = 0x00000394;
        public const uint CKM_SHA512_KEY_DERIVATION = 0x00000395;
        public const uint CKM_SHA224_KEY_DERIVATION = 0x00000396;

        /// <summary>
        /// Password-based encryption mechanisms run from 0x3A0 to 0x3AB.
        /// </summary>
        public const uint CKM_PBE_MD2_DES_CBC = 0x000003A0;
        public const uint CKM_PBE_MD5_DES_CBC = 0x000003A1;
        public const uint CKM_PBE_MD5_CAST_CBC = 0x000003A2;
        public const uint CKM_PBE_MD5_CAST3_CBC = 0x000003A3;
        public const uint CKM_PBE_MD5_CAST5_CBC = 0x000003A4;
        /// <summary>
        /// Same value 0x3A4 as CKM_PBE_MD5_CAST5_CBC; CKM2txt prints this CAST128 name for it.
        /// </summary>
        public const uint CKM_PBE_MD5_CAST128_CBC = 0x000003A4;
        public const uint CKM_PBE_SHA1_CAST5_CBC = 0x000003A5;
        /// <summary>
        /// Same value 0x3A5 as CKM_PBE_SHA1_CAST5_CBC; CKM2txt prints this CAST128 name for it.
        /// </summary>
        public const uint CKM_PBE_SHA1_CAST128_CBC = 0x000003A5;
        public const uint CKM_PBE_SHA1_RC4_128 = 0x000003A6;
        public const uint CKM_PBE_SHA1_RC4_40 = 0x000003A7;
        public const uint CKM_PBE_SHA1_DES3_EDE_CBC = 0x000003A8;
        public const uint CKM_PBE_SHA1_DES2_EDE_CBC = 0x000003A9;
        public const uint CKM_PBE_SHA1_RC2_128_CBC = 0x000003AA;
        public const uint CKM_PBE_SHA1_RC2_40_CBC = 0x000003AB;

        /// <summary>
        /// PKCS#5 PBKDF2 key derivation is 0x3B0, and CKM_PBA_SHA1_WITH_SHA1_HMAC follows at 0x3C0.
        /// </summary>
        public const uint CKM_PKCS5_PBKD2 = 0x000003B0;

        public const uint CKM_PBA_SHA1_WITH_SHA1_HMAC = 0x000003C0;

        /// <summary>
        /// WTLS mechanisms fill 0x3D0 to 0x3D5.
        /// </summary>
        public const uint CKM_WTLS_PRE_MASTER_KEY_GEN = 0x000003D0;
        public const uint CKM_WTLS_MASTER_KEY_DERIVE = 0x000003D1;
        public const uint CKM_WTLS_MASTER_KEY_DERIVE_DH_ECC = 0x000003D2;
        public const uint CKM_WTLS_PRF = 0x000003D3;
        public const uint CKM_WTLS_SERVER_KEY_AND_MAC_DERIVE = 0x000003D4;
        public const uint CKM_WTLS_CLIENT_KEY_AND_MAC_DERIVE = 0x000003D5;

        /// <summary>
        /// The two key-wrap mechanisms use 0x400 and 0x401.
        /// </summary>
        public const uint CKM_KEY_WRAP_LYNKS = 0x00000400;
        public const uint CKM_KEY_WRAP_SET_OAEP = 0x00000401;

        /// <summary>
        /// The CMS signature mechanism is 0x500, and the KIP mechanisms follow at 0x510 to 0x512.
        /// </summary>
        public const uint CKM_CMS_SIG = 0x00000500;

        public const uint CKM_KIP_DERIVE = 0x00000510;
        public const uint CKM_KIP_WRAP = 0x00000511;
        public const uint CKM_KIP_MAC = 0x00000512;

        /// <summary>
        /// Camellia follows the six-step block pattern from 0x550, then adds ECB/CBC encrypt-data
        /// derivation at 0x556 and 0x557 and counter mode at 0x558.
        /// </summary>
        public const uint CKM_CAMELLIA_KEY_GEN = 0x00000550;
        public const uint CKM_CAMELLIA_ECB = 0x00000551;
        public const uint CKM_CAMELLIA_CBC = 0x00000552;
        public const uint CKM_CAMELLIA_MAC = 0x00000553;
        public const uint CKM_CAMELLIA_MAC_GENERAL = 0x00000554;
        public const uint CKM_CAMELLIA_CBC_PAD = 0x00000555;
        public const uint CKM_CAMELLIA_ECB_ENCRYPT_DATA = 0x00000556;
        public const uint CKM_CAMELLIA_CBC_ENCRYPT_DATA = 0x00000557;
        public const uint CKM_CAMELLIA_CTR = 0x00000558;

        /// <summary>
        /// ARIA repeats the Camellia layout from base 0x560, without a counter-mode entry.
        /// </summary>
        public const uint CKM_ARIA_KEY_GEN = 0x00000560;
        public const uint CKM_ARIA_ECB = 0x00000561;
        public const uint CKM_ARIA_CBC = 0x00000562;
        public const uint CKM_ARIA_MAC = 0x00000563;
        public const uint CKM_ARIA_MAC_GENERAL = 0x00000564;
        public const uint CKM_ARIA_CBC_PAD = 0x00000565;
        public const uint CKM_ARIA_ECB_ENCRYPT_DATA = 0x00000566;
        public const uint CKM_ARIA_CBC_ENCRYPT_DATA = 0x00000567;

        /// <summary>
        /// Skipjack mechanisms run from 0x1000 to 0x100A; the last is written in lowercase hex
        /// (0x0000100a), which is the same number as 0x100A.
        /// </summary>
        public const uint CKM_SKIPJACK_KEY_GEN = 0x00001000;
        public const uint CKM_SKIPJACK_ECB64 = 0x00001001;
        public const uint CKM_SKIPJACK_CBC64 = 0x00001002;
        public const uint CKM_SKIPJACK_OFB64 = 0x00001003;
        public const uint CKM_SKIPJACK_CFB64 = 0x00001004;
        public const uint CKM_SKIPJACK_CFB32 = 0x00001005;
        public const uint CKM_SKIPJACK_CFB16 = 0x00001006;
        public const uint CKM_SKIPJACK_CFB8 = 0x00001007;
        public const uint CKM_SKIPJACK_WRAP = 0x00001008;
        public const uint CKM_SKIPJACK_PRIVATE_WRAP = 0x00001009;
        public const uint CKM_SKIPJACK_RELAYX = 0x0000100a;
        /// <summary>
        /// KEA, the Fortezza timestamp and the BATON mechanisms occupy 0x1010 to 0x1036.
        /// </summary>
        public const uint CKM_KEA_KEY_PAIR_GEN = 0x00001010;
        public const uint CKM_KEA_KEY_DERIVE = 0x00001011;
        public const uint CKM_FORTEZZA_TIMESTAMP = 0x00001020;
        public const uint CKM_BATON_KEY_GEN = 0x00001030;
        public const uint CKM_BATON_ECB128 = 0x00001031;
        public const uint CKM_BATON_ECB96 = 0x00001032;
        public const uint CKM_BATON_CBC128 = 0x00001033;
        public const uint CKM_BATON_COUNTER = 0x00001034;
        public const uint CKM_BATON_SHUFFLE = 0x00001035;
        public const uint CKM_BATON_WRAP = 0x00001036;

        /// <summary>
        /// Elliptic-curve key generation is 0x1040; ECDSA signing follows directly after it.
        /// </summary>
        public const uint CKM_EC_KEY_PAIR_GEN = 0x00001040;

        /// <summary>
        /// Plain ECDSA is 0x1041 and the hash-combined variants follow in size order from SHA-1
        /// (0x1042) to SHA-512 (0x1046).
        /// </summary>
        public const uint CKM_ECDSA = 0x00001041;
        public const uint CKM_ECDSA_SHA1 = 0x00001042;
        public const uint CKM_ECDSA_SHA224 = 0x00001043;
        public const uint CKM_ECDSA_SHA256 = 0x00001044;
        public const uint CKM_ECDSA_SHA384 = 0x00001045;
        public const uint CKM_ECDSA_SHA512 = 0x00001046;

        /// <summary>
        /// EC key agreement mechanisms use 0x1050 to 0x1052.
        /// </summary>
        public const uint CKM_ECDH1_DERIVE = 0x00001050;
        public const uint CKM_ECDH1_COFACTOR_DERIVE = 0x00001051;
        public const uint CKM_ECMQV_DERIVE = 0x00001052;

        /// <summary>
        /// JUNIPER mechanisms use 0x1060 to 0x1065, and CKM_FASTHASH is 0x1070.
        /// </summary>
        public const uint CKM_JUNIPER_KEY_GEN = 0x00001060;
        public const uint CKM_JUNIPER_ECB128 = 0x00001061;
        public const uint CKM_JUNIPER_CBC128 = 0x00001062;
        public const uint CKM_JUNIPER_COUNTER = 0x00001063;
        public const uint CKM_JUNIPER_SHUFFLE = 0x00001064;
        public const uint CKM_JUNIPER_WRAP = 0x00001065;
        public const uint CKM_FASTHASH = 0x00001070;

        /// <summary>
        /// AES follows the six-step block pattern from 0x1080 and adds counter mode at 0x1086.
        /// </summary>
        public const uint CKM_AES_KEY_GEN = 0x00001080;
        public const uint CKM_AES_ECB = 0x00001081;
        public const uint CKM_AES_CBC = 0x00001082;
        public const uint CKM_AES_MAC = 0x00001083;
        public const uint CKM_AES_MAC_GENERAL = 0x00001084;
        public const uint CKM_AES_CBC_PAD = 0x00001085;
        public const uint CKM_AES_CTR = 0x00001086;

        /// <summary>
        /// Blowfish and Twofish each have only key generation and CBC, at 0x1090 to 0x1093.
        /// </summary>
        public const uint CKM_BLOWFISH_KEY_GEN = 0x00001090;
        public const uint CKM_BLOWFISH_CBC = 0x00001091;
        public const uint CKM_TWOFISH_KEY_GEN = 0x00001092;
        public const uint CKM_TWOFISH_CBC = 0x00001093;

        /// <summary>
        /// The encrypt-data key derivation mechanisms for DES, triple DES and AES sit together at
        /// 0x1100 to 0x1105, apart from their cipher families.
        /// </summary>
        public const uint CKM_DES_ECB_ENCRYPT_DATA = 0x00001100;
        public const uint CKM_DES_CBC_ENCRYPT_DATA = 0x00001101;
        public const uint CKM_DES3_ECB_ENCRYPT_DATA = 0x00001102;
        public const uint CKM_DES3_CBC_ENCRYPT_DATA = 0x00001103;
        public const uint CKM_AES_ECB_ENCRYPT_DATA = 0x00001104;
        public const uint CKM_AES_CBC_ENCRYPT_DATA = 0x00001105;

        /// <summary>
        /// Domain-parameter generation mechanisms use 0x2000 to 0x2002.
        /// </summary>
        public const uint CKM_DSA_PARAMETER_GEN = 0x00002000;
        public const uint CKM_DH_PKCS_PARAMETER_GEN = 0x00002001;
        public const uint CKM_X9_42_DH_PARAMETER_GEN = 0x00002002;

        /// <summary>
        /// CKM2txt has no vendor branch, so any vendor mechanism prints through its default text,
        /// for example 0x80000001 as "unknown mechanism [80000001H]".
        /// </summary>
        public const uint CKM_VENDOR_DEFINED = 0x80000000;

        //***********************************************************************
        // Flags for use in CK_MECHANISM_INFO structure
        //***********************************************************************
        public const uint CKF_HW = 0x00000001;
        /// <summary>
        /// Mechanism capability flags are single bits ORed into one word; a mechanism that can
        /// encrypt and decrypt reports 0x100 | 0x200 = 0x300. mechInfoFlagtxt names only one bit
        /// per call, so the caller must test and pass each bit separately.
        /// </summary>
        public const uint CKF_ENCRYPT = 0x00000100;
        public const uint CKF_DECRYPT = 0x00000200;
        public const uint CKF_DIGEST = 0x00000400;
        public const uint CKF_SIGN = 0x00000800;
        public const uint CKF_SIGN_RECOVER = 0x00001000;
        public const uint CKF_VERIFY = 0x00002000;
        public const uint CKF_VERIFY_RECOVER = 0x00004000;
        public const uint CKF_GENERATE = 0x00008000;
        public const uint CKF_GENERATE_KEY_PAIR = 0x00010000;
        public const uint CKF_WRAP = 0x00020000;
        public const uint CKF_UNWRAP = 0x00040000;
        public const uint CKF_DERIVE = 0x00080000;
        /// <summary>
        /// The elliptic-curve capability bits run from 0x100000 to 0x2000000 and combine with the
        /// operation bits above in the same flags word.
        /// </summary>
        public const uint CKF_EC_F_P = 0x00100000;
        public const uint CKF_EC_F_2M = 0x00200000;
        public const uint CKF_EC_ECPARAMETERS = 0x00400000;
        public const uint CKF_EC_NAMEDCURVE = 0x00800000;
        public const uint CKF_EC_UNCOMPRESS = 0x01000000;
        public const uint CKF_EC_COMPRESS = 0x02000000;
        /// <summary>
        /// CKF_EXTENSION is bit 31, the highest bit of the 32-bit word.
        /// </summary>
        public const uint CKF_EXTENSION = 0x80000000;

        //***********************************************************************
        // Return values
        //***********************************************************************
        public const uint CKR_OK = 0x00000000;
        /// <summary>
        /// Return codes are enumerated values, and CKR_OK = 0 is the only success code. CKR2txt has
        /// a case for each constant in this group except CKR_VENDOR_DEFINED, and formats anything
        /// else as hex.
        /// </summary>
        public const uint CKR_CANCEL = 0x00000001;
        public const uint CKR_HOST_MEMORY = 0x00000002;
        public const uint CKR_SLOT_ID_INVALID = 0x00000003;
        public const uint CKR_GENERAL_ERROR = 0x00000005;
        public const uint CKR_FUNCTION_FAILED = 0x00000006;
        public const uint CKR_ARGUMENTS_BAD = 0x00000007;
        public const uint CKR_NO_EVENT = 0x00000008;
        public const uint CKR_NEED_TO_CREATE_THREADS = 0x00000009;
        public const uint CKR_CANT_LOCK = 0x0000000A;
        /// <summary>
        /// Attribute errors use 0x10 to 0x13, each checked by == against the returned code.
        /// </summary>
        public const uint CKR_ATTRIBUTE_READ_ONLY = 0x00000010;
        public const uint CKR_ATTRIBUTE_SENSITIVE = 0x00000011;
        public const uint CKR_ATTRIBUTE_TYPE_INVALID = 0x00000012;
        public const uint CKR_ATTRIBUTE_VALUE_INVALID = 0x00000013;
        /// <summary>
        /// Data, device and encrypted-data errors are grouped by their second hex digit: 0x2x, 0x3x
        /// and 0x4x.
        /// </summary>
        public const uint CKR_DATA_INVALID = 0x00000020;
        public const uint CKR_DATA_LEN_RANGE = 0x00000021;
        public const uint CKR_DEVICE_ERROR = 0x00000030;
        public const uint CKR_DEVICE_MEMORY = 0x00000031;
        public const uint CKR_DEVICE_REMOVED = 0x00000032;
        public const uint CKR_ENCRYPTED_DATA_INVALID = 0x00000040;
        public const uint CKR_ENCRYPTED_DATA_LEN_RANGE = 0x00000041;
        /// <summary>
        /// Function-state errors sit at 0x50, 0x51 and 0x54.
        /// </summary>
        public const uint CKR_FUNCTION_CANCELED = 0x00000050;
        public const uint CKR_FUNCTION_NOT_PARALLEL = 0x00000051;
        public const uint CKR_FUNCTION_NOT_SUPPORTED = 0x00000054;
        /// <summary>
        /// Key errors run from 0x60 to 0x6A; no constant here uses 0x61.
        /// </summary>
        public const uint CKR_KEY_HANDLE_INVALID = 0x00000060;
        public const uint CKR_KEY_SIZE_RANGE = 0x00000062;
        public const uint CKR_KEY_TYPE_INCONSISTENT = 0x00000063;
        public const uint CKR_KEY_NOT_NEEDED = 0x00000064;
        public const uint CKR_KEY_CHANGED = 0x00000065;
        public const uint CKR_KEY_NEEDED = 0x00000066;
        public const uint CKR_KEY_INDIGESTIBLE = 0x00000067;
        public const uint CKR_KEY_FUNCTION_NOT_PERMITTED = 0x00000068;
        public const uint CKR_KEY_NOT_WRAPPABLE = 0x00000069;
        public const uint CKR_KEY_UNEXTRACTABLE = 0x0000006A;
        /// <summary>
        /// Mechanism errors sit at 0x70 and 0x71, and the invalid object handle error is 0x82.
        /// </summary>
        public const uint CKR_MECHANISM_INVALID = 0x00000070;
        public const uint CKR_MECHANISM_PARAM_INVALID = 0x00000071;
        public const uint CKR_OBJECT_HANDLE_INVALID = 0x00000082;
        /// <summary>
        /// Operation-state errors use 0x90 and 0x91.
        /// </summary>
        public const uint CKR_OPERATION_ACTIVE = 0x00000090;
        public const uint CKR_OPERATION_NOT_INITIALIZED = 0x00000091;
        /// <summary>
        /// PIN errors run consecutively from 0xA0 to 0xA4.
        /// </summary>
        public const uint CKR_PIN_INCORRECT = 0x000000A0;
        public const uint CKR_PIN_INVALID = 0x000000A1;
        public const uint CKR_PIN_LEN_RANGE = 0x000000A2;
        public const uint CKR_PIN_EXPIRED = 0x000000A3;
        public const uint CKR_PIN_LOCKED = 0x000000A4;
        /// <summary>
        /// Session errors occupy 0xB0 to 0xB8; no constant here uses 0xB2.
        /// </summary>
        public const uint CKR_SESSION_CLOSED = 0x000000B0;
        public const uint CKR_SESSION_COUNT = 0x000000B1;
        public const uint CKR_SESSION_HANDLE_INVALID = 0x000000B3;
        public const uint CKR_SESSION_PARALLEL_NOT_SUPPORTED = 0x000000B4;
        public const uint CKR_SESSION_READ_ONLY = 0x000000B5;
        public const uint CKR_SESSION_EXISTS = 0x000000B6;
        public const uint CKR_SESSION_READ_ONLY_EXISTS = 0x000000B7;
        public const uint CKR_SESSION_READ_WRITE_SO_EXISTS = 0x000000B8;
        /// <summary>
        /// Signature errors are 0xC0 and 0xC1, and template errors are 0xD0 and 0xD1.
        /// </summary>
        public const uint CKR_SIGNATURE_INVALID = 0x000000C0;
        public const uint CKR_SIGNATURE_LEN_RANGE = 0x000000C1;
        public const uint CKR_TEMPLATE_INCOMPLETE = 0x000000D0;
        public const uint CKR_TEMPLATE_INCONSISTENT = 0x000000D1;
        /// <summary>
        /// Token errors use 0xE0 to 0xE2.
        /// </summary>
        public const uint CKR_TOKEN_NOT_PRESENT = 0x000000E0;
        public const uint CKR_TOKEN_NOT_RECOGNIZED = 0x000000E1;
        public const uint CKR_TOKEN_WRITE_PROTECTED = 0x000000E2;
        /// <summary>
        /// Unwrapping-key errors use 0xF0 to 0xF2. The wrapping-key errors further down mirror them
        /// at 0x113 to 0x115.
        /// </summary>
        public const uint CKR_UNWRAPPING_KEY_HANDLE_INVALID = 0x000000F0;
        public const uint CKR_UNWRAPPING_KEY_SIZE_RANGE = 0x000000F1;
        public const uint CKR_UNWRAPPING_KEY_TYPE_INCONSISTENT = 0x000000F2;
        /// <summary>
        /// Login errors occupy 0x100 to 0x105.
        /// </summary>
        public const uint CKR_USER_ALREADY_LOGGED_IN = 0x00000100;
        public const uint CKR_USER_NOT_LOGGED_IN = 0x00000101;
        public const uint CKR_USER_PIN_NOT_INITIALIZED = 0x00000102;
        public const uint CKR_USER_TYPE_INVALID = 0x00000103;
        public const uint CKR_USER_ANOTHER_ALREADY_LOGGED_IN = 0x00000104;
        public const uint CKR_USER_TOO_MANY_TYPES = 0x00000105;
        /// <summary>
        /// Wrapped-key errors are 0x110 and 0x112.
        /// </summary>
        public const uint CKR_WRAPPED_KEY_INVALID = 0x00000110;
        public const uint CKR_WRAPPED_KEY_LEN_RANGE = 0x00000112;
        public const uint CKR_WRAPPING_KEY_HANDLE_INVALID = 0x00000113;
        public const uint CKR_WRAPPING_KEY_SIZE_RANGE = 0x00000114;
        public const uint CKR_WRAPPING_KEY_TYPE_INCONSISTENT = 0x00000115;
        /// <summary>
        /// Random-generator errors are 0x120 and 0x121, and invalid domain parameters is 0x130.
        /// </summary>
        public const uint CKR_RANDOM_SEED_NOT_SUPPORTED = 0x00000120;
        public const uint CKR_RANDOM_NO_RNG = 0x00000121;
        public const uint CKR_DOMAIN_PARAMS_INVALID = 0x00000130;
        /// <summary>
        /// CKR_BUFFER_TOO_SMALL (0x150) is a distinct code, so callers can tell a short output
        /// buffer apart from the other failures by comparing the result with it.
        /// </summary>
        public const uint CKR_BUFFER_TOO_SMALL = 0x00000150;
        public const uint CKR_SAVED_STATE_INVALID = 0x00000160;
        public const uint CKR_INFORMATION_SENSITIVE = 0x00000170;
        public const uint CKR_STATE_UNSAVEABLE = 0x00000180;
        /// <summary>
        /// Library initialisation errors are 0x190 (not initialised) and 0x191 (already
        /// initialised).
        /// </summary>
        public const uint CKR_CRYPTOKI_NOT_INITIALIZED = 0x00000190;
        public const uint CKR_CRYPTOKI_ALREADY_INITIALIZED = 0x00000191;
        /// <summary>
        /// Mutex errors use 0x1A0 and 0x1A1, and the OTP codes that follow use 0x1B0 and 0x1B1.
        /// </summary>
        public const uint CKR_MUTEX_BAD = 0x000001A0;
        public const uint CKR_MUTEX_NOT_LOCKED = 0x000001A1;

        public const uint CKR_NEW_PIN_MODE = 0x000001B0;
        public const uint CKR_NEXT_OTP = 0x000001B1;

        public const uint CKR_FUNCTION_REJECTED = 0x00000200;

        /// <summary>
        /// CKR_CURVE_NOT_SUPPORTED is 0x140, numerically between the domain-parameter and buffer
        /// errors even though it is declared here. Order of declaration has no effect on lookups.
        /// </summary>
        public const uint CKR_CURVE_NOT_SUPPORTED = 0x00000140;

        /// <summary>
        /// Return codes from this base up have no case in CKR2txt and come out as hex, for example
        /// "unknown error [80000000H]".
        /// </summary>
        public const uint CKR_VENDOR_DEFINED = 0x80000000;

        /// <summary>
        /// These three codes (0x1FD to 0x1FF) lie below the vendor base, so CKR2txt names them
        /// through explicit cases.
        /// </summary>
        public const uint CKR_SAM_NOT_FOUND = 0x000001FD;
        public const uint CKR_AUTHENTICATION_MODE_INSUFFICIENT = 0x000001FE;
        public const uint CKR_AUTHENTICATION_MODE_LOCKED = 0x000001FF;

        /* CK_AUTHENTICATION_ENFORCEMENT_MODE */
        public const uint CKAM_SOFT = 1;
        /// <summary>
        /// Authentication enforcement modes are enumerated values 1 to 5, with no zero entry, and
        /// no method in this class converts them to text.
        /// </summary>
        public const uint CKAM_USER_SAM = 2;
        public const uint CKAM_TRSM = 3;
        public const uint CKAM_PR_SAM = 4;
        public const uint CKAM_SOFT_USER_SAM = 5;

        //***********************************************************************
        // Flags for C_Initialize
        //***********************************************************************
        public const uint CKF_LIBRARY_CANT_CREATE_OS_THREADS = 0x00000001;
        /// <summary>
        /// The initialisation flags are bits (0x1 and 0x2) that can be ORed together. The
        /// slot-event flag CKF_DONT_BLOCK that follows also uses bit 0x1, which is why each flag's
        /// meaning depends on the call it is passed to.
        /// </summary>
        public const uint CKF_OS_LOCKING_OK = 0x00000002;

        //***********************************************************************
        // Flags for C_WaitForSlotEvent
        //***********************************************************************
        public const uint CKF_DONT_BLOCK = 0x00000001;

        /* CK_MECHANISM_TYPE; CK_GENERATOR_FUNCTION */
        public const uint CKG_MGF1_SHA1 = 0x00000001;
        /// <summary>
        /// Mask-generation functions are enumerated 1 to 5. SHA-224 is 5, after SHA-512, rather
        /// than in hash-size order.
        /// </summary>
        public const uint CKG_MGF1_SHA256 = 0x00000002;
        public const uint CKG_MGF1_SHA384 = 0x00000003;
        public const uint CKG_MGF1_SHA512 = 0x00000004;
        public const uint CKG_MGF1_SHA224 = 0x00000005;

        /* CK_ENCRYPT_DATA_PARAMS */
        public const uint CKZ_DATA_SPECIFIED = 0x00000001;

        /* CK_EC_KDF_TYPE */
        public const uint CKD_NULL = 0x00000001;
        /// <summary>
        /// Key-derivation functions for EC are enumerated 1 to 4. Like CKZ_DATA_SPECIFIED and
        /// CKZ_SALT_SPECIFIED, which both equal 1, these are single values that only mean something
        /// inside the parameter structure they are written to.
        /// </summary>
        public const uint CKD_SHA1_KDF = 0x00000002;
        public const uint CKD_SHA1_KDF_ASN1 = 0x00000003;
        public const uint CKD_SHA1_KDF_CONCATENATE = 0x00000004;

        /* CK_PKCS5_PBKDF2_PSEUDO_RANDOM_FUNCTION_TYPE */
        public const uint CKP_PKCS5_PBKD2_HMAC_SHA1 = 0x00000001;

        /* CK_PKCS5_PBKDF2_SALT_SOURCE_TYPE */
        public const uint CKZ_SALT_SPECIFIED = 0x00000001;

        /* CK_OTP_PARAM_TYPE, extends 'Pkcs11DotNET.Constants.CKF_' */
        public const uint CK_OTP_VALUE = 0;
        /// <summary>
        /// OTP parameter types are enumerated 0 to 7 and overlap numerically with the OTP format
        /// and requirement codes above, so the surrounding structure decides which meaning applies.
        /// </summary>
        public const uint CK_OTP_PIN = 1;
        public const uint CK_OTP_CHALLENGE = 2;
        public const uint CK_OTP_TIME = 3;
        public const uint CK_OTP_COUNTER = 4;
        public const uint CK_OTP_FLAGS = 5;
        public const uint CK_OTP_OUTPUT_LENGTH = 6;
        public const uint CK_OTP_OUTPUT_FORMAT = 7;

        /* CK_OTP_FLAGS, base for 'Pkcs11DotNET.Constants.CK_OTP_PARAM_TYPE' */
        public const uint CKF_NEXT_OTP = 0x00000001;
        /// <summary>
        /// OTP flags are single bits from 0x1 to 0x20 and are ORed together; asking for the next
        /// OTP while leaving out the PIN gives 0x1 | 0x10 = 0x11.
        /// </summary>
        public const uint CKF_EXCLUDE_TIME = 0x00000002;
        public const uint CKF_EXCLUDE_COUNTER = 0x00000004;
        public const uint CKF_EXCLUDE_CHALLENGE = 0x00000008;
        public const uint CKF_EXCLUDE_PIN = 0x00000010;
        public const uint CKF_USER_FRIENDLY_OTP = 0x00000020;
        #region general utilities, toxt representations of constans
        /// <summary>
        /// Turns a return code into its constant name with one switch over every named return code.
        /// A code without a case, such as a vendor-defined one, is formatted as hex between
        /// brackets, so the method never returns null or an empty string.
        /// </summary>
        public static string CKR2txt(uint error)
        {
            // The empty initial value is overwritten on every path, because the switch has a
            // default branch.
            string ckr2txt = "";
            switch (error)
            {
                case CKR_OK:
                    ckr2txt = "CKR_OK";
                    break;
                case CKR_CANCEL:
                    ckr2txt = "CKR_CANCEL";
                    break;
                case CKR_HOST_MEMORY:
                    ckr2txt = "CKR_HOST_MEMORY";
                    break;
                case CKR_SLOT_ID_INVALID:
                    ckr2txt = "CKR_SLOT_ID_INVALID";
                    break;
                case CKR_GENERAL_ERROR:
                    ckr2txt = "CKR_GENERAL_ERROR";
                    break;
                case CKR_FUNCTION_FAILED:
                    ckr2txt = "CKR_FUNCTION_FAILED";
                    break;
                case CKR_ARGUMENTS_BAD:
                    ckr2txt = "CKR_ARGUMENTS_BAD";
                    break;
                case CKR_NO_EVENT:
                    ckr2txt = "CKR_NO_EVENT";
                    break;
                case CKR_NEED_TO_CREATE_THREADS:
                    ckr2txt = "CKR_NEED_TO_CREATE_THREADS";
                    break;
                case CKR_CANT_LOCK:
                    ckr2txt = "CKR_CANT_LOCK";
                    break;
                case CKR_ATTRIBUTE_READ_ONLY:
                    ckr2txt = "CKR_ATTRIBUTE_READ_ONLY";
                    break;
                case CKR_ATTRIBUTE_SENSITIVE:
                    ckr2txt = "CKR_ATTRIBUTE_SENSITIVE";
                    break;
                case CKR_ATTRIBUTE_TYPE_INVALID:
                    ckr2txt = "CKR_ATTRIBUTE_TYPE_INVALID";
                    break;
                case CKR_ATTRIBUTE_VALUE_INVALID:
                    ckr2txt = "CKR_ATTRIBUTE_VALUE_INVALID";
                    break;
                case CKR_DATA_INVALID:
                    ckr2txt = "CKR_DATA_INVALID";
                    break;
                case CKR_DATA_LEN_RANGE:
                    ckr2txt = "CKR_DATA_LEN_RANGE";
                    break;
                case CKR_DEVICE_ERROR:
                    ckr2txt = "CKR_DEVICE_ERROR";
                    break;
                case CKR_DEVICE_MEMORY:
                    ckr2txt = "CKR_DEVICE_MEMORY";
                    break;
                case CKR_DEVICE_REMOVED:
                    ckr2txt = "CKR_DEVICE_REMOVED";
                    break;
                case CKR_ENCRYPTED_DATA_INVALID:
                    ckr2txt = "CKR_ENCRYPTED_DATA_INVALID";
                    break;
                case CKR_ENCRYPTED_DATA_LEN_RANGE:
                    ckr2txt = "CKR_ENCRYPTED_DATA_LEN_RANGE";
                    break;
                case CKR_FUNCTION_CANCELED:
                    ckr2txt = "CKR_FUNCTION_CANCELED";
                    break;
                case CKR_FUNCTION_NOT_PARALLEL:
                    ckr2txt = "CKR_FUNCTION_NOT_PARALLEL";
                    break;
                case CKR_FUNCTION_NOT_SUPPORTED:
                    ckr2txt = "CKR_FUNCTION_NOT_SUPPORTED";
                    break;
                case CKR_KEY_HANDLE_INVALID:
                    ckr2txt = "CKR_KEY_HANDLE_INVALID";
                    break;
                case CKR_KEY_SIZE_RANGE:
                    ckr2txt = "CKR_KEY_SIZE_RANGE";
                    break;
                case CKR_KEY_TYPE_INCONSISTENT:
                    ckr2txt = "CKR_KEY_TYPE_INCONSISTENT";
                    break;
                case CKR_KEY_NOT_NEEDED:
                    ckr2txt = "CKR_KEY_NOT_NEEDED";
                    break;
                case CKR_KEY_CHANGED:
                    ckr2txt = "CKR_KEY_CHANGED";
                    break;
                case CKR_KEY_NEEDED:
                    ckr2txt = "CKR_KEY_NEEDED";
                    break;
                case CKR_KEY_INDIGESTIBLE:
                    ckr2txt = "CKR_KEY_INDIGESTIBLE";
                    break;
                case CKR_KEY_FUNCTION_NOT_PERMITTED:
                    ckr2txt = "CKR_KEY_FUNCTION_NOT_PERMITTED";
                    break;
                case CKR_KEY_NOT_WRAPPABLE:
                    ckr2txt = "CKR_KEY_NOT_WRAPPABLE";
                    break;
                case CKR_KEY_UNEXTRACTABLE:
                    ckr2txt = "CKR_KEY_UNEXTRACTABLE";
                    break;
                case CKR_MECHANISM_INVALID:
                    ckr2txt = "CKR_MECHANISM_INVALID";
                    break;
                case CKR_MECHANISM_PARAM_INVALID:
                    ckr2txt = "CKR_MECHANISM_PARAM_INVALID";
                    break;
                case CKR_OBJECT_HANDLE_INVALID:
                    ckr2txt = "CKR_OBJECT_HANDLE_INVALID";
                    break;
                case CKR_OPERATION_ACTIVE:
                    ckr2txt = "CKR_OPERATION_ACTIVE";
                    break;
                case CKR_OPERATION_NOT_INITIALIZED:
                    ckr2txt = "CKR_OPERATION_NOT_INITIALIZED";
                    break;
                case CKR_PIN_INCORRECT:
                    ckr2txt = "CKR_PIN_INCORRECT";
                    break;
                case CKR_PIN_INVALID:
                    ckr2txt = "CKR_PIN_INVALID";
                    break;
                case CKR_PIN_LEN_RANGE:
                    ckr2txt = "CKR_PIN_LEN_RANGE";
                    break;
                case CKR_PIN_EXPIRED:
                    ckr2txt = "CKR_PIN_EXPIRED";
                    break;
                case CKR_PIN_LOCKED:
                    ckr2txt = "CKR_PIN_LOCKED";
                    break;
                case CKR_SESSION_CLOSED:
                    ckr2txt = "CKR_SESSION_CLOSED";
                    break;
                case CKR_SESSION_COUNT:
                    ckr2txt = "CKR_SESSION_COUNT";
                    break;
                case CKR_SESSION_HANDLE_INVALID:
                    ckr2txt = "CKR_SESSION_HANDLE_INVALID";
                    break;
                case CKR_SESSION_PARALLEL_NOT_SUPPORTED:
                    ckr2txt = "CKR_SESSION_PARALLEL_NOT_SUPPORTED";
                    break;
                case CKR_SESSION_READ_ONLY:
                    ckr2txt = "CKR_SESSION_READ_ONLY";
                    break;
                case CKR_SESSION_EXISTS:
                    ckr2txt = "CKR_SESSION_EXISTS";
                    break;
                case CKR_SESSION_READ_ONLY_EXISTS:
                    ckr2txt = "CKR_SESSION_READ_ONLY_EXISTS";
                    break;
                case CKR_SESSION_READ_WRITE_SO_EXISTS:
                    ckr2txt = "CKR_SESSION_READ_WRITE_SO_EXISTS";
                    break;
                case CKR_SIGNATURE_INVALID:
                    ckr2txt = "CKR_SIGNATURE_INVALID";
                    break;
                case CKR_SIGNATURE_LEN_RANGE:
                    ckr2txt = "CKR_SIGNATURE_LEN_RANGE";
                    break;
                case CKR_TEMPLATE_INCOMPLETE:
                    ckr2txt = "CKR_TEMPLATE_INCOMPLETE";
                    break;
                case CKR_TEMPLATE_INCONSISTENT:
                    ckr2txt = "CKR_TEMPLATE_INCONSISTENT";
                    break;
                case CKR_TOKEN_NOT_PRESENT:
                    ckr2txt = "CKR_TOKEN_NOT_PRESENT";
                    break;
                case CKR_TOKEN_NOT_RECOGNIZED:
                    ckr2txt = "CKR_TOKEN_NOT_RECOGNIZED";
                    break;
                case CKR_TOKEN_WRITE_PROTECTED:
                    ckr2txt = "CKR_TOKEN_WRITE_PROTECTED";
                    break;
                case CKR_UNWRAPPING_KEY_HANDLE_INVALID:
                    ckr2txt = "CKR_UNWRAPPING_KEY_HANDLE_INVALID";
                    break;
                case CKR_UNWRAPPING_KEY_SIZE_RANGE:
                    ckr2txt = "CKR_UNWRAPPING_KEY_SIZE_RANGE";
                    break;
                case CKR_UNWRAPPING_KEY_TYPE_INCONSISTENT:
                    ckr2txt = "CKR_UNWRAPPING_KEY_TYPE_INCONSISTENT";
                    break;
                case CKR_USER_ALREADY_LOGGED_IN:
                    ckr2txt = "CKR_USER_ALREADY_LOGGED_IN";
                    break;
                case CKR_USER_NOT_LOGGED_IN:
                    ckr2txt = "CKR_USER_NOT_LOGGED_IN";
                    break;
                case CKR_USER_PIN_NOT_INITIALIZED:
                    ckr2txt = "CKR_USER_PIN_NOT_INITIALIZED";
                    break;
                case CKR_USER_TYPE_INVALID:
                    ckr2txt = "CKR_USER_TYPE_INVALID";
                    break;
                case CKR_USER_ANOTHER_ALREADY_LOGGED_IN:
                    ckr2txt = "CKR_USER_ANOTHER_ALREADY_LOGGED_IN";
                    break;
                case CKR_USER_TOO_MANY_TYPES:
                    ckr2txt = "CKR_USER_TOO_MANY_TYPES";
                    break;
                case CKR_WRAPPED_KEY_INVALID:
                    ckr2txt = "CKR_WRAPPED_KEY_INVALID";
                    break;
                case CKR_WRAPPED_KEY_LEN_RANGE:
                    ckr2txt = "CKR_WRAPPED_KEY_LEN_RANGE";
                    break;
                case CKR_WRAPPING_KEY_HANDLE_INVALID:
                    ckr2txt = "CKR_WRAPPING_KEY_HANDLE_INVALID";
                    break;
                case CKR_WRAPPING_KEY_SIZE_RANGE:
                    ckr2txt = "CKR_WRAPPING_KEY_SIZE_RANGE";
                    break;
                case CKR_WRAPPING_KEY_TYPE_INCONSISTENT:
                    ckr2txt = "CKR_WRAPPING_KEY_TYPE_INCONSISTENT";
                    break;
                case CKR_RANDOM_SEED_NOT_SUPPORTED:
                    ckr2txt = "CKR_RANDOM_SEED_NOT_SUPPORTED";
                    break;
                case CKR_RANDOM_NO_RNG:
                    ckr2txt = "CKR_RANDOM_NO_RNG";
                    break;
                case CKR_DOMAIN_PARAMS_INVALID:
                    ckr2txt = "CKR_DOMAIN_PARAMS_INVALID";
                    break;
                case CKR_BUFFER_TOO_SMALL:
                    ckr2txt = "CKR_BUFFER_TOO_SMALL";
                    break;
                case CKR_SAVED_STATE_INVALID:
                    ckr2txt = "CKR_SAVED_STATE_INVALID";
                    break;
                case CKR_INFORMATION_SENSITIVE:
                    ckr2txt = "CKR_INFORMATION_SENSITIVE";
                    break;
                case CKR_STATE_UNSAVEABLE:
                    ckr2txt = "CKR_STATE_UNSAVEABLE";
                    break;
                case CKR_CRYPTOKI_NOT_INITIALIZED:
                    ckr2txt = "CKR_CRYPTOKI_NOT_INITIALIZED";
                    break;
                case CKR_CRYPTOKI_ALREADY_INITIALIZED:
                    ckr2txt = "CKR_CRYPTOKI_ALREADY_INITIALIZED";
                    break;
                case CKR_MUTEX_BAD:
                    ckr2txt = "CKR_MUTEX_BAD";
                    break;
                case CKR_MUTEX_NOT_LOCKED:
                    ckr2txt = "CKR_MUTEX_NOT_LOCKED";
                    break;

                // The OTP, rejection, curve and authentication-mode cases are grouped after the
                // main list rather than by value. Case order has no effect, since C# requires each
                // case label to be distinct and picks the one that matches.
                case CKR_NEW_PIN_MODE:
                    ckr2txt = "CKR_NEW_PIN_MODE";
                    break;
                case CKR_NEXT_OTP:
                    ckr2txt = "CKR_NEXT_OTP";
                    break;

                case CKR_FUNCTION_REJECTED:
                    ckr2txt = "CKR_FUNCTION_REJECTED";
                    break;

                case CKR_CURVE_NOT_SUPPORTED:
                    ckr2txt = "CKR_CURVE_NOT_SUPPORTED";
                    break;

                case CKR_SAM_NOT_FOUND:
                    ckr2txt = "CKR_SAM_NOT_FOUND";
                    break;
                case CKR_AUTHENTICATION_MODE_INSUFFICIENT:
                    ckr2txt = "CKR_AUTHENTICATION_MODE_INSUFFICIENT";
                    break;
                case CKR_AUTHENTICATION_MODE_LOCKED:
                    ckr2txt = "CKR_AUTHENTICATION_MODE_LOCKED";
                    break;

                default:
                    // ToString("X") writes uppercase hex without a 0x prefix or leading zeros, so
                    // 0x4 gives "unknown error [4H]" and 0x80000001 gives "unknown error
                    // [80000001H]".
                    ckr2txt = "unknown error [" + error.ToString("X") + "H]";
                    break;
            }
            // The result is always one of the fixed names or the bracketed hex text built above.
            return ckr2txt;
        }

        /// <summary>
        /// Turns an attribute type into its constant name by switching over the named attributes.
        /// Unmatched values take one of two texts: values above CKA_VENDOR_DEFINED are shown as an
        /// offset from that base, anything else as hex.
        /// </summary>
        public static string CKA2txt(uint attr)
        {
            string cka2txt = "";
            switch (attr)
            {
                case CKA_CLASS:
                    cka2txt = "CKA_CLASS";
                    break;
                case CKA_TOKEN:
                    cka2txt = "CKA_TOKEN";
                    break;
                case CKA_PRIVATE:
                    cka2txt = "CKA_PRIVATE";
                    break;
                case CKA_LABEL:
                    cka2txt = "CKA_LABEL";
                    break;
                case CKA_APPLICATION:
                    cka2txt = "CKA_APPLICATION";
                    break;
                case CKA_VALUE:
                    cka2txt = "CKA_VALUE";
                    break;
                case CKA_OBJECT_ID:
                    cka2txt = "CKA_OBJECT_ID";
                    break;

                case CKA_CERTIFICATE_TYPE:
                    cka2txt = "CKA_CERTIFICATE_TYPE";
                    break;
                case CKA_ISSUER:
                    cka2txt = "CKA_ISSUER";
                    break;
                case CKA_SERIAL_NUMBER:
                    cka2txt = "CKA_SERIAL_NUMBER";
                    break;
                case CKA_AC_ISSUER:
                    cka2txt = "CKA_AC_ISSUER";
                    break;
                case CKA_OWNER:
                    cka2txt = "CKA_OWNER";
                    break;
                case CKA_ATTR_TYPES:
                    cka2txt = "CKA_ATTR_TYPES";
                    break;
                case CKA_TRUSTED:
                    cka2txt = "CKA_TRUSTED";
                    break;
                case CKA_CERTIFICATE_CATEGORY:
                    cka2txt = "CKA_CERTIFICATE_CATEGORY";
                    break;
                case CKA_JAVA_MIDP_SECURITY_DOMAIN:
                    cka2txt = "CKA_JAVA_MIDP_SECURITY_DOMAIN";
                    break;
                case CKA_URL:
                    cka2txt = "CKA_URL";
                    break;
                case CKA_HASH_OF_SUBJECT_PUBLIC_KEY:
                    cka2txt = "CKA_HASH_OF_SUBJECT_PUBLIC_KEY";
                    break;
                case CKA_HASH_OF_ISSUER_PUBLIC_KEY:
                    cka2txt = "CKA_HASH_OF_ISSUER_PUBLIC_KEY";
                    break;
                case CKA_CHECK_VALUE:
                    cka2txt = "CKA_CHECK_VALUE";
                    break;

                case CKA_KEY_TYPE:
                    cka2txt = "CKA_KEY_TYPE";
                    break;
                case CKA_SUBJECT:
                    cka2txt = "CKA_SUBJECT";
                    break;
                case CKA_ID:
                    cka2txt = "CKA_ID";
                    break;
                case CKA_SENSITIVE:
                    cka2txt = "CKA_SENSITIVE";
                    break;
                case CKA_ENCRYPT:
                    cka2txt = "CKA_ENCRYPT";
                    break;
                case CKA_DECRYPT:
                    cka2txt = "CKA_DECRYPT";
                    break;
                case CKA_WRAP:
                    cka2txt = "CKA_WRAP";
                    break;
                case CKA_UNWRAP:
                    cka2txt = "CKA_UNWRAP";
                    break;
                case CKA_SIGN:
                    cka2txt = "CKA_SIGN";
                    break;
                case CKA_SIGN_RECOVER:
                    cka2txt = "CKA_SIGN_RECOVER";
                    break;
                case CKA_VERIFY:
                    cka2txt = "CKA_VERIFY";
                    break;
                case CKA_VERIFY_RECOVER:
                    cka2txt = "CKA_VERIFY_RECOVER";
                    break;
                case CKA_DERIVE:
                    cka2txt = "CKA_DERIVE";
                    break;

                case CKA_START_DATE:
                    cka2txt = "CKA_START_DATE";
                    break;
                case CKA_END_DATE:
                    cka2txt = "CKA_END_DATE";
                    break;
                case CKA_MODULUS:
                    cka2txt = "CKA_MODULUS";
                    break;
                case CKA_MODULUS_BITS:
                    cka2txt = "CKA_MODULUS_BITS";
                    break;
                case CKA_PUBLIC_EXPONENT:
                    cka2txt = "CKA_PUBLIC_EXPONENT";
                    break;
                case CKA_PRIVATE_EXPONENT:
                    cka2txt = "CKA_PRIVATE_EXPONENT";
                    break;
                case CKA_PRIME_1:
                    cka2txt = "CKA_PRIME_1";
                    break;
                case CKA_PRIME_2:
                    cka2txt = "CKA_PRIME_2";
                    break;
                case CKA_EXPONENT_1:
                    cka2txt = "CKA_EXPONENT_1";
                    break;
                case CKA_EXPONENT_2:
                    cka2txt = "CKA_EXPONENT_2";
                    break;
                case CKA_COEFFICIENT:
                    cka2txt = "CKA_COEFFICIENT";
                    break;
                case CKA_PUBLIC_KEY_INFO:
                    cka2txt = "CKA_PUBLIC_KEY_INFO";
                    break;
                case CKA_PRIME:
                    cka2txt = "CKA_PRIME";
                    break;
                case CKA_SUBPRIME:
                    cka2txt = "CKA_SUBPRIME";
                    break;

                case CKA_BASE:
                    cka2txt = "CKA_BASE";
                    break;

                case CKA_PRIME_BITS:
                    cka2txt = "CKA_PRIME_BITS";
                    break;

                // Only one of the two names for 0x134 can appear here as a case label, so the
                // value always prints as "CKA_SUB_PRIME_BITS".
                case CKA_SUB_PRIME_BITS:
                    cka2txt = "CKA_SUB_PRIME_BITS";
                    break;
                case CKA_VALUE_BITS:
                    cka2txt = "CKA_VALUE_BITS";
                    break;
                case CKA_VALUE_LEN:
                    cka2txt = "CKA_VALUE_LEN";
                    break;
                case CKA_EXTRACTABLE:
                    cka2txt = "CKA_EXTRACTABLE";
                    break;
                case CKA_LOCAL:
                    cka2txt = "CKA_LOCAL";
                    break;
                case CKA_NEVER_EXTRACTABLE:
                    cka2txt = "CKA_NEVER_EXTRACTABLE";
                    break;
                case CKA_ALWAYS_SENSITIVE:
                    cka2txt = "CKA_ALWAYS_SENSITIVE";
                    break;
                case CKA_KEY_GEN_MECHANISM:
                    cka2txt = "CKA_KEY_GEN_MECHANISM";
                    break;

                case CKA_MODIFIABLE:
                    cka2txt = "CKA_MODIFIABLE";
                    break;

                case CKA_COPYABLE:
                    cka2txt = "CKA_COPYABLE";
                    break;
                case CKA_DESTROYABLE:
                    cka2txt = "CKA_DESTROYABLE";
                    break;

                case CKA_EC_PARAMS:
                    cka2txt = "CKA_EC_PARAMS";
                    break;
                case CKA_EC_POINT:
                    cka2txt = "CKA_EC_POINT";
                    break;

                case CKA_SECONDARY_AUTH:
                    cka2txt = "CKA_SECONDARY_AUTH";
                    break;
                case CKA_AUTH_PIN_FLAGS:
                    cka2txt = "CKA_AUTH_PIN_FLAGS";
                    break;
                case CKA_ALWAYS_AUTHENTICATE:
                    cka2txt = "CKA_ALWAYS_AUTHENTICATE";
                    break;

                case CKA_WRAP_WITH_TRUSTED:
                    cka2txt = "CKA_WRAP_WITH_TRUSTED";
                    break;
                // The array attributes are matched by their full values (0x40000211, 0x40000212
                // and, below, 0x40000600), not by testing the CKF_ARRAY_ATTRIBUTE bit. Any other
                // value with that bit set therefore reaches the default branch.
                case CKA_WRAP_TEMPLATE:
                    cka2txt = "CKA_WRAP_TEMPLATE";
                    break;
                case CKA_UNWRAP_TEMPLATE:
                    cka2txt = "CKA_UNWRAP_TEMPLATE";
                    break;

                case CKA_OTP_FORMAT:
                    cka2txt = "CKA_OTP_FORMAT";
                    break;
                case CKA_OTP_LENGTH:
                    cka2txt = "CKA_OTP_LENGTH";
                    break;
                case CKA_OTP_TIME_INTERVAL:
                    cka2txt = "CKA_OTP_TIME_INTERVAL";
                    break;
                case CKA_OTP_USER_FRIENDLY_MODE:
                    cka2txt = "CKA_OTP_USER_FRIENDLY_MODE";
                    break;
                case CKA_OTP_CHALLENGE_REQUIREMENT:
                    cka2txt = "CKA_OTP_CHALLENGE_REQUIREMENT";
                    break;
                case CKA_OTP_TIME_REQUIREMENT:
                    cka2txt = "CKA_OTP_TIME_REQUIREMENT";
                    break;
                case CKA_OTP_COUNTER_REQUIREMENT:
                    cka2txt = "CKA_OTP_COUNTER_REQUIREMENT";
                    break;
                case CKA_OTP_PIN_REQUIREMENT:
                    cka2txt = "CKA_OTP_PIN_REQUIREMENT";
                    break;

                case CKA_OTP_COUNTER:
                    cka2txt = "CKA_OTP_COUNTER";
                    break;
                case CKA_OTP_TIME:
                    cka2txt = "CKA_OTP_TIME";
                    break;

                case CKA_OTP_USER_IDENTIFIER:
                    cka2txt = "CKA_OTP_USER_IDENTIFIER";
                    break;
                case CKA_OTP_SERVICE_IDENTIFIER:
                    cka2txt = "CKA_OTP_SERVICE_IDENTIFIER";
                    break;
                case CKA_OTP_SERVICE_LOGO:
                    cka2txt = "CKA_OTP_SERVICE_LOGO";
                    break;
                case CKA_OTP_SERVICE_LOGO_TYPE:
                    cka2txt = "CKA_OTP_SERVICE_LOGO_TYPE";
                    break;

                case CKA_HW_FEATURE_TYPE:
                    cka2txt = "CKA_HW_FEATURE_TYPE";
                    break;
                case CKA_RESET_ON_INIT:
                    cka2txt = "CKA_RESET_ON_INIT";
                    break;
                case CKA_HAS_RESET:
                    cka2txt = "CKA_HAS_RESET";
                    break;

                case CKA_PIXEL_X:
                    cka2txt = "CKA_PIXEL_X";
                    break;
                case CKA_PIXEL_Y:
                    cka2txt = "CKA_PIXEL_Y";
                    break;
                case CKA_RESOLUTION:
                    cka2txt = "CKA_RESOLUTION";
                    break;
                case CKA_CHAR_ROWS:
                    cka2txt = "CKA_CHAR_ROWS";
                    break;
                case CKA_CHAR_COLUMNS:
                    cka2txt = "CKA_CHAR_COLUMNS";
                    break;
                case CKA_COLOR:
                    cka2txt = "CKA_COLOR";
                    break;
                case CKA_BITS_PER_PIXEL:
                    cka2txt = "CKA_BITS_PER_PIXEL";
                    break;

                case CKA_CHAR_SETS:
                    cka2txt = "CKA_CHAR_SETS";
                    break;
                case CKA_ENCODING_METHODS:
                    cka2txt = "CKA_ENCODING_METHODS";
                    break;
                case CKA_MIME_TYPES:
                    cka2txt = "CKA_MIME_TYPES";
                    break;

                case CKA_MECHANISM_TYPE:
                    cka2txt = "CKA_MECHANISM_TYPE";
                    break;
                case CKA_REQUIRED_CMS_ATTRIBUTES:
                    cka2txt = "CKA_REQUIRED_CMS_ATTRIBUTES";
                    break;
                case CKA_DEFAULT_CMS_ATTRIBUTES:
                    cka2txt = "CKA_DEFAULT_CMS_ATTRIBUTES";
                    break;
                case CKA_SUPPORTED_CMS_ATTRIBUTES:
                    cka2txt = "CKA_SUPPORTED_CMS_ATTRIBUTES";
                    break;
                case CKA_ALLOWED_MECHANISMS:
                    cka2txt = "CKA_ALLOWED_MECHANISMS";
                    break;

                default:
                    // Strict comparison: 0x80000001 takes this branch and gives
                    // "CKA_VENDOR_DEFINED+1". Any value not above the base continues to the hex
                    // text.
                    if (attr > CKA_VENDOR_DEFINED)
                    {
                        // The uint subtraction cannot go negative here because the value was just
                        // shown to be greater than the base; 0x8000000A yields offset 10, printed
                        // in decimal as "CKA_VENDOR_DEFINED+10".
                        cka2txt = "CKA_VENDOR_DEFINED+" + (attr - CKA_VENDOR_DEFINED);
                    }
                    else
                    {
                        // Values below the vendor range with no case of their own print in hex,
                        // for example 0x4 as "unknown attribute [4H]".
                        cka2txt = "unknown attribute [" + attr.ToString("X") + "H]";
                    }
                    break;
            }
            return cka2txt;
        }

        /// <summary>
        /// Parses an attribute name back into its number by comparing the input against each known
        /// name in turn and returning at the first match. No match gives
        /// CK_UNAVAILABLE_INFORMATION. Names compare whole, so "CKA_PRIME" cannot match
        /// "CKA_PRIME_BITS" however the checks are ordered. Each call may run up to about a hundred
        /// comparisons.
        /// </summary>
        public static uint txt2CKA(string cka)
        {
            // The third argument true makes String.Compare ignore case using the current culture,
            // so "cka_class" and "CKA_Class" both return 0. A null input compares unequal to every
            // name and ends at the final return.
            if (String.Compare(cka, "CKA_CLASS", true) == 0) return CKA_CLASS;
            if (String.Compare(cka, "CKA_TOKEN", true) == 0) return CKA_TOKEN;
            if (String.Compare(cka, "CKA_PRIVATE", true) == 0) return CKA_PRIVATE;
            if (String.Compare(cka, "CKA_LABEL", true) == 0) return CKA_LABEL;
            if (String.Compare(cka, "CKA_APPLICATION", true) == 0) return CKA_APPLICATION;
            if (String.Compare(cka, "CKA_VALUE", true) == 0) return CKA_VALUE;
            if (String.Compare(cka, "CKA_OBJECT_ID", true) == 0) return CKA_OBJECT_ID;

            if (String.Compare(cka, "CKA_CERTIFICATE_TYPE", true) == 0) return CKA_CERTIFICATE_TYPE;
            if (String.Compare(cka, "CKA_ISSUER", true) == 0) return CKA_ISSUER;
            if (String.Compare(cka, "CKA_SERIAL_NUMBER", true) == 0) return CKA_SERIAL_NUMBER;
            if (String.Compare(cka, "CKA_AC_ISSUER", true) == 0) return CKA_AC_ISSUER;
            if (String.Compare(cka, "CKA_OWNER", true) == 0) return CKA_OWNER;
            if (String.Compare(cka, "CKA_ATTR_TYPES", true) == 0) return CKA_ATTR_TYPES;
            if (String.Compare(cka, "CKA_TRUSTED", true) == 0) return CKA_TRUSTED;
            if (String.Compare(cka, "CKA_CERTIFICATE_CATEGORY", true) == 0) return CKA_CERTIFICATE_CATEGORY;
            if (String.Compare(cka, "CKA_JAVA_MIDP_SECURITY_DOMAIN", true) == 0) return CKA_JAVA_MIDP_SECURITY_DOMAIN;
            if (String.Compare(cka, "CKA_URL", true) == 0) return CKA_URL;
            if (String.Compare(cka, "CKA_HASH_OF_SUBJECT_PUBLIC_KEY", true) == 0) return CKA_HASH_OF_SUBJECT_PUBLIC_KEY;
            if (String.Compare(cka, "CKA_HASH_OF_ISSUER_PUBLIC_KEY", true) == 0) return CKA_HASH_OF_ISSUER_PUBLIC_KEY;
            if (String.Compare(cka, "CKA_CHECK_VALUE", true) == 0) return CKA_CHECK_VALUE;

            if (String.Compare(cka, "CKA_KEY_TYPE", true) == 0) return CKA_KEY_TYPE;
            if (String.Compare(cka, "CKA_SUBJECT", true) == 0) return CKA_SUBJECT;
            if (String.Compare(cka, "CKA_ID", true) == 0) return CKA_ID;
            if (String.Compare(cka, "CKA_SENSITIVE", true) == 0) return CKA_SENSITIVE;
            if (String.Compare(cka, "CKA_ENCRYPT", true) == 0) return CKA_ENCRYPT;
            if (String.Compare(cka, "CKA_DECRYPT", true) == 0) return CKA_DECRYPT;
            if (String.Compare(cka, "CKA_WRAP", true) == 0) return CKA_WRAP;
            if (String.Compare(cka, "CKA_UNWRAP", true) == 0) return CKA_UNWRAP;
            if (String.Compare(cka, "CKA_SIGN", true) == 0) return CKA_SIGN;
            if (String.Compare(cka, "CKA_SIGN_RECOVER", true) == 0) return CKA_SIGN_RECOVER;
            if (String.Compare(cka, "CKA_VERIFY", true) == 0) return CKA_VERIFY;
            if (String.Compare(cka, "CKA_VERIFY_RECOVER", true) == 0) return CKA_VERIFY_RECOVER;
            if (String.Compare(cka, "CKA_DERIVE", true) == 0) return CKA_DERIVE;

            if (String.Compare(cka, "CKA_START_DATE", true) == 0) return CKA_START_DATE;
            if (String.Compare(cka, "CKA_END_DATE", true) == 0) return CKA_END_DATE;
            if (String.Compare(cka, "CKA_MODULUS", true) == 0) return CKA_MODULUS;
            if (String.Compare(cka, "CKA_MODULUS_BITS", true) == 0) return CKA_MODULUS_BITS;
            if (String.Compare(cka, "CKA_PUBLIC_EXPONENT", true) == 0) return CKA_PUBLIC_EXPONENT;
            if (String.Compare(cka, "CKA_PRIVATE_EXPONENT", true) == 0) return CKA_PRIVATE_EXPONENT;
            if (String.Compare(cka, "CKA_PRIME_1", true) == 0) return CKA_PRIME_1;
            if (String.Compare(cka, "CKA_PRIME_2", true) == 0) return CKA_PRIME_2;
            if (String.Compare(cka, "CKA_EXPONENT_1", true) == 0) return CKA_EXPONENT_1;
            if (String.Compare(cka, "CKA_EXPONENT_2", true) == 0) return CKA_EXPONENT_2;
            if (String.Compare(cka, "CKA_COEFFICIENT", true) == 0) return CKA_COEFFICIENT;
            if (String.Compare(cka, "CKA_PUBLIC_KEY_INFO", true) == 0) return CKA_PUBLIC_KEY_INFO;
            if (String.Compare(cka, "CKA_PRIME", true) == 0) return CKA_PRIME;
            if (String.Compare(cka, "CKA_SUBPRIME", true) == 0) return CKA_SUBPRIME;
            if (String.Compare(cka, "CKA_BASE", true) == 0) return CKA_BASE;

            if (String.Compare(cka, "CKA_PRIME_BITS", true) == 0) return CKA_PRIME_BITS;
            // Only this spelling is recognised for 0x134, which matches the text CKA2txt produces
            // for that value.
            if (String.Compare(cka, "CKA_SUB_PRIME_BITS", true) == 0) return CKA_SUB_PRIME_BITS;
            if (String.Compare(cka, "CKA_VALUE_BITS", true) == 0) return CKA_VALUE_BITS;
            if (String.Compare(cka, "CKA_VALUE_LEN", true) == 0) return CKA_VALUE_LEN;
            if (String.Compare(cka, "CKA_EXTRACTABLE", true) == 0) return CKA_EXTRACTABLE;
            if (String.Compare(cka, "CKA_LOCAL", true) == 0) return CKA_LOCAL;
            if (String.Compare(cka, "CKA_NEVER_EXTRACTABLE", true) == 0) return CKA_NEVER_EXTRACTABLE;
            if (String.Compare(cka, "CKA_ALWAYS_SENSITIVE", true) == 0) return CKA_ALWAYS_SENSITIVE;
            if (String.Compare(cka, "CKA_KEY_GEN_MECHANISM", true) == 0) return CKA_KEY_GEN_MECHANISM;

            if (String.Compare(cka, "CKA_MODIFIABLE", true) == 0) return CKA_MODIFIABLE;

            if (String.Compare(cka, "CKA_COPYABLE", true) == 0) return CKA_COPYABLE;
            if (String.Compare(cka, "CKA_DESTROYABLE", true) == 0) return CKA_DESTROYABLE;

            if (String.Compare(cka, "CKA_EC_PARAMS", true) == 0) return CKA_EC_PARAMS;
            if (String.Compare(cka, "CKA_EC_POINT", true) == 0) return CKA_EC_POINT;

            if (String.Compare(cka, "CKA_SECONDARY_AUTH", true) == 0) return CKA_SECONDARY_AUTH;
            if (String.Compare(cka, "CKA_AUTH_PIN_FLAGS", true) == 0) return CKA_AUTH_PIN_FLAGS;
            if (String.Compare(cka, "CKA_ALWAYS_AUTHENTICATE", true) == 0) return CKA_ALWAYS_AUTHENTICATE;

            if (String.Compare(cka, "CKA_WRAP_WITH_TRUSTED", true) == 0) return CKA_WRAP_WITH_TRUSTED;
            if (String.Compare(cka, "CKA_WRAP_TEMPLATE", true) == 0) return CKA_WRAP_TEMPLATE;
            if (String.Compare(cka, "CKA_UNWRAP_TEMPLATE", true) == 0) return CKA_UNWRAP_TEMPLATE;

            if (String.Compare(cka, "CKA_OTP_FORMAT", true) == 0) return CKA_OTP_FORMAT;
            if (String.Compare(cka, "CKA_OTP_LENGTH", true) == 0) return CKA_OTP_LENGTH;
            if (String.Compare(cka, "CKA_OTP_TIME_INTERVAL", true) == 0) return CKA_OTP_TIME_INTERVAL;
            if (String.Compare(cka, "CKA_OTP_USER_FRIENDLY_MODE", true) == 0) return CKA_OTP_USER_FRIENDLY_MODE;
            if (String.Compare(cka, "CKA_OTP_CHALLENGE_REQUIREMENT", true) == 0) return CKA_OTP_CHALLENGE_REQUIREMENT;
            if (String.Compare(cka, "CKA_OTP_TIME_REQUIREMENT", true) == 0) return CKA_OTP_TIME_REQUIREMENT;
            if (String.Compare(cka, "CKA_OTP_COUNTER_REQUIREMENT", true) == 0) return CKA_OTP_COUNTER_REQUIREMENT;
            if (String.Compare(cka, "CKA_OTP_PIN_REQUIREMENT", true) == 0) return CKA_OTP_PIN_REQUIREMENT;

            if (String.Compare(cka, "CKA_OTP_COUNTER", true) == 0) return CKA_OTP_COUNTER;
            if (String.Compare(cka, "CKA_OTP_TIME", true) == 0) return CKA_OTP_TIME;

            if (String.Compare(cka, "CKA_OTP_USER_IDENTIFIER", true) == 0) return CKA_OTP_USER_IDENTIFIER;
            if (String.Compare(cka, "CKA_OTP_SERVICE_IDENTIFIER", true) == 0) return CKA_OTP_SERVICE_IDENTIFIER;
            if (String.Compare(cka, "CKA_OTP_SERVICE_LOGO", true) == 0) return CKA_OTP_SERVICE_LOGO;
            if (String.Compare(cka, "CKA_OTP_SERVICE_LOGO_TYPE", true) == 0) return CKA_OTP_SERVICE_LOGO_TYPE;

            if (String.Compare(cka, "CKA_HW_FEATURE_TYPE", true) == 0) return CKA_HW_FEATURE_TYPE;
            if (String.Compare(cka, "CKA_RESET_ON_INIT", true) == 0) return CKA_RESET_ON_INIT;
            if (String.Compare(cka, "CKA_HAS_RESET", true) == 0) return CKA_HAS_RESET;

            if (String.Compare(cka, "CKA_PIXEL_X", true) == 0) return CKA_PIXEL_X;
            if (String.Compare(cka, "CKA_PIXEL_Y", true) == 0) return CKA_PIXEL_Y;
            if (String.Compare(cka, "CKA_RESOLUTION", true) == 0) return CKA_RESOLUTION;
            if (String.Compare(cka, "CKA_CHAR_ROWS", true) == 0) return CKA_CHAR_ROWS;
            if (String.Compare(cka, "CKA_CHAR_COLUMNS", true) == 0) return CKA_CHAR_COLUMNS;
            if (String.Compare(cka, "CKA_COLOR", true) == 0) return CKA_COLOR;
            if (String.Compare(cka, "CKA_BITS_PER_PIXEL", true) == 0) return CKA_BITS_PER_PIXEL;

            if (String.Compare(cka, "CKA_CHAR_SETS", true) == 0) return CKA_CHAR_SETS;
            if (String.Compare(cka, "CKA_ENCODING_METHODS", true) == 0) return CKA_ENCODING_METHODS;
            if (String.Compare(cka, "CKA_MIME_TYPES", true) == 0) return CKA_MIME_TYPES;

            if (String.Compare(cka, "CKA_MECHANISM_TYPE", true) == 0) return CKA_MECHANISM_TYPE;
            if (String.Compare(cka, "CKA_REQUIRED_CMS_ATTRIBUTES", true) == 0) return CKA_REQUIRED_CMS_ATTRIBUTES;
            if (String.Compare(cka, "CKA_DEFAULT_CMS_ATTRIBUTES", true) == 0) return CKA_DEFAULT_CMS_ATTRIBUTES;
            if (String.Compare(cka, "CKA_SUPPORTED_CMS_ATTRIBUTES", true) == 0) return CKA_SUPPORTED_CMS_ATTRIBUTES;
            if (String.Compare(cka, "CKA_ALLOWED_MECHANISMS", true) == 0) return CKA_ALLOWED_MECHANISMS;

            // The only vendor-defined name understood. Its text is exactly what CKA2txt prints for
            // 0x80000001, so that value converts in both directions.
            if (String.Compare(cka, "CKA_VENDOR_DEFINED+1", true) == 0) return CKA_VENDOR_DEFINED_1;
            // Reached for null, empty or unrecognised input; callers must compare the result
            // against CK_UNAVAILABLE_INFORMATION before using it as an attribute type.
            return CK_UNAVAILABLE_INFORMATION;
        }

        /// <summary>
        /// Turns an object class into its constant name. The nine standard classes 0 to 8 have
        /// cases, and every other value, the vendor base included, goes to the hex text.
        /// </summary>
        public static string CKO2txt(uint objType)
        {
            string cko2txt = "";
            switch (objType)
            {
                case CKO_DATA:
                    cko2txt = "CKO_DATA";
                    break;
                case CKO_CERTIFICATE:
                    cko2txt = "CKO_CERTIFICATE";
                    break;
                case CKO_PUBLIC_KEY:
                    cko2txt = "CKO_PUBLIC_KEY";
                    break;
                case CKO_PRIVATE_KEY:
                    cko2txt = "CKO_PRIVATE_KEY";
                    break;
                case CKO_SECRET_KEY:
                    cko2txt = "CKO_SECRET_KEY";
                    break;
                case CKO_HW_FEATURE:
                    cko2txt = "CKO_HW_FEATURE";
                    break;
                case CKO_DOMAIN_PARAMETERS:
                    cko2txt = "CKO_DOMAIN_PARAMETERS";
                    break;
                case CKO_MECHANISM:
                    cko2txt = "CKO_MECHANISM";
                    break;
                case CKO_OTP_KEY:
                    cko2txt = "CKO_OTP_KEY";
                    break;
                default:
                    // For example, 0x80000000 gives "unknown object type [80000000H]".
                    cko2txt = "unknown object type [" + objType.ToString("X") + "H]";
                    break;
            }
            return cko2txt;
        }

        /// <summary>
        /// Turns a certificate type into its constant name. Only the three standard types have
        /// cases; other values are shown in hex inside the message text as it stands.
        /// </summary>
        public static string CKCertificateType2txt(uint certType)
        {
            string ckc2txt = "";
            switch (certType)
            {
                case CKC_X_509:
                    ckc2txt = "CKC_X_509";
                    break;
                case CKC_X_509_ATTR_CERT:
                    ckc2txt = "CKC_X_509_ATTR_CERT";
                    break;
                case CKC_WTLS:
                    ckc2txt = "CKC_WTLS";
                    break;
                default:
                    // For example, 0x5 gives "unknown certyficate type [5H]".
                    ckc2txt = "unknown certyficate type [" + certType.ToString("X") + "H]";
                    break;
            }
            return ckc2txt;
        }

        /// <summary>
        /// Turns a key type into its constant name. Where two constants share a value, only one can
        /// be a case label, so 3 prints as "CKK_EC" and 0x18 as "CKK_CAST128". There is no vendor
        /// branch.
        /// </summary>
        public static string CKK2txt(uint keyType)
        {
            string ckk2txt = "";
            switch (keyType)
            {
                case CKK_RSA:
                    ckk2txt = "CKK_RSA";
                    break;
                case CKK_DSA:
                    ckk2txt = "CKK_DSA";
                    break;
                case CKK_DH:
                    ckk2txt = "CKK_DH";
                    break;
                // Also reached for CKK_ECDSA, since both constants equal 3.
                case CKK_EC:
                    ckk2txt = "CKK_EC";
                    break;
                case CKK_X9_42_DH:
                    ckk2txt = "CKK_X9_42_DH";
                    break;
                case CKK_KEA:
                    ckk2txt = "CKK_KEA";
                    break;

                case CKK_GENERIC_SECRET:
                    ckk2txt = "CKK_GENERIC_SECRET";
                    break;
                case CKK_RC2:
                    ckk2txt = "CKK_RC2";
                    break;
                case CKK_RC4:
                    ckk2txt = "CKK_RC4";
                    break;
                case CKK_DES:
                    ckk2txt = "CKK_DES";
                    break;
                case CKK_DES2:
                    ckk2txt = "CKK_DES2";
                    break;
                case CKK_DES3:
                    ckk2txt = "CKK_DES3";
                    break;
                case CKK_CAST:
                    ckk2txt = "CKK_CAST";
                    break;
                case CKK_CAST3:
                    ckk2txt = "CKK_CAST3";
                    break;
                // Also reached for CKK_CAST5, since both constants equal 0x18.
                case CKK_CAST128:
                    ckk2txt = "CKK_CAST128";
                    break;
                case CKK_RC5:
                    ckk2txt = "CKK_RC5";
                    break;
                case CKK_IDEA:
                    ckk2txt = "CKK_IDEA";
                    break;
                case CKK_SKIPJACK:
                    ckk2txt = "CKK_SKIPJACK";
                    break;
                case CKK_BATON:
                    ckk2txt = "CKK_BATON";
                    break;
                case CKK_JUNIPER:
                    ckk2txt = "CKK_JUNIPER";
                    break;
                case CKK_CDMF:
                    ckk2txt = "CKK_CDMF";
                    break;
                case CKK_AES:
                    ckk2txt = "CKK_AES";
                    break;
                case CKK_BLOWFISH:
                    ckk2txt = "CKK_BLOWFISH";
                    break;
                case CKK_TWOFISH:
                    ckk2txt = "CKK_TWOFISH";
                    break;
                case CKK_SECURID:
                    ckk2txt = "CKK_SECURID";
                    break;
                case CKK_HOTP:
                    ckk2txt = "CKK_HOTP";
                    break;
                case CKK_ACTI:
                    ckk2txt = "CKK_ACTI";
                    break;
                case CKK_CAMELLIA:
                    ckk2txt = "CKK_CAMELLIA";
                    break;
                case CKK_ARIA:
                    ckk2txt = "CKK_ARIA";
                    break;

                default:
                    // Vendor key types land here as well, for example 0x80000000 as "unknown key
                    // type [80000000H]".
                    ckk2txt = "unknown key type [" + keyType.ToString("X") + "H]";
                    break;
            }
            return ckk2txt;

        }

        /// <summary>
        /// Parses a key type name with case-insensitive, whole-string compares and returns the
        /// first match, or CK_UNAVAILABLE_INFORMATION when none matches. Unlike CKK2txt it accepts
        /// both names of the aliased values, so "CKK_ECDSA", "CKK_EC", "CKK_CAST5" and
        /// "CKK_CAST128" all parse.
        /// </summary>
        public static uint txt2CKK(string ckk)
        {
            if (String.Compare(ckk, "CKK_RSA", true) == 0) return CKK_RSA;
            if (String.Compare(ckk, "CKK_DSA", true) == 0) return CKK_DSA;
            if (String.Compare(ckk, "CKK_DH", true) == 0) return CKK_DH;
            // "CKK_ECDSA" and "CKK_EC" on the next line both return 3, so parsing either and
            // printing the result with CKK2txt gives "CKK_EC".
            if (String.Compare(ckk, "CKK_ECDSA", true) == 0) return CKK_ECDSA;
            if (String.Compare(ckk, "CKK_EC", true) == 0) return CKK_EC;
            if (String.Compare(ckk, "CKK_X9_42_DH", true) == 0) return CKK_X9_42_DH;
            if (String.Compare(ckk, "CKK_KEA", true) == 0) return CKK_KEA;

            if (String.Compare(ckk, "CKK_GENERIC_SECRET", true) == 0) return CKK_GENERIC_SECRET;
            if (String.Compare(ckk, "CKK_RC2", true) == 0) return CKK_RC2;
            if (String.Compare(ckk, "CKK_RC4", true) == 0) return CKK_RC4;
            if (String.Compare(ckk, "CKK_DES", true) == 0) return CKK_DES;
            if (String.Compare(ckk, "CKK_DES2", true) == 0) return CKK_DES2;
            if (String.Compare(ckk, "CKK_DES3", true) == 0) return CKK_DES3;
            if (String.Compare(ckk, "CKK_CAST", true) == 0) return CKK_CAST;
            if (String.Compare(ckk, "CKK_CAST3", true) == 0) return CKK_CAST3;
            if (String.Compare(ckk, "CKK_CAST5", true) == 0) return CKK_CAST128; // deprecated as per amendment 4 of PKCS#11 v2.20
            // Both CAST spellings return 0x18, which CKK2txt prints as "CKK_CAST128".
            if (String.Compare(ckk, "CKK_CAST128", true) == 0) return CKK_CAST128;
            if (String.Compare(ckk, "CKK_RC5", true) == 0) return CKK_RC5;
            if (String.Compare(ckk, "CKK_IDEA", true) == 0) return CKK_IDEA;
            if (String.Compare(ckk, "CKK_SKIPJACK", true) == 0) return CKK_SKIPJACK;
            if (String.Compare(ckk, "CKK_BATON", true) == 0) return CKK_BATON;
            if (String.Compare(ckk, "CKK_JUNIPER", true) == 0) return CKK_JUNIPER;
            if (String.Compare(ckk, "CKK_CDMF", true) == 0) return CKK_CDMF;
            if (String.Compare(ckk, "CKK_AES", true) == 0) return CKK_AES;
            if (String.Compare(ckk, "CKK_BLOWFISH", true) == 0) return CKK_BLOWFISH;
            if (String.Compare(ckk, "CKK_TWOFISH", true) == 0) return CKK_TWOFISH;
            if (String.Compare(ckk, "CKK_SECURID", true) == 0) return CKK_SECURID;
            if (String.Compare(ckk, "CKK_HOTP", true) == 0) return CKK_HOTP;
            if (String.Compare(ckk, "CKK_ACTI", true) == 0) return CKK_ACTI;
            if (String.Compare(ckk, "CKK_CAMELLIA", true) == 0) return CKK_CAMELLIA;
            if (String.Compare(ckk, "CKK_ARIA", true) == 0) return CKK_ARIA;

            // No vendor-defined key name is recognised, so such text, null and empty input all
            // give CK_UNAVAILABLE_INFORMATION.
            return CK_UNAVAILABLE_INFORMATION;
        }

        /// <summary>
        /// Turns a mechanism type into its constant name with one switch over the named mechanisms.
        /// Aliased CAST5/CAST128 values print under their CAST128 names, and any value without a
        /// case, vendor values included, prints as hex.
        /// </summary>
        public static string CKM2txt(uint mech)
        {
            string ckm2txt = "";
            switch (mech)
            {
                case CKM_RSA_PKCS_KEY_PAIR_GEN:
                    ckm2txt = "CKM_RSA_PKCS_KEY_PAIR_GEN";
                    break;
                case CKM_RSA_PKCS:
                    ckm2txt = "CKM_RSA_PKCS";
                    break;
                case CKM_RSA_9796:
                    ckm2txt = "CKM_RSA_9796";
                    break;
                case CKM_RSA_X_509:
                    ckm2txt = "CKM_RSA_X_509";
                    break;
                case CKM_MD2_RSA_PKCS:
                    ckm2txt = "CKM_MD2_RSA_PKCS";
                    break;
                case CKM_MD5_RSA_PKCS:
                    ckm2txt = "CKM_MD5_RSA_PKCS";
                    break;
                case CKM_SHA1_RSA_PKCS:
                    ckm2txt = "CKM_SHA1_RSA_PKCS";
                    break;
                case CKM_RIPEMD128_RSA_PKCS:
                    ckm2txt = "CKM_RIPEMD128_RSA_PKCS";
                    break;
                case CKM_RIPEMD160_RSA_PKCS:
                    ckm2txt = "CKM_RIPEMD160_RSA_PKCS";
                    break;
                case CKM_RSA_PKCS_OAEP:
                    ckm2txt = "CKM_RSA_PKCS_OAEP";
                    break;
                case CKM_RSA_X9_31_KEY_PAIR_GEN:
                    ckm2txt = "CKM_RSA_X9_31_KEY_PAIR_GEN";
                    break;
                case CKM_RSA_X9_31:
                    ckm2txt = "CKM_RSA_X9_31";
                    break;
                case CKM_SHA1_RSA_X9_31:
                    ckm2txt = "CKM_SHA1_RSA_X9_31";
                    break;
                case CKM_RSA_PKCS_PSS:
                    ckm2txt = "CKM_RSA_PKCS_PSS";
                    break;
                case CKM_SHA1_RSA_PKCS_PSS:
                    ckm2txt = "CKM_SHA1_RSA_PKCS_PSS";
                    break;

                case CKM_DSA_KEY_PAIR_GEN:
                    ckm2txt = "CKM_DSA_KEY_PAIR_GEN";
                    break;
                case CKM_DSA:
                    ckm2txt = "CKM_DSA";
                    break;
                case CKM_DSA_SHA1:
                    ckm2txt = "CKM_DSA_SHA1";
                    break;

                case CKM_DH_PKCS_KEY_PAIR_GEN:
                    ckm2txt = "CKM_DH_PKCS_KEY_PAIR_GEN";
                    break;
                case CKM_DH_PKCS_DERIVE:
                    ckm2txt = "CKM_DH_PKCS_DERIVE";
                    break;

                case CKM_X9_42_DH_KEY_PAIR_GEN:
                    ckm2txt = "CKM_X9_42_DH_KEY_PAIR_GEN";
                    break;
                case CKM_X9_42_DH_DERIVE:
                    ckm2txt = "CKM_X9_42_DH_DERIVE";
                    break;
                case CKM_X9_42_DH_HYBRID_DERIVE:
                    ckm2txt = "CKM_X9_42_DH_HYBRID_DERIVE";
                    break;
                case CKM_X9_42_MQV_DERIVE:
                    ckm2txt = "CKM_X9_42_MQV_DERIVE";
                    break;

                case CKM_SHA256_RSA_PKCS:
                    ckm2txt = "CKM_SHA256_RSA_PKCS";
                    break;
                case CKM_SHA384_RSA_PKCS:
                    ckm2txt = "CKM_SHA384_RSA_PKCS";
                    break;
                case CKM_SHA512_RSA_PKCS:
                    ckm2txt = "CKM_SHA512_RSA_PKCS";
                    break;
                case CKM_SHA256_RSA_PKCS_PSS:
                    ckm2txt = "CKM_SHA256_RSA_PKCS_PSS";
                    break;
                case CKM_SHA384_RSA_PKCS_PSS:
                    ckm2txt = "CKM_SHA384_RSA_PKCS_PSS";
                    break;
                case CKM_SHA512_RSA_PKCS_PSS:
                    ckm2txt = "CKM_SHA512_RSA_PKCS_PSS";
                    break;
                case CKM_SHA224_RSA_PKCS:
                    ckm2txt = "CKM_SHA224_RSA_PKCS";
                    break;
                case CKM_SHA224_RSA_PKCS_PSS:
                    ckm2txt = "CKM_SHA224_RSA_PKCS_PSS";
                    break;

                case CKM_RC2_KEY_GEN:
                    ckm2txt = "CKM_RC2_KEY_GEN";
                    break;
                case CKM_RC2_ECB:
                    ckm2txt = "CKM_RC2_ECB";
                    break;
                case CKM_RC2_CBC:
                    ckm2txt = "CKM_RC2_CBC";
                    break;
                case CKM_RC2_MAC:
                    ckm2txt = "CKM_RC2_MAC";
                    break;
                case CKM_RC2_MAC_GENERAL:
                    ckm2txt = "CKM_RC2_MAC_GENERAL";
                    break;
                case CKM_RC2_CBC_PAD:
                    ckm2txt = "CKM_RC2_CBC_PAD";
                    break;

                case CKM_RC4_KEY_GEN:
                    ckm2txt = "CKM_RC4_KEY_GEN";
                    break;
                case CKM_RC4:
                    ckm2txt = "CKM_RC4";
                    break;
                case CKM_DES_KEY_GEN:
                    ckm2txt = "CKM_DES_KEY_GEN";
                    break;
                case CKM_DES_ECB:
                    ckm2txt = "CKM_DES_ECB";
                    break;
                case CKM_DES_CBC:
                    ckm2txt = "CKM_DES_CBC";
                    break;
                case CKM_DES_MAC:
                    ckm2txt = "CKM_DES_MAC";
                    break;
                case CKM_DES_MAC_GENERAL:
                    ckm2txt = "CKM_DES_MAC_GENERAL";
                    break;
                case CKM_DES_CBC_PAD:
                    ckm2txt = "CKM_DES_CBC_PAD";
                    break;

                case CKM_DES2_KEY_GEN:
                    ckm2txt = "CKM_DES2_KEY_GEN";
                    break;
                case CKM_DES3_KEY_GEN:
                    ckm2txt = "CKM_DES3_KEY_GEN";
                    break;
                case CKM_DES3_ECB:
                    ckm2txt = "CKM_DES3_ECB";
                    break;
                case CKM_DES3_CBC:
                    ckm2txt = "CKM_DES3_CBC";
                    break;
                case CKM_DES3_MAC:
                    ckm2txt = "CKM_DES3_MAC";
                    break;
                case CKM_DES3_MAC_GENERAL:
                    ckm2txt = "CKM_DES3_MAC_GENERAL";
                    break;
                case CKM_DES3_CBC_PAD:
                    ckm2txt = "CKM_DES3_CBC_PAD";
                    break;
                case CKM_CDMF_KEY_GEN:
                    ckm2txt = "CKM_CDMF_KEY_GEN";
                    break;
                case CKM_CDMF_ECB:
                    ckm2txt = "CKM_CDMF_ECB";
                    break;
                case CKM_CDMF_CBC:
                    ckm2txt = "CKM_CDMF_CBC";
                    break;
                case CKM_CDMF_MAC:
                    ckm2txt = "CKM_CDMF_MAC";
                    break;
                case CKM_CDMF_MAC_GENERAL:
                    ckm2txt = "CKM_CDMF_MAC_GENERAL";
                    break;
                case CKM_CDMF_CBC_PAD:
                    ckm2txt = "CKM_CDMF_CBC_PAD";
                    break;

                case CKM_DES_OFB64:
                    ckm2txt = "CKM_DES_OFB64";
                    break;
                case CKM_DES_OFB8:
                    ckm2txt = "CKM_DES_OFB8";
                    break;
                case CKM_DES_CFB64:
                    ckm2txt = "CKM_DES_CFB64";
                    break;
                case CKM_DES_CFB8:
                    ckm2txt = "CKM_DES_CFB8";
                    break;

                case CKM_MD2:
                    ckm2txt = "CKM_MD2";
                    break;
                case CKM_MD2_HMAC:
                    ckm2txt = "CKM_MD2_HMAC";
                    break;
                case CKM_MD2_HMAC_GENERAL:
                    ckm2txt = "CKM_MD2_HMAC_GENERAL";
                    break;

                case CKM_MD5:
                    ckm2txt = "CKM_MD5";
                    break;
                case CKM_MD5_HMAC:
                    ckm2txt = "CKM_MD5_HMAC";
                    break;
                case CKM_MD5_HMAC_GENERAL:
                    ckm2txt = "CKM_MD5_HMAC_GENERAL";
                    break;

                case CKM_SHA_1:
                    ckm2txt = "CKM_SHA_1";
                    break;
                case CKM_SHA_1_HMAC:
                    ckm2txt = "CKM_SHA_1_HMAC";
                    break;
                case CKM_SHA_1_HMAC_GENERAL:
                    ckm2txt = "CKM_SHA_1_HMAC_GENERAL";
                    break;

                case CKM_RIPEMD128:
                    ckm2txt = "CKM_RIPEMD128";
                    break;
                case CKM_RIPEMD128_HMAC:
                    ckm2txt = "CKM_RIPEMD128_HMAC";
                    break;
                case CKM_RIPEMD128_HMAC_GENERAL:
                    ckm2txt = "CKM_RIPEMD128_HMAC_GENERAL";
                    break;
                case CKM_RIPEMD160:
                    ckm2txt = "CKM_RIPEMD160";
                    break;
                case CKM_RIPEMD160_HMAC:
                    ckm2txt = "CKM_RIPEMD160_HMAC";
                    break;
                case CKM_RIPEMD160_HMAC_GENERAL:
                    ckm2txt = "CKM_RIPEMD160_HMAC_GENERAL";
                    break;

                case CKM_SHA256:
                    ckm2txt = "CKM_SHA256";
                    break;
                case CKM_SHA256_HMAC:
                    ckm2txt = "CKM_SHA256_HMAC";
                    break;
                case CKM_SHA256_HMAC_GENERAL:
                    ckm2txt = "CKM_SHA256_HMAC_GENERAL";
                    break;

                case CKM_SHA224:
                    ckm2txt = "CKM_SHA224";
                    break;
                case CKM_SHA224_HMAC:
                    ckm2txt = "CKM_SHA224_HMAC";
                    break;
                case CKM_SHA224_HMAC_GENERAL:
                    ckm2txt = "CKM_SHA224_HMAC_GENERAL";
                    break;

                case CKM_SHA384:
                    ckm2txt = "CKM_SHA384";
                    break;
                case CKM_SHA384_HMAC:
                    ckm2txt = "CKM_SHA384_HMAC";
                    break;
                case CKM_SHA384_HMAC_GENERAL:
                    ckm2txt = "CKM_SHA384_HMAC_GENERAL";
                    break;

                case CKM_SHA512:
                    ckm2txt = "CKM_SHA512";
                    break;
                case CKM_SHA512_HMAC:
                    ckm2txt = "CKM_SHA512_HMAC";
                    break;
                case CKM_SHA512_HMAC_GENERAL:
                    ckm2txt = "CKM_SHA512_HMAC_GENERAL";
                    break;

                case CKM_SECURID_KEY_GEN:
                    ckm2txt = "CKM_SECURID_KEY_GEN";
                    break;
                case CKM_SECURID:
                    ckm2txt = "CKM_SECURID";
                    break;
                case CKM_HOTP_KEY_GEN:
                    ckm2txt = "CKM_HOTP_KEY_GEN";
                    break;
                case CKM_HOTP:
                    ckm2txt = "CKM_HOTP";
                    break;
                case CKM_ACTI:
                    ckm2txt = "CKM_ACTI";
                    break;
                case CKM_ACTI_KEY_GEN:
                    ckm2txt = "CKM_ACTI_KEY_GEN";
                    break;

                case CKM_CAST_KEY_GEN:
                    ckm2txt = "CKM_CAST_KEY_GEN";
                    break;
                case CKM_CAST_ECB:
                    ckm2txt = "CKM_CAST_ECB";
                    break;
                case CKM_CAST_CBC:
                    ckm2txt = "CKM_CAST_CBC";
                    break;
                case CKM_CAST_MAC:
                    ckm2txt = "CKM_CAST_MAC";
                    break;
                case CKM_CAST_MAC_GENERAL:
                    ckm2txt = "CKM_CAST_MAC_GENERAL";
                    break;
                case CKM_CAST_CBC_PAD:
                    ckm2txt = "CKM_CAST_CBC_PAD";
                    break;
                case CKM_CAST3_KEY_GEN:
                    ckm2txt = "CKM_CAST3_KEY_GEN";
                    break;
                case CKM_CAST3_ECB:
                    ckm2txt = "CKM_CAST3_ECB";
                    break;
                case CKM_CAST3_CBC:
                    ckm2txt = "CKM_CAST3_CBC";
                    break;
                case CKM_CAST3_MAC:
                    ckm2txt = "CKM_CAST3_MAC";
                    break;
                case CKM_CAST3_MAC_GENERAL:
                    ckm2txt = "CKM_CAST3_MAC_GENERAL";
                    break;
                case CKM_CAST3_CBC_PAD:
                    ckm2txt = "CKM_CAST3_CBC_PAD";
                    break;
                // These six CAST128 cases also cover the CAST5 constants of the same values 0x320
                // to 0x325, which cannot appear as separate labels.
                case CKM_CAST128_KEY_GEN:
                    ckm2txt = "CKM_CAST128_KEY_GEN";
                    break;
                case CKM_CAST128_ECB:
                    ckm2txt = "CKM_CAST128_ECB";
                    break;
                case CKM_CAST128_CBC:
                    ckm2txt = "CKM_CAST128_CBC";
                    break;
                case CKM_CAST128_MAC:
                    ckm2txt = "CKM_CAST128_MAC";
                    break;
                case CKM_CAST128_MAC_GENERAL:
                    ckm2txt = "CKM_CAST128_MAC_GENERAL";
                    break;
                case CKM_CAST128_CBC_PAD:
                    ckm2txt = "CKM_CAST128_CBC_PAD";
                    break;
                case CKM_RC5_KEY_GEN:
                    ckm2txt = "CKM_RC5_KEY_GEN";
                    break;
                case CKM_RC5_ECB:
                    ckm2txt = "CKM_RC5_ECB";
                    break;
                case CKM_RC5_CBC:
                    ckm2txt = "CKM_RC5_CBC";
                    break;
                case CKM_RC5_MAC:
                    ckm2txt = "CKM_RC5_MAC";
                    break;
                case CKM_RC5_MAC_GENERAL:
                    ckm2txt = "CKM_RC5_MAC_GENERAL";
                    break;
                case CKM_RC5_CBC_PAD:
                    ckm2txt = "CKM_RC5_CBC_PAD";
                    break;
                case CKM_IDEA_KEY_GEN:
                    ckm2txt = "CKM_IDEA_KEY_GEN";
                    break;
                case CKM_IDEA_ECB:
                    ckm2txt = "CKM_IDEA_ECB";
                    break;
                case CKM_IDEA_CBC:
                    ckm2txt = "CKM_IDEA_CBC";
                    break;
                case CKM_IDEA_MAC:
                    ckm2txt = "CKM_IDEA_MAC";
                    break;
                case CKM_IDEA_MAC_GENERAL:
                    ckm2txt = "CKM_IDEA_MAC_GENERAL";
                    break;
                case CKM_IDEA_CBC_PAD:
                    ckm2txt = "CKM_IDEA_CBC_PAD";
                    break;
                case CKM_GENERIC_SECRET_KEY_GEN:
                    ckm2txt = "CKM_GENERIC_SECRET_KEY_GEN";
                    break;
                case CKM_CONCATENATE_BASE_AND_KEY:
                    ckm2txt = "CKM_CONCATENATE_BASE_AND_KEY";
                    break;
                case CKM_CONCATENATE_BASE_AND_DATA:
                    ckm2txt = "CKM_CONCATENATE_BASE_AND_DATA";
                    break;
                case CKM_CONCATENATE_DATA_AND_BASE:
                    ckm2txt = "CKM_CONCATENATE_DATA_AND_BASE";
                    break;
                case CKM_XOR_BASE_AND_DATA:
                    ckm2txt = "CKM_XOR_BASE_AND_DATA";
                    break;
                case CKM_EXTRACT_KEY_FROM_KEY:
                    ckm2txt = "CKM_EXTRACT_KEY_FROM_KEY";
                    break;
                case CKM_SSL3_PRE_MASTER_KEY_GEN:
                    ckm2txt = "CKM_SSL3_PRE_MASTER_KEY_GEN";
                    break;
                case CKM_SSL3_MASTER_KEY_DERIVE:
                    ckm2txt = "CKM_SSL3_MASTER_KEY_DERIVE";
                    break;
                case CKM_SSL3_KEY_AND_MAC_DERIVE:
                    ckm2txt = "CKM_SSL3_KEY_AND_MAC_DERIVE";
                    break;
                case CKM_SSL3_MASTER_KEY_DERIVE_DH:
                    ckm2txt = "CKM_SSL3_MASTER_KEY_DERIVE_DH";
                    break;
                case CKM_TLS_PRE_MASTER_KEY_GEN:
                    ckm2txt = "CKM_TLS_PRE_MASTER_KEY_GEN";
                    break;
                case CKM_TLS_MASTER_KEY_DERIVE:
                    ckm2txt = "CKM_TLS_MASTER_KEY_DERIVE";
                    break;
                case CKM_TLS_KEY_AND_MAC_DERIVE:
                    ckm2txt = "CKM_TLS_KEY_AND_MAC_DERIVE";
                    break;
                case CKM_TLS_MASTER_KEY_DERIVE_DH:
                    ckm2txt = "CKM_TLS_MASTER_KEY_DERIVE_DH";
                    break;
                case CKM_TLS_PRF:
                    ckm2txt = "CKM_TLS_PRF";
                    break;
                case CKM_SSL3_MD5_MAC:
                    ckm2txt = "CKM_SSL3_MD5_MAC";
                    break;
                case CKM_SSL3_SHA1_MAC:
                    ckm2txt = "CKM_SSL3_SHA1_MAC";
                    break;
                case CKM_MD5_KEY_DERIVATION:
                    ckm2txt = "CKM_MD5_KEY_DERIVATION";
                    break;
                case CKM_MD2_KEY_DERIVATION:
                    ckm2txt = "CKM_MD2_KEY_DERIVATION";
                    break;
                case CKM_SHA1_KEY_DERIVATION:
                    ckm2txt = "CKM_SHA1_KEY_DERIVATION";
                    break;
                case CKM_SHA256_KEY_DERIVATION:
                    ckm2txt = "CKM_SHA256_KEY_DERIVATION";
                    break;
                case CKM_SHA384_KEY_DERIVATION:
                    ckm2txt = "CKM_SHA384_KEY_DERIVATION";
                    break;
                case CKM_SHA512_KEY_DERIVATION:
                    ckm2txt = "CKM_SHA512_KEY_DERIVATION";
                    break;
                case CKM_SHA224_KEY_DERIVATION:
                    ckm2txt = "CKM_SHA224_KEY_DERIVATION";
                    break;
                case CKM_PBE_MD2_DES_CBC:
                    ckm2txt = "CKM_PBE_MD2_DES_CBC";
                    break;
                case CKM_PBE_MD5_DES_CBC:
                    ckm2txt = "CKM_PBE_MD5_DES_CBC";
                    break;
                case CKM_PBE_MD5_CAST_CBC:
                    ckm2txt = "CKM_PBE_MD5_CAST_CBC";
                    break;
                case CKM_PBE_MD5_CAST3_CBC:
                    ckm2txt = "CKM_PBE_MD5_CAST3_CBC";
                    break;
                // Covers 0x3A4, which CKM_PBE_MD5_CAST5_CBC shares; the next case likewise covers
                // 0x3A5 for CKM_PBE_SHA1_CAST5_CBC.
                case CKM_PBE_MD5_CAST128_CBC:
                    ckm2txt = "CKM_PBE_MD5_CAST128_CBC";
                    break;
                case CKM_PBE_SHA1_CAST128_CBC:
                    ckm2txt = "CKM_PBE_SHA1_CAST128_CBC";
                    break;
                case CKM_PBE_SHA1_RC4_128:
                    ckm2txt = "CKM_PBE_SHA1_RC4_128";
                    break;
                case CKM_PBE_SHA1_RC4_40:
                    ckm2txt = "CKM_PBE_SHA1_RC4_40";
                    break;
                case CKM_PBE_SHA1_DES3_EDE_CBC:
                    ckm2txt = "CKM_PBE_SHA1_DES3_EDE_CBC";
                    break;
                case CKM_PBE_SHA1_DES2_EDE_CBC:
                    ckm2txt = "CKM_PBE_SHA1_DES2_EDE_CBC";
                    break;
                case CKM_PBE_SHA1_RC2_128_CBC:
                    ckm2txt = "CKM_PBE_SHA1_RC2_128_CBC";
                    break;
                case CKM_PBE_SHA1_RC2_40_CBC:
                    ckm2txt = "CKM_PBE_SHA1_RC2_40_CBC";
                    break;

                case CKM_PKCS5_PBKD2:
                    ckm2txt = "CKM_PKCS5_PBKD2";
                    break;

                case CKM_PBA_SHA1_WITH_SHA1_HMAC:
                    ckm2txt = "CKM_PBA_SHA1_WITH_SHA1_HMAC";
                    break;

                case CKM_WTLS_PRE_MASTER_KEY_GEN:
                    ckm2txt = "CKM_WTLS_PRE_MASTER_KEY_GEN";
                    break;
                case CKM_WTLS_MASTER_KEY_DERIVE:
                    ckm2txt = "CKM_WTLS_MASTER_KEY_DERIVE";
                    break;
                case CKM_WTLS_MASTER_KEY_DERIVE_DH_ECC:
                    ckm2txt = "CKM_WTLS_MASTER_KEY_DERIVE_DH_ECC";
                    break;
                case CKM_WTLS_PRF:
                    ckm2txt = "CKM_WTLS_PRF";
                    break;
                case CKM_WTLS_SERVER_KEY_AND_MAC_DERIVE:
                    ckm2txt = "CKM_WTLS_SERVER_KEY_AND_MAC_DERIVE";
                    break;
                case CKM_WTLS_CLIENT_KEY_AND_MAC_DERIVE:
                    ckm2txt = "CKM_WTLS_CLIENT_KEY_AND_MAC_DERIVE";
                    break;

                case CKM_KEY_WRAP_LYNKS:
                    ckm2txt = "CKM_KEY_WRAP_LYNKS";
                    break;
                case CKM_KEY_WRAP_SET_OAEP:
                    ckm2txt = "CKM_KEY_WRAP_SET_OAEP";
                    break;

                case CKM_CMS_SIG:
                    ckm2txt = "CKM_CMS_SIG";
                    break;

                case CKM_KIP_DERIVE:
                    ckm2txt = "CKM_KIP_DERIVE";
                    break;
                case CKM_KIP_WRAP:
                    ckm2txt = "CKM_KIP_WRAP";
                    break;
                case CKM_KIP_MAC:
                    ckm2txt = "CKM_KIP_MAC";
                    break;

                case CKM_CAMELLIA_KEY_GEN:
                    ckm2txt = "CKM_CAMELLIA_KEY_GEN";
                    break;
                case CKM_CAMELLIA_ECB:
                    ckm2txt = "CKM_CAMELLIA_ECB";
                    break;
                case CKM_CAMELLIA_CBC:
                    ckm2txt = "CKM_CAMELLIA_CBC";
                    break;
                case CKM_CAMELLIA_MAC:
                    ckm2txt = "CKM_CAMELLIA_MAC";
                    break;
                case CKM_CAMELLIA_MAC_GENERAL:
                    ckm2txt = "CKM_CAMELLIA_MAC_GENERAL";
                    break;
                case CKM_CAMELLIA_CBC_PAD:
                    ckm2txt = "CKM_CAMELLIA_CBC_PAD";
                    break;
                case CKM_CAMELLIA_ECB_ENCRYPT_DATA:
                    ckm2txt = "CKM_CAMELLIA_ECB_ENCRYPT_DATA";
                    break;
                case CKM_CAMELLIA_CBC_ENCRYPT_DATA:
                    ckm2txt = "CKM_CAMELLIA_CBC_ENCRYPT_DATA";
                    break;
                case CKM_CAMELLIA_CTR:
                    ckm2txt = "CKM_CAMELLIA_CTR";
                    break;

                case CKM_ARIA_KEY_GEN:
                    ckm2txt = "CKM_ARIA_KEY_GEN";
                    break;
                case CKM_ARIA_ECB:
                    ckm2txt = "CKM_ARIA_ECB";
                    break;
                case CKM_ARIA_CBC:
                    ckm2txt = "CKM_ARIA_CBC";
                    break;
                case CKM_ARIA_MAC:
                    ckm2txt = "CKM_ARIA_MAC";
                    break;
                case CKM_ARIA_MAC_GENERAL:
                    ckm2txt = "CKM_ARIA_MAC_GENERAL";
                    break;
                case CKM_ARIA_CBC_PAD:
                    ckm2txt = "CKM_ARIA_CBC_PAD";
                    break;
                case CKM_ARIA_ECB_ENCRYPT_DATA:
                    ckm2txt = "CKM_ARIA_ECB_ENCRYPT_DATA";
                    break;
                case CKM_ARIA_CBC_ENCRYPT_DATA:
                    ckm2txt = "CKM_ARIA_CBC_ENCRYPT_DATA";
                    break;

                case CKM_SKIPJACK_KEY_GEN:
                    ckm2txt = "CKM_SKIPJACK_KEY_GEN";
                    break;
                case CKM_SKIPJACK_ECB64:
                    ckm2txt = "CKM_SKIPJACK_ECB64";
                    break;
                case CKM_SKIPJACK_CBC64:
                    ckm2txt = "CKM_SKIPJACK_CBC64";
                    break;
                case CKM_SKIPJACK_OFB64:
                    ckm2txt = "CKM_SKIPJACK_OFB64";
                    break;
                case CKM_SKIPJACK_CFB64:
                    ckm2txt = "CKM_SKIPJACK_CFB64";
                    break;
                case CKM_SKIPJACK_CFB32:
                    ckm2txt = "CKM_SKIPJACK_CFB32";
                    break;
                case CKM_SKIPJACK_CFB16:
                    ckm2txt = "CKM_SKIPJACK_CFB16";
                    break;
                case CKM_SKIPJACK_CFB8:
                    ckm2txt = "CKM_SKIPJACK_CFB8";
                    break;
                case CKM_SKIPJACK_WRAP:
                    ckm2txt = "CKM_SKIPJACK_WRAP";
                    break;
                case CKM_SKIPJACK_PRIVATE_WRAP:
                    ckm2txt = "CKM_SKIPJACK_PRIVATE_WRAP";
                    break;
                case CKM_SKIPJACK_RELAYX:
                    ckm2txt = "CKM_SKIPJACK_RELAYX";
                    break;
                case CKM_KEA_KEY_PAIR_GEN:
                    ckm2txt = "CKM_KEA_KEY_PAIR_GEN";
                    break;
                case CKM_KEA_KEY_DERIVE:
                    ckm2txt = "CKM_KEA_KEY_DERIVE";
                    break;
                case CKM_FORTEZZA_TIMESTAMP:
                    ckm2txt = "CKM_FORTEZZA_TIMESTAMP";
                    break;
                case CKM_BATON_KEY_GEN:
                    ckm2txt = "CKM_BATON_KEY_GEN";
                    break;
                case CKM_BATON_ECB128:
                    ckm2txt = "CKM_BATON_ECB128";
                    break;
                case CKM_BATON_ECB96:
                    ckm2txt = "CKM_BATON_ECB96";
                    break;
                case CKM_BATON_CBC128:
                    ckm2txt = "CKM_BATON_CBC128";
                    break;
                case CKM_BATON_COUNTER:
                    ckm2txt = "CKM_BATON_COUNTER";
                    break;
                case CKM_BATON_SHUFFLE:
                    ckm2txt = "CKM_BATON_SHUFFLE";
                    break;
                case CKM_BATON_WRAP:
                    ckm2txt = "CKM_BATON_WRAP";
                    break;

                case CKM_EC_KEY_PAIR_GEN:
                    ckm2txt = "CKM_EC_KEY_PAIR_GEN";
                    break;
                case CKM_ECDSA:
                    ckm2txt = "CKM_ECDSA";
                    break;
                case CKM_ECDSA_SHA1:
                    ckm2txt = "CKM_ECDSA_SHA1";
                    break;
                case CKM_ECDSA_SHA224:
                    ckm2txt = "CKM_ECDSA_SHA224";
                    break;
                case CKM_ECDSA_SHA256:
                    ckm2txt = "CKM_ECDSA_SHA256";
                    break;
                case CKM_ECDSA_SHA384:
                    ckm2txt = "CKM_ECDSA_SHA384";
                    break;
                case CKM_ECDSA_SHA512:
                    ckm2txt = "CKM_ECDSA_SHA512";
                    break;
                case CKM_ECDH1_DERIVE:
                    ckm2txt = "CKM_ECDH1_DERIVE";
                    break;
                case CKM_ECDH1_COFACTOR_DERIVE:
                    ckm2txt = "CKM_ECDH1_COFACTOR_DERIVE";
                    break;
                case CKM_ECMQV_DERIVE:
                    ckm2txt = "CKM_ECMQV_DERIVE";
                    break;
                case CKM_JUNIPER_KEY_GEN:
                    ckm2txt = "CKM_JUNIPER_KEY_GEN";
                    break;
                case CKM_JUNIPER_ECB128:
                    ckm2txt = "CKM_JUNIPER_ECB128";
                    break;
                case CKM_JUNIPER_CBC128:
                    ckm2txt = "CKM_JUNIPER_CBC128";
                    break;
                case CKM_JUNIPER_COUNTER:
                    ckm2txt = "CKM_JUNIPER_COUNTER";
                    break;
                case CKM_JUNIPER_SHUFFLE:
                    ckm2txt = "CKM_JUNIPER_SHUFFLE";
                    break;
                case CKM_JUNIPER_WRAP:
                    ckm2txt = "CKM_JUNIPER_WRAP";
                    break;
                case CKM_FASTHASH:
                    ckm2txt = "CKM_FASTHASH";
                    break;

                case CKM_AES_KEY_GEN:
                    ckm2txt = "CKM_AES_KEY_GEN";
                    break;
                case CKM_AES_ECB:
                    ckm2txt = "CKM_AES_ECB";
                    break;
                case CKM_AES_CBC:
                    ckm2txt = "CKM_AES_CBC";
                    break;
                case CKM_AES_MAC:
                    ckm2txt = "CKM_AES_MAC";
                    break;
                case CKM_AES_MAC_GENERAL:
                    ckm2txt = "CKM_AES_MAC_GENERAL";
                    break;
                case CKM_AES_CBC_PAD:
                    ckm2txt = "CKM_AES_CBC_PAD";
                    break;
                case CKM_AES_CTR:
                    ckm2txt = "CKM_AES_CTR";
                    break;
                case CKM_BLOWFISH_KEY_GEN:
                    ckm2txt = "CKM_BLOWFISH_KEY_GEN";
                    break;
                case CKM_BLOWFISH_CBC:
                    ckm2txt = "CKM_BLOWFISH_CBC";
                    break;
                case CKM_TWOFISH_KEY_GEN:
                    ckm2txt = "CKM_TWOFISH_KEY_GEN";
                    break;
                case CKM_TWOFISH_CBC:
                    ckm2txt = "CKM_TWOFISH_CBC";
                    break;

                case CKM_DES_ECB_ENCRYPT_DATA:
                    ckm2txt = "CKM_DES_ECB_ENCRYPT_DATA";
                    break;
                case CKM_DES_CBC_ENCRYPT_DATA:
                    ckm2txt = "CKM_DES_CBC_ENCRYPT_DATA";
                    break;
                case CKM_DES3_ECB_ENCRYPT_DATA:
                    ckm2txt = "CKM_DES3_ECB_ENCRYPT_DATA";
                    break;
                case CKM_DES3_CBC_ENCRYPT_DATA:
                    ckm2txt = "CKM_DES3_CBC_ENCRYPT_DATA";
                    break;
                case CKM_AES_ECB_ENCRYPT_DATA:
                    ckm2txt = "CKM_AES_ECB_ENCRYPT_DATA";
                    break;
                case CKM_AES_CBC_ENCRYPT_DATA:
                    ckm2txt = "CKM_AES_CBC_ENCRYPT_DATA";
                    break;

                case CKM_DSA_PARAMETER_GEN:
                    ckm2txt = "CKM_DSA_PARAMETER_GEN";
                    break;
                case CKM_DH_PKCS_PARAMETER_GEN:
                    ckm2txt = "CKM_DH_PKCS_PARAMETER_GEN";
                    break;
                case CKM_X9_42_DH_PARAMETER_GEN:
                    ckm2txt = "CKM_X9_42_DH_PARAMETER_GEN";
                    break;
                default:
                    // For example, 0x80000001 gives "unknown mechanism [80000001H]".
                    ckm2txt = "unknown mechanism [" + mech.ToString("X") + "H]";
                    break;
            }
            return ckm2txt;
        }

        /// <summary>
        /// Formats a session count for display. The checks run in a fixed order: the all-ones
        /// marker first, then zero as effectively infinite, then values with bit 31 set in hex, and
        /// everything else in decimal.
        /// </summary>
        public static String sessionCountTxt(uint sCount)
        {
            String rt = "";

            // This test must come before the bit-31 test below, because 0xFFFFFFFF also has bit 31
            // set and would otherwise print as "FFFFFFFF".
            if (sCount == CK_UNAVAILABLE_INFORMATION)
            {
                // Matches only the exact value 0xFFFFFFFF.
                rt = "CK_UNAVAILABLE_INFORMATION";
            }
            else if (sCount == CK_EFFECTIVELY_INFINITE)
            {
                // Zero is reported by name here, so a count of 0 never prints as the digit "0".
                rt = "CK_EFFECTIVELY_INFINITE";
            }
            else if ((sCount & 0x80000000ul) == 0x80000000ul)
            {
                // Bit-31 values print in hex without a prefix or an H suffix, so 0x80000005 gives
                // "80000005".
                rt = sCount.ToString("X");
            }
            else
            {
                // Ordinary counts print in decimal, for example 12 as "12".
                rt = sCount.ToString();
            }
            return rt;

        }

        /// <summary>
        /// Formats a memory amount the same way as sessionCountTxt, except that there is no test
        /// for zero, so 0 prints as "0".
        /// </summary>
        public static String memoryAmountTxt(uint amount)
        {
            String rt = "";

            // Checked before the bit-31 test, because 0xFFFFFFFF would also satisfy that test.
            if (amount == CK_UNAVAILABLE_INFORMATION)
            {
                rt = "CK_UNAVAILABLE_INFORMATION";
            }
            else if ((amount & 0x80000000ul) == 0x80000000ul)
            {
                // Values with bit 31 set print in hex with no marker, for example 0x80001000 as
                // "80001000".
                rt = amount.ToString("X");
            }
            else
            {
                // Everything else prints in decimal, for example 32768 as "32768".
                rt = amount.ToString();
            }
            return rt;

        }

        /// <summary>
        /// Names a single mechanism capability flag. The switch matches whole values, so the
        /// argument must carry exactly one bit; a combined word such as 0x300 (encrypt and decrypt)
        /// gives "unknown flag [300H]".
        /// </summary>
        public static string mechInfoFlagtxt(uint flag)
        {
            string rt = "";

            // The cases are the mechanism-info flags only; slot or token flags with the same bit
            // values, such as CKF_TOKEN_PRESENT 0x1, print as "CKF_HW".
            switch (flag)
            {
                case CKF_HW:
                    rt = "CKF_HW";
                    break;
                case CKF_ENCRYPT:
                    rt = "CKF_ENCRYPT";
                    break;
                case CKF_DECRYPT:
                    rt = "CKF_DECRYPT";
                    break;
                case CKF_DIGEST:
                    rt = "CKF_DIGEST";
                    break;
                case CKF_SIGN:
                    rt = "CKF_SIGN";
                    break;
                case CKF_SIGN_RECOVER:
                    rt = "CKF_SIGN_RECOVER";
                    break;
                case CKF_VERIFY:
                    rt = "CKF_VERIFY";
                    break;
                case CKF_VERIFY_RECOVER:
                    rt = "CKF_VERIFY_RECOVER";
                    break;
                case CKF_GENERATE:
                    rt = "CKF_GENERATE";
                    break;
                case CKF_GENERATE_KEY_PAIR:
                    rt = "CKF_GENERATE_KEY_PAIR";
                    break;
                case CKF_WRAP:
                    rt = "CKF_WRAP";
                    break;
                case CKF_UNWRAP:
                    rt = "CKF_UNWRAP";
                    break;
                case CKF_DERIVE:
                    rt = "CKF_DERIVE";
                    break;
                case CKF_EC_F_P:
                    rt = "CKF_EC_F_P";
                    break;
                case CKF_EC_F_2M:
                    rt = "CKF_EC_F_2M";
                    break;
                case CKF_EC_ECPARAMETERS:
                    rt = "CKF_EC_ECPARAMETERS";
                    break;
                case CKF_EC_NAMEDCURVE:
                    rt = "CKF_EC_NAMEDCURVE";
                    break;
                case CKF_EC_UNCOMPRESS:
                    rt = "CKF_EC_UNCOMPRESS";
                    break;
                case CKF_EC_COMPRESS:
                    rt = "CKF_EC_COMPRESS";
                    break;
                case CKF_EXTENSION:
                    rt = "CKF_EXTENSION";
                    break;

                default:
                    // Zero and any combination of several bits reach this branch, for example 0
                    // gives "unknown flag [0H]".
                    rt = "unknown flag [" + flag.ToString("X") + "H]";
                    break;
            }

            return rt;
        }

        /// <summary>
        /// Names a session state by matching the literal numbers 0 to 4, which equal the CKS_
        /// constants declared above.
        /// </summary>
        public static string CKS2txt(uint cks)
        {
            string rt = "";

            switch (cks)
            {
                // Literal case values are used here instead of the CKS_ constants, so the two
                // lists must be kept in step by hand.
                case 0:
                    rt = "CKS_RO_PUBLIC_SESSION";
                    break;
                case 1:
                    rt = "CKS_RO_USER_FUNCTIONS";
                    break;
                case 2:
                    rt = "CKS_RW_PUBLIC_SESSION";
                    break;
                case 3:
                    rt = "CKS_RW_USER_FUNCTIONS";
                    break;
                case 4:
                    rt = "CKS_RW_SO_FUNCTIONS";
                    break;
                default:
                    // Unlike the other fallbacks, the number is shown in decimal with no H suffix,
                    // so 7 gives "unknown state [7]".
                    rt = "unknown state [" + cks.ToString() + "]";
                    break;
            }

            return rt;
        }

        /// <summary>
        /// Maps a .NET bool to the lowercase words "true" or "false".
        /// </summary>
        public static String CKbool2txt(bool trueFalse)
        {
            String tF;
            if (trueFalse)
            {
                tF = "true";
            }
            else
            {
                tF = "false";
            }
            return tF;
        }

        /// <summary>
        /// Byte overload for Cryptoki boolean attribute values: any nonzero byte counts as true,
        /// not only CK_TRUE, so 0x01 and 0xFF both give "true".
        /// </summary>
        public static String CKbool2txt(byte trueFalse)
        {
            String tF;
            // Comparing with 0 rather than with CK_TRUE means values other than 1 are still read
            // as true.
            if (trueFalse != 0)
            {
                tF = "true";
            }
            else
            {
                tF = "false";
            }
            return tF;
        }
        #endregion
    }
}
