/*
 * Round-trips ASN.1 and X.509 structures through ASN1Lib. Requests built by the library are signed
 * with .NET keys and parsed back. Certificates and CMS enveloped data made by Mono.Security and
 * .NET are parsed by the library. Malformed DER is checked to be refused with 0, null or false
 * rather than an exception. Hex, Name, Sub and MakeCertificate are small builders shared by the
 * tests.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using ASN1Lib;
using Xunit;

public class Asn1Tests
{
    /// <summary>
    /// Two hex digits make one byte. An odd trailing digit is dropped by the integer division, and
    /// a non-hex digit makes Convert.ToByte throw.
    /// </summary>
    static byte[] Hex(string h)
    {
        byte[] b = new byte[h.Length / 2];
        for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(h.Substring(2 * i, 2), 16);
        return b;
    }

    static Asn1TLV Name(string cn)
    {
        // Builds a name holding exactly one common-name attribute. The last argument is the ASN.1
        // string tag, 12 being UTF8String, unlike the 0x13 case in MalformedInputIsRefused.
        return X509Utils.createName(new List<Asn1TLV> { X509Utils.createStringAttribute(X509Utils.nameAttributeOIDCommonName, cn, 12) });
    }

    // Wniosek RSA budowany jak w NqcertmgrImplementation.GenerateKey, podpisany i odczytany z powrotem.
    [Fact]
    public void RsaCertificationRequestIsSignedAndReadBack()
    {
        RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024);
        RSAParameters pub = rsa.ExportParameters(false);
        Asn1TLV pubInfo = PKCS1Utils.RSAPublicKey2PublicKeyInfo(PKCS1Utils.encodeRSAPublicKey(new PKCS1RSAPublicKey(pub.Modulus, pub.Exponent)));
        byte[] reqInfo = X509Utils.createCertificationRequestInfo(Name("cryptoMinevel 3.5;1234"), pubInfo).Encode();
        // The signature covers the encoded request info. SignHash with the SHA-256 OID adds PKCS#1
        // v1.5 padding itself, so the DigestInfo built here is only compared on its fixed 19-byte
        // prefix and is not passed to the signer.
        byte[] digest = SHA256.Create().ComputeHash(reqInfo);
        byte[] digestInfo = PKCS1Utils.createDigestInfo(X509Utils.oidSha256, digest).Encode();
        Assert.Equal(Hex("3031300d060960864801650304020105000420"), Sub(digestInfo, 0, 19));
        byte[] sig = rsa.SignHash(digest, CryptoConfig.MapNameToOID("SHA256"));
        byte[] csr = X509Utils.createCertificate(reqInfo, X509Utils.oidSha256WithRSAEncryption, true, sig).Encode();

        byte[] tbs, algParam, signature; uint algID = 0;
        // parseCertificate must hand back the inner bytes unchanged: tbs equals reqInfo byte for
        // byte, and the RSA signature verifies over it.
        Assert.True(X509Utils.parseCertificate(csr, out tbs, ref algID, out algParam, out signature));
        Assert.Equal(X509Utils.sha256WithRSAEncryption, algID);
        Assert.Equal(reqInfo, tbs);
        Assert.True(rsa.VerifyData(tbs, "SHA256", signature));

        Asn1TLV name, spki;
        Assert.True(X509Utils.parseCertificationRequestInfo(Asn1TLV.decodeTLV(tbs), out name, out spki));
        Assert.Equal("cryptoMinevel 3.5;1234", X509Utils.getNameStringAttribute(name, X509Utils.nameAttributeOIDCommonName));
        PublicKey pk = X509Utils.subjectPublicKeyInfo2PublicKey(spki);
        // The modulus is checked through a .NET PublicKey built by the library. The exponent is
        // checked through the library's own RSA decoder, so both conversion paths are covered.
        Assert.Equal(pub.Modulus, ((RSACryptoServiceProvider)pk.Key).ExportParameters(false).Modulus);
        PKCS1RSAPublicKey back = PKCS1Utils.decodeRSAPublicKey(PKCS1Utils.PublicKeyInfo2RSAPublicKey(spki));
        Assert.Equal(pub.Exponent, back.e);
    }

    /// <summary>
    /// Copies n bytes starting at offset o; it throws if that range runs past the array.
    /// </summary>
    static byte[] Sub(byte[] a, int o, int n) { byte[] r = new byte[n]; Array.Copy(a, o, r, 0, n); return r; }

    // Klucz EC z CKA_EC_POINT (OCTET STRING) i krzywej P-256; podpis r||s zapisany jako SEQUENCE dwóch INTEGER.
    [Fact]
    public void EcCertificationRequestCarriesPointAndMinimalIntegers()
    {
        byte[] p256 = Hex("06082a8648ce3d030107");
        byte[] point = Hex("0441046b17d1f2e12c4247f8bce6e563a440f277037d812deb33a0f4a13945d898c2964fe342e2fe1a7f9b8ee7eb4a7c0f9e162bce33576b315ececbb6406837bf51f5");
        // The key must come out with 32-byte coordinates for this curve, and the curve identifier
        // must be returned exactly as given.
        ECPublicKey ec = ECUtils.createECPublicKey(p256, point, true);
        Assert.Equal(32, ec.Qx.Length);
        Assert.Equal(p256, ec.getEncodedOid());
        Asn1TLV pubInfo = ECUtils.ECPublicKey2PublicKeyInfo(ec);
        byte[] reqInfo = X509Utils.createCertificationRequestInfo(Name("cryptoCertum 3.5;77"), pubInfo).Encode();

        byte[] rs = new byte[64];
        // This is a raw 64-byte r||s signature. r is 00 85 … 01: leading zeros are stripped, but
        // 0x85 has its top bit set, so a 0x00 sign byte returns and r stays 32 bytes (asserts at
        // 283–285). s is 00 11 … 02: stripping leaves 31 bytes starting 0x11, which needs no sign
        // byte.
        rs[1] = 0x85; rs[31] = 1; rs[33] = 0x11; rs[63] = 2;
        byte[] csr = X509Utils.createCertificate(reqInfo, X509Utils.oidEcdsaWithSHA256, false, rs).Encode();
        byte[] tbs, algParam, signature; uint algID = 0;
        Assert.True(X509Utils.parseCertificate(csr, out tbs, ref algID, out algParam, out signature));
        Assert.Equal(X509Utils.ecdsaWithSHA256, algID);
        Asn1TLV seq = Asn1TLV.decodeTLV(signature);
        Assert.Equal(0x00, seq.valList[0].val[0]);
        Assert.Equal(0x85, seq.valList[0].val[1]);
        Assert.Equal(32, seq.valList[0].val.Length);
        Assert.Equal(0x11, seq.valList[1].val[0]);
        Assert.Equal(31, seq.valList[1].val.Length);

        Asn1TLV name, spki;
        Assert.True(X509Utils.parseCertificationRequestInfo(Asn1TLV.decodeTLV(tbs), out name, out spki));
        // Reading the key back from the parsed request must give the same X, Y and curve
        // identifier.
        ECPublicKey back = ECUtils.PublicKeyInfo2ECPublicKey(spki);
        Assert.Equal(ec.Qx, back.Qx);
        Assert.Equal(ec.Qy, back.Qy);
        Assert.Equal(p256, back.oid);
    }

    // Certyfikat v3 z rozszerzeniem, wystawiony przez budowniczego z Mono.Security.
    static X509Certificate2 MakeCertificate(RSA rsa, string subject)
    {
        // Builds a version 3 certificate with the same issuer and subject string, so it is
        // self-signed with the key it certifies. It is valid from one day ago for 30 days.
        Mono.Security.X509.X509CertificateBuilder b = new Mono.Security.X509.X509CertificateBuilder(3);
        // This exact serial is compared byte for byte in EnvelopedDataMadeByDotNetIsParsed.
        b.SerialNumber = new byte[] { 0x01, 0x83, 0x22, 0x10 };
        b.IssuerName = subject;
        b.SubjectName = subject;
        b.NotBefore = DateTime.UtcNow.AddDays(-1);
        b.NotAfter = DateTime.UtcNow.AddDays(30);
        b.SubjectPublicKey = rsa;
        b.Hash = "SHA256";
        b.Extensions.Add(new Mono.Security.X509.Extensions.KeyUsageExtension { KeyUsage = Mono.Security.X509.Extensions.KeyUsages.digitalSignature });
        return new X509Certificate2(b.Sign(rsa));
    }

    // Certyfikat zrobiony przez .NET, czytany jak w SokratesImplementation.
    [Fact]
    public void CertificateMadeByDotNetIsParsed()
    {
        RSA rsa = RSA.Create(2048);
        X509Certificate2 cert = MakeCertificate(rsa, "C=PL, SERIALNUMBER=PNOPL-80010112345, CN=Jan Kowalski");
        byte[] tbs, algParam, signature; uint algID = 0;
        Assert.True(X509Utils.parseCertificate(cert.RawData, out tbs, ref algID, out algParam, out signature));
        Assert.Equal(X509Utils.sha256WithRSAEncryption, algID);
        X509Utils.TBSCertificate tbsCert;
        Assert.True(X509Utils.parseTBSCertificate(tbs, out tbsCert));
        Assert.Equal("Jan Kowalski", X509Utils.getNameStringAttribute(tbsCert.subjectName, X509Utils.nameAttributeOIDCommonName));
        // Issuer equals subject here, so the serial-number attribute can be read from the issuer
        // name.
        Assert.Equal("PNOPL-80010112345", X509Utils.getNameStringAttribute(tbsCert.issuerName, X509Utils.nameAttributeOIDSerialNumber));
        // An attribute absent from the name comes back as an empty string, not null.
        Assert.Equal("", X509Utils.getNameStringAttribute(tbsCert.subjectName, X509Utils.nameAttributeOIDGivenName));
        // Only lengths are compared, because X509Certificate.GetSerialNumber returns the bytes in
        // reversed order.
        Assert.Equal(cert.GetSerialNumber().Length, tbsCert.serialNumber.val.Length);
        PublicKey pk = X509Utils.subjectPublicKeyInfo2PublicKey(tbsCert.subjectPublicKeyInfo);
        Assert.Equal(rsa.ExportParameters(false).Modulus, ((RSA)pk.Key).ExportParameters(false).Modulus);
        // The signature is verified over the tbs bytes the parser returned, so any change to them
        // fails here.
        Assert.True(rsa.VerifyData(tbs, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    [Fact]
    public void EnvelopedDataMadeByDotNetIsParsed()
    {
        RSA rsa = RSA.Create(2048);
        X509Certificate2 cert = MakeCertificate(rsa, "CN=Odbiorca");
        // The content algorithm is asserted below to map to aes256cbc. The five content bytes pad
        // to one 16-byte AES block, and the IV is 16 bytes.
        EnvelopedCms cms = new EnvelopedCms(new ContentInfo(new byte[] { 1, 2, 3, 4, 5 }), new AlgorithmIdentifier(new Oid("2.16.840.1.101.3.4.1.42")));
        cms.Encrypt(new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, cert));
        PKCS7EnvelopedData env = PKCS7Utils.parseEnvelopedDataContent(cms.Encode());
        Assert.NotNull(env);
        Assert.Equal(X509Utils.rsaEncryption_PKCS1, env.recipient.keyAlgID);
        Assert.Equal("Odbiorca", X509Utils.getNameStringAttribute(env.recipient.issuer.name, X509Utils.nameAttributeOIDCommonName));
        Assert.Equal(new byte[] { 0x01, 0x83, 0x22, 0x10 }, env.recipient.issuer.serialNumber);
        Assert.Equal(X509Utils.aes256cbc, env.content.encAlgID);
        Assert.Equal(16, env.content.encAlgParam.Length);
        Assert.Equal(16, env.content.encContent.Length);
        // The encrypted key is one RSA block: 256 bytes for the 2048-bit key.
        Assert.Equal(rsa.KeySize / 8, env.recipient.encKey.Length);
    }

    // Znacznik w formie wielobajtowej (jak 5F1F) i bity nieużyte liczone od końca ciągu.
    [Fact]
    public void HighTagNumberIsReadAndUnusedBitsCountFromTheEnd()
    {
        uint tag = 0; byte[] val;
        // The return value is the number of bytes consumed, 4 here. A multi-byte tag is returned
        // with all its bytes.
        Assert.Equal(4u, Asn1Utils.decodeDer(Hex("5f1f01aa"), ref tag, out val));
        Assert.Equal(0x5F1Fu, tag);
        Assert.Equal(new byte[] { 0xAA }, val);
        // With the true flag, the first output byte is the unused-bit count. It is 7 because the
        // last byte, 0x80, uses only its top bit.
        Assert.Equal(new byte[] { 7, 0x06, 0x80 }, Asn1Utils.encodeBitStringFromByteArray(new byte[] { 0x06, 0x80 }, true));
    }

    // Ścieżki błędów: ucięty DER, złe znaczniki, zła liczba elementów.
    [Fact]
    public void MalformedInputIsRefused()
    {
        uint tag = 0; byte[] val;
        // Each input here is refused with 0 rather than an exception: a declared length longer
        // than the data, a zero tag, and a long length form.
        Assert.Equal(0u, Asn1Utils.decodeDer(Hex("3005020101"), ref tag, out val));
        Assert.Equal(0u, Asn1Utils.decodeDer(Hex("0000"), ref tag, out val));
        Assert.Equal(0u, Asn1Utils.decodeDer(Hex("3085010000000000"), ref tag, out val));
        // Bytes after the element are not an error; only consumed bytes are counted. That is 1 tag
        // + 2 length + 2 value = 5, which the minus one turns into 4.
        Assert.Equal(4u, Asn1Utils.decodeDer(Hex("048102aabbcc"), ref tag, out val) - 1);
        // A list whose last element is cut short gives null as a whole, not the elements read so
        // far.
        Assert.Null(Asn1TLV.decodeTLVList(Hex("02010130")));
        Assert.Null(Asn1TLV.decodeTLV(Hex("30")));

        Asn1TLV name, spki;
        Asn1TLV good = X509Utils.createCertificationRequestInfo(Name("x"), new Asn1TLV(0x30, new byte[] { 5, 0 }));
        Assert.True(X509Utils.parseCertificationRequestInfo(Asn1TLV.decodeTLV(good.Encode()), out name, out spki));
        // good is changed in place after its encoding was parsed. First its first element is set
        // to 1, then its fourth element is removed, and each change alone is expected to fail the
        // parse.
        good.valList[0].val = new byte[] { 1 };
        Assert.False(X509Utils.parseCertificationRequestInfo(good, out name, out spki));
        good.valList.RemoveAt(3);
        Assert.False(X509Utils.parseCertificationRequestInfo(good, out name, out spki));

        byte[] tbs, algParam, signature; uint algID = 0;
        Assert.False(X509Utils.parseCertificate(Hex("3003020101"), out tbs, ref algID, out algParam, out signature));
        // A bare hash OID used as the signature algorithm is refused, so parseCertificate accepts
        // only algorithms it maps to an id.
        byte[] unknownAlg = X509Utils.createCertificate(Hex("3000"), X509Utils.oidSha256, true, new byte[] { 1 }).Encode();
        Assert.False(X509Utils.parseCertificate(unknownAlg, out tbs, ref algID, out algParam, out signature));
        X509Utils.TBSCertificate tbsCert;
        Assert.False(X509Utils.parseTBSCertificate(Hex("3003020101"), out tbsCert));

        // The attribute is refused with null when the text cannot be written with tag 0x13, here
        // because of a non-ASCII letter.
        Assert.Null(X509Utils.createStringAttribute(X509Utils.nameAttributeOIDCountryName, "ł", 0x13));
        Assert.Null(ECUtils.createECPublicKey(Hex("0201"), Hex("0441"), true));
        Assert.Null(ECUtils.createECPublicKey(Hex("06082a8648ce3d030107"), Hex("0405040102"), true));
        // Both inputs must give null: data with the wrong structure, and a sequence whose content
        // type is the plain data OID.
        Assert.Null(PKCS7Utils.parseEnvelopedDataContent(Hex("3003020100")));
        Assert.Null(PKCS7Utils.parseEnvelopedDataContent(Asn1Utils.encodeDer(0x30, new Asn1TLV(6, PKCS7Utils.pkcs7OIDdata).Encode())));
    }
}
