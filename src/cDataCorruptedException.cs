namespace VELRORA.DEVICE_FRAMEWORK
{
    using System;


    /// <summary>Represents a corrupted data exception.</summary>
    public class CDataCorruptedException : SystemException
    {
        /// <summary>Creates and initializes a DataCorrupted exception.</summary>
        public CDataCorruptedException()
        {
        }
    }
}
