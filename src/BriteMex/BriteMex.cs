/*
 * Wraps a remote electron microscope client in flat methods that report failure through their
 * return value: false, 0 or an empty string instead of an exception. The one client field is
 * created by Connect and cleared by DisConnect. Most other methods call through it inside a catch,
 * so a call made before a successful Connect dereferences null and comes back as a failure value.
 * Values cross this boundary in scaled units: stage coordinates and field width are multiplied by
 * a million, working distance by a thousand, dwell is taken in microseconds and X-ray time in
 * milliseconds. Image and X-ray methods first select the stored view number and device 1, then set
 * resolution and scan mode before grabbing a frame or acquiring a spectrum.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using AutoScript.Clients;
using AutoScript.Libraries.SdbMicroscope.Structures;
using Rectangle = System.Drawing.Rectangle;
using Point = System.Drawing.Point;
using Region = AutoScript.Libraries.SdbMicroscope.Structures.Region;

namespace BriteMex
{
    /// <summary>
    /// Holds one connection and one view number, and routes every call through them, so each
    /// instance controls a single microscope session; it has no locking of its own.
    /// </summary>
    public class APIClass
    {
        /// <summary>
        /// Null means not connected; isConnect tests only this field, not whether the remote link
        /// is still alive.
        /// </summary>
        private SdbMicroscopeClient microscope = null;
        /// <summary>
        /// View selected before each image grab and X-ray acquisition; it starts at 1 and changes
        /// only through SetActiveViewNo.
        /// </summary>
        int ActiveViewNo=1;

        public APIClass()
        {
        }
        /// <summary>
        /// Returns true once the client has connected. The port arrives as text and is parsed here,
        /// so a port such as "abc" throws inside the try, the field is reset to null and the result
        /// is false.
        /// </summary>
        public bool Connect(string hostName, string port)
        {
            try
            {
                microscope = new SdbMicroscopeClient();
                microscope.Connect(hostName, Int32.Parse(port));
                return true;
            }
            catch (System.Exception) 
            {
                microscope = null;
                return false;
            }
        }

        /// <summary>
        /// Disconnects and clears the field so isConnect reports false afterwards. When no client
        /// exists, the call on null throws and is caught, so the result is false and the field
        /// stays null.
        /// </summary>
        public bool DisConnect()
        {
            try
            {
                microscope.Disconnect();
                microscope = null;
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        public bool isConnect()
        {
            if (microscope==null)
                return false;
            else
                return true;
        }

        /// <summary>
        /// True selects external scanning. False selects reduced-area scanning, not full frame; the
        /// acquisition methods rely on this to leave the beam in reduced-area mode when they
        /// finish.
        /// </summary>
        public bool SetSemScanExternal(bool value)
        {
            try
            {
                if (value)
                {
                    microscope.Beams.ElectronBeam.Scanning.Mode.SetExternal();
                }
                else
                    microscope.Beams.ElectronBeam.Scanning.Mode.SetReducedArea();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool SetReducedArea()
        {
            try
            {
                microscope.Beams.ElectronBeam.Scanning.Mode.SetReducedArea();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool SetFullFrame()
        {
            try
            {
                microscope.Beams.ElectronBeam.Scanning.Mode.SetFullFrame();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// False is returned both when the beam is off and when the query fails, so the two cases
        /// cannot be told apart here.
        /// </summary>
        public bool GetBeamState()
        {
            try
            {
                return microscope.Beams.ElectronBeam.IsOn;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool SetBeamStateOn()
        {
            try
            {
                microscope.Beams.ElectronBeam.TurnOn();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public bool SetBeamStateOff()
        {
            try
            {
                microscope.Beams.ElectronBeam.TurnOff();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Returns 0 on any failure, which looks the same as a reading of zero.
        /// </summary>
        public double GetHightVoltage()
        {
            try
            {
                return microscope.Beams.ElectronBeam.HighVoltage.Value;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public bool SetHightVoltage(double value)
        {
            try
            {
                microscope.Beams.ElectronBeam.HighVoltage.Value = value;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Scales the client value by 1000, so 0.004 comes back as 4; SetWorkingDistance divides by
        /// the same factor. The ref value is left unchanged when the result is false.
        /// </summary>
        public bool GetWorkingDistance(ref double value)
        {
            try
            {
                value = microscope.Beams.ElectronBeam.WorkingDistance.Value * 1000;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Inverse of GetWorkingDistance: an input of 4 is stored as 0.004. The divisor is a float
        /// literal, but the division is still carried out in double.
        /// </summary>
        public bool SetWorkingDistance(double value)
        {
            try
            {
                microscope.Beams.ElectronBeam.WorkingDistance.Value = value / 1000f;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// X is the horizontal field width times one million. Y is not read from the microscope; it
        /// is derived from the aspect ratio of the current resolution string. Example: width 200 at
        /// "768x512" gives 200 * 512 / 768 = 133.33.
        /// </summary>
        public bool GetSemScanFieldSize(ref double dScanFieldSizeX, ref double dScanFieldSizeY)
        {
            try
            {
                dScanFieldSizeX = microscope.Beams.ElectronBeam.HorizontalFieldWidth.Value * 1000 * 1000;
                // The resolution text must have the form "WIDTHxHEIGHT". Any other form makes the
                // parse or the index throw, and the method returns false.
                double resolutionX = double.Parse(microscope.Beams.ElectronBeam.Scanning.Resolution.Value.Split('x')[0]);
                double resolutionY = double.Parse(microscope.Beams.ElectronBeam.Scanning.Resolution.Value.Split('x')[1]);
                dScanFieldSizeY = dScanFieldSizeX * resolutionY / resolutionX;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Magnification is the fixed width 0.127 divided by the horizontal field width, so a field
        /// width of 0.000127 gives 1000. A field width of zero yields infinity, not a failure.
        /// </summary>
        public bool GetMagnification(ref double value)
        {
            try
            {
                double CCFWidth = 0.127;
                double FWidth = microscope.Beams.ElectronBeam.HorizontalFieldWidth.Value;
                value = CCFWidth / FWidth;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Inverse of GetMagnification: magnification 1000 sets the field width to 0.127 / 1000 =
        /// 0.000127. A magnification of zero gives an infinite width, which the client then either
        /// accepts or rejects by throwing.
        /// </summary>
        public bool SetMagnification(double magnification)
        {
            try
            {
                double CCFWidth = 0.127;//0.127米
                double FWidth = CCFWidth / magnification;
                microscope.Beams.ElectronBeam.HorizontalFieldWidth.Value = FWidth;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Returns 0 on failure; the brightness getter below follows the same rule.
        /// </summary>
        public double GetDetectorContrast()
        {
            try
            {
                return microscope.Detector.Contrast.Value;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public bool SetDetectorContrast(double value)
        {
            try
            {
                microscope.Detector.Contrast.Value = value;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public double GetDetectorBrightness()
        {
            try
            {
                return microscope.Detector.Brightness.Value;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public bool SetDetectorBrightness(double value)
        {
            try
            {
                microscope.Detector.Brightness.Value = value;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// The three auto functions return true only if the client call returns without throwing;
        /// no result of the routine itself is checked.
        /// </summary>
        public bool RunAutoFocus()
        {
            try
            {
                microscope.AutoFunctions.RunAutoFocus();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool RunAutoCB()
        {
            try
            {
                microscope.AutoFunctions.RunAutoCb();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool RunAutoStigmator()
        {
            try
            {
                microscope.AutoFunctions.RunAutoStigmator();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Grabs a whole frame at imageWidth by imageHeight. The pixels go into imageData, and the
        /// image is also saved when savePath is not empty. Dwell is given in microseconds, so 3
        /// becomes 3e-6. Whether the grab succeeds or fails, the scan mode is set back to reduced
        /// area before returning.
        /// </summary>
        public bool RunAcquireImage(int imageWidth, int imageHeight, double dwell, string savePath, ref byte[] imageData)
        {
            try
            {
                string resolution = imageWidth.ToString() + "x" + imageHeight.ToString();
                double dwellTime = dwell * 1e-6;//scan time usec
                // Only these exact size strings are accepted; any other size, or a dwell of zero
                // or less, returns false before the microscope is touched.
                List<string> resolutionInfo=new List<string> { "768x512", "1536x1024", "3072x2048", "6144x4096", "512x442", "1024x884", "2048x1768", "4096x3536" };
                if (!resolutionInfo.Contains(resolution) || dwellTime <= 0)
                {
                    return false;
                }
                // View, device and resolution are set before the grab settings are built, because
                // the grab uses the resolution just chosen.
                microscope.Imaging.SetActiveView(this.ActiveViewNo);
                microscope.Imaging.SetActiveDevice(1);
                microscope.Beams.ElectronBeam.Scanning.Resolution.Value = resolution;
                double resolutionWidth = double.Parse(resolution.Split('x')[0]);
                double resolutionHeight = double.Parse(resolution.Split('x')[1]);

                // The resolution is built from imageWidth and imageHeight, so this rectangle
                // always comes out as (0, 0, 1, 1): the full frame expressed in fractions.
                AutoScript.Libraries.SdbMicroscope.Structures.Rectangle scanRect = new AutoScript.Libraries.SdbMicroscope.Structures.Rectangle(0f / resolutionWidth, 0f / resolutionHeight, imageWidth / resolutionWidth, imageHeight / resolutionHeight);
                GrabFrameSettings grabSetting = new GrabFrameSettings(resolution, dwellTime, 8, scanRect);
                AdornedImage image = microscope.Imaging.GrabFrame(grabSetting);
                imageData = image.Data;
                // An empty path skips saving. Otherwise the parent directory is created first, and
                // a save failure still returns false even though imageData was already filled.
                if (savePath != "")
                {
                    string fileDir = Path.GetDirectoryName(savePath);
                    if (!Directory.Exists(fileDir)) Directory.CreateDirectory(fileDir);
                    image.Save(savePath);
                }
                SetSemScanExternal(false);
                return true;
            }
            catch (Exception)
            {
                // Runs on the failure path too, so an exception thrown mid-grab still leaves
                // reduced-area scanning selected.
                SetSemScanExternal(false);
                return false;
            }
        }

        /// <summary>
        /// Same checks and grab as RunAcquireImage, but only the rectangle rect, given in pixels of
        /// the chosen resolution, is scanned. mag returns the zoom factor of that rectangle
        /// relative to the full frame.
        /// </summary>
        public bool RunAcquireImageRect(int imageWidth, int imageHeight, Rectangle rect, ref double mag,double dwell, string savePath, ref byte[] imageData)
        {
            try
            {
                string resolution = imageWidth.ToString() + "x" + imageHeight.ToString();
                double dwellTime = dwell * 1e-6;//scan time usec
                List<string> resolutionInfo = new List<string> { "768x512", "1536x1024", "3072x2048", "6144x4096", "512x442", "1024x884", "2048x1768", "4096x3536" };
                if (!resolutionInfo.Contains(resolution) || dwellTime <= 0)
                {
                    return false;
                }
                microscope.Imaging.SetActiveView(this.ActiveViewNo);
                microscope.Imaging.SetActiveDevice(1);
                microscope.Beams.ElectronBeam.Scanning.Resolution.Value = resolution;
                double resolutionWidth = double.Parse(resolution.Split('x')[0]);
                double resolutionHeight = double.Parse(resolution.Split('x')[1]);
                // Example: resolution 768x512 with a rect 192 wide gives mag = 768 / 192 = 4. A
                // width of zero gives infinity, because the division is in double.
                mag = resolutionWidth / rect.Width;
                // Converts pixel coordinates to fractions of the frame. A rect of (192, 128, 192,
                // 128) on 768x512 becomes (0.25, 0.25, 0.25, 0.25).
                AutoScript.Libraries.SdbMicroscope.Structures.Rectangle scanRect = new AutoScript.Libraries.SdbMicroscope.Structures.Rectangle(rect.X / resolutionWidth, rect.Y / resolutionHeight, rect.Width / resolutionWidth, rect.Height / resolutionHeight);
                GrabFrameSettings grabSetting = new GrabFrameSettings(resolution, dwellTime, 8, scanRect);
                AdornedImage image = microscope.Imaging.GrabFrame(grabSetting);
                imageData = image.Data;
                if (savePath != "")
                {
                    string fileDir = Path.GetDirectoryName(savePath);
                    if (!Directory.Exists(fileDir)) Directory.CreateDirectory(fileDir);
                    image.Save(savePath);
                }
                SetSemScanExternal(false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Each of the five axis values is multiplied by one million, so a stage value of 0.0025 is
        /// returned as 2500. The setters below divide by the same factor.
        /// </summary>
        public bool GetSemPositionXYZRT(ref double x,ref double y,ref double z,ref double r,ref double t)
        {
            try
            {
                StagePosition position = microscope.Specimen.Stage.CurrentPosition;
                x = position.X.Value * 1000 * 1000;
                y = position.Y.Value * 1000 * 1000;
                z = position.Z.Value * 1000 * 1000;
                r = position.R.Value * 1000 * 1000;
                t = position.T.Value * 1000 * 1000;
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Starts from the current stage position and replaces only X and Y, so Z, R and T are sent
        /// back unchanged in the absolute move. An input of 2500 becomes 0.0025.
        /// </summary>
        public bool SetSemPositionXY(double x, double y)
        {
            try
            {
                var position = microscope.Specimen.Stage.CurrentPosition;
                position.X = x / 1000 / 1000;
                position.Y = y / 1000 / 1000;
                microscope.Specimen.Stage.AbsoluteMove(position);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Works like SetSemPositionXY but also replaces R. R uses the same divide-by-a-million
        /// scaling as the getter, so a value read by GetSemPositionXYZRT can be passed straight
        /// back.
        /// </summary>
        public bool SetSemPositionXYR(double x, double y, double r)
        {
            try
            {
                var position = microscope.Specimen.Stage.CurrentPosition;
                position.X = x / 1000 / 1000;
                position.Y = y / 1000 / 1000;
                position.R = r / 1000 / 1000;
                microscope.Specimen.Stage.AbsoluteMove(position);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Requests high-vacuum pumping. True means only that the pump call returned without
        /// throwing.
        /// </summary>
        public bool RunHIGH_VACUUM()
        {
            try
            {
                var vacuumSettings = new VacuumSettings();
                vacuumSettings.Mode = "HighVacuum";
                microscope.Vacuum.Pump(vacuumSettings);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Pressure and gas are passed through without conversion or checks; the client decides
        /// whether they are valid.
        /// </summary>
        public bool RunLOW_VACUUM(double d_pressure, string d_gas)
        {
            try
            {
                var vacuumSettings = new VacuumSettings();
                vacuumSettings.Pressure = d_pressure;
                vacuumSettings.Gas = d_gas;
                vacuumSettings.Mode = "LowVacuum";
                microscope.Vacuum.Pump(vacuumSettings);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the spectrum and then reads it back. No acquisition is started here, so the data
        /// is whatever the client holds after the reset.
        /// </summary>
        public bool AcquireSpectrum(bool a_bElementInfo,ref Dictionary<string, double> eleItems,ref uint[] spectrumItems)
        {
            try
            {
                microscope.Analysis.Eds.ResetSpectrum();
                var adornedSpectrum = microscope.Analysis.Eds.GetSpectrum();
                spectrumItems = adornedSpectrum.Data;
                if (a_bElementInfo)
                {
                    var elements = microscope.Analysis.Eds.GetPeakId(adornedSpectrum);
                    var composition = microscope.Analysis.Eds.GetComposition(adornedSpectrum, elements);
                    for (int i = 0; i < composition.Count; i++)
                    {
                        // The caller's dictionary is added to, not cleared. A symbol already
                        // present makes Add throw, and the method returns false even though
                        // spectrumItems was already filled; a null dictionary fails the same way.
                        // The same rule holds in the GetXRay methods below.
                        eleItems.Add(composition[i].Element.Symbol, Math.Round(composition[i].WeightPercentage, 5));
                    }
                }
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Acquires an X-ray spectrum at one beam position and can optionally also return element
        /// weight percentages. maxTime is in milliseconds and becomes seconds, so 500 becomes 0.5.
        /// An empty Resolution keeps the current scan resolution.
        /// </summary>
        public bool GetXRayByPoint(int x,int y,string Resolution, double maxTime, int maxCounts,bool a_bElementInfo, ref Dictionary<string, double> eleItems, ref uint[] spectrumItems)
        {
            try
            {
                microscope.Imaging.SetActiveView(this.ActiveViewNo);
                microscope.Imaging.SetActiveDevice(1);
                // Imaging is stopped and external scan mode is selected before acquiring, so the
                // point region is used instead of an ongoing frame scan.
                microscope.Imaging.StopAcquisition();
                if (Resolution != "")
                {
                    microscope.Beams.ElectronBeam.Scanning.Resolution.Value = Resolution;
                }
                var region1 = new Region();
                region1.Type = "Point";
                // x and y are passed as given, with no scaling to fractions, unlike the scan
                // rectangle in RunAcquireImageRect.
                region1.Point = new AutoScript.Libraries.SdbMicroscope.Structures.Point(x, y);

                maxTime /= 1000.0;
                microscope.Beams.ElectronBeam.Scanning.Mode.SetExternal();
                var adornedSpectrum = microscope.Analysis.Eds.AcquireSpectrum(region1, maxTime, maxCounts);
                spectrumItems = adornedSpectrum.Data;
                if (a_bElementInfo)
                {
                    var elements = microscope.Analysis.Eds.GetPeakId(adornedSpectrum);
                    var composition = microscope.Analysis.Eds.GetComposition(adornedSpectrum, elements);
                    for (int i = 0; i < composition.Count; i++)
                    {
                        eleItems.Add(composition[i].Element.Symbol, Math.Round(composition[i].WeightPercentage, 5));
                    }
                }
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Same sequence as GetXRayByPoint, using a rectangular region.
        /// </summary>
        public bool GetXRayByRect(Rectangle rect, string Resolution, double maxTime, int maxCounts, bool a_bElementInfo, ref Dictionary<string, double> eleItems, ref uint[] spectrumItems)
        {
            try
            {
                microscope.Imaging.SetActiveView(this.ActiveViewNo);
                microscope.Imaging.SetActiveDevice(1);
                microscope.Imaging.StopAcquisition();
                if (Resolution != "")
                {
                    microscope.Beams.ElectronBeam.Scanning.Resolution.Value = Resolution;
                }
                var region1 = new Region();
                region1.Type = "Rectangle";
                // Width and height below 1 are raised to 1, so a rect of width 0 still covers one
                // unit instead of an empty area.
                region1.Rectangle = new AutoScript.Libraries.SdbMicroscope.Structures.Rectangle(rect.X, rect.Y, rect.Width < 1 ? 1 : rect.Width, rect.Height < 1 ? 1 : rect.Height);
                maxTime /= 1000.0;
                microscope.Beams.ElectronBeam.Scanning.Mode.SetExternal();
                var adornedSpectrum = microscope.Analysis.Eds.AcquireSpectrum(region1, maxTime, maxCounts);
                spectrumItems = adornedSpectrum.Data;
                if (a_bElementInfo)
                {
                    var elements = microscope.Analysis.Eds.GetPeakId(adornedSpectrum);
                    var composition = microscope.Analysis.Eds.GetComposition(adornedSpectrum, elements);
                    for (int i=0;i<composition.Count;i++)
                    {
                        eleItems.Add(composition[i].Element.Symbol, Math.Round(composition[i].WeightPercentage,5));
                    }
                }
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Same sequence as GetXRayByPoint, using a polygon region. Each drawing point is copied
        /// into the client point type, keeping the list order. An empty list is passed through as
        /// zero vertices.
        /// </summary>
        public bool GetXRayByPolygon(List<Point> pointList, string Resolution, double maxTime, int maxCounts, bool a_bElementInfo, ref Dictionary<string, double> eleItems, ref uint[] spectrumItems)
        {
            try
            {
                microscope.Imaging.SetActiveView(this.ActiveViewNo);
                microscope.Imaging.SetActiveDevice(1);
                microscope.Imaging.StopAcquisition();
                if (Resolution != "")
                {
                    microscope.Beams.ElectronBeam.Scanning.Resolution.Value = Resolution;
                }
                var region1 = new Region();
                region1.Type = "Polygon";
                List<AutoScript.Libraries.SdbMicroscope.Structures.Point> Plist = new List<AutoScript.Libraries.SdbMicroscope.Structures.Point>();
                foreach(var p in pointList)
                {
                    Plist.Add(new AutoScript.Libraries.SdbMicroscope.Structures.Point(p.X, p.Y)); 
                }
                region1.Vertices = Plist;
                maxTime /= 1000.0;
                microscope.Beams.ElectronBeam.Scanning.Mode.SetExternal();
                var adornedSpectrum = microscope.Analysis.Eds.AcquireSpectrum(region1, maxTime, maxCounts);
                spectrumItems = adornedSpectrum.Data;
                if (a_bElementInfo)
                {
                    var elements = microscope.Analysis.Eds.GetPeakId(adornedSpectrum);
                    var composition = microscope.Analysis.Eds.GetComposition(adornedSpectrum, elements);
                    for (int i = 0; i < composition.Count; i++)
                    {
                        eleItems.Add(composition[i].Element.Symbol, Math.Round(composition[i].WeightPercentage, 5));
                    }
                }
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Differs from the other GetXRay methods: it starts acquisition rather than stopping it,
        /// and selects full-frame scanning with no point or shape, so the spectrum covers the whole
        /// scanned frame.
        /// </summary>
        public bool GetXRayByFullFrame(string Resolution, double maxTime, int maxCounts, bool a_bElementInfo, ref Dictionary<string, double> eleItems, ref uint[] spectrumItems)
        {
            try
            {
                microscope.Imaging.SetActiveView(this.ActiveViewNo);
                microscope.Imaging.SetActiveDevice(1);
                microscope.Imaging.StartAcquisition();
                if (Resolution != "")
                {
                    microscope.Beams.ElectronBeam.Scanning.Resolution.Value = Resolution;
                }
                var region1 = new Region();
                region1.Type = "FullFrame";
                maxTime /= 1000.0;
                microscope.Beams.ElectronBeam.Scanning.Mode.SetFullFrame();
                var adornedSpectrum = microscope.Analysis.Eds.AcquireSpectrum(region1, maxTime, maxCounts);
                spectrumItems = adornedSpectrum.Data;
                if (a_bElementInfo)
                {
                    var elements = microscope.Analysis.Eds.GetPeakId(adornedSpectrum);
                    var composition = microscope.Analysis.Eds.GetComposition(adornedSpectrum, elements);
                    for (int i = 0; i < composition.Count; i++)
                    {
                        eleItems.Add(composition[i].Element.Symbol, Math.Round(composition[i].WeightPercentage, 5));
                    }
                }
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The version and system getters below all return an empty string on failure, including
        /// when not connected.
        /// </summary>
        public string GetClientVersion()
        {
            try
            {
                return microscope.Service.AutoScript.Client.Version;
            }
            catch (System.Exception)
            {
                return "";
            }
        }

        public string GetServerVersion()
        {
            try
            {
                return microscope.Service.AutoScript.Server.Version;
            }
            catch (System.Exception)
            {
                return "";
            }
        }

        public string GetSystemName()
        {
            try
            {
                return microscope.Service.System.Name;
            }
            catch (System.Exception)
            {
                return "";
            }
        }

        public string GetSystemVersion()
        {
            try
            {
                return microscope.Service.System.Version;
            }
            catch (System.Exception)
            {
                return "";
            }
        }

        public string GetSystemSerialNumber()
        {
            try
            {
                return microscope.Service.System.SerialNumber;
            }
            catch (System.Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// False means either not blanked or a failed query.
        /// </summary>
        public bool GetIsBlanked()
        {
            try
            {
                return microscope.Beams.ElectronBeam.IsBlanked;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike the acquisition methods, this does not check against the list of allowed sizes;
        /// any pair is sent, and the client's rejection shows up as false.
        /// </summary>
        public bool SetResolution(int ResolutionWidth,int ResolutionHeight)
        {
            try
            {
                string Resolution= ResolutionWidth.ToString() + "x" + ResolutionHeight.ToString();
                microscope.Beams.ElectronBeam.Scanning.Resolution.Value = Resolution;
                return true;
            }
            catch(System.Exception)
            {
                return false;
            }
        }


        public bool StopImageAcquisition()
        {
            try
            {
                microscope.Imaging.StopAcquisition();
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Has no catch, unlike the other client calls: when not connected, or when the client
        /// throws, the exception reaches the caller.
        /// </summary>
        public bool TryAbortPendingCall()
        {
            return microscope.TryAbortPendingCall();
        }

        /// <summary>
        /// True only when the client version string matches one exact value. A failed version query
        /// gives an empty string, which leads to false.
        /// </summary>
        public bool GetSupportPolygon()
        {
            var clientVersion = GetClientVersion();
            if (clientVersion == "4.7.0.209")
                return true;
            else
                return false;
        }

        /// <summary>
        /// Accepts any number without checking it; a view number the microscope rejects only
        /// surfaces later, as false from the next image or X-ray call.
        /// </summary>
        public bool SetActiveViewNo(int no)
        {
            ActiveViewNo = no;
            return true;
        }
        public int GetActiveViewNo()
        {
            return ActiveViewNo;
        }
    }

}
