namespace LANNOLOR.Amelia.Tools.Reporting.Interface
{
    /// <summary>
    /// The kinds of status table a report can hold.
    /// </summary>
    public enum StatusTable
    {
        /// <summary>
        /// A table of its own key-value items (CommonStatusTable).
        /// </summary>
        Common,

        /// <summary>
        /// The simulation modules of the model (ReportingModelModules).
        /// </summary>
        ModelModules
    }
}
