using System;
using System.Text.RegularExpressions;
using System.Text;

namespace VELRORA.DEVICE_FRAMEWORK
{
    /// <summary>
    /// Classe per la creazione e manipolazione delle serial number dei dispositivi
    /// Velrora
    /// </summary>
    public class CSerialNumber
    {
        /// <summary>
        /// Le serial number sono composte da lettere e numeri con diverse lunghezze. Per
        /// impostare il tipo del serial number usare questa enumerazione con il
        /// metodo CSerialNumber::Create
        /// </summary>
        public enum SerialNumberType
        {
            /// <summary>
            /// Tipo non definito, alla creazione dello serial number è il tipo predefinito
            /// </summary>
            UNDEFINED = 0,
            /// <summary>
            /// Una serial number di un dispositivo ha la lunghezza 12
            /// </summary>
            DEVICE,
            /// <summary>
            /// Una serial numer di una componente ha la lunghezza 13
            /// </summary>
            COMPONENT
        }

        /// <summary>
        /// Le serial number contengono al proprio interno un carattere di controllo che
        /// varia a seconda di come la serial number viene modificata. La modifica può
        /// avvenire per sovrascrivere il carettere oppure per lasciarlo inalterato ed
        /// eventualmente andare ad influire sul suo valore è un eventuale cambiamento di
        /// modalità. Quest'enumerazione è necessaria per impostare la modalità di aggiornamento
        /// con il metodo CSerialNumber::RecalculateChecksum:
        /// </summary>
        private enum ChecksumMode
        {
            /// <summary>
            /// I carratere viene aggiornato ed eventualmente sovrascritto
            /// </summary>
            OVERWRITE = 1,
            /// <summary>
            /// Il carattere non viene aggiornato e ne viene restituito il valore attuale
            /// </summary>
            PRESERVE = 0
        }

        /// <summary>
        /// Replaced in Create with an array sized by Type; the default 12 chars stay only if Create
        /// is never called.
        /// </summary>
        private char[] m_SerialNumber = new char[12];

        public SerialNumberType Type { get; set; }

        public SERIAL_NUMBER_RESULT Create(UInt32 p_DeviceID, UInt32 p_year, UInt32 p_month,
            UInt32 p_PlainSerialNumber)
        {
            string strDeviceID = null;

            // Four-digit ids make a 12-char DEVICE serial, five-digit ids a 13-char COMPONENT
            // serial; the first check on zero always holds for an unsigned value.
            if (p_DeviceID >= 0 && p_DeviceID <= 9999)
            {
                Type = SerialNumberType.DEVICE;
                strDeviceID = String.Format("{0:0000}", p_DeviceID);
            }
            else if (p_DeviceID >= 10000 && p_DeviceID <= 99999)
            {
                Type = SerialNumberType.COMPONENT;
                strDeviceID = String.Format("{0:00000}", p_DeviceID);
            }
            else
            {
                return SERIAL_NUMBER_RESULT.ERR_INVALID_DEVICE_ID;
            }

            // Type must be set before this, since Length and LengthOfDeviceID depend on it.
            m_SerialNumber = new char[Length];

            for (int i = 0; i < LengthOfDeviceID; i++)
            {
                m_SerialNumber[i] = strDeviceID[i];
            }

            // Years and months out of range leave their character as '\0', which the checksum
            // counts as zero and ToString drops.
            ProductionYear = p_year;
            ProductionMonth = p_month;

            SERIAL_NUMBER_RESULT nResult = SetPlainSerialNumber(p_PlainSerialNumber);
            if (SERIAL_NUMBER_RESULT.OK != nResult)
            {
                return nResult;
            }

            return SERIAL_NUMBER_RESULT.OK;
        }

        public SERIAL_NUMBER_RESULT Create(string p_String)
        {
            // Layout is id (4 or 5 digits), year letter, month letter, check digit, then 5 serial
            // digits, e.g. "1234MG012345".
            Regex sn_regex = new Regex(@"([0-9]{4,5})([A-Z])([A-Z])([0-9])([0-9]{5})");

            p_String = p_String.ToUpper();
            Match myMatch = sn_regex.Match(p_String);
            // Requiring the match to cover the whole string rejects leading or trailing text
            // around a valid pattern.
            if (false == myMatch.Success || p_String.Length != myMatch.Length)
            {
                return SERIAL_NUMBER_RESULT.ERR_PARSE;
            }

            m_SerialNumber = p_String.ToCharArray();

            switch (p_String.Length)
            {
                case 12:
                    Type = SerialNumberType.DEVICE;
                    break;
                case 13:
                    Type = SerialNumberType.COMPONENT;
                    break;
                default:
                    Type = SerialNumberType.UNDEFINED;
                    break;
            }

            // Parsing succeeds only if the check digit agrees with the one recalculated from the
            // other characters.
            if (false == IsValid)
            {
                return SERIAL_NUMBER_RESULT.ERR_PARSE;
            }

            return SERIAL_NUMBER_RESULT.OK;
        }

        public SERIAL_NUMBER_RESULT Create(byte[] p_Number)
        {
            return Create(Encoding.ASCII.GetString(p_Number));
        }

        public override string ToString()
        {
            string strTemp = "";
            foreach (char c in m_SerialNumber)
            {
                // Null characters from unset fields are skipped so they do not appear in the text.
                if (c != 0)
                {
                    strTemp += c.ToString();
                }
            }
            return strTemp;
        }

        public static bool operator ==(CSerialNumber p_Serial1, CSerialNumber p_Serial2)
        {
            if (((Object)p_Serial1) == ((Object)p_Serial2))
            {
                return true;
            }

            if (((Object)p_Serial1 == null) || ((Object)p_Serial2 == null))
            {
                return false;
            }

            return 0 == String.Compare(p_Serial1.ToString(), p_Serial2.ToString());
        }

        public static bool operator !=(CSerialNumber p_Serial1, CSerialNumber p_Serial2)
        {
            return !(p_Serial1 == p_Serial2);
        }

        public override bool Equals(object p_Object)
        {
            if (p_Object == null)
            {
                return false;
            }

            CSerialNumber temp = p_Object as CSerialNumber;
            if ((Object)temp == null)
            {
                return false;
            }

            return this == temp;
        }

        public bool Equals(CSerialNumber p_SerialNumber)
        {
            if ((object)p_SerialNumber == null)
            {
                return false;
            }

            return this == p_SerialNumber;
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public static implicit operator string(CSerialNumber value)
        {
            return value.ToString();
        }

        /// <summary>
        /// Numero identificativo del dispositivo. I primi quattro caratteri di una serial number
        /// contengono un numeri compreso fra 0 e 9999 che identifica univocamente l'apparato nella
        /// collezione di ditte prodotto da Velrora. Per queste apparecchiature la serial number
        /// ha la lunghezza di dodici caratteri.
        /// </summary>
        /// <value>Numero identificativo per un apparecchio</value>
        public uint DeviceID
        {
            get
            {
                return uint.Parse(new string(m_SerialNumber, 0, LengthOfDeviceID));
            }
        }

        /// <summary>
        /// Anno di produzione del dispositivo a partire da un anno di riferimento. La serial number
        /// prevede le lettere dalla offset dalla B alla Z. Queste lettere possono contenere anni relativi
        /// a date fra il 2009 ed 2034. Al minuto le lettere prese in esame vanno dalla A alla Z e indicano
        /// le date dal 2009 al 2034.
        /// </summary>
        /// <value>Anno di produzione del dispositivo.</value>
        public uint ProductionYear
        {
            get
            {
                // Letter maps to year: 'A' gives 2011, 'N' gives 2024, 'Y' and 'Z' give 2009 and
                // 2010.
                uint year = 1 + (uint) (m_SerialNumber[LengthOfDeviceID] - 'A');

                if ((year >= 1) && (year <= 24))
                {
                    return 2010 + year;
                }
                else if ((year >= 25) && (year <= 26))
                {
                    return 1984 + year;
                }

                return 0;
            }
            private set
            {
                // The setter is the inverse: 2009 writes 'Y', 2010 'Z', 2011 'A', 2034 'X'; other
                // years write nothing.
                if ((value > 2008) && (value <= 2010))
                {
                    m_SerialNumber[LengthOfDeviceID] = (char) ('@' + value - 1984);
                }

                if ((value > 2010) && (value <= 2034))
                {
                    m_SerialNumber[LengthOfDeviceID] = (char) ('@' + value - 2010);
                }
            }
        }

        /// <summary>
        /// Mese di produzione del dispositivo. Questo campo deve contenere un carattere compreso tra 'G'
        /// e 'R'
        /// </summary>
        /// <value>Mese di produzione del dispositivo.</value>
        public uint ProductionMonth
        {
            get
            {
                // 'G' is January and 'R' December; any other letter reads back as 0.
                uint month = 1 + (uint)(m_SerialNumber[LengthOfDeviceID + 1] - 'G');

                if ((month >= 1) && (month <= 12))
                {
                    return month;
                }

                return 0;
            }

            private set
            {
                if ((value >= 1) && (value <= 12))
                {
                    m_SerialNumber[LengthOfDeviceID + 1] = (char) ('G' + value - 1);
                }
            }
        }

        /// <summary>
        /// Numero seriale all'interno del Batch. Questo numero può variare fra '00000' e '99999'. ll valore
        /// viene restituito come numero intero.
        /// </summary>
        /// <value>Serie di caratteri a seconda del modello di dispositivo</value>
        public uint PlainSerialNumber
        {
            get
            {
                // The last five characters always hold the batch number, whatever the id length.
                return System.Convert.ToUInt32(new string(m_SerialNumber, Length - 5, 5));
            }
        }

        public bool IsValid
        {
            get
            {
                // Valid when parsed serial number matches the recalculated.
                return m_SerialNumber[ChecksumPosition] == RecalculateChecksum(ChecksumMode.PRESERVE);
            }
        }

        public int Length
        {
            get
            {
                if ((Type == SerialNumberType.DEVICE) || (Type == SerialNumberType.COMPONENT))
                {
                    // Device id, year and month letters, check digit and five serial digits: 12
                    // for DEVICE, 13 for COMPONENT.
                    return LengthOfDeviceID + 2 + 1 + 5;
                }
                else
                {
                    return 0;
                }
            }
        }

        private int ChecksumPosition
        {
            get
            {
                if ((Type == SerialNumberType.DEVICE) || (Type == SerialNumberType.COMPONENT))
                {
                    return LengthOfDeviceID + 2;
                }
                else
                {
                    return 0;
                }
            }
        }

        private int LengthOfDeviceID
        {
            get
            {
                switch (Type)
                {
                    case SerialNumberType.DEVICE:
                        return 4;
                    case SerialNumberType.COMPONENT:
                        return 5;
                    default:
                        return 0;
                }
            }
        }

        private SERIAL_NUMBER_RESULT SetPlainSerialNumber(uint p_PlainSerialNumber)
        {
            // Only five digits fit in the serial, so values above 99999 are refused before
            // anything is written.
            if (p_PlainSerialNumber > 99999)
            {
                return SERIAL_NUMBER_RESULT.ERR_OUT_OF_RANGE;
            }

            string strTemp = String.Format("{0:00000}", p_PlainSerialNumber);
            for (int i = 0; i < 5; i++)
            {
                m_SerialNumber[Length - 5 + i] = strTemp[i];
            }

            // The check digit is written last, after every other character is in place, because it
            // depends on all of them.
            RecalculateChecksum(ChecksumMode.OVERWRITE);

            return SERIAL_NUMBER_RESULT.OK;
        }

        /// <summary>
        /// Calcola la checksum di controllo.
        /// </summary>
        /// <param name="checksummode">La modalità di calcolo</param>
        private char RecalculateChecksum(ChecksumMode checksummode)
        {
            byte[] replaced_serial = ReplaceSerialNumber();
            // Weights cycle 2 to 9 over the characters, skipping the check digit position.
            ushort modulo = 2;
            ushort uiSum = 0;

            for (int i = 0; i < Length; i++)
            {
                // The checksum itself is not taken into account when calculating it (ch. 8.7.8).
                if (i != ChecksumPosition)
                {
                    uiSum += (ushort)(replaced_serial[i] * modulo);
                    if ((modulo = (ushort)(modulo + 1)) > 9)
                    {
                        modulo = 2;
                    }
                }
            }

            // The sum is reduced mod 11 and then mod 10, so a remainder of 10 becomes check digit
            // 0.
            uiSum %= 11; // see ch. 8.7.8
            uiSum %= 10; // Biding of 2008
            // Set or get the checksum depending on the mode.
            if (checksummode == ChecksumMode.OVERWRITE)
            {
                m_SerialNumber[ChecksumPosition] = (char) ('0' + uiSum);
            }

            return (char) ('0' + uiSum);
        }

        /// <summary>
        /// Replaces all characters in the serial number by their corresponding replacement number
        /// in order to calculate the checksum over the result. For the replacement coding 
        /// see ch. 8.7.7.
        /// <returns>Array of replaced numbers</returns>
        /// </summary>
        private byte[] ReplaceSerialNumber()
        {
            byte[] replaced_serial = new byte[Length];
            for (int i = 0; i < Length; i++)
            {
                // Program replaced serial array
                if ((m_SerialNumber[i] >= '0') && (m_SerialNumber[i] <= '9'))
                {
                    // Numeric characters
                    replaced_serial[i] = (byte)(m_SerialNumber[i] - '0');
                }
                else if ((m_SerialNumber[i] >= 'A') && (m_SerialNumber[i] <= 'Z'))
                {
                    // Alpha chars
                    replaced_serial[i] = (byte)(1 + (m_SerialNumber[i] - 'A') % 9);
                }
                else
                {
                    // Other chars
                    replaced_serial[i] = 0;
                }
            }

            return replaced_serial;
        }
    }
}
