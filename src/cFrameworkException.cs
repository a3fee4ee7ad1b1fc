/*
 * Base exception that carries four texts: a name, a description, possible reasons and suggested
 * solutions. Subclasses fill them through the protected properties, typically in their
 * constructors as CParameterNotFoundException does. ToString lays the texts out as labelled blocks
 * and then appends the standard exception text.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    using System;


    /// <summary>Represents an exception caused by the Framework.</summary>
    public class CFrameworkException : Exception
    {
        /// <summary>Gets and sets the error name.</summary>
        protected string ErrorName
        {
            get 
            {
                return m_ErrorName;
            }
            set 
            {
                m_ErrorName = value;
            }
        }

        /// <summary>Gets and sets the error description.</summary>
        protected string ErrorDescription
        {
            get 
            {
                return m_ErrorDescription;
            }
            set 
            {
                m_ErrorDescription = value;
            }
        }

        /// <summary>Gets and sets the error reasons.</summary>
        protected string ErrorReasons
        {
            get 
            {
                return m_ErrorReasons;
            }
            set 
            {
                m_ErrorReasons = value;
            }
        }

        /// <summary>Gets and sets the error solution.</summary>
        protected string ErrorSolution
        {
            get 
            {
                return m_ErrorSolution;
            }
            set 
            {
                m_ErrorSolution = value;
            }
        }

        /// <summary>Returns a string representation of the exception.</summary>
        /// <returns>The exception.</returns>
        public override string ToString()
        {
            // The sections are separated by CRLF and blank lines, and the labels are German to
            // match the texts the subclasses supply. base.ToString then adds the type, message and
            // stack trace at the end.
            string l_Exception  = "";

            l_Exception         += "FEHLER: "               + m_ErrorName       + "\r\n";
            l_Exception         += "\r\n";
            l_Exception         += "BESCHREIBUNG: \r\n"     + m_ErrorDescription+ "\r\n";
            l_Exception         += "\r\n";
            l_Exception         += "URSACHEN: \r\n"         + m_ErrorReasons    + "\r\n";
            l_Exception         += "\r\n";
            l_Exception         += "LÖSUNGSVORSCHLÄGE: \r\n" + m_ErrorSolution   + "\r\n";
            l_Exception         += "\r\n";
            l_Exception         += "\r\n";
            l_Exception         += base.ToString();


            return l_Exception;
        }


        /// <summary>
        /// Each text starts empty, so a subclass that sets only some of them still produces every
        /// section, just with blank content.
        /// </summary>
        private string m_ErrorName          = "";
        private string m_ErrorDescription   = "";
        private string m_ErrorReasons       = "";
        private string m_ErrorSolution      = "";
    }
}
