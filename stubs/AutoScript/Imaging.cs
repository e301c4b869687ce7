// Stand-in for the AutoScript client and instrument: frame grabs and auto functions over a simulated specimen.
using System;
using AutoScript.Libraries.SdbMicroscope.Structures;

namespace AutoScript.Clients
{
    // The simulated specimen: a checkerboard of two signal levels fixed in stage coordinates, with its surface at a fixed height.
    internal static class SpecimenSurface
    {
        internal const double Square = 5e-6, Dark = 0.25, Bright = 0.6, Height = 0.0098;

        internal static double Signal(double x, double y)
        {
            return (((long)Math.Floor(x / Square) + (long)Math.Floor(y / Square)) & 1) == 0 ? Dark : Bright;
        }
    }

    public class Imaging
    {
        private readonly SdbMicroscopeClient client;
        internal int ActiveView = 1, ActiveDevice = 1;
        internal bool Acquiring;

        internal Imaging(SdbMicroscopeClient client)
        {
            this.client = client;
        }

        public void SetActiveView(int view)
        {
            if (view < 1 || view > 4)
                throw new ArgumentOutOfRangeException(nameof(view), view, "Views are 1 to 4.");
            ActiveView = view;
        }

        public void SetActiveDevice(int device)
        {
            ActiveDevice = device;
        }

        public void StartAcquisition()
        {
            Acquiring = true;
        }

        public void StopAcquisition()
        {
            Acquiring = false;
        }

        public AdornedImage GrabFrame(GrabFrameSettings settings)
        {
            var beam = client.Beams.ElectronBeam;
            var area = settings.ReducedArea;
            if (settings.DwellTime <= 0 || settings.BitDepth != 8 || area.Left < 0 || area.Top < 0 || area.Width <= 0
                || area.Height <= 0 || area.Left + area.Width > 1 + 1e-9 || area.Top + area.Height > 1 + 1e-9)
                throw new ArgumentException("The frame settings are outside the instrument's range.");
            beam.Scanning.Resolution.Value = settings.Resolution;
            string[] size = settings.Resolution.Split('x');
            int frameWidth = int.Parse(size[0]), frameHeight = int.Parse(size[1]);
            int left = (int)Math.Round(area.Left * frameWidth), top = (int)Math.Round(area.Top * frameHeight);
            int width = Math.Max(1, (int)Math.Round(area.Width * frameWidth));
            int height = Math.Max(1, (int)Math.Round(area.Height * frameHeight));
            client.Run(width * (double)height * settings.DwellTime);

            double pixel = beam.HorizontalFieldWidth.Value / frameWidth;
            double gain = 4 * client.Detector.Contrast.Value, offset = 2 * client.Detector.Brightness.Value - 1;
            var stage = client.Specimen.Stage.CurrentPosition;
            var data = new byte[width * height];
            for (int row = 0; row < height && beam.IsOn; row++)
            {
                double y = stage.Y.Value - (top + row + 0.5 - frameHeight / 2.0) * pixel;
                for (int column = 0; column < width; column++)
                {
                    double x = stage.X.Value + (left + column + 0.5 - frameWidth / 2.0) * pixel;
                    double level = SpecimenSurface.Signal(x, y) * gain + offset;
                    data[row * width + column] = (byte)Math.Round(255 * Math.Clamp(level, 0, 1));
                }
            }
            return new AdornedImage(data, width, height);
        }
    }

    public class AutoFunctions
    {
        private const double Duration = 0.05;
        private readonly SdbMicroscopeClient client;
        internal double StigmatorX = 0.3, StigmatorY = -0.2;

        internal AutoFunctions(SdbMicroscopeClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// Auto focus here takes no images: after the fixed 0.05 s wait it sets the working
        /// distance to the fixed surface height less stage Z, e.g. 0.0098 m at Z = 0, whereas the
        /// real routine finds focus by imaging.
        /// </summary>
        public void RunAutoFocus()
        {
            client.Run(Duration);
            client.Beams.ElectronBeam.WorkingDistance.Value = SpecimenSurface.Height - client.Specimen.Stage.CurrentPosition.Z.Value;
        }

        // Maps the darkest signal to 0 and the brightest to full scale in a frame's gray = signal * 4c + 2b - 1.
        public void RunAutoCb()
        {
            client.Run(Duration);
            double gain = 1 / (SpecimenSurface.Bright - SpecimenSurface.Dark);
            client.Detector.Contrast.Value = gain / 4;
            client.Detector.Brightness.Value = (1 - SpecimenSurface.Dark * gain) / 2;
        }

        /// <summary>
        /// Auto stigmator only zeroes two stored values after the fixed wait, and no frame depends
        /// on them, unlike a real stigmator correction.
        /// </summary>
        public void RunAutoStigmator()
        {
            client.Run(Duration);
            StigmatorX = 0;
            StigmatorY = 0;
        }
    }
}
