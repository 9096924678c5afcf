// Stand-ins for the host application's map view. The map renderer is not rebuilt: the map's
// picture is a blank bitmap of a set size.
using System.Collections.Generic;
using System.Drawing;

namespace LANNOLOR.Amelia.MapView.Interface.Services
{
    public interface IMapViewLayers
    {
        Image Bitmap { get; }
    }

    public interface IMapBookmarkManager
    {
        MapExtent GetExtent();
        void ZoomTo(string bookmark);
        void ZoomTo(MapExtent extent);
    }

    /// <summary>
    /// A rectangle of the map.
    /// </summary>
    public class MapExtent
    {
        public double XMin { get; set; }
        public double YMin { get; set; }
        public double XMax { get; set; }
        public double YMax { get; set; }
    }

    /// <summary>
    /// The map's extent and its named bookmarks.
    /// </summary>
    public class MapBookmarkManager : IMapBookmarkManager
    {
        public MapBookmarkManager()
        {
            Extent = new MapExtent();
            Bookmarks = new Dictionary<string, MapExtent>();
        }

        public MapExtent Extent { get; set; }
        public Dictionary<string, MapExtent> Bookmarks { get; private set; }

        public MapExtent GetExtent()
        {
            return Extent;
        }

        public void ZoomTo(string bookmark)
        {
            Extent = Bookmarks[bookmark];
        }

        public void ZoomTo(MapExtent extent)
        {
            Extent = extent;
        }
    }

    /// <summary>
    /// The map's drawing: a blank bitmap; the extent of each drawing is kept.
    /// </summary>
    public class MapViewLayers : IMapViewLayers
    {
        private readonly MapBookmarkManager _bookmarkManager;

        public MapViewLayers(MapBookmarkManager bookmarkManager, int width, int height)
        {
            _bookmarkManager = bookmarkManager;
            Width = width;
            Height = height;
            ExtentsDrawn = new List<MapExtent>();
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public List<MapExtent> ExtentsDrawn { get; private set; }

        public Image Bitmap
        {
            get
            {
                ExtentsDrawn.Add(_bookmarkManager.Extent);
                Bitmap bitmap = new Bitmap(Width, Height);
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                }
                return bitmap;
            }
        }
    }
}
