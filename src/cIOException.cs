namespace VELRORA.DEVICE_FRAMEWORK
{
    using System;

    /// <summary>Represents an input/output exception.</summary>
    public class CIOException : SystemException
    {
        /// <summary>Creates an IO exception.</summary>
        public CIOException()
        {
            // The parameterless constructor always reports GENERAL; RecvReport uses CLOSED for a
            // closed device.
            m_ErrorType  = IO_EXCEPTION_ERROR.GENERAL;
        }

        /// <summary>Creates an IO exception with an exception type.</summary>
        /// <param name="p_ErrorType">Type of IO exception.</param>
        public CIOException(IO_EXCEPTION_ERROR p_ErrorType)
        {
            m_ErrorType = p_ErrorType;
        }

        /// <summary>Type of IO exception.</summary>
        public IO_EXCEPTION_ERROR m_ErrorType;
    }
}
