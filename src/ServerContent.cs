namespace MSFS.AutoPilot
{
    public static class ServerContent
    {
        public sealed class Message { public string Id, Text, Level, Link; }
        public sealed class Ad { public string Id, Image, Alt, Link; public int Width, Height; }

        public static Message CurrentMessage { get; private set; }
        public static Ad CurrentAd { get; private set; }

        public static void Start() { }
        public static void OpenLink(string which, string id) { }
    }

    public static class FuelPrices
    {
        public static string Updated { get; private set; }
        public static void Start() { }
        public static double PerGallon(string fuelType) => 0;
    }
}
