namespace VELRORA.DEVICE_FRAMEWORK
{
    /// <summary>
    /// Determines the control mode of the ADC
    /// </summary>
    public enum ADS1259_CONTROL_MODE
    {
        ADS1259_CONTROL_MODE_GATE = 0,
        ADS1259_CONTROL_MODE_PULSE = 1,
        ADS1259_CONTROL_MODE_INVALID = 2
    }

    /// <summary>
    /// Determines the conversion delay of the ADC
    /// </summary>
    public enum ADS1259_CONVERSION_DELAY
    {
        /// <summary>
        /// Enum values are the small codes, not the delay that each name carries. INVALID is 65535,
        /// outside the 0..7 range.
        /// </summary>
        ADS1259_CONVERSION_DELAY_0 = 0,
        ADS1259_CONVERSION_DELAY_64 = 1,
        ADS1259_CONVERSION_DELAY_128 = 2,
        ADS1259_CONVERSION_DELAY_256 = 3,
        ADS1259_CONVERSION_DELAY_512 = 4,
        ADS1259_CONVERSION_DELAY_1024 = 5,
        ADS1259_CONVERSION_DELAY_2048 = 6,
        ADS1259_CONVERSION_DELAY_4096 = 7,
        ADS1259_CONVERSION_DELAY_INVALID = 65535
    }

    /// <summary>
    /// Determines the data rate of the ADC
    /// </summary>
    public enum ADS1259_DATA_RATE
    {
        /// <summary>
        /// Values 0x00..0x07 are consecutive codes in rate order. 0xFF marks an unset or invalid
        /// rate.
        /// </summary>
        ADS1259_DATA_RATE_10SPS = 0x00,
        ADS1259_DATA_RATE_16_6SPS = 0x01,
        ADS1259_DATA_RATE_50SPS = 0x02,
        ADS1259_DATA_RATE_60SPS = 0x03,
        ADS1259_DATA_RATE_400SPS = 0x04,
        ADS1259_DATA_RATE_1200SPS = 0x05,
        ADS1259_DATA_RATE_3600SPS = 0x06,
        ADS1259_DATA_RATE_14400SPS = 0x07,
        ADS1259_DATA_RATE_INVALID = 0xFF
    }

    /// <summary>
    ///Determines the filter mode of the ADC
    /// </summary>
    public enum ADS1259_FILTER_MODE
    {
        ADS1259_FILTER_MODE_SINC1 = 0,
        ADS1259_FILTER_MODE_SINC2 = 1,
        ADS1259_FILTER_MODE_INVALID = 0xFF
    }

    /// <summary>
    /// Determines the opcode of the ADC
    /// </summary>
    public enum ADS1259_OPCODE
    {
        /// <summary>
        /// Codes the ADC command byte uses. RREG and WREG are base values.
        /// </summary>
        ADS1259_OPCODE_WAKEUP = 0x02,
        ADS1259_OPCODE_SLEEP = 0x04,
        ADS1259_OPCODE_RESET = 0x06,
        ADS1259_OPCODE_START = 0x08,
        ADS1259_OPCODE_STOP = 0x0A,
        ADS1259_OPCODE_RDATAC = 0x10,
        ADS1259_OPCODE_SDATAC = 0x11,
        ADS1259_OPCODE_RDATA = 0x12,
        ADS1259_OPCODE_RREG = 0x20,
        ADS1259_OPCODE_WREG = 0x40,
        ADS1259_OPCODE_OFSCAL = 0x18,
        ADS1259_OPCODE_GANCAL = 0x19
    }
    /// <summary>
    /// Determines the reference choice for the ADC
    /// </summary>
    public enum ADS1259_REFERENCE
    {
        ADS1259_REFERENCE_INTERNAL = 0,
        ADS1259_REFERENCE_EXTERNAL = 1,
        ADS1259_REFERENCE_INVALID = 0xFF
    }

    /// <summary>
    /// Determines the Register Address of the ADC
    /// </summary>
    public enum ADS1259_REGISTER_ADDRESS
    {
        /// <summary>
        /// Register addresses run 0x00..0x08 in a continuous block. The offset (OFC) and full-scale
        /// (FSC) values each span three registers, lowest address first.
        /// </summary>
        ADS1259_REGISTER_ADDRESS_CONFIG0 = 0x00,
        ADS1259_REGISTER_ADDRESS_CONFIG1 = 0x01,
        ADS1259_REGISTER_ADDRESS_CONFIG2 = 0x02,
        ADS1259_REGISTER_ADDRESS_OFC0 = 0x03,
        ADS1259_REGISTER_ADDRESS_OFC1 = 0x04,
        ADS1259_REGISTER_ADDRESS_OFC2 = 0x05,
        ADS1259_REGISTER_ADDRESS_FSC0 = 0x06,
        ADS1259_REGISTER_ADDRESS_FSC1 = 0x07,
        ADS1259_REGISTER_ADDRESS_FSC2 = 0x08
    }
}
