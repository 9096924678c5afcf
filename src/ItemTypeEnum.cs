namespace LANNOLOR.Amelia.Tools.ReportingEngine
{
    /// <summary>
    /// Enum ItemTypeEnum
    /// </summary>
    public enum ItemTypeEnum
    {
        /// <summary>
        /// The global
        /// </summary>
        Global,

        /// <summary>
        /// The node
        /// </summary>
        Node,

        /// <summary>
        /// The reach
        /// </summary>
        Reach,

        /// <summary>
        /// The catchment
        /// </summary>
        Catchment,

        /// <summary>
        /// The pump
        /// </summary>
        Pump,

        /// <summary>
        /// The weir
        /// </summary>
        Weir
    }
}
