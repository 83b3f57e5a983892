// Stand-in for the simulator's managed client library (Microsoft.FlightSimulator.SimConnect):
// the enums, structs and received-message types its callers use, with the members they use.
using System;

namespace Microsoft.FlightSimulator.SimConnect
{
    public enum SIMCONNECT_DATATYPE { FLOAT64 = 4, STRING64 = 7, STRING256 = 9 }
    public enum SIMCONNECT_PERIOD { ONCE = 1 }
    [Flags] public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT = 0 }
    [Flags] public enum SIMCONNECT_DATA_SET_FLAG { DEFAULT = 0 }
    public enum SIMCONNECT_SIMOBJECT_TYPE { AIRCRAFT = 2 }
    public enum SIMCONNECT_FACILITY_LIST_TYPE { AIRPORT = 0 }
    [Flags] public enum SIMCONNECT_EVENT_FLAG { GROUPID_IS_PRIORITY = 0x10 }
    public enum SIMCONNECT_GROUP_PRIORITY : uint { HIGHEST = 1 }

    /// <summary>Record kinds of facility data; a definition's "OPEN X" names one of these.</summary>
    public enum SIMCONNECT_FACILITY_DATA_TYPE
    {
        AIRPORT, RUNWAY, FREQUENCY, HELIPAD, APPROACH, APPROACH_LEG, FINAL_APPROACH_LEG, ARRIVAL,
        RUNWAY_TRANSITION, ENROUTE_TRANSITION, TAXI_POINT, TAXI_PARKING, TAXI_PATH, TAXI_NAME, VOR, NDB, WAYPOINT
    }

    public struct SIMCONNECT_DATA_INITPOSITION
    {
        public double Latitude, Longitude, Altitude, Pitch, Bank, Heading;
        public uint OnGround, Airspeed;
    }

    public struct SIMCONNECT_DATA_FACILITY_AIRPORT
    {
        public string Ident;
        public double Latitude, Longitude;
    }

    public struct SIMCONNECT_INPUT_EVENT_DESCRIPTOR
    {
        public string Name;
        public ulong Hash;
    }

    /// <summary>
    /// The library's base message carries dwSize, dwVersion and dwID, but this stub has no fields
    /// at all.
    /// </summary>
    public class SIMCONNECT_RECV { }

    public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV { public uint dwException, dwSendID, dwIndex; }

    public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV { public uint uEventID; }

    /// <summary>
    /// This stub carries no file name, unlike the library's message, which has szFileName.
    /// </summary>
    public class SIMCONNECT_RECV_EVENT_FILENAME : SIMCONNECT_RECV_EVENT { }

    public class SIMCONNECT_RECV_SYSTEM_STATE : SIMCONNECT_RECV { public uint dwRequestID; public string szString; }

    public class SIMCONNECT_RECV_ASSIGNED_OBJECT_ID : SIMCONNECT_RECV { public uint dwRequestID, dwObjectID; }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
    {
        /// <summary>
        /// The library's data message also has dwDefineID, dwFlags and dwDefineCount, which this
        /// stub leaves out.
        /// </summary>
        public uint dwRequestID, dwObjectID, dwentrynumber, dwoutof;
        public object[] dwData;
    }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE : SIMCONNECT_RECV_SIMOBJECT_DATA { }

    public class SIMCONNECT_RECV_FACILITY_DATA : SIMCONNECT_RECV
    {
        public uint UniqueRequestId, ParentUniqueRequestId, Type;
        public object[] Data;
    }

    public class SIMCONNECT_RECV_FACILITY_DATA_END : SIMCONNECT_RECV { public uint RequestId; }

    public class SIMCONNECT_RECV_AIRPORT_LIST : SIMCONNECT_RECV
    {
        public uint dwEntryNumber, dwOutOf;
        public object[] rgData;
    }

    public class SIMCONNECT_RECV_ENUMERATE_INPUT_EVENTS : SIMCONNECT_RECV
    {
        public uint dwOutOf;
        public object[] rgData;
    }
}
