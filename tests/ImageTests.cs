/*
 * Tests the picture tables that image and chart definitions add to a report. Each test builds a
 * report through the host and takes its one image table. The picture travels as a PNG data URI in
 * the table's extended properties, with its name, description and display size beside it.
 * PictureSize decodes that URI to check the pixel size.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using LANNOLOR.Amelia.MapView.Interface.Services;
using LANNOLOR.Amelia.Tools.ReportingEngine.Example;
using Xunit;

namespace LANNOLOR.Amelia.Tools.ReportingEngine.Tests
{
    public class ImageTests
    {
        private static DataTable ImageTable(DataSet report)
        {
            // Single throws unless exactly one table carries the "Image" property, so each test's
            // template must hold one picture.
            return report.Tables.Cast<DataTable>().Single(t => t.ExtendedProperties.ContainsKey("Image"));
        }

        private static Size PictureSize(DataTable table)
        {
            string data = (string)table.ExtendedProperties["ImageData"];
            Assert.StartsWith("data:image/png;base64,", data);
            // The 22 characters skipped are the "data:image/png;base64," prefix checked on the
            // line above.
            using (Image image = Image.FromStream(new MemoryStream(Convert.FromBase64String(data.Substring(22)))))
            {
                return image.Size;
            }
        }

        [Fact]
        public void FileImageHoldsThePicturesBytesNameAndDescription()
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
            // A blank 30 by 20 bitmap saved to a temporary PNG serves as the file image.
            using (Bitmap bitmap = new Bitmap(30, 20))
            {
                bitmap.Save(file, ImageFormat.Png);
            }
            // AutoHeight is off, so the fixed Height of 120 is used; no width is given.
            Configuration.ImageDefinition image = new Configuration.ImageDefinition { ImagePath = file, Name = "Site plan", NameEnabled = true, Description = "North part", DescriptionEnabled = true, AutoHeight = false, Height = 120 };

            DataTable table = ImageTable(new Host("model.mdb").Report(TestModel.Template(image)));

            // The file's bytes are embedded as they are, without being re-encoded.
            Assert.Equal("data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(file)), table.ExtendedProperties["ImageData"]);
            Assert.Equal("Site plan", table.ExtendedProperties["Name"]);
            Assert.Equal("North part", table.ExtendedProperties["Description"]);
            // With no width given, the width is expected to be "auto".
            Assert.Equal("auto", table.ExtendedProperties["ImageWidth"]);
            Assert.Equal("120", table.ExtendedProperties["ImageHeight"]);
        }

        [Fact]
        public void MapImageIsTakenAtTheBookmarkAndTheMapGoesBack()
        {
            Host host = new Host("model.mdb");
            // The current extent is kept so the test can check that it is restored after the
            // picture is taken.
            MapExtent former = host.Bookmarks.Extent;
            MapExtent centre = new MapExtent { XMin = 10, YMin = 10, XMax = 20, YMax = 20 };
            host.Bookmarks.Bookmarks["Centre"] = centre;
            Configuration.ImageDefinition image = new Configuration.ImageDefinition { ImageSourceType = Configuration.ImageSourceTypeEnum.Map, BookmarkEnabled = true, Bookmark = "Centre", Name = "Map", NameEnabled = false };

            DataTable table = ImageTable(host.Report(TestModel.Template(image)));

            // The map picture is expected to be 400 by 300 pixels, whatever the bookmark's extent.
            Assert.Equal(new Size(400, 300), PictureSize(table));
            // Exactly one extent is drawn, and it is the bookmark's.
            Assert.Equal(new[] { centre }, host.MapView.ExtentsDrawn);
            // Same requires the very extent object from before, not an equal copy.
            Assert.Same(former, host.Bookmarks.Extent);
            // NameEnabled is false, so no Name key is written, and with no description set no
            // Description key appears either.
            Assert.False(table.ExtendedProperties.ContainsKey("Name"));
            Assert.False(table.ExtendedProperties.ContainsKey("Description"));
        }

        [Fact]
        public void ResultMapIsTheEnginesOwnBlankPicture()
        {
            Configuration.ImageDefinition image = new Configuration.ImageDefinition { ImageSourceType = Configuration.ImageSourceTypeEnum.ResultMap };

            // A result map gives a 100 by 100 picture with no map drawing involved.
            Assert.Equal(new Size(100, 100), PictureSize(ImageTable(new Host("model.mdb").Report(TestModel.Template(image)))));
        }

        [Fact]
        public void ChartGivesItsPictureOfTheDefinitionsSize()
        {
            Configuration.ChartDefinition chart = new Configuration.ChartDefinition { Name = "Levels", NameEnabled = true, Width = 320, Height = 180 };

            DataTable table = ImageTable(new Host("model.mdb").Report(TestModel.Template(chart)));

            Assert.Equal(new Size(320, 180), PictureSize(table));
            // The chart's size is stored as text, matching the pixel size checked above.
            Assert.Equal("320", table.ExtendedProperties["ImageWidth"]);
            Assert.Equal("180", table.ExtendedProperties["ImageHeight"]);
            Assert.Equal("Levels", table.ExtendedProperties["Name"]);
        }

        [Fact]
        public void CalibrationTemplateGivesDescriptionAndChart()
        {
            Host host = new Host("model.mdb");
            // The predefined calibration template is used as it is, with no tables of the model's
            // own.
            DataSet report = host.Report(Predefinitions.Calibration);

            Assert.NotNull(report.Tables["Model description"]);
            DataTable chart = ImageTable(report);
            Assert.Equal("chart #1", chart.ExtendedProperties["Name"]);
            Assert.Equal("test", chart.ExtendedProperties["Description"]);
            // The template's chart is expected to be 500 by 300 pixels.
            Assert.Equal(new Size(500, 300), PictureSize(chart));
        }
    }
}
