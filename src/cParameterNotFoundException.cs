namespace VELRORA.DEVICE_FRAMEWORK
{
    /// <summary>This class is used for exceptions that indicate that a parameter
    /// could not be found.</summary>
    public class CParameterNotFoundException : CFrameworkException
    {
        /// <summary>Creates and initializes a ParameterNotFound exception.</summary>
        /// <param name="p_ParameterName">Name of the missing parameter.</param>
        public CParameterNotFoundException(string p_ParameterName)
        {
            // Create Fault Text
            //
            ErrorName           = "Parameter nicht gefunden: " + p_ParameterName;
            ErrorDescription    = "Ein benötigter Parameter konnte nicht gefunden werden.";

            // Reasons and solution are CRLF-separated bullet lines that ToString prints under its
            // headings.
            ErrorReasons        = "";
            ErrorReasons        += "- Parameter existiert nicht.\r\n";
            ErrorReasons        += "- Falscher Parametername angegeben.\r\n";

            ErrorSolution       = "";
            ErrorSolution       += "- Entwicklung kontaktieren.\r\n";
        }
    }
}
