/*
 * Result codes and the year and month codes used in serial numbers.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum SERIAL_NUMBER_RESULT
	{
		OK = 0,
		ERR_GENERAL,
		ERR_PARSE,
		ERR_OUT_OF_RANGE,
		ERR_INVALID_DEVICE_ID,
		ERR_INVALID_FACTORY_ID
	}

	public enum SERIAL_NUMBER_YEAR
	{
		/// <summary>
		/// The codes are not ordered by year: 2009 and 2010 hold the highest values, so comparing
		/// raw codes does not compare years.
		/// </summary>
		YEAR_2009 = 0x59,
		YEAR_2010 = 0x5A,
		YEAR_2011 = 0x41,
		YEAR_2012 = 0x42,
		YEAR_2013 = 0x43,
		YEAR_2014 = 0x44,
		YEAR_2015 = 0x45,
		YEAR_2016 = 0x46,
		YEAR_2017 = 0x47,
		YEAR_2018 = 0x48,
		YEAR_2019 = 0x49,
		YEAR_2020 = 0x4A
	}

	public enum SERIAL_NUMBER_MONTH
	{
		/// <summary>
		/// Each later month adds one, so December is 0x47 + 11 = 0x52.
		/// </summary>
		JANUARY = 0x47,
		FEBRUARY,
		MARCH,
		APRIL,
		MAY,
		JUNE,
		JULY,
		AUGUST,
		SEPTEMBER,
		OCTOBER,
		NOVEMBER,
		December
	}
}
