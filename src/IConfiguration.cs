using System;
using System.Collections.Generic;

namespace LANNOLOR.Amelia.Tools.ReportingEngine
{
    /// <summary>
    ///     Interface IConfiguration
    /// </summary>
    public interface IConfiguration
    {
        /// <summary>
        ///     Gets or sets the unique ID.
        /// </summary>
        /// <value>The unique ID.</value>
        Guid Guid { get; set; }

        /// <summary>
        ///     Gets or sets the title.
        /// </summary>
        /// <value>The title of the report</value>
        string Title { get; set; }

        /// <summary>
        ///     Gets or sets the type of the configuration.
        /// </summary>
        /// <value>The type of the configuration.</value>
        Configuration.ConfigurationTypeEnum ConfigurationType { get; set; }

        /// <summary>
        ///     Gets or sets the model summary.
        /// </summary>
        /// <value>The model summary.</value>
        Configuration.ModelSummaryClass ModelSummary { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether [tables enabled].
        /// </summary>
        /// <value><c>true</c> if [tables enabled]; otherwise, <c>false</c>.</value>
        bool TablesEnabled { get; set; }

        /// <summary>
        ///     Gets the model setup tables.
        /// </summary>
        /// <value>The model setup tables.</value>
        List<Configuration.BaseTable> ModelSetupTables { get; }

        /// <summary>
        ///     Gets the results.
        /// </summary>
        /// <value>The results.</value>
        List<Configuration.Result> Results { get; }

        /// <summary>
        ///     Gets the joins.
        /// </summary>
        /// <value>The joins.</value>
        List<Configuration.Join> Joins { get; }

        /// <summary>
        ///     Gets or sets a value indicating whether [images enabled].
        /// </summary>
        /// <value><c>true</c> if [images enabled]; otherwise, <c>false</c>.</value>
        bool ImagesEnabled { get; set; }

        /// <summary>
        ///     Gets the images.
        /// </summary>
        /// <value>The images.</value>
        List<Configuration.ImageDefinition> Images { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether [charts enabled].
        /// </summary>
        /// <value><c>true</c> if [charts enabled]; otherwise, <c>false</c>.</value>
        bool ChartsEnabled { get; set; }

        /// <summary>
        ///     Gets the charts.
        /// </summary>
        /// <value>The charts.</value>
        List<Configuration.ChartDefinition> Charts { get; set; }

        /// <summary>
        ///     Gets the objects ordered.
        /// </summary>
        /// <value>The objects ordered.</value>
        List<Configuration.BaseObject> ObjectsOrdered { get; }

        /// <summary>
        ///     Gets or sets a value indicating whether [use style].
        /// </summary>
        /// <value><c>true</c> if [use style]; otherwise, <c>false</c>.</value>
        bool UseStyle { get; set; }

        /// <summary>
        ///     Gets or sets the name of the style file.
        /// </summary>
        /// <value>The name of the style file.</value>
        string StyleFileName { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether [copy style file to target].
        /// </summary>
        /// <value><c>true</c> if [copy style file to target]; otherwise, <c>false</c>.</value>
        bool CopyStyleFileToTarget { get; set; }

        /// <summary>
        ///     Gets or sets the name of the target file.
        /// </summary>
        /// <value>The name of the target file.</value>
        string TargetFileName { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether [target file name keep existing].
        /// </summary>
        /// <value><c>true</c> if [target file name keep existing]; otherwise, <c>false</c>.</value>
        bool TargetFileNameKeepExisting { get; set; }

        /// <summary>
        ///     Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        string Name { get; set; }

        /// <summary>
        ///     Gets or sets the comment.
        /// </summary>
        /// <value>The comment.</value>
        string Comment { get; set; }

        /// <summary>
        ///     Gets or sets the name of the configuration file.
        /// </summary>
        /// <value>The name of the configuration file.</value>
        /// <remarks>The file name of the xsd template file that was loaded</remarks>
        string ConfigurationFileName { get; set; }

        /// <summary>
        ///     Clones this instance.
        /// </summary>
        /// <returns>Configuration.</returns>
        Configuration Clone();
    }
}
