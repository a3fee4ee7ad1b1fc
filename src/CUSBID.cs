/*
 * Holds a USB vendor and product ID pair with value equality. ==, != and both Equals overloads all
 * compare the two fields, and GetHashCode gives equal pairs equal hashes.
 */
using System;

namespace VELRORA.DEVICE_FRAMEWORK
{
    public class CUSBID
    {
        public ushort m_VendorID;
        public ushort m_ProductID;

        public CUSBID(ushort p_VendorID, ushort p_ProductID)
        {
            m_VendorID = p_VendorID;
            m_ProductID = p_ProductID;
        }

        // implement equal operator
        static public bool operator ==(CUSBID p_USBID1, CUSBID p_USBID2) 
        {
            if (System.Object.ReferenceEquals(p_USBID1, p_USBID2))
            {
                return true;
            }
            // The casts to object make these null checks compare references, so they do not call
            // this operator again.
            if (((object)p_USBID1 == null) || ((object)p_USBID2 == null))
            {
                return false;
            }
            return (p_USBID1.m_VendorID == p_USBID2.m_VendorID) && (p_USBID1.m_ProductID == p_USBID2.m_ProductID);
        }

        // implement not equal operator
        static public bool operator !=(CUSBID p_USBID1, CUSBID p_USBID2)
        {
            return !(p_USBID1 == p_USBID2);
        }

        // overwirte the equals method
        public override bool Equals(object p_Object) 
        {
            if (p_Object == null)
            {
                return false;
            }

            CUSBID mycastedUSBID = p_Object as CUSBID;

            if ((object)mycastedUSBID == null)
            {
                return false;
            }

            return this == mycastedUSBID;
        }

        public bool Equals(CUSBID p_USBID)
        {
            if (p_USBID == null) 
            {
                return false;  
            }    

            return this == p_USBID ;
        }

        // overwrite the GetHashCode method
        public override int GetHashCode()  
        {
           // A product of the two IDs does not depend on their order, so swapped pairs such as
           // (1,2) and (2,1) get the same hash while still comparing unequal.
           return ((int)m_ProductID).GetHashCode() * ((int)m_VendorID).GetHashCode() ; 
        }
    }
}
