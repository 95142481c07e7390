/*
 * Works with certificates in the current user's personal (My) store. ListCerts reports them as
 * CertInfo records, and SignHash signs caller-supplied hash values with the private key of one of
 * them. ListCerts can filter by whether a certificate carries the QC statements extension and by
 * whether its private key can be opened. Its Base64 value field is what SignHash later compares
 * exactly to find the certificate again. Both methods read the key provider name through the
 * Crypt32 property call, which drives the provider whitelist check and a pause between signatures
 * for certain cards.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace DesktopCardService
{
    internal class SignerImplementation
    {
        /// <summary>
        /// Filter values understood by ListCerts.
        /// </summary>
        public const string CERT_FILTER_ALL = "all";
        public const string CERT_FILTER_QUALIFIED_ONLY="qualified";
        public const string CERT_FILTER_NON_QUALIFIED_ONLY= "non-qualified";

        /// <summary>
        /// Result codes of ListCerts and SignHash. SignHash starts from ERROR_INTERNAL, which it
        /// also returns for an unknown hash name or a store that cannot be opened or searched.
        /// </summary>
        public const int ERROR_OK = 0;
        public const int ERROR_INTERNAL = 1;
        public const int ERROR_CERT_NOT_FOUND = 2;
        public const int ERROR_KEY_NOT_FOUND = 3;
        public const int ERROR_CANCELLED = 4;
        public const int ERROR_AUTHENTICATION_FAILED = 5;
        public const int ERROR_CRYPTO_DEVICE_FAILED = 6;

        private const string oidQcStatements = "1.3.6.1.5.5.7.1.3";

        private const string oidRSA = "1.2.840.113549.1.1.1";
        private const string oidECC = "1.2.840.10045.2.1";

        private const string hashNameSHA1 = "SHA1";
        private const string hashNameSHA256 = "SHA-256";
        private const string hashNameSHA384 = "SHA-384";
        private const string hashNameSHA512 = "SHA-512";

        private const string KIRIssuerName = "COPE SZAFIR";
        private const string MicrosoftName = "Microsoft";

        /// <summary>
        /// Providers whose keys isPrivKeyAccessible actually opens; IndexOf needs an exact,
        /// case-sensitive name match.
        /// </summary>
        private List<string> certProvWhiteList = new List<string>() { "cryptoCertum3 CSP", "cryptoCertum3 KSP"
                                            , "crypto3 CSP - profil zwykły", "crypto3 CSP - common sign", "crypto3 CSP" };

        /// <summary>
        /// Copies a property of the certificate context into data, with dataLen giving the buffer
        /// size; a nonzero return means success.
        /// </summary>
        [DllImport("Crypt32", CharSet = CharSet.Unicode)]
        public static extern uint CertGetCertificateContextProperty(
                    nint x509Ctx, uint propId, nint data, ref int dataLen);

        /// <summary>
        /// Layout of the provider info property; only pwszProvName is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct CRYPT_KEY_PROV_INFO
        {
            public nint pwszContainerName;              // LPWSTR
            public nint pwszProvName;                  // LPWSTR
            public UInt32 dwProvType;
            public UInt32 dwFlags;                      // CRYPT_MACHINE_KEYSET ...
            public UInt32 cProvParam;
            public nint rgProvParam;                   // PCRYPT_KEY_PROV_PARAM
            public UInt32 dwKeySpec;                    // szKEYSPEC_KEYEXCHANGE | szKEYSPEC_SIGNATURE
        }

        /// <summary>
        /// A certificate counts as qualified when any of its extensions has the QC statements OID,
        /// whatever that extension contains.
        /// </summary>
        private bool isQualifiedCertificate(X509Certificate2 x509)
        {
            var extEnu = x509.Extensions.GetEnumerator();
            while(extEnu.MoveNext())
            {
                if (extEnu.Current.Oid.Value == oidQcStatements)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads property 2 of the certificate context into a 1024-byte buffer, reads it as
        /// CRYPT_KEY_PROV_INFO and returns the provider name. It returns an empty string when the
        /// property is absent, does not fit the buffer, or any step throws.
        /// </summary>
        private string getCertProvName(X509Certificate2 x509)
        {
            string keyContainer = "";

            try
            {
                nint pData = Marshal.AllocHGlobal(1024);
                int dwSize = 1024;
                if (CertGetCertificateContextProperty(x509.Handle, 2, pData, ref dwSize) != 0)
                {
                    CRYPT_KEY_PROV_INFO info = (CRYPT_KEY_PROV_INFO) Marshal.PtrToStructure(pData, typeof(CRYPT_KEY_PROV_INFO));
                    keyContainer = Marshal.PtrToStringUni(info.pwszProvName);
                }
                Marshal.FreeHGlobal(pData);
            } catch { }

            return keyContainer;
        }

        /// <summary>
        /// Only certificates whose provider is on certProvWhiteList are probed; all others,
        /// including those with no provider name, pass unchecked. The probe opens the private key
        /// for RSA or ECC, and success depends only on whether that call throws. Any other key type
        /// fails the probe.
        /// </summary>
        private bool isPrivKeyAccessible(X509Certificate2 x509)
        {
            string provName = getCertProvName(x509);
            bool skipCheck = true;
            if (certProvWhiteList.IndexOf(provName) != -1)
            {
                skipCheck = false;
            }

            if (skipCheck)
            {
                // not check key
                return true;
            }

            MainForm.mLog.Log(false, "opening key in '" + provName + "' ... ", false);

            int tick = Environment.TickCount;
            bool success = true;
            switch (x509.PublicKey.Oid.Value)
            {
                case oidRSA:
                    try
                    {
                        RSA key = x509.GetRSAPrivateKey();
                    } catch
                    {
                        success = false;
                    }
                    break;
                case oidECC:
                    try
                    {
                        ECDsa key = x509.GetECDsaPrivateKey();
                    } catch 
                    {
                        success = false;
                    }
                    break;
                default:
                    success = false;
                    break;
            }

            if (success)
            {
                MainForm.mLog.Log(false, "ok", tick, true);
            } else
            {
                MainForm.mLog.Log(false, "failed", tick, true);
            }

            return success;
        }

        /// <summary>
        /// Upper-cases the name and returns the digest size in bytes, so "sha-256" gives 32.
        /// Unknown names, including "SHA256" without the hyphen, give 0.
        /// </summary>
        public int GetHashLength(string hashName)
        {
            switch (hashName.ToUpper())
            {
                case hashNameSHA1:
                    return 20;
                case hashNameSHA256:
                    return 32;
                case hashNameSHA384:
                    return 48;
                case hashNameSHA512:
                    return 64;
            }
            return 0;
        }

        /// <summary>
        /// Filters the store in one pass and converts the kept certificates in a second. Any filter
        /// value other than the qualified and non-qualified constants keeps both kinds, not only
        /// "all". ret is never changed, so the result is always ERROR_OK. A store that cannot be
        /// opened, or an error while enumerating, just yields fewer certificates.
        /// </summary>
        public int ListCerts(string filter,bool privKeyAccessible,out CertInfo[] retVal)
        {
            int ret = ERROR_OK;
            retVal = null;
            X509Certificate2Collection coll = new X509Certificate2Collection();
            X509Store store = new X509Store(StoreName.My);
            bool opened = true;
            try
            {
                store.Open(OpenFlags.OpenExistingOnly);
            } catch
            {
                opened = false;
            }
            if (opened)
            {
                try
                {
                    // cnt counts the certificates kept so far, and the log line numbers the next
                    // certificate examined with it.
                    int cnt = 1;
                    var enu = store.Certificates.GetEnumerator();
                    while (enu.MoveNext())
                    {
                        var item = enu.Current;
                        MainForm.mLog.Log(false, "cert " + cnt.ToString() + " sn: " + item.SerialNumber, true);
                        if (isQualifiedCertificate(item))
                        {
                            if (filter == CERT_FILTER_NON_QUALIFIED_ONLY)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            if (filter == CERT_FILTER_QUALIFIED_ONLY)
                            {
                                continue;
                            }
                        }
                        if (!privKeyAccessible || isPrivKeyAccessible(item))
                        {
                            coll.Add(item);
                            cnt++;
                        }
                    }
                } catch
                {

                }
            }
            try
            {
                store.Close();
            } catch
            {
            }

            if (ret == ERROR_OK)
            {
                // When nothing is kept, retVal stays null rather than an empty array; a
                // certificate whose fields throw while being read is skipped.
                if (coll.Count != 0)
                {
                    List<CertInfo> certList = new List<CertInfo> { };
                    var enu = coll.GetEnumerator();
                    while (enu.MoveNext())
                    {
                        var item = enu.Current;
                        var info = new CertInfo();
                        try
                        {
                            info.sn = item.SerialNumber;
                            info.qualified = isQualifiedCertificate(item);
                            info.issuer = item.GetNameInfo(X509NameType.SimpleName, true);
                            info.subject = item.GetNameInfo(X509NameType.SimpleName, false);
                            // Validity dates are UTC in the "u" pattern, yyyy-MM-dd HH:mm:ssZ.
                            // value is the Base64 DER that SignHash expects as its cert argument.
                            info.nbefore = item.NotBefore.ToUniversalTime().ToString("u");
                            info.nafter = item.NotAfter.ToUniversalTime().ToString("u");
                            info.value = Convert.ToBase64String(item.RawData);
                        } catch
                        {
                            continue;
                        }

                        certList.Add(info);
                    }
                    retVal = certList.ToArray();
                }
            }

            return ret;
        }

        public class CertInfo {
            public string sn;
            public Boolean qualified;
            public string subject;
            public string issuer;
            public string nbefore;
            public string nafter;
            public string value;
        }

        /// <summary>
        /// True when the issuer's simple name contains KIRIssuerName and the provider name contains
        /// MicrosoftName; for such a certificate, SignHash waits between signatures.
        /// </summary>
        private bool isGraphiteCard(X509Certificate2 x509)
        {
            if(x509.GetNameInfo(X509NameType.SimpleName, true).Contains(KIRIssuerName)
                && getCertProvName(x509).Contains(MicrosoftName))
            {
                return true;
            }

            return false;
        }

        public class Signature
        {
            public string hash;
            public string sign;
        }

        /// <summary>
        /// Signs each Base64 hash in hashes with the key of the certificate whose Base64 raw data
        /// equals cert exactly, returning one Signature per hash in the same order. hashName must
        /// match a constant exactly with no case folding, so "sha-256" returns ERROR_INTERNAL. Any
        /// failure returns a code with retVal null, so a batch never yields partial results. An
        /// empty hashes array returns ERROR_OK with an empty array.
        /// </summary>
        public int SignHash(string cert, string hashName, string [] hashes,out Signature[] retVal)
        {
            int ret = ERROR_INTERNAL;
            retVal = null;
            X509Certificate2 x509=null;
            HashAlgorithmName hashAlg=HashAlgorithmName.SHA256;
            X509Store store=null;

            switch (hashName)
            {
                case hashNameSHA1:
                    hashAlg = HashAlgorithmName.SHA1;
                    break;
                case hashNameSHA256:
                    hashAlg = HashAlgorithmName.SHA256;
                    break;
                case hashNameSHA384:
                    hashAlg = HashAlgorithmName.SHA384;
                    break;
                case hashNameSHA512:
                    hashAlg = HashAlgorithmName.SHA512;
                    break;
                default:
                    return ret;
            }

            // The finally block closes the store on every return after this point, including the
            // early returns inside the try.
            store = new X509Store(StoreName.My);
            try
            {
                try
                {
                    store.Open(OpenFlags.OpenExistingOnly);
                    var enu = store.Certificates.GetEnumerator();
                    while (enu.MoveNext())
                    {
                        var item = enu.Current;
                        if (Convert.ToBase64String(item.RawData) == cert)
                        {
                            x509 = item;
                            break;
                        }
                    }
                }
                catch
                {
                    return ret;
                }

                if (x509 == null)
                {
                    ret = ERROR_CERT_NOT_FOUND;
                    return ret;
                }

                RSA rsaKey = null;
                ECDsa ecdsaKey = null;

                MainForm.mLog.Log(false, "opening key in '" + getCertProvName(x509) + "' ... ", false);

                int tick = Environment.TickCount;

                try
                {
                    switch (x509.PublicKey.Oid.Value)
                    {
                        case oidRSA:
                            rsaKey = x509.GetRSAPrivateKey();
                            break;
                        case oidECC:
                            ecdsaKey = x509.GetECDsaPrivateKey();
                            break;
                    }
                } catch(Exception e)
                {
                    // The exception's HResult, read as unsigned, picks the code. The first group
                    // of values gives ERROR_CANCELLED, the second gives
                    // ERROR_AUTHENTICATION_FAILED, and any other value gives ERROR_KEY_NOT_FOUND.
                    // The signing loop below uses the same groups but falls back to
                    // ERROR_CRYPTO_DEVICE_FAILED.
                    switch (((uint)e.HResult))
                    {
                        case 1223:       // 0x800704C7
                        case 0x80090036:
                        case 0x8010006E:
                            ret = ERROR_CANCELLED;
                            break;
                        case 0x8010002A:
                        case 0x8010006B:
                        case 0x8010006C:
                            ret = ERROR_AUTHENTICATION_FAILED;
                            break;
                        default:
                            ret = ERROR_KEY_NOT_FOUND;
                            break;
                    }
                    MainForm.mLog.Log(false, "failed, error = " + e.HResult.ToString("X") + "H", tick, true);
                    return ret;
                }

                MainForm.mLog.Log(false, "ok", tick, true);

                Signature[] signList = new Signature[hashes.Length];

                MainForm.mLog.Log(false, "signing ... ", false);


                try
                {
                    for (int i = 0; i < signList.Length; i++)
                    {
                        Signature item = new Signature();
                        item.hash = hashes[i];
                        tick = Environment.TickCount;
                        // From the second hash on, each signature is preceded by a 2000 ms pause
                        // for certificates matched by isGraphiteCard, so three hashes add 4
                        // seconds.
                        if (i > 0)
                        {
                            if (isGraphiteCard(x509))
                            {
                                System.Threading.Thread.Sleep(2000);
                            }
                        }
                        switch (x509.PublicKey.Oid.Value)
                        {
                            // RSA signs with PKCS#1 v1.5 padding and hashAlg. The ECDSA overload
                            // takes only the digest, so hashAlg plays no part there. Each hash
                            // must be valid Base64, or the whole call fails.
                            case oidRSA:
                                item.sign = Convert.ToBase64String(rsaKey.SignHash(Convert.FromBase64String(hashes[i]),
                                    hashAlg, RSASignaturePadding.Pkcs1));
                                break;
                            case oidECC:
                                item.sign = Convert.ToBase64String(ecdsaKey.SignHash(Convert.FromBase64String(hashes[i])));
                                break;
                        }
                        MainForm.mLog.Log(false, "", tick, false);
                        signList[i] = item;
                    }
                }
                catch (Exception e)
                {
                    switch (((uint)e.HResult))
                    {
                        case 1223:       // 0x800704C7
                        case 0x80090036:
                        case 0x8010006E:
                            ret = ERROR_CANCELLED;
                            break;
                        case 0x8010002A:
                        case 0x8010006B:
                        case 0x8010006C:
                            ret = ERROR_AUTHENTICATION_FAILED;
                            break;
                        default:
                            ret = ERROR_CRYPTO_DEVICE_FAILED;
                            break;
                    }
                    MainForm.mLog.Log(false, " failed, error = " + e.HResult.ToString("X") + "H", tick, true);
                    return ret;
                }

                MainForm.mLog.Log(false, " ok", 0, true);
                ret = ERROR_OK;
                retVal = signList;
            }
            finally
            {
                try
                {
                    if (store != null)
                    {
                        store.Close();
                    }
                }
                catch
                {
                }
            }

            return ret;
        }
    }
}
