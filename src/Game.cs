/*
 * Runs the game loop that draws an escape-time fractal into a colour grid and shows it as one
 * tinted pixel per cell. Initialize builds the grid and the palette and starts Config.threadCount
 * MathThread workers, each blocked on its own AutoResetEvent. Each Update with a pending render
 * wakes every worker and spins, printing progress, until threadsRunning reaches zero, so one full
 * pass finishes before Draw runs. Each pass halves res for progressive refinement. Keyboard input
 * changes the camera, iteration cap or starting Z and restarts the passes. Workers read the camera
 * fields and write grid without locking.
 */
#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Linq;
using System.Threading;
using Quadruple;
using System.IO;
#endregion

namespace Fractal
{
    public class Game : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// Previous frame's keyboard, kept so F12 fires once per press instead of every frame it is
        /// held.
        /// </summary>
        private KeyboardState oldState;
        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;
        Texture2D textureWhitePixel;
        /// <summary>
        /// Indexed [x, y]; workers write their own rows during a pass and Draw reads every cell.
        /// </summary>
        public Color[,] grid;
        int WIDTH, HEIGHT;
        /// <summary>
        /// Counts Update calls.
        /// </summary>
        public static int steps;
        /// <summary>
        /// True while refinement passes remain; restartRender sets it and the res = 1 pass clears
        /// it.
        /// </summary>
        private bool update;
        public Color[] palette;
        /// <summary>
        /// res is the block size of the current pass: workers compute one pixel per res-by-res
        /// block and fill the block with it.
        /// </summary>
        public int paletteSize, res;

        public Thread[] threads;
        /// <summary>
        /// One wake-up signal per worker: each worker waits on its own between passes, and Update
        /// and OnExiting set it.
        /// </summary>
        public AutoResetEvent[] wakeUp;
        /// <summary>
        /// threadsRunning counts workers not yet finished with the current pass; threadProgress
        /// counts rows finished by all workers in the pass.
        /// </summary>
        public int threadsRunning, threadProgress;
        /// <summary>
        /// Workers loop while this is true; OnExiting clears it.
        /// </summary>
        public bool running;

        // High precision
        public bool highPrecision;
        /// <summary>
        /// Only displayed in the console: 64 while doubles are used, 128 in Quad mode.
        /// </summary>
        public int precision;

        // Camera movement, normal
        public double camOffsetX, camOffsetY, camZoom;

        // Camera movement, quadruple precision
        public Quad q_camOffsetX, q_camOffsetY, q_camZoom;

        //--------------------- Initiate console ---------------------

        [System.Runtime.InteropServices.DllImport("kernel32", EntryPoint = "AllocConsole")]
        private static extern bool AllocConsole();

        //--------------------- Constructor ---------------------
        public Game()
        {
            running = true;
            // Gives the windowed process a console so the Console output below is visible.
            AllocConsole();
            Console.WriteLine("Console started");
            Console.WriteLine(Config.STATICTEXT);

            //--------------------- Initiate variables ---------------------
            Config.LoadFile();

            // Update and Draw are called as often as possible instead of at a fixed rate.
            this.IsFixedTimeStep = false;
            graphics = new GraphicsDeviceManager(this);
            graphics.IsFullScreen = Config.fullscreen;
            graphics.PreferredBackBufferWidth = Config.gridWidth;
            graphics.PreferredBackBufferHeight = Config.gridHeight;
            Content.RootDirectory = "Content";
        }

        protected override void OnExiting(Object sender, EventArgs args)
        {
            // running is cleared first so each woken thread sees false and returns from Run.
            running = false;
            // Without this wake, workers blocked in WaitOne would never return from Run.
            for (int i = 0; i < Config.threadCount; i++)
            {
                wakeUp[i].Set();
            }
            base.OnExiting(sender, args);
        }

        //--------------------- Initialize game ---------------------

        protected override void Initialize()
        {
            Console.WriteLine("Initializing variables");
            WIDTH = Config.gridWidth;
            HEIGHT = Config.gridHeight;

            // With zoom 1 and no offset the view spans 4 units across, centred on 0; at WIDTH
            // 1600, column 0 maps to (0 - 800) * 0.0025 = -2.
            camZoom = 1.0d;
            camOffsetX = 0.0d;
            camOffsetY = 0.0d;

            q_camZoom = 1;
            q_camOffsetX = 0;
            q_camOffsetY = 0;

            highPrecision = false;
            precision = 64;

            res = Config.initResolution;
            grid = new Color[WIDTH, HEIGHT];
            int i, j;
            for (i = 0; i < WIDTH; i++)
            {
                for (j = 0; j < HEIGHT; j++)
                {
                    grid[i, j] = Color.Black;
                }
            }

            Console.WriteLine("Initializing threads");
            // Workers start before the palette exists, but they block until Update sets their
            // events, and Update runs only after Initialize finishes.
            threads = new Thread[Config.threadCount];
            wakeUp = new AutoResetEvent[Config.threadCount];
            for (i = 0; i < Config.threadCount; i++)
            {
                wakeUp[i] = new AutoResetEvent(false);
                MathThread mathThread = new MathThread(this, i);
                threads[i] = new Thread(mathThread.Run);
                threads[i].Start();
            }
            Console.WriteLine("All threads started");

            Console.WriteLine("Calculating color palette");
            // Five gradient segments of 768, 512, 256, 256 and 256 entries, 2048 in all; low
            // indices are near white and the last ones approach black.
            paletteSize = (256 * 3) + (256 * 5);
            palette = new Color[paletteSize];
            int paletteCounter = 0;
            //white to yellow
            for (i = 0; i < 768; i++)
            {
                // Blue falls from 1 toward 0 while red and green stay at 1.
                palette[paletteCounter] = new Color(1f, 1f, 1f - i / 768f);
                paletteCounter++;
            }
            //yellow to red
            for (i = 0; i < 512; i++)
            {
                palette[paletteCounter] = new Color(1f, 1f - i / 512f, 0f);
                paletteCounter++;
            }
            //red to magenta
            for (i = 0; i < 256; i++)
            {
                palette[paletteCounter] = new Color(1f, 0f, i / 256f);
                paletteCounter++;
            }
            //magenta to cyan
            for (i = 0; i < 256; i++)
            {
                palette[paletteCounter] = new Color(1f - i / 256f, i / 256f, 1f);
                paletteCounter++;
            }
            //cyan to black
            for (i = 0; i < 256; i++)
            {
                palette[paletteCounter] = new Color(0f, 1f - i / 256f, 1f - i / 256f);
                paletteCounter++;
            }

            // Makes the first Update start a render.
            update = true;
            base.Initialize();
            oldState = Keyboard.GetState();
        }

        protected override void LoadContent()
        {
            Console.WriteLine("Initiating graphics");
            spriteBatch = new SpriteBatch(GraphicsDevice);
            // One white pixel that Draw tints with each grid colour.
            textureWhitePixel = new Texture2D(GraphicsDevice, 1, 1);
            textureWhitePixel.SetData(new Color[] { Color.White });
            Console.WriteLine("Initiation complete");
        }

        protected override void UnloadContent()
        {
        }

        /// <summary>
        /// Blocks on the current pass, so frames arrive only as fast as the passes finish.
        /// </summary>
        protected override void Update(GameTime gameTime)
        {
            UpdateInput();
            if(update)
            {
                DateTime startTime = DateTime.Now;
                threadProgress = 0;
                // Starting at 1 keeps the count above zero while workers are still being woken.
                // The extra 1 is removed after the loop.
                threadsRunning = 1;
                for (int i = 0; i < Config.threadCount; i++)
                {
                    Interlocked.Increment(ref threadsRunning);
                    wakeUp[i].Set();
                }
                Interlocked.Decrement(ref threadsRunning);
                // Used only to show the real and imaginary value at the view centre, offset * (4 /
                // WIDTH) * zoom.
                double width = 4.0 / WIDTH;
                do
                {
                    if (!Config.DEBUG)
                    {
                        Console.Clear();
                    }
                    // Progress is rows done divided by HEIGHT / res; for example 900 / 8 = 112
                    // rows expected, and 56 done shows 50%.
                    Console.WriteLine(Config.STATICTEXT +
                        "\nRes: 1/" + res + ": " + 100 * threadProgress / (HEIGHT / res) + "%" +
                        "\nZ_re=" + Config.Z_re + ", Z_im=" + Config.Z_im + 
                        "\nC_re=" + (camOffsetX * width * camZoom) + ", C_im=" + (camOffsetY * width * camZoom) +
                        "\nIterations=" + Config.maxIterations + 
                        "\nZoom=" + camZoom + 
                        "\nPrecision: " + precision + " bits");
                } while (threadsRunning != 0);
                TimeSpan execTime = DateTime.Now - startTime;
                Console.WriteLine("Render time: " + execTime + "s");
                // With initResolution 8 the passes run at 8, 4, 2 and 1; after the res 1 pass
                // rendering stops and res is reset for the next restart.
                if (res > 1)
                {
                    res = res / 2;
                }
                else
                {
                    update = false;
                    res = Config.initResolution;
                }
            }
            steps++;
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.Black);
            spriteBatch.Begin();
            // Issues one draw call per pixel, 1,440,000 calls at 1600 by 900.
            for (int x = 0; x < WIDTH; x++)
            {
                for (int y = 0; y < HEIGHT; y++)
                {
                    spriteBatch.Draw(textureWhitePixel, new Rectangle(x, y, 1, 1), grid[x, y]);
                }
            }
            spriteBatch.End();
            base.Draw(gameTime);
        }

        /// <summary>
        /// The movement, zoom, iteration and Z keys act on every frame they are held, not once per
        /// press, and each restarts the passes.
        /// </summary>
        private void UpdateInput()
        {
            KeyboardState state = Keyboard.GetState();

            if (state.IsKeyDown(Keys.Add))
            {
                restartRender();
                // Dividing zoom and multiplying the offsets by the same factor keeps the centre
                // point fixed, since offset * zoom does not change.
                camZoom /= Config.camZoomSpeed;
                q_camZoom /= (Quad)Config.camZoomSpeed;
                // Below a zoom of 1e-13 the double mapping is replaced by the Quad fields, which
                // were updated in step all along.
                if (!highPrecision && camZoom < 0.0000000000001d)
                {
                    highPrecision = true;
                    precision = 128;
                }
                q_camOffsetX *= (Quad)Config.camZoomSpeed;
                q_camOffsetY *= (Quad)Config.camZoomSpeed;
                camOffsetX *= Config.camZoomSpeed;
                camOffsetY *= Config.camZoomSpeed;
            }
            if (state.IsKeyDown(Keys.Subtract))
            {
                restartRender();
                camZoom *= Config.camZoomSpeed;
                q_camZoom *= (Quad)Config.camZoomSpeed;
                q_camOffsetX /= (Quad)Config.camZoomSpeed;
                q_camOffsetY /= (Quad)Config.camZoomSpeed;
                camOffsetX /= Config.camZoomSpeed;
                camOffsetY /= Config.camZoomSpeed;
                // Switches back to doubles once zoom climbs to the same threshold.
                if (highPrecision && camZoom >= 0.0000000000001d)
                {
                    highPrecision = false;
                    precision = 64;
                }
            }

            if (state.IsKeyDown(Keys.Up))
            {
                restartRender();
                // The step is in offset pixels, so it moves the same share of the screen at any
                // zoom.
                camOffsetY -= WIDTH * Config.camMoveSpeed;
                q_camOffsetY -= (Quad)(WIDTH * Config.camMoveSpeed);
            }
            if (state.IsKeyDown(Keys.Down))
            {
                restartRender();
                camOffsetY += WIDTH * Config.camMoveSpeed;
                q_camOffsetY += (Quad)(WIDTH * Config.camMoveSpeed);
            }
            if (state.IsKeyDown(Keys.Left))
            {
                restartRender();
                camOffsetX -= WIDTH * Config.camMoveSpeed;
                q_camOffsetX -= (Quad)(WIDTH * Config.camMoveSpeed);
            }
            if (state.IsKeyDown(Keys.Right))
            {
                restartRender();
                camOffsetX += WIDTH * Config.camMoveSpeed;
                q_camOffsetX += (Quad)(WIDTH * Config.camMoveSpeed);
            }

            if (state.IsKeyDown(Keys.Multiply))
            {
                restartRender();
                Config.maxIterations++;
            }
            if (state.IsKeyDown(Keys.Divide))
            {
                restartRender();
                if (Config.maxIterations > 1)
                {
                    Config.maxIterations--;
                }
            }

            if (state.IsKeyDown(Keys.Home))
            {
                restartRender();
                // Snapping values within Z_d / 2 of zero to exactly zero clears rounding error
                // left by repeated additions of Z_d.
                Config.Z_re += Config.Z_d;
                if (Math.Abs(Config.Z_re) < Config.Z_d / 2)
                {
                    Config.Z_re = 0;
                }
            }
            if (state.IsKeyDown(Keys.End))
            {
                restartRender();
                Config.Z_re -= Config.Z_d;
                if (Math.Abs(Config.Z_re) < Config.Z_d / 2)
                {
                    Config.Z_re = 0;
                }
            }

            if (state.IsKeyDown(Keys.PageUp))
            {
                restartRender();
                Config.Z_im += Config.Z_d;
                if (Math.Abs(Config.Z_im) < Config.Z_d / 2)
                {
                    Config.Z_im = 0;
                }
            }
            if (state.IsKeyDown(Keys.PageDown))
            {
                restartRender();
                Config.Z_im -= Config.Z_d;
                if (Math.Abs(Config.Z_im) < Config.Z_d / 2)
                {
                    Config.Z_im = 0;
                }
            }

            // Edge-triggered against oldState, so a held F12 saves one file.
            if (state.IsKeyDown(Keys.F12) && !oldState.IsKeyDown(Keys.F12))
            {
                Screenshot();
            }

            oldState = state;
        }

        /// <summary>
        /// Only sets flags; the render itself starts in the next Update, after all input has been
        /// applied.
        /// </summary>
        public void restartRender()
        {
            update = true;
            res = Config.initResolution;
        }

        /// <summary>
        /// Redraws the grid into the back buffer, reads it back, and saves it as a PNG named by the
        /// local time in the working directory; File.Create overwrites a file with the same name,
        /// such as a second shot taken within the same second.
        /// </summary>
        public void Screenshot()
        {
            int w = GraphicsDevice.PresentationParameters.BackBufferWidth;
            int h = GraphicsDevice.PresentationParameters.BackBufferHeight;

            Draw(new GameTime());

            //Pull the picture from the buffer 
            int[] backBuffer = new int[w * h];
            GraphicsDevice.GetBackBufferData(backBuffer);

            //Copy to a Texture2D object 
            Texture2D screenshot = new Texture2D(GraphicsDevice, w, h, false,
                GraphicsDevice.PresentationParameters.BackBufferFormat);
            screenshot.SetData(backBuffer);

            //Get the calendar date and time for the computer
            DateTime date = DateTime.Now;
            //Save the screenshot in PNG format to the working directory
            String filename = date.ToString("MM-dd-yy HH.mm.ss") + ".png";
            Stream stream = File.Create(filename);
            screenshot.SaveAsPng(stream, w, h);
            //Close the filestream
            stream.Dispose();
            screenshot.Dispose();
            Console.WriteLine("Screenshot saved as \"" + filename + "\"");
        }
    }
}
