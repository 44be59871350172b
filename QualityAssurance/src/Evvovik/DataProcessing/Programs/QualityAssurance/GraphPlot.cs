/*
 * Supplies a bound OxyPlot model laid out for a modulation transfer function chart: the
 * constructor creates an empty model, then SetUpModel adds legend settings and two linear axes.
 * Replacing PlotModel raises a change notification through the base data context, so a bound view
 * picks up the new model.
 */
namespace Evvovik.DataProcessing.Programs.QualityAssurance
{
    using OxyPlot;
    using OxyPlot.Axes;


    /// <summary>
    /// Class containing the data for the plot.
    /// </summary>
    public class GraphPlot : QualityAssuranceDataContext
    {
        private PlotModel _plotModel;

        /// <summary>
        /// Gets or sets the plot model.
        /// </summary>
        /// <value>The plot model.</value>
        public PlotModel PlotModel
        {
            get
            {
                return _plotModel;
            }
            set
            {
                _plotModel = value;
                // The name passed here must match the property name, or bound views will not
                // refresh.
                RaisePropertyChanged("PlotModel");
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GraphPlot"/> class.
        /// </summary>
        public GraphPlot()
        {
            PlotModel = new PlotModel();
            // Must run after the model is assigned; each further call adds another pair of axes to
            // the current model.
            SetUpModel();
        }

        /// <summary>
        /// Sets up model.
        /// </summary>
        public void SetUpModel()
        {
            PlotModel.LegendTitle = "Legend";
            PlotModel.LegendOrientation = LegendOrientation.Horizontal;
            PlotModel.LegendPlacement = LegendPlacement.Outside;
            PlotModel.LegendPosition = LegendPosition.TopRight;
            // An alpha of 200 out of 255 leaves the white legend background slightly transparent.
            PlotModel.LegendBackground = OxyColor.FromAColor(200, OxyColors.White);
            PlotModel.LegendBorder = OxyColors.Black;
            PlotModel.IsLegendVisible = false;

            // The bottom axis starts at a range of 0 to 5, and the left axis below starts at 0 to
            // 1.
            var xAxis = new LinearAxis(AxisPosition.Bottom, 0, 5);
            xAxis.MajorGridlineStyle = LineStyle.Solid;
            xAxis.MinorGridlineStyle = LineStyle.Dot;
            xAxis.Title = "Frequency Sampling (lp/mm)";
            PlotModel.Axes.Add(xAxis);

            var yAxis = new LinearAxis(AxisPosition.Left, 0, 1);
            yAxis.MajorGridlineStyle = LineStyle.Solid;
            yAxis.MinorGridlineStyle = LineStyle.Dot;
            yAxis.Title = "Modulation Transfer Function";
            PlotModel.Axes.Add(yAxis);

        }

    }
}
