/*
 * Scalar Kalman filter for a slowly changing value such as the battery voltage. It keeps an
 * estimate and its error covariance; the first sample becomes the estimate.
 */
namespace EVVETIA
{
    class KalmanFilter
    {
        float processNoise;
        float measurementNoise;
        float estimate;
        float errorCovariance;
        bool hasEstimate = false;

        public KalmanFilter(float processNoise, float measurementNoise)
        {
            this.processNoise = processNoise;
            this.measurementNoise = measurementNoise;
        }

        /// <summary>
        /// Takes one measurement and returns the new estimate.
        /// </summary>
        public float Filter(float measurement)
        {
            if (!hasEstimate)
            {
                estimate = measurement;
                errorCovariance = measurementNoise;
                hasEstimate = true;
                return estimate;
            }

            errorCovariance += processNoise;
            float gain = errorCovariance / (errorCovariance + measurementNoise);
            estimate += gain * (measurement - estimate);
            errorCovariance = (1 - gain) * errorCovariance;
            return estimate;
        }
    }
}
