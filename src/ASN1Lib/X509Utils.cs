/*
 * Builds and reads X.509 certificate and certification-request structures as Asn1TLV trees.
 * getAlgIDFromAlgorithmInfo compares an AlgorithmIdentifier's OID with the named byte arrays and
 * maps it to one of the small uint constants, checking or copying out parameters for some
 * algorithms; the PKCS#7 decoders and parseCertificate depend on it. The create methods assemble
 * trees bottom-up: string attributes into RDNs, a list of RDNs into a Name, a Name and key into a
 * request info, and a signed TBS into a certificate. The parse methods check tags and child counts
 * and report failure with false, null or an empty string.
 */
using System;
using System.Collections.Generic;

namespace ASN1Lib
{
    public static class X509Utils
    {
        /// <summary>
        /// Holds attribute-type OID contents only, without tag or length bytes. They are the values
        /// that createStringAttribute writes and getNameStringAttribute compares against.
        /// </summary>
        public static readonly byte[] nameAttributeOIDCountryName = new byte[] { 0x55, 0x04, 0x06 };
        public static readonly byte[] nameAttributeOIDStateOrProvinceName = new byte[] { 0x55, 0x04, 0x08 };
        public static readonly byte[] nameAttributeOIDLocalityName = new byte[] { 0x55, 0x04, 0x07 };
        public static readonly byte[] nameAttributeOIDPostalAddress = new byte[] { 0x55, 0x04, 0x10 };
        public static readonly byte[] nameAttributeOIDOrganizationName = new byte[] { 0x55, 0x04, 0x0a };
        public static readonly byte[] nameAttributeOIDOrganizationalUnitName = new byte[] { 0x55, 0x04, 0x0b };
        public static readonly byte[] nameAttributeOIDTitle = new byte[] { 0x55, 0x04, 0x0c };
        public static readonly byte[] nameAttributeOIDName = new byte[] { 0x55, 0x04, 0x29 };
        public static readonly byte[] nameAttributeOIDCommonName = new byte[] { 0x55, 0x04, 0x03 };
        public static readonly byte[] nameAttributeOIDSurname = new byte[] { 0x55, 0x04, 0x04 };
        public static readonly byte[] nameAttributeOIDGivenName = new byte[] { 0x55, 0x04, 0x2a };
        public static readonly byte[] nameAttributeOIDEmailAddress = new byte[] { 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x09, 0x01 };
        public static readonly byte[] nameAttributeOIDSerialNumber = new byte[] { 0x55, 0x04, 0x05 };
        public static readonly byte[] nameAttributeOIDPseudonym = new byte[] { 0x55, 0x04, 0x41 };

        /// <summary>
        /// These are compared with the value of an AlgorithmIdentifier's first child. oidSha1,
        /// oidSha256 and oidEcPublicKey are not among the arrays getAlgIDFromAlgorithmInfo checks,
        /// so an identifier using them maps to 0.
        /// </summary>
        public static readonly byte[] oidSha1 = new byte[] { 0x2b, 0x0e, 0x03, 0x02, 0x1a };
        public static readonly byte[] oidSha256 = new byte[] { 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01 };
        public static readonly byte[] oidRSAEncryption = new byte[] { 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x01 };
        public static readonly byte[] oidRSAEncryptionOAEP = new byte[] { 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x07 };
        public static readonly byte[] oidSha1WithRSAEncryption = new byte[] { 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x05 };
        public static readonly byte[] oidSha256WithRSAEncryption = new byte[] { 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x0b };
        public static readonly byte[] oidSha384WithRSAEncryption = new byte[] { 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x0c };
        public static readonly byte[] oidSha512WithRSAEncryption = new byte[] { 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x0d };
        public static readonly byte[] oidAes256Cbc = new byte[] { 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x01, 0x2A };
        public static readonly byte[] oidEcPublicKey = new byte[] { 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x02, 0x01 };
        public static readonly byte[] oidEcdsaWithSHA1 = new byte[] { 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x04, 0x01 };
        public static readonly byte[] oidEcdsaWithSHA256 = new byte[] { 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x04, 0x03, 0x02 };
        public static readonly byte[] oidEcdsaWithSHA384 = new byte[] { 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x04, 0x03, 0x03 };
        public static readonly byte[] oidEcdsaWithSHA512 = new byte[] { 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x04, 0x03, 0x04 };

        /// <summary>
        /// These are the IDs returned by getAlgIDFromAlgorithmInfo. 0 is left unused so that it can
        /// signal an unknown or malformed identifier, which is why every caller tests the result
        /// against 0.
        /// </summary>
        public const uint rsaEncryption_PKCS1 = 1;
        public const uint rsaEncryption_OAEP = 2;
        public const uint sha1WithRSAEncryption = 3;
        public const uint sha256WithRSAEncryption = 4;
        public const uint sha384WithRSAEncryption = 5;
        public const uint sha512WithRSAEncryption = 6;
        public const uint ecdsaWithSHA1 = 7;
        public const uint ecdsaWithSHA256 = 8;
        public const uint ecdsaWithSHA384 = 9;
        public const uint ecdsaWithSHA512 = 10;
        public const uint aes256cbc = 11;

        /// <summary>
        /// Maps SEQUENCE { OID, optional parameters } to an algorithm ID by comparing the OID with
        /// each known array in turn, then applies per-algorithm parameter rules. It returns 0 for
        /// any structural mismatch, unknown OID or broken parameter rule.
        /// </summary>
        public static UInt32 getAlgIDFromAlgorithmInfo(Asn1TLV tlv, out Byte[] algParam)
        {
            // Set first so the out parameter is defined on every early return; only the aes256cbc
            // path replaces it.
            algParam = null;

            if (tlv == null)
            { 
                return 0; 
            }
            if (tlv.tag != 0x30)
            { 
                return 0;
            }
            if (tlv.valList == null)
            { 
                return 0; 
            }
            // The parameters child may be absent here; whether that is allowed is decided per
            // algorithm in the switch below.
            if (tlv.valList.Count != 1 && tlv.valList.Count != 2)
            { 
                return 0;
            }
            if (tlv.valList[0].tag != 0x06)
            { 
                return 0; 
            }
            UInt32 algID = 0;
            if (Asn1Utils.byteArrayCompare(tlv.valList[0].val, oidRSAEncryption))
            {
                algID = rsaEncryption_PKCS1;
            }
            else if (Asn1Utils.byteArrayCompare(tlv.valList[0].val, oidSha1WithRSAEncryption))
            {
                algID = sha1WithRSAEncryption;
            }
            else if (Asn1Utils.byteArrayCompare(tlv.valList[0].val, oidSha256WithRSAEncryption))
            {
                algID = sha256WithRSAEncryption;
            }
            else if (Asn1Utils.byteArrayCompare(tlv.valList[0].val, oidSha384WithRSAEncryption))
            {
                algID = sha384WithRSAEncryption;
            }
            else if (Asn1Utils.byteArrayCompare(tlv.valList[0].val, oidSha512WithRSAEncryption))
            {
                algID = sha512WithRSAEncryption;
            }
            else if (Asn1Utils.byteArrayCompare(tlv.valList[0].val, oidRSAEncryptionOAEP))
            {
                algID = rsaEncryption_OAEP;
            }
            else if (Asn1Utils.byteArrayCompare(tlv.valList[0].val, oidAes256Cbc))
            {
                algID = X509Utils.aes256cbc;
            }
            else if (Asn1Utils.byteArrayCompare(tlv.valList[0].val, oidEcdsaWithSHA1))
            {
                algID = X509Utils.ecdsaWithSHA1;
            }
            else if (Asn1Utils.byteArrayCompare(tlv.valList[0].val, oidEcdsaWithSHA256))
            {
                algID = X509Utils.ecdsaWithSHA256;
            }
            else if (Asn1Utils.byteArrayCompare(tlv.valList[0].val, oidEcdsaWithSHA384))
            {
                algID = X509Utils.ecdsaWithSHA384;
            }
            else if (Asn1Utils.byteArrayCompare(tlv.valList[0].val, oidEcdsaWithSHA512))
            {
                algID = X509Utils.ecdsaWithSHA512;
            }
            if (algID == 0)
            {
                return 0; 
            }
 
            // sha256/384/512WithRSAEncryption and all four ECDSA IDs have no case, so any second
            // child, or none, is accepted for them.
            switch (algID)
            { 
              case rsaEncryption_PKCS1:
              case sha1WithRSAEncryption:
                // For rsaEncryption_PKCS1 and sha1WithRSAEncryption, parameters may be absent or a
                // NULL (0x05) with no value. Any other second child gives 0.
                if (tlv.valList.Count == 2)
                {
                    if (tlv.valList[1].tag != 0x05)
                    { 
                        return 0; 
                    }
                    if (tlv.valList[1].val != null)
                    { 
                        return 0;
                    }
                }
                break;
         
              case rsaEncryption_OAEP:
                // OAEP requires a second child, and it must be a SEQUENCE whose val is null; a
                // SEQUENCE with value bytes returns 0.
                if (tlv.valList.Count != 2)
                { 
                    return 0;
                }
                if (tlv.valList[1].tag != 0x30)
                { 
                    return 0; 
                }
                if (tlv.valList[1].val != null)
                { 
                    return 0;
                }
                break;

              case X509Utils.aes256cbc:
                if (tlv.valList.Count != 2)
                { 
                    return 0; 
                }
                if (tlv.valList[1].tag != 0x04)
                { 
                    return 0; 
                }
                if (tlv.valList[1].val == null)
                { 
                    return 0;
                }
                // The length must be exactly 16. For example, a 15- or 17-byte OCTET STRING
                // returns 0 and leaves algParam null.
                if (tlv.valList[1].val.Length != 16)
                { 
                    return 0; 
                }
                // A fresh array receives the bytes, so a caller changing algParam does not change
                // the decoded TLV tree.
                algParam = new byte[16];
                Array.Copy(tlv.valList[1].val, algParam, 16);
                break;
            }
            return algID;
        }

        /// <summary>
        /// Builds one RDN as SET (49) holding SEQUENCE (48) { OID (6), value }. stringType serves
        /// both as the value's tag and as the type passed to encodeString, and the method returns
        /// null when encodeString gives null.
        /// </summary>
        public static Asn1TLV createStringAttribute(Byte[] oid, String value, UInt32 stringType)
        {
            Asn1TLV attribute = new Asn1TLV(49);
            attribute.valList = new List<Asn1TLV>();
            {
                attribute.valList.Add(new Asn1TLV(48));
                attribute.valList[0].valList = new List<Asn1TLV>();
                {
                    attribute.valList[0].valList.Add(new Asn1TLV(6, oid));
                    attribute.valList[0].valList.Add(new Asn1TLV(stringType, Asn1Utils.encodeString(stringType, value)));
                    if (attribute.valList[0].valList[1].val == null)
                    {
                        return null;
                    }
                }
            }
            return attribute;
        }

        public static String getNameStringAttribute(Asn1TLV name, byte[] oidValue)
        {
            // An empty string is returned for a null or non-SEQUENCE name and for no match, so a
            // missing attribute and an empty value cannot be told apart.
            if (name == null) return("");
            if (name.tag != 0x30) return ("");
            if (name.valList == null) return ("");
            foreach (Asn1TLV attribute in name.valList)
            {
                // Only RDNs with exactly one type-and-value pair are examined; multi-valued RDNs
                // and malformed entries are skipped rather than failing, and the first match wins.
                if (attribute.tag == 0x31 &&
                    attribute.valList != null &&
                    attribute.valList.Count == 1 &&
                    attribute.valList[0].tag == 0x30 &&
                    attribute.valList[0].valList != null &&
                    attribute.valList[0].valList.Count == 2 &&
                    attribute.valList[0].valList[0].tag == 0x06 &&
                    Asn1Utils.byteArrayCompare(attribute.valList[0].valList[0].val, oidValue))
                {
                    // UTF8String (0x0C) is decoded with the true flag; every other string tag,
                    // such as PrintableString, goes through the false path.
                    if(attribute.valList[0].valList[1].tag == 0x0C)
                    { 
                        return Asn1Utils.decodeString(true, attribute.valList[0].valList[1].val);
                    } 
                    return Asn1Utils.decodeString(false, attribute.valList[0].valList[1].val);
                }
            }
            return ("");
        }

        /// <summary>
        /// Builds SET { SEQUENCE { postal-address OID, SEQUENCE of UTF8String } } with one
        /// UTF8String (12) per entry of addr, in order. addr must not be null, because foreach
        /// throws on a null array.
        /// </summary>
        public static Asn1TLV createPostalAddressAttribute(String[] addr)
        {
            Asn1TLV attribute = new Asn1TLV(49);
            attribute.valList = new List<Asn1TLV>();
            {
                attribute.valList.Add(new Asn1TLV(48));
                attribute.valList[0].valList = new List<Asn1TLV>();
                {
                    attribute.valList[0].valList.Add(new Asn1TLV(6, nameAttributeOIDPostalAddress));
                    attribute.valList[0].valList.Add(new Asn1TLV(48));
                    attribute.valList[0].valList[1].valList = new List<Asn1TLV>();
                    foreach (String line in addr)
                    {
                        attribute.valList[0].valList[1].valList.Add(new Asn1TLV(12, Asn1Utils.encodeString(12, line)));
                    }
                }
            }
            return attribute;
        }

        public static Asn1TLV createName(List<Asn1TLV> attributes)
        {
            // The attribute list is stored by reference, so items added to it afterwards appear in
            // the Name. Its order is the RDN order in the encoding.
            Asn1TLV Name = new Asn1TLV(48);
            Name.valList = attributes;
            return (Name);
        }

        /// <summary>
        /// Produces SEQUENCE { INTEGER 0, subject, publicKeyInfo, empty [0] attributes }, the
        /// four-child shape that parseCertificationRequestInfo checks. subject and publicKeyInfo
        /// are inserted as given, without validation.
        /// </summary>
        public static Asn1TLV createCertificationRequestInfo(Asn1TLV subject, Asn1TLV publicKeyInfo)
        {
            Asn1TLV certReqInfo = new Asn1TLV(48);
            certReqInfo.valList = new List<Asn1TLV>();
            {
                certReqInfo.valList.Add(new Asn1TLV(2, Asn1Utils.encodeIntegerFromUInt(0))); //version number
                certReqInfo.valList.Add(subject); //subject
                certReqInfo.valList.Add(publicKeyInfo); //subject public key info
                certReqInfo.valList.Add(new Asn1TLV(0xA0)); //attributes
            }
            return certReqInfo;
        }

        /// <summary>
        /// Checks the same four-child shape. name is assigned as soon as its tag passes, so it may
        /// already be non-null when a later check returns false; the outputs are reliable only when
        /// the result is true.
        /// </summary>
        public static Boolean parseCertificationRequestInfo(Asn1TLV certReqInfo, out Asn1TLV name, out Asn1TLV subjectPublicKeyInfo)
        {
            name = null;
            subjectPublicKeyInfo = null;

            if (certReqInfo == null) return false;
            if (certReqInfo.tag != 0x30) return false;
            if (certReqInfo.valList == null) return false;
            if (certReqInfo.valList.Count != 4) return false;
            if (certReqInfo.valList[0].tag != 0x02) return false;
            if (Asn1Utils.decodeInteger2Int(certReqInfo.valList[0].val) != 0) return false;
            if (certReqInfo.valList[1].tag != 0x30) return false;
            name = certReqInfo.valList[1];
            if (certReqInfo.valList[2].tag != 0x30) return false;
            // Only the SEQUENCE tag and the presence of val are checked here; the contents of the
            // key info are not inspected.
            if (certReqInfo.valList[2].val == null) return false;
            subjectPublicKeyInfo = certReqInfo.valList[2];
            if (certReqInfo.valList[3].tag != 0xA0) return false;
            return true;
        }

        /// <summary>
        /// Converts a SubjectPublicKeyInfo TLV into a .NET PublicKey. After the outer and algorithm
        /// SEQUENCE shapes are checked, the BIT STRING content of the second child becomes the key
        /// value, with empty parameters and a fixed Oid string whatever algorithm OID the input
        /// names. Any exception from decoding or construction gives null.
        /// </summary>
        public static System.Security.Cryptography.X509Certificates.PublicKey subjectPublicKeyInfo2PublicKey(Asn1TLV pubKeyInfo)
        {
            if (pubKeyInfo == null) return null;
            if (pubKeyInfo.tag != 0x30) return null;
            if (pubKeyInfo.valList == null) return null;
            if (pubKeyInfo.valList.Count != 2) return null;
            if (pubKeyInfo.valList[0].tag != 0x30) return null;
            if (pubKeyInfo.valList[0].valList == null) return null; 
            if (pubKeyInfo.valList[0].valList.Count != 2) return null;
            if (pubKeyInfo.valList[0].valList[0].tag != 0x06) return null;
            System.Security.Cryptography.X509Certificates.PublicKey pubKey = null;
            try
            {
                // Receives the bit-string unused-bit count, which is then ignored.
                UInt32 unusedBits = 0;
                pubKey = new System.Security.Cryptography.X509Certificates.PublicKey(
                    new System.Security.Cryptography.Oid("1.2.840.113549.1.1.1"),
                    new System.Security.Cryptography.AsnEncodedData(new byte[0]),
                    new System.Security.Cryptography.AsnEncodedData(Asn1Utils.decodeBitString2ByteArray(pubKeyInfo.valList[1].val, ref unusedBits))
                    );
            }
            catch
            {
                return null;
            }
            return pubKey;
        }

        /// <summary>
        /// Holds the seven fields after the version as references into the parsed tree. The version
        /// is not kept because parseTBSCertificate accepts only one value.
        /// </summary>
        public class TBSCertificate
        {
            public Asn1TLV serialNumber;
            public Asn1TLV signature;
            public Asn1TLV issuerName;
            public Asn1TLV validity;
            public Asn1TLV subjectName;
            public Asn1TLV subjectPublicKeyInfo;
            public Asn1TLV extensions;
        }

        /// <summary>
        /// tbsCertificate must already be a complete DER encoding, and signatureOid holds OID
        /// content bytes. rsaSignature chooses a NULL algorithm parameter and a raw BIT STRING
        /// signature, while false builds an ECDSA r/s SEQUENCE. The result is a SEQUENCE (48) whose
        /// value is the three encodings joined together.
        /// </summary>
        public static Asn1TLV createCertificate(Byte[] tbsCertificate, Byte[] signatureOid, Boolean rsaSignature, Byte[] signatureValue)
        {
            Asn1TLV signatureAlgorithm = new Asn1TLV(48);
            signatureAlgorithm.valList = new List<Asn1TLV>();
            {
                signatureAlgorithm.valList.Add(new Asn1TLV(6, signatureOid));
                if (rsaSignature)
                {
                    signatureAlgorithm.valList.Add(new Asn1TLV(5));
                }
            }
            Byte[] signatureAlgorithmEncoded = signatureAlgorithm.Encode();

            Byte[] signatureValueEncoded = null;
            if (rsaSignature)
            {
                Asn1TLV RSAsignatureValue = new Asn1TLV(3, Asn1Utils.encodeBitStringFromByteArray(signatureValue, false));
                signatureValueEncoded = RSAsignatureValue.Encode();
            }
            else
            {
                // The ECDSA input is read as r followed by s in equal halves. For example, 64
                // bytes give r = bytes 0..31 and s = bytes 32..63, and with an odd length the last
                // byte falls in neither half.
                Byte[] r = new Byte[signatureValue.Length / 2];
                Array.Copy(signatureValue, 0, r, 0, signatureValue.Length / 2);
                Byte[] s = new Byte[signatureValue.Length / 2];
                Array.Copy(signatureValue, signatureValue.Length / 2, s, 0, signatureValue.Length / 2);
                // Leading zeros are stripped and then one zero byte is put back if the top bit is
                // set, so each INTEGER is minimal and positive. For example, r = 00 00 9A… (32
                // bytes) becomes 9A… (30 bytes), then 00 9A… (31 bytes).
                while (r[0] == 0)
                {
                    Byte[] temp = new Byte[r.Length - 1];
                    Array.Copy(r, 1, temp, 0, r.Length - 1);
                    r = temp;
                }
                if ((r[0] & 0x80) != 0)
                {
                    Byte[] temp = new Byte[r.Length + 1];
                    temp[0] = 0;
                    Array.Copy(r, 0, temp, 1, r.Length);
                    r = temp;
                }
                while (s[0] == 0)
                {
                    Byte[] temp = new Byte[s.Length - 1];
                    Array.Copy(s, 1, temp, 0, s.Length - 1);
                    s = temp;
                }
                if ((s[0] & 0x80) != 0)
                {
                    Byte[] temp = new Byte[s.Length + 1];
                    temp[0] = 0;
                    Array.Copy(s, 0, temp, 1, s.Length);
                    s = temp;
                }
                Asn1TLV ECsignatureValue = new Asn1TLV(48);
                ECsignatureValue.valList = new List<Asn1TLV>();
                {
                    ECsignatureValue.valList.Add(new Asn1TLV(2, r));
                    ECsignatureValue.valList.Add(new Asn1TLV(2, s));
                }
                // The r/s SEQUENCE is DER-encoded first and then carried as the content of the
                // signature BIT STRING.
                Byte[] ECsignatureValueEncoded = ECsignatureValue.Encode();
                Asn1TLV asn1_sigValEcdsa = new Asn1TLV(3, Asn1Utils.encodeBitStringFromByteArray(ECsignatureValueEncoded, false));
                signatureValueEncoded = asn1_sigValEcdsa.Encode();
            }

            // The parts are joined in Certificate field order: TBS, then signature algorithm, then
            // signature value. The array becomes the value of the outer SEQUENCE.
            Byte[] Certificate = new Byte[tbsCertificate.Length + signatureAlgorithmEncoded.Length + signatureValueEncoded.Length];
            Array.Copy(tbsCertificate, 0, Certificate, 0, tbsCertificate.Length);
            Array.Copy(signatureAlgorithmEncoded, 0, Certificate, tbsCertificate.Length, signatureAlgorithmEncoded.Length);
            Array.Copy(signatureValueEncoded, 0, Certificate, tbsCertificate.Length + signatureAlgorithmEncoded.Length, signatureValueEncoded.Length);

            return(new Asn1TLV(48, Certificate));
        }

        /// <summary>
        /// Splits an encoded certificate into its three children. algID is a ref parameter but is
        /// reset to 0 at once, so its incoming value is ignored. Outputs assigned before a later
        /// failure, such as tbsCertificate, stay set when false is returned.
        /// </summary>
        public static Boolean parseCertificate(Byte[] certBody, out Byte[] tbsCertificate, ref uint algID, out Byte[] algParam, out Byte[] signature)
        {
            tbsCertificate = null;
            algID = 0;
            algParam = null;
            signature = null;

            Asn1TLV cert = Asn1TLV.decodeTLV(certBody);
            if (cert == null)
            {
                return (false);
            }
            if (cert.tag != 0x30)
            {
                return (false);
            }
            if (cert.valList == null)
            {
                return (false);
            }
            if (cert.valList.Count != 3)
            {
                return (false);
            }

            // The first child is re-encoded from its tag and value so that parseTBSCertificate can
            // decode it on its own.
            tbsCertificate = Asn1Utils.encodeDer(cert.valList[0].tag, cert.valList[0].val);
            algID = X509Utils.getAlgIDFromAlgorithmInfo(cert.valList[1], out algParam);
            if (algID == 0)
            {
                return (false);
            }
            if (cert.valList[2].tag != 0x03)
            {
                return (false);
            }
            // The unused-bit count is discarded; the signature is taken as whole bytes.
            UInt32 unusedBits = 0;
            signature = Asn1Utils.decodeBitString2ByteArray(cert.valList[2].val, ref unusedBits);
            if (signature == null)
            {
                return (false);
            }

            return(true);
        }

        public static Boolean parseTBSCertificate(byte[] tbsCertificate, out TBSCertificate certData)
        {
            certData = null;
            // The input must decode to exactly one top-level TLV, so trailing bytes after the TBS
            // SEQUENCE cause rejection.
            List<Asn1TLV> tlvSeq = Asn1TLV.decodeTLVList(tbsCertificate);
            if (tlvSeq == null)
            {
                return(false);
            }
            if (tlvSeq.Count != 1)
            {
                return(false);
            }
            if (tlvSeq[0].tag != 0x30)
            {
                return(false);
            }
            if (tlvSeq[0].valList == null)
            {
                return(false);
            }
            // Exactly eight children are needed: explicit [0] version, serial INTEGER, five
            // SEQUENCEs and [3] extensions (0xA3). A TBS without a version or extensions, or with
            // unique IDs, has a different count and is rejected.
            if (tlvSeq[0].valList.Count != 8)
            {
                return(false);
            }
            if (tlvSeq[0].valList[0].tag != 0xA0)
            {
                return(false);
            }
            if (tlvSeq[0].valList[0].valList == null) return false;
            if (tlvSeq[0].valList[0].valList.Count != 1) return false;
            if (tlvSeq[0].valList[0].valList[0].tag != 0x02) return false;
            // The version INTEGER must be the single byte 2; any other value, or a longer
            // encoding, fails.
            if (tlvSeq[0].valList[0].valList[0].val.Length != 1) return false;
            if (tlvSeq[0].valList[0].valList[0].val[0] != 0x02) return false;
            if (tlvSeq[0].valList[1].tag != 0x02)
            {
                return(false);
            }
            if (tlvSeq[0].valList[2].tag != 0x30)
            {
                return(false);
            }
            if (tlvSeq[0].valList[3].tag != 0x30)
            {
                return(false);
            }
            if (tlvSeq[0].valList[4].tag != 0x30)
            {
                return(false);
            }
            if (tlvSeq[0].valList[5].tag != 0x30)
            {
                return(false);
            }
            if (tlvSeq[0].valList[6].tag != 0x30)
            {
                return(false);
            }
            if (tlvSeq[0].valList[7].tag != 0xA3)
            {
                return(false);
            };

            // certData is built only after every check passes, so it stays null whenever false is
            // returned.
            certData = new TBSCertificate
            {
                serialNumber = tlvSeq[0].valList[1],
                signature = tlvSeq[0].valList[2],
                issuerName = tlvSeq[0].valList[3],
                validity = tlvSeq[0].valList[4],
                subjectName = tlvSeq[0].valList[5],
                subjectPublicKeyInfo = tlvSeq[0].valList[6],
                extensions = tlvSeq[0].valList[7]};

            return (true);
        }
    }
}
