// Stands in for the ATAS platform: the host's side of one chart. It makes the candles of a fixed
// period, keeps the feed's trades, loads the indicator, plays live fragments into it, answers its
// history requests, keeps its alerts and draws it on a fixed-size chart that shows every bar.

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

using OFT.Rendering.Context;

namespace ATAS.Indicators;

public class Chart
{
    internal readonly List<IndicatorCandle> Candles = new List<IndicatorCandle>();
    private readonly List<CumulativeTrade> _trades = new List<CumulativeTrade>();
    private readonly List<(CumulativeTradesRequest Request, List<CumulativeTrade> Trades)> _pending = new List<(CumulativeTradesRequest Request, List<CumulativeTrade> Trades)>();
    private readonly TimeSpan _period;
    private Indicator _indicator;

    public Chart(TimeSpan period, int timeZone = 0)
    {
        _period = period;
        InstrumentInfo = new InstrumentInfo { TimeZone = timeZone };
        Container = new ChartContainer(new Rectangle(0, 0, 800, 300));
        ChartInfo = new ChartInfo(Container);
    }

    /// <summary>Off: the feed serves no session history, and a request for it throws.</summary>
    public bool ServesHistory { get; set; } = true;
    /// <summary>Off: the feed answers only when AnswerRequests is called, not after each fragment.</summary>
    public bool AnswersAtOnce { get; set; } = true;
    public InstrumentInfo InstrumentInfo { get; }
    public ChartContainer Container { get; }
    public ChartInfo ChartInfo { get; }
    public List<(string File, string Message)> Alerts { get; } = new List<(string File, string Message)>();
    public int BarCount => Candles.Count;

    public DateTime BarTime(int bar) => Candles[bar].Time;

    /// <summary>Loads the indicator on the chart: it calculates over every candle that the chart holds.</summary>
    public void Load(Indicator indicator)
    {
        _indicator = indicator;
        indicator.Chart = this;
        indicator.RecalculateValues();
    }

    /// <summary>
    /// One executed fragment. Before an indicator is loaded it only becomes history; after, it is played
    /// live: a new candle when it is past the last one's period, OnNewTrade, then the cumulative trade
    /// that it starts or grows. The feed then answers the history requests that are waiting, when AnswersAtOnce.
    /// </summary>
    public void AddTrade(DateTime time, TradeDirection direction, decimal volume)
    {
        if (Candles.Count == 0 || time >= Candles[^1].Time + _period)
        {
            Candles.Add(new IndicatorCandle { Time = new DateTime(time.Ticks - time.Ticks % _period.Ticks) });
            _indicator?.OnCalculate(Candles.Count - 1, 0m);
        }

        var tick = new MarketDataArg { Time = time, Direction = direction, Volume = volume };
        _indicator?.OnNewTrade(tick);

        var running = _trades.Count > 0 ? _trades[^1] : null;
        if (running != null && running.Time == time && running.Direction == direction)
        {
            running.Volume += volume;
            running.Ticks.Add(tick);
            _indicator?.OnUpdateCumulativeTrade(running);
        }
        else
        {
            running = new CumulativeTrade { Time = time, Direction = direction, Volume = volume };
            running.Ticks.Add(tick);
            _trades.Add(running);
            _indicator?.OnCumulativeTrade(running);
        }

        if (AnswersAtOnce)
            AnswerRequests();
    }

    /// <summary>The feed answers each waiting request with every cumulative trade from its time on that it held when asked.</summary>
    public void AnswerRequests()
    {
        var waiting = _pending.ToArray();
        _pending.Clear();
        foreach (var (request, trades) in waiting)
            _indicator.OnCumulativeTradesResponse(request, trades);
    }

    /// <summary>Draws the indicator, when it draws for itself, writing each drawing call to the output.</summary>
    public void Render(TextWriter output)
    {
        if (!_indicator.EnableCustomDrawing || !_indicator.DrawingLayouts.HasFlag(DrawingLayouts.Final))
            return;

        var values = _indicator.DataSeries.SelectMany(s => Enumerable.Range(0, Candles.Count).Select(bar => s[bar])).Append(0m).ToList();
        Container.Fit(Candles.Count, values.Min(), values.Max());
        _indicator.OnRender(new RenderContext(output), DrawingLayouts.Final);
    }

    internal void Request(CumulativeTradesRequest request)
    {
        if (!ServesHistory)
            throw new InvalidOperationException("the feed serves no session history");
        _pending.Add((request, _trades.Where(t => t.Time >= request.Time).ToList()));
    }
}

/// <summary>The indicator's panel: its region and the scale of values, fitted to every bar.</summary>
public class ChartContainer
{
    private decimal _low;
    private decimal _high;

    internal ChartContainer(Rectangle region)
    {
        Region = region;
    }

    public Rectangle Region { get; }
    public int BarsWidth { get; private set; }

    public int GetYByValue(decimal value)
    {
        if (_high == _low)
            return Region.Top + Region.Height / 2;
        return Region.Bottom - (int)((value - _low) * Region.Height / (_high - _low));
    }

    internal void Fit(int bars, decimal low, decimal high)
    {
        BarsWidth = Region.Width / Math.Max(1, bars);
        _low = low;
        _high = high;
    }
}

public class ChartInfo
{
    internal ChartInfo(ChartContainer container)
    {
        PriceChartContainer = container;
    }

    public ChartContainer PriceChartContainer { get; }

    public int GetXByBar(int bar, bool isAbsolute = true) => PriceChartContainer.Region.Left + bar * PriceChartContainer.BarsWidth;
}
