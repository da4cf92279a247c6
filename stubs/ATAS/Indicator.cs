// Stands in for the ATAS platform: the indicator base class, its data series and the calls that an
// indicator makes to the chart it is loaded on (see Chart.cs for the host's side).

using System;
using System.Collections.Generic;
using System.Drawing;

using OFT.Rendering.Context;
using OFT.Rendering.Settings;

namespace ATAS.Indicators;

public enum VisualMode
{
    Line = 0,
    Histogram = 1,
    Hide = 2,
    Dots = 3,
    UpArrow = 4,
    DownArrow = 5,
    Cross = 6,
    Block = 7,
}

[Flags]
public enum DrawingLayouts
{
    Final = 1,
}

/// <summary>A value per bar (0 where none was set) with the display settings of its line.</summary>
public class ValueDataSeries
{
    private readonly List<decimal> _values = new List<decimal>();
    private readonly HashSet<int> _endsOfLine = new HashSet<int>();

    public ValueDataSeries(string id, string name)
    {
        Name = name;
    }

    public string Name { get; set; }
    public VisualMode VisualType { get; set; }
    public int Width { get; set; } = 1;
    public bool IsHidden { get; set; }
    public Color Color { get; set; }
    public Color ValuesColor { get; set; }
    public bool ShowZeroValue { get; set; } = true;
    public bool ShowCurrentValue { get; set; } = true;
    public bool IgnoredByAlerts { get; set; }
    public LineDashStyle LineDashStyle { get; set; }

    public decimal this[int bar]
    {
        get => bar >= 0 && bar < _values.Count ? _values[bar] : 0m;
        set
        {
            while (_values.Count <= bar)
                _values.Add(0m);
            _values[bar] = value;
        }
    }

    /// <summary>Whether the line is broken after this bar.</summary>
    public bool IsEndOfLine(int bar) => _endsOfLine.Contains(bar);

    public void SetPointOfEndLine(int bar) => _endsOfLine.Add(bar);

    public void Clear()
    {
        _values.Clear();
        _endsOfLine.Clear();
    }
}

public abstract class Indicator
{
    internal Chart Chart;
    internal DrawingLayouts DrawingLayouts;

    protected Indicator(bool useCandles)
    {
        DataSeries.Add(new ValueDataSeries("Values", "Values"));
    }

    public List<ValueDataSeries> DataSeries { get; } = new List<ValueDataSeries>();
    public string Panel { get; set; }
    public bool DenyToChangePanel { get; set; }
    public bool EnableCustomDrawing { get; set; }

    protected int CurrentBar => Chart?.Candles.Count ?? 0;
    protected InstrumentInfo InstrumentInfo => Chart?.InstrumentInfo;
    protected ChartContainer Container => Chart?.Container;
    protected ChartInfo ChartInfo => Chart?.ChartInfo;
    protected int FirstVisibleBarNumber => 0;
    protected int LastVisibleBarNumber => CurrentBar - 1;

    protected IndicatorCandle GetCandle(int bar) => bar >= 0 && bar < CurrentBar ? Chart.Candles[bar] : null;

    /// <summary>The bar's date, in the instrument's time zone, differs from the previous bar's.</summary>
    protected bool IsNewSession(int bar)
    {
        var candle = GetCandle(bar);
        var previous = GetCandle(bar - 1);
        if (candle == null || previous == null)
            return candle != null;

        int hours = InstrumentInfo.TimeZone;
        return candle.Time.AddHours(hours).Date != previous.Time.AddHours(hours).Date;
    }

    protected void SubscribeToDrawingEvents(DrawingLayouts layouts) => DrawingLayouts |= layouts;

    /// <summary>Runs the whole calculation again over the chart's candles; nothing before the indicator is loaded.</summary>
    public void RecalculateValues()
    {
        if (Chart == null)
            return;

        OnRecalculate();
        for (int bar = 0; bar < CurrentBar; bar++)
            OnCalculate(bar, 0m);
        OnFinishRecalculate();
    }

    /// <summary>Asks the host to draw the chart again; the host here draws when it is asked to.</summary>
    protected void RedrawChart()
    {
    }

    protected void RequestForCumulativeTrades(CumulativeTradesRequest request) => Chart.Request(request);

    protected void AddAlert(string alertFile, string message) => Chart.Alerts.Add((alertFile, message));

    protected internal abstract void OnCalculate(int bar, decimal value);

    protected internal virtual void OnRecalculate()
    {
    }

    protected internal virtual void OnFinishRecalculate()
    {
    }

    protected internal virtual void OnCumulativeTradesResponse(CumulativeTradesRequest request, IEnumerable<CumulativeTrade> cumulativeTrades)
    {
    }

    protected internal virtual void OnCumulativeTrade(CumulativeTrade trade)
    {
    }

    protected internal virtual void OnUpdateCumulativeTrade(CumulativeTrade trade)
    {
    }

    protected internal virtual void OnNewTrade(MarketDataArg trade)
    {
    }

    protected internal virtual void OnRender(RenderContext context, DrawingLayouts layout)
    {
    }

    protected internal virtual void OnDispose()
    {
    }
}
