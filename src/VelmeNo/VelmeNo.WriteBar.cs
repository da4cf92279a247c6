namespace VelmeNo;

public partial class VelmeNo
{
    /// <summary>
    /// Writes one bar: each bucket's sum over the bar's window (rolling or session) from the prefix
    /// sums, the bar's divergence state and mark, and on the chart's last bar the alert for a new state.
    /// </summary>
    private void WriteBar(int bar)
    {
        int start = WindowStart(bar);
        for (int b = 0; b < BucketCount; b++)
            _series[b][bar] = _prefix[b][bar] - (start > 0 ? _prefix[b][start - 1] : 0m);

        decimal small = _series[_smallBucket - 1][bar];
        decimal big = _series[_bigBucket - 1][bar];

        sbyte state = 0;
        if (_showDivergence)
        {
            if (big > 0m && small < 0m)
                state = 1;
            else if (big < 0m && small > 0m)
                state = -1;
        }

        _divState[bar] = state;
        _divUp[bar] = state > 0 ? big : 0m;
        _divDn[bar] = state < 0 ? big : 0m;

        if (!_useAlerts || state == 0 || bar != CurrentBar - 1 || bar == _lastAlertBar)
            return;

        sbyte previous = bar > 0 ? _divState[bar - 1] : (sbyte)0;
        if (state == previous)
            return;

        _lastAlertBar = bar;
        AddAlert(_alertFile, $"Divergence {(state > 0 ? "▲" : "▼")}: bucket {_bigBucket} ({BucketLabel(_bigBucket - 1)}) {big:N0} against bucket {_smallBucket} ({BucketLabel(_smallBucket - 1)}) {small:N0}");
    }
}
