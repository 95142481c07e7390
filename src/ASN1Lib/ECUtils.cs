/*
 * Models EC keys as a curve OID plus the X and Y coordinates of an uncompressed point, with d
 * added for the private key, and converts them to and from DER trees. createECPublicKey builds a
 * public key from an encoded OID and a point, and ECPublicKey2PublicKeyInfo and
 * PublicKeyInfo2ECPublicKey map that key to and from a SEQUENCE holding an algorithm pair and a
 * BIT STRING. decodeECPrivateKey reads a version-1 private key SEQUENCE. The two key classes store
 * oid differently: the public key keeps the whole encoded OID TLV, while the private key keeps
 * only its content bytes.
 */
using System;
namespace ASN1Lib 
{ 
    public class ECPublicKey
    {
        public byte[] oid;
        public byte[] Qx;
        public byte[] Qy;

        /// <summary>
        /// Here oid already holds the full encoded TLV, so it is returned as is.
        /// </summary>
        public byte[] getEncodedOid()
        {
            return oid;
        }

        /// <summary>
        /// Builds the uncompressed form 04 || Qx || Qy; both coordinates must be non-empty and of
        /// equal length.
        /// </summary>
        public byte[] getPoint()
        {
            if (Qx == null || Qy == null) { return null; }
            if (Qx.Length == 0 || Qx.Length != Qy.Length) { return null; }
            byte[] rv = new byte[1 + 2 * Qx.Length];
            rv[0] = 0x04;
            Array.Copy(Qx, 0, rv, 1, Qx.Length);
            Array.Copy(Qy, 0, rv, 1 + Qx.Length, Qx.Length);
            return rv;
        }

        /// <summary>
        /// Wraps the uncompressed point in an OCTET STRING with a single length byte, so 32-byte
        /// coordinates give 04 41 04 followed by 64 bytes.
        /// </summary>
        public byte[] getEncodedPoint()
        {
            if (Qx == null || Qy == null) { return null; }
            if (Qx.Length == 0 || Qx.Length != Qy.Length) { return null; }
            byte[] rv = new byte[3 + 2 * Qx.Length];
            rv[0] = 0x04;
            rv[1] = (byte)(1 + 2 * Qx.Length);
            rv[2] = 0x04;
            Array.Copy(Qx, 0, rv, 3, Qx.Length);
            Array.Copy(Qy, 0, rv, 3 + Qx.Length, Qx.Length);
            return rv;
        }

        public ECPublicKey()
        {

        }
    }

    public class ECPrivateKey
    {
        public byte[] oid;
        public byte[] d;
        public byte[] Qx;
        public byte[] Qy;

        /// <summary>
        /// Here oid holds only content bytes, so it is wrapped as a tag 6 TLV.
        /// </summary>
        public byte[] getEncodedOid()
        {
            if (oid == null) { return null; }
            return new Asn1TLV(6, oid).Encode();
        }

        public byte[] getPoint()
        {
            if (Qx == null || Qy == null) { return null; }
            if (Qx.Length == 0 || Qx.Length != Qy.Length) { return null; }
            byte[] rv = new byte[1 + 2 * Qx.Length];
            rv[0] = 0x04;
            Array.Copy(Qx, 0, rv, 1, Qx.Length);
            Array.Copy(Qy, 0, rv, 1 + Qx.Length, Qx.Length);
            return rv;
        }

        public byte[] getEncodedPoint()
        {
            if (Qx == null || Qy == null) { return null; }
            if (Qx.Length == 0 || Qx.Length != Qy.Length) { return null; }
            byte[] rv = new byte[3 + 2 * Qx.Length];
            rv[0] = 0x04;
            rv[1] = (byte)(1 + 2 * Qx.Length);
            rv[2] = 0x04;
            Array.Copy(Qx, 0, rv, 3, Qx.Length);
            Array.Copy(Qy, 0, rv, 3 + Qx.Length, Qx.Length);
            return rv;
        }

        public ECPrivateKey()
        {

        }
    }

    public static class ECUtils
    {
        /// <summary>
        /// With pointEncoded, the point must be an OCTET STRING around 04 || X || Y; without it,
        /// the point must be the raw uncompressed form. The bytes after the header are split into
        /// two equal halves, so a 65-byte raw point yields 32-byte Qx and Qy.
        /// </summary>
        public static ECPublicKey createECPublicKey(byte[] encodedOid, byte[] point, Boolean pointEncoded)
        {
            Asn1TLV oid = Asn1TLV.decodeTLV(encodedOid);
            if(oid == null) { return null; }
            if(oid.tag != 6) { return null; }
            if (oid.val.Length == 0) { return null; }
            if(point == null) { return null; }
            if(point.Length < 2) { return null; }
            uint i = 1;
            if(pointEncoded)
            {
                if(point[0] != 0x04) { return null; }
                // Below 127 bytes, the OCTET STRING must use a one-byte length equal to the rest
                // of the buffer, and the point starts at index 3. Longer input must use 81 and a
                // length byte of at least 0x80, which puts the point at index 4.
                if (point.Length < 127)
                {
                    if (point[1] != point.Length -2) { return null; }
                    i = 3;
                }
                else
                {
                    if (point[1] != 0x81) { return null; }
                    if ((point[2] & 0x80) != 0x80) { return null; }
                    i = 4;
                }
                // The byte just before the coordinates must be the uncompressed-point marker.
                if (point[i - 1] != 0x04) { return null; }
            }
            else
            {
                if (point[0] != 0x04) { return null; }
            }
            ECPublicKey ecPublic = new ECPublicKey();
            // The whole encoded OID is copied, not just its content bytes.
            ecPublic.oid = new byte[encodedOid.Length];
            Array.Copy(encodedOid, ecPublic.oid, encodedOid.Length);
            ecPublic.Qx = new byte[(point.Length - i) / 2];
            Array.Copy(point, i, ecPublic.Qx, 0, (point.Length - i) / 2);
            ecPublic.Qy = new byte[(point.Length - i) / 2];
            Array.Copy(point, i + (point.Length - i) / 2, ecPublic.Qy, 0, (point.Length - i) / 2);
            return ecPublic;
        }

        public static Asn1TLV ECPublicKey2PublicKeyInfo(ECPublicKey ecPublicKey)
        {
            if (ecPublicKey == null) { return null; }
            Asn1TLV pubKeyInfo = new Asn1TLV(); pubKeyInfo.tag = 0x30; pubKeyInfo.valList = new System.Collections.Generic.List<Asn1TLV>();
            pubKeyInfo.valList.Add(new Asn1TLV(0x30, null));
            pubKeyInfo.valList[0].valList = new System.Collections.Generic.List<Asn1TLV>();
            // Outer oid is EC public key
            pubKeyInfo.valList[0].valList.Add(new Asn1TLV(6, X509Utils.oidEcPublicKey));
            // inner oid is curve oid
            Asn1TLV aux = Asn1TLV.decodeTLV(ecPublicKey.oid);
            // aux is the decoded stored OID; only its content bytes go into the new node, since
            // ecPublicKey.oid includes tag and length.
            pubKeyInfo.valList[0].valList.Add(new Asn1TLV(6, aux.val)); 
            // The point goes into the BIT STRING with an unused-bits count of 0.
            pubKeyInfo.valList.Add(new Asn1TLV(3,
                Asn1Utils.encodeBitStringFromByteArray(ecPublicKey.getPoint(), false)) 
            );
            return pubKeyInfo;
        }

        public static ECPublicKey PublicKeyInfo2ECPublicKey(Asn1TLV ecKey)
        {
            if (ecKey == null) { return null; }
            if (ecKey.tag != 48) { return null; }
            if (ecKey.valList == null) { return null; }
            if (ecKey.valList.Count != 2) { return null; }
            if (ecKey.valList[0].tag != 48) { return null; }
            if (ecKey.valList[0].valList == null) { return null; }
            if (ecKey.valList[0].valList.Count != 2) { return null; }
            if (ecKey.valList[0].valList[0].tag != 6) { return null; }
            if (!Asn1Utils.byteArrayCompare(ecKey.valList[0].valList[0].val, X509Utils.oidEcPublicKey))
            { return null; }
            if (ecKey.valList[0].valList[1].tag != 6) { return null; }
            if (ecKey.valList[1].tag != 3) { return null; }
            uint ub = 0;
            byte[] aux = Asn1Utils.decodeBitString2ByteArray(ecKey.valList[1].val, ref ub);
            if (aux == null) { return null; }
            // The curve node is re-encoded because createECPublicKey expects a full OID TLV, and
            // the point is passed as raw bytes.
            return createECPublicKey(ecKey.valList[0].valList[1].Encode(), aux, false);
        }

        /// <summary>
        /// Expects SEQUENCE { INTEGER 1, OCTET STRING d, optional [0] { curve OID }, optional [1] {
        /// BIT STRING point } }, with the optional parts in that order. Any other element, or an
        /// element left over, gives null. d refers to the node's own value array.
        /// </summary>
        public static ECPrivateKey decodeECPrivateKey(Asn1TLV ecKey)
        {
            if(ecKey == null) { return null; }
            if (ecKey.tag != 0x30) { return null; }
            if (ecKey.valList == null) { return null; }
            if (ecKey.valList.Count < 2 || ecKey.valList.Count > 4) { return null; }
            if (ecKey.valList[0].tag != 0x02) { return null; }
            if (Asn1Utils.decodeInteger2Int(ecKey.valList[0].val) != 1) { return null; }
            if (ecKey.valList[1].tag != 0x04) { return null; }            
            ECPrivateKey ecPrivate = new ECPrivateKey();
            ecPrivate.d = Asn1Utils.decodeOctetString(ecKey.valList[1].val);
            if (ecKey.valList.Count > 2)
            {
                int i = 2;
                if (ecKey.valList[i].tag == 0xA0)
                {
                    if (ecKey.valList[i].valList == null) { return null; }
                    if (ecKey.valList[i].valList.Count != 1) { return null; }
                    if(ecKey.valList[i].valList[0].tag != 6) { return null; }
                    ecPrivate.oid = new byte[ecKey.valList[i].valList[0].val.Length];
                    Array.Copy(ecKey.valList[i].valList[0].val, ecPrivate.oid, ecKey.valList[i].valList[0].val.Length);
                    i++;
                }
                if (ecKey.valList.Count == i) { return ecPrivate; }
                if (ecKey.valList[i].tag == 0xA1)
                {
                    if (ecKey.valList[i].valList == null) { return null; }
                    if (ecKey.valList[i].valList.Count != 1) { return null; }
                    if(ecKey.valList[i].valList[0].tag != 3) { return null; }
                    uint ub = 0;
                    byte[] aux = Asn1Utils.decodeBitString2ByteArray(ecKey.valList[i].valList[0].val, ref ub);
                    if(aux == null) { return null; }
                    // The point must be 04 followed by an even number of coordinate bytes, at
                    // least one for each coordinate.
                    if(aux.Length < 3 || ((aux.Length-1) & 1) != 0) { return null; }
                    if(aux[0] != 0x04)  { return null; }
                    ecPrivate.Qx = new byte[(aux.Length - 1) / 2];
                    Array.Copy(aux, 1, ecPrivate.Qx, 0, (aux.Length - 1) / 2);
                    ecPrivate.Qy = new byte[(aux.Length - 1) / 2];
                    Array.Copy(aux, 1 + (aux.Length - 1) / 2, ecPrivate.Qy, 0, (aux.Length - 1) / 2);
                    i++;
                }
                if (ecKey.valList.Count == i) { return ecPrivate; }
                return null; 
            }
            return ecPrivate;
        }
    }
}
