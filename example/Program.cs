/*
 * Drives the VALVORIX camera driver from the console. A background thread blocks in
 * Console.ReadLine and queues each line in a BlockingCollection. The STA main thread takes the
 * lines through NextLine, which pumps window messages between 10 ms waits. Main splits each line
 * into words and passes them to Run, which maps the first word to one ICamera call or property and
 * prints the result. Any exception is printed and the loop goes on, and quit or end of input
 * disconnects a connected camera.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ASCOM.Interface;
using ASCOM.VALVORIX;

namespace Example
{
    /// <summary>
    /// A client's part: creates the driver, runs one typed command a line and prints the answer,
    /// keeping the driver's windows responsive while it waits.
    /// </summary>
    public static class Program
    {
        static ICamera camera;
        /// <summary>
        /// Only the reader thread fills this; its CompleteAdding marks end of input, so NextLine
        /// can return null.
        /// </summary>
        static BlockingCollection<string> lines = new BlockingCollection<string>();

        /// <summary>
        /// Windows Forms expects an STA UI thread, and the driver's dialogs are opened from this
        /// thread, so input reading is moved off it.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            });
            // A background thread does not keep the process alive, so quitting works while
            // ReadLine is still blocked.
            reader.IsBackground = true;
            reader.Start();

            camera = new Camera();
            string command;
            while ((command = NextLine()) != null && command.Trim() != "quit")
            {
                // Only spaces separate words, and runs of them are dropped: "  bin   2" gives
                // ["bin", "2"].
                string[] w = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                // A missing argument (IndexOutOfRangeException), a bad number (FormatException) or
                // a driver error ends only this command.
                try
                {
                    Run(w);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
            if (camera.Connected) camera.Connected = false;
        }

        // Waits for the next line while the driver's windows go on answering.
        static string NextLine()
        {
            string line;
            // TryTake gives up after 10 ms. IsCompleted turns true only once adding is complete
            // and the queue is empty, so lines already queued are still returned before null.
            while (!lines.TryTake(out line, 10))
            {
                if (lines.IsCompleted) return null;
                Application.DoEvents();
            }
            return line;
        }

        static void Run(string[] w)
        {
            switch (w[0])
            {
                case "register": Camera.RegisterASCOM(typeof(Camera)); Console.WriteLine("registered"); break;
                case "unregister": Camera.UnregisterASCOM(typeof(Camera)); Console.WriteLine("unregistered"); break;
                case "setup": camera.SetupDialog(); Console.WriteLine("setup closed"); break;
                case "connect": camera.Connected = true; Console.WriteLine("connected: " + camera.Connected); break;
                case "disconnect": camera.Connected = false; Console.WriteLine("disconnected"); break;
                case "info":
                    Console.WriteLine(camera.Description);
                    Console.WriteLine("size {0} x {1}, pixel {2} x {3} um, max bin {4} x {5}, max ADU {6}",
                        camera.CameraXSize, camera.CameraYSize, camera.PixelSizeX, camera.PixelSizeY,
                        camera.MaxBinX, camera.MaxBinY, camera.MaxADU);
                    Console.WriteLine("can: abort {0}, asymmetric bin {1}, cooler power {2}, pulse guide {3}, set temperature {4}, stop {5}",
                        camera.CanAbortExposure, camera.CanAsymmetricBin, camera.CanGetCoolerPower,
                        camera.CanPulseGuide, camera.CanSetCCDTemperature, camera.CanStopExposure);
                    break;
                case "bin":
                    // Sets the same bin on both axes and a full frame from the origin. NumX is the
                    // width divided by the bin with the remainder dropped, so a width of 3328 at
                    // bin 3 gives 1109.
                    short bin = short.Parse(w[1]);
                    camera.BinX = bin;
                    camera.BinY = bin;
                    camera.StartX = 0;
                    camera.StartY = 0;
                    camera.NumX = camera.CameraXSize / bin;
                    camera.NumY = camera.CameraYSize / bin;
                    Console.WriteLine("bin {0}: frame {1} x {2}", bin, camera.NumX, camera.NumY);
                    break;
                case "frame":
                    camera.StartX = int.Parse(w[1]);
                    camera.StartY = int.Parse(w[2]);
                    camera.NumX = int.Parse(w[3]);
                    camera.NumY = int.Parse(w[4]);
                    Console.WriteLine("frame {0},{1} {2} x {3}", camera.StartX, camera.StartY, camera.NumX, camera.NumY);
                    break;
                // Light is always true, so every exposure here is a light frame; state and image
                // follow its progress.
                case "expose": camera.StartExposure(double.Parse(w[1]), true); Console.WriteLine("exposing"); break;
                case "stop": camera.StopExposure(); Console.WriteLine("stop sent"); break;
                case "abort": camera.AbortExposure(); Console.WriteLine("abort sent"); break;
                case "state": Console.WriteLine("{0}, image ready {1}", camera.CameraState, camera.ImageReady); break;
                case "image":
                    // Pumps messages every 10 ms until an image is ready or the camera reports
                    // idle, as after an abort.
                    while (!camera.ImageReady && camera.CameraState != CameraStates.cameraIdle)
                    {
                        Application.DoEvents();
                        Thread.Sleep(10);
                    }
                    // The first index is x: GetLength(0) is printed as the width, and image[0, 1]
                    // is the next pixel down the first column. A frame under 3 rows high throws
                    // and is reported as an error.
                    int[,] image = (int[,])camera.ImageArray;
                    int[] all = image.Cast<int>().ToArray();
                    Console.WriteLine("{0} x {1}, min {2}, max {3}, mean {4:F1}, first pixels {5} {6} {7}",
                        image.GetLength(0), image.GetLength(1), all.Min(), all.Max(), all.Average(),
                        image[0, 0], image[0, 1], image[0, 2]);
                    break;
                case "settemp": camera.SetCCDTemperature = double.Parse(w[1]); Console.WriteLine("target " + camera.SetCCDTemperature); break;
                case "cooler": camera.CoolerOn = w[1] == "on"; Console.WriteLine("cooler on: " + camera.CoolerOn); break;
                case "temp": Console.WriteLine("{0:F2} C, cooler {1:F1} %", camera.CCDTemperature, camera.CoolerPower); break;
                case "guide":
                    // The direction word gets the "guide" prefix and is matched
                    // case-insensitively, so "guide north 500" gives guideNorth for 500 ms,
                    // milliseconds being the ASCOM unit.
                    GuideDirections d = (GuideDirections)Enum.Parse(typeof(GuideDirections), "guide" + w[1], true);
                    camera.PulseGuide(d, int.Parse(w[2]));
                    Console.WriteLine("guided " + w[1]);
                    break;
                default: Console.WriteLine("unknown command: " + w[0]); break;
            }
        }
    }
}
