/*
 * Two plain value pairs: an attribute type with an untyped value, and a mechanism number with an
 * untyped parameter, whose constructors only store their arguments.
 */
using System;
using System.Security.Cryptography;
namespace PKCS11Wrapper
{
    public struct WK_ATTRIBUTE
    {
        public UInt32 type;
        public Object value;

        public WK_ATTRIBUTE(UInt32 _type, Object _value)
        {
            type = _type;
            value = _value;
        }
    }

    public struct WK_MECHANISM
    {
        public UInt32 mechanism;
        public Object parameter;

        public WK_MECHANISM(UInt32 _mechanism, Object _parameter)
        {
            mechanism = _mechanism;
            parameter = _parameter;
        }
    }
}
