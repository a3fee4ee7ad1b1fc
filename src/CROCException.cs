/*
 * Exception that carries a ROC error category, which defaults to GENERAL when none is given.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    using System;

    public class CROCException : SystemException
    {

        public ROC_EXCEPTION_ERROR ErrorType;

        public CROCException()
        {
            this.ErrorType = ROC_EXCEPTION_ERROR.GENERAL;
        }

        public CROCException(ROC_EXCEPTION_ERROR p_ErrorType)
        {
            this.ErrorType = p_ErrorType;
        }
    }
}
