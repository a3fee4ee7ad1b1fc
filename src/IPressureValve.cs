/*
 * Valve with a float control value and a separate offset, open and close, and an int response
 * time.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    public interface IPressureValve
    {
        float GetControlValue();
        void SetControlValue(float p_ControlValue);

        float GetControlValueOffset();
        void SetControlValueOffset(float p_ControlValueOffset);

        void Open();
        void Close();

        int GetResponseTime();
    }
}
