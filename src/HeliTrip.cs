namespace MSFS.AutoPilot
{
    /// <summary>One helicopter trip: where it goes, how high the ends are and how it arrives.</summary>
    public sealed class HeliTrip
    {
        public string Name;
        public double DestLat, DestLon, DestElevFt;
        public double StartElevFt = double.NaN;   // NaN = unknown; HoverTest writes it
        public double FinalHdg;
        public double Kt;                          // 0 or NaN = cruise speed
        public bool Helipad, SimPad;
    }
}
