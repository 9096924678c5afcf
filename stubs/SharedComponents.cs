// Stand-ins for the host application's shared components and its configuration files.
using System;
using System.IO;

namespace LANNOLOR.Amelia.SharedComponents
{
    public class Point2D
    {
        public Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public static class GeoAPIHelper
    {
        /// <summary>
        /// The host's user unit is the map's own unit here, so the value is returned as it is.
        /// </summary>
        public static double ConvertGeoCoordicateToUserUnit(double value)
        {
            return value;
        }
    }
}

namespace LANNOLOR.DHIfl
{
    public enum LANNOLORProductAreas
    {
        Amelia200
    }

    public static class LANNOLORConfigFiles
    {
        /// <summary>
        /// The folder of a product area's installation, under the machine's common application data.
        /// </summary>
        public static void GetProgramPath(LANNOLORProductAreas area, string subPath, out string path)
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            path = Path.Combine(folder, "LANNOLOR", area.ToString(), subPath.Replace('\\', Path.DirectorySeparatorChar));
        }
    }
}
