using System;
using System.Windows.Forms;
using System.Drawing;
using System.Timers;

namespace VELRORA.DEVICE_FRAMEWORK
{
    public partial class CPowerLED : UserControl
    {
        /// <summary>
        /// One color and one on-time per LED; indexes are the POWER_LED values, so only NUM_LED LEDs
        /// are supported.
        /// </summary>
        private POWER_LED_COLOR[] m_LedColor = new POWER_LED_COLOR[(int)POWER_LED.NUM_LED];
        private int[] m_LEDTimeMs = new int[] { 500, 500 };
        private POWER_LED m_CurrentLed = POWER_LED._1;
        private System.Timers.Timer m_Timer = new System.Timers.Timer();
        Image[] m_LEDColorImages = new Image[] { 
            Properties.Resources.power_led_blank, 
            Properties.Resources.power_led_blue, 
            Properties.Resources.power_led_dark_green, 
            Properties.Resources.power_led_dark_purple, 
            Properties.Resources.power_led_green, 
            Properties.Resources.power_led_orange, 
            Properties.Resources.power_led_pink, 
            Properties.Resources.power_led_purple, 
            Properties.Resources.power_led_red, 
            Properties.Resources.power_led_yello };

        bool m_SequenceMode = false;
        public bool SequenceMode
        {
            get { return m_SequenceMode; }
            set
            {
                m_SequenceMode = value;

                m_Timer.Stop();
                // Restarting with the current LED's time keeps the next switch from inheriting a
                // partly elapsed interval. An LED with time 0 is left after 1 ms, as the timer
                // takes no interval of 0.
                m_Timer.Interval = Math.Max(1, m_LEDTimeMs[(int)m_CurrentLed]);
                m_Timer.Enabled = value;
            }
        }

        public CPowerLED()
        {
            InitializeComponent();
            m_Timer.Elapsed +=new System.Timers.ElapsedEventHandler(m_Timer_Elapsed);
            ActivateLED(POWER_LED._1);
        }

        public void ActivateLED(POWER_LED p_LED)
        {
            // The timer raises Elapsed on a pool thread, so the picture box is only touched
            // through its owning thread.
            InvokeIfRequired(this.m_PictureBox, new MethodInvoker(delegate()
            {
                // The LED's color value doubles as the index into m_LEDColorImages, so
                // POWER_LED_COLOR order must match that array.
                m_PictureBox.Image = m_LEDColorImages[(int)m_LedColor[(int)p_LED]];
                m_PictureBox.Invalidate();
                m_PictureBox.Update();
            }));

            m_CurrentLed = p_LED;

            if (m_SequenceMode)
            {
                m_Timer.Stop();
                m_Timer.Interval = Math.Max(1, m_LEDTimeMs[(int)m_CurrentLed]);
                m_Timer.Enabled = true;
            }
        }

        public void SetLedColor(POWER_LED p_Led, POWER_LED_COLOR p_Color)
        {
            m_LedColor[(int)p_Led] = p_Color;
        }

        public void SetLedTime(POWER_LED p_Led, int p_TimeMs)
        {
            m_LEDTimeMs[(int)p_Led] = p_TimeMs;
        }

        /// <summary>
        /// Steps to the next LED with a nonzero time, wrapping after the last one. If every other LED
        /// has time 0 the loop stops back on the current LED, so it keeps showing.
        /// </summary>
        private void m_Timer_Elapsed(object sender, EventArgs e)
        {
            int idx = (int)m_CurrentLed;
            do
            {
                ++idx;
                if (idx >= (int)POWER_LED.NUM_LED)
                {
                    idx = 0;
                }

            } while ((m_LEDTimeMs[idx] == 0) && (idx != (int)m_CurrentLed));

            ActivateLED((POWER_LED)idx);
        }

        /// <summary>
        /// Invoke blocks the caller until the UI thread has run the delegate.
        /// </summary>
        protected void InvokeIfRequired(Control p_Control, Delegate p_Method)
        {
            if (p_Control.InvokeRequired)
            {
                p_Control.Invoke(p_Method);
            }
            else
            {
                p_Method.DynamicInvoke();
            }
        }
    }
}
