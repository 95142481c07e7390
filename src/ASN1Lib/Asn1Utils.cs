/*
 * Low-level DER helpers: decodeDer and encodeDer read and write one tag-length-value at a time and
 * are the base that Asn1TLV and getTLVSbuf build on. The remaining methods convert between DER
 * content bytes and strings, unsigned integers, bit strings and byte arrays. Bad input is
 * signalled by a null, zero or uint.MaxValue result rather than an exception, so callers must
 * check what comes back.
 */
using System;

namespace ASN1Lib
{
    public static class Asn1Utils
    { 
        /// <summary>
        /// Reads one TLV from the start of derBuf and returns the number of bytes it spans, or 0 on
        /// malformed or truncated input. Example: 04 03 AA BB CC gives tag 4, val AA BB CC and a
        /// return of 5.
        /// </summary>
        public static uint decodeDer(byte[] derBuf, ref uint tag, out byte[] val)
        {
            val = null;
            if (derBuf == null) { return 0;  }
            if (derBuf.Length == 0) { return 0; }
            uint i = 0;
            uint t;
            // When the low five bits are all set, the tag continues in later bytes. The raw tag
            // bytes are packed big-endian into t for as long as each new byte has its top bit set,
            // so 9F 02 gives 0x9F02, and a tag needing a fifth byte is rejected.
            if ((derBuf[i] & 0x1F) == 0x1F)
            {
                t = derBuf[i];
                do
                {
                    i++;
                    if (i == derBuf.Length) { return 0; }
                    if (i == 4) { return 0; }
                    t <<= 8;
                    t += derBuf[i];
                } while ((derBuf[i] & 0x80) != 0);
                i++;
            }
            else
            {
                // A single-byte tag of zero is rejected.
                if (derBuf[i] == 0) { return 0; }
                t = derBuf[i];
                i++;
            }
            tag = t;
            // A tag with no length byte after it is treated as truncated.
            if (i == derBuf.Length) { return 0; }
            uint tagLen;
            // Long form: the low seven bits give how many length bytes follow, at most four, read
            // big-endian, so 82 01 00 means 256. A bare 0x80 reads no length bytes and so yields a
            // length of 0.
            if ((derBuf[i] & 0x80) == 0x80)
            {
                byte s = (byte)(derBuf[i] & 0x7F);
                i++;
                if (i + s > derBuf.Length) { return 0; }
                if (s > 4) { return 0; }
                tagLen = 0;
                for (; s > 0; s--)
                {
                    tagLen <<= 8;
                    tagLen += derBuf[i];
                    i++;
                }
            }
            else
            {
                tagLen = derBuf[i];
                i++;
            }
            // Any value that would run past the end of the buffer is rejected.
            if (tagLen > derBuf.Length - i) { return 0; }
            // A zero-length value leaves val null rather than an empty array.
            if (tagLen != 0)
            {
                val = new byte[tagLen];
                Array.Copy(derBuf, i, val, 0, tagLen);            // copy tlv value
            }
            i += tagLen;
            return i;
        }

        /// <summary>
        /// Writes tag, length and data, and returns null for tag 0. Tags above 0xFF are written as
        /// two bytes, high byte first, which matches how decodeDer packs a two-byte tag.
        /// </summary>
        public static byte[] encodeDer(uint tag, byte[] data)
        {
            if (tag == 0) { return null; }
            byte[] derTag;
            if (tag > 0xFF)
            {
                derTag = new byte[2] { (byte)(tag >> 8), (byte)(tag) };
            }
            else
            {
                derTag = new byte[1] { (byte)(tag) };
            }
            byte[] derLen;
            // Null data gets a single zero length byte and no content.
            if (data == null)
            {
                derLen = new byte[1];
            }
            else if (data.Length < 128)
            {
                derLen = new byte[1] { (byte)(data.Length) };
            }
            else if (data.Length < 256)
            {
                // Lengths from 128 to 255 use 81 plus one byte, e.g. 200 becomes 81 C8; larger
                // lengths use 82 plus two bytes.
                derLen = new byte[2] { 0x81, (byte)(data.Length) };
            }
            else
            {
                derLen = new byte[3] { 0x82, (byte)(data.Length >> 8), (byte)(data.Length) };
            }
            byte[] der;
            if (data == null)
            {
                der = new byte[derTag.Length + derLen.Length];
            }
            else
            {
                der = new byte[derTag.Length + derLen.Length + data.Length];
            }
            Array.Copy(derTag, 0, der, 0, derTag.Length);
            Array.Copy(derLen, 0, der, derTag.Length, derLen.Length);
            if (data != null)
            {
                Array.Copy(data, 0, der, derTag.Length + derLen.Length, data.Length);
            }
            return der;
        }

        /// <summary>
        /// Returns the leading part of der made of back-to-back well-formed TLVs, dropping
        /// everything from the first one that fails, or null when even the first fails.
        /// </summary>
        public static byte[] getTLVSbuf(byte[] der)
        {
            uint vLen, nLen, n = 0;
            byte[] derTemp = der, derVal;
            nLen = 0;
            while (true)
            {
                vLen = Asn1Utils.decodeDer(derTemp, ref n, out derVal);
                if (vLen == 0)
                {
                    break;
                }
                nLen += vLen;
                if (nLen == der.Length) { break; }
                derTemp = new byte[der.Length - nLen];
                Array.Copy(der, nLen, derTemp, 0, der.Length - nLen);
            }
            if (nLen == 0) { return null; }
            byte[] rv = new byte[nLen];
            Array.Copy(der, rv, nLen);
            return rv;
        }

        public static string decodeString(bool utf8Decode, byte[] data)
        {
            System.Text.Encoding e;
            // ASCII decoding in .NET turns bytes above 0x7F into '?', so UTF-8 is needed for text
            // with non-ASCII characters.
            if (utf8Decode)
            {
                e = System.Text.Encoding.UTF8;
            }
            else
            {
                e = System.Text.Encoding.ASCII;
            }
            return e.GetString(data);
        }

        /// <summary>
        /// The stringType values are ASN.1 universal tags. 19 (PrintableString) and 22 (IA5String)
        /// are checked and then written as ASCII, and 12 (UTF8String) is written as UTF-8 without a
        /// check. Any other type, or text failing its check, gives null.
        /// </summary>
        public static byte[] encodeString(uint stringType, string txt)
        {
            switch (stringType)
            {
                case 19:
                    if (!isPrintableString(txt)) { return null; }
                    return System.Text.Encoding.ASCII.GetBytes(txt);
                case 22:
                    if (!isIA5String(txt)) { return null; }
                    return System.Text.Encoding.ASCII.GetBytes(txt);
                case 12:
                    return System.Text.Encoding.UTF8.GetBytes(txt);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Accepts only ASCII letters, digits, space and ' ( ) + , - . / : = ?, so any other
        /// character returns false; an empty string returns true.
        /// </summary>
        public static bool isPrintableString(string txt)
        {
            foreach(char t in txt)
            {
                switch(t)
                {
                    case ' ':
                        break;
                    case '\'':
                        break;
                    case '(':
                        break;
                    case ')':
                        break;
                    case '+':
                        break;
                    case ',':
                        break;
                    case '-':
                        break;
                    case '.':
                        break;
                    case '/':
                        break;
                    case '0':
                        break;
                    case '1':
                        break;
                    case '2':
                        break;
                    case '3':
                        break;
                    case '4':
                        break;
                    case '5':
                        break;
                    case '6':
                        break;
                    case '7':
                        break;
                    case '8':
                        break;
                    case '9':
                        break;
                    case ':':
                        break;
                    case '=':
                        break;
                    case '?':
                        break;
                    case 'A':
                        break;
                    case 'B':
                        break;
                    case 'C':
                        break;
                    case 'D':
                        break;
                    case 'E':
                        break;
                    case 'F':
                        break;
                    case 'G':
                        break;
                    case 'H':
                        break;
                    case 'I':
                        break;
                    case 'J':
                        break;
                    case 'K':
                        break;
                    case 'L':
                        break;
                    case 'M':
                        break;
                    case 'N':
                        break;
                    case 'O':
                        break;
                    case 'P':
                        break;
                    case 'Q':
                        break;
                    case 'R':
                        break;
                    case 'S':
                        break;
                    case 'T':
                        break;
                    case 'U':
                        break;
                    case 'V':
                        break;
                    case 'W':
                        break;
                    case 'X':
                        break;
                    case 'Y':
                        break;
                    case 'Z':
                        break;
                    case 'a':
                        break;
                    case 'b':
                        break;
                    case 'c':
                        break;
                    case 'd':
                        break;
                    case 'e':
                        break;
                    case 'f':
                        break;
                    case 'g':
                        break;
                    case 'h':
                        break;
                    case 'i':
                        break;
                    case 'j':
                        break;
                    case 'k':
                        break;
                    case 'l':
                        break;
                    case 'm':
                        break;
                    case 'n':
                        break;
                    case 'o':
                        break;
                    case 'p':
                        break;
                    case 'q':
                        break;
                    case 'r':
                        break;
                    case 's':
                        break;
                    case 't':
                        break;
                    case 'u':
                        break;
                    case 'v':
                        break;
                    case 'w':
                        break;
                    case 'x':
                        break;
                    case 'y':
                        break;
                    case 'z':
                        break;
                    default:
                        return false;
                }
            }
            return true;
        }

        public static bool isIA5String(string txt)
        {
            foreach (char t in txt)
            {
                // Only code points up to 127 pass, and an empty string passes.
                if(t > 127)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads content bytes as an unsigned big-endian number, so 01 00 gives 256; with more than
        /// four bytes, only the last four remain. uint.MaxValue marks null or empty input and
        /// cannot be told apart from a real value of that size.
        /// </summary>
        public static uint decodeInteger2Int(byte[] data)
        {
            if(data == null) { return uint.MaxValue; }
            if (data.Length == 0) { return uint.MaxValue; }
            uint rv = 0;
            for(int i = 0;i<data.Length;i++)
            {
                rv <<= 8;
                rv |= data[i];
            }
            return rv;
        }

        /// <summary>
        /// Drops one leading 00 sign byte, so 00 80 becomes 80; a lone 00 becomes an empty array.
        /// </summary>
        public static byte[] decodeInteger2ByteArray(byte[] data)
        {
            if (data == null) { return null; }
            if (data.Length == 0) { return null; }
            int i = 0;
            if (data[0] == 0) { i = 1; }
            byte[] val = new byte[data.Length - i];
            Array.Copy(data, i, val, 0, data.Length - i);
            return val;
        }

        /// <summary>
        /// Returns the very same array, so changes to the result also change the source node.
        /// </summary>
        public static byte[] decodeOctetString(byte[] data)
        {
            return data;
        }

        /// <summary>
        /// Prepends 00 when the top bit is set so the DER integer reads as positive, e.g. 80
        /// becomes 00 80; otherwise the input array itself is returned.
        /// </summary>
        public static byte[] encodeIntegerFromByteArray(byte[] data)
        {
            if (data == null) { return null; }
            if (data.Length == 0) { return null; }
            if ((data[0] & 0x80) != 0)
            {
                byte[] asn = new byte[data.Length + 1];
                asn[0] = 0x00;
                Array.Copy(data, 0, asn, 1, data.Length);
                return asn;
            }
            else
            {
                return data;
            }
        }

        /// <summary>
        /// Uses the fewest big-endian bytes that keep the top bit clear, so 0x7F becomes 7F and
        /// 0x80 becomes 00 80; values from 0x80000000 up return null.
        /// </summary>
        public static byte[] encodeIntegerFromUInt(uint data)
        {
            if (data < 0x80) 
            { 
                return new byte[1] { (byte)(data) };
            }

            if (data < 0x8000)
            {
                return new byte[2] { (byte)(data >> 8), (byte)(data) };
            }

            if (data < 0x800000)
            {
                return new byte[3] { (byte)(data >> 16), (byte)(data >> 8), (byte)(data) };
            }

            if (data < 0x80000000)
            {
                return new byte[4] { (byte)(data >> 24), (byte)(data >> 16), (byte)(data >> 8), (byte)(data) };
            }

            return null;
        }


        /// <summary>
        /// The first byte is the count of unused trailing bits, and the rest is read MSB-first,
        /// with the first bit of the string landing in bit 0 of the result. Example: 05 A0 gives 3
        /// bits, 1 0 1, and returns 5 with usedBits set to 3.
        /// </summary>
        public static uint decodeBitString2Int(byte[] data, ref uint usedBits)
        {
            usedBits = 0;
            if (data == null) { return 0; }
            if (data.Length == 0) { return 0; }
            uint nBits = (uint)((data.Length - 1) * 8);
            if (nBits != 0)
            {
                nBits -= data[0];
            }
            // More than 32 bits gives 0. An unused count larger than the payload wraps the
            // unsigned subtraction past 32 and also ends here.
            if (nBits > 32) { return 0; }
            usedBits = nBits;
            uint rv = 0;
            for (int i = 0; i < nBits; i++)
            {
                if ((data[(i + 8) / 8] & (0x80 >> (i % 8))) != 0)
                {
                    rv |= (uint)(1 << i);
                }
            }
            return rv;
        }

        /// <summary>
        /// Returns a copy of the payload without the unused-bits byte; the unused bits themselves
        /// are not cleared.
        /// </summary>
        public static byte[] decodeBitString2ByteArray(byte[] data, ref uint usedBits)
        {
            if (data == null) { return null; }
            if (data.Length == 0) { return null; }
            usedBits = (uint)(data.Length * 8 - data[0]);
            byte[] rv = new byte[data.Length - 1];
            Array.Copy(data, 1, rv, 0, rv.Length);
            return rv;
        }

        /// <summary>
        /// When setUnusedBits is set, the unused count is taken from the trailing zero bits of the
        /// last byte, at most 7. Public keys are passed with false, so the count stays 0.
        /// </summary>
        public static byte[] encodeBitStringFromByteArray(byte[] data, Boolean setUnusedBits)
        {
            if (data == null) { return null; }
            if (data.Length == 0) { return null; }
            byte[] rv = new byte[data.Length + 1];
            rv[0] = 0;
            if (setUnusedBits)
            {
                // The mask stops before 0x80, so at most seven bits are counted: a last byte of
                // 0x40 gives 6, and a last byte of 0 gives 7.
                for (byte m = 0x01; m != 0x80; m <<= 1)
                {
                    if ((data[data.Length - 1] & m) != 0) { break; }
                    rv[0]++;
                }
            }
            Array.Copy(data, 0, rv, 1, data.Length);
            return rv;
        }

        /// <summary>
        /// Two nulls compare equal; otherwise the lengths and then each byte must match.
        /// </summary>
        public static Boolean byteArrayCompare(byte[]a, byte[] b)
        {
            if (a == null && b == null) { return true; }
            if (a == null) { return false; }
            if (b == null) { return false; }
            if (a.Length != b.Length) { return false; }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i]) { return false; }
            }
            return true;
        }
    }
}
