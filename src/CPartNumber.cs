/*
 * Parses and holds a part number made of four letters or digits, a space, three digits, a dot,
 * three digits, a dash and two digits, for example "AB12 345.678-09". Create splits a matching
 * string into its four parts and sets Valid. ToString joins the stored parts back into the same
 * layout. The parts can also be set directly through their properties, and doing so does not
 * change Valid.
 */
using System;
using System.Text.RegularExpressions;

namespace VELRORA.DEVICE_FRAMEWORK
{
    public class CPartNumber
    {
        private String m_DeviceId = "";
        public String DeviceId
        {
            get { return m_DeviceId; }
            set { m_DeviceId = value; }
        }

        private String m_PartNumber0 = "";
        public String PartNumber0
        {
            get { return m_PartNumber0; }
            set { m_PartNumber0 = value; }
        }

        private String m_PartNumber1 = "";
        public String PartNumber1
        {
            get { return m_PartNumber1; }
            set { m_PartNumber1 = value; }
        }

        private String m_Index = "";
        public String Index
        {
            get { return m_Index; }
            set { m_Index = value; }
        }

        /// <summary>
        /// Changed only by Create: true after a match, false after a failed one.
        /// </summary>
        private Boolean m_Valid = false;

        public CPartNumber()
        {
        }

        public PART_NUMBER_RESULT Create(String p_PartNumber)
        {
            String reDeviceId = "([0-9a-zA-Z]{4})";
            String reSpace = "( )";
            String rePartNumber0 = "([0-9]{3})";
            String reDot = "(\\.)";
            String rePartNumber1 = "([0-9]{3})";
            String reDash = "(-)";
            String reIndex = "([0-9]{2})";

            // Each piece is its own capture group, so the wanted parts are groups 1, 3, 5 and 7,
            // and the space, dot and dash fill groups 2, 4 and 6. The pattern has no anchors, so a
            // match anywhere inside a longer string is accepted.
            String re = reDeviceId + reSpace + rePartNumber0 + reDot + rePartNumber1 + reDash + reIndex;

            Regex regex = new Regex(re, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Match match = regex.Match(p_PartNumber);
            if (match.Success)
            {
                m_DeviceId = match.Groups[1].ToString();
                m_PartNumber0 = match.Groups[3].ToString();
                m_PartNumber1 = match.Groups[5].ToString();
                m_Index = match.Groups[7].ToString();
                m_Valid = true;

                return PART_NUMBER_RESULT.OK;
            }
            else
            {
                // On failure the four parts keep their earlier values; only Valid is cleared.
                m_Valid = false;
                return PART_NUMBER_RESULT.ERR_INVALID_PARAM;
            }
        }

        public Boolean Valid
        {
            get { return m_Valid; }
        }

        public override String ToString()
        {
            // Uses the same separators that Create expects, so the text of a valid instance parses
            // back into the same parts.
            return (m_DeviceId + " " + m_PartNumber0 + "." + m_PartNumber1 + "-" + m_Index);
        }
    }
}
