using System;
using System.Text;
using System.Text.RegularExpressions;

namespace VELRORA.DEVICE_FRAMEWORK
{
    /// <summary>
    /// Rappresentazione software della versione
    /// </summary>
    public class CVersionNumber : ISerializable
    {
        /// <summary>
        /// La struttura con cui viene rappresentata la versione. Questa classe
        /// è un wrapper a questa struttura
        /// </summary>
        private SVersionNumber m_VersionNumber;

        public CVersionNumber()
        {
            m_VersionNumber.m_Major = 0;
            m_VersionNumber.m_Minor = 0;
            m_VersionNumber.m_Sub = 0;
            m_VersionNumber.m_Build = 0;
        }

        public VERSION_NUMBER_RESULT Create( Byte[] p_Buffer)
        {
            return Create( Encoding.ASCII.GetString( p_Buffer));
        }

        public VERSION_NUMBER_RESULT Create( string p_String)
        {
            /* Rimuovo tutti i caratteri nulli dalla stringa e faccio un trim proprio
            * per assicurarmi di eliminare gli spazi */
            p_String = p_String.Replace( '\0', ' ');
            p_String = p_String.Trim();

            /* Faccio il parsing della versione number */
            Regex rg = new Regex( @"(\d+)[.](\d+)[.](\d+)[.](\d+)");
            Match m = rg.Match( p_String);

            /* La stringa è valida se è stata parsata ed ha la lunghezza prevista
             * dal pattern */
            if( (false == m.Success) || (m.Length != p_String.Length))
            {
                m_VersionNumber.m_Major = 0;
                m_VersionNumber.m_Minor = 0;
                m_VersionNumber.m_Sub = 0;
                m_VersionNumber.m_Build = 0;

                return VERSION_NUMBER_RESULT.ERR_PARSE;
            }

            /* Converto i gruppi in numeri da asseganre i campi della struttura */
            m_VersionNumber.m_Major = ushort.Parse( m.Groups[1].Value);
            m_VersionNumber.m_Minor = ushort.Parse( m.Groups[2].Value);
            m_VersionNumber.m_Sub = ushort.Parse( m.Groups[3].Value);
            m_VersionNumber.m_Build = ushort.Parse( m.Groups[4].Value);

            return VERSION_NUMBER_RESULT.OK;
        }

        /// <summary>
        /// There is no range check here: zero in every part is accepted and makes the instance
        /// invalid.
        /// </summary>
        public void Create( ushort p_Major, ushort p_Minor, ushort p_Sub, ushort p_Build)
        {
            m_VersionNumber.m_Major = p_Major;
            m_VersionNumber.m_Minor = p_Minor;
            m_VersionNumber.m_Sub = p_Sub;
            m_VersionNumber.m_Build = p_Build;
        }

        public void Create( SVersionNumber p_VersionNumber)
        {
            m_VersionNumber.m_Major = p_VersionNumber.m_Major;
            m_VersionNumber.m_Minor = p_VersionNumber.m_Minor;
            m_VersionNumber.m_Sub = p_VersionNumber.m_Sub;
            m_VersionNumber.m_Build = p_VersionNumber.m_Build;
        }

        public override string ToString()
        {
            return String.Format( "{0}.{1}.{2}.{3}", m_VersionNumber.m_Major,
                m_VersionNumber.m_Minor, m_VersionNumber.m_Sub, m_VersionNumber.m_Build);
        }

        public static bool operator ==( CVersionNumber p_Version1, CVersionNumber p_Version2)
        {
            if(( (Object) p_Version1) == ((Object) p_Version2))
            {
                return true;
            }

            if(( (Object) p_Version1 == null) || ( (Object) p_Version2 == null))
            {
                return false;
            }

            if( p_Version1.IsInvalid || p_Version2.IsInvalid)
            {
                return false;
            }

            return (p_Version1.Major == p_Version2.Major) && (p_Version1.Minor ==
                p_Version2.Minor) && (p_Version1.Sub == p_Version2.Sub) && (
                p_Version1.Build == p_Version2.Build);
        }

        public static bool operator !=( CVersionNumber p_Version1, CVersionNumber p_Version2)
        {
            return !(p_Version1 == p_Version2);
        }

        public static bool operator >( CVersionNumber p_Version1, CVersionNumber p_Version2)
        {
            if(( (Object) p_Version1) == ((Object) p_Version2))
            {
                return false;
            }

            if(( (Object) p_Version1 == null) || ( (Object) p_Version2 == null))
            {
                return false;
            }

            if( p_Version1.IsInvalid || p_Version2.IsInvalid)
            {
                return false;
            }

            ushort[] statusMeOne = new ushort[4];
            ushort[] statusMeTwo = new ushort[4];

            statusMeOne[0] = p_Version1.Major;
            statusMeOne[1] = p_Version1.Minor;
            statusMeOne[2] = p_Version1.Sub;
            statusMeOne[3] = p_Version1.Build;

            statusMeTwo[0] = p_Version2.Major;
            statusMeTwo[1] = p_Version2.Minor;
            statusMeTwo[2] = p_Version2.Sub;
            statusMeTwo[3] = p_Version2.Build;

            for(int i=0; i < 4; i++)
            {
                if (statusMeOne[i] > statusMeTwo[i])
                {
                    return true;
                }
                else if (statusMeOne[i] < statusMeTwo[i])
                {
                    return false;
                }
            }

            // All four parts are equal, so the result is not strictly greater.
            return false;
        }

        public static bool operator >=( CVersionNumber p_Version1, CVersionNumber p_Version2)
        {
            return (p_Version1 > p_Version2) || (p_Version1 == p_Version2);
        }

        public static bool operator <( CVersionNumber p_Version1, CVersionNumber p_Version2)
        {
            // Defined by swapping the operands of >, so it follows the same null and invalid
            // rules.
            return (p_Version2 > p_Version1);
        }

        public static bool operator <=( CVersionNumber p_Version1, CVersionNumber p_Version2)
        {
            return (p_Version1 < p_Version2) || (p_Version1 == p_Version2);
        }

        public override bool Equals( object p_Object)
        {
            if( null == p_Object)
            {
                return false;
            }

            CVersionNumber version = p_Object as CVersionNumber;
            if( (Object) version == null)
            {
                return false;
            }

            return (this == version);
        }

        public bool Equals( CVersionNumber p_VersionNumber)
        {
            if( (object) p_VersionNumber == null)
            {
                return false;
            }

            return (this == p_VersionNumber);
        }
        
        public override int GetHashCode()
        {
            return Major ^ Minor ^ Sub ^ Build;
        }

        /// <summary>
        /// Restituisce il numero di versione sottoforma di struttura
        /// </summary>
        /// <value>La struttura number</value>
        public SVersionNumber StructVersionNumber
        {
            get { return m_VersionNumber; }
        }

        /// <summary>
        /// Numero Major
        /// </summary>
        /// <value>Major</value>
        public ushort Major
        {
            get { return m_VersionNumber.m_Major; }
            set { m_VersionNumber.m_Major = value; }
        }

        /// <summary>
        /// Numero Minor
        /// </summary>
        /// <value>Minor</value>
        public ushort Minor
        {
            get { return m_VersionNumber.m_Minor; }
            set { m_VersionNumber.m_Minor = value; }
        }

        /// <summary>
        /// Numero Sub
        /// </summary>
        /// <value>Sub</value>
        public ushort Sub
        {
            get { return m_VersionNumber.m_Sub; }
            set { m_VersionNumber.m_Sub = value; }
        }

        /// <summary>
        /// Numero di Build
        /// </summary>
        /// <value>Build</value>
        public ushort Build
        {
            get { return m_VersionNumber.m_Build; }
            set { m_VersionNumber.m_Build = value; }
        }

        /// <summary>
        /// Invalid means only that all four parts are zero; no separate flag exists.
        /// </summary>
        public bool IsInvalid
        {
            get
            {
                return (m_VersionNumber.m_Major == 0) &&
                    (m_VersionNumber.m_Minor == 0) &&
                    (m_VersionNumber.m_Sub == 0) &&
                    (m_VersionNumber.m_Build == 0);
            }
        }

        /// <summary>
        /// Inputs or Output this component
        /// </summary>
        /// <param name="p_Archive">The archive.</param>
        public void Serialize( CArchive p_Archive)
        {
            Byte[] buffer;

            // The struct is marshalled into a byte array sized by Marshal.SizeOf and handed to the
            // archive. It is then read back from offset 0 of the same array, so the fields take
            // whatever bytes the buffer holds after ProcessData.
            CStructConverter.Serialize( m_VersionNumber, out buffer);
            p_Archive.ProcessData( buffer, buffer.Length);

            if( STRUCT_CONVERTER_RESULT.OK != CStructConverter.Deserialize<SVersionNumber>(
                out m_VersionNumber, buffer, 0))
            {
                // Deserialize reports a size mismatch when the buffer is shorter than the struct,
                // and that result is raised here as an exception instead of a result code.
                throw new CSerializationException( SERIALIZATION_EXCEPTION_ERROR.BUFFER_UNDERRUN);
            }
        }
    }
}
