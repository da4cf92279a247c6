/*
 * Builds per-bar cumulative volume delta split into four trade-size buckets and draws them as
 * lines or histograms in a separate panel. After a recalculation the indicator finds the start of
 * the current session and asks the feed for that session's cumulative trades. While that request
 * is pending, live trades are held in queues. When the response arrives, history trades are binned
 * onto bars by binary search, the queued trades newer than the last history trade are replayed,
 * and then session starts, per-bucket prefix sums and the output series are rebuilt. After that,
 * each live trade changes only the newest bar's delta and prefix and rewrites that bar. All bar
 * arrays and queues are changed under one lock; rendering adds the legend, warning banners,
 * diagnostics and the side-by-side histogram.
 */
namespace VelmeNo;

#region Using Declarations

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing;

using ATAS.Indicators;

using OFT.Attributes;
using OFT.Rendering.Context;
using OFT.Rendering.Settings;
using OFT.Rendering.Tools;

using Color = System.Drawing.Color;

#endregion

/// <summary>
/// Rolling-window CVD split into four configurable trade-size buckets.
/// Each bucket accumulates either over a rolling bar window or since the
/// session reset, using per-bar deltas and a prefix sum per bucket.
/// </summary>
[DisplayName("ZENNETRA Rolling Bucket CVD")]
[Category("Northwind Studio")]
[HelpLink("https://hub.northwind.example/indicators/rolling-bucket-cvd")]
[Description("Rolling-window CVD split into four configurable trade-size buckets.\n\nEach bucket has its own min/max lot filter and accumulates over either a rolling bar window or the session. Buckets may overlap by design (1-1 / 2+ / 10+).\n\nKeep 'Cumulative Trades' ON: it merges same-instant fragments of one large order so sweeps land in the correct size bucket.\n\nDivergence marks bars where the chosen small and big buckets disagree in sign. This is a CONTEXT tool, not a standalone entry signal.\n\nNeeds only your own broker feed — no account or API key. It loads the current session from the feed and accumulates live from there.\n\nby Northwind Studio — discord.gg/northwindstudio")]
public partial class VelmeNo : Indicator
{
    /// <summary>
    /// Shown only in the first line of the diagnostics overlay.
    /// </summary>
    private const string BuildId = "1.3.0";
    /// <summary>
    /// Sizes every per-bucket array; the B1 to B4 properties hard-code indices 0 to 3, so this
    /// value and those properties must change together.
    /// </summary>
    private const int BucketCount = 4;
    /// <summary>
    /// Starting length of every bar-indexed array. EnsureCapacity grows them all together, by at
    /// least doubling.
    /// </summary>
    private const int InitialCapacity = 4096;
    /// <summary>
    /// Problem reports a stalled history request only after this many seconds have passed since it
    /// was sent.
    /// </summary>
    private const int HistoryWaitWarnSeconds = 45;

    private static readonly RenderFont DiagFont = new RenderFont("Arial", 11f);
    private static readonly RenderFont BannerFont = new RenderFont("Arial", 12f);

    /// <summary>
    /// Replaced with a new font whenever LabelFontSize changes; both static fonts stay fixed.
    /// </summary>
    private RenderFont _labelFont = new RenderFont("Arial", 12f);
    /// <summary>
    /// Guards the bar arrays, the prefix sums and the gap queues, which are touched by OnCalculate,
    /// the history response and the live trade callbacks.
    /// </summary>
    private readonly object _locker = new object();

    /// <summary>
    /// Indexed [bucket][bar]: the signed volume (buys positive, sells negative) of the trades in
    /// that bucket's size range that fell on the bar.
    /// </summary>
    private decimal[][] _barDelta = NewJagged(InitialCapacity);
    /// <summary>
    /// Running sum of _barDelta from bar 0 through each bar, per bucket. For deltas 5, -2, 3 this
    /// holds 5, 3, 6.
    /// </summary>
    private decimal[][] _prefix = NewJagged(InitialCapacity);
    /// <summary>
    /// Per-bar state that is cleared on recalculation and resized together with the other bar
    /// arrays.
    /// </summary>
    private sbyte[] _divState = new sbyte[InitialCapacity];
    /// <summary>
    /// For each bar, the index of the first bar of the session that contains it. Session mode reads
    /// its window start from here.
    /// </summary>
    private int[] _sessOf = new int[InitialCapacity];
    /// <summary>
    /// Highest bar whose _sessOf entry is valid; -1 means none, which is how a recalculation
    /// invalidates the map without clearing it.
    /// </summary>
    private int _sessMapUpTo = -1;

    /// <summary>
    /// One output series per bucket. In DataSeries they follow the zero line and come before the
    /// two divergence series.
    /// </summary>
    private readonly ValueDataSeries[] _series = new ValueDataSeries[BucketCount];
    private readonly ValueDataSeries _divUp;
    private readonly ValueDataSeries _divDn;
    private readonly ValueDataSeries _zero;

    /// <summary>
    /// Gate: until history has been merged, OnCalculate writes only the zero line and the live
    /// callbacks queue or drop their trades instead of applying them.
    /// </summary>
    private bool _tradesReceived;
    /// <summary>
    /// True from OnRecalculate until history is merged or given up. Live trades are queued only
    /// while this is set; otherwise they are dropped.
    /// </summary>
    private bool _calculating;
    /// <summary>
    /// First bar of the current session; the history request starts at this bar's time, and full
    /// recomputes and the legend begin here.
    /// </summary>
    private int _historyStartBar;
    private int _lastBar = -1;
    private int _lastAlertBar = -1;

    /// <summary>
    /// Cumulative trades that arrive while history is loading, each tagged with whether it was an
    /// update, to be replayed in arrival order after the merge.
    /// </summary>
    private readonly Queue<(CumulativeTrade Trade, bool IsUpdate)> _gapTrades = new Queue<(CumulativeTrade Trade, bool IsUpdate)>();
    /// <summary>
    /// Plain ticks that arrive while history is loading, used when Cumulative Trades is off.
    /// </summary>
    private readonly Queue<MarketDataArg> _gapTicks = new Queue<MarketDataArg>();

    /// <summary>
    /// Bucket defaults: 1 only, 2 and up, 10 and up, and 50 and up, with the fourth one off. A max
    /// of 0 means no upper cap.
    /// </summary>
    private readonly bool[] _enabled = { true, true, true, false };
    /// <summary>
    /// Lower size limit per bucket; the setters keep it at 1 or more.
    /// </summary>
    private readonly int[] _minLots = { 1, 2, 10, 50 };
    /// <summary>
    /// Upper size limit per bucket; 0 disables the cap.
    /// </summary>
    private readonly int[] _maxLots = { 1, 0, 0, 0 };

    /// <summary>
    /// Line colours, also used to fill the bars in the side-by-side histogram.
    /// </summary>
    private readonly Color[] _colors =
    {
        Color.FromArgb(255, 239, 68, 68),
        Color.FromArgb(255, 232, 255, 0),
        Color.FromArgb(255, 168, 232, 40),
        Color.FromArgb(255, 78, 170, 255)
    };

    /// <summary>
    /// Legend text colours, kept separate from the line colours.
    /// </summary>
    private readonly Color[] _labelColors =
    {
        Color.FromArgb(255, 239, 68, 68),
        Color.FromArgb(255, 232, 255, 0),
        Color.FromArgb(255, 168, 232, 40),
        Color.FromArgb(255, 78, 170, 255)
    };

    private bool _showLabels = true;
    private bool _showAxisValue = true;
    private LabelCorner _labelCorner;
    private int _labelFontSize = 12;
    private bool _labelBackground = true;
    private int _labelOffsetY = 20;
    private bool _showZeroLine = true;

    private CvdWindowMode _mode;
    private int _window = 15;
    /// <summary>
    /// Reset time of day, used only when _useSessionStartTime is on. It is compared after shifting
    /// candle times by the instrument's timezone offset.
    /// </summary>
    private TimeSpan _sessionStart = new TimeSpan(8, 30, 0);
    private bool _useSessionStartTime;
    private bool _cumulativeTrades = true;

    /// <summary>
    /// 1-based bucket numbers; the code subtracts 1 wherever it indexes the arrays.
    /// </summary>
    private int _smallBucket = 1;
    private int _bigBucket = 3;
    private bool _showDivergence = true;
    private DivergenceMarker _markerStyle;
    private CvdVisualStyle _style;
    private CvdHistogramLayout _layout;

    private long _diagTrades;
    private long _diagApplied;
    private long _diagBefore;
    private DateTime _diagFirstTrade;
    private DateTime _diagLastTrade;
    private DateTime _diagFirstCandle;
    private DateTime _diagLastCandle;
    private string _diagState = "waiting for history";

    /// <summary>
    /// Set to 1 when the history request is sent and decremented by each response. The final
    /// rebuild runs only when it reaches 0.
    /// </summary>
    private int _pendingRequests;
    /// <summary>
    /// Start time of the request, used by Problem to decide when the wait is too long.
    /// </summary>
    private DateTime _requestedAtUtc;
    /// <summary>
    /// Non-null once the history request throws; Problem then shows this text first.
    /// </summary>
    private string _feedError;

    /// <summary>
    /// How much the most recent cumulative trade added to each bucket. An update of that trade
    /// subtracts this before adding its new volume.
    /// </summary>
    private readonly decimal[] _lastTradeDelta = new decimal[BucketCount];
    private int _lastTradeBar = -1;
    /// <summary>
    /// Lowest bar that a live or replayed trade has touched, or -1 if none. Problem uses it to tell
    /// an empty session from one that is still filling.
    /// </summary>
    private int _liveFirstBar = -1;
    /// <summary>
    /// Time of the newest history trade. Queued trades at or before this time are skipped on replay
    /// because the history already contains them.
    /// </summary>
    private DateTime _histLastTradeTime = DateTime.MinValue;

    private int _diagSessionsBack;
    private int _diagSessionStarts;
    private int _diagBarsWithData;
    private int _diagEmptyInRange;
    private decimal _diagSeriesLo;
    private decimal _diagSeriesHi;
    private bool _showDiagnostics;

    private bool _useAlerts;
    private string _alertFile = "alert1";

    /// <summary>
    /// Allocates one zeroed bar array per bucket; used for _barDelta and _prefix.
    /// </summary>
    private static decimal[][] NewJagged(int size)
    {
        var jagged = new decimal[BucketCount][];
        for (int b = 0; b < BucketCount; b++)
            jagged[b] = new decimal[size];
        return jagged;
    }

    /// <summary>
    /// Creates the zero line, the four bucket series and the two divergence series. The zero line
    /// replaces DataSeries[0] so that it takes slot 0, and the marker and visual styles are applied
    /// last so the series reflect the current field defaults.
    /// </summary>
    public VelmeNo()
        : base(true)
    {
        _divUp = new ValueDataSeries("DivUp", "Divergence ▲")
        {
            VisualType = VisualMode.Dots,
            Width = 4,
            IsHidden = false,
            Color = Color.FromArgb(255, 168, 232, 40),
            ShowZeroValue = false,
            IgnoredByAlerts = true
        };

        _divDn = new ValueDataSeries("DivDn", "Divergence ▼")
        {
            VisualType = VisualMode.Dots,
            Width = 4,
            IsHidden = false,
            Color = Color.FromArgb(255, 239, 68, 68),
            ShowZeroValue = false,
            IgnoredByAlerts = true
        };

        _zero = new ValueDataSeries("Zero", "Zero")
        {
            VisualType = VisualMode.Line,
            Width = 1,
            IsHidden = true,
            Color = Color.FromArgb(120, 158, 162, 158),
            ShowZeroValue = true,
            ValuesColor = Color.Black,
            IgnoredByAlerts = true
        };

        Panel = "NewPanel";
        DenyToChangePanel = false;
        // With custom drawing on and the Final layout subscribed, OnRender runs after the platform
        // has drawn its own series.
        EnableCustomDrawing = true;
        SubscribeToDrawingEvents(DrawingLayouts.Final);

        for (int b = 0; b < BucketCount; b++)
        {
            _series[b] = new ValueDataSeries($"Bucket{b + 1}", BucketLabel(b))
            {
                VisualType = VisualMode.Line,
                Width = 2,
                Color = _colors[b],
                ValuesColor = Color.Black,
                ShowZeroValue = false
            };
        }

        DataSeries[0] = _zero;
        for (int b = 0; b < BucketCount; b++)
            DataSeries.Add(_series[b]);
        DataSeries.Add(_divUp);
        DataSeries.Add(_divDn);

        ApplyMarkerStyle();
        ApplyVisualStyle();
    }

    /// <summary>
    /// Builds the display name from the size limits. Examples: min 2, max 0 gives "2+"; min 1, max
    /// 0 gives "1+"; min 2, max 5 gives "2-5"; min 1, max 1 gives "1 only".
    /// </summary>
    private string BucketLabel(int i)
    {
        int min = _minLots[i];
        int max = _maxLots[i];

        if (max == 0)
            return min > 1 ? $"{min}+" : "1+";

        if (min != max)
            return $"{min}-{max}";

        return $"{min} only";
    }

    /// <summary>
    /// Sets the visual mode of both divergence series from _markerStyle; Arrow is the only style
    /// that draws the two series differently.
    /// </summary>
    private void ApplyMarkerStyle()
    {
        switch (_markerStyle)
        {
            case DivergenceMarker.Arrow:
                _divUp.VisualType = VisualMode.UpArrow;
                _divDn.VisualType = VisualMode.DownArrow;
                return;
            case DivergenceMarker.Cross:
                _divUp.VisualType = _divDn.VisualType = VisualMode.Cross;
                return;
            case DivergenceMarker.Block:
                _divUp.VisualType = _divDn.VisualType = VisualMode.Block;
                return;
            default:
                _divUp.VisualType = _divDn.VisualType = VisualMode.Dots;
                return;
        }
    }

    /// <summary>
    /// Chooses the drawing mode for all enabled buckets and hides disabled ones. In the
    /// side-by-side histogram the built-in series are hidden because RenderSideBySide draws the
    /// bars itself.
    /// </summary>
    private void ApplyVisualStyle()
    {
        VisualMode mode = _style == CvdVisualStyle.Histogram
            ? (_layout == CvdHistogramLayout.SideBySide ? VisualMode.Hide : VisualMode.Histogram)
            : VisualMode.Line;

        for (int b = 0; b < BucketCount; b++)
            _series[b].VisualType = _enabled[b] ? mode : VisualMode.Hide;
    }

    /// <summary>
    /// Re-applies each series' name and colour after a size limit or colour changes.
    /// </summary>
    private void RefreshLabels()
    {
        for (int b = 0; b < BucketCount; b++)
        {
            _series[b].Name = BucketLabel(b);
            _series[b].Color = _colors[b];
        }
    }

    #region Settings — Window

    /// <summary>
    /// Switching between rolling and session accumulation changes every window start, so the whole
    /// indicator is recalculated.
    /// </summary>
    [Display(GroupName = "1. Window", Name = "Accumulation mode", Order = 10, Description = "Rolling = moving window of N bars. Session = cumulative since the session reset.")]
    public CvdWindowMode Mode
    {
        get => _mode;
        set
        {
            _mode = value;
            RecalculateValues();
        }
    }

    [Display(GroupName = "1. Window", Name = "Rolling window (bars)", Order = 20, Description = "Bars in the moving window. Ignored in Session mode.")]
    [Range(1, 5000)]
    public int Window
    {
        get => _window;
        set
        {
            // Values below 1 are ignored and the previous window is kept.
            if (value < 1)
                return;
            _window = value;
            RecalculateValues();
        }
    }

    [Display(GroupName = "1. Window", Name = "Use custom session reset time", Order = 30, Description = "Off = reset on the chart's own session boundary. On = reset at the time below.")]
    public bool UseSessionStartTime
    {
        get => _useSessionStartTime;
        set
        {
            _useSessionStartTime = value;
            RecalculateValues();
        }
    }

    [Display(GroupName = "1. Window", Name = "Session reset time (exchange tz)", Order = 40, Description = "Session mode reset, e.g. 08:30 for the NQ warmup convention.")]
    public TimeSpan SessionStartTime
    {
        get => _sessionStart;
        set
        {
            _sessionStart = value;
            RecalculateValues();
        }
    }

    /// <summary>
    /// History binning and the choice between the live callbacks both read this flag, so changing
    /// it forces a full recalculation.
    /// </summary>
    [Display(GroupName = "1. Window", Name = "Cumulative Trades", Order = 50, Description = "ON merges same-instant fragments of one order before sizing it. Leave ON — with it OFF a large sweep is scattered across small buckets.")]
    public bool CumulativeTrades
    {
        get => _cumulativeTrades;
        set
        {
            _cumulativeTrades = value;
            RecalculateValues();
        }
    }

    #endregion

    #region Settings — Buckets

    /// <summary>
    /// A disabled bucket accumulates nothing, because the trade appliers check _enabled, so
    /// enabling it needs a recalculation to fill its history.
    /// </summary>
    [Display(GroupName = "3. Bucket 1", Name = "Enabled", Order = 10)]
    public bool B1Enabled
    {
        get => _enabled[0];
        set
        {
            _enabled[0] = value;
            ApplyVisualStyle();
            RecalculateValues();
        }
    }

    [Display(GroupName = "3. Bucket 1", Name = "Min lots", Order = 20)]
    [Range(1, 100000)]
    public int B1Min
    {
        get => _minLots[0];
        set
        {
            // Kept at 1 or more, so a zero-volume trade never matches a bucket.
            _minLots[0] = Math.Max(1, value);
            RefreshLabels();
            RecalculateValues();
        }
    }

    [Display(GroupName = "3. Bucket 1", Name = "Max lots (0 = no cap)", Order = 30)]
    [Range(0, 100000)]
    public int B1Max
    {
        get => _maxLots[0];
        set
        {
            // Negative input becomes 0, which means no cap.
            _maxLots[0] = Math.Max(0, value);
            RefreshLabels();
            RecalculateValues();
        }
    }

    /// <summary>
    /// Colour changes only repaint; the deltas are unaffected.
    /// </summary>
    [Display(GroupName = "3. Bucket 1", Name = "Line color", Order = 40)]
    public Color B1Color
    {
        get => _colors[0];
        set
        {
            _colors[0] = value;
            RefreshLabels();
            RedrawChart();
        }
    }

    [Display(GroupName = "3. Bucket 1", Name = "Legend text color", Order = 50, Description = "Colour of this bucket's name and value in the on-panel label. Independent of the line colour.")]
    public Color B1LabelColor
    {
        get => _labelColors[0];
        set
        {
            _labelColors[0] = value;
            RedrawChart();
        }
    }

    /// <summary>
    /// Stored directly on the series' ValuesColor, so there is no backing field.
    /// </summary>
    [Display(GroupName = "3. Bucket 1", Name = "Axis text color", Order = 60, Description = "Colour of this bucket's value inside its marker on the right-hand axis. The marker's background is the line colour, so white often is not readable on it.")]
    public Color B1AxisColor
    {
        get => _series[0].ValuesColor;
        set
        {
            _series[0].ValuesColor = value;
            RedrawChart();
        }
    }

    [Display(GroupName = "4. Bucket 2", Name = "Enabled", Order = 10)]
    public bool B2Enabled
    {
        get => _enabled[1];
        set
        {
            _enabled[1] = value;
            ApplyVisualStyle();
            RecalculateValues();
        }
    }

    [Display(GroupName = "4. Bucket 2", Name = "Min lots", Order = 20)]
    [Range(1, 100000)]
    public int B2Min
    {
        get => _minLots[1];
        set
        {
            _minLots[1] = Math.Max(1, value);
            RefreshLabels();
            RecalculateValues();
        }
    }

    [Display(GroupName = "4. Bucket 2", Name = "Max lots (0 = no cap)", Order = 30)]
    [Range(0, 100000)]
    public int B2Max
    {
        get => _maxLots[1];
        set
        {
            _maxLots[1] = Math.Max(0, value);
            RefreshLabels();
            RecalculateValues();
        }
    }

    [Display(GroupName = "4. Bucket 2", Name = "Line color", Order = 40)]
    public Color B2Color
    {
        get => _colors[1];
        set
        {
            _colors[1] = value;
            RefreshLabels();
            RedrawChart();
        }
    }

    [Display(GroupName = "4. Bucket 2", Name = "Legend text color", Order = 50, Description = "Colour of this bucket's name and value in the on-panel label. Independent of the line colour.")]
    public Color B2LabelColor
    {
        get => _labelColors[1];
        set
        {
            _labelColors[1] = value;
            RedrawChart();
        }
    }

    [Display(GroupName = "4. Bucket 2", Name = "Axis text color", Order = 60, Description = "Colour of this bucket's value inside its marker on the right-hand axis. The marker's background is the line colour, so white often is not readable on it.")]
    public Color B2AxisColor
    {
        get => _series[1].ValuesColor;
        set
        {
            _series[1].ValuesColor = value;
            RedrawChart();
        }
    }

    [Display(GroupName = "5. Bucket 3", Name = "Enabled", Order = 10)]
    public bool B3Enabled
    {
        get => _enabled[2];
        set
        {
            _enabled[2] = value;
            ApplyVisualStyle();
            RecalculateValues();
        }
    }

    [Display(GroupName = "5. Bucket 3", Name = "Min lots", Order = 20)]
    [Range(1, 100000)]
    public int B3Min
    {
        get => _minLots[2];
        set
        {
            _minLots[2] = Math.Max(1, value);
            RefreshLabels();
            RecalculateValues();
        }
    }

    [Display(GroupName = "5. Bucket 3", Name = "Max lots (0 = no cap)", Order = 30)]
    [Range(0, 100000)]
    public int B3Max
    {
        get => _maxLots[2];
        set
        {
            _maxLots[2] = Math.Max(0, value);
            RefreshLabels();
            RecalculateValues();
        }
    }

    [Display(GroupName = "5. Bucket 3", Name = "Line color", Order = 40)]
    public Color B3Color
    {
        get => _colors[2];
        set
        {
            _colors[2] = value;
            RefreshLabels();
            RedrawChart();
        }
    }

    [Display(GroupName = "5. Bucket 3", Name = "Legend text color", Order = 50, Description = "Colour of this bucket's name and value in the on-panel label. Independent of the line colour.")]
    public Color B3LabelColor
    {
        get => _labelColors[2];
        set
        {
            _labelColors[2] = value;
            RedrawChart();
        }
    }

    [Display(GroupName = "5. Bucket 3", Name = "Axis text color", Order = 60, Description = "Colour of this bucket's value inside its marker on the right-hand axis. The marker's background is the line colour, so white often is not readable on it.")]
    public Color B3AxisColor
    {
        get => _series[2].ValuesColor;
        set
        {
            _series[2].ValuesColor = value;
            RedrawChart();
        }
    }

    [Display(GroupName = "6. Bucket 4", Name = "Enabled", Order = 10)]
    public bool B4Enabled
    {
        get => _enabled[3];
        set
        {
            _enabled[3] = value;
            ApplyVisualStyle();
            RecalculateValues();
        }
    }

    [Display(GroupName = "6. Bucket 4", Name = "Min lots", Order = 20)]
    [Range(1, 100000)]
    public int B4Min
    {
        get => _minLots[3];
        set
        {
            _minLots[3] = Math.Max(1, value);
            RefreshLabels();
            RecalculateValues();
        }
    }

    [Display(GroupName = "6. Bucket 4", Name = "Max lots (0 = no cap)", Order = 30)]
    [Range(0, 100000)]
    public int B4Max
    {
        get => _maxLots[3];
        set
        {
            _maxLots[3] = Math.Max(0, value);
            RefreshLabels();
            RecalculateValues();
        }
    }

    [Display(GroupName = "6. Bucket 4", Name = "Line color", Order = 40)]
    public Color B4Color
    {
        get => _colors[3];
        set
        {
            _colors[3] = value;
            RefreshLabels();
            RedrawChart();
        }
    }

    [Display(GroupName = "6. Bucket 4", Name = "Legend text color", Order = 50, Description = "Colour of this bucket's name and value in the on-panel label. Independent of the line colour.")]
    public Color B4LabelColor
    {
        get => _labelColors[3];
        set
        {
            _labelColors[3] = value;
            RedrawChart();
        }
    }

    [Display(GroupName = "6. Bucket 4", Name = "Axis text color", Order = 60, Description = "Colour of this bucket's value inside its marker on the right-hand axis. The marker's background is the line colour, so white often is not readable on it.")]
    public Color B4AxisColor
    {
        get => _series[3].ValuesColor;
        set
        {
            _series[3].ValuesColor = value;
            RedrawChart();
        }
    }

    #endregion

    #region Settings — Display

    /// <summary>
    /// Style only changes how the data is drawn, so a redraw is enough and no recalculation
    /// happens.
    /// </summary>
    [Display(GroupName = "2. Display", Name = "Visual style", Order = 10, Description = "Line, or a zero-anchored histogram per bucket.")]
    public CvdVisualStyle Style
    {
        get => _style;
        set
        {
            _style = value;
            ApplyVisualStyle();
            RedrawChart();
        }
    }

    [Display(GroupName = "2. Display", Name = "Histogram layout", Order = 20, Description = "Overlaid draws every bucket at the same x (later buckets in front). Side by side splits each bar into one slot per enabled bucket, so nothing is hidden behind anything else.")]
    public CvdHistogramLayout HistLayout
    {
        get => _layout;
        set
        {
            _layout = value;
            ApplyVisualStyle();
            RedrawChart();
        }
    }

    [Display(GroupName = "2. Display", Name = "Show legend", Order = 30, Description = "Print each enabled bucket's name and current value on the panel, in that bucket's label text colour.")]
    public bool ShowLabels
    {
        get => _showLabels;
        set
        {
            _showLabels = value;
            RedrawChart();
        }
    }

    [Display(GroupName = "2. Display", Name = "Legend position", Order = 31, Description = "Which corner the readout sits in. Top left sits below the platform's own caption.")]
    public LabelCorner LabelPosition
    {
        get => _labelCorner;
        set
        {
            _labelCorner = value;
            RedrawChart();
        }
    }

    [Display(GroupName = "2. Display", Name = "Legend clearance from top (px)", Order = 32, Description = "Space left for the platform's own indicator caption above the readout. Raise it if they still overlap on your chart font.")]
    [Range(0, 200)]
    public int LabelOffsetY
    {
        get => _labelOffsetY;
        set
        {
            _labelOffsetY = Math.Clamp(value, 0, 200);
            RedrawChart();
        }
    }

    [Display(GroupName = "2. Display", Name = "Legend text size", Order = 33)]
    [Range(7, 28)]
    public int LabelFontSize
    {
        get => _labelFontSize;
        set
        {
            // Clamped to 7 to 28, and the legend font is rebuilt so the next render measures with
            // the new size.
            _labelFontSize = Math.Clamp(value, 7, 28);
            _labelFont = new RenderFont("Arial", _labelFontSize);
            RedrawChart();
        }
    }

    [Display(GroupName = "2. Display", Name = "Legend backing panel", Order = 34, Description = "Draw a dark panel behind the readout so it stays legible over the lines.")]
    public bool LabelBackground
    {
        get => _labelBackground;
        set
        {
            _labelBackground = value;
            RedrawChart();
        }
    }

    [Display(GroupName = "2. Display", Name = "Show zero line", Order = 40)]
    public bool ShowZeroLine
    {
        get => _showZeroLine;
        set
        {
            _showZeroLine = value;
            // Visibility is controlled through VisualType rather than IsHidden.
            _zero.VisualType = value ? VisualMode.Line : VisualMode.Hide;
            RedrawChart();
        }
    }

    [Display(GroupName = "2. Display", Name = "Zero line color", Order = 41)]
    public Color ZeroLineColor
    {
        get => _zero.Color;
        set
        {
            _zero.Color = value;
            RedrawChart();
        }
    }

    [Display(GroupName = "2. Display", Name = "Zero line width", Order = 42)]
    [Range(1, 10)]
    public int ZeroLineWidth
    {
        get => _zero.Width;
        set
        {
            _zero.Width = Math.Clamp(value, 1, 10);
            RedrawChart();
        }
    }

    [Display(GroupName = "2. Display", Name = "Zero line style", Order = 43)]
    public LineDashStyle ZeroLineStyle
    {
        get => _zero.LineDashStyle;
        set
        {
            _zero.LineDashStyle = value;
            RedrawChart();
        }
    }

    [Display(GroupName = "2. Display", Name = "Zero line axis text color", Order = 44)]
    public Color ZeroAxisTextColor
    {
        get => _zero.ValuesColor;
        set
        {
            _zero.ValuesColor = value;
            RedrawChart();
        }
    }

    /// <summary>
    /// One switch for the current-value markers of all four buckets and the zero line.
    /// </summary>
    [Display(GroupName = "2. Display", Name = "Show values on the axis", Order = 36, Description = "The current value markers on the right-hand axis. Off removes them for every bucket and the zero line.")]
    public bool ShowAxisValue
    {
        get => _showAxisValue;
        set
        {
            _showAxisValue = value;
            for (int b = 0; b < BucketCount; b++)
                _series[b].ShowCurrentValue = value;
            _zero.ShowCurrentValue = value;
            RedrawChart();
        }
    }

    [Display(GroupName = "2. Display", Name = "Show diagnostics overlay", Order = 90, Description = "Troubleshooting only. Prints how many trades arrived and how they mapped onto bars, over the panel. Leave OFF for normal use.")]
    public bool ShowDiagnostics
    {
        get => _showDiagnostics;
        set
        {
            _showDiagnostics = value;
            RedrawChart();
        }
    }

    #endregion

    #region Settings — Divergence

    [Display(GroupName = "7. Divergence", Name = "Show divergence", Order = 10, Description = "Mark bars where the small and big buckets disagree in sign.")]
    public bool ShowDivergence
    {
        get => _showDivergence;
        set
        {
            _showDivergence = value;
            RecalculateValues();
        }
    }

    [Display(GroupName = "7. Divergence", Name = "Small bucket (1-4)", Order = 20)]
    [Range(1, BucketCount)]
    public int SmallBucket
    {
        get => _smallBucket;
        set
        {
            // Clamped to 1 to 4, so Problem and SpotValues can index the arrays with this value
            // minus 1.
            _smallBucket = Math.Clamp(value, 1, BucketCount);
            RecalculateValues();
        }
    }

    [Display(GroupName = "7. Divergence", Name = "Big bucket (1-4)", Order = 30)]
    [Range(1, BucketCount)]
    public int BigBucket
    {
        get => _bigBucket;
        set
        {
            _bigBucket = Math.Clamp(value, 1, BucketCount);
            RecalculateValues();
        }
    }

    [Display(GroupName = "7. Divergence", Name = "Marker style", Order = 40)]
    public DivergenceMarker MarkerStyle
    {
        get => _markerStyle;
        set
        {
            _markerStyle = value;
            ApplyMarkerStyle();
            RecalculateValues();
        }
    }

    [Display(GroupName = "7. Divergence", Name = "Use alerts", Order = 50, Description = "Fire an ATAS alert on the first bar of a new divergence state.")]
    public bool UseAlerts
    {
        get => _useAlerts;
        // Stored without a recalculation.
        set => _useAlerts = value;
    }

    [Display(GroupName = "7. Divergence", Name = "Alert file", Order = 60)]
    public string AlertFile
    {
        get => _alertFile;
        set => _alertFile = value;
    }

    #endregion

    #region Calculation

    /// <summary>
    /// Resets all accumulated state before the platform replays the bars. _sessOf is not cleared
    /// because setting _sessMapUpTo to -1 already marks it invalid. Clearing the gap queues
    /// discards any trades caught by an earlier load.
    /// </summary>
    protected override void OnRecalculate()
    {
        lock (_locker)
        {
            _tradesReceived = false;
            _calculating = true;
            _lastBar = -1;
            _lastAlertBar = -1;
            _gapTrades.Clear();
            _gapTicks.Clear();
            _liveFirstBar = -1;
            _sessMapUpTo = -1;

            // Grows the arrays to cover at least every existing bar, so the clears below reach all
            // of them.
            EnsureCapacity(Math.Max(InitialCapacity, CurrentBar + 1));
            for (int b = 0; b < BucketCount; b++)
            {
                Array.Clear(_barDelta[b], 0, _barDelta[b].Length);
                Array.Clear(_prefix[b], 0, _prefix[b].Length);
            }
            Array.Clear(_divState, 0, _divState.Length);

            DataSeries.ForEach(s => s.Clear());
            RefreshLabels();
        }
    }

    /// <summary>
    /// Grows every bar array to at least the needed length, keeping their contents. Only
    /// _barDelta[0] is checked because all the arrays are resized together. Example: length 4096
    /// and 5000 needed gives max(5000, 8192) = 8192.
    /// </summary>
    private void EnsureCapacity(int needed)
    {
        if (_barDelta[0].Length >= needed)
            return;

        int size = Math.Max(needed, _barDelta[0].Length * 2);
        for (int b = 0; b < BucketCount; b++)
        {
            Array.Resize(ref _barDelta[b], size);
            Array.Resize(ref _prefix[b], size);
        }
        Array.Resize(ref _sessOf, size);
        Array.Resize(ref _divState, size);
    }

    /// <summary>
    /// Called for each bar during replay and for new bars. The zero line is written before the gate
    /// so it draws while history is still loading; bucket values are written only after trades have
    /// arrived.
    /// </summary>
    protected override void OnCalculate(int bar, decimal value)
    {
        lock (_locker)
        {
            EnsureCapacity(bar + 1);
            _zero[bar] = 0m;

            if (!_tradesReceived)
                return;

            if (bar > _sessMapUpTo)
                ExtendSessionMap(bar);

            // Extends the prefix sum to this bar from the previous bar's total before WriteBar
            // uses it.
            TouchPrefix(bar);
            WriteBar(bar);
        }
    }

    /// <summary>
    /// Runs once the bars are replayed. It finds the start of the current session, clears the bar
    /// deltas, and requests that session's cumulative trades from the start candle's time;
    /// OnCumulativeTradesResponse completes the load.
    /// </summary>
    protected override void OnFinishRecalculate()
    {
        RebuildSessionMap();

        int startBar = 0;
        // Searches backward from the last bar for the most recent session start. IsSessionStart(0)
        // is true, so whenever a bar exists the search stops by bar 0 at the latest.
        for (int bar = CurrentBar - 1; bar >= 0; bar--)
        {
            if (IsSessionStart(bar))
            {
                startBar = bar;
                break;
            }
        }
        _historyStartBar = startBar;

        lock (_locker)
        {
            // Deltas from the replay are wiped so that only the incoming history and replayed live
            // trades count. The prefix is not cleared here because it is rebuilt after the
            // response.
            for (int b = 0; b < BucketCount; b++)
                Array.Clear(_barDelta[b], 0, _barDelta[b].Length);

            _diagTrades = 0;
            _diagApplied = 0;
            _diagBefore = 0;
            _diagFirstTrade = _diagLastTrade = default;
            _histLastTradeTime = DateTime.MinValue;
            _diagFirstCandle = GetCandle(_historyStartBar)?.Time ?? default;
            _diagLastCandle = GetCandle(CurrentBar - 1)?.Time ?? default;
        }

        _diagSessionsBack = 1;
        _pendingRequests = 1;
        _requestedAtUtc = DateTime.UtcNow;
        _feedError = null;
        _diagState = "requesting current session";

        var startCandle = GetCandle(startBar);
        // With no start candle there is nothing to request, so the indicator switches straight to
        // live accumulation.
        if (startCandle == null)
        {
            _pendingRequests = 0;
            _tradesReceived = true;
            _calculating = false;
            return;
        }

        try
        {
            RequestForCumulativeTrades(new CumulativeTradesRequest(startCandle.Time));
        }
        catch (Exception ex)
        {
            _pendingRequests = 0;
            lock (_locker)
            {
                RebuildSessionMap();
                RebuildPrefix();
                Recompute();
            }
            _tradesReceived = true;
            _calculating = false;
            _feedError = "this feed would not serve session history (" + ex.GetBaseException().Message + ") — accumulating from live trades only";
            _diagState = "no session history — live only";
            RedrawChart();
        }
    }

    /// <summary>
    /// Merges the history trades, then replays the trades queued during the request. Only trades
    /// newer than the newest history trade are replayed, so the overlap is not counted twice. When
    /// no requests remain, it rebuilds session starts and prefix sums, rewrites every bar from the
    /// session start and opens the gate.
    /// </summary>
    protected override void OnCumulativeTradesResponse(CumulativeTradesRequest request, IEnumerable<CumulativeTrade> cumulativeTrades)
    {
        lock (_locker)
        {
            MergeSessionTrades(cumulativeTrades);

            while (_gapTrades.Count > 0)
            {
                var (trade, isUpdate) = _gapTrades.Dequeue();
                if (trade.Direction == TradeDirection.Between || trade.Time <= _histLastTradeTime)
                    continue;

                // Queued trades arrived in real time, so they are placed by candle time among the
                // newest bars rather than on whichever bar is last now.
                int bar = BarForTime(trade.Time);
                if (bar >= 0)
                    ApplyTradeLive(trade, bar, isUpdate);
            }

            while (_gapTicks.Count > 0)
            {
                var tick = _gapTicks.Dequeue();
                if (tick.Time <= _histLastTradeTime)
                    continue;

                int bar = BarForTime(tick.Time);
                if (bar >= 0)
                    ApplyTick(tick, bar);
            }

            // The guard keeps the counter from going negative if a response arrives after the
            // count was already reset.
            if (_pendingRequests > 0)
                _pendingRequests--;

            if (_pendingRequests == 0)
            {
                RebuildSessionMap();
                RebuildPrefix();
                Recompute();

                // Ends each bucket's line at the bar before the loaded session, so that drawing
                // stops at the start of the history range.
                if (_historyStartBar > 0)
                {
                    for (int b = 0; b < BucketCount; b++)
                        _series[b].SetPointOfEndLine(_historyStartBar - 1);
                }

                _tradesReceived = true;
                _calculating = false;
                _diagState = _diagApplied > 0 ? $"history OK ({_diagSessionsBack} session(s))" : "history EMPTY";
            }
        }

        // Called outside the lock so the repaint does not hold it.
        RedrawChart();
    }

    /// <summary>
    /// Live path when Cumulative Trades is on; OnNewTrade handles the other case. The trade goes to
    /// the newest bar (CurrentBar - 1), then only that bar's prefix and output are refreshed.
    /// </summary>
    protected override void OnCumulativeTrade(CumulativeTrade trade)
    {
        if (!_cumulativeTrades)
            return;
        if (trade.Direction == TradeDirection.Between)
            return;

        lock (_locker)
        {
            if (!_tradesReceived)
            {
                // Outside a load (for example before the first recalculation) trades are dropped
                // rather than queued.
                if (_calculating)
                    _gapTrades.Enqueue((trade, false));
                return;
            }

            int bar = CurrentBar - 1;
            if (bar < 0)
                return;

            if (_lastBar < bar)
                _lastBar = bar;

            ApplyTradeLive(trade, bar, false);
            TouchPrefix(bar);
            Recompute(bar);
        }
    }

    /// <summary>
    /// The feed has revised a trade it already sent. The earlier contribution recorded in
    /// _lastTradeDelta is backed out and the new volume is applied, again only on the newest bar.
    /// </summary>
    protected override void OnUpdateCumulativeTrade(CumulativeTrade trade)
    {
        if (!_cumulativeTrades)
            return;
        if (trade.Direction == TradeDirection.Between)
            return;

        lock (_locker)
        {
            if (!_tradesReceived)
            {
                if (_calculating)
                    _gapTrades.Enqueue((trade, true));
                return;
            }

            int bar = CurrentBar - 1;
            if (bar < 0)
                return;

            ApplyTradeLive(trade, bar, true);
            TouchPrefix(bar);
            Recompute(bar);
        }
    }

    /// <summary>
    /// Tick path, used only when Cumulative Trades is off. Each tick is sized on its own volume, so
    /// one large order split into many ticks can land in small buckets.
    /// </summary>
    protected override void OnNewTrade(MarketDataArg trade)
    {
        if (_cumulativeTrades)
            return;

        lock (_locker)
        {
            if (!_tradesReceived)
            {
                if (_calculating)
                    _gapTicks.Enqueue(trade);
                return;
            }

            int bar = CurrentBar - 1;
            if (bar < 0)
                return;

            ApplyTick(trade, bar);
            TouchPrefix(bar);
            Recompute(bar);
        }
    }

    /// <summary>
    /// A volume matches when it is at least min and, if max is nonzero, at most max. The ranges may
    /// overlap, so one trade can count in several buckets: a 12-lot fails "1 only" but matches both
    /// "2+" and "10+".
    /// </summary>
    private bool Matches(int bucket, decimal volume)
    {
        int min = _minLots[bucket];
        int max = _maxLots[bucket];
        return volume >= min && (max == 0 || volume <= max);
    }

    /// <summary>
    /// Adds one cumulative trade to every enabled bucket it matches. For example, a 12-lot sell
    /// with the default buckets adds -12 to buckets 2 and 3 and records [0, -12, -12, 0]. If an
    /// update then changes it to a 15-lot sell, the -12s are backed out and -15 is added.
    /// </summary>
    private void ApplyTradeLive(CumulativeTrade trade, int bar, bool isUpdate)
    {
        EnsureCapacity(bar + 1);

        if (_liveFirstBar < 0 || bar < _liveFirstBar)
            _liveFirstBar = bar;

        if (isUpdate)
        {
            // An update replaces the previous version of the same trade; once a new bar has opened,
            // that bar takes the difference.
            for (int b = 0; b < BucketCount; b++)
                _barDelta[b][bar] -= _lastTradeDelta[b];
        }

        _lastTradeBar = bar;
        Array.Clear(_lastTradeDelta, 0, BucketCount);

        // Every direction other than Buy counts as a sell here, so callers filter out Between
        // trades first.
        decimal signed = trade.Volume * (trade.Direction == TradeDirection.Buy ? 1 : -1);
        for (int b = 0; b < BucketCount; b++)
        {
            if (_enabled[b] && Matches(b, trade.Volume))
            {
                _barDelta[b][bar] += signed;
                _lastTradeDelta[b] = signed;
            }
        }
    }

    /// <summary>
    /// History version of ApplyTradeLive. It does not touch _liveFirstBar and never backs out an
    /// earlier trade, but it still records the contribution so a later live update of this trade
    /// can.
    /// </summary>
    private void ApplyTrade(CumulativeTrade trade, int bar)
    {
        EnsureCapacity(bar + 1);

        // A live update of the last history trade replaces this version of it.
        _lastTradeBar = bar;
        Array.Clear(_lastTradeDelta, 0, BucketCount);

        decimal signed = trade.Volume * (trade.Direction == TradeDirection.Buy ? 1 : -1);
        for (int b = 0; b < BucketCount; b++)
        {
            if (_enabled[b] && Matches(b, trade.Volume))
            {
                _barDelta[b][bar] += signed;
                _lastTradeDelta[b] = signed;
            }
        }
    }

    /// <summary>
    /// Adds one tick to each enabled bucket it matches. Between ticks mark their bar as live but
    /// add nothing, and ticks are never revised, so no contribution is recorded.
    /// </summary>
    private void ApplyTick(MarketDataArg tick, int bar)
    {
        EnsureCapacity(bar + 1);

        if (_liveFirstBar < 0 || bar < _liveFirstBar)
            _liveFirstBar = bar;

        if (tick.Direction == TradeDirection.Between)
            return;

        decimal signed = tick.Volume * (tick.Direction == TradeDirection.Buy ? 1 : -1);
        for (int b = 0; b < BucketCount; b++)
        {
            if (_enabled[b] && Matches(b, tick.Volume))
                _barDelta[b][bar] += signed;
        }
    }

    /// <summary>
    /// Places each history trade on the last candle whose open time is at or before the trade,
    /// within the current session's bars. Trades before the first candle are counted and dropped;
    /// trades after the last candle land on the last bar. Every non-Between trade updates the
    /// diagnostic counters and _histLastTradeTime, whether or not it is dropped.
    /// </summary>
    private void MergeSessionTrades(IEnumerable<CumulativeTrade> trades)
    {
        int lastBar = CurrentBar - 1;
        if (lastBar < 0)
            return;

        int firstBar = Math.Max(0, _historyStartBar);
        int count = lastBar - firstBar + 1;
        if (count <= 0)
            return;

        var candleTimes = new DateTime[count];
        // A missing candle gets MaxValue, which fails the <= test, so the search never places a
        // trade on it.
        for (int k = 0; k < count; k++)
            candleTimes[k] = GetCandle(firstBar + k)?.Time ?? DateTime.MaxValue;

        DateTime rangeStart = candleTimes[0];

        foreach (var trade in trades)
        {
            if (trade.Direction == TradeDirection.Between)
                continue;

            _diagTrades++;
            if (_diagFirstTrade == default || trade.Time < _diagFirstTrade)
                _diagFirstTrade = trade.Time;
            if (trade.Time > _diagLastTrade)
                _diagLastTrade = trade.Time;
            if (trade.Time > _histLastTradeTime)
                _histLastTradeTime = trade.Time;

            if (trade.Time < rangeStart)
            {
                _diagBefore++;
                continue;
            }

            // Last candle whose open time is at or before the trade.
            int lo = 0;
            int hi = count - 1;
            int found = 0;
            // Example: candle opens at 9:30, 9:31 and 9:32 with a trade at 9:31:40 give found = 1,
            // the 9:31 bar. Because found starts at 0, a trade not before rangeStart always
            // resolves to some bar.
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                if (candleTimes[mid] <= trade.Time)
                {
                    found = mid;
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }

            int bar = firstBar + found;
            _diagApplied++;

            if (_cumulativeTrades)
            {
                ApplyTrade(trade, bar);
                continue;
            }

            // With Cumulative Trades off, history trades are split back into ticks so sizing
            // matches the live tick path. Each tick keeps the parent trade's direction, and a
            // trade with no tick list is applied whole.
            var ticks = trade.Ticks;
            if (ticks == null)
            {
                ApplyTrade(trade, bar);
                continue;
            }

            foreach (var tick in ticks)
            {
                decimal signed = tick.Volume * (trade.Direction == TradeDirection.Buy ? 1 : -1);
                for (int b = 0; b < BucketCount; b++)
                {
                    if (_enabled[b] && Matches(b, tick.Volume))
                        _barDelta[b][bar] += signed;
                }
            }
        }
    }

    /// <summary>
    /// Finds the newest bar whose open time is at or before t, looking back at most 513 bars. If
    /// none qualifies, it returns the last bar, so a very old time is placed on the newest bar. It
    /// returns -1 only when there are no bars.
    /// </summary>
    private int BarForTime(DateTime t)
    {
        int lastBar = CurrentBar - 1;
        if (lastBar < 0)
            return -1;

        for (int bar = lastBar; bar >= Math.Max(0, lastBar - 512); bar--)
        {
            var candle = GetCandle(bar);
            if (candle != null && t >= candle.Time)
                return bar;
        }

        return lastBar;
    }

    /// <summary>
    /// Rewrites _sessOf for every bar in one forward pass. Example: with session starts at 0 and
    /// 50, bars 0 to 49 map to 0 and bars 50 and up map to 50. It then counts the boundaries for
    /// the diagnostics.
    /// </summary>
    private void RebuildSessionMap()
    {
        int lastBar = CurrentBar - 1;
        if (lastBar < 0)
            return;

        EnsureCapacity(lastBar + 1);

        int sessionStart = 0;
        for (int bar = 0; bar <= lastBar; bar++)
        {
            if (bar == 0 || IsSessionStart(bar))
                sessionStart = bar;
            _sessOf[bar] = sessionStart;
        }
        _sessMapUpTo = lastBar;

        _diagSessionStarts = 0;
        for (int bar = 1; bar <= lastBar; bar++)
        {
            if (_sessOf[bar] != _sessOf[bar - 1])
                _diagSessionStarts++;
        }
    }

    /// <summary>
    /// Incremental form of RebuildSessionMap for bars added after the last mapped one. Each new bar
    /// either starts a session or inherits its predecessor's entry, so _sessOf[bar - 1] must
    /// already be valid.
    /// </summary>
    private void ExtendSessionMap(int bar)
    {
        if (bar <= _sessMapUpTo)
            return;

        EnsureCapacity(bar + 1);

        for (int b = Math.Max(0, _sessMapUpTo + 1); b <= bar; b++)
        {
            if (b == 0 || IsSessionStart(b))
                _sessOf[b] = b;
            else
                _sessOf[b] = _sessOf[b - 1];
        }
        _sessMapUpTo = bar;
    }

    /// <summary>
    /// Recomputes every bucket's running sum from bar 0. This is needed after history is merged,
    /// because deltas may have changed on any bar.
    /// </summary>
    private void RebuildPrefix()
    {
        int lastBar = CurrentBar - 1;
        if (lastBar < 0)
            return;

        EnsureCapacity(lastBar + 1);

        for (int b = 0; b < BucketCount; b++)
        {
            var delta = _barDelta[b];
            var prefix = _prefix[b];
            decimal sum = 0m;
            for (int bar = 0; bar <= lastBar; bar++)
            {
                sum += delta[bar];
                prefix[bar] = sum;
            }
        }
    }

    /// <summary>
    /// Refreshes one bar's prefix from the previous bar's total. This is correct only while no
    /// earlier bar's delta has changed since the last full rebuild, which holds because live trades
    /// only ever change the newest bar.
    /// </summary>
    private void TouchPrefix(int bar)
    {
        if (bar < 0)
            return;

        EnsureCapacity(bar + 1);

        for (int b = 0; b < BucketCount; b++)
            _prefix[b][bar] = (bar > 0 ? _prefix[b][bar - 1] : 0m) + _barDelta[b][bar];
    }

    /// <summary>
    /// Bar 0 always starts a session and negative bars never do. Without a custom time, the
    /// platform's session flag decides. With one, candle times are shifted by the instrument's hour
    /// offset and the reset is detected when it is crossed.
    /// </summary>
    private bool IsSessionStart(int bar)
    {
        if (bar <= 0)
            return bar == 0;

        if (!_useSessionStartTime)
            return IsNewSession(bar);

        var candle = GetCandle(bar);
        var previous = GetCandle(bar - 1);
        if (candle == null || previous == null)
            return false;

        int tzOffset = InstrumentInfo?.TimeZone ?? 0;
        DateTime current = candle.Time.AddHours(tzOffset);
        DateTime prior = previous.Time.AddHours(tzOffset);

        // Within one day, the reset is crossed when the previous candle opened before the reset
        // time and this one at or after it. Example with 08:30: 08:29 then 08:30 starts a session.
        if (current.Date == prior.Date)
            return prior.TimeOfDay < _sessionStart && current.TimeOfDay >= _sessionStart;

        // After a date change, the first candle counts as a start only if it is already at or past
        // the reset. With 08:30, a 07:00 first candle does not start a session; the later crossing
        // to 08:30 on the same date does.
        return current.TimeOfDay >= _sessionStart;
    }

    /// <summary>
    /// Returns the first bar counted in this bar's window. Rolling example: bar 100 with a window
    /// of 15 gives 86, covering the 15 bars 86 to 100; early bars are clamped to 0. Session mode
    /// returns the bar's session start and extends the map first if needed.
    /// </summary>
    private int WindowStart(int bar)
    {
        if (_mode == CvdWindowMode.Rolling)
            return Math.Max(0, bar - _window + 1);

        if (bar > _sessMapUpTo)
            ExtendSessionMap(bar);

        if (bar < 0 || bar >= _sessOf.Length)
            return 0;

        return _sessOf[bar];
    }

    /// <summary>
    /// With no argument it rewrites every bar from the session start through the last bar and
    /// refreshes the diagnostic stats if they are shown. With a bar number it rewrites from that
    /// bar to the last bar, which for live trades is just the newest bar.
    /// </summary>
    private void Recompute(int onlyBar = -1)
    {
        int from = onlyBar >= 0 ? onlyBar : _historyStartBar;
        int lastBar = CurrentBar - 1;

        for (int bar = Math.Max(0, from); bar <= lastBar; bar++)
            WriteBar(bar);

        if (onlyBar < 0 && _showDiagnostics)
            RefreshDiagStats();
    }

    #endregion

    #region Rendering

    /// <summary>
    /// The side-by-side bars are drawn first so the legend and banners sit on top. The legend
    /// returns the vertical space it used only when it is in the top-left corner; otherwise the
    /// banner starts at the legend offset. The diagnostics lines follow below any banner, 15 px
    /// apart.
    /// </summary>
    protected override void OnRender(RenderContext context, DrawingLayouts layout)
    {
        if (_style == CvdVisualStyle.Histogram && _layout == CvdHistogramLayout.SideBySide)
            RenderSideBySide(context);

        int y = DrawBucketLabels(context);
        if (y == 0)
            y = _labelOffsetY;

        string problem = Problem();
        if (problem != null)
            y += DrawBanner(context, problem, null, y);

        if (!_showDiagnostics || Container == null)
            return;

        Rectangle region = Container.Region;

        string[] lines =
        {
            $"build {BuildId}   state: {_diagState}   mode: {_mode}   " + $"cumulativeTrades: {_cumulativeTrades}",
            $"VISIBLE bars: {FirstVisibleBarNumber}..{LastVisibleBarNumber}   " + $"DATA bars: {_historyStartBar}..{CurrentBar - 1}   " + $"overlap: {VisibleOverlapPct():N0}% of the visible window has data",
            "instrument tz offset: " + (InstrumentInfo != null ? InstrumentInfo.TimeZone.ToString() : "?") + "h",
            $"trades seen: {_diagTrades:N0}   applied: {_diagApplied:N0}   " + $"dropped-before-range: {_diagBefore:N0}   pending: {_pendingRequests}",
            $"bars with delta: {_diagBarsWithData:N0} of {CurrentBar:N0} chart bars   " + $"series range: {_diagSeriesLo:N0} .. {_diagSeriesHi:N0}",
            $"spot values (bucket {_bigBucket}): {SpotValues()}",
            $"bars with NO data in range: {_diagEmptyInRange:N0} " + "(overnight — the feed serves ~RTH only)",
            $"first live bar: {_liveFirstBar}   session starts on chart: {_diagSessionStarts}   " + $"(custom reset: {_useSessionStartTime}, {_sessionStart:hh\\:mm} exchange tz)",
            $"trade time range : {Fmt(_diagFirstTrade)}  ->  {Fmt(_diagLastTrade)}   " + $"(ET: {FmtEt(_diagFirstTrade)} -> {FmtEt(_diagLastTrade)})",
            "candle time range: " + Fmt(_diagFirstCandle) + "  ->  " + Fmt(_diagLastCandle)
        };

        int lineY = region.Top + 4 + y;
        foreach (string line in lines)
        {
            context.DrawString(line, DiagFont, Color.FromArgb(255, 232, 255, 0), region.Left + 6, lineY);
            lineY += 15;
        }
    }

    /// <summary>
    /// Draws one row per enabled bucket, with the name on the left and the newest bar's value
    /// right-aligned. The columns are sized to the widest name and value. Example height for three
    /// 14 px rows: 8 + 3 × 17 − 3 = 56. It returns 0 when nothing is drawn or when the legend is
    /// not top-left, so only a top-left legend pushes the banner down.
    /// </summary>
    private int DrawBucketLabels(RenderContext context)
    {
        if (!_showLabels || Container == null)
            return 0;

        int lastBar = CurrentBar - 1;
        if (lastBar < 0 || lastBar < _historyStartBar)
            return 0;

        var names = new List<string>();
        var values = new List<string>();
        var colors = new List<Color>();
        int nameWidth = 0;
        int valueWidth = 0;
        int rowHeight = 0;

        for (int b = 0; b < BucketCount; b++)
        {
            if (!_enabled[b])
                continue;

            string name = BucketLabel(b);
            string value = _series[b][lastBar].ToString("N0");
            Size nameSize = context.MeasureString(name, _labelFont);
            Size valueSize = context.MeasureString(value, _labelFont);

            if (nameSize.Width > nameWidth)
                nameWidth = nameSize.Width;
            if (valueSize.Width > valueWidth)
                valueWidth = valueSize.Width;
            if (nameSize.Height > rowHeight)
                rowHeight = nameSize.Height;

            names.Add(name);
            values.Add(value);
            colors.Add(_labelColors[b]);
        }

        if (names.Count == 0)
            return 0;

        int width = 14 + nameWidth + 14 + valueWidth;
        int height = 8 + names.Count * (rowHeight + 3) - 3;
        Rectangle region = Container.Region;

        bool left = _labelCorner == LabelCorner.TopLeft || _labelCorner == LabelCorner.BottomLeft;
        bool top = _labelCorner == LabelCorner.TopLeft || _labelCorner == LabelCorner.TopRight;
        int x = left ? region.Left + 6 : region.Right - width - 6;
        int y = top ? region.Top + _labelOffsetY : region.Bottom - height - 6;

        if (_labelBackground)
        {
            var box = new Rectangle(x, y, width, height);
            context.FillRectangle(Color.FromArgb(185, 8, 10, 8), box);
            context.DrawRectangle(new RenderPen(Color.FromArgb(60, 150, 150, 150), 1f), box);
        }

        int rowY = y + 4;
        for (int k = 0; k < names.Count; k++)
        {
            context.DrawString(names[k], _labelFont, colors[k], x + 7, rowY);
            int w = context.MeasureString(values[k], _labelFont).Width;
            context.DrawString(values[k], _labelFont, colors[k], x + width - 7 - w, rowY);
            rowY += rowHeight + 3;
        }

        if (_labelCorner != LabelCorner.TopLeft)
            return 0;

        return _labelOffsetY + height + 4;
    }

    /// <summary>
    /// Returns the single most important warning, or null. The order is: feed error, stalled
    /// request, an impossible divergence setup, then an empty session.
    /// </summary>
    private string Problem()
    {
        if (_feedError != null)
            return _feedError;

        if (_pendingRequests > 0 && _requestedAtUtc != default)
        {
            double waited = (DateTime.UtcNow - _requestedAtUtc).TotalSeconds;
            if (waited > HistoryWaitWarnSeconds)
                return $"still waiting on this feed for session history after {waited:N0}s — it may not serve cumulative trades for this instrument";
        }

        if (_showDivergence)
        {
            if (_smallBucket == _bigBucket)
                return "Divergence is ON but the small and big buckets are the same, so it can never fire — pick two different buckets";

            if (!_enabled[_smallBucket - 1] || !_enabled[_bigBucket - 1])
                return "Divergence is ON but bucket " + (!_enabled[_smallBucket - 1] ? _smallBucket : _bigBucket) + " is disabled, so it can never fire";
        }

        // Reported only after loading finishes with no applied history trade and no live trade
        // yet.
        if (_tradesReceived && _diagApplied == 0 && _liveFirstBar < 0)
            return "no trades for this session yet — the panel fills as they arrive";

        return null;
    }

    /// <summary>
    /// Samples the big bucket's output at five evenly spaced bars of the loaded range. Example:
    /// bars 100 to 300 give 100, 150, 200, 250 and 300.
    /// </summary>
    private string SpotValues()
    {
        int bucket = Math.Clamp(_bigBucket - 1, 0, BucketCount - 1);
        int first = Math.Max(0, _historyStartBar);
        int last = CurrentBar - 1;
        if (last <= first)
            return "n/a";

        var spots = new List<string>();
        for (int k = 0; k <= 4; k++)
        {
            int bar = first + (int)((last - first) * (k / 4d));
            spots.Add($"[{bar}]={_series[bucket][bar]:N0}");
        }

        return string.Join("  ", spots);
    }

    /// <summary>
    /// Share of the visible bars that lie inside the loaded range. Example: visible 0 to 99 with
    /// data from 60 to 120 overlap on 60 to 99, which is 40 bars, giving 40%.
    /// </summary>
    private double VisibleOverlapPct()
    {
        int firstVisible = FirstVisibleBarNumber;
        int lastVisible = LastVisibleBarNumber;
        if (lastVisible < firstVisible)
            return 0d;

        int from = Math.Max(firstVisible, _historyStartBar);
        int to = Math.Min(lastVisible, CurrentBar - 1);
        if (to < from)
            return 0d;

        return 100d * (to - from + 1) / (lastVisible - firstVisible + 1);
    }

    /// <summary>
    /// Counts bars with any nonzero delta across the whole chart, but empty bars and the min and
    /// max values only inside the loaded range. The min and max start at 0, so the reported range
    /// always includes zero.
    /// </summary>
    private void RefreshDiagStats()
    {
        int last = Math.Min(CurrentBar - 1, _barDelta[0].Length - 1);
        int first = Math.Max(0, _historyStartBar);
        int barsWithData = 0;
        int emptyInRange = 0;
        decimal lo = 0m;
        decimal hi = 0m;

        for (int bar = 0; bar <= last; bar++)
        {
            bool hasData = false;
            for (int b = 0; b < BucketCount; b++)
            {
                if (_barDelta[b][bar] != 0m)
                {
                    hasData = true;
                    break;
                }
            }

            if (hasData)
                barsWithData++;

            if (bar < first)
                continue;

            if (!hasData)
                emptyInRange++;

            for (int b = 0; b < BucketCount; b++)
            {
                if (!_enabled[b])
                    continue;

                decimal v = _series[b][bar];
                if (v < lo)
                    lo = v;
                if (v > hi)
                    hi = v;
            }
        }

        _diagBarsWithData = barsWithData;
        _diagEmptyInRange = emptyInRange;
        _diagSeriesLo = lo;
        _diagSeriesHi = hi;
    }

    /// <summary>
    /// Draws each visible bar as one slot per enabled bucket, growing from the zero level. Example:
    /// a 12 px bar with 3 active buckets gives 4 px slots drawn 3 px wide, leaving a 1 px gap. Zero
    /// values are skipped, and any nonzero value gets at least 1 px of height.
    /// </summary>
    private void RenderSideBySide(RenderContext context)
    {
        if (ChartInfo == null || Container == null)
            return;

        var active = new List<int>();
        for (int b = 0; b < BucketCount; b++)
        {
            if (_enabled[b])
                active.Add(b);
        }

        if (active.Count == 0)
            return;

        int barWidth = (int)ChartInfo.PriceChartContainer.BarsWidth;
        int slotWidth = Math.Max(1, barWidth / active.Count);
        int zeroY = Container.GetYByValue(0m);

        int from = Math.Max(FirstVisibleBarNumber, _historyStartBar);
        int to = Math.Min(LastVisibleBarNumber, CurrentBar - 1);

        for (int bar = from; bar <= to; bar++)
        {
            int x = ChartInfo.GetXByBar(bar, true);
            for (int slot = 0; slot < active.Count; slot++)
            {
                decimal v = _series[active[slot]][bar];
                if (v == 0m)
                    continue;

                int y = Container.GetYByValue(v);
                int top = Math.Min(y, zeroY);
                int height = Math.Max(1, Math.Abs(y - zeroY));
                var rect = new Rectangle(x + slot * slotWidth, top, Math.Max(1, slotWidth - 1), height);
                context.FillRectangle(_colors[active[slot]], rect);
            }
        }
    }

    /// <summary>
    /// Draws a red box with one or two lines at the given vertical offset. It returns the height it
    /// used plus 4 px so that later content can be placed below it.
    /// </summary>
    private int DrawBanner(RenderContext context, string text, string detail = null, int yOffset = 0)
    {
        if (Container == null)
            return 0;

        Rectangle region = Container.Region;
        string[] lines = string.IsNullOrEmpty(detail) ? new[] { text } : new[] { text, detail };

        int width = 0;
        int height = 0;
        foreach (string line in lines)
        {
            Size size = context.MeasureString(line, BannerFont);
            if (size.Width > width)
                width = size.Width;
            height += size.Height + 2;
        }

        var box = new Rectangle(region.Left + 6, region.Top + 4 + yOffset, width + 14, height + 8);
        context.FillRectangle(Color.FromArgb(235, 60, 12, 12), box);
        context.DrawRectangle(new RenderPen(Color.FromArgb(255, 239, 68, 68), 1f), box);

        int y = box.Top + 4;
        foreach (string line in lines)
        {
            context.DrawString(line, BannerFont, Color.FromArgb(255, 255, 210, 210), box.Left + 7, y);
            y += context.MeasureString(line, BannerFont).Height + 2;
        }

        return box.Height + 4;
    }

    /// <summary>
    /// The default DateTime means "never set" here and prints as a dash.
    /// </summary>
    private static string Fmt(DateTime t)
    {
        if (t != default)
            return t.ToString("yyyy-MM-dd HH:mm:ss");
        return "—";
    }

    /// <summary>
    /// Shifts the time by the instrument's hour offset before printing; it prints a dash when the
    /// time is unset or no instrument info exists.
    /// </summary>
    private string FmtEt(DateTime t)
    {
        if (t != default && InstrumentInfo != null)
            return t.AddHours(InstrumentInfo.TimeZone).ToString("MM-dd HH:mm");
        return "—";
    }

    #endregion

    /// <summary>
    /// Drops any trades still queued from an unfinished history load.
    /// </summary>
    protected override void OnDispose()
    {
        _gapTrades.Clear();
        _gapTicks.Clear();
    }
}
