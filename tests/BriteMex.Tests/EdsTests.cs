/*
 * xUnit tests of BriteMex's EDS calls against the simulated microscope. Each test connects through
 * InstrumentTests.Connected and has the beam switched on in the constructor. The tests then
 * acquire spectra from the current state, a point, a rectangle, a polygon and the full frame, and
 * check that the specimen's four elements are found with percentages summing to 100, or that the
 * call is refused.
 */
using System.Collections.Generic;
using System.Linq;
using BriteMex;
using Xunit;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace BriteMex.Tests
{
    public class EdsTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own connection and,
        /// through the constructor, a beam that is already on.
        /// </summary>
        private readonly APIClass api = InstrumentTests.Connected();
        private Dictionary<string, double> elements = new Dictionary<string, double>();
        private uint[] spectrum;

        public EdsTests()
        {
            Assert.True(api.SetBeamStateOn());
        }

        private void AssertSpecimenFound()
        {
            // The keys are sorted first so that the dictionary's order plays no part; the four
            // symbols are the simulated specimen's elements.
            Assert.Equal(new[] { "Al", "Fe", "O", "Si" }, elements.Keys.OrderBy(symbol => symbol));
            // The percentages must sum to 100 at three decimal places.
            Assert.Equal(100, elements.Values.Sum(), 3);
        }

        [Fact]
        public void CurrentSpectrumWithElements()
        {
            Assert.True(api.AcquireSpectrum(true, ref elements, ref spectrum));
            Assert.True(spectrum.Sum(count => (long)count) > 0);
            AssertSpecimenFound();
        }

        [Fact]
        public void PointSpectrumIsCappedByMaxCounts()
        {
            Assert.True(api.GetXRayByPoint(384, 256, "768x512", 1000, 5000, true, ref elements, ref spectrum));
            long total = spectrum.Sum(count => (long)count);
            // The 5000-count cap ends the acquisition before the time limit does, so the total
            // lands at or just under 5000.
            Assert.InRange(total, 4800, 5000);
            AssertSpecimenFound();
        }

        [Fact]
        public void RectangleSpectrumWithoutElementInfo()
        {
            Assert.True(api.GetXRayByRect(new Rectangle(10, 10, 50, 40), "", 100, 1000000, false, ref elements, ref spectrum));
            Assert.True(spectrum.Sum(count => (long)count) > 0);
            // With the flag false the element table stays empty, though the spectrum is still
            // filled.
            Assert.Empty(elements);
        }

        [Fact]
        public void PolygonSpectrumNeedsThreePoints()
        {
            Assert.True(api.GetSupportPolygon());
            var points = new List<Point> { new Point(10, 10), new Point(200, 10) };
            // Two vertices do not make a polygon, so the call fails; once a third is added, the
            // same call succeeds and finds the elements.
            Assert.False(api.GetXRayByPolygon(points, "", 100, 1000000, true, ref elements, ref spectrum));
            points.Add(new Point(100, 150));
            Assert.True(api.GetXRayByPolygon(points, "", 100, 1000000, true, ref elements, ref spectrum));
            AssertSpecimenFound();
        }

        [Fact]
        public void FullFrameSpectrum()
        {
            Assert.True(api.GetXRayByFullFrame("768x512", 100, 1000000, true, ref elements, ref spectrum));
            AssertSpecimenFound();
        }

        [Fact]
        public void AcquisitionWithTheBeamOffIsRefused()
        {
            Assert.True(api.SetBeamStateOff());
            // Switching the beam off undoes the constructor's SetBeamStateOn, and the point
            // acquisition then returns false.
            Assert.False(api.GetXRayByPoint(384, 256, "", 100, 1000000, false, ref elements, ref spectrum));
        }
    }
}
