namespace MSFS.AutoPilot
{
    /// <summary>
    /// PID controller whose output is clamped to [OutputMin, OutputMax], with an integrator that
    /// stops accumulating while saturated in the direction of the error.
    /// </summary>
    public class PidController
    {
        public double Kp;
        public double Ki;
        public double Kd;

        public double OutputMin = -1;
        public double OutputMax = 1;

        // integral term bounds
        public double IntegralMin = -1;
        public double IntegralMax = 1;

        private double _integral;
        private double _prevError;
        private bool _hasPrev;

        public PidController(double kp, double ki, double kd, double outputMin, double outputMax)
        {
            Kp = kp;
            Ki = ki;
            Kd = kd;
            OutputMin = outputMin;
            OutputMax = outputMax;
            IntegralMin = outputMin;
            IntegralMax = outputMax;
        }

        public void Reset()
        {
            _integral = 0;
            _hasPrev = false;
        }

        /// <summary>
        /// Pre-load the integrator so the controller starts at a known operating point rather
        /// than ramping up from zero.
        /// </summary>
        public void Preload(double output)
        {
            // The accumulator is stored in error-seconds, so the target output is divided by Ki;
            // e.g. output 0.3 with Ki 0.5 stores 0.6. With Ki of zero or less nothing is stored.
            _integral = Ki > 0 ? GeoMath.Clamp(output, IntegralMin, IntegralMax) / Ki : 0;
            _hasPrev = false; // drop derivative term on the first update after preloading
        }

        /// <summary>
        /// Compute PID output for current error and delta time.
        /// </summary>
        public double Update(double error, double dt)
        {
            // A zero or negative step would divide by zero or flip the derivative sign, so it is
            // replaced with 1 ms.
            if (dt <= 0) dt = 0.001;

            // Derivative: only on second call onwards
            double derivative = _hasPrev ? (error - _prevError) / dt : 0;
            _prevError = error;
            _hasPrev = true;

            // Anti-windup: only accumulate integral while controller output is not saturated,
            // and always clamp the accumulator.
            double totalIntegral = _integral + error * dt;
            double rawOutput = Kp * error + Ki * totalIntegral + Kd * derivative;
            // Keep the new integral unless the output is beyond a limit and the error would push
            // it further; an error that pulls back out of saturation is still integrated.
            if (!(rawOutput > OutputMax && error > 0) && !(rawOutput < OutputMin && error < 0))
                _integral = totalIntegral;
            // Bounds are divided by Ki so that Ki * _integral stays within [IntegralMin,
            // IntegralMax]. Without a positive Ki the accumulator is left unclamped.
            if (Ki > 0)
                _integral = GeoMath.Clamp(_integral, IntegralMin / Ki, IntegralMax / Ki);

            return GeoMath.Clamp(Kp * error + Ki * _integral + Kd * derivative, OutputMin, OutputMax);
        }
    }
}
