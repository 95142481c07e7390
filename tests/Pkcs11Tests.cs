/*
 * Exercises the PKCS11Wrapper API against PKCS#11 modules loaded through Cards.Load. It covers
 * slot and token queries, PIN login, RSA and EC key-pair generation with signing, and creating,
 * finding, changing and destroying objects. Each test opens a session on the slot that Cards.Slot
 * finds for the Minevel text and asserts the wrapper's CKR return codes directly, so module error
 * codes are expected back unchanged. Attribute reads go through Attr, and key pairs through
 * KeyPair, which links both halves by a shared random CKA_ID. xUnit builds a new instance for each
 * test, so Dispose runs after every test and closes that slot's sessions.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using ASN1Lib;
using PKCS11Wrapper;
using Xunit;
using C = PKCS11Wrapper.Pkcs11Const;

// PKCS11Wrapper przez moduł zastępczy, ładowany pod nazwami, pod którymi ładuje go program.
public class Pkcs11Tests : IDisposable
{
    /// <summary>
    /// Slot identity given to Cards.Slot and Cards.Session; the token-info test expects the part
    /// before the slash as manufacturerID and the part after it as model.
    /// </summary>
    const string Minevel = "Minevel S.A./cryptoMinevel3.5";

    // Sesje zalogowane w tym procesie zamykane po każdym teście (kolejne zadania logują się same).
    public void Dispose()
    {
        Pkcs11Wrapper p = Cards.Load("crypto3PKCS.dll");
        // In PKCS#11 the login state belongs to the token for the whole application, not to one
        // session, so closing every session on the slot keeps a test's login from carrying over
        // into the next test's expectations.
        p.W_CloseAllSessions(Cards.Slot(p, Minevel));
    }
    /// <summary>
    /// DER bytes passed as CKA_EC_PARAMS when generating the EC pair, and again as the curve
    /// argument to ECUtils.createECPublicKey.
    /// </summary>
    static readonly byte[] P256 = { 0x06, 0x08, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x03, 0x01, 0x07 };

    /// <summary>
    /// Reads one attribute and returns its value as object, typed by the wrapper; callers cast it
    /// to byte[] or compare it with uint constants. CKR_OK is asserted first, so an unreadable
    /// attribute fails the test here rather than as a null cast later.
    /// </summary>
    static object Attr(Pkcs11Wrapper p, uint ses, uint obj, uint type)
    {
        WK_ATTRIBUTE[] a;
        Assert.Equal(C.CKR_OK, p.W_GetAttributeValue(ses, obj, new uint[] { type }, out a));
        return a[0].value;
    }

    [Fact]
    public void SlotsAndTokensReportTheCardsIdentity()
    {
        // A second module is loaded from an absolute path built with the platform separator; its
        // token info is read below, while the first module stays loaded.
        Pkcs11Wrapper edo = Cards.Load(@"C:\Program Files\PWPW\e-dowod\64" + System.IO.Path.DirectorySeparatorChar + "e-dowod-pkcs11-64.dll");
        Pkcs11Wrapper p = Cards.Load("crypto3PKCS.dll");
        uint[] slots;
        // true asks only for slots with a token present; at least six are expected.
        Assert.Equal(C.CKR_OK, p.W_GetSlotList(true, out slots));
        Assert.True(slots.Length >= 6);
        WK_TOKEN_INFO ti = new WK_TOKEN_INFO();
        // ti is passed by ref again for the second module below, so that call must overwrite
        // manufacturerID itself.
        Assert.Equal(C.CKR_OK, p.W_GetTokenInfo(Cards.Slot(p, Minevel), ref ti));
        Assert.Equal("Minevel S.A.", ti.manufacturerID);
        Assert.Equal("cryptoMinevel3.5", ti.model);
        // CK_TOKEN_INFO defines serialNumber as a fixed 16-character field, so the full padded
        // length is expected.
        Assert.Equal(16, ti.serialNumber.Length);
        Assert.NotEqual(0u, ti.flags & C.CKF_TOKEN_INITIALIZED);
        Assert.Equal(C.CKR_OK, edo.W_GetTokenInfo(Cards.Slot(edo, "e-ID presence"), ref ti));
        Assert.Equal("SoftHSM project", ti.manufacturerID);
        WK_SLOT_INFO si = new WK_SLOT_INFO();
        Assert.Equal(C.CKR_OK, p.W_GetSlotInfo(slots[0], ref si));
        Assert.NotEqual(0u, si.flags & C.CKF_TOKEN_PRESENT);
        WK_INFO info = new WK_INFO();
        Assert.Equal(C.CKR_OK, p.W_GetInfo(ref info));
        Assert.Equal(2, info.cryptokiVersion.major);
        uint[] mechs;
        Assert.Equal(C.CKR_OK, p.W_GetMechanismList(slots[0], out mechs));
        Assert.Contains(C.CKM_ECDSA, mechs);
        WK_MECHANISM_INFO mi = new WK_MECHANISM_INFO();
        // PKCS#11 gives RSA key sizes in bits, so 4096 here means 4096-bit moduli must be allowed.
        Assert.Equal(C.CKR_OK, p.W_GetMechanismInfo(slots[0], C.CKM_RSA_PKCS_KEY_PAIR_GEN, ref mi));
        Assert.True(mi.ulMaxKeySize >= 4096);
    }

    // Błędny PIN, zła sesja: kod błędu modułu wraca bez zmian.
    [Fact]
    public void LoginWithRightAndWrongPin()
    {
        Pkcs11Wrapper p = Cards.Load("cryptoCertum3PKCS.dll");
        // The session is opened with a null PIN and the test logs in itself, so it sees the return
        // code of the failed attempt.
        uint ses = Cards.Session(p, Minevel, null);
        Assert.Equal(C.CKR_PIN_INCORRECT, p.W_Login(ses, C.CKU_USER, "9999"));
        // The wrong attempt leaves the session handle usable, so the correct PIN succeeds on the
        // same handle.
        Assert.Equal(C.CKR_OK, p.W_Login(ses, C.CKU_USER, "1111"));
        WK_SESSION_INFO si = new WK_SESSION_INFO();
        Assert.Equal(C.CKR_OK, p.W_GetSessionInfo(ses, ref si));
        Assert.Equal(Cards.Slot(p, Minevel), si.slotID);
        // CKS_RW_USER_FUNCTIONS means a read-write session logged in as the normal user.
        Assert.Equal(C.CKS_RW_USER_FUNCTIONS, si.state);
        Assert.Equal(C.CKR_OK, p.W_Logout(ses));
        Assert.Equal(C.CKR_OK, p.W_CloseSession(ses));
        // Once the session is closed its handle is invalid, so Logout must return
        // CKR_SESSION_HANDLE_INVALID rather than CKR_OK or throw.
        Assert.Equal(C.CKR_SESSION_HANDLE_INVALID, p.W_Logout(ses));
    }

    /// <summary>
    /// Generates a pair stored on the token (CKA_TOKEN), with pubParam carrying the algorithm
    /// input: modulus bits for RSA, curve bytes for EC. A fresh GUID as CKA_ID on both templates
    /// links the two halves and tells them apart from keys made in earlier runs. The private half
    /// is CKA_PRIVATE, so the session must be logged in first. pub and priv are zeroed because C#
    /// requires out parameters to be assigned before they are passed on by ref.
    /// </summary>
    static void KeyPair(Pkcs11Wrapper p, uint ses, WK_MECHANISM mech, WK_ATTRIBUTE pubParam, out uint pub, out uint priv)
    {
        pub = 0; priv = 0;
        byte[] id = Guid.NewGuid().ToByteArray();
        Assert.Equal(C.CKR_OK, p.W_GenerateKeyPair(ses, mech,
            new WK_ATTRIBUTE[] { new WK_ATTRIBUTE(C.CKA_TOKEN, C.CK_TRUE), new WK_ATTRIBUTE(C.CKA_VERIFY, C.CK_TRUE), new WK_ATTRIBUTE(C.CKA_ID, id), pubParam },
            new WK_ATTRIBUTE[] { new WK_ATTRIBUTE(C.CKA_TOKEN, C.CK_TRUE), new WK_ATTRIBUTE(C.CKA_SIGN, C.CK_TRUE), new WK_ATTRIBUTE(C.CKA_PRIVATE, C.CK_TRUE), new WK_ATTRIBUTE(C.CKA_ID, id) },
            ref pub, ref priv));
    }

    [Fact]
    public void RsaKeyPairSignsAndIsFoundByItsPublicKeyInfo()
    {
        Pkcs11Wrapper p = Cards.Load("crypto3PKCS.dll");
        uint ses = Cards.Session(p, Minevel, "1111");
        uint pub, priv;
        KeyPair(p, ses, new WK_MECHANISM(C.CKM_RSA_PKCS_KEY_PAIR_GEN, null), new WK_ATTRIBUTE(C.CKA_MODULUS_BITS, 2048u), out pub, out priv);
        byte[] n = (byte[])Attr(p, ses, pub, C.CKA_MODULUS);
        // 2048 bits / 8 = 256 bytes, so the modulus must come back without a leading zero byte.
        Assert.Equal(256, n.Length);
        // The expected value is a boxed uint, so the wrapper must return CKA_MODULUS_BITS as uint;
        // a boxed int would not be equal.
        Assert.Equal(2048u, Attr(p, ses, pub, C.CKA_MODULUS_BITS));
        Assert.Equal(C.CKK_RSA, Attr(p, ses, priv, C.CKA_KEY_TYPE));

        byte[] data = System.Text.Encoding.ASCII.GetBytes("do podpisu");
        byte[] hash = SHA256.Create().ComputeHash(data), sig;
        // CKM_RSA_PKCS only pads and signs, so the DigestInfo (SHA-256 OID plus hash) is built and
        // DER-encoded here; that is what lets VerifyHash with Pkcs1 padding accept the signature.
        Assert.Equal(C.CKR_OK, p.W_Sign(ses, new WK_MECHANISM(C.CKM_RSA_PKCS, null), priv, PKCS1Utils.createDigestInfo(X509Utils.oidSha256, hash).Encode(), out sig));
        RSA rsa = RSA.Create();
        // The public key is rebuilt from the card's modulus and exponent alone, so the check runs
        // outside the card.
        rsa.ImportParameters(new RSAParameters { Modulus = n, Exponent = (byte[])Attr(p, ses, pub, C.CKA_PUBLIC_EXPONENT) });
        Assert.True(rsa.VerifyHash(hash, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        byte[] spki = (byte[])Attr(p, ses, pub, C.CKA_PUBLIC_KEY_INFO);
        // An ASN.1 INTEGER may carry a leading zero byte when the top bit is set; it is stripped
        // before comparing with the raw 256-byte CKA_MODULUS.
        Assert.Equal(n, PKCS1Utils.decodeRSAPublicKey(PKCS1Utils.PublicKeyInfo2RSAPublicKey(Asn1TLV.decodeTLV(spki))).n.SkipWhile(b => b == 0).ToArray());
        // The private key must report the same CKA_PUBLIC_KEY_INFO as its public half.
        Assert.Equal(spki, (byte[])Attr(p, ses, priv, C.CKA_PUBLIC_KEY_INFO));
        uint[] found;
        // Exactly the new public key must match, which relies on no other public key on the token
        // having this SPKI.
        Assert.Equal(C.CKR_OK, p.W_FindObjects(ses, new WK_ATTRIBUTE[] { new WK_ATTRIBUTE(C.CKA_CLASS, C.CKO_PUBLIC_KEY), new WK_ATTRIBUTE(C.CKA_PUBLIC_KEY_INFO, spki) }, out found));
        Assert.Equal(new uint[] { pub }, found);
        // Flipping the lowest bit of the last byte must give no match, so the search compares the
        // whole value and not just a prefix.
        spki[spki.Length - 1] ^= 1;
        Assert.Equal(C.CKR_OK, p.W_FindObjects(ses, new WK_ATTRIBUTE[] { new WK_ATTRIBUTE(C.CKA_PUBLIC_KEY_INFO, spki) }, out found));
        Assert.Empty(found);
        // Both halves are token objects and outlive the session, so they are destroyed here.
        Assert.Equal(C.CKR_OK, p.W_DestroyObject(ses, pub));
        Assert.Equal(C.CKR_OK, p.W_DestroyObject(ses, priv));
    }

    [Fact]
    public void EcKeyPairSignsWithEcdsa()
    {
        Pkcs11Wrapper p = Cards.Load("crypto3PKCS.dll");
        uint ses = Cards.Session(p, Minevel, "1111");
        uint pub, priv;
        KeyPair(p, ses, new WK_MECHANISM(C.CKM_EC_KEY_PAIR_GEN, null), new WK_ATTRIBUTE(C.CKA_EC_PARAMS, P256), out pub, out priv);
        byte[] point = (byte[])Attr(p, ses, pub, C.CKA_EC_POINT);
        // 67 = 2 bytes of DER OCTET STRING tag and length + 65-byte uncompressed point (one format
        // byte + two 32-byte coordinates).
        Assert.Equal(67, point.Length);
        ECPublicKey ec = ECUtils.createECPublicKey(P256, point, true);
        byte[] spki = (byte[])Attr(p, ses, pub, C.CKA_PUBLIC_KEY_INFO);
        // The card's SPKI must equal, byte for byte, the one ECUtils builds from the same curve
        // and point.
        Assert.Equal(ECUtils.ECPublicKey2PublicKeyInfo(ec).Encode(), spki);
        // The attribute name table must map CKA_EC_PARAMS to text and back to the same constant.
        Assert.Equal(C.CKA_EC_PARAMS, C.txt2CKA(C.CKA2txt(C.CKA_EC_PARAMS)));

        byte[] hash = SHA256.Create().ComputeHash(new byte[] { 1, 2, 3 }), sig;
        // CKM_ECDSA signs the given hash directly; the raw result is r and s, 32 bytes each,
        // concatenated into 64.
        Assert.Equal(C.CKR_OK, p.W_Sign(ses, new WK_MECHANISM(C.CKM_ECDSA, null), priv, hash, out sig));
        Assert.Equal(64, sig.Length);
        // Mono nie ma ECDsa: podpis sprawdza openssl
        string dir = System.IO.Path.GetTempPath();
        System.IO.File.WriteAllBytes(dir + "ec.spki", spki);
        System.IO.File.WriteAllBytes(dir + "ec.hash", hash);
        // openssl expects a DER ECDSA-Sig-Value, so r (offset 0) and s (offset 32) each become a
        // DER INTEGER through Int and are wrapped in a SEQUENCE (tag 0x30).
        System.IO.File.WriteAllBytes(dir + "ec.sig", Asn1Utils.encodeDer(0x30, Concat(Int(sig, 0), Int(sig, 32))));
        // openssl exits with 0 only when the signature verifies against the SPKI and hash.
        Assert.Equal(0, Cards.Sh("openssl", "pkeyutl -verify -pubin -keyform DER -inkey " + dir + "ec.spki -in " + dir + "ec.hash -sigfile " + dir + "ec.sig"));
        Assert.Equal(C.CKR_OK, p.W_Verify(ses, new WK_MECHANISM(C.CKM_ECDSA, null), pub, hash, sig));
        // Flipping one bit inside r must make the card's own Verify return CKR_SIGNATURE_INVALID,
        // not some other error.
        sig[5] ^= 1;
        Assert.Equal(C.CKR_SIGNATURE_INVALID, p.W_Verify(ses, new WK_MECHANISM(C.CKM_ECDSA, null), pub, hash, sig));
    }

    /// <summary>
    /// Takes the 32-byte half at offset o, drops its leading zero bytes and wraps the result of
    /// encodeIntegerFromByteArray in tag 2 (INTEGER); for example, a half starting 00 00 9F is
    /// passed on starting at 9F.
    /// </summary>
    static byte[] Int(byte[] rs, int o)
    {
        byte[] v = rs.Skip(o).Take(32).SkipWhile(b => b == 0).ToArray();
        return Asn1Utils.encodeDer(2, Asn1Utils.encodeIntegerFromByteArray(v));
    }

    static byte[] Concat(byte[] a, byte[] b) { return a.Concat(b).ToArray(); }

    [Fact]
    public void ObjectsAreCreatedFoundChangedAndDestroyed()
    {
        Pkcs11Wrapper p = Cards.Load("crypto3PKCS.dll");
        uint ses = Cards.Session(p, Minevel, "1111");
        uint obj = 0;
        // A data object stored on the token (CKA_TOKEN), labelled so it can be found by class and
        // label.
        Assert.Equal(C.CKR_OK, p.W_CreateObject(ses, new WK_ATTRIBUTE[] {
            new WK_ATTRIBUTE(C.CKA_CLASS, C.CKO_DATA), new WK_ATTRIBUTE(C.CKA_TOKEN, C.CK_TRUE),
            new WK_ATTRIBUTE(C.CKA_LABEL, "notatka"), new WK_ATTRIBUTE(C.CKA_VALUE, new byte[] { 7, 8, 9 }) }, ref obj));
        uint[] found;
        Assert.Equal(C.CKR_OK, p.W_FindObjects(ses, new WK_ATTRIBUTE[] { new WK_ATTRIBUTE(C.CKA_CLASS, C.CKO_DATA), new WK_ATTRIBUTE(C.CKA_LABEL, "notatka") }, out found));
        // Exactly one match is expected, so no data object with this label may be left over from
        // an earlier run.
        Assert.Equal(new uint[] { obj }, found);
        Assert.Equal(C.CKR_OK, p.W_SetAttributeValue(ses, obj, new WK_ATTRIBUTE[] { new WK_ATTRIBUTE(C.CKA_LABEL, "zmieniona") }));
        WK_ATTRIBUTE[] a;
        // Several attributes are read in one call; results come back in request order, each in its
        // own type: string label, uint class, byte[] value, CK_TRUE token flag.
        Assert.Equal(C.CKR_OK, p.W_GetAttributeValue(ses, obj, new uint[] { C.CKA_LABEL, C.CKA_CLASS, C.CKA_VALUE, C.CKA_TOKEN }, out a));
        Assert.Equal("zmieniona", a[0].value);
        Assert.Equal(C.CKO_DATA, a[1].value);
        Assert.Equal(new byte[] { 7, 8, 9 }, a[2].value);
        Assert.Equal(C.CK_TRUE, a[3].value);
        // The object has no CKA_MODULUS, so the whole call returns CKR_ATTRIBUTE_TYPE_INVALID even
        // though the label in the same request is valid.
        Assert.Equal(C.CKR_ATTRIBUTE_TYPE_INVALID, p.W_GetAttributeValue(ses, obj, new uint[] { C.CKA_LABEL, C.CKA_MODULUS }, out a));
        Assert.Equal(C.CKR_OK, p.W_DestroyObject(ses, obj));
        // A search by the changed label finds nothing, which shows both the rename and the destroy
        // took effect.
        Assert.Equal(C.CKR_OK, p.W_FindObjects(ses, new WK_ATTRIBUTE[] { new WK_ATTRIBUTE(C.CKA_LABEL, "zmieniona") }, out found));
        Assert.Empty(found);
        Assert.Equal(C.CKR_OK, p.W_FindObjects(ses, new WK_ATTRIBUTE[] { new WK_ATTRIBUTE(C.CKA_CLASS, C.CKO_VENDOR_DEFINED) }, out found));
        Assert.Empty(found);
        // Destroying the same handle a second time returns CKR_OBJECT_HANDLE_INVALID.
        Assert.Equal(C.CKR_OBJECT_HANDLE_INVALID, p.W_DestroyObject(ses, obj));
    }
}
