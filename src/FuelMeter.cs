using System;

namespace MSFS.AutoPilot
{
    /// <summary>
    /// Books the fuel burnt and the distance flown since the last Reset, one tick every two seconds.
    /// "measured" counts the drop of the sim's fuel on board (a refuel adds nothing); the other modes
    /// count the growth of the used-fuel figure handed in. A tick counts only when 0 &lt; dt &lt;= 10
    /// sim seconds, so a pause, slew or time jump adds nothing.
    /// </summary>
    public sealed class FuelMeter
    {
        public bool Active { get; private set; }
        public string Mode { get; private set; } = "";
        public double Gal { get; private set; }
        public double Nm { get; private set; }
        public double NmPerGal => Gal > 0 ? Nm / Gal : 0;
        public double CurrentNmPerGal { get; private set; }
        public double CurrentGph { get; private set; }
        public int Ticks { get; private set; }
        public int Resets { get; private set; }
        public double LastDt { get; private set; }

        private double _lastTime = -1, _lastFuelLb = -1, _lastUsedLb = -1;

        public void Reset()
        {
            Active = false; Gal = Nm = CurrentNmPerGal = CurrentGph = 0;
            _lastTime = _lastFuelLb = _lastUsedLb = -1;
            Resets++;
        }

        public void Update(AircraftState s, string mode, double usedLb)
        {
            Ticks++;
            Mode = mode;
            double dt = _lastTime < 0 ? 0 : s.AbsoluteTime - _lastTime;
            LastDt = dt;
            double burntLb = mode == "measured"
                ? (_lastFuelLb < 0 ? 0 : Math.Max(0, _lastFuelLb - s.FuelTotalWeight))
                : (_lastUsedLb < 0 ? 0 : Math.Max(0, usedLb - _lastUsedLb));
            _lastTime = s.AbsoluteTime; _lastFuelLb = s.FuelTotalWeight; _lastUsedLb = usedLb;
            if (dt <= 0 || dt > 10) return;
            double lbPerGal = s.FuelWeightPerGallon >= 4.5 && s.FuelWeightPerGallon <= 8 ? s.FuelWeightPerGallon : 6.7;
            double gal = burntLb / lbPerGal, nm = s.GroundVelocity * dt / 3600.0;
            Gal += gal; Nm += nm;
            CurrentGph = gal * 3600.0 / dt;
            CurrentNmPerGal = gal > 0 ? nm / gal : 0;
            if (gal > 0) Active = true;
        }
    }
}
