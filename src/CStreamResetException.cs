/*
 * Member-less exception type that CROCClient's retry loops count as a failed attempt.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    using System;

    public class CStreamResetException : SystemException
    {
        
    }
}
