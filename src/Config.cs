/*
 * Holds the program's settings as mutable static fields with built-in defaults, which LoadFile
 * overwrites from the application's appSettings and echoes to the console. Game reads these fields
 * when it sizes the window and starts its workers. MathThread copies the grid size and thread
 * count once, so changing those fields later does not resize the render bands. Z_re, Z_im and
 * maxIterations are also changed at runtime by keyboard input and read by the workers during each
 * pass.
 */
using System;
using System.Configuration;
using System.Linq;

namespace Fractal
{
    class Config
    {
        /// <summary>
        /// When true, Game.Update stops clearing the console between progress reports, so earlier
        /// reports and load messages stay visible.
        /// </summary>
        public static bool DEBUG = false;
        public static Random random = new Random();

        public static int gridWidth = 1600;
        public static int gridHeight = 900;
        /// <summary>
        /// Block size in pixels of the first, coarsest pass; each pass halves it until 1, so 8
        /// gives passes at 8, 4, 2 and 1.
        /// </summary>
        public static int initResolution = 8;
        public static bool fullscreen = false;

        /// <summary>
        /// Cap on escape iterations per pixel; the Multiply key raises it and the Divide key lowers
        /// it, but not below 1.
        /// </summary>
        public static int maxIterations = 5000;
        /// <summary>
        /// Fraction of the grid width that one arrow-key frame moves the camera offset, e.g. 1600 *
        /// 0.02 = 32 pixels.
        /// </summary>
        public static double camMoveSpeed = 0.02;
        /// <summary>
        /// Factor that zoom is divided or multiplied by on each frame the zoom keys are held.
        /// </summary>
        public static double camZoomSpeed = 1.1;

        /// <summary>
        /// Z_d is the step that the Home/End/PageUp/PageDown keys add to Z_re and Z_im, and half of
        /// it is the threshold below which those values snap to zero.
        /// </summary>
        public static double Z_re = 0, Z_im = 0, Z_d = 0.01;

        /// <summary>
        /// Number of worker threads; each renders its own horizontal band of rows.
        /// </summary>
        public static int threadCount = 32;

        public const string APPVERSION = "1.2.0.1";
        public const string STATICTEXT = "Fractal by Jane Doe, version " + APPVERSION + "\n";
        private const bool useConfigFile = true;
        public const bool compilingReachVersion = false;

        /// <summary>
        /// Each key is required: a missing key gives Parse a null and throws, and the doubles are
        /// parsed with the current culture's number format.
        /// </summary>
        public static void LoadFile()
        {
            Console.WriteLine("Loading settings from file: Initiated");
            DEBUG = Boolean.Parse(ConfigurationManager.AppSettings["Debug"]);
            if (DEBUG)
            {
                Console.WriteLine("Debug mode is on");
            }
            else
            {
                Console.WriteLine("Debug mode is off");
            }

            gridWidth = int.Parse(ConfigurationManager.AppSettings["ResolutionWidth"]);
            Console.WriteLine("Loaded: ResolutionWidth=" + gridWidth);
            gridHeight = int.Parse(ConfigurationManager.AppSettings["ResolutionHeight"]);
            Console.WriteLine("Loaded: ResolutionHeight=" + gridHeight);
            initResolution = int.Parse(ConfigurationManager.AppSettings["ResolutionInitFraction"]);
            Console.WriteLine("Loaded: ResolutionInitFraction=" + initResolution);
            fullscreen = Boolean.Parse(ConfigurationManager.AppSettings["Fullscreen"]);
            Console.WriteLine("Loaded: Fullscreen=" + fullscreen);

            maxIterations = int.Parse(ConfigurationManager.AppSettings["MaxIterations"]);
            Console.WriteLine("Loaded: MaxIterations=" + maxIterations);
            camMoveSpeed = double.Parse(ConfigurationManager.AppSettings["CameraMoveSpeed"]);
            Console.WriteLine("Loaded: CameraMoveSpeed=" + camMoveSpeed);
            camZoomSpeed = double.Parse(ConfigurationManager.AppSettings["CameraZoomSpeed"]);
            Console.WriteLine("Loaded: CameraZoomSpeed=" + camZoomSpeed);

            Z_re = double.Parse(ConfigurationManager.AppSettings["Z_re"]);
            Console.WriteLine("Loaded: Z_re=" + Z_re);
            Z_im = double.Parse(ConfigurationManager.AppSettings["Z_im"]);
            Console.WriteLine("Loaded: Z_im=" + Z_im);
            Z_d = double.Parse(ConfigurationManager.AppSettings["Z_d"]);
            Console.WriteLine("Loaded: Z_d=" + Z_d);

            threadCount = int.Parse(ConfigurationManager.AppSettings["ThreadCount"]);
            Console.WriteLine("Loaded: ThreadCount=" + threadCount);

            Console.WriteLine("Loading settings from file: Successful!");
        }
    }
}
