/*
 * Holds RSA keys as unsigned big-endian byte arrays and converts them to and from their DER forms.
 * A public key passes through three layers: PKCS1RSAPublicKey, the SEQUENCE of modulus and
 * exponent built by encodeRSAPublicKey, and the outer structure from RSAPublicKey2PublicKeyInfo,
 * which puts that SEQUENCE's DER in a BIT STRING. Decoding runs PublicKeyInfo2RSAPublicKey and
 * then decodeRSAPublicKey.
 */
using System;
using System.Collections.Generic;
namespace ASN1Lib
{
    public class PKCS1RSAPublicKey
    {
        public byte[] n;
        public byte[] e;

        public PKCS1RSAPublicKey()
        {

        }

        /// <summary>
        /// Both arrays are cloned, so later changes to the caller's arrays do not reach the key.
        /// </summary>
        public PKCS1RSAPublicKey(byte[] modulus, byte[] exponent)
        {
            n = (byte[])modulus.Clone();
            e = (byte[])exponent.Clone();
        }
    }

    public class PKCS1RSAPrivateKey
    {
        public byte[] n;
        public byte[] e;
        public byte[] d;
        public byte[] p;
        public byte[] q;
        public byte[] dmodp1;
        public byte[] dmodq1;
        public byte[] invqmodp;

        public PKCS1RSAPrivateKey()
        {

        }
    }

    public static class PKCS1Utils
    {
        /// <summary>
        /// Takes SEQUENCE { INTEGER modulus, INTEGER exponent }; decodeInteger2ByteArray drops any
        /// leading 00 sign byte.
        /// </summary>
        public static PKCS1RSAPublicKey decodeRSAPublicKey(Asn1TLV rsa)
        {
            if (rsa == null) { return null; }
            if (rsa.tag != 0x30) { return null; }
            if (rsa.valList == null) { return null; }
            if (rsa.valList.Count != 2) { return null; }
            if (rsa.valList[0].tag != 2) { return null; }
            if (rsa.valList[1].tag != 2) { return null; }
            return new PKCS1RSAPublicKey() { n = Asn1Utils.decodeInteger2ByteArray(rsa.valList[0].val), e = Asn1Utils.decodeInteger2ByteArray(rsa.valList[1].val) };
        }

        public static Asn1TLV encodeRSAPublicKey(PKCS1RSAPublicKey pubKey)
        {
            if (pubKey == null) { return null; }
            Asn1TLV rsa = new Asn1TLV(); rsa.tag = 0x30; rsa.valList = new List<Asn1TLV>();
            // encodeIntegerFromByteArray puts the 00 back when the top bit is set, so a modulus
            // starting at 0x80 or above gets a leading 00.
            rsa.valList.Add(new Asn1TLV(2, Asn1Utils.encodeIntegerFromByteArray(pubKey.n)));
            rsa.valList.Add(new Asn1TLV(2, Asn1Utils.encodeIntegerFromByteArray(pubKey.e)));
            return rsa;
        }

        /// <summary>
        /// Takes the already built RSA public key node, not a PKCS1RSAPublicKey. Its DER goes into
        /// the BIT STRING with zero unused bits, next to the rsaEncryption OID and NULL parameters.
        /// </summary>
        public static Asn1TLV RSAPublicKey2PublicKeyInfo(Asn1TLV rsaPublicKey)
        {
            if (rsaPublicKey == null) { return null; }
            Asn1TLV pubKeyInfo = new Asn1TLV(); pubKeyInfo.tag = 0x30; pubKeyInfo.valList = new List<Asn1TLV>();
            pubKeyInfo.valList.Add(new Asn1TLV(0x30, null));
            pubKeyInfo.valList[0].valList = new List<Asn1TLV>();
            pubKeyInfo.valList[0].valList.Add(new Asn1TLV(6, X509Utils.oidRSAEncryption));
            pubKeyInfo.valList[0].valList.Add(new Asn1TLV(5, null));
            pubKeyInfo.valList.Add(new Asn1TLV(3,
                Asn1Utils.encodeBitStringFromByteArray(rsaPublicKey.Encode(), false))
            );
            return pubKeyInfo;
        }

        /// <summary>
        /// Only the algorithm OID is checked, and the parameters are not examined. Returns the
        /// inner key as a TLV tree ready for decodeRSAPublicKey, or null on any mismatch.
        /// </summary>
        public static Asn1TLV PublicKeyInfo2RSAPublicKey(Asn1TLV pubKeyInfo)
        {
            if (pubKeyInfo == null) { return null; }
            if (pubKeyInfo.tag != 0x30) { return null; }
            if (pubKeyInfo.valList == null) { return null; }
            if (pubKeyInfo.valList.Count != 2) { return null; }
            if (pubKeyInfo.valList[0].tag != 0x30) { return null; }
            if (pubKeyInfo.valList[0].valList == null) { return null; }
            if (pubKeyInfo.valList[0].valList.Count < 1) { return null; }
            if (pubKeyInfo.valList[0].valList[0].tag != 6) { return null; }
            if (!Asn1Utils.byteArrayCompare(pubKeyInfo.valList[0].valList[0].val, X509Utils.oidRSAEncryption))
            { return null; }
            if (pubKeyInfo.valList[1].tag != 3) { return null; }
            uint ub = 0;
            byte[] aux = Asn1Utils.decodeBitString2ByteArray(pubKeyInfo.valList[1].val, ref ub);
            if (aux == null) { return null; }
            return Asn1TLV.decodeTLV(aux);
        }

        /// <summary>
        /// Expects nine INTEGERs with version 0 first, followed in order by the modulus, public
        /// exponent, private exponent, the two primes, the two CRT exponents and the CRT
        /// coefficient.
        /// </summary>
        public static PKCS1RSAPrivateKey decodeRSAPrivateKey(Asn1TLV rsa)
        {
            if (rsa == null) { return null; }
            if (rsa.tag != 0x30) { return null; }
            if (rsa.valList == null) { return null; }
            if (rsa.valList.Count != 9) { return null; }
            for (int i = 0; i < rsa.valList.Count; i++)
            {
                if (rsa.valList[i].tag != 2) { return null; }
            }
            if (Asn1Utils.decodeInteger2Int(rsa.valList[0].val) != 0) { return null; }
            return new PKCS1RSAPrivateKey()
            {
                n = Asn1Utils.decodeInteger2ByteArray(rsa.valList[1].val),
                e = Asn1Utils.decodeInteger2ByteArray(rsa.valList[2].val),
                d = Asn1Utils.decodeInteger2ByteArray(rsa.valList[3].val),
                p = Asn1Utils.decodeInteger2ByteArray(rsa.valList[4].val),
                q = Asn1Utils.decodeInteger2ByteArray(rsa.valList[5].val),
                dmodp1 = Asn1Utils.decodeInteger2ByteArray(rsa.valList[6].val),
                dmodq1 = Asn1Utils.decodeInteger2ByteArray(rsa.valList[7].val),
                invqmodp = Asn1Utils.decodeInteger2ByteArray(rsa.valList[8].val)
            };
        }

        /// <summary>
        /// Builds SEQUENCE { SEQUENCE { oid, NULL }, OCTET STRING }. The hash becomes the OCTET
        /// STRING, so it must be the hash value that the signature covers.
        /// </summary>
        public static Asn1TLV createDigestInfo(byte[] oid, byte[] hash)
        {
            // Only references to oid and hash are stored; the DER is produced later by Encode.
            Asn1TLV digestInfo = new Asn1TLV(0x30, null);
            digestInfo.valList = new List<Asn1TLV>();
            digestInfo.valList.Add(new Asn1TLV(0x30, null));
            digestInfo.valList[0].valList = new List<Asn1TLV>();
            digestInfo.valList[0].valList.Add(new Asn1TLV(0x06, oid));
            // Null data makes encodeDer write 05 00, the DER NULL.
            digestInfo.valList[0].valList.Add(new Asn1TLV(0x05, null));
            digestInfo.valList.Add(new Asn1TLV(0x04, hash));
            return digestInfo;
        }
    }
}
