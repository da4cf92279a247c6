using System;
using System.IO;
using System.Linq;

using ATAS.Indicators;

using Xunit;

namespace VelmeNo.Tests;

/// <summary>What the indicator does, run as the platform runs it: loaded on a chart, history answered, live trades played.</summary>
public class VelmeNoTests
{
    /// <summary>
    /// Every trade time is an offset from this day; a "1." prefix in a time string moves it to the
    /// next day.
    /// </summary>
    private static readonly DateTime Day = new DateTime(2026, 12, 9);

    /// <summary>Trades are (time of day, volume): a buy when positive, a sell when negative. The last <paramref name="live"/> are played live.</summary>
    private static Chart Play(VelmeNo indicator, int live, params (string Time, int Volume)[] trades)
    {
        var chart = new Chart(TimeSpan.FromMinutes(1));
        return Play(chart, indicator, live, trades);
    }

    private static Chart Play(Chart chart, VelmeNo indicator, int live, params (string Time, int Volume)[] trades)
    {
        for (int k = 0; k < trades.Length; k++)
        {
            // The indicator is loaded just before the first live trade. With live = 0 this never
            // matches, so the load after the loop covers that case.
            if (k == trades.Length - live)
                chart.Load(indicator);
            // The sign picks the side and the magnitude is the volume, so -5 is a sell of 5.
            chart.AddTrade(At(trades[k].Time), trades[k].Volume > 0 ? TradeDirection.Buy : TradeDirection.Sell, Math.Abs(trades[k].Volume));
        }

        if (live == 0)
            chart.Load(indicator);
        // This answers whatever is still waiting: requests made by Load when live = 0, or all of
        // them on a chart with AnswersAtOnce off.
        chart.AnswerRequests();
        return chart;
    }

    private static DateTime At(string time) => Day.Add(TimeSpan.Parse(time));

    /// <summary>
    /// Skip(1) passes over the "Zero" series, so the four values are the buckets in order.
    /// </summary>
    private static decimal[] Buckets(VelmeNo indicator, int bar) => indicator.DataSeries.Skip(1).Take(4).Select(s => s[bar]).ToArray();

    private static string Drawn(Chart chart)
    {
        var output = new StringWriter();
        chart.Render(output);
        return output.ToString();
    }

    [Fact]
    public void LoadShowsZeroLineFourBucketLinesAndTwoDivergenceSeries()
    {
        var indicator = new VelmeNo();
        Play(indicator, 0, ("08:27:10", 1));

        Assert.Equal("NewPanel", indicator.Panel);
        Assert.Equal(new[] { "Zero", "1 only", "2+", "10+", "50+", "Divergence ▲", "Divergence ▼" }, indicator.DataSeries.Select(s => s.Name));
        // Only four visual types are compared, and the "50+" line is hidden by default.
        Assert.Equal(new[] { VisualMode.Line, VisualMode.Line, VisualMode.Line, VisualMode.Hide }, indicator.DataSeries.Skip(1).Take(4).Select(s => s.VisualType));
    }

    [Fact]
    public void RollingWindowSumsSignedVolumeOfTheSessionHistoryOnceItIsAnswered()
    {
        var indicator = new VelmeNo { Window = 2 };
        var chart = new Chart(TimeSpan.FromMinutes(1));
        // This buy falls on the previous day, so it is bar 0 but outside the session, and it adds
        // to no bucket.
        chart.AddTrade(Day.AddMinutes(-1), TradeDirection.Buy, 5);
        foreach (var (time, volume) in new[] { ("08:27:10", 12), ("08:28:10", -3), ("08:29:10", 2) })
            chart.AddTrade(At(time), volume > 0 ? TradeDirection.Buy : TradeDirection.Sell, Math.Abs(volume));
        chart.Load(indicator);

        Assert.Equal(new[] { 0m, 0m, 0m, 0m }, Buckets(indicator, 3));

        chart.AnswerRequests();

        Assert.Equal(new[] { 0m, 0m, 0m, 0m }, Buckets(indicator, 0));
        Assert.Equal(new[] { 0m, 12m, 12m, 0m }, Buckets(indicator, 1));
        // With Window = 2, bar 2 covers bars 1 and 2: in "2+" that is 12 - 3 = 9, and in "10+"
        // only the 12 counts.
        Assert.Equal(new[] { 0m, 9m, 12m, 0m }, Buckets(indicator, 2));
        // Bar 3 covers bars 2 and 3: -3 + 2 = -1 in "2+", and no trade of 10 or more.
        Assert.Equal(new[] { 0m, -1m, 0m, 0m }, Buckets(indicator, 3));
        Assert.True(indicator.DataSeries[1].IsEndOfLine(0));
    }

    [Fact]
    public void SessionModeAccumulatesFromTheSessionStartAndResetsOnTheNextSession()
    {
        var indicator = new VelmeNo { Mode = CvdWindowMode.Session };
        Play(indicator, 2, ("23:58:00", 5), ("23:59:00", 3), ("1.00:00:00", -2), ("1.00:01:00", 4));

        // Bucket "2+" sums 5, then 5 + 3 = 8, restarts at -2 at midnight, then -2 + 4 = 2.
        Assert.Equal(new[] { 5m, 8m, -2m, 2m }, Enumerable.Range(0, 4).Select(bar => Buckets(indicator, bar)[1]));
    }

    [Fact]
    public void CustomSessionResetIsAtItsTimeInTheInstrumentsTimeZone()
    {
        var trades = new[] { ("08:29:00", 5), ("08:30:00", 3), ("08:31:00", 4) };
        var local = new VelmeNo { Mode = CvdWindowMode.Session, UseSessionStartTime = true, SessionStartTime = new TimeSpan(9, 30, 0) };
        var utc = new VelmeNo { Mode = CvdWindowMode.Session, UseSessionStartTime = true, SessionStartTime = new TimeSpan(9, 30, 0) };
        Play(new Chart(TimeSpan.FromMinutes(1), timeZone: 1), local, 0, trades);
        Play(new Chart(TimeSpan.FromMinutes(1), timeZone: 0), utc, 0, trades);

        // At one hour from UTC, bar 1's 08:30 is 09:30 local, so the session starts there: 0, 3, 3
        // + 4 = 7. At UTC, 09:30 has not come yet, so all three bars add up: 5, 8, 12.
        Assert.Equal(new[] { 0m, 3m, 7m }, Enumerable.Range(0, 3).Select(bar => Buckets(local, bar)[1]));
        Assert.Equal(new[] { 5m, 8m, 12m }, Enumerable.Range(0, 3).Select(bar => Buckets(utc, bar)[1]));
    }

    [Fact]
    public void BucketsCountTradesWithinTheirMinAndMaxLotsInclusiveWhenEnabled()
    {
        var indicator = new VelmeNo { B1Enabled = false, B2Min = 3, B2Max = 3, B3Max = 49, B4Enabled = true };
        Play(indicator, 0, ("08:27:01", 1), ("08:27:02", 2), ("08:27:03", 3), ("08:27:04", 9), ("08:27:05", 10), ("08:27:06", 49), ("08:27:07", -50));

        Assert.Equal(new[] { "1 only", "3 only", "10-49", "50+" }, indicator.DataSeries.Skip(1).Take(4).Select(s => s.Name));
        // Volumes 2 and 9 fall in no bucket. 10 and 49 give 59, and bucket 1 stays at 0 while
        // disabled.
        Assert.Equal(new[] { 0m, 3m, 59m, -50m }, Buckets(indicator, 0));
    }

    [Fact]
    public void WithoutCumulativeTradesEachFragmentIsSizedAloneInHistoryAndLive()
    {
        var indicator = new VelmeNo { CumulativeTrades = false };
        Play(indicator, 2, ("08:27:10", 4), ("08:27:10", 8), ("08:27:40", 3), ("08:27:40", 9));

        // The fragments are 4, 8, 3 and 9, each at least 2 and under 10, so "2+" sums 24 and "10+"
        // stays empty.
        Assert.Equal(new[] { 0m, 24m, 0m, 0m }, Buckets(indicator, 0));
    }

    [Fact]
    public void LiveTradesAddToTheLastBarAndAnUpdateReplacesItsEarlierVersion()
    {
        var indicator = new VelmeNo();
        // The first live fragment grows the last history trade while the history loads; the next grows it again.
        Play(indicator, 5, ("08:27:05", 1), ("08:27:40", 4), ("08:27:40", 3), ("08:27:40", 5), ("08:28:10", -5), ("08:28:10", -10), ("08:28:20", 1));

        // The trade at 08:27:40 grows from 4 to 7 to 12 and counts once, as 12.
        Assert.Equal(new[] { 1m, 12m, 12m, 0m }, Buckets(indicator, 0));
        // Bar 1 adds the merged -15 and the 1: "1 only" reaches 2, and "2+" and "10+" reach 12 -
        // 15 = -3.
        Assert.Equal(new[] { 2m, -3m, -3m, 0m }, Buckets(indicator, 1));

        // A trade that is reported and then updated while the history loads is counted once.
        var waiting = new VelmeNo();
        // Here the responses wait until the end, while the live fragment has already grown the
        // trade that the history request will hold.
        Play(new Chart(TimeSpan.FromMinutes(1)) { AnswersAtOnce = false }, waiting, 2, ("08:27:05", 1), ("08:27:40", 4), ("08:27:40", 8));

        Assert.Equal(new[] { 1m, 12m, 12m, 0m }, Buckets(waiting, 0));
    }

    [Fact]
    public void DivergenceIsMarkedInTheChosenStyleAndANewStateFiresOneAlert()
    {
        var indicator = new VelmeNo { UseAlerts = true, AlertFile = "alert2", MarkerStyle = DivergenceMarker.Cross };
        var chart = Play(indicator, 5, ("08:27:10", 12), ("08:27:20", -1), ("08:28:10", -30), ("08:28:20", 1), ("08:28:30", 1), ("08:28:40", 1), ("08:29:10", 1));
        var up = indicator.DataSeries[5];
        var down = indicator.DataSeries[6];

        Assert.Equal((12m, 0m, VisualMode.Cross), (up[0], down[0], up.VisualType));
        // On bar 1 the big bucket is 12 - 30 = -18 while the small bucket has turned positive, so
        // the mark flips to ▼.
        Assert.Equal((0m, -18m, VisualMode.Cross), (up[1], down[1], down.VisualType));
        Assert.Equal("alert2", Assert.Single(chart.Alerts).File);

        indicator.ShowDivergence = false;
        // With divergence off, the marks on both bars read 0 once the waiting requests are
        // answered.
        chart.AnswerRequests();

        Assert.Equal((0m, 0m), (up[0], down[1]));
    }

    [Fact]
    public void PanelDrawsLegendProblemBannerDiagnosticsAndSideBySideBars()
    {
        // BigBucket = 1 makes the big bucket the same as the small one, which brings up the
        // problem banner.
        var indicator = new VelmeNo { Style = CvdVisualStyle.Histogram, HistLayout = CvdHistogramLayout.SideBySide, ShowDiagnostics = true, BigBucket = 1 };
        var drawn = Drawn(Play(indicator, 0, ("08:27:10", -1), ("08:28:10", 12))).Split(Environment.NewLine);

        Assert.Contains(drawn, line => line.StartsWith("text \"10+\" Arial 12 #FFA8E828"));
        Assert.Contains(drawn, line => line.StartsWith("text \"12\" Arial 12 #FFA8E828"));
        Assert.Contains(drawn, line => line.Contains("the small and big buckets are the same, so it can never fire"));
        Assert.Contains(drawn, line => line.Contains("trades seen: 2   applied: 2"));
        // Four side-by-side bars (bucket 1 on both bars, 2+ and 10+ on the second), the legend's and the banner's backing.
        Assert.Equal(6, drawn.Count(line => line.StartsWith("fill")));

        var quiet = new VelmeNo();
        var chart = new Chart(TimeSpan.FromMinutes(1));
        // A trade with neither side is the only trade, and the panel still reports no trades for
        // the session.
        chart.AddTrade(At("08:27:10"), TradeDirection.Between, 3);
        chart.Load(quiet);
        chart.AnswerRequests();

        Assert.Contains("no trades for this session yet", Drawn(chart));
    }

    [Fact]
    public void WithoutSessionHistoryItAccumulatesLiveTradesAloneAndSaysSo()
    {
        var indicator = new VelmeNo();
        var chart = Play(new Chart(TimeSpan.FromMinutes(1)) { ServesHistory = false }, indicator, 1, ("08:27:10", 12), ("08:27:20", -3));

        // The request for history throws, so the 12 from history is never counted, and only the
        // live -3 is in "2+".
        Assert.Equal(new[] { 0m, -3m, 0m, 0m }, Buckets(indicator, 0));
        Assert.Contains("would not serve session history", Drawn(chart));
    }
}
