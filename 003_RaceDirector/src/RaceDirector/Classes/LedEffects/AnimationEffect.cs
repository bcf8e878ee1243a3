using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using static RaceDirector.Hardware.Miscellaneous.MLD;

namespace RaceDirector.Classes.LedEffects
{
    /// <summary>
    /// Built-in animations for the 25x6 LED matrix. While the effect is active every update renders a
    /// full frame; Mixed plays the styles one after another.
    ///
    /// Animations that take a colour use <see cref="AnimationColor"/>; the others keep their own
    /// fixed colours.
    /// </summary>
    public class AnimationEffect : LedEffect
    {
        private const int GridWidth = 25;
        private const int GridHeight = 6;
        private const int TotalLeds = GridWidth * GridHeight;
        public const double MinSpeed = 0.25, MaxSpeed = 3.0;

        // Flags: a diagonal brightness wave scrolls over the flag.
        private const double FlagScrollSpeed = 6;
        private const double FlagDimDepth = 0.55;  // how far the wave dims the flag (0=not at all, 1=to off)
        private const double FlagWavelength = 10;  // LEDs per diagonal stripe

        [JsonProperty, JsonConverter(typeof(StringEnumConverter))] private AnimationStyle _style = AnimationStyle.StartupLoop;
        [JsonProperty, JsonConverter(typeof(StringEnumConverter))] private AnimationActiveWhen _activeWhen = AnimationActiveWhen.NotDriving;
        [JsonProperty] private Color _color = Color.FromRgb(0, 160, 255);
        [JsonProperty] private double _speed = 1.0;
        [JsonProperty] private string _text = "ALNONOR";
        [JsonProperty] private bool _includeTextInMixed;

        private const double TextScrollSpeed = 10;

        // After more than this long without a frame, the effect is treated as freshly switched on, so
        // the next frame starts it from the beginning rather than picking up mid-animation.
        private const double RejoinGapSeconds = 0.5;

        private static readonly Stopwatch SharedClock = Stopwatch.StartNew();
        private static readonly object EpochLock = new object();
        private static double _lastActiveAt = double.MinValue;
        private static double _sharedEpoch;

        /// <summary>
        /// Forgets when an animation last ran: its next frame starts a fresh cycle, as after switching
        /// it on. Used when restarting the effects so a mirrored pair lines up in sync.
        /// </summary>
        internal static void ResetSharedClock()
        {
            lock (EpochLock) _lastActiveAt = double.MinValue;
        }

        private readonly Color[] _frame = new Color[TotalLeds];
        private Random _rng = new Random(0);

        /// <summary>
        /// True until the next Update has reseeded the epoch and ResetAnimation has run. Set whenever
        /// the animation changes or is switched back on, so the first frame of either starts a fresh
        /// cycle. Without it, switching an effect of the same style back on could show whatever frame
        /// the previous run happened to stop at.
        /// </summary>
        private bool _restartPending = true;

        private bool _wasActive;
        private double _lastUpdateAt = double.MinValue;

        /// <summary>Last logged active state per instance, so presence telemetry logs only the edge.</summary>
        private bool? _diagActive;
        private bool _freshStart;
        private double _epoch;
        private int _seed;

        /// <summary>
        /// The animation position in seconds, advanced by each render and never moved backwards.
        /// </summary>
        private double _clockT;

        /// <summary>Animation time within the current style.</summary>
        private double _t;

        /// <summary>When the current style started, on <see cref="_clockT"/>.</summary>
        private double _styleStart;

        private int _mixIndex;
        private double _segmentLength;

        // Simulation steps are counted against the animation clock; after a long stall at most two
        // seconds are caught up.
        private long _simSteps;

        // ----- Startup loop -----
        // A bar with a fading tail running around the perimeter.
        private static readonly int[] Perimeter = BuildPerimeter();

        // ----- Race start -----
        private double _raceCycleStart, _raceLightsOutAt;

        // ----- Rev lights -----
        private static readonly Color Black = Color.FromRgb(0, 0, 0);
        private static readonly Color White = Color.FromRgb(255, 255, 255);
        private static readonly Color RevGreen = Color.FromRgb(0, 255, 0);
        private static readonly Color RevYellow = Color.FromRgb(255, 190, 0);
        private static readonly Color RevRed = Color.FromRgb(255, 0, 0);
        private static readonly Color LimiterBlue = Color.FromRgb(0, 80, 255);

        // ----- Scanner -----
        private readonly double[] _level = new double[TotalLeds];

        // ----- Matrix rain -----
        private readonly double[] _dropY = new double[GridWidth];
        private readonly double[] _dropSpeed = new double[GridWidth];
        private readonly double[] _dropWait = new double[GridWidth];

        private static readonly Color FlagYellow = Color.FromRgb(255, 190, 0);

        // ----- Pac-man / Ghost -----
        private static readonly Color PacYellow = Color.FromRgb(255, 220, 0);
        private static readonly Color GhostRed = Color.FromRgb(255, 0, 0);
        private static readonly Color GhostRedEyes = Color.FromRgb(255, 255, 255);
        private static readonly Color GhostBlue = Color.FromRgb(30, 50, 255);
        private static readonly Color GhostBlueFace = Color.FromRgb(255, 200, 170);
        private static readonly Color DotColor = Color.FromRgb(255, 170, 120);

        // Pac-man facing right, from mouth wide open to closed; 'O' is the eye.
        private static readonly string[][] PacFramesRight =
        {
            new[] { ".XXXX.", "XXOX..", "XXX...", "XXX...", "XXXX..", ".XXXX." },
            new[] { ".XXXX.", "XXOXXX", "XXXX..", "XXXX..", "XXXXXX", ".XXXX." },
            new[] { ".XXXX.", "XXOXXX", "XXXXXX", "XXXXXX", "XXXXXX", ".XXXX." }
        };

        private static readonly string[][] PacFramesLeft = Array.ConvertAll(PacFramesRight, Mirror);
        private static readonly int[] PacChomp = { 0, 1, 2, 1 };

        // Two phases as feet swap between trailing legs and flat.
        private static readonly string[][] GhostFrames =
        {
            new[] { ".XXXX.", "XXXXXX", "XEXXEX", "XXXXXX", "XXXXXX", "X.XX.X" },
            new[] { ".XXXX.", "XXXXXX", "XEXXEX", "XXXXXX", "XXXXXX", ".XX.XX" }
        };

        private const int SpriteW = 6;
        private const int ChaseGap = 2;
        private const int CrossDistance = GridWidth + SpriteW;                      // fully off one end to off the other
        private const int ChaseDistance = GridWidth + SpriteW + ChaseGap + SpriteW; // ghost and pac-man both fully across
        // Act 1: pac-man crosses eating the dots; act 2: the red ghost crosses; act 3: pac-man chases the blue ghost back.
        internal const double PacAct1Start = PacPause,
            PacAct2Start = PacAct1Start + CrossDistance / PacSpeed + PacGap,
            PacAct3Start = PacAct2Start + CrossDistance / PacSpeed + PacGap,
            PacCycle = PacAct3Start + ChaseDistance / PacSpeed;
        private const double PacSpeed = 1.8 * 5;
        private const double PacPause = 0.6, PacGap = 0.4;

        // ----- Twinkle -----
        private readonly double[] _heat = new double[TotalLeds];
        private readonly double[] _display = new double[TotalLeds];
        private const double SimHz = 60;

        // ----- Ripple -----
        private readonly System.Collections.Generic.List<(double cx, double cy, double t0)> _ripples =
            new System.Collections.Generic.List<(double, double, double)>();
        private double _nextRippleAt;

        // ----- Lap timer demo: a running lap time, the delta, then the next lap starting from zero. -----
        internal const double LapDemoRun = 5, LapDemoDelta = 3, LapDemoLength = LapDemoRun + LapDemoDelta + LapDemoRun;
        internal const double LapDemoStartTime = 83.14, LapDemoDeltaValue = -1.24;

        // ----- Frame rate -----
        private double _fpsWindowStart;
        private double _fpsMin = double.MaxValue;
        private double _fpsMax;
        private double _lastFrameAt;
        private int _fpsFrames;

        private const double Gamma = 2.2;

        public override string EffectName => "Animation";

        [JsonIgnore]
        public override bool SupportsDevicePreview => true;

        /// <summary>
        /// When the animation runs, depending on whether a sim is running and the driver is in the car.
        /// </summary>
        [JsonIgnore]
        public AnimationActiveWhen ActiveWhen
        {
            get => _activeWhen;
            set => SetField(ref _activeWhen, value);
        }

        [JsonIgnore]
        public AnimationStyle Style
        {
            get => _style;
            set
            {
                if (_style == value) return;
                _style = value;
                ResetAnimation();
                _restartPending = _freshStart = true;
                OnPropertyChanged(nameof(Style));
                OnPropertyChanged(nameof(UsesColor));
                OnPropertyChanged(nameof(IsMixed));
                OnPropertyChanged(nameof(ShowsText));
            }
        }

        [JsonIgnore]
        public string Text
        {
            get => _text ?? string.Empty;
            set
            {
                value = value ?? string.Empty;
                if (value.Length > 100)
                    value = value.Substring(0, 100);
                if (!SetField(ref _text, value)) return;
                OnPropertyChanged(nameof(UnsupportedCharacters));
                OnPropertyChanged(nameof(HasUnsupportedCharacters));
            }
        }

        [JsonIgnore]
        public bool IncludeTextInMixed
        {
            get => _includeTextInMixed;
            set
            {
                if (!SetField(ref _includeTextInMixed, value)) return;
                OnPropertyChanged(nameof(ShowsText));
            }
        }

        [JsonIgnore]
        public bool IsMixed => _style == AnimationStyle.Mixed;

        [JsonIgnore]
        public bool ShowsText => _style == AnimationStyle.Text
            || (_style == AnimationStyle.Mixed && _includeTextInMixed);

        [JsonIgnore]
        public string UnsupportedCharacters => MldText.Unsupported(Text);

        [JsonIgnore]
        public bool HasUnsupportedCharacters => UnsupportedCharacters.Length > 0;

        [JsonIgnore]
        public Color AnimationColor
        {
            get => _color;
            set
            {
                if (_color == value) return;
                _color = value;
                for (int i = 0; i < TargetColours.Count; i++)
                    TargetColours[i] = new System.Collections.Generic.KeyValuePair<int, Color>(TargetColours[i].Key, value);
                OnPropertyChanged(nameof(AnimationColor));
            }
        }

        [JsonIgnore]
        public double Speed
        {
            get => Math.Max(MinSpeed, Math.Min(MaxSpeed, _speed));
            set
            {
                if (SetField(ref _speed, Math.Max(MinSpeed, Math.Min(MaxSpeed, value)))) _restartPending = _freshStart = true;
            }
        }

        [JsonIgnore]
        public bool UsesColor => _style == AnimationStyle.StartupLoop
                                 || _style == AnimationStyle.Scanner
                                 || _style == AnimationStyle.MatrixRain
                                 || _style == AnimationStyle.Twinkle
                                 || _style == AnimationStyle.Ripple
                                 || _style == AnimationStyle.Clock
                                 || _style == AnimationStyle.Text
                                 || _style == AnimationStyle.LapTimer
                                 || _style == AnimationStyle.Mixed;

        [JsonIgnore]
        internal AnimationStyle CurrentStyle => _style == AnimationStyle.Mixed && _mixIndex >= 0
            ? _mixOrder[_mixIndex] : _style;

        private AnimationStyle[] MixedOrder() => _includeTextInMixed && MldText.HasVisibleText(Text)
            ? MixedOrderWithText
            : MixedOrderWithoutText;

        public AnimationEffect()
        {
            Binding = "alwaysOn";
            TargetColours = new ObservableCollection<System.Collections.Generic.KeyValuePair<int, Color>>();
            for (int i = 0; i < TotalLeds; i++)
                TargetColours.Add(new System.Collections.Generic.KeyValuePair<int, Color>(i, _color));
            ResetAnimation();
        }

        /// <summary>
        /// Whether <see cref="ActiveWhen"/> allows the animation right now. Checked on every frame.
        /// </summary>
        public bool IsActiveNow() => IsActive(_activeWhen);

        public static bool IsActive(AnimationActiveWhen activeWhen)
        {
            switch (activeWhen)
            {
                case AnimationActiveWhen.Always: return true;
                case AnimationActiveWhen.PreviewOnly: return false;
            }
            var presence = SimPresence.Current;
            switch (activeWhen)
            {
                case AnimationActiveWhen.NoSim: return presence == SimPresenceState.NoSim;
                case AnimationActiveWhen.NotInCar: return presence == SimPresenceState.NotInCar;
                case AnimationActiveWhen.NotDriving: return presence != SimPresenceState.InCar;
                default: return false;
            }
        }

        public override ObservableCollection<System.Collections.Generic.KeyValuePair<int, Color>> Update()
        {
            bool active = Previewing || IsActiveNow();
            if (active != _diagActive)
            {
                _diagActive = active;
                Logging.Info($"[SIMPRES-ANIM] {DateTime.Now:HH:mm:ss.fff} '{Name}' active={active} activeWhen={_activeWhen} " +
                    $"style={_style} enabled={Enabled} previewing={Previewing} presence={SimPresence.Current}");
            }
            if (!active)
            {
                _wasActive = false;
                return new ObservableCollection<System.Collections.Generic.KeyValuePair<int, Color>>();
            }

            double now = SharedClock.Elapsed.TotalSeconds;
            lock (EpochLock)
            {
                // Start the next cycle when this option turns on while no other frame has kept the epoch alive.
                if (!_wasActive || _restartPending || now - _lastUpdateAt > RejoinGapSeconds)
                {
                    bool rejoin = _wasActive && now - _lastUpdateAt <= RejoinGapSeconds;
                    if (_freshStart && rejoin || now - _lastActiveAt > RejoinGapSeconds) _sharedEpoch = now;
                    _epoch = _sharedEpoch;
                    _seed = (int)(_epoch * 1000);
                    ResetAnimation();
                    _wasActive = true;
                    _restartPending = _freshStart = false;
                }
                _lastActiveAt = now;
                _lastUpdateAt = now;
            }
            LogFrameRate(now);
            return RenderAt((now - _epoch) * Speed);
        }

        private void LogFrameRate(double now)
        {
            double dt = now - _lastFrameAt;
            _lastFrameAt = now;

            if (_fpsFrames == 0) { _fpsWindowStart = now; }   // the first gap spans an animation start, not a frame
            else
            {
                _fpsMin = Math.Min(_fpsMin, dt);
                _fpsMax = Math.Max(_fpsMax, dt);
            }
            _fpsFrames++;

            double elapsed = now - _fpsWindowStart;
            if (elapsed < 5) return;

            _fpsFrames = 0;
            _fpsMin = double.MaxValue;
            _fpsMax = 0;
        }

        /// <summary>Equivalent to a frame arriving <paramref name="elapsedSeconds"/> later, for shots.</summary>
        internal ObservableCollection<System.Collections.Generic.KeyValuePair<int, Color>> RenderFrame(double elapsedSeconds)
            => RenderAt(_clockT + elapsedSeconds * Speed);

        /// <summary>
        /// Renders the animation at an absolute point on the clock, the same way every frame does. A
        /// render must extend on from the frame before it rather than recomputing from the epoch: every
        /// style keeps state and consumes randoms as it runs, so recomputing would replay different
        /// randoms each time and the animation would visibly restart. A gap in the render calls (put on
        /// pause, or hung) just means the next one fast-forwards across the missed time.
        /// </summary>
        internal ObservableCollection<System.Collections.Generic.KeyValuePair<int, Color>> RenderAt(double clockT)
        {
            double dt = Math.Max(0, clockT - _clockT);
            _clockT = Math.Max(_clockT, clockT);

            for (int i = 0; i < TotalLeds; i++) _frame[i] = Black;

            if (_style == AnimationStyle.Mixed) AdvanceMixedSegment();
            _t = _clockT - _styleStart;
            RenderStyle(CurrentStyle, dt);
            if (_style == AnimationStyle.Mixed)
            {
                // A triangular fade over PacGap at both ends lets consecutive animations blend into each other.
                double blend = Math.Min(1, Math.Min(_t / PacGap, (_segmentLength - _t) / PacGap));
                if (blend < 1)
                {
                    for (int i = 0; i < TotalLeds; i++)
                        _frame[i] = Scale(_frame[i], blend);
                }
            }

            var result = new ObservableCollection<System.Collections.Generic.KeyValuePair<int, Color>>();
            for (int i = 0; i < TotalLeds; i++)
                result.Add(new System.Collections.Generic.KeyValuePair<int, Color>(i, _frame[i]));
            return result;
        }

        private void ResetAnimation()
        {
            _clockT = 0;
            _styleStart = 0;
            _mixIndex = -1;
            _segmentLength = 0;
            ResetStyleState();
        }

        private void ResetStyleState()
        {
            _t = 0;
            _simSteps = 0;
            _rng = new Random(_seed * CrossDistance + _mixIndex + 1);

            Array.Clear(_level, 0, _level.Length);
            Array.Clear(_heat, 0, _heat.Length);
            Array.Clear(_display, 0, _display.Length);

            for (int x = 0; x < GridWidth; x++)
            {
                _dropY[x] = -_rng.NextDouble() * GridHeight;
                _dropSpeed[x] = 4 + _rng.NextDouble() * 6;
                _dropWait[x] = 0;
            }

            _ripples.Clear();
            _nextRippleAt = 0;
            StartRaceCycle(0);
        }

        /// <summary>
        /// Advances the mixed rotation as far as the clock requires: a step that lands further ahead
        /// catches up a segment at a time, starting each animation in full.
        /// </summary>
        private void AdvanceMixedSegment()
        {
            const int MaxSteps = 10000; // far more styles than the order can contain; guards against a 0 length
            if (_mixIndex < 0)
            {
                _mixIndex = 0;
                _styleStart = 0;
                _mixOrder = MixedOrder();
                ResetStyleState();
                _segmentLength = SegmentLength(_mixOrder[_mixIndex]);
            }

            for (int step = 0; step < MaxSteps && _clockT - _styleStart >= _segmentLength; step++)
            {
                _styleStart += _segmentLength;
                _mixIndex = (_mixIndex + 1) % _mixOrder.Length;
                if (_mixIndex == 0) _mixOrder = MixedOrder(); // a fresh cycle picks up a change to the text option
                ResetStyleState();
                _segmentLength = SegmentLength(_mixOrder[_mixIndex]);
            }
        }

        // ----- Mixed mode: every style in turn -----
        private AnimationStyle[] _mixOrder = MixedOrderWithoutText;
        private static readonly AnimationStyle[] MixedOrderWithText = Array.FindAll(
            (AnimationStyle[])Enum.GetValues(typeof(AnimationStyle)), st => st != AnimationStyle.Mixed);
        private static readonly AnimationStyle[] MixedOrderWithoutText = Array.FindAll(
            MixedOrderWithText, st => st != AnimationStyle.Text);

        private double SegmentLength(AnimationStyle style)
        {
            switch (style)
            {
                case AnimationStyle.StartupLoop: return 6;
                case AnimationStyle.RaceStart: return _raceLightsOutAt + 2.2;
                case AnimationStyle.RevDemo: return RevDemoLength();
                case AnimationStyle.Pacman: return PacCycle;
                case AnimationStyle.Text: return TextPassLength();
                case AnimationStyle.LapTimer: return LapDemoLength * Speed;
                default: return 8; // rainbow + the continuous styles
            }
        }

        private void RenderStyle(AnimationStyle style, double dt)
        {
            switch (style)
            {
                case AnimationStyle.StartupLoop: RenderStartupLoop(); break;
                case AnimationStyle.RaceStart: RenderRaceStart(); break;
                case AnimationStyle.RevDemo: RenderRevDemo(); break;
                case AnimationStyle.Scanner: RenderScanner(dt); break;
                case AnimationStyle.Rainbow: RenderRainbow(); break;
                case AnimationStyle.MatrixRain: RenderMatrixRain(dt); break;
                case AnimationStyle.Fire: RenderFire(dt); break;
                case AnimationStyle.Twinkle: RenderTwinkle(dt); break;
                case AnimationStyle.Ripple: RenderRipple(); break;
                case AnimationStyle.Clock: RenderClock(); break;
                case AnimationStyle.YellowFlag: RenderFlag(checkered: false); break;
                case AnimationStyle.CheckeredFlag: RenderFlag(checkered: true); break;
                case AnimationStyle.Pacman: RenderPacman(); break;
                case AnimationStyle.Text: RenderText(); break;
                case AnimationStyle.LapTimer: RenderLapTimer(); break;
            }
        }

        /// <summary>Ordered path around the perimeter, starting at the top-left corner and going right.</summary>
        private static int[] BuildPerimeter()
        {
            var p = new System.Collections.Generic.List<int>();
            for (int c = 0; c < GridWidth; c++) p.Add(0 * GridWidth + c);               // top, left to right
            for (int r = 1; r < GridHeight; r++) p.Add(r * GridWidth + (GridWidth - 1)); // right side, down
            for (int c = GridWidth - 2; c >= 0; c--) p.Add(5 * GridWidth + c);          // bottom, right to left
            for (int r = GridHeight - 2; r >= 1; r--) p.Add(r * GridWidth);             // left side, up
            return p.ToArray();
        }

        private void RenderStartupLoop()
        {
            int n = Perimeter.Length;
            const double TailLength = 18, DrawSpeed = 20.0; // lit LEDs, then LEDs advanced per second
            double pos = (_t * DrawSpeed) % n;

            for (int i = 0; i < n; i++)
            {
                double ahead = ((pos - i) % n + n) % n;
                if (ahead > n - 1) ahead -= n;
                if (ahead >= TailLength) continue;

                double level = ahead < 0 ? 1.0 + ahead : 1.0 - ahead / TailLength;
                Color c = Scale(_color, level);
                // A bright core over the leading LEDs, which the exaggerated gamma curve would lose.
                double core = 1 - Math.Abs(ahead);
                if (core > 0) c = Lerp(c, White, core * 0.6 * level);
                _frame[Perimeter[i]] = c;
            }
        }

        private void StartRaceCycle(double start)
        {
            _raceCycleStart = start;
            _raceLightsOutAt = 4.6 + _rng.NextDouble() * 2.4;
        }

        private void RenderRaceStart()
        {
            double dt = _t - _raceCycleStart;
            // Move on a whole cycle at a time until the current one is reached; each cycle has its
            // own random lights-out time.
            const int MaxCycles = 10000; // guards against an unbounded loop
            for (int i = 0; i < MaxCycles && dt > _raceLightsOutAt + 2.2; i++)
            {
                StartRaceCycle(_raceCycleStart + _raceLightsOutAt + 2.2);
                dt = _t - _raceCycleStart;
            }

            if (dt < _raceLightsOutAt)
            {
                int lit = Math.Min(5, (int)dt + 1);
                for (int bar = 0; bar < 5; bar++)
                {
                    var on = bar < lit ? RevRed : Color.FromRgb(GridWidth, 0, 0);
                    for (int col = bar * 5 + 1; col <= bar * 5 + 3; col++)
                        for (int row = 1; row <= 4; row++)
                            Set(col, row, on);
                }
            }
            else if (dt >= _raceLightsOutAt + 0.2 && dt < _raceLightsOutAt + 1.2)
            {
                FillAll(Scale(RevGreen, 1 - (dt - _raceLightsOutAt - 0.2)));
            }
        }

        private void RenderRevDemo()
        {
            double rpm = RevDemoRpm(out bool onLimiter);
            if (onLimiter)
            {
                if ((int)(_t * 20) % 2 == 0) FillAll(LimiterBlue);
            }
            else
            {
                double lit = rpm * 25; // lit columns across the full width
                for (int x = 0; x < GridWidth && x < lit; x++)
                {
                    var c = x < 13 ? RevGreen : (x < 20 ? RevYellow : RevRed);
                    FillColumn(x, Scale(c, Math.Min(1, lit - x)));
                }
            }
        }

        private double RevDemoRpm(out bool onLimiter)
        {
            double t = _t % RevDemoLength();
            onLimiter = false;
            for (int gear = 0; gear < RevDemoGears; gear++)
            {
                double duration = GearDuration(gear);
                if (t < duration)
                    return 0.35 + 0.65 * Math.Pow(t / duration, 1.4);
                t -= duration;
                if (t < RevDemoLimiter) { onLimiter = true; return 1; }
                t -= RevDemoLimiter;
            }
            return t < 1.5 ? 1 - t / 1.5 : 0;
        }

        private const int RevDemoGears = 5;
        private const double RevDemoLimiter = 0.25;

        /// <summary>How long a gear runs to limiter, lengthening up the gears.</summary>
        private static double GearDuration(int gear) => 1.3 + gear * 0.15;

        private static double RevDemoLength()
        {
            double length = 2.5;
            for (int gear = 0; gear < RevDemoGears; gear++) length += GearDuration(gear) + RevDemoLimiter;
            return length;
        }

        private void RenderScanner(double dt)
        {
            double u = (_t * 1.1) % 2;
            double head = (u < 1 ? u : 2 - u) * (GridWidth - 1);

            double decay = Math.Exp(-dt * 7.0);
            for (int x = 0; x < GridWidth; x++)
            {
                _level[x] = Math.Max(_level[x] * decay, Math.Max(0, 1 - Math.Abs(x - head)));
                for (int y = 0; y < GridHeight; y++)
                {
                    double band = (y == 0 || y == GridHeight - 1) ? 0.75 : 1.0;
                    Set(x, y, Scale(_color, _level[x] * band));
                }
            }
        }

        private void RenderFlag(bool checkered)
        {
            // A yellow flag or black and white squares. A diagonal wave scrolls across and dims the
            // flag rather than blanking it, so no lit LED goes out.
            double scroll = _t * FlagScrollSpeed;
            double k = (2 * Math.PI) / FlagWavelength;
            for (int row = 0; row < GridHeight; row++)
                for (int col = 0; col < GridWidth; col++)
                {
                    Color baseColor = checkered ? ((col + row) % 2 == 0 ? White : Black) : FlagYellow;
                    // Brightness swings between 1 - FlagDimDepth and full.
                    double phase = (col + row - scroll) * k;
                    double level = (1 - FlagDimDepth) + FlagDimDepth / 2 * (1 + Math.Cos(phase));
                    Set(col, row, Color.FromRgb(
                        (byte)(baseColor.R * level), (byte)(baseColor.G * level), (byte)(baseColor.B * level)));
                }
        }

        private void RenderRainbow()
        {
            // Hue runs across the width and slightly down the rows, scrolling over time.
            for (int row = 0; row < GridHeight; row++)
                for (int col = 0; col < GridWidth; col++)
                    Set(col, row, Hsv(col / (double)GridWidth * 0.8 + row * 0.04 - _t * 0.25, 1, 1));
        }

        /// <summary>
        /// Simulation steps that have fallen due since the last frame, counted against the simulated
        /// clock rather than the passage of real time.
        /// </summary>
        private int StepsDue(double hz)
        {
            long due = (long)(_t * hz);
            long backlog = due - _simSteps;
            if (backlog > (long)(hz * 2))
            {
                // Play at most two seconds of a long stall so the animation resumes rather than visibly racing.
                _simSteps = due - (long)(hz * 2);
            }
            int steps = (int)Math.Max(0, due - _simSteps);
            _simSteps = Math.Max(_simSteps, due);
            return steps;
        }

        private void RenderMatrixRain(double dt)
        {
            const double Tail = 3.5, Step = 1.0 / 60;

            int steps = StepsDue(60.0);
            for (; steps > 0; steps--) MatrixStep(Step, Tail);
            for (int x = 0; x < GridWidth; x++)
            {
                if (_dropWait[x] > 0) continue;
                for (int y = 0; y < GridHeight; y++)
                {
                    double behind = _dropY[x] - y;
                    if (behind < -1 || behind >= Tail) continue;

                    double level = behind < 0 ? 1.0 + behind : 1.0 - behind / Tail;
                    Color c = Scale(_color, level);
                    double core = 1 - Math.Abs(behind); // bright head pixel
                    if (core > 0) c = Lerp(c, White, core * 0.7 * level);
                    Set(x, y, c);
                }
            }
        }

        private void MatrixStep(double step, double tail)
        {
            for (int x = 0; x < GridWidth; x++)
            {
                if (_dropWait[x] > 0) { _dropWait[x] -= step; continue; }
                _dropY[x] += _dropSpeed[x] * step;
                if (_dropY[x] - tail > GridHeight) // fully off the bottom
                {
                    _dropWait[x] = _rng.NextDouble() * 1.2;
                    _dropY[x] = -1;
                    _dropSpeed[x] = 4 + _rng.NextDouble() * 6;
                }
            }
        }

        private void RenderFire(double dt)
        {
            const double StepHz = 40.0;
            double blend = 1 - Math.Exp(-0.45);

            int steps = StepsDue(StepHz);
            for (; steps > 0; steps--)
            {
                FireStep();
                for (int i = 0; i < TotalLeds; i++) _display[i] += (_heat[i] - _display[i]) * blend;
            }
            for (int i = 0; i < TotalLeds; i++) _frame[i] = HeatColor(_display[i]);
        }

        private void FireStep()
        {
            for (int i = 0; i < TotalLeds; i++) _heat[i] = Math.Max(0, _heat[i] - _rng.NextDouble() * 0.12);

            // Each cell picks up heat from the three below it and cools a little, so heat travels up.
            for (int y = 0; y < GridHeight - 1; y++)
                for (int x = 0; x < GridWidth; x++)
                {
                    int below = (y + 1) * GridWidth, here = y * GridWidth + x;
                    double left = _heat[below + Math.Max(0, x - 1)];
                    double right = _heat[below + Math.Min(GridWidth - 1, x + 1)];
                    _heat[here] = (_heat[below + x] * 2 + left + right) / 4.15;
                }

            // New heat enters at random along the bottom row.
            int last = (GridHeight - 1) * GridWidth;
            for (int x = 0; x < GridWidth; x++)
                if (_rng.NextDouble() < 0.5) _heat[last + x] = Math.Max(_heat[last + x], 0.6 + _rng.NextDouble() * 0.4);
        }

        private static Color HeatColor(double h)
        {
            h = Clamp01(h);
            if (h < 0.33) return Color.FromRgb((byte)(h / 0.33 * 255), 0, 0);
            if (h < 0.66) return Color.FromRgb(255, (byte)((h - 0.33) / 0.33 * 170), 0);
            var x = (h - 0.66) / 0.34;
            return Color.FromRgb(255, (byte)(170 + x * 85), (byte)(x * 120));
        }

        private void RenderTwinkle(double dt)
        {
            const double StepHz = 60.0, Decay = 3.0/*/s*/, Rise = 25.0/*/s*/;
            const double Step = 1.0 / StepHz;
            double decay = Math.Exp(-Step * Decay), blend = 1 - Math.Exp(-Step * Rise);

            int steps = StepsDue(StepHz);
            for (; steps > 0; steps--)
            {
                // Exponential decay between twinkles, so they fade rather than being dimmed in steps.
                for (int i = 0; i < TotalLeds; i++) _level[i] *= decay;
                if (_rng.NextDouble() < 25 * Step) _level[_rng.Next(TotalLeds)] = 1;
                for (int i = 0; i < TotalLeds; i++) _display[i] += (_level[i] - _display[i]) * blend;
            }

            var dim = Scale(_color, 0.22);
            for (int i = 0; i < TotalLeds; i++)
            {
                double v = _display[i];
                // A bright core over the top of a twinkle, which the exaggerated gamma curve would lose.
                var c = Scale(_color, v);
                if (v > 0.85) c = Lerp(c, White, (v - 0.85) / 0.15 * 0.6);
                _frame[i] = Max(c, dim);
            }
        }

        private void RenderRipple()
        {
            const double Speed = 9.0, Lifetime = 2.2;
            for (int n = 0; n < 10000 && _t >= _nextRippleAt; n++)
            {
                _ripples.Add((_rng.NextDouble() * (GridWidth - 1), _rng.NextDouble() * (GridHeight - 1), _nextRippleAt));
                _nextRippleAt += 1.1;
            }
            _ripples.RemoveAll(rp => _t - rp.t0 > Lifetime);

            foreach (var rp in _ripples)
            {
                double r = (_t - rp.t0) * Speed, fade = 1 - (_t - rp.t0) / Lifetime;
                for (int y = 0; y < GridHeight; y++)
                    for (int x = 0; x < GridWidth; x++)
                    {
                        double d = Math.Sqrt((x - rp.cx) * (x - rp.cx) + (y - rp.cy) * (y - rp.cy));
                        double ring = 1 - Math.Abs(d - r) / 1.4;
                        if (ring <= 0) continue;
                        int i = y * GridWidth + x;
                        _frame[i] = Max(_frame[i], Scale(_color, ring * fade));
                    }
            }
        }

        private void RenderClock()
        {
            // Four digits at fixed columns, with a colon between the pairs that blinks at 1 Hz.
            var now = DateTime.Now;
            string time = now.ToString("HHmm", CultureInfo.InvariantCulture);
            int[] columns = { 0, 6, 14, 20 };
            for (int i = 0; i < 4; i++) DrawGlyph(time[i], columns[i], _color);
            if (now.Millisecond < 500) { Set(12, 1, _color); Set(12, 4, _color); }
        }

        private void DrawGlyph(char ch, int x, Color color)
        {
            if (!PixelFont.TryGetValue(ch, out var rows)) return;
            for (int r = 0; r < GridHeight && r < rows.Length; r++)
                for (int c = 0; c < 5; c++)
                    if ((rows[r] & (1 << (4 - c))) != 0) Set(x + c, r, color);
        }

        private static string[] Mirror(string[] rows) => Array.ConvertAll(rows, r =>
        {
            var chars = r.ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        });

        private void RenderPacman()
        {
            double t = _t % PacCycle;
            int chomp = PacChomp[(int)(_t * 12) % PacChomp.Length];
            var ghost = GhostFrames[(int)(_t * 6) % GhostFrames.Length];

            if (t < PacAct2Start)
            {
                // Waits off the left end until PacAct1Start, then crosses eating the dots ahead of him.
                int x = t < PacAct1Start
                    ? -SpriteW
                    : -SpriteW + (int)Math.Floor((t - PacAct1Start) * PacSpeed);
                for (int c = 1; c < GridWidth; c += 3)
                    if (x + 3 < c) // dots not yet eaten, on the middle two rows
                    {
                        Set(c, 2, DotColor);
                        Set(c, 3, DotColor);
                    }
                DrawPac(PacFramesRight[chomp], x);
            }
            else if (t < PacAct3Start)
            {
                int x = -SpriteW + (int)Math.Floor((t - PacAct2Start) * PacSpeed);
                DrawSprite(ghost, x, ch => ch == 'E' ? GhostRedEyes : GhostRed);
            }
            else
            {
                int x = GridWidth - (int)Math.Floor((t - PacAct3Start) * PacSpeed);
                DrawSprite(ghost, x, ch => ch == 'E' ? GhostBlueFace : GhostBlue);
                DrawPac(PacFramesLeft[chomp], x + SpriteW + ChaseGap);
            }
        }

        private void DrawPac(string[] rows, int x) =>
            DrawSprite(rows, x, ch => ch == 'O' ? Black : PacYellow);

        private void DrawSprite(string[] rows, int x, Func<char, Color> colorOf)
        {
            for (int r = 0; r < rows.Length && r < GridHeight; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    if (rows[r][c] != '.') Set(x + c, r, colorOf(rows[r][c]));
        }

        private void RenderText()
        {
            string text = Text;
            int width = MldText.PixelWidth(text);
            MldText.Draw(_frame, text, MldText.ScrollX(_t * 10, width), _color);
        }

        /// <summary>
        /// How long the text takes to scroll across the board once.
        /// </summary>
        private double TextPassLength() => (MldText.PixelWidth(Text) + GridWidth) / TextScrollSpeed;

        // Lap timer demo: counts LapDemoRun from LapDemoStartTime, shows the delta LapDemoDeltaValue for
        // LapDemoDelta, then counts the next lap from zero.
        private static readonly Color DeltaGreen = Color.FromRgb(0, 255, 0);

        private void RenderLapTimer()
        {
            double u = (_t / Speed) % LapDemoLength;
            string s;
            Color color = _color;
            if (u < LapDemoRun) s = LapTimerText.FormatTime(LapDemoStartTime + u);
            else if (u < LapDemoRun + LapDemoDelta)
            {
                s = LapTimerText.Format(new LapTimerDisplay(LapTimerDisplayKind.Delta, LapDemoDeltaValue));
                color = DeltaGreen;
            }
            else s = LapTimerText.FormatTime(u - LapDemoRun - LapDemoDelta);
            var on = LapTimerEffect.Layout(s);
            for (int r = 0; r < 6; r++)
                for (int c = 0; c < GridWidth; c++)
                    if (on[r, c]) Set(c, r, color);
        }
        private void Set(int col, int row, Color c)
        {
            if (col < 0 || col >= GridWidth || row < 0 || row >= GridHeight) return;
            _frame[row * GridWidth + col] = c;
        }

        private void FillColumn(int col, Color c)
        {
            for (int row = 0; row < GridHeight; row++) Set(col, row, c);
        }

        private void FillAll(Color c)
        {
            for (int i = 0; i < TotalLeds; i++) _frame[i] = c;
        }

        private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);

        private static Color Scale(Color c, double f)
        {
            f = Math.Pow(Clamp01(f), Gamma);
            return Color.FromRgb((byte)(c.R * f), (byte)(c.G * f), (byte)(c.B * f));
        }

        private static Color Lerp(Color a, Color b, double f)
        {
            f = Clamp01(f);
            return Color.FromRgb((byte)(a.R + (b.R - a.R) * f), (byte)(a.G + (b.G - a.G) * f), (byte)(a.B + (b.B - a.B) * f));
        }

        private static Color Max(Color a, Color b) =>
            Color.FromRgb(Math.Max(a.R, b.R), Math.Max(a.G, b.G), Math.Max(a.B, b.B));

        private static Color Hsv(double h, double s, double v)
        {
            h = ((h % 1) + 1) % 1 * 6;
            int i = (int)h;
            double f = h - i, p = v * (1 - s), q = v * (1 - s * f), w = v * (1 - s * (1 - f));
            double r, g, b;
            switch (i)
            {
                case 0: r = v; g = w; b = p; break;
                case 1: r = q; g = v; b = p; break;
                case 2: r = p; g = v; b = w; break;
                case 3: r = p; g = q; b = v; break;
                case 4: r = w; g = p; b = v; break;
                default: r = v; g = p; b = q; break;
            }
            return Color.FromRgb((byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
        }
    }
}
