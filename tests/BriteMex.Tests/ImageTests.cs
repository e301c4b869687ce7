using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BriteMex;
using Xunit;
using Rectangle = System.Drawing.Rectangle;

namespace BriteMex.Tests
{
    public class ImageTests
    {
        /// <summary>
        /// This takes a 768x512 frame at dwell 0.1 and fails the calling test if the acquisition
        /// fails.
        /// </summary>
        private static byte[] Frame(APIClass api)
        {
            byte[] data = null;
            Assert.True(api.RunAcquireImage(768, 512, 0.1, "", ref data));
            return data;
        }

        [Fact]
        public void FrameIsAcquiredAndSaved()
        {
            var api = InstrumentTests.Connected();
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "frame.tif");
            byte[] data = null;
            Assert.True(api.SetBeamStateOn());
            // Auto contrast and brightness map the two specimen levels to 0 and 255, which the Min
            // and Max checks below depend on.
            Assert.True(api.RunAutoCB());
            Assert.True(api.RunAcquireImage(768, 512, 0.1, path, ref data));
            Assert.Equal(768 * 512, data.Length);
            Assert.Equal(0, data.Min());
            Assert.Equal(255, data.Max());
            // A little-endian TIFF file starts with "II" followed by 42 as a 16-bit number.
            Assert.Equal(new byte[] { (byte)'I', (byte)'I', 42, 0 }, File.ReadAllBytes(path).Take(4));
        }

        [Fact]
        public void MagnificationStageAndBeamChangeTheFrame()
        {
            var api = InstrumentTests.Connected();
            Assert.True(api.SetBeamStateOn());
            byte[] first = Frame(api);
            Assert.True(api.SetMagnification(3000));
            byte[] magnified = Frame(api);
            Assert.NotEqual(first, magnified);
            Assert.True(api.SetSemPositionXY(2.5, 0));
            // Moving the stage shifts the checkerboard under the beam, so the frame must change.
            Assert.NotEqual(magnified, Frame(api));
            Assert.True(api.SetBeamStateOff());
            // With the beam off, no row is written and every pixel stays 0.
            Assert.All(Frame(api), pixel => Assert.Equal(0, pixel));
        }

        [Fact]
        public void RectangleIsThatPartOfTheFrame()
        {
            var api = InstrumentTests.Connected();
            Assert.True(api.SetBeamStateOn());
            byte[] frame = Frame(api), part = null;
            double mag = 0;
            Assert.True(api.RunAcquireImageRect(768, 512, new Rectangle(100, 50, 200, 100), ref mag, 0.1, "", ref part));
            // The magnification reported for the rectangle is the frame width over the rectangle
            // width: 768 / 200 = 3.84.
            Assert.Equal(768 / 200.0, mag);
            Assert.Equal(200 * 100, part.Length);
            for (int row = 0; row < 100; row++)
                Assert.Equal(frame.Skip((50 + row) * 768 + 100).Take(200), part.Skip(row * 200).Take(200));
        }

        [Fact]
        public void AcquisitionsOutsideTheRangesAreRefused()
        {
            var api = InstrumentTests.Connected();
            byte[] data = null;
            double mag = 0;
            Assert.False(api.RunAcquireImage(800, 600, 1, "", ref data));
            Assert.False(api.RunAcquireImage(768, 512, 0, "", ref data));
            // A rectangle starting at x 700 and 200 wide runs past the 768-pixel frame edge.
            Assert.False(api.RunAcquireImageRect(768, 512, new Rectangle(700, 0, 200, 100), ref mag, 0.1, "", ref data));
        }

        [Fact]
        public void ActiveView()
        {
            var api = InstrumentTests.Connected();
            byte[] data = null;
            Assert.True(api.SetActiveViewNo(2));
            Assert.Equal(2, api.GetActiveViewNo());
            Assert.True(api.RunAcquireImage(768, 512, 0.1, "", ref data));
            // SetActiveViewNo(5) still returns true. The refusal only shows at the next
            // acquisition.
            Assert.True(api.SetActiveViewNo(5));
            Assert.False(api.RunAcquireImage(768, 512, 0.1, "", ref data));
        }

        [Fact]
        public async Task LongAcquisitionIsAborted()
        {
            var api = InstrumentTests.Connected();
            Assert.False(api.TryAbortPendingCall());
            byte[] data = null;
            // A 6144x4096 frame at dwell 1 runs long enough to be aborted. The loop polls because
            // TryAbortPendingCall returns false until the call is pending.
            var acquisition = Task.Run(() => api.RunAcquireImage(6144, 4096, 1, "", ref data));
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!api.TryAbortPendingCall())
            {
                Assert.True(DateTime.UtcNow < deadline, "the acquisition never started");
                await Task.Delay(10);
            }
            // The aborted acquisition must return false within 5 seconds, and no call may be left
            // pending.
            Assert.False(await acquisition.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.False(api.TryAbortPendingCall());
        }
    }
}
