namespace VELRORA.DEVICE_FRAMEWORK
{
    using System;
    using System.Linq;


    /// <summary>
    /// Represent a mean, the data is calculated using a float value list.
    /// </summary>
    public class CMeanValue
    {
        private double m_MeanValue;
        private double m_Variance;

        /*----------------------- constructor ----------------------------*/

        /// <summary>
        /// Initializes a new instance of the <see cref="CMeanValue"/> class.
        /// </summary>
        public CMeanValue()
        {
            m_MeanValue = 0;
            m_Variance = 0;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CMeanValue"/> class.
        /// </summary>
        /// <param name='p_Values'>
        /// the values on which the mean is based.
        /// </param>
        public CMeanValue(float[] p_Values)
        {
            // meanvalue
            m_MeanValue = 0;
            foreach (float l_Value in p_Values)
            {
                double l_DblValue = (double)l_Value;
                m_MeanValue += l_DblValue;
            }

            // An empty array divides 0 by 0, giving NaN for both mean and variance.
            m_MeanValue = m_MeanValue / (double)p_Values.Count();

            // variance
            m_Variance = 0;
            // Population variance: divides by n, not n-1; e.g. values 1 and 3 give mean 2 and
            // variance 1.
            foreach (float l_Value in p_Values)
            {
                double l_DblValue = (double)l_Value;
                m_Variance += Math.Pow(l_DblValue - m_MeanValue, 2);
            }

            m_Variance = m_Variance / (double)p_Values.Count();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CMeanValue"/> class.
        /// </summary>
        /// <param name='p_MeanValue'>
        /// the fix mean value.
        /// </param>
        /// <param name='p_Variance'>
        /// the fix variance value.
        /// </param>
        public CMeanValue(float p_MeanValue, float p_Variance)
        {
            m_MeanValue = p_MeanValue;
            m_Variance = p_Variance;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CMeanValue"/> class.
        /// </summary>
        /// <param name='p_MeanValue'>
        /// the fix mean value.
        /// </param>
        /// <param name='p_Variance'>
        /// the fix variance value.
        /// </param>
        public CMeanValue(double p_MeanValue, double p_Variance)
        {
            m_MeanValue = p_MeanValue;
            m_Variance = p_Variance;
        }

        /*-------------------- public properties -------------------------------------*/

        /// <summary>
        /// Gets the mean.
        /// </summary>
        /// <returns>
        /// The mean.
        /// </returns>
        public double Value
        {
            get { return m_MeanValue;  }
        } // Value

        /// <summary>
        /// Gets the variance.
        /// </summary>
        /// <returns>
        /// The variance.
        /// </returns>
        public double Variance
        {
            get { return m_Variance; }
        } // Variance

        /// <summary>
        /// Gets the standard deviation.
        /// </summary>
        /// <returns>
        /// The standard deviation.
        /// </returns>
        public double StandardDeviation
        {
            // Square root of the population variance; e.g. variance 4 gives 2.
            get { return Math.Sqrt(Variance); }
        } // StandardDeviation

        /*-------------------- public methods ---------------------------------*/

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="CMeanValue"/>.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents the current <see cref="CMeanValue"/>.
        /// </returns>
        public override string ToString()
        {
            // Only the mean is printed, without the variance.
            return Value.ToString();
        } //ToString

    } // class CMeanValue
} // namespace VELRORA.DEVICE_FRAMEWORK
