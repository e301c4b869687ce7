// Stand-in for the AutoScript client and instrument: the structures that BriteMex passes to and reads from the client.
using System.Collections.Generic;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace AutoScript.Libraries.SdbMicroscope.Structures
{
    public class StagePosition
    {
        public double? X { get; set; }
        public double? Y { get; set; }
        public double? Z { get; set; }
        public double? R { get; set; }
        public double? T { get; set; }
    }

    public class VacuumSettings
    {
        public string Mode { get; set; }
        public double? Pressure { get; set; }
        public string Gas { get; set; }
    }

    public class Point
    {
        internal readonly double X, Y;

        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public class Rectangle
    {
        internal readonly double Left, Top, Width, Height;

        public Rectangle(double left, double top, double width, double height)
        {
            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }
    }

    public class Region
    {
        public string Type { get; set; }
        public Point Point { get; set; }
        public Rectangle Rectangle { get; set; }
        public List<Point> Vertices { get; set; }
    }

    public class GrabFrameSettings
    {
        internal readonly string Resolution;
        internal readonly double DwellTime;
        internal readonly int BitDepth;
        internal readonly Rectangle ReducedArea;

        public GrabFrameSettings(string resolution, double dwellTime, int bitDepth, Rectangle reducedArea)
        {
            Resolution = resolution;
            DwellTime = dwellTime;
            BitDepth = bitDepth;
            ReducedArea = reducedArea;
        }
    }

    public class AdornedImage
    {
        internal readonly int Width, Height;

        internal AdornedImage(byte[] data, int width, int height)
        {
            Data = data;
            Width = width;
            Height = height;
        }

        public byte[] Data { get; }

        /// <summary>
        /// Save writes only the raw 8-bit grey pixels through ImageSharp, in the format it picks
        /// from the path, with none of the acquisition metadata a real AdornedImage carries.
        /// </summary>
        public void Save(string path)
        {
            using (var image = Image.LoadPixelData<L8>(Data, Width, Height))
            {
                image.Save(path);
            }
        }
    }

    public class AdornedSpectrum
    {
        internal AdornedSpectrum(uint[] data)
        {
            Data = data;
        }

        public uint[] Data { get; }
    }

    public class Element
    {
        internal readonly double KAlpha;

        internal Element(string symbol, double kAlpha)
        {
            Symbol = symbol;
            KAlpha = kAlpha;
        }

        public string Symbol { get; }
    }

    public class CompositionItem
    {
        internal CompositionItem(Element element, double weightPercentage)
        {
            Element = element;
            WeightPercentage = weightPercentage;
        }

        public Element Element { get; }
        public double WeightPercentage { get; }
    }
}
