using System;
using System.Collections.Generic;
using System.Linq;

namespace MSFS.AutoPilot
{
    public sealed partial class FlightController : IDisposable
    {
        /// <summary>
        /// Build the route and stop before flying it: load the flight plan (or use the departure airport and
        /// its traffic pattern), choose the landing runway, cruise altitude and arrival, and set the plan with
        /// its notes. Nothing is flown. Returns the first thing that stopped the plan, or null when it's OK.
        /// </summary>
        private string Plan(Func<(ExternalFlightPlan Plan, string DestIcao)> source)
        {
            if (State == AppState.Disconnected) return "Not connected to MSFS.";
            if (Sim.Stalled) return "MSFS isn't sending data right now -- Misavia is reconnecting. Get the sim into the flight (past Ready to fly) and try again in a moment; if it stays, restart Misavia.";
            if (State == AppState.Flying) return "Can't change the plan while flying.";
            if (_hover?.Running == true)
                return "Can't change the plan during a helicopter flight -- Disengage first.";
            try
            {
                var s = Sim.Latest;

                // Scale the approach speed to the aircraft's weight at plan time.
                if (AircraftProfile.Current?.ApproachWeightAtPlan == true && AircraftProfile.Current.ApproachIasAtMaxWeight
                    && s.TotalWeight > 0 && s.MaxGrossWeight > 0)
                {
                    // Approach speed scales with the square root of the weight ratio, kept within
                    // 0.6 to 1.0. At 81% of max gross weight the scale is sqrt(0.81) = 0.9; a very
                    // light aircraft still gets no less than 0.6.
                    Config.ApproachWeightScale = GeoMath.Clamp(
                        Math.Sqrt(s.TotalWeight / s.MaxGrossWeight), 0.6, 1.0);
                }

                // Re-planning in the air re-plans the rest from here.
                if (IsAirborne) return PlanAirborne(source);

                // The source is saved so Re-plan can call it again with the same arguments.
                _lastPlanSource = source;
                // The departure is refreshed before the source runs. This way a re-plan sees a
                // departure runway that changed since the last plan.
                RefreshDeparture();                     // so Re-plan picks up the departure runway changing
                var (plan, planDest) = source();
                var notes = new List<string>();

                var destIcao = plan?.DestinationIcao ?? planDest;
                _planDepartureRunway = plan?.DepartureRunway;
                // The departure is read again only when it was guessed and the plan names a
                // different runway. If the names still differ after the refresh, the sim's runway
                // is kept and the pilot is told.
                if (_departureAssumed && _planDepartureRunway != null
                    && !string.Equals(Departure.Name, _planDepartureRunway, StringComparison.OrdinalIgnoreCase))
                {
                    // The plan named a departure runway and we had to guess it -- re-check, else tell the pilot.
                    RefreshDeparture();
                    if (!string.Equals(Departure.Name, _planDepartureRunway, StringComparison.OrdinalIgnoreCase))
                        notes.Add("The plan's departure runway " + _planDepartureRunway + " isn't at "
                            + Departure.AirportIcao + " in the sim -- using " + Departure.Name + ".");
                }

                if (plan != null)
                {
                    Log("Loaded " + plan);
                    if (plan.CustomRoute) notes.AddRange(plan.Notes);
                    else notes.Add("Loaded " + plan);
                    // "????" stands for an unknown departure airport. In that case the plan is not
                    // compared against it.
                    if (Departure.AirportIcao != "????" && plan.DepartureIcao != Departure.AirportIcao)
                        return "That plan departs " + plan.DepartureIcao + ", but you're at "
                               + Departure.AirportIcao + ". It's probably stale -- rebuild it for this airport.";
                    // A plan that starts and ends at the same airport with no fixes is treated as
                    // having no destination, so the traffic pattern is flown.
                    if (plan.DestinationIcao == Departure.AirportIcao && plan.Fixes.Count == 0) destIcao = null;
                }

                if (string.IsNullOrEmpty(destIcao))
                {
                    // No destination -> circle back onto the same landing runway (fly the traffic pattern).
                    var patternRight = AircraftProfile.Current?.CircuitTerrainCheck == true
                                       && FlightPlanBuilder.RightHandCircuitFor(Departure);
                    var patternWps = FlightPlanBuilder.BuildPattern(Departure.ThresholdLat,
                        Departure.ThresholdLon, Departure.HeadingTrue, Departure.ElevationFt,
                        Departure.LengthFt, patternRight);
                    if (patternRight) notes.Add("Right-hand circuit: the left-hand one runs over high ground.");
                    notes.Add("Traffic pattern, landing back on " + Departure.AirportIcao + " RWY " + Departure.Name + ".");
                    TerrainPlanner.CheckPattern(Departure, notes);
                    if (AircraftProfile.Current?.CircuitTerrainCheck == true)
                    {
                        var problem = FlightPlanBuilder.CircuitTerrainProblem(Departure);
                        if (problem != null)
                            return "No safe traffic pattern on " + Departure.AirportIcao + " RWY " + Departure.Name
                                + ": the circuit's " + problem + ". Fly to another airport, or use another runway.";
                    }
                    var prof = AircraftProfile.Current;
                    if (prof != null)
                        CheckFuel(RouteLengthNm(Departure, patternWps), prof.PatternIas,
                            Departure.ElevationFt + prof.PatternAltitudeAglOrDefault, notes);
                    SetPlan(Departure, patternWps, notes);
                    return null;
                }

                var destEnds = EndsFor(destIcao);
                if (destEnds == null || destEnds.Count == 0)
                    return "Couldn't find runways"
                        + (AircraftProfile.Current?.Helicopter != null ? " or helipads" : "")
                        + " for " + destIcao + ".";
                // The sim data is read again here, so the wind used below is current rather than
                // from when planning began.
                s = Sim.Latest;
                // The plan's own arrival runway when it names one, else the runway by wind.
                var landing = plan?.ArrivalRunway != null
                    ? destEnds.FirstOrDefault(e => e.Name == plan.ArrivalRunway)
                    : null;
                var landingReason = "from the flight plan";
                if (landing == null)
                {
                    landing = RunwayDatabase.PickRunwayForWind(destEnds, s.AmbientWindDirection, s.AmbientWindVelocity);
                    if (landing == null) return NoUsableRunway(destEnds[0].AirportIcao);
                    landingReason = $"by wind ({s.AmbientWindDirection:F0}° at {s.AmbientWindVelocity:F0} kt)";
                }

                // Never plan a landing on a runway shorter than the profile's MinLandingRunwayFt (helicopters
                // excepted): pick by wind among the runways that are long enough, or refuse when there are none.
                var minLandingFt = AircraftProfile.Current?.MinLandingRunwayFt ?? 0;
                // A plan's own runway is held to the length rule as well, so a too-short runway
                // named in the plan is replaced. Helicopters are exempt.
                if (minLandingFt > 0 && AircraftProfile.Current?.Helicopter == null && landing.LengthFt < minLandingFt)
                {
                    var okRwys = destEnds.Where(e => e.LengthFt >= minLandingFt).ToList();
                    var asked = okRwys.Count > 0 ? RunwayDatabase.PickRunwayForWind(okRwys, s.AmbientWindDirection, s.AmbientWindVelocity) : null;
                    // When no runway is long enough, planning stops, and the message quotes the
                    // longest runway for comparison.
                    if (asked == null)
                        return $"{landing.AirportIcao}'s runways are too short for the {AircraftProfile.Current.Name}: the longest is {destEnds.Max(e => e.LengthFt):N0} ft, "
                             + $"and it needs {minLandingFt:N0} ft to land. Fly to another airport.";
                    notes.Add($"{landing.AirportIcao} RWY {landing.Name} is {landing.LengthFt:N0} ft, too short to land on (needs {minLandingFt:N0} ft): landing on RWY {asked.Name} instead.");
                    landing = asked;
                    landingReason = "the longest runway that's long enough";
                }

                // A profile with a tailwind limit and automatic procedures wants a runway with an ILS or RNAV
                // approach: when the chosen one has none, take the long-enough runway that has one, best wind
                // first. A plan's own runway or procedures, helipads, the spot and the field aren't touched.
                var tp = AircraftProfile.Current;
                if (tp != null && tp.ApproachTailwindKt > 0 && tp.AutoProcedures && tp.Helicopter == null
                    && plan?.ArrivalRunway == null && plan?.ApproachType == null && plan?.Arrival == null
                    && plan?.CustomRoute != true && destIcao != WaterSpotIcao
                    && destIcao != FieldHomeIcao && Departure != null && !ApproachProcedures(landing))
                {
                    // The approach-runway search needs at least the larger of the hard minimum and
                    // the profile's preferred landing length, so it can never undo the
                    // short-runway step above.
                    var want = Math.Max(minLandingFt, tp.LandingRunwayFt);
                    // ApproachTailwind is ordered highest first; judging by the note text, a
                    // positive value is headwind, so the best headwind comes first. Ties go to the
                    // longer runway, and the first candidate with a published approach wins.
                    var with = destEnds.Where(e => e.LengthFt >= want).OrderByDescending(ApproachTailwind)
                        .ThenByDescending(e => e.LengthFt).FirstOrDefault(ApproachProcedures);
                    if (with != null)
                    {
                        notes.Add(landing.AirportIcao + " RWY " + landing.Name + " has no ILS or RNAV approach: landing on RWY " + with.Name + " ("
                            + (ApproachTailwind(with) < 0 ? $"{-ApproachTailwind(with):F0} kt tailwind" : $"{ApproachTailwind(with):F0} kt headwind") + "), which has one.");
                        landing = with;
                        landingReason = "the runway with an approach";
                    }
                }

                // A helicopter flies direct at a set height to a final point on the landing line, then down to
                // the spot, pad or runway.
                var heli = AircraftProfile.Current?.Helicopter;
                if (heli != null)
                {
                    if (landing.IsHelipad)
                    {
                        // Turn the pad's landing line toward the wind when there is a real wind.
                        var now = Sim.Latest;
                        var fromSpot = GeoMath.InitialBearingDeg(now.PlaneLatitude, now.PlaneLongitude,
                            landing.ThresholdLat, landing.ThresholdLon);
                        var wkt = now.AmbientWindVelocity;
                        var into = now.AmbientWindDirection;
                        var face = fromSpot;
                        if (wkt >= 10)
                        {
                            // Below 10 kt the pad's landing line stays on the bearing from the
                            // aircraft to the pad. From 10 to 20 kt it may turn up to 60 degrees
                            // toward the wind, and at 20 kt or more only 30. For example, a
                            // bearing of 090 with a 12 kt wind from 180 turns by 60 to face 150.
                            var maxTurn = wkt < 20 ? 60.0 : 30.0;
                            var error = GeoMath.AngleDiffDeg(into, fromSpot);
                            face = GeoMath.NormalizeDeg(into + GeoMath.Clamp(error, -maxTurn, maxTurn));
                        }
                        // Without this copy the changed heading would be written into the shared
                        // runway entry and carried into every later plan.
                        landing = landing.MemberwiseCloneCopy();   // don't save this edit into the loaded nav data
                        landing.HeadingTrue = face;
                    }
                    // The cruise height is taken above the higher of the two ends, so a hop from
                    // low ground up to a raised pad still clears both. A pad uses PadCruiseAglFt
                    // only when it is set above zero, and falls back to FlyAglFt otherwise.
                    var tgtAlt = Math.Max(Departure.ElevationFt, landing.ElevationFt) + (landing.IsHelipad && heli.PadCruiseAglFt > 0 ? heli.PadCruiseAglFt : heli.FlyAglFt);
                    // Nautical miles are turned into feet at 6076 ft per nm, and the same factor
                    // turns them back below, so both directions stay consistent.
                    var totalFt = GeoMath.DistanceNm(Sim.Latest.PlaneLatitude, Sim.Latest.PlaneLongitude,
                        landing.ThresholdLat, landing.ThresholdLon) * 6076;
                    var hopKt = HoverTest.ShortHopKt(heli, totalFt);
                    var landDist = HoverTest.FinalFtFor(heli, totalFt, hopKt) / 6076.0;
                    // The FINAL point lies landDist nm behind the threshold, on the reciprocal of
                    // the landing heading.
                    (double Lat, double Lon) pt = GeoMath.Destination(landing.ThresholdLat, landing.ThresholdLon,
                        GeoMath.NormalizeDeg(landing.HeadingTrue + 180), landDist);
                    var heliWps = new List<Waypoint>
                    {
                        new Waypoint("FINAL", pt.Lat, pt.Lon, tgtAlt, hopKt),
                        new Waypoint(landing.IsHelipad ? "PAD" : WaterSpotIcao, landing.ThresholdLat,
                            landing.ThresholdLon, landing.ElevationFt, 0)
                    };
                    notes.Add($"Helicopter: direct to {(landing.AirportIcao == WaterSpotIcao ? "the spot" : landing.AirportIcao + (landing.IsHelipad ? " helipad " : " RWY ") + landing.Name)} at {hopKt:F0} kt, "
                              + $"{tgtAlt - Math.Max(Departure.ElevationFt, landing.ElevationFt):F0} ft up, final on {landing.HeadingTrue:F0}.");
                    CheckFuel(totalFt / 6076.0, hopKt, tgtAlt, notes);
                    SetPlan(landing, heliWps, notes);
                    return null;
                }

                // A plan's own fixes.
                var plannedFixes = plan?.Fixes ?? new List<Fix>();
                // Give a fix without coordinates its position from the nav database.
                if (plannedFixes.Any(f => f.NeedsLookup))
                {
                    var unnamed = NavDatabase.ResolveFixes(plannedFixes, Log);
                    if (unnamed.Count > 0)
                        notes.Add("Couldn't find " + string.Join(", ", unnamed) + " in the nav database -- skipped.");
                    // Fixes that the nav database could not place are dropped, so every later
                    // builder only ever sees fixes with coordinates.
                    plannedFixes = plannedFixes.Where(f => !f.NeedsLookup).ToList();
                }

                // A custom route can set its own cruise altitude; otherwise choose one for the route
                // (at least 2000 ft above the spot when flying to it).
                var l = new List<string>();                 // terrain-planner / cruise notes go here
                double cruise;
                // A custom route's own cruise altitude is used as it stands. Any other plan goes
                // through ChooseCruiseAltitude, where the plan's altitude, or the spot's elevation
                // plus 2000 ft, is passed in as the request.
                if (plan?.CustomRoute != true || !plan.CruiseAltFt.HasValue)
                    cruise = FlightPlanBuilder.ChooseCruiseAltitude(Departure, landing, plannedFixes,
                        plan?.CruiseAltFt
                        ?? (destIcao == WaterSpotIcao ? (double?)(landing.ElevationFt + 2000) : null),
                        l, plan?.ConnectTheDots == true);
                else cruise = plan.CruiseAltFt.Value;

                // A profile that refuses to plan above its ceiling refuses a trip whose cruise is higher.
                var prof0 = AircraftProfile.Current;
                // The ceiling is the profile's cruise altitude when it is set, otherwise its
                // practical ceiling. A value of 0 means no limit applies.
                double ceiling = prof0 == null ? 0 : (prof0.CruiseAltitudeFt > 0 ? prof0.CruiseAltitudeFt : prof0.PracticalCeilingFt);
                if (prof0 != null && prof0.RefuseAboveCeiling && ceiling > 0 && cruise > ceiling)
                    return $"{Departure.AirportIcao} → {destIcao} needs a cruise of {cruise:F0} ft to clear the ground near the route, "
                         + $"above what the {prof0.Name} can reach ({ceiling:F0} ft). Pick another trip.";

                List<Waypoint> wps = null;
                // SimBrief sends no approach, so let the nav database suggest one.
                if (plan?.Source?.StartsWith("SimBrief") == true)
                {
                    var pick = NavDatabase.ChooseDefaultApproach(plan, destIcao, landing.Name);
                    if (pick != null) notes.Add(pick);
                }
                // The arrival procedure: the plan's own, else one from the arrival combo when the profile flies
                // procedures; the combo's first entry is the visual circuit.
                string arr = plan?.Arrival, arrTrans = plan?.ArrivalTransition, appKind = plan?.ApproachType, appRwy = plan?.ApproachRunway;
                ArrivalOptionLabels = Array.Empty<string>();
                if (appKind == null && arr == null && destIcao != WaterSpotIcao && destIcao != FieldHomeIcao
                    && plan?.CustomRoute != true && AircraftProfile.Current?.AutoProcedures == true)
                {
                    var arrivalList = NavDatabase.ArrivalOptions(destIcao, landing.Name,
                        Departure.ThresholdLat, Departure.ThresholdLon, landing.ThresholdLat, landing.ThresholdLon, Log);
                    var arrKey = destIcao + " " + landing.Name;
                    // The default arrival is picked again only when the airport and runway pair
                    // changes. On a re-plan for the same pair, the pilot's own combo choice is
                    // left alone.
                    if (arrKey != _arrivalPickKey) {
                        _arrivalPickKey = arrKey;
                        var ilsIdx = arrivalList.FindIndex(o => o.Star == null && o.ApproachType == "ILS");
                        var useProc = AircraftProfile.Current.ProceduresForJobs && destIcao == _jobArrivalIcao;
                        // Combo index 0 is the visual circuit, so arrivalList[i] appears at index
                        // i + 1. The default is the first listed procedure, or the first ILS with
                        // no STAR, or the circuit.
                        ArrivalPick = (AircraftProfile.Current.ProceduresByDefault || useProc) && arrivalList.Count > 0 ? 1
                            : (AircraftProfile.Current.IlsByDefault && ilsIdx >= 0 ? ilsIdx + 1 : 0);
                    }
                    if (arrivalList.Count > 0)
                        ArrivalOptionLabels = new[] { "Visual circuit" }.Concat(arrivalList.Select(o => o.Label)).ToList();
                    // When the destination or landing runway changes, the combo gets shorter or
                    // longer. A pick left over from the old list would point past the end, so it
                    // drops back to the visual circuit at index 0.
                    if (ArrivalPick >= ArrivalOptionLabels.Count) ArrivalPick = 0;   // the airport (and so its combo) changed
                    var usePick = ArrivalPick >= 1 && ArrivalPick <= arrivalList.Count ? arrivalList[ArrivalPick - 1] : null;
                    if (arrivalList.Count == 0)
                        notes.Add("No ILS or RNAV approach to " + destIcao + " " + landing.Name + " in the nav database -- a visual circuit.");
                    else if (usePick == null)
                        notes.Add($"Visual circuit -- or pick an arrival above ({arrivalList.Count - 1} STAR{(arrivalList.Count - 1 == 1 ? "" : "s")} and the {arrivalList[0].ApproachType} {landing.Name}).");
                    else
                    {
                        arr = usePick.Star; arrTrans = usePick.Transition; appKind = usePick.ApproachType; appRwy = landing.Name;
                        notes.Add(usePick.Star != null
                            ? $"Arrival chosen: {usePick.Star}{(usePick.Transition != null ? " via " + usePick.Transition : "")} ({usePick.DetourNm:F0} nm out of the way), then the {usePick.ApproachType} {landing.Name}."
                            : "No STAR on the way in -- straight to the " + usePick.ApproachType + " " + landing.Name + ".");
                    }
                }
                string refusal = null;          // why a steep procedure was turned down, for a later refusal

                if (appKind != null)
                {
                    var arrFix = arr != null ? NavDatabase.GetArrival(destIcao, arr, arrTrans, landing.Name, Log) : null;
                    var appFixes = NavDatabase.GetApproach(destIcao, appKind, appRwy ?? landing.Name, Log);
                    if (arr != null && arrFix == null)
                        notes.Add("Arrival " + arr + " not found in the nav database -- flying direct to the approach.");
                    if (appFixes == null || appFixes.Count == 0)
                        notes.Add("Approach " + appKind + " " + appRwy + " not found in the nav database -- using a visual pattern entry instead.");
                    else
                    {
                        var procNotes = new List<string>();
                        wps = FlightPlanBuilder.BuildProcedureRoute(Departure, landing, cruise,
                            plannedFixes, arrFix, appFixes, procNotes);
                        if (plannedFixes.Count > 0)
                            notes.Add("Waypoints: " + string.Join(" ", plannedFixes.Select(f => f.Name)) + ".");
                        if (arrFix != null)
                            notes.Add($"Arrival {arr}{(arrTrans != null ? " via " + arrTrans : "")}: "
                                  + string.Join(" ", arrFix.Select(f => f.ToString())) + ".");
                        notes.Add($"Approach {appKind} {appRwy ?? landing.Name}: "
                                  + string.Join(" ", appFixes.Select(f => f.ToString())) + ".");
                        notes.AddRange(procNotes);
                        if (wps.FirstOrDefault(w => w.Name == "TOD") != null)
                            notes.Add($"Descends from the top of descent on a continuous path to {wps.First(w => w.Role == "APPROACH").TargetAltitudeMsl:F0} ft at the start of the approach.");

                        // A procedure that descends too steeply from its last approach fix to the runway is a
                        // circling approach, not a straight-in: a profile that refuses steep approaches plans the
                        // visual circuit instead.
                        var lastAppFix = wps.LastOrDefault(w => w.Role == "APPROACH");
                        var appFixM = lastAppFix == null ? 0
                            : GeoMath.DistanceNm(lastAppFix.Lat, lastAppFix.Lon, landing.ThresholdLat, landing.ThresholdLon);
                        // Steepness is the height above the runway per nm from the last approach
                        // fix. For example, 1500 ft over 3 nm is 500 ft/nm. Fixes within 0.1 nm
                        // are skipped so the ratio cannot blow up near zero distance.
                        if (AircraftProfile.Current?.RefuseSteepApproaches == true && lastAppFix != null && appFixM > 0.1
                            && (lastAppFix.TargetAltitudeMsl - landing.ElevationFt) / appFixM > MaxStraightInFtPerNm)
                        {
                            refusal = $"The {appKind} {appRwy ?? landing.Name}'s last fix is {lastAppFix.TargetAltitudeMsl - landing.ElevationFt:F0} ft above the runway"
                                     + $" only {appFixM:F1} nm out -- too steep to land straight in (a circling approach).";
                            notes.Add(refusal + " Planning the visual circuit instead.");
                            // Setting wps to null is what lets the spot, circuit-terrain and
                            // plain-route steps below take over. The refusal text is kept so a
                            // later refusal can quote it.
                            wps = null;
                        }
                    }
                }

                // The spot gets a straight-in final 3 nm out on the landing line.
                if (wps == null && destIcao == WaterSpotIcao)
                {
                    notes.Add("Straight in to the spot: a final 3 nm out on the landing line, then down a 3.5 deg glidepath to the water.");
                    wps = FlightPlanBuilder.BuildStraightInRoute(Departure, landing, cruise, plannedFixes, l, 3);
                }

                // A profile that checks its circuit against the terrain: when the landing runway's circuit doesn't
                // clear the ground, land on a runway whose circuit does; failing that, a straight-in visual final
                // that clears the ground (StraightInVisual); failing that, refuse the airport.
                if (wps == null && AircraftProfile.Current?.CircuitTerrainCheck == true)
                {
                    var circuitProblem = FlightPlanBuilder.CircuitTerrainProblem(landing);
                    if (circuitProblem != null)
                    {
                        // An alternate must have a circuit that clears the ground. Among those,
                        // candidates are ranked by AutomationDistanceM and then by length, and the
                        // first one that passes the terrain check is used.
                        var alt = destEnds.Where(CircuitAlternate)
                            .OrderByDescending(AutomationDistanceM).ThenByDescending(e => e.LengthFt)
                            .FirstOrDefault(e => FlightPlanBuilder.CircuitTerrainProblem(e) == null);
                        RunwayInfo alongFinal = null; string finalProblem = null;
                        if (alt == null && AircraftProfile.Current?.StraightInVisual == true)
                        {
                            // The landing runway first, then the other candidates.
                            foreach (var a in new[] { landing }.Concat(destEnds.Where(StraightInCandidate)
                                .OrderByDescending(AutomationDistanceM)))
                            {
                                var p = FlightPlanBuilder.StraightInProblem(a);     // null if this runway's final is cleared
                                if (p == null) { alongFinal = a; break; }
                                if (a == landing) finalProblem = p;                 // the landing runway's final -- for the refusal
                            }
                        }
                        if (alongFinal != null)
                        {
                            notes.Add($"No safe circuit at {destIcao} (the {landing.Name} circuit's {circuitProblem}): a straight-in visual final to {alongFinal.Name} instead --"
                                      + $" {5:F0} nm at 3.5 deg, the ground under it clear. A go-around climbs in a racetrack over the airport.");
                            landing = alongFinal;
                            landingReason = "for a straight-in final clear of the ground";
                            wps = FlightPlanBuilder.BuildStraightInRoute(Departure, landing, cruise, plannedFixes, l, 5);
                        }
                        else if (alt == null)
                        {
                            // No runway with a circuit or a final clear of the ground.
                            _circuitRefusedIcao = destIcao;
                            return $"No safe visual circuit at {destIcao}: the {landing.Name} circuit's {circuitProblem}, and no other runway's circuit clears the ground."
                                       + (refusal != null ? " " + refusal : "")
                                       + (finalProblem != null ? " A " + finalProblem + "." : "")
                                       + " Pick another airport.";
                        }
                        else
                        {
                            notes.Add($"Circuit at {destIcao} {landing.Name}: its {circuitProblem} -- landing on {alt.Name} instead.");
                            landing = alt;
                            landingReason = $"for a circuit clear of the ground (wind {s.AmbientWindDirection:F0}° at {s.AmbientWindVelocity:F0} kt)";
                        }
                    }
                }

                if (wps == null)
                    wps = FlightPlanBuilder.BuildRoute(Departure, landing, cruise, plannedFixes, l,
                        plan?.ConnectTheDots == true);

                if (plan?.CustomRoute == true)
                {
                    notes.Add($"{(IsFieldStrip(Departure) ? "The field" : Departure.AirportIcao + " " + Departure.Name)} → "
                              + $"{(IsFieldStrip(landing) ? "the field" : destIcao + " " + landing.Name)}, {RouteLengthNm(Departure, wps):F1} nm.");
                    if (!IsFieldStrip(landing)) notes.Add($"Landing runway {landing.Name} chosen {landingReason}.");
                }
                else
                {
                    notes.Add($"{Departure.AirportIcao} {Departure.Name} → {destIcao} {landing.Name}, "
                              + $"{RouteLengthNm(Departure, wps):F1} nm, cruise {cruise:F0} ft MSL.");
                    notes.Add($"Landing runway {landing.Name} chosen {landingReason}.");
                }
                notes.AddRange(l);
                if (AircraftProfile.Current != null)
                    CheckFuel(RouteLengthNm(Departure, wps), AircraftProfile.Current.CruiseIas, cruise, notes);
                SetPlan(landing, wps, notes);

                // The runway has an ILS or RNAV approach in the sim's nav data.
                bool ApproachProcedures(RunwayInfo e) =>
                    new[] { "ILS", "RNAV" }.Any(t => NavDatabase.GetApproach(e.AirportIcao, t, e.Name, _ => { }) is { Count: > 0 });
                // The wind along the runway in kt: positive is headwind, negative tailwind.
                double ApproachTailwind(RunwayInfo e) =>
                    s.AmbientWindVelocity * Math.Cos((s.AmbientWindDirection - e.HeadingTrue) * Math.PI / 180);
                // Ranks the other runways as the airborne plan does: most headwind first.
                double AutomationDistanceM(RunwayInfo e) => ApproachTailwind(e);
                // Another runway, long enough, whose circuit lands with no more than 10 kt of tailwind.
                bool CircuitAlternate(RunwayInfo e) => StraightInCandidate(e) && ApproachTailwind(e) >= -10;
                // Another runway, long enough to land on.
                bool StraightInCandidate(RunwayInfo e) => e != landing && !e.IsHelipad && e.LengthFt >= minLandingFt;
            }
            catch (PlanFailed pf)
            {
                return pf.Message;
            }
            catch (TerrainRefused refused)
            {
                // Only an arrival refusal marks the airport. A refusal for a departure leaves
                // _circuitRefusedIcao as it was.
                if (refused.Arrival) _circuitRefusedIcao = refused.Airport;   // an arrival only -- never a departure
                Log(refused.Message);
                return refused.Message;
            }
            catch (Exception ex)
            {
                Log("Planning failed: " + ex);
                return "Planning failed: " + ex.Message;
            }
            // Reached only after SetPlan on the full route, because every refusal returns earlier.
            return null;
        }

        /// <summary>Whether the aircraft is airborne: off the ground and more than 300 ft above it.</summary>
        public bool IsAirborne => Sim.Latest.SimOnGround == 0 && Sim.Latest.RadioHeight > 300;
    }
}
