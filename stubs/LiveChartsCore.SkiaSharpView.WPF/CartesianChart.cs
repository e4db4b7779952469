// Stand-in for LiveChartsCore.SkiaSharpView.WPF (a chart renderer): a plain control so that
// PlayerHistoryChart.xaml loads as written. It draws nothing.
using System.Windows.Controls;

namespace LiveChartsCore.SkiaSharpView.WPF;

public class CartesianChart : Control
{
}
