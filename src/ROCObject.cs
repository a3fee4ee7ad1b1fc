/*
 * Defines the base for ROC objects whose identity is three byte buffers: name, object version and
 * protocol version. CROCObject serializes these three in that order through any CArchive. It bases
 * ==, !=, Equals and GetHashCode on their byte contents, so distinct instances with equal bytes
 * compare equal and hash alike. IROCClientObject adds binding to a client with a server object ID
 * and a timeout setting. CROCProtocolException carries a protocol error kind, GENERAL when none is
 * given.
 */
using System;

namespace VELRORA.DEVICE_FRAMEWORK
{
    public abstract class IROCClientObject : CROCObject
    {
        public abstract void SetROCClient(IROCClient p_ROCClient, UInt16 p_ServerObjectID);

        public abstract int CommunicationTimeout
        {
            get;
            set;
        }
    }

    public class CROCProtocolException : SystemException
    {
        public ROC_PROTOCOL_EXCEPTION_ERROR ErrorType;

        public CROCProtocolException()
        {
            ErrorType = ROC_PROTOCOL_EXCEPTION_ERROR.GENERAL;
        }

        public CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR p_ErrorType)
        {
            ErrorType = p_ErrorType;
        }
    }

    public abstract class CROCObject : IROCObject, ISerializable
    {
        public abstract IBuffer ObjectName
        {
            get;
        }

        public abstract IBuffer ObjectVersion
        {
            get;
        }

        public abstract IBuffer ProtocolVersion
        {
            get;
        }

        /// <summary>
        /// This order fixes the byte layout, so serialized size, CRC32 and buffer round trips all
        /// depend on it. Each buffer must also implement ISerializable or the cast throws.
        /// </summary>
        public void Serialize(CArchive p_Archive)
        {
            p_Archive.Process((ISerializable)ObjectName);
            p_Archive.Process((ISerializable)ObjectVersion);
            p_Archive.Process((ISerializable)ProtocolVersion);
        }

        public static bool operator ==(CROCObject p_Object1, CROCObject p_Object2)
        {
            // Casting to object compares references without calling this operator again; two nulls
            // are therefore equal, and a single null is unequal.
            if((object)p_Object1 == (object)p_Object2)
            {
                return true;
            }

            if((object)p_Object1 == null || (object)p_Object2 == null)
            {
                return false;
            }

            byte[] l_BufferArray1;
            byte[] l_BufferArray2;

            // Compares name, then object version, then protocol version, stopping at the first
            // difference.
            l_BufferArray1 = p_Object1.ObjectName.GetBuffer();
            l_BufferArray2 = p_Object2.ObjectName.GetBuffer();
            if(CompareByteArray(l_BufferArray1, l_BufferArray2) == false)
            {
                return false;
            }

            l_BufferArray1 = p_Object1.ObjectVersion.GetBuffer();
            l_BufferArray2 = p_Object2.ObjectVersion.GetBuffer();
            if(CompareByteArray(l_BufferArray1, l_BufferArray2) == false)
            {
                return false;
            }

            l_BufferArray1 = p_Object1.ProtocolVersion.GetBuffer();
            l_BufferArray2 = p_Object2.ProtocolVersion.GetBuffer();
            if(CompareByteArray(l_BufferArray1, l_BufferArray2) == false)
            {
                return false;
            }

            return true;
        }

        public static bool operator !=(CROCObject p_RocObject1, CROCObject p_RocObject2)
        {
            return !(p_RocObject1 == p_RocObject2);
        }

        public override bool Equals(object p_Object)
        {
            if(p_Object == null)
            {
                return false;
            }

            // Anything that is not a CROCObject yields null here and so compares unequal.
            CROCObject l_RocObject = p_Object as CROCObject;
            if((object)l_RocObject == null)
            {
                return false;
            }

            return (this == l_RocObject);
        }

        public bool Equals(CROCObject p_RocObject)
        {
            if((object)p_RocObject == null)
            {
                return false;
            }

            return (this == p_RocObject);
        }

        public override int GetHashCode()
        {
            // Sums the three byte hashes; for example, an empty buffer hashes to 17, and {1, 2}
            // hashes to (17 * 31 + 1) * 31 + 2 = 16370.
            return HashByteArray(ObjectName.GetBuffer()) + HashByteArray(ObjectVersion.GetBuffer()) + HashByteArray(ProtocolVersion.GetBuffer());
        }

        /// <summary>
        /// Hashes the bytes themselves, so arrays that CompareByteArray finds equal hash alike.
        /// </summary>
        private static int HashByteArray(byte[] p_Array)
        {
            int l_Hash = 17;
            foreach(byte l_Byte in p_Array)
            {
                l_Hash = l_Hash * 31 + l_Byte;
            }

            return l_Hash;
        }

        /// <summary>
        /// Lengths are checked first, so arrays of different length are unequal without the byte
        /// loop, and two empty arrays are equal.
        /// </summary>
        private static bool CompareByteArray(byte[] p_Array1, byte[] p_Array2)
        {
            if(p_Array1.Length != p_Array2.Length)
            {
                return false;
            }

            int l_Count = p_Array1.Length;
            for(int i = 0; i < l_Count; i++)
            {
                if(p_Array1[i] != p_Array2[i])
                {
                    return false;
                }
            }

            return true;
        }

    }
}
