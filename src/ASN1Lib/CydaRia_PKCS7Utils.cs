/*
 * Decodes a DER-encoded PKCS#7 enveloped-data message into plain holder objects.
 * parseEnvelopedDataContent decodes the bytes with Asn1TLV.decodeTLV, checks the outer
 * content-type wrapper and passes the inner TLV to decodeEnvelopedData. That method calls
 * decodeRecipientInfos and decodeEncryptedContentInfo, and algorithm identifiers are resolved
 * through X509Utils.getAlgIDFromAlgorithmInfo. Each decoder checks the tag, child count and child
 * tags in a fixed order and returns null at the first mismatch, and a null from any level is
 * passed up. The caller therefore gets either null or an object whose nested fields are all set,
 * apart from the algorithm parameter fields, which may stay null.
 */
using System;

namespace ASN1Lib
{
    public class PKCS7Issuer
    {
        /// <summary>
        /// Refers to the issuer Name TLV taken straight from the decoded tree; its attributes can
        /// be read with X509Utils.getNameStringAttribute.
        /// </summary>
        public Asn1TLV name;
        public Byte[] serialNumber;
    }

    public class PKCS7RecipientInfo
    {
        public PKCS7Issuer issuer;
        /// <summary>
        /// Holds one of the X509Utils algorithm constants; decodeRecipientInfo never returns an
        /// object with 0 here.
        /// </summary>
        public UInt32 keyAlgID;
        /// <summary>
        /// getAlgIDFromAlgorithmInfo fills this only for aes256cbc, so for RSA key algorithms it
        /// stays null.
        /// </summary>
        public Byte[] keyAlgParam;
        public Byte[] encKey;
    }

    public class PKCS7EncryptedContentInfo
    {
        /// <summary>
        /// Is never 0 in a decoded object; the decoder only checks that the identifier is
        /// recognised, not which one it is.
        /// </summary>
        public UInt32 encAlgID;
        /// <summary>
        /// Holds a copy of the 16-byte OCTET STRING parameter when encAlgID is aes256cbc, and null
        /// for any other algorithm.
        /// </summary>
        public Byte[] encAlgParam;
        public Byte[] encContent;
    }

    public class PKCS7EnvelopedData
    {
        public PKCS7RecipientInfo recipient;
        public PKCS7EncryptedContentInfo content;
    }

    public static class PKCS7Utils
    {
        public static readonly Byte[] pkcs7OIDenvelopedData = new Byte[] { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x07, 0x03 };
        public static readonly Byte[] pkcs7OIDdata = new Byte[] { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x07, 0x01 };

        /// <summary>
        /// Expects SEQUENCE { Name SEQUENCE, INTEGER serial }. The Name child is kept by reference,
        /// and the serial goes through decodeInteger2ByteArray. A wrong child count, a wrong tag or
        /// a null serial gives null.
        /// </summary>
        public static PKCS7Issuer decodeIssuerAndSerialNumber(Asn1TLV tlv)
        {
            if (tlv == null)
            {
                return null;
            }
            if (tlv.tag != 0x30)
            {
                return null;
            }
            if (tlv.valList == null)
            {
                return null;
            }
            if (tlv.valList.Count != 2)
            {
                return null;
            }
            if (tlv.valList[0].tag != 0x30)
            {
                return null;
            }
            PKCS7Issuer issuer = new PKCS7Issuer();
            issuer.name = tlv.valList[0];
            if (tlv.valList[1].tag != 0x02)
            {
                return null;
            }
            issuer.serialNumber = Asn1Utils.decodeInteger2ByteArray(tlv.valList[1].val);
            if (issuer.serialNumber == null)
            {
                return null;
            }
            return issuer;
        }

        /// <summary>
        /// Only version-0 KeyTransRecipientInfo with an issuer-and-serial identifier is accepted.
        /// The key algorithm must be one that getAlgIDFromAlgorithmInfo recognises.
        /// </summary>
        public static PKCS7RecipientInfo decodeRecipientInfo(Asn1TLV tlv)
        {
            if (tlv == null)
            {
                return null;
            }
            if (tlv.tag != 0x30)
            {
                return null;
            }
            if (tlv.valList == null)
            {
                return null;
            }
            // Needs exactly four children: version INTEGER, issuer-and-serial SEQUENCE, key
            // algorithm SEQUENCE and encrypted-key OCTET STRING (0x04).
            if (tlv.valList.Count != 4)
            {
                return null;
            }
            if (tlv.valList[0].tag != 0x02)
            {
                return null;
            }
            if (Asn1Utils.decodeInteger2Int(tlv.valList[0].val) != 0)
            {
                return null;
            }
            // The issuer-and-serial check runs before the algorithm and key tags are checked, so a
            // bad identifier returns null without touching them.
            PKCS7Issuer recipientIdentifier = PKCS7Utils.decodeIssuerAndSerialNumber(tlv.valList[1]);
            if (recipientIdentifier == null)
            {
                return null;
            }
            if (tlv.valList[2].tag != 0x30)
            {
                return null;
            }
            if (tlv.valList[3].tag != 0x04)
            {
                return null;
            }
            PKCS7RecipientInfo recipientInfo = new PKCS7RecipientInfo();
            recipientInfo.issuer = recipientIdentifier;
            // A result of 0 means the OID is unknown or its parameters break the rules in
            // getAlgIDFromAlgorithmInfo.
            recipientInfo.keyAlgID = X509Utils.getAlgIDFromAlgorithmInfo(tlv.valList[2], out recipientInfo.keyAlgParam);
            if (recipientInfo.keyAlgID == 0)
            {
                return null;
            }
            recipientInfo.encKey = Asn1Utils.decodeOctetString(tlv.valList[3].val);
            if (recipientInfo.encKey == null)
            {
                return null;
            }
            return recipientInfo;
        }

        /// <summary>
        /// Takes the recipientInfos SET (0x31) and decodes only its first element. Later recipients
        /// are ignored, and if the first one fails the result is null even when a later one would
        /// decode.
        /// </summary>
        public static PKCS7RecipientInfo decodeRecipientInfos(Asn1TLV tlv)
        {
            if (tlv == null)
            {
                return null;
            }
            if (tlv.tag != 0x31)
            {
                return null;
            }
            if (tlv.valList == null)
            {
                return null;
            }
            if (tlv.valList.Count == 0)
            {
                return null;
            }
            return decodeRecipientInfo(tlv.valList[0]);
        }

        /// <summary>
        /// The content type must be plain data. The algorithm can be anything
        /// getAlgIDFromAlgorithmInfo accepts, not only AES, so callers need to check encAlgID.
        /// </summary>
        public static PKCS7EncryptedContentInfo decodeEncryptedContentInfo(Asn1TLV tlv)
        {
            if (tlv == null)
            {
                return null;
            }
            if (tlv.tag != 0x30)
            { 
                return null; 
            }
            if (tlv.valList == null)
            {
                return null;
            }
            // Needs exactly content-type OID, algorithm and encrypted content, so a message whose
            // optional encrypted content is left out (two children) is rejected.
            if (tlv.valList.Count != 3)
            {
                return null;
            }
            if (tlv.valList[0].tag != 0x06)
            {
                return null;
            }
            if (!Asn1Utils.byteArrayCompare(tlv.valList[0].val, PKCS7Utils.pkcs7OIDdata))
            {
                return null;
            }

            PKCS7EncryptedContentInfo encryptedContentInfo = new PKCS7EncryptedContentInfo();
            // The algorithm is decoded before the content tag is checked, so an unknown algorithm
            // is reported as null even when the content is well formed.
            encryptedContentInfo.encAlgID = X509Utils.getAlgIDFromAlgorithmInfo(tlv.valList[1], out encryptedContentInfo.encAlgParam);
            if (encryptedContentInfo.encAlgID == 0)
            {
                return null;
            }
            // 0x80 is the primitive context tag [0]. Its value bytes are passed to
            // decodeOctetString as the encrypted content, and the constructed form 0xA0 is
            // rejected.
            if (tlv.valList[2].tag != 0x80)
            {
                return null;
            }
            if (tlv.valList[2].val == null)
            {
                return null;
            }
            encryptedContentInfo.encContent = Asn1Utils.decodeOctetString(tlv.valList[2].val);
            if (encryptedContentInfo.encContent == null)
            {
                return null;
            }
            return encryptedContentInfo;
        }

        public static PKCS7EnvelopedData decodeEnvelopedData(Asn1TLV tlv)
        {
            if (tlv == null)
            {
                return null;
            }
            if (tlv.tag != 0x30)
            {
                return null;
            }
            if (tlv.valList == null)
            {
                return null;
            }
            // EnvelopedData must hold exactly version, recipientInfos and encryptedContentInfo.
            // Any extra child, such as unprotected attributes, makes the count differ and the
            // result null.
            if (tlv.valList.Count != 3)
            {
                return null;
            }
            if (tlv.valList[0].tag != 0x02)
            {
                return null;
            }
            // Only version 0 is accepted; the version in each RecipientInfo is checked separately
            // for the same value.
            if (Asn1Utils.decodeInteger2Int(tlv.valList[0].val) != 0)
            { 
                return null; 
            }
            PKCS7RecipientInfo recipientInfo = PKCS7Utils.decodeRecipientInfos(tlv.valList[1]);
            if (recipientInfo == null) return null;
            PKCS7EncryptedContentInfo encryptedContentInfo = PKCS7Utils.decodeEncryptedContentInfo(tlv.valList[2]);
            if (encryptedContentInfo == null) return null;

            PKCS7EnvelopedData envelopedData = new PKCS7EnvelopedData();
            { 
                envelopedData.recipient = recipientInfo;
                envelopedData.content= encryptedContentInfo;
            }
            return envelopedData;
        }

        /// <summary>
        /// Takes the whole DER message, which must be a ContentInfo SEQUENCE holding an OID equal
        /// to pkcs7OIDenvelopedData and an explicit [0] wrapper with exactly one child.
        /// </summary>
        public static PKCS7EnvelopedData parseEnvelopedDataContent(Byte[] der)
        {
            if (der == null)
            { 
                return null;
            }
            Asn1TLV tlv = Asn1TLV.decodeTLV(der);
            if (tlv == null)
            { 
                return null; 
            }
            if (tlv.tag != 0x30)
            {
                return null;
            }
            if (tlv.valList == null)
            {
                return null;
            }
            if (tlv.valList.Count != 2)
            { 
                return null;
            }
            if (tlv.valList[0].tag != 0x06)
            {
                return null;
            }
            if (!Asn1Utils.byteArrayCompare(PKCS7Utils.pkcs7OIDenvelopedData, tlv.valList[0].val))
            {
                return null;
            }
            // 0xA0 is the constructed context tag [0]; its single child is the EnvelopedData
            // SEQUENCE handed to decodeEnvelopedData.
            if (tlv.valList[1].tag != 0xA0) 
            { 
                return null; 
            }
            if (tlv.valList[1].valList == null)
            {
                return null;
            }
            if (tlv.valList[1].valList.Count != 1)
            { 
                return null; 
            }
            return  PKCS7Utils.decodeEnvelopedData(tlv.valList[1].valList[0]);
        }
    }
}
