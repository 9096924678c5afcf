// Stand-in for the document converter (DevExpress.XtraRichEdit, .API.Native, DevExpress.XtraPrinting),
// handed on to LibreOffice (soffice --headless --convert-to): the HTML document that is loaded is
// written as it is, or converted to Word, RTF, OpenDocument or PDF.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using DevExpress.XtraPrinting;
using DevExpress.XtraRichEdit.API.Native;

namespace DevExpress.XtraRichEdit
{
    public enum DocumentFormat
    {
        Html,
        OpenXml,
        Rtf,
        OpenDocument
    }

    public class RichEditDocumentServer : IDisposable
    {
        private byte[] _html = new byte[0];

        public RichEditDocumentServer()
        {
            Document = new Document();
        }

        public Document Document { get; private set; }

        /// <summary>
        /// Does nothing in this stub, unlike DevExpress, where BeginUpdate and EndUpdate suspend
        /// and resume the document's updates.
        /// </summary>
        public void BeginUpdate()
        {
        }

        public void EndUpdate()
        {
        }

        /// <summary>
        /// Loads an HTML document.
        /// </summary>
        public void LoadDocument(Stream stream, DocumentFormat format)
        {
            // This stub loads only HTML; DevExpress also loads RTF, Word and OpenDocument files.
            if (format != DocumentFormat.Html)
            {
                throw new NotSupportedException("Only HTML documents are loaded.");
            }
            MemoryStream memory = new MemoryStream();
            stream.CopyTo(memory);
            _html = memory.ToArray();
            Document = new Document(System.Text.Encoding.UTF8.GetString(_html));
        }

        /// <summary>
        /// The other formats come from LibreOffice run on the loaded HTML, where DevExpress writes
        /// them itself from its document model.
        /// </summary>
        public void SaveDocument(string fileName, DocumentFormat format)
        {
            switch (format)
            {
                case DocumentFormat.Html:
                    File.WriteAllBytes(fileName, _html);
                    break;
                case DocumentFormat.OpenXml:
                    File.WriteAllBytes(fileName, Convert("docx:\"MS Word 2007 XML\"", "docx"));
                    break;
                case DocumentFormat.Rtf:
                    File.WriteAllBytes(fileName, Convert("rtf", "rtf"));
                    break;
                case DocumentFormat.OpenDocument:
                    File.WriteAllBytes(fileName, Convert("odt", "odt"));
                    break;
            }
        }

        /// <summary>
        /// The options are ignored here, unlike DevExpress, which applies them to the PDF.
        /// </summary>
        public void ExportToPdf(Stream stream, PdfExportOptions options)
        {
            byte[] pdf = Convert("pdf", "pdf");
            stream.Write(pdf, 0, pdf.Length);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Converts the loaded HTML with LibreOffice and gives the converted file's bytes.
        /// </summary>
        private byte[] Convert(string filter, string extension)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            try
            {
                string source = Path.Combine(folder, "report.html");
                File.WriteAllBytes(source, _html);
                ProcessStartInfo startInfo = new ProcessStartInfo("soffice")
                {
                    Arguments = string.Format("-env:UserInstallation=file://{0}/profile --headless --infilter=\"HTML (StarWriter)\" --convert-to {1} --outdir \"{0}\" \"{2}\"", folder, filter, source),
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (Process process = Process.Start(startInfo))
                {
                    string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    string target = Path.Combine(folder, "report." + extension);
                    if (!File.Exists(target))
                    {
                        throw new IOException("The document could not be converted: " + output);
                    }
                    return File.ReadAllBytes(target);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}

namespace DevExpress.XtraRichEdit.API.Native
{
    /// <summary>
    /// The loaded document: its tables.
    /// </summary>
    public class Document
    {
        public Document(string html = "")
        {
            Tables = new List<Table>();
            // Tables are only counted from the HTML's table tags, unlike DevExpress, which builds
            // them from the loaded document.
            foreach (Match match in Regex.Matches(html, "<table\\b", RegexOptions.IgnoreCase))
            {
                Tables.Add(new Table());
            }
        }

        public List<Table> Tables { get; private set; }
    }

    /// <summary>
    /// A table of the document. LibreOffice's Word files are Word's own layout, so nothing is to change.
    /// </summary>
    public class Table
    {
        public void MakeWordCompatible()
        {
        }
    }
}

namespace DevExpress.XtraPrinting
{
    public enum PdfJpegImageQuality
    {
        Highest
    }

    public class PdfExportOptions
    {
        public PdfExportOptions()
        {
            DocumentOptions = new PdfDocumentOptions();
        }

        public bool Compressed { get; set; }
        public bool ConvertImagesToJpeg { get; set; }
        public PdfJpegImageQuality ImageQuality { get; set; }
        public PdfDocumentOptions DocumentOptions { get; private set; }
    }

    public class PdfDocumentOptions
    {
        public string Application { get; set; }
        public string Title { get; set; }
    }
}
