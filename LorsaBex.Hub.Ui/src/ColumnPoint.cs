namespace LorsaBex.Hub;

/// <summary>One column of ColumnChartView: its value and an optional label drawn under it.</summary>
public sealed record ColumnPoint(string? Label, double Value);
