// Does the platform's part for one chart, through the stand-in in stubs/ATAS: reads a CSV of executed
// trade fragments, loads VelmeNo with the settings given, plays the rest of the trades live, and prints
// each bar, the alerts and what the indicator drew.
//
// Replay TRADES.csv [--period=MINUTES] [--live-from=TIME] [--no-history] [--tz=HOURS] [Name=Value ...]

using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;

using ATAS.Indicators;

var culture = CultureInfo.InvariantCulture;
string Option(string name) => args.FirstOrDefault(a => a.StartsWith($"--{name}="))?.Split('=', 2)[1];

var trades = File.ReadLines(args[0]).Skip(1).Where(line => line.Trim() != "").Select(line => line.Split(',')).Select(f => (
    Time: DateTime.Parse(f[0], culture),
    Direction: Enum.Parse<TradeDirection>(f[1].Trim(), true),
    Volume: decimal.Parse(f[2], culture))).ToList();
string liveFrom = Option("live-from");
DateTime live = liveFrom != null ? DateTime.Parse(liveFrom, culture) : DateTime.MaxValue;

var chart = new Chart(TimeSpan.FromMinutes(double.Parse(Option("period") ?? "1", culture)), int.Parse(Option("tz") ?? "0", culture))
{
    ServesHistory = !args.Contains("--no-history")
};

var indicator = new VelmeNo.VelmeNo();
foreach (string setting in args.Skip(1).Where(a => !a.StartsWith("--")))
{
    string[] pair = setting.Split('=', 2);
    var property = typeof(VelmeNo.VelmeNo).GetProperty(pair[0]) ?? throw new ArgumentException($"no setting named {pair[0]}");
    property.SetValue(indicator, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(pair[1]));
}

foreach (var trade in trades.Where(t => t.Time < live))
    chart.AddTrade(trade.Time, trade.Direction, trade.Volume);
chart.Load(indicator);
foreach (var trade in trades.Where(t => t.Time >= live))
    chart.AddTrade(trade.Time, trade.Direction, trade.Volume);
chart.AnswerRequests();

var series = indicator.DataSeries;
Console.WriteLine($"panel {indicator.Panel}: " + string.Join(", ", series.Select(s => $"{s.Name} ({s.VisualType})")));
Console.WriteLine("bar  time    " + string.Join("", series.Skip(1).Take(4).Select(s => $"{s.Name,10}")) + "  divergence");
for (int bar = 0; bar < chart.BarCount; bar++)
{
    string mark = series[5][bar] != 0m ? $"▲ {series[5].VisualType} {series[5][bar]:N0}"
        : series[6][bar] != 0m ? $"▼ {series[6].VisualType} {series[6][bar]:N0}" : "";
    Console.WriteLine($"{bar,-4} {chart.BarTime(bar):HH:mm}  " + string.Join("", series.Skip(1).Take(4).Select(s => $"{s[bar],10:N0}")) + $"  {mark}");
}

foreach (var alert in chart.Alerts)
    Console.WriteLine($"alert {alert.File}: {alert.Message}");

Console.WriteLine("drawn:");
chart.Render(Console.Out);
