using System;

namespace MSFS.AutoPilot
{
    public static class Updater
    {
        public static Action CloseApp;
        public static string Available { get; private set; }
        public static bool Downloaded { get; private set; }
        public static bool Portable { get; private set; }
        public static bool SourceBuild { get; private set; }

        public static bool UpdateAtOpen(string[] args) => false;
        public static void Start() { }
        public static string RestartAndUpdate(AppState state) => "No update is ready.";
        public static void InstallOnExit(AppState state) { }
    }
}
