using System;

namespace RaceDirector.Classes
{
    // Decides whether the player is actually driving.
    //
    // Pure state logic (time is passed in):
    //
    //   IN CAR  = (RPM > 1 OR speed > 1 km/h) while the telemetry keeps changing
    //   NOT     = no live signal for LeaveCarAfterSeconds while sim data keeps streaming
    //
    // The leave-car timeout absorbs stop dwells (e.g. idling in the pit box).
    internal class SimPresenceDetector
    {
        public const double FrozenAfterSeconds = 2.0;
        public const double LeaveCarAfterSeconds = 4.0;

        // How long the checkered flag must persist before demo mode takes over after
        // the race ended.
        public const double CheckeredToDemoSeconds = 10.0;

        private SimPresenceState _state = SimPresenceState.NoSim;
        private DateTime _lastLive;
        private DateTime _lastChange;
        private bool _hasSample;
        private float _rpm;
        private float _throttle, _steer, _lapTime;
        private double _speed;

        // Checkered-flag race-over latch (flag persistence mandatory, engine-off re-arm).
        private DateTime _checkeredSince;
        private bool _checkeredSeen;
        private bool _raceOver;
        private bool _raceOverReleased;
        private bool _engineOffSinceOver;

        public SimPresenceState State => _state;
        internal bool RaceOver => _raceOver;
        internal bool RaceOverReleased => _raceOverReleased;
        internal double CheckeredForSeconds(DateTime now) =>
            _checkeredSeen ? (now - _checkeredSince).TotalSeconds : 0.0;

        public SimPresenceState Update(
            bool simRunning, float rpm, double speed,
            float throttle, float steeringAngle, float currentLapTime, DateTime now,
            bool checkered = false)
        {
            if (!simRunning)
            {
                _state = SimPresenceState.NoSim;
                _hasSample = false;
                _raceOver = _raceOverReleased = _checkeredSeen = false;
                return _state;
            }

            // Race over (checkered flag persisted past the window, engine not yet
            // restarted): force NotInCar regardless of telemetry, so LEDs serve the
            // demo while the car is parked after the race. Re-evaluated below once the
            // flag drops.
            if (UpdateRaceOver(checkered, rpm, now))
            {
                _state = SimPresenceState.NotInCar;
                return _state;
            }

            bool changed = !_hasSample
                || rpm != _rpm || speed != _speed || throttle != _throttle
                || steeringAngle != _steer || currentLapTime != _lapTime;

            if (changed)
            {
                _lastChange = now;
                _rpm = rpm;
                _speed = speed;
                _throttle = throttle;
                _steer = steeringAngle;
                _lapTime = currentLapTime;
                _hasSample = true;
            }

            bool movement = rpm > 1f || speed > 1.0;
            bool frozen = (now - _lastChange).TotalSeconds
                          < FrozenAfterSeconds;

            if (movement && frozen)
            {
                _lastLive = now;
                _state = SimPresenceState.InCar;
            }
            else if (_state != SimPresenceState.InCar
                     || (now - _lastLive).TotalSeconds
                        >= LeaveCarAfterSeconds)
            {
                _state = SimPresenceState.NotInCar;
            }

            return _state;
        }

        // Checkered latch: persistent flag triggers demo mode; the engine must visibly
        // stop before driving can resume.
        private bool UpdateRaceOver(bool checkered, float rpm, DateTime now)
        {
            if (!checkered)
            {
                _raceOver = _raceOverReleased = _checkeredSeen = false;
                return false;
            }

            if (!_checkeredSeen)
            {
                _checkeredSeen = true;
                _checkeredSince = now;
            }

            // Require the flag to persist first.
            if (!_raceOver && !_raceOverReleased
                && (now - _checkeredSince).TotalSeconds >= CheckeredToDemoSeconds)
            {
                _raceOver = true;
                _engineOffSinceOver = rpm <= 1f;
            }

            if (_raceOver)
            {
                if (rpm <= 1f)
                {
                    _engineOffSinceOver = true;
                }
                else if (_engineOffSinceOver)
                {
                    // Engine was off after the race and is now running again: resume
                    // normal detection until checkered reappears.
                    _raceOver = false;
                    _raceOverReleased = true;
                }
            }

            return _raceOver;
        }
    }

    // Process-wide presence source shared by every LED consumer, so they all agree on
    // the same state.
    //
    // Current is evaluated on every caller's tick, so the detector sees evenly spaced
    // samples regardless of which consumer asks.
    internal static class SimPresence
    {
        private static readonly object Lock = new object();
        private static readonly SimPresenceDetector Detector = new SimPresenceDetector();

        private static string _lastDiag;
        private static DateTime _lastHeartbeat;

        public static SimPresenceState Current
        {
            get
            {
                lock (Lock)
                {
                    var d = SimConnectorManager.SimDataStruct;
                    var state = Detector.Update(
                        SimConnectorManager.IsSimRunning,
                        d.RPM, d.speed, d.throttle, d.steeringWheelAngle,
                        d.currentLapTime, DateTime.Now, d.checkeredActive);

                    // Log state transitions and ~2s heartbeats while the flag (or latch) is
                    // in play: shows checkeredFor accumulating and when demo mode engages.
                    var now = DateTime.Now;
                    string diag = $"state={state} checkered={d.checkeredActive} raceOver={Detector.RaceOver} "
                                + $"released={Detector.RaceOverReleased}";
                    bool heartbeat = (d.checkeredActive || Detector.RaceOver)
                                     && (now - _lastHeartbeat).TotalSeconds >= 2.0;
                    if (diag != _lastDiag || heartbeat)
                    {
                        _lastDiag = diag;
                        _lastHeartbeat = now;
                        Logging.Info(
                            $"[SIMPRES] {now:HH:mm:ss.fff} {diag} " +
                            $"checkeredFor={Detector.CheckeredForSeconds(now):F1}s " +
                            $"sim={SimConnectorManager.IsSimRunning} simName={d.runningSim} " +
                            $"rpm={d.RPM:F0} speed={d.speed:F1} " +
                            $"throttle={d.throttle:F2} steer={d.steeringWheelAngle:F2} lapTime={d.currentLapTime:F2}");
                    }

                    return state;
                }
            }
        }
    }
}
