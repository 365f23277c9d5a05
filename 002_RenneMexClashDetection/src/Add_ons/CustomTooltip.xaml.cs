/*
 * Lets LiveCharts use this WPF control as a chart tooltip. The chart assigns Data on hover; the
 * setter raises a change notification and points ItemsList at the hovered points, so one item
 * shows per point.
 */
using LiveCharts;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace RenneMex.Clash_Detection.Add_ons
{
    /// <summary>
    /// Interaction logic for CustomTooltip.xaml
    /// </summary>
    public partial class CustomTooltip : UserControl, LiveCharts.Wpf.IChartTooltip, INotifyPropertyChanged
    {
        LiveCharts.Wpf.TooltipData _data;
        public CustomTooltip()
        {
            RenneMex.UI.AppearanceResources.EnsureLoaded();
            InitializeComponent();
            // Setting the control as its own DataContext lets bindings in its markup resolve
            // against Data and SelectionMode.
            this.DataContext = this;
        }
        //This is for the selection mode, this is purely for preference
        public TooltipSelectionMode? SelectionMode { get; set; }
        public LiveCharts.Wpf.TooltipData Data
        {
            get { return _data; }
            set
            {
                _data = value;
                OnPropertyChanged("Data");

                // A null assignment still notifies, but ItemsList keeps showing the previous
                // points.
                if (_data != null)
                {
                    //Bind our items control to our series.
                    ItemsList.ItemsSource = _data.Points;
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged; 

        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
