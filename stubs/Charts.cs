// Stand-in for the chart renderer (DevExpress.XtraCharts, DevExpress.Utils). The renderer is not
// rebuilt: the chart keeps its layout as text and gives a blank picture of its size.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace DevExpress.Utils
{
    /// <summary>
    /// Holds only True, unlike the DevExpress enum, which also has False and Default.
    /// </summary>
    public enum DefaultBoolean
    {
        True
    }
}

namespace DevExpress.XtraCharts
{
    /// <summary>
    /// Holds only Left, unlike the DevExpress enum, which also offers Center, Right and outside
    /// positions.
    /// </summary>
    public enum LegendAlignmentHorizontal
    {
        Left
    }

    /// <summary>
    /// Holds only BottomOutside, unlike the DevExpress enum, which also has Top, Center, Bottom and
    /// TopOutside.
    /// </summary>
    public enum LegendAlignmentVertical
    {
        BottomOutside
    }

    public class Legend
    {
        public DevExpress.Utils.DefaultBoolean Visibility { get; set; }
        public LegendAlignmentHorizontal AlignmentHorizontal { get; set; }
        public LegendAlignmentVertical AlignmentVertical { get; set; }
    }

    public class ChartControl
    {
        public ChartControl()
        {
            Legend = new Legend();
            Width = 200;
            Height = 100;
        }

        public Legend Legend { get; private set; }
        public int Width { get; set; }
        public int Height { get; set; }

        /// <summary>
        /// Writes the layout as lines of name=value.
        /// </summary>
        public void SaveToStream(Stream stream)
        {
            StreamWriter writer = new StreamWriter(stream);
            writer.WriteLine("Legend.Visibility={0}", Legend.Visibility);
            writer.WriteLine("Legend.AlignmentHorizontal={0}", Legend.AlignmentHorizontal);
            writer.WriteLine("Legend.AlignmentVertical={0}", Legend.AlignmentVertical);
            writer.Flush();
        }

        /// <summary>
        /// Takes the layout that SaveToStream wrote.
        /// </summary>
        public void LoadFromStream(Stream stream)
        {
            Dictionary<string, string> layout = new StreamReader(stream).ReadToEnd()
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
            string value;
            if (layout.TryGetValue("Legend.Visibility", out value))
            {
                Legend.Visibility = (DevExpress.Utils.DefaultBoolean)Enum.Parse(typeof(DevExpress.Utils.DefaultBoolean), value);
            }
            if (layout.TryGetValue("Legend.AlignmentHorizontal", out value))
            {
                Legend.AlignmentHorizontal = (LegendAlignmentHorizontal)Enum.Parse(typeof(LegendAlignmentHorizontal), value);
            }
            if (layout.TryGetValue("Legend.AlignmentVertical", out value))
            {
                Legend.AlignmentVertical = (LegendAlignmentVertical)Enum.Parse(typeof(LegendAlignmentVertical), value);
            }
        }

        /// <summary>
        /// Writes the chart's picture: blank, of the chart's size.
        /// </summary>
        public void ExportToImage(Stream stream, ImageFormat format)
        {
            using (Bitmap bitmap = new Bitmap(Width, Height))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                }
                bitmap.Save(stream, format);
            }
        }
    }
}
