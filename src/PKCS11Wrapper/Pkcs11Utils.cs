/*
 * Converts between managed values and the unmanaged PKCS#11 structures passed to the native
 * module: UTF-8 text, attribute templates and mechanisms. On the way out, WK_ATTRIBUTE values
 * become CK_ATTRIBUTE entries whose pValue buffers come from AllocHGlobal, and the entries are
 * then copied into one unmanaged template block. After the native call, that block is read back
 * into the array and freed, and CK_ATTRIBUTE values are decoded into typed managed values
 * according to the attribute type. Each allocating helper has a matching Free helper, and the
 * caller owns the unmanaged memory until it calls that helper. Mechanisms follow the same pattern;
 * an OAEP parameter holds a nested buffer that FreeCKMechanism releases only when given the
 * parameter type.
 */
using System;
using System.Runtime.InteropServices;

namespace PKCS11Wrapper
{
    static internal class Pkcs11Utils
    {
        /// <summary>
        /// Pointer overload that forwards to the IntPtr version, so both decode in the same way.
        /// </summary>
        static unsafe public string utf82string(byte *utf8char, int utf8charLen)
        {
            return utf82string((IntPtr)utf8char, utf8charLen);
        }

        /// <summary>
        /// Decodes exactly utf8charLen bytes as UTF-8 and does not look for a terminator. Zero
        /// bytes inside the length come out as '\0' characters; for example, the two bytes C5 81
        /// decode to the single character Ł.
        /// </summary>
        static public string utf82string(IntPtr putf8char, int utf8charLen)
        {
            //Alokujemy bufor dla charów
            byte[] bUtf8Char = new byte[utf8charLen];
            Marshal.Copy(putf8char, bUtf8Char, 0, utf8charLen);
            // flush: true ends decoding at the buffer end, so a truncated multibyte sequence at
            // the tail becomes a replacement character instead of being held back. The count is
            // taken first so the char array is sized exactly.
            System.Text.Decoder d = System.Text.Encoding.UTF8.GetDecoder();
            char[] chars = new char[d.GetCharCount(bUtf8Char, 0, utf8charLen, flush: true)];
            d.GetChars(bUtf8Char, 0, utf8charLen, chars, 0, flush: true);
            return new string(chars);
        }

        /// <summary>
        /// Encodes to UTF-8 with no terminating zero. "abc" gives 3 bytes and "Ł" gives 2, and a
        /// null string throws at ToCharArray.
        /// </summary>
        static public byte[] string2utf8(string txt)
        {
            System.Text.Encoder e = System.Text.Encoding.UTF8.GetEncoder();
            byte[] retVal = new byte[e.GetByteCount(txt.ToCharArray(), 0, txt.Length, flush: true)];
            e.GetBytes(txt.ToCharArray(), 0, txt.Length, retVal, 0, flush: true);
            return retVal;
        }

        /// <summary>
        /// Picks the encoding from the runtime type of the value and allocates pValue, which the
        /// caller must later release with FreeCKAttributeValue or FreeCKAttributeValues. An
        /// unsupported type returns CKR_ATTRIBUTE_TYPE_INVALID and allocates nothing for this
        /// entry. A null value throws at GetType.
        /// </summary>
        static public uint CreateCKAttributeFromWKAttribute(WK_ATTRIBUTE wAttr, ref CK_ATTRIBUTE cAttr)
        {
            cAttr.type = wAttr.type;
            //Sprawdzamy typ
            Type wAttrTyp = wAttr.value.GetType();
            if (wAttrTyp == typeof(int) || wAttrTyp == typeof(uint))
            {
                // Integers are stored as 4 bytes, the width that CreateWKAttributeFromCKAttribute
                // requires when it reads them back.
                cAttr.ulValueLen = 4;
                cAttr.pValue = Marshal.AllocHGlobal((int)cAttr.ulValueLen);
                // uint values above int.MaxValue, such as 0x80000000, keep their bits.
                Marshal.WriteInt32(cAttr.pValue, unchecked((int)Convert.ToInt64(wAttr.value)));
                return Pkcs11Const.CKR_OK;
            }
            if (wAttrTyp == typeof(int[]) || wAttrTyp == typeof(uint[]))
            {
                // A uint[] can be cast to int[] because the runtime treats same-sized signed and
                // unsigned arrays as compatible, so both share this path. Three elements give
                // ulValueLen 12.
                cAttr.ulValueLen = (uint)(((int[])wAttr.value).Length * 4);
                cAttr.pValue = Marshal.AllocHGlobal((int)cAttr.ulValueLen);
                Marshal.Copy((int[])wAttr.value, 0, cAttr.pValue, ((int[])wAttr.value).Length);
                return Pkcs11Const.CKR_OK;
            }
            if (wAttrTyp == typeof(byte))
            {
                cAttr.ulValueLen = 1;
                cAttr.pValue = Marshal.AllocHGlobal((int)cAttr.ulValueLen);
                Marshal.WriteByte(cAttr.pValue, Convert.ToByte(wAttr.value));
                return Pkcs11Const.CKR_OK;
            }
            if (wAttrTyp == typeof(byte[]))
            {
                // The buffer length equals the array length, so an empty array gives ulValueLen 0.
                cAttr.ulValueLen = (uint)((byte[])wAttr.value).Length;
                cAttr.pValue = Marshal.AllocHGlobal((int)cAttr.ulValueLen);
                Marshal.Copy((byte[])wAttr.value, 0, cAttr.pValue, ((byte[])wAttr.value).Length);
                return Pkcs11Const.CKR_OK;
            }
            if (wAttrTyp == typeof(string))
            {
                // Text goes through string2utf8, so it is stored without a terminator and
                // ulValueLen counts bytes, not characters; "Łx" gives 3.
                byte[] tmp_val = string2utf8((string)wAttr.value);
                cAttr.ulValueLen = (uint)tmp_val.Length;
                cAttr.pValue = Marshal.AllocHGlobal((int)cAttr.ulValueLen);
                Marshal.Copy(tmp_val, 0, cAttr.pValue, tmp_val.Length);
                return Pkcs11Const.CKR_OK;
            }
            //Nieprawidłowy typ
            return Pkcs11Const.CKR_ATTRIBUTE_TYPE_INVALID;
        }

        /// <summary>
        /// A null input gives an empty array and CKR_OK. On the first failing entry, the buffers of
        /// all entries built so far are freed and the code is returned. Later entries still have
        /// zero pValue, which FreeCKAttributeValue skips, and the partly filled array is still
        /// handed back through ckAttrs.
        /// </summary>
        static public uint WKAttributes2CKAttributes(WK_ATTRIBUTE[] wkAttrs, out CK_ATTRIBUTE[] ckAttrs)
        {
            if (wkAttrs == null)
            {
                ckAttrs = new CK_ATTRIBUTE[0];
                return Pkcs11Const.CKR_OK;
            }
            ckAttrs = new CK_ATTRIBUTE[wkAttrs.Length];
            for (int i = 0; i < wkAttrs.Length; i++)
            {
                uint rv = CreateCKAttributeFromWKAttribute(wkAttrs[i], ref ckAttrs[i]);
                if (rv != Pkcs11Const.CKR_OK)
                {
                    Pkcs11Utils.FreeCKAttributeValues(ref ckAttrs);
                    return rv;
                }
            }
            return Pkcs11Const.CKR_OK;
        }

        /// <summary>
        /// Chooses the managed type from the attribute type, not from the data. Malformed data
        /// yields sentinel values rather than an error, so this method has no return code.
        /// </summary>
        static public void CreateWKAttributeFromCKAttribute(CK_ATTRIBUTE cAttr, ref WK_ATTRIBUTE wAttr)
        {
            wAttr.type = cAttr.type;
            // This length marks a value the token could not supply, and it becomes a null value
            // before any type is considered.
            if (cAttr.ulValueLen == Pkcs11Const.CK_UNAVAILABLE_INFORMATION)
            {
                //Wartość nieustawiona
                wAttr.value = null;
                return;
            }

            //Na podstawie atrybutu wybieramy odpowiednią translacje typu.
            switch (cAttr.type)
            {
                //typ CK_ULONG
                case Pkcs11Const.CKA_CLASS:
                case Pkcs11Const.CKA_CERTIFICATE_TYPE:
                case Pkcs11Const.CKA_CERTIFICATE_CATEGORY:
                case Pkcs11Const.CKA_JAVA_MIDP_SECURITY_DOMAIN:
                case Pkcs11Const.CKA_KEY_TYPE:
                case Pkcs11Const.CKA_MODULUS_BITS:
                case Pkcs11Const.CKA_PRIME_BITS:
                case Pkcs11Const.CKA_SUBPRIME_BITS:
                case Pkcs11Const.CKA_VALUE_BITS:
                case Pkcs11Const.CKA_VALUE_LEN:
                case Pkcs11Const.CKA_KEY_GEN_MECHANISM:
                case Pkcs11Const.CKA_HW_FEATURE_TYPE:
                case Pkcs11Const.CKA_PIXEL_X:
                case Pkcs11Const.CKA_PIXEL_Y:
                case Pkcs11Const.CKA_RESOLUTION:
                case Pkcs11Const.CKA_CHAR_ROWS:
                case Pkcs11Const.CKA_CHAR_COLUMNS:
                case Pkcs11Const.CKA_BITS_PER_PIXEL:
                case Pkcs11Const.CKA_MECHANISM_TYPE:
                    {
                        // uint.MaxValue stands in whenever the pointer is missing or the length
                        // isn't exactly 4. A length of 8, for instance, yields uint.MaxValue
                        // rather than a partial read.
                        if (cAttr.pValue == IntPtr.Zero)
                        {
                            wAttr.value = uint.MaxValue;
                        }
                        else
                        {
                            if (cAttr.ulValueLen != 4)
                            {
                                wAttr.value = uint.MaxValue;
                            }
                            else
                            {
                                wAttr.value = (uint)Marshal.ReadInt32(cAttr.pValue);
                            }
                        }
                        break;
                    }
                //typ CK_ULONG array
                case Pkcs11Const.CKA_ALLOWED_MECHANISMS | Pkcs11Const.CKF_ARRAY_ATTRIBUTE:
                    {
                        if (cAttr.pValue == IntPtr.Zero)
                        {
                            wAttr.value = new uint[0];
                        }
                        else
                        {
                            if (cAttr.ulValueLen == 0 || (cAttr.ulValueLen % 4) != 0)
                            {
                                wAttr.value = new uint[0];
                            }
                            else
                            {
                                uint[] tabUlong = new uint[cAttr.ulValueLen / 4];
                                for (int i = 0; i < (cAttr.ulValueLen / 4); i++)
                                {
                                    tabUlong[i] = (uint)Marshal.ReadInt32(cAttr.pValue + (i * 4));
                                }
                                wAttr.value = tabUlong;
                            }
                        }
                        break;
                    }
                //typ CK_BOOL
                case Pkcs11Const.CKA_TOKEN:
                case Pkcs11Const.CKA_PRIVATE:
                case Pkcs11Const.CKA_TRUSTED:
                case Pkcs11Const.CKA_SENSITIVE:
                case Pkcs11Const.CKA_ENCRYPT:
                case Pkcs11Const.CKA_DECRYPT:
                case Pkcs11Const.CKA_WRAP:
                case Pkcs11Const.CKA_UNWRAP:
                case Pkcs11Const.CKA_SIGN:
                case Pkcs11Const.CKA_SIGN_RECOVER:
                case Pkcs11Const.CKA_VERIFY:
                case Pkcs11Const.CKA_VERIFY_RECOVER:
                case Pkcs11Const.CKA_DERIVE:
                case Pkcs11Const.CKA_EXTRACTABLE:
                case Pkcs11Const.CKA_LOCAL:
                case Pkcs11Const.CKA_NEVER_EXTRACTABLE:
                case Pkcs11Const.CKA_ALWAYS_SENSITIVE:
                case Pkcs11Const.CKA_MODIFIABLE:
                case Pkcs11Const.CKA_COPYABLE:
                case Pkcs11Const.CKA_DESTROYABLE:
                case Pkcs11Const.CKA_ALWAYS_AUTHENTICATE:
                case Pkcs11Const.CKA_WRAP_WITH_TRUSTED:
                case Pkcs11Const.CKA_COLOR:
                    {
                        // byte.MaxValue is the sentinel for a missing pointer or a length other
                        // than 1, which keeps it apart from the 0 and 1 that a valid value holds.
                        if (cAttr.pValue == IntPtr.Zero)
                        {
                            wAttr.value = byte.MaxValue;
                        }
                        else
                        {
                            if (cAttr.ulValueLen != 1)
                            {
                                wAttr.value = byte.MaxValue;
                            }
                            else
                            {
                                wAttr.value = Marshal.ReadByte(cAttr.pValue);
                            }
                        }
                        break;
                    }
                //typ char*
                case Pkcs11Const.CKA_LABEL:
                case Pkcs11Const.CKA_APPLICATION:
                case Pkcs11Const.CKA_URL:
                case Pkcs11Const.CKA_CHAR_SETS:
                case Pkcs11Const.CKA_ENCODING_METHODS:
                case Pkcs11Const.CKA_MIME_TYPES:
                    {
                        // Text is decoded as UTF-8 over exactly ulValueLen bytes. A null pointer
                        // or zero length gives "" rather than null, so null here only ever means
                        // unavailable information.
                        if (cAttr.pValue == IntPtr.Zero)
                        {
                            wAttr.value = "";
                        }
                        else
                        {
                            if (cAttr.ulValueLen == 0)
                            {
                                wAttr.value = "";
                            }
                            else
                            {
                                wAttr.value = utf82string(cAttr.pValue, (int)(cAttr.ulValueLen));
                            }
                        }
                        break;
                    }
                // Every type not listed above is returned as a raw byte copy. A null pointer or
                // zero length gives an empty array.
                default:
                    {
                        if (cAttr.pValue == IntPtr.Zero)
                        {
                            wAttr.value = new byte[0];
                        }
                        else
                        {
                            if (cAttr.ulValueLen == 0)
                            {
                                wAttr.value = new byte[0];
                            }
                            else
                            {
                                // Copies byte by byte from the unmanaged buffer, so the array
                                // length is exactly ulValueLen.
                                byte[] tabByte = new byte[cAttr.ulValueLen];
                                for (int j = 0; j < cAttr.ulValueLen; j++)
                                {
                                    tabByte[j] = Marshal.ReadByte(cAttr.pValue, j);
                                }
                                wAttr.value = tabByte;
                            }
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// A null input gives an empty array. Otherwise each entry is decoded independently, and no
        /// entry can fail.
        /// </summary>
        static public void CKAttributes2WKAttributes(CK_ATTRIBUTE[] ckAttrs, out WK_ATTRIBUTE[] wkAttrs)
        {
            if (ckAttrs == null)
            {
                wkAttrs = new WK_ATTRIBUTE[0];
                return;
            }
            wkAttrs = new WK_ATTRIBUTE[ckAttrs.Length];
            for (int i = 0; i < ckAttrs.Length; i++)
            {
                CreateWKAttributeFromCKAttribute(ckAttrs[i], ref wkAttrs[i]);
            }
        }

        /// <summary>
        /// Copies the entries into one contiguous unmanaged block, placing entry i at i times the
        /// struct size; with a struct size of 12, three entries take 36 bytes. Null or empty input
        /// returns IntPtr.Zero. The block must be released with TemplatePtr2CKAttributes or
        /// FreeTemplatePtr, and freeing it does not free the pValue buffers.
        /// </summary>
        static public IntPtr CKAttributes2TemplatePtr(CK_ATTRIBUTE[] attrs)
        {
            if (attrs == null) return IntPtr.Zero;
            if (attrs.Length == 0) return IntPtr.Zero;
            IntPtr pTemplate = Marshal.AllocHGlobal(Marshal.SizeOf(attrs[0]) * attrs.Length);
            for (int i = 0; i < attrs.Length; i++)
            {
                // false is passed because the block is freshly allocated and holds no earlier
                // structure to clean up.
                Marshal.StructureToPtr(attrs[i], (IntPtr)((pTemplate.ToInt64()) + (i * Marshal.SizeOf(attrs[i]))), false);
            }
            return pTemplate;
        }

        /// <summary>
        /// Reads the entries back from the block so that lengths or values written by the module
        /// reach the managed array, then frees the block and zeroes the pointer. attrs must have
        /// the same length as the array the block was built from. With a zero pointer, attrs is
        /// left as it was.
        /// </summary>
        static public void TemplatePtr2CKAttributes(ref IntPtr pTemplate, ref CK_ATTRIBUTE[] attrs)
        {
            if (pTemplate != IntPtr.Zero)
            {
                for (int i = 0; i < attrs.Length; i++)
                {
                    attrs[i] = (CK_ATTRIBUTE)Marshal.PtrToStructure((IntPtr)((pTemplate.ToInt64()) + (i * Marshal.SizeOf(attrs[i]))), attrs[i].GetType());
                }
                Marshal.FreeHGlobal(pTemplate);
                pTemplate = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Sizes pValue from ulValueLen. The unavailable-information marker or a zero length leaves
        /// pValue at IntPtr.Zero instead of allocating.
        /// </summary>
        static public void AllocCKAttributeValue(ref CK_ATTRIBUTE attr)
        {
            if (attr.ulValueLen == Pkcs11Const.CK_UNAVAILABLE_INFORMATION)
            {
                attr.pValue = IntPtr.Zero;
                return;
            }
            if (attr.ulValueLen == 0)
            {
                attr.pValue = IntPtr.Zero;
            }
            else
            {
                attr.pValue = Marshal.AllocHGlobal((int)attr.ulValueLen);
            }
        }

        static public void AllocCKAttributeValues(ref CK_ATTRIBUTE[] attrs)
        {
            if (attrs != null)
            {
                for (int i = 0; i < attrs.Length; i++)
                {
                    AllocCKAttributeValue(ref attrs[i]);
                }
            }
        }

        /// <summary>
        /// Frees pValue and zeroes it, so a second call on the same entry does nothing. Only
        /// buffers obtained from AllocHGlobal may pass through here.
        /// </summary>
        static public void FreeCKAttributeValue(ref CK_ATTRIBUTE attr)
        {
            if (attr.pValue != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(attr.pValue);
                attr.pValue = IntPtr.Zero;
            }
        }

        /// <summary>
        /// A null array is ignored, and each entry is freed through FreeCKAttributeValue.
        /// </summary>
        static public void FreeCKAttributeValues(ref CK_ATTRIBUTE[] attrs)
        {
            if (attrs != null)
            {
                for (int i = 0; i < attrs.Length; i++)
                {
                    FreeCKAttributeValue(ref attrs[i]);
                }
            }
        }

        /// <summary>
        /// Frees only the template block itself. The pValue buffers it points to need
        /// FreeCKAttributeValues separately.
        /// </summary>
        static public void FreeTemplatePtr(ref IntPtr pTemplate)
        {
            if (pTemplate != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pTemplate);
                pTemplate = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Builds the native mechanism from the managed one. A null or empty byte array gives no
        /// parameter; a byte array, OAEP or PSS parameter is copied into a new AllocHGlobal buffer
        /// that FreeCKMechanism releases. Any other parameter type returns
        /// CKR_MECHANISM_PARAM_INVALID and leaves the parameter fields as they were.
        /// </summary>
        static public uint CreateCKMechanismFromWKMechanism(WK_MECHANISM wMech, ref CK_MECHANISM cMech)
        {
            cMech.mechanism = wMech.mechanism;
            // typeof(Nullable) is only a marker for a null parameter. No object can have the
            // static System.Nullable class as its runtime type, so the marker can't match a real
            // parameter.
            Type wParamType = (wMech.parameter == null) ? typeof(Nullable) : wMech.parameter.GetType();
            if (wParamType == typeof(Nullable))
            {
                cMech.ulParameterLen = 0;
                cMech.pParameter = IntPtr.Zero;
            }
            else if (wParamType == typeof(byte[]))
            {
                if (((byte[])wMech.parameter).Length == 0)
                {
                    cMech.ulParameterLen = 0;
                    cMech.pParameter = IntPtr.Zero;
                }
                else
                {
                    cMech.ulParameterLen = (uint)((byte[])wMech.parameter).Length;
                    cMech.pParameter = Marshal.AllocHGlobal((int)cMech.ulParameterLen);
                    Marshal.Copy((byte[])wMech.parameter, 0, cMech.pParameter, (int)cMech.ulParameterLen);
                }
            }
            else if (wParamType == typeof(WK_RSA_PKCS_OAEP_PARAMS))
            {
                CK_RSA_PKCS_OAEP_PARAMS mParam = new CK_RSA_PKCS_OAEP_PARAMS();
                mParam.hashAlg = ((WK_RSA_PKCS_OAEP_PARAMS)wMech.parameter).hashAlg;
                mParam.mgf = ((WK_RSA_PKCS_OAEP_PARAMS)wMech.parameter).mgf;
                mParam.source = ((WK_RSA_PKCS_OAEP_PARAMS)wMech.parameter).source;
                // A null or empty sourceData gives a zero length and a null pointer. Otherwise the
                // data gets its own buffer, nested inside the parameter buffer.
                if ((((WK_RSA_PKCS_OAEP_PARAMS)wMech.parameter).sourceData != null) && (((WK_RSA_PKCS_OAEP_PARAMS)wMech.parameter).sourceData.Length != 0))
                {
                    mParam.ulSourceDataLen = (uint)((WK_RSA_PKCS_OAEP_PARAMS)wMech.parameter).sourceData.Length;
                    mParam.pSourceData = Marshal.AllocHGlobal((int)mParam.ulSourceDataLen);
                    Marshal.Copy(((WK_RSA_PKCS_OAEP_PARAMS)wMech.parameter).sourceData, 0, mParam.pSourceData, (int)mParam.ulSourceDataLen);
                }
                else
                {
                    mParam.ulSourceDataLen = 0;
                    mParam.pSourceData = IntPtr.Zero;
                }
                // The parameter length is the marshalled struct size, not the length of the source
                // data.
                cMech.ulParameterLen = (uint)Marshal.SizeOf(typeof(CK_RSA_PKCS_OAEP_PARAMS));
                cMech.pParameter = Marshal.AllocHGlobal((int)cMech.ulParameterLen);
                Marshal.StructureToPtr(mParam, cMech.pParameter, false);
            }
            else if (wParamType == typeof(WK_RSA_PKCS_PSS_PARAMS))
            {
                CK_RSA_PKCS_PSS_PARAMS mParam = new CK_RSA_PKCS_PSS_PARAMS();
                mParam.hashAlg = ((WK_RSA_PKCS_PSS_PARAMS)wMech.parameter).hashAlg;
                mParam.mgf = ((WK_RSA_PKCS_PSS_PARAMS)wMech.parameter).mgf;
                mParam.sLen = ((WK_RSA_PKCS_PSS_PARAMS)wMech.parameter).sLen;
                cMech.ulParameterLen = (uint)Marshal.SizeOf(typeof(CK_RSA_PKCS_PSS_PARAMS));
                cMech.pParameter = Marshal.AllocHGlobal((int)cMech.ulParameterLen);
                Marshal.StructureToPtr(mParam, cMech.pParameter, false);
            }
            else
            {
                //Nieznany typ parametrów
                return Pkcs11Const.CKR_MECHANISM_PARAM_INVALID;
            }
            return Pkcs11Const.CKR_OK;
        }

        /// <summary>
        /// paramType must be the type of the managed parameter the mechanism was built from. Only
        /// the OAEP type causes the struct to be read back so that its nested source buffer is
        /// freed too. Any other type frees just the outer block, then both the pointer and the
        /// length are reset to zero.
        /// </summary>
        static public void FreeCKMechanism(ref CK_MECHANISM cMech, Type paramType)
        {
            if (cMech.pParameter != IntPtr.Zero)
            {
                if (paramType == typeof(WK_RSA_PKCS_OAEP_PARAMS))
                {
                    CK_RSA_PKCS_OAEP_PARAMS oaepParams = (CK_RSA_PKCS_OAEP_PARAMS)Marshal.PtrToStructure(cMech.pParameter, typeof(CK_RSA_PKCS_OAEP_PARAMS));
                    if (oaepParams.pSourceData != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(oaepParams.pSourceData);
                    }
                }
                Marshal.FreeHGlobal(cMech.pParameter);
                cMech.pParameter = IntPtr.Zero;
                cMech.ulParameterLen = 0;
            }
        }

        /// <summary>
        /// Copies the mechanism struct into a new unmanaged block. The parameter buffer it points
        /// to is shared, not copied, so FreeMechanismPtr releases only this block and
        /// FreeCKMechanism is still needed for the parameter.
        /// </summary>
        static public IntPtr CKMechanism2Ptr(CK_MECHANISM cMech)
        {
            IntPtr pMech = Marshal.AllocHGlobal(Marshal.SizeOf(cMech));
            Marshal.StructureToPtr(cMech, pMech, false);
            return pMech;
        }

        static public void FreeMechanismPtr(ref IntPtr mPtr)
        {
            if (mPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(mPtr);
                mPtr = IntPtr.Zero;
            }
        }
    }
}
