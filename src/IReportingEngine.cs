using System.Collections.Generic;

namespace LANNOLOR.Amelia.Tools.ReportingEngine
{
    /// <summary>
    ///     Interface IReportingEngine
    /// </summary>
    public interface IReportingEngine
    {
        /// <summary>
        ///     Gets the configurations.
        /// </summary>
        /// <value>The configurations.</value>
        List<Configuration> Configurations { get; }

        /// <summary>
        ///     Gets or sets the configuration.
        /// </summary>
        /// <value>The configuration.</value>
        Configuration Configuration { get; set; }

        /// <summary>
        ///     Runs this instance to generate report.
        /// </summary>
        /// <returns> filename of main report</returns>
        string Run();
    }
}
