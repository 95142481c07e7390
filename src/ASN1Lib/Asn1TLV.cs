/*
 * Holds one DER tag-length-value node as a numeric tag, the raw value bytes and, when those bytes
 * themselves parse completely as a run of TLVs, a list of child nodes. Decoding reads one TLV at a
 * time off the front of a buffer with Asn1Utils.decodeDer, copies the remainder into a new array
 * and recurses into each value. Encoding walks the tree back through Asn1Utils.encodeDer, building
 * each value from its children whenever a child list is present.
 */
using System;
using System.Collections.Generic;

namespace ASN1Lib
{
    public class Asn1TLV
    {
        public UInt32 tag;
        public byte[] val;
        public List<Asn1TLV> valList;

        public Asn1TLV()
        {

        }

        public Asn1TLV(uint t)
        {
            tag = t;
        }

        public Asn1TLV(uint t, byte[] v)
        {
            tag = t;
            val = v;
        }

        /// <summary>
        /// Null comes back whenever Decode consumes no bytes, such as for null, empty or truncated
        /// input.
        /// </summary>
        public static Asn1TLV decodeTLV(byte[] data)
        {
            Asn1TLV rv = new Asn1TLV();
            if(rv.Decode(data) == 0)
            {
                return null;
            }
            return rv;
        }

        /// <summary>
        /// Unlike decodeTLVList, val keeps a full copy of derBuf, and a failure partway drops every
        /// child collected so far. The return value counts the bytes covered by children parsed
        /// before the loop stopped.
        /// </summary>
        public uint Parse(uint derTag, byte[] derBuf)
        {
            uint vLen, nLen, n = 0;
            byte[] derVal = null;
            byte[] derB2 = derBuf;
            
            tag = derTag;
            if (derBuf == null) { return 0; }
            
            val = new byte[derBuf.Length];
            Array.Copy(derBuf, val, derBuf.Length);
            valList = null;
            nLen = 0;
            while (true)
            {
                // n is passed by reference and receives each child's tag, which is then handed to
                // that child's Parse.
                vLen = Asn1Utils.decodeDer(derB2, ref n, out derVal);                
                if (vLen == 0)
                {
                    if (valList != null)
                    {
                        valList.Clear();
                        valList = null;
                    }
                    break;
                }
                if (valList == null)
                {
                    valList = new List<Asn1TLV>();
                }
                valList.Add(new Asn1TLV());
                valList[valList.Count - 1].Parse(n, derVal);

                nLen += vLen;
                // The loop ends when the children cover the buffer exactly or one fails to decode;
                // otherwise the rest is copied to a fresh array so decodeDer always reads from
                // index 0.
                if (nLen == derBuf.Length) { break; }
                derB2 = new byte[derBuf.Length - nLen];
                Array.Copy(derBuf, nLen, derB2, 0, derBuf.Length - nLen);
            }
            return nLen;
        }

        /// <summary>
        /// Returns null unless every byte belongs to a well-formed TLV. Example: 02 01 05 yields
        /// one node with tag 2 and value 05, and that node's child list is null because 05 alone
        /// has no length byte.
        /// </summary>
        public static List<Asn1TLV> decodeTLVList(byte[] derData)
        {
            if (derData == null) { return null; }
            if (derData.Length == 0) { return null; }
            List<Asn1TLV> tlvList = new List<Asn1TLV>();
            uint vLen, nLen = 0;
            uint n = 0;
            byte[] derVal = null;
            byte[] derB2 = derData;            
            while (true)
            {
                vLen = Asn1Utils.decodeDer(derB2, ref n, out derVal);
                if (vLen == 0)
                {
                    return null;
                }
                tlvList.Add(new Asn1TLV());
                tlvList[tlvList.Count - 1].tag = n;
                tlvList[tlvList.Count - 1].val = derVal;
                // A null or empty value makes the recursive call return null, so leaves end with
                // no child list.
                tlvList[tlvList.Count - 1].valList = decodeTLVList(derVal);

                nLen += vLen;
                if (nLen == derData.Length) { break; }
                derB2 = new byte[derData.Length - nLen];
                Array.Copy(derData, nLen, derB2, 0, derData.Length - nLen);
            }
            return tlvList;
        }

        public static byte[] encodeTLVList(List<Asn1TLV> tlvList)
        {
            if (tlvList == null) { return null; }
            if (tlvList.Count == 0) { return null; }
            List<byte[]> derTlvList = new List<byte[]>();
            for (int i = 0; i < tlvList.Count; i++)
            {
                if(tlvList[i].valList == null)
                {
                    derTlvList.Add(Asn1Utils.encodeDer(tlvList[i].tag, tlvList[i].val));
                }
                else
                {
                    // An empty child list encodes to null, which encodeDer writes as a zero
                    // length.
                    derTlvList.Add(Asn1Utils.encodeDer(tlvList[i].tag, encodeTLVList(tlvList[i].valList)));
                }
            }
            // The encoded sizes are summed first, then each piece is copied in order at a running
            // offset.
            int l = 0;
            for (int i = 0; i < derTlvList.Count; i++)
            {
                l += derTlvList[i].Length;
            }
            byte[] encoded = new byte[l];
            int o = 0;
            for (int i = 0; i < derTlvList.Count; i++)
            {
                Array.Copy(derTlvList[i], 0, encoded, o, derTlvList[i].Length);
                o += derTlvList[i].Length;
            }
            return encoded;
        }

        /// <summary>
        /// Only the first TLV is read; bytes after it are ignored, and the return value is the
        /// count of bytes it took.
        /// </summary>
        public uint Decode(byte[] derData)
        {
            tag = 0;
            val = null;
            valList = null;
            uint n = Asn1Utils.decodeDer(derData, ref tag, out val);

            if (n != 0)
            {
                valList = decodeTLVList(val);
            }
            return n;
        }

        public byte[] Encode()
        {
            // A child list takes priority over val, so edits to val have no effect while valList
            // is set.
            if(valList != null)
            {
                return Asn1Utils.encodeDer(tag, encodeTLVList(valList));
            }
            return Asn1Utils.encodeDer(tag, val);
        }
    }

}
