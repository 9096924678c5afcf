namespace LANNOLOR.Amelia.Tools.ReportingEngine
{
    /// <summary>
    /// Enum EnumExportTypes
    /// </summary>
    public enum EnumExportTypes
    {
        /// <summary>
        /// The html
        /// </summary>
        Html,

        /// <summary>
        /// The open document
        /// </summary>
        OpenDocument,

        /// <summary>
        /// The open XML
        /// </summary>
        OpenXml,

        /// <summary>
        /// The RTF
        /// </summary>
        Rtf,

        /// <summary>
        /// The PDF
        /// </summary>
        Pdf,

        /// <summary>
        /// The XML
        /// </summary>
        Xml,

        /// <summary>
        /// The CSV
        /// </summary>
        Csv,

        /// <summary>
        /// The XLSX
        /// </summary>
        Xlsx
    }
}
