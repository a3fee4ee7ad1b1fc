namespace VELRORA.DEVICE_FRAMEWORK
{
    /// <summary>
    /// C#-wrapper implementation of a framework identification object.
    /// </summary>
    public class CFrameworkIdentification : CROCClientObjectStub_v1, IFrameworkIdentification
    {
        /// <summary>
        /// Creates an instance of this stub class.
        /// </summary>
        public void Create()
        {
            Create("FrameworkIdentification", "0.0.1");
        }

        /// <summary>
        /// Retrieve the current framework run mode.
        /// </summary>
        /// <returns>FRAMEWORK_MODE-value of the current run mode.</returns>
        public FRAMEWORK_MODE GetRunMode()
        {
            // The communication is held for the whole request and reply exchange. The finally
            // block releases it even when a call throws.
            AcquireCommunication();
            try
            {
                SelectInterfaceFunction((ushort)FRAMEWORK_IDENTIFICATION_FUNCTION.GET_RUN_MODE);
                byte l_Mode;
                // The byte is cast without range checking, so an unknown value comes back as an
                // undefined FRAMEWORK_MODE value.
                m_ROCClient.Get(out l_Mode);
                WaitForExecution();
                return (FRAMEWORK_MODE)l_Mode;
            }
            finally
            {
                ReleaseCommunication();
            }
        }

        /// <summary>
        /// Start the framework bootloader.
        /// </summary>
        /// <returns>Result value with an information about the process.</returns>
        public FRAMEWORK_IDENTIFICATION_RESULT StartBootloader()
        {
            AcquireCommunication();
            try
            {
                // The order is: select the function, send the parameters and flush, read the reply
                // values, then wait for execution. This call has no parameters, so no Put or Flush
                // is made.
                SelectInterfaceFunction((ushort)FRAMEWORK_IDENTIFICATION_FUNCTION.START_BOOTLOADER);
                byte l_Result;
                m_ROCClient.Get(out l_Result);
                WaitForExecution();
                return (FRAMEWORK_IDENTIFICATION_RESULT)l_Result;
            }
            finally
            {
                ReleaseCommunication();
            }
        }

        /// <summary>
        /// Retrieve the current information of the device framework.
        /// </summary>
        /// <param name="p_Info">Information to retrieve.</param>
        /// <param name="p_Data">Pointer to the resulting data.</param>
        /// <returns>Result value with an information about the process.</returns>
        public FRAMEWORK_IDENTIFICATION_RESULT GetInformation(FRAMEWORK_INFORMATION p_Info, CDynamicHeapBuffer p_Data)
        {
            AcquireCommunication();
            try
            {
                SelectInterfaceFunction((ushort)FRAMEWORK_IDENTIFICATION_FUNCTION.GET_INFORMATION);
                m_ROCClient.Put((byte)p_Info);
                // Flush sends the request before any reply is read. Reading first would wait for a
                // reply to a request that was never sent.
                m_ROCClient.Flush();

                byte l_Result;
                m_ROCClient.Get(out l_Result);
                // The result byte comes before the data in the reply, so the two Gets must stay in
                // this order.
                m_ROCClient.Get(p_Data);
                WaitForExecution();
                return (FRAMEWORK_IDENTIFICATION_RESULT)l_Result;
            }
            finally
            {
                ReleaseCommunication();
            }
        }

        /// <summary>
        /// Set the given information to the current device framework.
        /// </summary>
        /// <param name="p_Info">Information to set.</param>
        /// <param name="p_Data">Pointer to the data.</param>
        /// <returns>Result value with an information about the process.</returns>
        public FRAMEWORK_IDENTIFICATION_RESULT SetInformation(FRAMEWORK_INFORMATION p_Info, CDynamicHeapBuffer p_Data)
        {
            AcquireCommunication();
            try
            {
                SelectInterfaceFunction((ushort)FRAMEWORK_IDENTIFICATION_FUNCTION.SET_INFORMATION);
                m_ROCClient.Put((byte)p_Info);
                // The data follows the information selector, in the same order GetInformation
                // uses.
                m_ROCClient.Put(p_Data);
                m_ROCClient.Flush();

                byte l_Result;
                m_ROCClient.Get(out l_Result);
                WaitForExecution();
                return (FRAMEWORK_IDENTIFICATION_RESULT)l_Result;
            }
            finally
            {
                ReleaseCommunication();
            }
        }
    }
}
