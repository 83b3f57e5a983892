using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace MSFS.AutoPilot
{
    /// <summary>
    /// The spine of the app. Ties the sim link, the flight plans and the jobs together.
    /// </summary>
    public sealed partial class FlightController : IDisposable
    {
        // ======================== External flight plans ========================
        // A SimBrief or MSFS plan, handed over as GPS waypoints.

        /// <summary>Loads the plan made on the MSFS world map.</summary>
        public string PlanFromSimMap()
        {
            return Plan(delegate {
                var plan = ExternalFlightPlan.LoadSimPlan(Log);
                return plan != null ? (plan: plan, error: (string)null)
                                    : Fail("Couldn't load the MSFS world-map plan.");
            });
        }

        /// <summary>Picks up a recent world-map plan that departs from the airport the aircraft
        /// sits at -- only when ready on the ground and no plan has been made yet.</summary>
        void AutoPlanFromSimMap(AircraftState s)
        {
            // Sim world-map paths auto-load once: on the ground at the departure airport, never in the air and never over a plan already made.
            if (State != AppState.Ready || _lastPlanSource != null || s.SimOnGround == 0) return;

            // The flag is set by Cancel; while it is set the sim-map plan is not reloaded even on
            // the ground at the departure.
            if (_departureStale) return;  // Cancel left this plan: don't reload it the moment you sit back down.
            // Only at a known departure airport.
            if (Departure == null || Departure.AirportIcao == "????") return;
            string path = ExternalFlightPlan.SimPlanPath;
            DateTime written;
            try { if (!File.Exists(path)) return; written = File.GetLastWriteTime(path); }
            catch { return; }
            // The write time is remembered before the file is parsed, so a file that fails to
            // parse or departs elsewhere is tried once per write, not on every pass.
            if (written == _autoSimPlanTried) return;        // the file we last tried -- good or bad -- don't nag every time you climb out and back in
            if (DateTime.Now - written > TimeSpan.FromHours(12)) return;   // older than 12 hours: a leftover, not this flight's plan

            // Recorded before the load so that a failed load below is not retried until the sim
            // writes the file again.
            _autoSimPlanTried = written;
            string from;
            try
            {
                // Only DepartureID is read here; the full plan is loaded by PlanFromSimMap once
                // the departure matches.
                var r = System.Xml.Linq.XDocument.Load(path).Root
                            ?.Element((System.Xml.Linq.XName)"FlightPlan.FlightPlan")?.Element((System.Xml.Linq.XName)"DepartureID");
                // Trimmed and upper-cased to compare with Departure.AirportIcao; a missing element
                // leaves null, which never equals a known ICAO.
                from = r?.Value.Trim().ToUpperInvariant();
            }
            catch { return; }
            // Departure is known not to be null or "????" here, so a null from above always
            // returns.
            if (from != Departure.AirportIcao) return;       // a plan for another airport -- leave it alone

            Log("MSFS world-map plan departs " + from + ", where you are -- loading it.");
            string err = PlanFromSimMap();
            if (err == null) return;  // err == null means success.
            // PlanFromSimMap may have set the source and runway before failing; clearing them lets
            // a later manual or auto plan run.
            _lastPlanSource = null;             // it was never our plan.
            _planDepartureRunway = null;
            Log("MSFS world-map plan not used: " + err);
            // PlanLines is shared with other threads, so it is replaced under _gate.
            lock (_gate) PlanLines = new List<string> { "Your MSFS flight plan couldn't be used: " + err };
        }

        /// <summary>SimBrief's OFP export. Generate it on simbrief.com and fly what you planned.</summary>
        public string PlanFromSimBrief(string user)
        {
            return Plan(delegate {
                var plan = ExternalFlightPlan.LoadSimBrief((user ?? "").Trim(), Log);
                return plan != null ? (plan: plan, error: (string)null)
                                    : Fail("Couldn't load the SimBrief plan.");
            });
        }

        /// <summary>Fly the route your misavia.com job gives for the aircraft parked at the departure --
        /// the route's own waypoints, a water spot, or straight to the arrival. The job has to start on
        /// the ground at its departure with its aircraft loaded.
        /// <para>fuelStop (optional): fly to THAT airport first. PlanJob, again once you're there, is the
        /// last leg to the job's arrival.</para></summary>
        public string PlanJob(string fuelStop = null)
        {
            var job = JobClient.Current;
            if (job == null) return "No job yet. Pick one on misavia.com under Jobs.";
            fuelStop = (fuelStop ?? "").Trim().ToUpperInvariant();
            // A fuel stop belongs to one job id; a different current job drops it so its stop is
            // never applied to another job.
            if (_jobFuelStop.jobId != job.Id) _jobFuelStop = (0, null);
            if (State != AppState.Boot && Sim.Stalled)
                return "MSFS isn't sending data right now -- Misavia is reconnecting. Get the sim into the flight (past Ready to fly) and press Plan job again in a moment; if it stays, restart Misavia.";
            if (!JobClient.AircraftMatches(job, AircraftTitle))
                return "This job is for the " + job.Aircraft + ", but the sim has \"" + AircraftTitle
                    + "\" loaded. Load the " + job.Aircraft + " at " + job.Dep + ".";
            if (IsAirborne)
                return "The job pays for a flight that takes off at " + job.Dep + ". Start it on the ground there.";
            if (State != AppState.Boot && State != AppState.Flying)
            {
                // Departure has to be fresh for the distance checks below.
                RefreshDeparture();
                // Within 4 NM of the job's departure position counts as being there.
                bool nearDeparture = job.DepAt != null && Departure != null
                    && GeoMath.DistanceNm(Departure.ThresholdLat, Departure.ThresholdLon,
                        job.DepAt[0], job.DepAt[1]) <= 4;
                // On the ground at the pending fuel stop (or within 4 NM of it) with no new
                // fuel stop asked for: plan the last leg to the job's arrival.
                bool stopping = _jobFuelStop.icao != null && Departure != null
                    && Departure.AirportIcao != "????" && fuelStop.Length == 0
                    && (Departure.AirportIcao == _jobFuelStop.icao ||
                        (RunwayDatabase.GetRunwayEnds(_jobFuelStop.icao, m => { }) is { Count: > 0 } se && GeoMath.DistanceNm(
                            Departure.ThresholdLat, Departure.ThresholdLon,
                            se[0].ThresholdLat, se[0].ThresholdLon) <= 4));
                // Only reached with no new fuel stop typed, so pressing Plan job at the stop flies
                // the last leg without clearing _jobFuelStop first.
                if (stopping) {
                    if (job.Spot != null && job.Spot.Length == 2)
                        return PlanWaterSpot(job.Spot[0], job.Spot[1]);
                    Log("Job: at the fuel stop " + _jobFuelStop.icao + " -- planning the last leg to " + job.Arr + ".");
                    _jobArrivalIcao = job.Arr;
                    // Cleared before PlanDirect so that a value set afterwards means the job's
                    // arrival itself refused a circuit, not an earlier plan.
                    _circuitRefusedIcao = null;
                    string err = PlanDirect(job.Arr);
                    // A refused circuit at the job's own arrival cancels the job; any other error
                    // is passed back as it stands.
                    if (err != null && _circuitRefusedIcao == job.Arr)
                        return ReportUnsafeJobArrival(job, err);
                    return err;
                }
                // Anywhere else than the job's departure: refuse.
                if (Departure != null && Departure.AirportIcao != "????"
                    && Departure.AirportIcao != job.Dep && !nearDeparture)
                    return "This job departs " + job.Dep + ", but you're at " + Departure.AirportIcao
                        + ". Load the " + job.Aircraft + " at " + job.Dep + " first."
                        + (_jobFuelStop.icao != null ? " (Or, at the fuel stop " + _jobFuelStop.icao
                            + ", press Plan this job with the Fuel stop box empty.)" : "");
            }
            // An empty box forgets any pending stop, so the stop no longer counts as a place to
            // plan the last leg from.
            if (fuelStop.Length == 0) _jobFuelStop = (0, null);  // no fuel stop asked for: none pending
            if (fuelStop.Length > 0) {
                // Up to five letters or digits; this only screens input, and whether the airport
                // exists is checked against the sim below.
                if (!fuelStop.All(char.IsLetterOrDigit) || fuelStop.Length > 5)
                    return "The fuel stop is an airport code, like KTOL.";
                if (fuelStop == job.Dep || fuelStop == job.Arr)
                    return "The fuel stop has to be another airport than " + job.Dep + " and " + job.Arr + ".";
                if (job.Route != null && job.Route.Length > 0)
                    return "This job has a route to fly; it can't take a fuel stop.";
                var stopEnds = EndsFor(fuelStop);
                if (stopEnds == null || stopEnds.Count == 0) {
                    // A K/C mix-up in a 4-letter code: suggest the other prefix if the sim has it.
                    string alt = fuelStop.Length == 4 && "KC".Contains(fuelStop[0])
                        ? (fuelStop[0] == 'K' ? "C" : "K") + fuelStop.Substring(1) : null;
                    bool alsoFinds = alt != null && EndsFor(alt) is { Count: > 0 };
                    return "The sim has no " + fuelStop + " to land at."
                        + (alsoFinds ? " Did you mean " + alt + "?" : " Check the airport code.");
                }
                // Stored only after the airport is found, so a typo never leaves a pending stop
                // behind.
                _jobFuelStop = (job.Id, fuelStop);
                Log("Job: first leg to the fuel stop " + fuelStop + "; then Plan job there for the last leg to " + job.Arr + ".");
                // The first leg ends at the stop, so no job arrival is attached; a refused circuit
                // there is reported as a plain error, not against the job.
                _jobArrivalIcao = null;
                _circuitRefusedIcao = null;   // this leg is to the fuel stop, not the job's arrival -- don't mis-report its circuit
                return PlanDirect(fuelStop);
            }
            // A water landing (job.Spot): no airport, just the spot.
            if (job.Spot != null && job.Spot.Length == 2)
            {
                // Checked before the water plan, so a land aircraft is refused without planning
                // anything.
                if (!CanLandOnWater)
                    return "This job lands on open water, and the " + (AircraftProfile.Current?.Name ?? "aircraft")
                        + " can't. Load a floatplane at " + job.Dep + ".";
                _jobArrivalIcao = null;
                _circuitRefusedIcao = null;   // a water landing has no airport circuit
                Log(string.Format("Job: offshore spot {0:F4},{1:F4} ({2}) -- a water landing there, no airport.",
                    job.Spot[0], job.Spot[1], job.ArrName));
                return PlanWaterSpot(job.Spot[0], job.Spot[1]);
            }
            var arrEnds = EndsFor(job.Arr);
            if (arrEnds == null || arrEnds.Count == 0) {
                // No airport, no way to fly it: report it, then cancel the job.
                Log("Job: the sim has no " + job.Arr + " -- reporting it to misavia.com.");
                // If the report fails the job stays open and the user is asked to give it up; only
                // a successful report cancels it.
                if (!JobClient.ReportMissingAirport(job.Arr))
                    return "The sim doesn't have " + job.Arr + ", so this job can't be flown. "
                        + "Give it up on misavia.com (Account → My jobs) and pick another.";
                return JobCancelled("Your job to " + job.Arr + " is cancelled, with no penalty: the sim doesn't have that airport, so it can't be flown. "
                    + job.Arr + " won't be offered again. Pick another job on misavia.com.");
            }
            _jobArrivalIcao = job.Arr;   // the arrival is the job's, so a refused circuit
            _circuitRefusedIcao = null; //    there is reported for the job
            if (job.Route != null && job.Route.Length > 0)
            {
                // Altitude from the job (or 2000 ft above the arrival), fixes from the job.
                var plan = new ExternalFlightPlan { Source = "Misavia job: "
                    + (string.IsNullOrEmpty(job.Title) ? job.Load : job.Title),
                    DepartureIcao = job.Dep, DestinationIcao = job.Arr,
                    CruiseAltFt = job.RouteAltFt > 0 ? job.RouteAltFt : Math.Round((arrEnds[0].ElevationFt + 2000) / 100.0) * 100.0,
                    ConnectTheDots = true };
                // Fix names run J01, J02, ... in route order; Exact keeps each job coordinate as
                // given.
                for (int i = 0; i < job.Route.Length; i++)
                    plan.Fixes.Add(new Fix { Name = string.Format("J{0:00}", i + 1),
                        Lat = job.Route[i][0], Lon = job.Route[i][1], Exact = true });
                Log(string.Format("Job: {0} -- {1} waypoints at {2:F0} ft, then back to {3}.",
                    plan.Source, plan.Fixes.Count, plan.CruiseAltFt, job.Arr));
                // The plan is built already, so the delegate only returns it; it cannot fail here.
                return Plan(delegate { return (plan: plan, error: (string)null); });
            }
            string directError = PlanDirect(job.Arr);
            // Same rule as the last leg from a fuel stop: only a refused circuit at the job's
            // arrival is reported to the site.
            if (directError != null && _circuitRefusedIcao == job.Arr)
                return ReportUnsafeJobArrival(job, directError);
            return directError;
        }

        /// <summary>The pending fuel stop of the current job (PlanJob with a fuel stop) -- the frontend
        /// shows it and enables "Plan job" for the last leg. Null when there is none.</summary>
        public string JobFuelStop => JobClient.Current != null && _jobFuelStop.jobId == JobClient.Current.Id
            ? _jobFuelStop.icao : null;

        /// <summary>Set when the app CANCELS the current job (see JobCancelled): the frontend shows it and
        /// removes the job card. Null while a job is a job.</summary>
        public string JobNotice { get; private set; }
        public void ClearJobNotice() { JobNotice = null; }
        /// <summary>
        /// Sets the notice shown by the frontend and returns the same text as the plan's result.
        /// </summary>
        string JobCancelled(string text) { JobNotice = text; return text; }
        /// <summary>
        /// Reports the arrival as unsafe for this aircraft; the job is cancelled only when the
        /// report succeeds.
        /// </summary>
        string ReportUnsafeJobArrival(JobClient.Job job, string error)
        {
            Log("Job: no safe circuit at " + job.Arr + " -- reporting it to misavia.com.");
            if (!JobClient.ReportUnsafeAirport(job.Arr, error))
                return error + " Give this job up on misavia.com (Account → My jobs) and pick another.";
            return JobCancelled("Your job to " + job.Arr + " is cancelled, with no penalty: " + error
                + " " + job.Arr + " won't be offered for the " + job.Aircraft + " again. "
                + "Pick another job on misavia.com.");
        }

        // Fails a plan source with a message.
        static (ExternalFlightPlan Plan, string DestIcao) Fail(string message) { throw new PlanFailed(message); }
    }
}
