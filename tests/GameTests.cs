using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Quadruple;
using Xunit;

// Only one MonoGame Game can run in a process at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fractal.Tests
{
    /// <summary>
    /// Each test starts the real Game with the shipped App.config in a window (run under Xvfb) and
    /// drives it a frame at a time. Every frame renders one pass, the first at block size 8.
    /// </summary>
    public class GameTests : IDisposable
    {
        private readonly Lines console = new Lines();
        private readonly TextWriter oldConsole = Console.Out;
        private Game game;

        private void Start()
        {
            Console.SetOut(console);
            game = new Game();
            game.RunOneFrame();
        }

        /// <summary>
        /// Holds the keys down for the given number of frames, in the key list that MonoGame's
        /// Keyboard reads and the window's key events fill.
        /// </summary>
        private void Press(int frames, params Keys[] pressed)
        {
            List<Keys> keys = (List<Keys>)typeof(Keyboard)
                .GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            keys.AddRange(pressed);
            for (int i = 0; i < frames; i++)
            {
                game.RunOneFrame();
            }
            keys.Clear();
        }

        /// <summary>
        /// Counts each console line. Update prints the status block over and over while it waits
        /// for a pass, so the lines are counted rather than kept.
        /// </summary>
        private class Lines : TextWriter
        {
            public readonly Dictionary<string, int> count = new Dictionary<string, int>();

            public override System.Text.Encoding Encoding
            {
                get { return System.Text.Encoding.UTF8; }
            }

            public override void WriteLine(string value)
            {
                foreach (string line in value.Split('\n'))
                {
                    count.TryGetValue(line, out int n);
                    count[line] = n + 1;
                }
            }

            /// <summary>
            /// How many lines start with the text.
            /// </summary>
            public int Count(string start)
            {
                return count.Where(line => line.Key.StartsWith(start)).Sum(line => line.Value);
            }
        }

        private Color[,] Copy()
        {
            return (Color[,])game.grid.Clone();
        }

        public void Dispose()
        {
            // Releases the parked workers, as closing the window does.
            game.running = false;
            foreach (var wakeUp in game.wakeUp)
            {
                wakeUp.Set();
            }
            game.Dispose();
            Console.SetOut(oldConsole);
        }

        [Fact]
        public void Start_LoadsTheSettingsFileStartsTheWorkersAndOpensTheWindow()
        {
            Start();
            foreach (string line in new[] { "Console started", "Fractal by Jane Doe, version 1.2.0.1", "Debug mode is off",
                "Loaded: ResolutionWidth=1600", "Loaded: ThreadCount=32", "Loading settings from file: Successful!",
                "Thread #0: 0-28", "Thread #31: 871-900", "All threads started", "Calculating color palette" })
            {
                Assert.NotEqual(0, console.Count(line));
            }
            Assert.Equal(new Point(1600, 900), game.Window.ClientBounds.Size);
        }

        [Fact]
        public void Render_HalvesTheBlockSizeEachPassAndDrawsTheSetInEveryBand()
        {
            // The first pass fills 8×8 blocks; the full-resolution pass tells their pixels apart.
            Func<int, bool> withinBlockDiffers = x => x % 8 != 7 && game.grid[x, 450] != game.grid[x + 1, 450];
            Start();
            Assert.DoesNotContain(Enumerable.Range(0, 1599), x => withinBlockDiffers(x));
            Press(3);
            Assert.All(new[] { "Res: 1/8: ", "Res: 1/4: ", "Res: 1/2: ", "Res: 1/1: ", "Precision: 64 bits" },
                line => Assert.NotEqual(0, console.Count(line)));
            Assert.Contains(Enumerable.Range(0, 1599), x => withinBlockDiffers(x));
            // C = 0 never escapes; C = -0.1725 ∓ 1.0575i, in the first and the last band, escape
            // after 31 iterations.
            Assert.Equal(Color.Black, game.grid[800, 450]);
            Assert.Equal(game.palette[game.paletteSize - game.paletteSize * 31 / 5000], game.grid[731, 27]);
            Assert.Equal(game.palette[game.paletteSize - game.paletteSize * 31 / 5000], game.grid[731, 873]);
            // Rendering stops once the view is complete.
            Press(1);
            Assert.Equal(4, console.Count("Render time: "));
        }

        [Fact]
        public void Zoom_KeepsTheCentreAndBelow1e13RendersIn128BitsThatTellPixelsApart()
        {
            Start();
            Press(1, Keys.Right);
            Press(1, Keys.Add);
            Assert.Equal(1 / 1.1, game.camZoom, 12);
            Assert.Equal(32, game.camOffsetX * game.camZoom, 12);
            Press(1, Keys.Subtract);
            Assert.Equal(1, game.camZoom, 12);

            // Centred on -2, the set's left end, at a zoom where double loses the column.
            game.camZoom = 1.1e-20;
            game.q_camZoom = (Quad)1.1e-20;
            game.camOffsetX = -2 / (4.0 / Config.gridWidth * game.camZoom);
            game.q_camOffsetX = (Quad)(-2.0) / ((Quad)(4.0 / Config.gridWidth) * game.q_camZoom);
            Press(1, Keys.Add);
            Assert.NotEqual(0, console.Count("Precision: 128 bits"));
            // Just off the real axis, left of -2 escapes at once (drawn black) and right of it later.
            Assert.Equal(Color.Black, game.grid[784, 442]);
            Assert.NotEqual(Color.Black, game.grid[816, 442]);

            game.camZoom = 0.99e-13;
            Press(1, Keys.Subtract);
            Assert.Equal(64, game.precision);
        }

        [Fact]
        public void Pan_ArrowsMoveTheViewByWidthTimesMoveSpeedPixels()
        {
            Start();
            Color[,] before = Copy();
            Press(1, Keys.Right);
            Assert.Equal(32, game.camOffsetX);
            for (int x = 0; x < 1600 - 32; x += 8)
            {
                for (int y = 0; y < 900; y += 8)
                {
                    Assert.Equal(before[x + 32, y], game.grid[x, y]);
                }
            }
            Press(1, Keys.Up);
            Assert.Equal(-32, game.camOffsetY);
        }

        [Fact]
        public void Iterations_StarAndSlashChangeTheLimitByOneNeverBelowOne()
        {
            Start();
            Press(1, Keys.Multiply);
            Assert.Equal(5001, Config.maxIterations);
            Assert.NotEqual(0, console.Count("Iterations=5001"));
            Config.maxIterations = 1;
            Press(1, Keys.Divide);
            Assert.Equal(1, Config.maxIterations);
            Assert.Equal(3, console.Count("Render time: "));
        }

        [Fact]
        public void StartValue_HomeEndPageUpPageDownStepZAndEveryPointStartsFromIt()
        {
            Start();
            Color[,] first = Copy();
            Press(1, Keys.Home);
            Assert.Equal(0.01, Config.Z_re);
            Assert.NotEqual(first, game.grid);
            Press(1, Keys.End);
            Assert.Equal(0, Config.Z_re);
            Assert.Equal(first, game.grid);
            Press(1, Keys.PageDown);
            Assert.Equal(-0.01, Config.Z_im);
            Assert.NotEqual(first, game.grid);
            // Steps back from 0.03 leave 0.00999…, which is one step and not a residue to snap.
            Press(3, Keys.Home);
            Press(2, Keys.End);
            Assert.Equal(0.01, Config.Z_re, 12);
        }

        [Fact]
        public void Screenshot_F12SavesTheWindowsPictureOncePerPress()
        {
            Start();
            Color[,] shown = Copy();
            Press(2, Keys.F12);
            string saved = Assert.Single(console.count.Keys, line => line.StartsWith("Screenshot saved as"));
            Assert.Equal(1, console.Count(saved));
            string name = saved.Split('"')[1];
            Assert.Matches(@"^\d\d-\d\d-\d\d \d\d\.\d\d\.\d\d\.png$", name);
            using (FileStream stream = File.OpenRead(name))
            using (Texture2D picture = Texture2D.FromStream(game.GraphicsDevice, stream))
            {
                Color[] pixels = new Color[1600 * 900];
                picture.GetData(pixels);
                for (int x = 0; x < 1600; x++)
                {
                    for (int y = 0; y < 900; y++)
                    {
                        Assert.Equal(shown[x, y], pixels[y * 1600 + x]);
                    }
                }
            }
            File.Delete(name);
        }

        [Fact]
        public void Exit_ClosingTheWindowWakesTheWorkersSoTheyEnd()
        {
            Start();
            // What MonoGame's run loop calls once the window is closed. (Run itself isn't used: it
            // deletes GL contexts that earlier tests' games left behind, which crashes Mesa.)
            typeof(Microsoft.Xna.Framework.Game).GetMethod("DoExiting", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(game, null);
            Assert.All(game.threads, thread => Assert.True(thread.Join(10000)));
        }

        [Fact]
        public void Debug_TrueInTheSettingsFileTurnsDebugModeOn()
        {
            ConfigurationManager.AppSettings["Debug"] = "true";
            try
            {
                Start();
            }
            finally
            {
                ConfigurationManager.AppSettings["Debug"] = "false";
            }
            Assert.True(Config.DEBUG);
            Assert.Equal(1, console.Count("Debug mode is on"));
        }
    }
}
