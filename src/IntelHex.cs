/*
 * Intel HEX record layout: field offsets, data counts per record type, and the standard record
 * type numbers 0 to 5.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum INTEL_HEX_LINE
	{
		POS_COLON		 = 0,
		/// <summary>
		/// Shares the value 0 with POS_COLON; MIN_LENGTH is POS_DATA + 1 = 5.
		/// </summary>
		POS_DATA_COUNT	 = 0,
		POS_ADDRESS		 = 1,
		POS_TYPE		 = 3,
		POS_DATA		 = 4,
		MIN_LENGTH		 = ( POS_DATA + 1 ),
		DATA_COUNT_EOF	 = 0,
		DATA_COUNT_SSA	 = 4,
		DATA_COUNT_ESA	 = 2,
		DATA_COUNT_SLA	 = 4,
		DATA_COUNT_ELA	 = 2
	}

	public enum INTEL_HEX_LINE_TYPE
	{
		DATA				= 0x00,
		END_OF_FILE,
		EXTENDED_SEGMENT_ADDRESS,
		START_SEGMENT_ADDRESS,
		EXTENDED_LINEAR_ADDRESS,
		START_LINEAR_ADDRESS,
		COUNT
	}
}
