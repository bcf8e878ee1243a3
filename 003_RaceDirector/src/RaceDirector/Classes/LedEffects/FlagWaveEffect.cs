namespace RaceDirector.Classes.LedEffects;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;
using Newtonsoft.Json;

/// <summary>
/// A 25x6 grid scrolling-flag effect for the LED-grid device.
///
/// The TargetColours output is emitted in row-major index order.  A cosine
/// brightness wave scrolls diagonally across the grid; ReverseDirection
/// inverts the scroll sign.
///
/// Color model: the flag has two colour slots, FlagColor (_flagColor) and
/// SecondColor (_secondColor).  By default the flag is a solid colour —
/// only FlagColor is used.  Turning on Checkered paints a checkerboard of
/// both colours and seeds them with white/black.  The Dim Depth control
/// still works orthogonally on whichever layout is active.
///
/// The effect only emits colours while previewing, while its
/// <see cref="Binding"/> contains 'alwaysOn', or while the binding
/// expression evaluates to true.
///
/// Property setters (FlagColor/SecondColor/Checkered) refresh TargetColours
/// inline so the per-LED colour follows the current palette.
/// </summary>
public class FlagWaveEffect : LedEffect
{
    private const int GridWidth = 25;
    private const int GridHeight = 6;
    private const int TotalLeds = 150;
    private const double DefaultDimDepth = 0.25;
    private const double CheckeredDimDepth = 0.4;

    [JsonProperty]
    private bool _reverseDirection;
    // Checkered → white/black two-colour layout, with _dimDepth bumped to
    // CheckeredDimDepth unless the operator had overridden it.
    [JsonProperty]
    private bool _checkered;
    [JsonProperty]
    private bool _invertPattern;
    public const double MinInvertSpeed = 0.5;
    // MaxInvertSpeed = 10 phases/second (one full phase flip every ~100 ms).
    // Floor of 0.5 phases/second keeps the flip perceptible without strobing.
    public const double MaxInvertSpeed = 10.0;

    private double _scrollOffset;
    // Tracks the checker invert phase separately from the scroll offset so the
    // speed knob can run a slow scroll while still flipping the checker
    // periodically.  The phase wraps modulo 2 so the float doesn't grow
    // unbounded over a session.
    private double _invertPhase;
    private DateTime _lastUpdateTime;
    // Tracks last-logged visibility state so the shown-gate diag logs one
    // line per state flip.
    private bool? _diagShown;
    public const double MinWavelength = 1.0;
    public const double MaxWavelength = 10.0;

    public override string EffectName => "Flag";

    [JsonIgnore]
    public override bool SupportsDevicePreview => true;

    [JsonProperty]
    private Color _flagColor = Color.FromRgb(255, 0, 0);

    // Scroll speed in LEDs per second.  Clamped to [0, 10] by the
    // ScrollSpeed setter.
    [JsonProperty]
    private double _scrollSpeed = 2.0;

    // Depth of the per-LED brightness dimming.  0 = no dimming at all (a
    // perfectly flat flag), 1.0 = full black at the trough of every LED's
    // brightness wave.  Clamped to [0, 1].
    [JsonProperty]
    private double _dimDepth = 0.25;

    [JsonProperty]
    private double _wavelength = 10.0;

    [JsonProperty]
    private Color _secondColor = Color.FromRgb(0, 0, 0);

    [JsonProperty]
    private double _invertSpeed = 2.0;

    /// <summary>
    /// Primary colour the flag paints with.
    /// </summary>
    public Color FlagColor
    {
        get => _flagColor;
        set
        {
            if (_flagColor == value) return;
            _flagColor = value;
            RefreshTargetColours();
            OnPropertyChanged(nameof(FlagColor));
        }
    }

    /// <summary>
    /// Second flag colour.  Only painted when <see cref="Checkered"/> is on.
    /// </summary>
    [JsonIgnore]
    public Color SecondColor
    {
        get => _secondColor;
        set
        {
            if (_secondColor == value) return;
            _secondColor = value;
            RefreshTargetColours();
            OnPropertyChanged(nameof(SecondColor));
        }
    }

    /// <summary>
    /// When true the flag paints a checkerboard of FlagColor and SecondColor;
    /// turning it on seeds them with white and black.
    /// </summary>
    [JsonIgnore]
    public bool Checkered
    {
        get => _checkered;
        set
        {
            if (_checkered == value) return;
            _checkered = value;
            // Seed the two-colour palette when Checkered flips on.
            if (value)
            {
                _flagColor = Color.FromRgb(255, 255, 255);
                _secondColor = Color.FromRgb(0, 0, 0);
                // Boost dim-depth by default so the checker black squares
                // aren't invisible on low-contrast colour combos.
                if (_dimDepth == DefaultDimDepth) _dimDepth = CheckeredDimDepth;
            }
            RefreshTargetColours();
            OnPropertyChanged(nameof(FlagColor));
            OnPropertyChanged(nameof(SecondColor));
            OnPropertyChanged(nameof(DimDepth));
            OnPropertyChanged(nameof(Checkered));
        }
    }

    /// <summary>
    /// When true, checkered cells alternate per phase — toggling
    /// <see cref="InvertSpeed"/> per second.  Only has an effect when the
    /// flag is in checkered mode.
    /// </summary>
    [JsonIgnore]
    public bool InvertPattern
    {
        get => _invertPattern;
        set => SetField(ref _invertPattern, value);
    }

    /// <summary>
    /// Checkered-pattern invert frequency in phases per second.  Clamped to
    /// [<see cref="MinInvertSpeed"/>, <see cref="MaxInvertSpeed"/>].
    /// </summary>
    [JsonIgnore]
    public double InvertSpeed
    {
        get => ClampInvertSpeed(_invertSpeed);
        set => SetField(ref _invertSpeed, ClampInvertSpeed(value));
    }

    private static double ClampInvertSpeed(double value) =>
        Math.Max(MinInvertSpeed, Math.Min(MaxInvertSpeed, value));

    /// <summary>
    /// LEDs per second the brightness wave slides across the grid.
    /// Clamped to [0, 10].
    /// </summary>
    public double ScrollSpeed
    {
        get => _scrollSpeed;
        set => SetField(ref _scrollSpeed, Math.Max(0, Math.Min(10.0, value)));
    }

    /// <summary>
    /// Dim depth in [0, 1] — how deep the per-LED phase wave dips below
    /// full colour.  0 = flat (no dip, the flag is a plain solid colour);
    /// 1.0 = the colour goes fully dark at the trough.
    /// </summary>
    public double DimDepth
    {
        get => _dimDepth;
        set => SetField(ref _dimDepth, Math.Max(0, Math.Min(1, value)));
    }

    /// <summary>
    /// How many LEDs each full brightness-wave cycle occupies.  Smaller = the
    /// dim/bright pattern repeats more densely across the grid.
    /// Clamped to [MinWavelength (1), MaxWavelength (10)].
    /// </summary>
    public double Wavelength
    {
        get => ClampWavelength(_wavelength);
        set => SetField(ref _wavelength, ClampWavelength(value));
    }

    private static double ClampWavelength(double value) =>
        Math.Max(MinWavelength, Math.Min(MaxWavelength, value));

    /// <summary>
    /// When true the scroll direction is flipped — same flag colours, but
    /// the wave travels the other way.
    /// </summary>
    public bool ReverseDirection
    {
        get => _reverseDirection;
        set => SetField(ref _reverseDirection, value);
    }

    /// <summary>
    /// Builds an effect with all targets seeded to FlagColor.
    /// Binding is set to 'alwaysOn' so the effect is always shown.
    /// </summary>
    public FlagWaveEffect()
    {
        _lastUpdateTime = DateTime.Now;
        TargetColours = new ObservableCollection<KeyValuePair<int, Color>>();
        for (var i = 0; i < TotalLeds; i++)
        {
            TargetColours.Add(new KeyValuePair<int, Color>(i, _flagColor));
        }

        // The Update() binding guard treats 'alwaysOn' as shown.
        Binding = "alwaysOn";
    }

    /// <summary>
    /// Public accessor for the per-cell base colour in the effective palette.
    /// <paramref name="inverted"/> swaps the two checker colours (only
    /// meaningful in checkered mode).
    /// </summary>
    public Color BaseColorAt(int row, int col, bool inverted = false)
    {
        if (!_checkered) return _flagColor;
        return ((col + row) % 2 == 0) != inverted ? _flagColor : _secondColor;
    }

    private void RefreshTargetColours()
    {
        if (TargetColours == null) return;

        for (var i = 0; i < TargetColours.Count; i++)
        {
            var entry = TargetColours[i];
            TargetColours[i] = new KeyValuePair<int, Color>(
                entry.Key,
                BaseColorAt(entry.Key / GridWidth, entry.Key % GridWidth));
        }
    }

    /// <summary>
    /// Builds an effect with explicit flag/scroll/dim parameters.
    /// </summary>
    public FlagWaveEffect(Color flagColor, double scrollSpeed = 2.0, double dimDepth = 0.25, double wavelength = 10.0)
        : this()
    {
        _flagColor = flagColor;
        _scrollSpeed = scrollSpeed;
        _dimDepth = dimDepth;
        _wavelength = wavelength;
        RefreshTargetColours();
    }

    public override ObservableCollection<KeyValuePair<int, Color>> Update()
    {
        // Visibility gate.  Previewing or a Binding containing 'alwaysOn'
        // means always shown; otherwise the binding must evaluate to true.
        // Returning an empty collection hides the effect.
        var shown = Previewing || Binding.Contains("alwaysOn") || (Expression != null && ((bool)Expression.GetValue()));

        // Log visibility transitions once per state flip.
        if (_diagShown != shown)
        {
            _diagShown = shown;
            Logging.Info($"[SIMPRES-FLAG] {DateTime.Now:HH:mm:ss.fff} '{Name}' shown={shown} binding='{Binding}' checkered={_checkered} enabled={Enabled}");
        }

        if (!shown) return new ObservableCollection<KeyValuePair<int, Color>>();

        var now = DateTime.Now;
        var dtSeconds = (now - _lastUpdateTime).TotalSeconds;
        _lastUpdateTime = now;

        // Advance the scroll offset by ScrollSpeed LED-units per second so the
        // speed knob maps cleanly onto 'how many LEDs the wave moves per
        // second' regardless of frame rate.  The wrap keeps the float from
        // drifting unbounded over a long session.
        _scrollOffset += _scrollSpeed * dtSeconds;
        var wavelength = Wavelength;
        if (_scrollOffset > 1_000_000) _scrollOffset %= wavelength;

        // wavelength = LED-width of one cycle, so multiply by 2π / wavelength.
        var waveNumber = 2.0 * Math.PI / wavelength;

        // Advance the invert phase independently of the scroll offset so the
        // operator can run a slow scroll AND a fast checker flip (or vice
        // versa).  When checkered mode or InvertPattern is off this is a
        // no-op.
        var invertAlt = false;
        if (_checkered && _invertPattern)
        {
            _invertPhase = (_invertPhase + InvertSpeed * dtSeconds) % 2.0;
            invertAlt = _invertPhase >= 1.0;
        }

        // _reverseDirection flips the global scroll sign.
        var signedOffset = _reverseDirection ? _scrollOffset : -_scrollOffset;

        var ledValues = new ObservableCollection<KeyValuePair<int, Color>>();
        for (var row = 0; row < GridHeight; row++)
        {
            for (var col = 0; col < GridWidth; col++)
            {
                var realIdx = row * GridWidth + col;

                // 2D wave phase: position-along-row + position-along-
                // column + scroll, multiplied by the wave number.
                var phase = (col + row + signedOffset) * waveNumber;

                // Map cos from [-1, 1] down to [1 - DimDepth, 1].
                var dim = 1.0 - _dimDepth + _dimDepth * 0.5 * (1.0 + Math.Cos(phase));

                // Checkered mode alternates the base colour by col+row
                // parity (swapped while invertAlt is set); otherwise the
                // whole grid uses _flagColor.
                var baseColor = BaseColorAt(row, col, invertAlt);
                var scaledR = (byte)(baseColor.R * dim);
                var scaledG = (byte)(baseColor.G * dim);
                var scaledB = (byte)(baseColor.B * dim);

                ledValues.Add(new KeyValuePair<int, Color>(
                    realIdx,
                    Color.FromRgb(scaledR, scaledG, scaledB)));
            }
        }

        return ledValues;
    }
}
