/*
 * Holds a device identifier split into a group part and a device part, written as "group/device".
 * Create fills both parts from a string or from ASCII bytes and marks the object valid. ToString
 * rebuilds the lowercased text, and ==, GetHashCode, ToByteArray and Serialize all work from that
 * text. Before Create the object is invalid: ToString returns an empty string and == finds it
 * unequal to any other instance.
 */
using System;
using System.Text;

namespace VELRORA.DEVICE_FRAMEWORK
{
    /// <summary>
    /// Questa classe è una rappresentazione dell'oggetto Device Group. Questo
    /// raggruppa tutti i dispositivi di una stessa "famiglia". Viene usato in
    /// combinazione con il Device Name per identificare univocamente un device
    /// all'interno del pattern Device Connector
    /// </summary>
    public class CDeviceGroup : ISerializable
    {
        /// <summary>
        /// Seaparatore tra Device Group e Device Name
        /// </summary>
        private const char SEPARATOR = '/';

        /// <summary>
        /// Set only by Create and never cleared afterwards.
        /// </summary>
        private bool    m_IsValid;
        private string  m_Group;
        private string  m_Device;

        public CDeviceGroup()
        {
        }

        public DEVICE_DESCRIPTION_RESULT Create( Byte[] p_Group)
        {
            return Create( Encoding.ASCII.GetString( p_Group));
        }

        public DEVICE_DESCRIPTION_RESULT Create( string p_Group)
        {
            Boolean bDevice = false;

            m_Group = "";
            m_Device = "";

            // Everything before the first '/' goes to the group and everything after it, further
            // slashes included, goes to the device. For example, "Sensors/Temp/A" gives "Sensors"
            // and "Temp/A", and a string without '/' leaves the device empty. Case is kept here
            // and lowered only by ToString.
            for( int i=0; i < p_Group.Length; i++)
            {
                if( false == bDevice)
                {
                    if( SEPARATOR != p_Group[i])
                    {
                        m_Group += p_Group[i].ToString();
                    }
                    else
                    {
                        bDevice = true;
                    }
                }
                else
                {
                    m_Device += p_Group[i].ToString();
                }
            }

            // Any input, even an empty string, is accepted and marks the object valid.
            m_IsValid = true;

            return DEVICE_DESCRIPTION_RESULT.OK;
        }

        public static bool operator ==( CDeviceGroup p_DD1, CDeviceGroup p_DD2)
        {
            if(( (Object) p_DD1) == ((Object) p_DD2))
            {
                return true;
            }

            if(( (Object) p_DD1 == null) || ( (Object) p_DD2 == null))
            {
                return false;
            }

            if(( false == p_DD1.IsValid) || (false == p_DD2.IsValid))
            {
                return false;
            }

            // ToString lowercases both parts, so "Sensors/Temp" and "sensors/temp" compare equal.
            return 0 == String.Compare( p_DD1.ToString(), p_DD2.ToString());
        }

        public static bool operator !=( CDeviceGroup p_DD1, CDeviceGroup p_DD2)
        {
            // These null comparisons call the == operator above, which checks references through
            // Object casts, so they do not recurse into !=.
            if(( p_DD1 == null) && ( p_DD2 == null))
            {
                return false;
            }

            if(( p_DD1 == null) || ( p_DD2 == null))
            {
                return true;
            }

            if(( false == p_DD1.IsValid) || (false == p_DD2.IsValid))
            {
                return true;
            }

            return 0 != String.Compare( p_DD1.ToString(), p_DD2.ToString());
        }

        public override bool Equals( object p_Object)
        {
            if( null == p_Object)
            {
                return false;
            }

            CDeviceGroup dd = p_Object as CDeviceGroup;
            if( (Object) null == dd)
            {
                return false;
            }

            return (this == dd);
        }

        public bool Equals( CDeviceGroup p_DD)
        {
            // Unlike ==, this compares the stored parts directly, lowercased, without checking
            // IsValid.
            return m_Device.ToLower().Equals( p_DD.m_Device.ToLower()) &&
                m_Group.ToLower().Equals( p_DD.Group.ToLower());
        }

        public override int GetHashCode()
        {
            // Hashes the same lowercased text that == compares, so instances equal under == share
            // a hash code.
            return ToString().GetHashCode();
        }

        public Byte[] ToByteArray()
        {
            return Encoding.ASCII.GetBytes( ToString());
        }

        public override string ToString()
        {
            if( false == m_IsValid)
            {
                return "";
            }

            return String.Format( "{0}/{1}", m_Group.ToLower(),
                m_Device.ToLower());
        }

        public bool IsValid
        {
            get { return m_IsValid; }
        }

        public string Group
        {
            get { return m_Group; }
            set { m_Group = value; }
        }

        public string Device
        {
            get { return m_Device; }
            set { m_Device = value; }
        }

        /// <summary>
        /// Inputs or Output this component
        /// </summary>
        /// <param name="p_Archive">The archive.</param>
        public void Serialize( CArchive p_Archive)
        {
            // The current text goes into the buffer, and after the archive processes it Create
            // re-parses the buffer's contents. The fields and IsValid therefore follow whatever
            // the buffer then holds.
            CDynamicHeapBuffer dhb = new CDynamicHeapBuffer( Encoding.ASCII.GetBytes(
                ToString()));

            p_Archive.Process( dhb);
            Create( dhb.GetBuffer());
        }
    }

}
