namespace MSFS.AutoPilot
{
    public static class SimFlightFile
    {
        public static TaxiNode ArrivalStand(string icao) => null;
    }
}
