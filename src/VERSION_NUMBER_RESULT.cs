/*
 * Version number outcomes: OK is 0, ERR_GENERAL is 1 and ERR_PARSE is 2.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    public enum VERSION_NUMBER_RESULT
    {
        OK,
        ERR_GENERAL,
        ERR_PARSE
    }
}
