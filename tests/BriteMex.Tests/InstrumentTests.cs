/*
 * xUnit tests that drive APIClass against the simulated microscope. They cover connecting and
 * refusing calls without a connection, beam state, and range checks that keep the old value. They
 * also cover magnification and field size, scan modes, auto functions, stage moves, vacuum modes
 * and identity strings. Each test builds its own connection through Connected, which EdsTests
 * shares.
 */
using System;
using BriteMex;
using Xunit;

namespace BriteMex.Tests
{
    public class InstrumentTests
    {
        /// <summary>
        /// Asserts as well as returns, so a failed connection stops the calling test at this point.
        /// </summary>
        internal static APIClass Connected()
        {
            var api = new APIClass();
            Assert.True(api.Connect("localhost", "7520"));
            return api;
        }

        [Fact]
        public void ConnectAndDisconnect()
        {
            var api = Connected();
            Assert.True(api.isConnect());
            Assert.True(api.DisConnect());
            Assert.False(api.isConnect());
        }

        [Fact]
        public void BadPortLeavesNothingConnected()
        {
            var api = new APIClass();
            // A port that is not a number and one above 65535 are both refused, and neither leaves
            // a connection behind.
            Assert.False(api.Connect("localhost", "port"));
            Assert.False(api.isConnect());
            Assert.False(api.Connect("localhost", "70000"));
            Assert.False(api.isConnect());
        }

        [Fact]
        public void CallsBeforeConnectAreRefused()
        {
            var api = new APIClass();
            double value = 0;
            Assert.False(api.SetBeamStateOn());
            // Without a connection, getters give neutral values (0, false, an empty name) and
            // setters return false.
            Assert.Equal(0, api.GetHightVoltage());
            Assert.False(api.GetMagnification(ref value));
            Assert.False(api.StopImageAcquisition());
            Assert.Equal("", api.GetSystemName());
        }

        [Fact]
        public void BeamOnAndOff()
        {
            var api = Connected();
            Assert.True(api.SetBeamStateOn());
            Assert.True(api.GetBeamState());
            Assert.False(api.GetIsBlanked());
            Assert.True(api.SetBeamStateOff());
            Assert.False(api.GetBeamState());
            Assert.True(api.GetIsBlanked());
        }

        [Fact]
        public void OutOfRangeValuesAreRefusedAndTheOldOnesKept()
        {
            var api = Connected();
            double distance = 0;
            Assert.True(api.SetHightVoltage(5000));
            // 40000 V is above the beam's 30000 V limit, so the set fails and the 5000 set just
            // before is still read back.
            Assert.False(api.SetHightVoltage(40000));
            Assert.Equal(5000, api.GetHightVoltage());
            Assert.True(api.SetWorkingDistance(7));
            Assert.False(api.SetWorkingDistance(-1));
            Assert.True(api.GetWorkingDistance(ref distance));
            // The distance reads back as 7 to six decimal places, so the set and get convert units
            // symmetrically; the rejected -1 left it unchanged.
            Assert.Equal(7, distance, 6);
            Assert.True(api.SetDetectorContrast(0.3));
            Assert.False(api.SetDetectorContrast(1.5));
            Assert.Equal(0.3, api.GetDetectorContrast());
            Assert.True(api.SetDetectorBrightness(0.6));
            Assert.False(api.SetDetectorBrightness(-0.1));
            Assert.Equal(0.6, api.GetDetectorBrightness());
            // A width of 0 is refused, since the resolution string must start each dimension with
            // a digit from 1 to 9.
            Assert.False(api.SetResolution(0, 512));
        }

        [Fact]
        public void MagnificationResolutionAndFieldSize()
        {
            var api = Connected();
            double magnification = 0, fieldX = 0, fieldY = 0;
            Assert.True(api.SetMagnification(1270));
            Assert.True(api.GetMagnification(ref magnification));
            Assert.Equal(1270, magnification, 6);
            Assert.True(api.SetResolution(1024, 884));
            Assert.True(api.GetSemScanFieldSize(ref fieldX, ref fieldY));
            // The field width follows from the magnification: 127000 / 1270 = 100 um, matching the
            // simulated beam's default 127 um field.
            Assert.Equal(100, fieldX, 6);
            // The height follows the frame's aspect ratio: 100 * 884 / 1024 = 86.328125 um.
            Assert.Equal(100 * 884 / 1024.0, fieldY, 6);
        }

        [Fact]
        public void ScanModesAndStopAcquisition()
        {
            var api = Connected();
            Assert.True(api.SetSemScanExternal(true));
            Assert.True(api.SetReducedArea());
            Assert.True(api.SetFullFrame());
            Assert.True(api.StopImageAcquisition());
        }

        [Fact]
        public void AutoFunctions()
        {
            var api = Connected();
            double first = 0, second = 0;
            Assert.True(api.SetWorkingDistance(5));
            Assert.True(api.RunAutoFocus());
            Assert.True(api.GetWorkingDistance(ref first));
            Assert.True(api.SetWorkingDistance(20));
            Assert.True(api.RunAutoFocus());
            Assert.True(api.GetWorkingDistance(ref second));
            // Auto focus sets the distance from the fixed surface height less stage Z, so the
            // result differs from the 5 set before it.
            Assert.NotEqual(5, first, 3);
            // Starting from 20 instead gives the same focus, showing the result does not depend on
            // the previous working distance.
            Assert.Equal(first, second, 6);
            Assert.True(api.RunAutoCB());
            // Auto contrast/brightness maps the dark and bright signals to the full range:
            // contrast 1 / (0.6 - 0.25) / 4 is about 0.714, so it moves off the 0.5 default.
            Assert.NotEqual(0.5, api.GetDetectorContrast());
            Assert.True(api.RunAutoStigmator());
        }

        [Fact]
        public void StageMoves()
        {
            var api = Connected();
            double x = 0, y = 0, z = 1, r = 0, t = 0;
            Assert.True(api.SetSemPositionXY(100, -50));
            Assert.True(api.GetSemPositionXYZRT(ref x, ref y, ref z, ref r, ref t));
            Assert.Equal(100, x, 6);
            Assert.Equal(-50, y, 6);
            // z was primed with 1, so reading 0 shows the call wrote it; the XY move left the
            // stage's starting Z of 0 alone.
            Assert.Equal(0, z);
            Assert.True(api.SetSemPositionXYR(10, 20, 0.5));
            Assert.True(api.GetSemPositionXYZRT(ref x, ref y, ref z, ref r, ref t));
            Assert.Equal(10, x, 6);
            // Only x and r are checked after the XYR move; y is not asserted.
            Assert.Equal(0.5, r, 6);
        }

        [Fact]
        public void Vacuum()
        {
            var api = Connected();
            Assert.True(api.RunLOW_VACUUM(50, "H2O"));
            Assert.True(api.RunHIGH_VACUUM());
            // Low vacuum needs a positive pressure and a gas, so a pressure of 0 is refused.
            Assert.False(api.RunLOW_VACUUM(0, "H2O"));
        }

        [Fact]
        public void Identity()
        {
            var api = Connected();
            // The client version is the simulated client assembly's version.
            Assert.Equal("4.7.0.209", api.GetClientVersion());
            // The simulated server reports the client version with a suffix appended, so only the
            // suffix is checked.
            Assert.Contains("stand-in", api.GetServerVersion());
            Assert.Contains("stand-in", api.GetSystemName());
            Assert.NotEqual("", api.GetSystemVersion());
            // The serial number embeds the "host:port" recorded at connection.
            Assert.Contains("localhost:7520", api.GetSystemSerialNumber());
        }
    }
}
