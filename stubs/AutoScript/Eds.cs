// Stand-in for the AutoScript client and instrument: the EDS detector, collecting spectra of the simulated specimen.
using System;
using System.Collections.Generic;
using System.Linq;
using AutoScript.Libraries.SdbMicroscope.Structures;

namespace AutoScript.Clients
{
    public class Analysis
    {
        internal Analysis(SdbMicroscopeClient client)
        {
            Eds = new Eds(client);
        }

        public Eds Eds { get; }
    }

    public class Eds
    {
        // Channels of 10 eV up to 20 keV, a fixed count rate, and K-alpha peaks 130 eV wide at half height.
        private const int Channels = 2000;
        private const double ChannelWidth = 0.01, CountRate = 100000, LiveTime = 0.1, Sigma = 0.130 / 2.3548;
        private static readonly Element[] Lines =
        {
            new Element("C", 0.277), new Element("O", 0.525), new Element("Na", 1.041), new Element("Mg", 1.254),
            new Element("Al", 1.487), new Element("Si", 1.740), new Element("P", 2.013), new Element("S", 2.308),
            new Element("K", 3.314), new Element("Ca", 3.692), new Element("Ti", 4.511), new Element("Cr", 5.415),
            new Element("Fe", 6.404), new Element("Ni", 7.478), new Element("Cu", 8.048), new Element("Zn", 8.639)
        };
        // The simulated specimen's elements and their weight fractions.
        private static readonly Dictionary<string, double> Specimen = new Dictionary<string, double>
        {
            { "O", 0.46 }, { "Al", 0.08 }, { "Si", 0.28 }, { "Fe", 0.18 }
        };
        private readonly SdbMicroscopeClient client;
        private uint[] collected = new uint[Channels];

        internal Eds(SdbMicroscopeClient client)
        {
            this.client = client;
        }

        public void ResetSpectrum()
        {
            collected = new uint[Channels];
        }

        public AdornedSpectrum GetSpectrum()
        {
            client.Run(LiveTime);
            if (client.Beams.ElectronBeam.IsOn)
            {
                uint[] readout = Collect(CountRate * LiveTime);
                for (int i = 0; i < Channels; i++)
                    collected[i] += readout[i];
            }
            return new AdornedSpectrum((uint[])collected.Clone());
        }

        public AdornedSpectrum AcquireSpectrum(Region region, double maxTime, int maxCounts)
        {
            bool missing = region.Type == "Point" ? region.Point == null
                : region.Type == "Rectangle" ? region.Rectangle == null
                : region.Type == "Polygon" ? region.Vertices == null || region.Vertices.Count < 3
                : region.Type != "FullFrame";
            if (missing)
                throw new ArgumentException("The region is not one the detector can collect from.");
            string mode = region.Type == "FullFrame" ? "FullFrame" : "External";
            if (client.Beams.ElectronBeam.Scanning.Mode.Value != mode)
                throw new InvalidOperationException("A " + region.Type + " region needs the " + mode + " scan mode.");
            if (!client.Beams.ElectronBeam.IsOn)
                throw new InvalidOperationException("The electron beam is off.");
            double time = Math.Min(maxTime, maxCounts / CountRate);
            client.Run(time);
            return new AdornedSpectrum(Collect(Math.Min(time * CountRate, maxCounts)));
        }

        public List<Element> GetPeakId(AdornedSpectrum spectrum)
        {
            return Lines.Where(line =>
            {
                double net = NetArea(spectrum.Data, line, out double background);
                return net > 3 * Math.Sqrt(Math.Max(background, 1)) && net > 0.1 * background;
            }).ToList();
        }

        public List<CompositionItem> GetComposition(AdornedSpectrum spectrum, List<Element> elements)
        {
            var areas = elements.Select(element => Math.Max(0, NetArea(spectrum.Data, element, out _))).ToList();
            double total = areas.Sum();
            return elements.Select((element, i) => new CompositionItem(element, total > 0 ? areas[i] / total * 100 : 0)).ToList();
        }

        // Counts within two sigma of the line, less the lower of the mean levels beside it (three to five sigma away).
        private static double NetArea(uint[] data, Element line, out double background)
        {
            double Mean(double from, double to) => Enumerable.Range(Channel(from), Channel(to) - Channel(from) + 1)
                .Average(i => (double)data[Math.Clamp(i, 0, data.Length - 1)]);
            int first = Channel(line.KAlpha - 2 * Sigma), last = Channel(line.KAlpha + 2 * Sigma);
            background = (last - first + 1) * Math.Min(Mean(line.KAlpha - 5 * Sigma, line.KAlpha - 3 * Sigma),
                Mean(line.KAlpha + 3 * Sigma, line.KAlpha + 5 * Sigma));
            return Enumerable.Range(first, last - first + 1).Sum(i => (double)data[i]) - background;
        }

        private static int Channel(double energy) => (int)Math.Floor(energy / ChannelWidth);

        // A smooth falling background and one Gaussian K-alpha peak for each element, scaled to the given counts.
        private static uint[] Collect(double counts)
        {
            var shape = new double[Channels];
            for (int i = 0; i < Channels; i++)
            {
                double energy = (i + 0.5) * ChannelWidth;
                shape[i] = 0.05 * Math.Exp(-energy / 4);
                foreach (var line in Lines.Where(line => Specimen.ContainsKey(line.Symbol)))
                    shape[i] += Specimen[line.Symbol] * Math.Exp(-Math.Pow((energy - line.KAlpha) / Sigma, 2) / 2);
            }
            // Flooring the running total spreads exactly floor(counts) counts over the channels in
            // proportion to the shape, so equal counts always give an identical spectrum, whereas
            // a real detector's counts vary from one acquisition to the next.
            double sum = shape.Sum(), before = 0;
            var data = new uint[Channels];
            for (int i = 0; i < Channels; i++)
            {
                double after = before + shape[i] * counts / sum;
                data[i] = (uint)(Math.Floor(after) - Math.Floor(before));
                before = after;
            }
            return data;
        }
    }
}
