using System.Windows;
using System.Windows.Controls;

namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>
    /// Chart type of a report chart block.
    /// </summary>
    public enum ReportChartKind
    {
        /// <summary>
        /// Pie is value 0, so a default or unset ReportChartKind is Pie.
        /// </summary>
        Pie,
        Bar,
        StackedBar,
        Burndown
    }
}
