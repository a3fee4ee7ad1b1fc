/*
 * LED indices and colour codes; NUM_LED (2) and NUM_COLORS (10) follow the last members and give
 * their counts.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{	
	public enum POWER_LED
	{
		_1 = 0,
		_2 = 1,
		// enum end marker
		NUM_LED
	}

	public enum POWER_LED_COLOR
	{
		BLANK = 0,
		BLUE = 1,
		DARK_GREEN = 2,
		DARK_PURPLE = 3,
		GREEN = 4,
		ORANGE = 5,
		PINK = 6,
		PURPLE = 7,
		RED = 8,
		YELLOW = 9,
		// enum end marker
		NUM_COLORS = 10
	}
}
