/*
 * Exception carrying a SERIALIZATION_EXCEPTION_ERROR code in a public field; the parameterless
 * constructor sets it to GENERAL.
 */
using System;

namespace VELRORA.DEVICE_FRAMEWORK
{
	public class CSerializationException: SystemException
	{		
		public SERIALIZATION_EXCEPTION_ERROR m_ErrorType;
	
		public CSerializationException()
		{
			m_ErrorType = SERIALIZATION_EXCEPTION_ERROR.GENERAL;
		}
	
		public CSerializationException(SERIALIZATION_EXCEPTION_ERROR p_ErrorType)
		{
			m_ErrorType = p_ErrorType;
		}
	}
}
