/*
 * Selectable languages; LANGUAGE_NONE ends the list, so its value, 7, equals the language count.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum LANGUAGE
	{
		LANGUAGE_GERMAN = 0,
		LANGUAGE_ENGLISH,
		LANGUAGE_FRENCH,
		LANGUAGE_DANISH,
		LANGUAGE_PORTUGESE,
		LANGUAGE_SPANISH,
		LANGUAGE_ITALIAN,
		// end marker
		LANGUAGE_NONE
	};
}
