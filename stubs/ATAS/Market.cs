// Stands in for the ATAS platform: the market data types that the platform hands to an indicator.

using System;
using System.Collections.Generic;

namespace ATAS.Indicators;

public enum TradeDirection
{
    Between = 0,
    Buy = 1,
    Sell = 2,
}

/// <summary>One candle of the chart; the indicator reads its open time.</summary>
public class IndicatorCandle
{
    public DateTime Time { get; set; }
}

/// <summary>The instrument's settings on the host: its exchange time zone, in hours from UTC.</summary>
public class InstrumentInfo
{
    public int TimeZone { get; set; }
}

/// <summary>One executed fragment of an order, as the feed delivers it.</summary>
public class MarketDataArg
{
    public DateTime Time { get; set; }
    public TradeDirection Direction { get; set; }
    public decimal Volume { get; set; }
}

/// <summary>The same-instant, same-side fragments of one order, merged; Ticks holds the fragments.</summary>
public class CumulativeTrade
{
    public DateTime Time { get; set; }
    public TradeDirection Direction { get; set; }
    public decimal Volume { get; set; }
    public List<MarketDataArg> Ticks { get; } = new List<MarketDataArg>();
}

/// <summary>Asks the feed for every cumulative trade from Time on.</summary>
public class CumulativeTradesRequest
{
    public CumulativeTradesRequest(DateTime time)
    {
        Time = time;
    }

    public DateTime Time { get; }
}
