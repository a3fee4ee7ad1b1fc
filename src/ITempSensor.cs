/*
 * Temperature sensor that reports a float reading together with a TSENS_RESULT code.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum TSENS_RESULT
	{
		TSENS_OK = 0,
		TSENS_ERR_GENERAL,
		TSENS_ERR_NOT_IMPLEMENTED,
		TSENS_ERR_FAIL,
		TSENS_ERR_INVALID_PARAM,
		TSENS_ERR_GET_TEMPERATURE,
		TSENS_ERR_INVALID_SUBADDRESS,
		TSENS_ERR_NO_I2C,
		/// <summary>
		/// The explicit 8 equals the implicit next value after TSENS_ERR_NO_I2C, which is 7.
		/// </summary>
		TSENS_ERR_ADC_FAIL = 8,

		/// <summary>
		/// I2C errors restart at 50, so NACK_RECEIVED is 55, BASE_INIT_FAIL 56 and COMMUNICATION
		/// 57.
		/// </summary>
		TSENS_ERR_I2C_GENERAL = 50,
		TSENS_ERR_I2C_ERR_ARLO,
		TSENS_ERR_I2C_ERR_BERR,
		TSENS_ERR_I2C_ERR_NACK,
		TSENS_ERR_I2C_ERR_TIMEOUT,
		TSENS_ERR_I2C_ERR_NACK_RECEIVED,

		TSENS_ERR_BASE_INIT_FAIL,
		TSENS_ERR_COMMUNICATION
	}

	public interface ITempSensor
	{
		TSENS_RESULT GetTemperature(out float p_Temperature);
	}
}
