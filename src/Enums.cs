namespace MSFS.AutoPilot
{
    /// <summary>What the app is doing. Disconnected is the default: Connect needs it.</summary>
    public enum AppState { Disconnected, Boot, Ready, Planned, Holding, Flying, Landed, Disengaged, Idle }

    /// <summary>The autopilot's phase of one flight.</summary>
    public enum FlightPhase { Idle, TakeoffRoll, Rotate, Enroute, FinalApproach, Flare, Rollout, Done }

    /// <summary>The clearance the pilot is asking ATC for.</summary>
    public enum AtcRequest { None, Taxi, LineUp, Takeoff }

    /// <summary>Where an ATC request came from.</summary>
    public enum AtcSource { Auto, Button, Voice }

    public enum LicenseState { Missing, Checking, Licensed, Offline, Invalid }

    /// <summary>The sim's landing surface kinds that the code names.</summary>
    public enum LandingSurface { Water = 2 }

    /// <summary>Runway surface codes as RunwayInfo.Surface holds them (2 = water, as the sim reports it).</summary>
    public static class RunwaySurface
    {
        public const int Unknown = -1;
        public const int Water = 2;
    }

    /// <summary>The sim's parking types, as TaxiNode.Type holds them: GA ramps 1-4, gates 8-10, fuel 12.</summary>
    public static class ParkingType
    {
        public const int Ramp = 1, GaTieDown = 2, Misc = 5, Gate = 9, Fuel = TaxiDatabase.ParkingTypeFuel;
        public const int FuelSelfServe = 13, FuelFullServe = 14, CargoTruckTarget = 15, MealTruckTarget = 16;
    }

    /// <summary>Sim data definition ids; InputEvents hands out 500-599 for its variables.</summary>
    public enum Def { }

    /// <summary>Controls the app sends through SimInterface; each maps to one sim event.</summary>
    public enum ControlEvent
    {
        AxisThrottleSet, ThrottleSet, Throttle1Set, ThrottleFull, ThrottleCut, ThrottleIncr, ThrottleDecr,
        AxisElevatorSet, ElevatorSetLegacy, AxisAileronSet, AileronSetLegacy, AxisRudderSet, RudderSetLegacy,
        AxisLeftBrakeSet, AxisRightBrakeSet, LeftBrakeSetLegacy, Brakes, ParkingBrakes, ElevatorTrimSet,
        AxisCollectiveSet, FlapsIncr, FlapsDecr, GearUp, GearDown, TogglePushback, TugHeading,
        EngineAutoStart, EngineAutoShutdown, ComRadioSetHz, LandingLightsSet, TaxiLightsSet, NavLightsSet,
        BeaconLightsSet, StrobesSet, LogoLightsSet, WingLightsSet,
        // The sim's ATC menu options 1-4 (FlightController.2 sends 39 + option - 1).
        AtcMenu1 = 39, AtcMenu2, AtcMenu3, AtcMenu4,
        FLAPS_INCR = FlapsIncr, FLAPS_DECR = FlapsDecr, GEAR_UP = GearUp, GEAR_DOWN = GearDown,
    }
}
