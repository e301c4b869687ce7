/*
 * Command-line demo that connects an APIClass to the host and port given as the first two
 * arguments, and exits with 1 if that fails. Once connected, it prints the system identity,
 * switches the beam on and sets voltage and magnification. It then grabs a 768x512 frame to the
 * path in the third argument, collects an X-ray spectrum at the frame's centre pixel and lists the
 * element percentages. Every call's result is printed rather than checked, so later steps still
 * run after an earlier one fails, and the exit code is 0.
 */
using System;
using System.Collections.Generic;
using BriteMex;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Each default applies to its own position, so passing only a host keeps the port and
            // image path defaults; the port stays a string because Connect takes it as one.
            string host = args.Length > 0 ? args[0] : "localhost";
            string port = args.Length > 1 ? args[1] : "7520";
            string imagePath = args.Length > 2 ? args[2] : "frame.tif";

            var api = new APIClass();
            Console.WriteLine($"Connect({host}, {port}): {api.Connect(host, port)}");
            if (!api.isConnect())
                return 1;
            Console.WriteLine($"System: {api.GetSystemName()}");
            Console.WriteLine($"Client {api.GetClientVersion()}, server {api.GetServerVersion()}, polygons supported: {api.GetSupportPolygon()}");
            Console.WriteLine($"SetBeamStateOn: {api.SetBeamStateOn()}, beam on: {api.GetBeamState()}");
            Console.WriteLine($"SetHightVoltage(15000): {api.SetHightVoltage(15000)}, high voltage: {api.GetHightVoltage()} V");
            double magnification = 0, fieldX = 0, fieldY = 0;
            Console.WriteLine($"SetMagnification(2000): {api.SetMagnification(2000)}, GetMagnification: {api.GetMagnification(ref magnification)}, magnification: {magnification}");
            Console.WriteLine($"GetSemScanFieldSize: {api.GetSemScanFieldSize(ref fieldX, ref fieldY)}, field: {fieldX} x {fieldY} um");

            byte[] image = null;
            // If the grab writes nothing back, image stays null and the length prints as 0.
            Console.WriteLine($"RunAcquireImage(768x512, 1 us, {imagePath}): {api.RunAcquireImage(768, 512, 1, imagePath, ref image)}, {image?.Length ?? 0} bytes");

            var elements = new Dictionary<string, double>();
            uint[] spectrum = null;
            // Pixel 384, 256 is the centre of the 768x512 frame named alongside it; 1000000 caps
            // the counts, and true asks for the element table that the loop below prints.
            Console.WriteLine($"GetXRayByPoint(384, 256, 500 ms): {api.GetXRayByPoint(384, 256, "768x512", 500, 1000000, true, ref elements, ref spectrum)}");
            foreach (var element in elements)
                Console.WriteLine($"  {element.Key}: {element.Value:F2} wt%");
            Console.WriteLine($"DisConnect: {api.DisConnect()}");
            return 0;
        }
    }
}
