/*
 * Computes one horizontal band of the fractal on each render pass. Each worker waits on its own
 * event, and when woken it maps every res-th pixel of its rows to a complex c. It then iterates z
 * = z² + c from (Z_re, Z_im) until |z|² reaches 4 or the cap is hit, and fills the pixel's block
 * in game.grid. The worker then decrements game.threadsRunning, which Update waits on. Each pass
 * picks double or Quad arithmetic from game.highPrecision.
 */
using Microsoft.Xna.Framework;
using System;
using System.Threading;
using Quadruple;

namespace Fractal
{
    class MathThread
    {
        /// <summary>
        /// Captured once, when the class is first used by Game.Initialize, which is after
        /// Config.LoadFile has run.
        /// </summary>
        private static int
            HEIGHT = Config.gridHeight,
            WIDTH = Config.gridWidth,
            threadCount = Config.threadCount;
        /// <summary>
        /// Units per pixel at zoom 1; both axes use WIDTH, so pixels stay square.
        /// </summary>
        private static double
            d4width = 4.0 / WIDTH;
        private static Quad
            q_d4width = (Quad)(4.0 / WIDTH);

        private Game game;
        private int id;
        private int rowStart, rowEnd;

        public MathThread(Game game, int id)
        {
            this.game = game;
            this.id = id;
            // Multiplying before dividing gives contiguous bands that together cover every row,
            // e.g. 900 rows over 32 threads: 0-28, 28-56, …, 871-900.
            rowStart = id * HEIGHT / threadCount;
            rowEnd = (id + 1) * HEIGHT / threadCount;
            Console.WriteLine("Thread #" + id + ": " + rowStart + "-" + rowEnd);
        }

        public void Run()
        {
            Console.WriteLine("Thread #" + id + " started");
            while (game.running)
            {
                //sleep until Update() sets this worker's wake-up signal
                game.wakeUp[id].WaitOne();
                // This is checked again after waking, because OnExiting clears running and then
                // wakes the thread so it can leave Run without rendering.
                if (game.running)
                {

                    // Read once per pass so the loop cap and the colour mapping agree even if a
                    // key changes Config.maxIterations mid-pass.
                    int iterations = Config.maxIterations;

                    if (!game.highPrecision)
                    {
                        /***      REGULAR ALGORITHM       ***/
                        for (int row = rowStart; row < rowEnd; row += game.res)
                        {
                            for (int col = 0; col < WIDTH; col += game.res)
                            {
                                double iImg, iReal;
                                // At WIDTH 1600, zoom 1 and no offset, column 1200 gives (1200 -
                                // 800) * 0.0025 = 1.0.
                                iReal = (col - WIDTH / 2.0 + game.camOffsetX) * d4width * game.camZoom;
                                iImg = (row - HEIGHT / 2.0 + game.camOffsetY) * d4width * game.camZoom;
                                // Starts from Z. The cached squares serve both the escape test and the
                                // next step.
                                double zReal = Config.Z_re, zImg = Config.Z_im, zReal2 = zReal * zReal, zImg2 = zImg * zImg;
                                int j = 0;
                                for (; (zReal2 + zImg2 < 4.0) && (j < iterations); j++)
                                {
                                    // The imaginary part 2·re·im + ci must be computed before
                                    // zReal changes, and zReal uses the squares of the old values.
                                    zImg = zReal * zImg;
                                    zImg += zImg;
                                    zImg += iImg;
                                    zReal = zReal2 - zImg2 + iReal;
                                    zReal2 = zReal * zReal;
                                    zImg2 = zImg * zImg;
                                }

                                // Maps iteration counts to palette indices, e.g. 2048 entries and
                                // 5000 iterations: j = 2500 gives 1024; j = 0 gives 2048, which
                                // the clamp turns into 2047.
                                int color = game.paletteSize - (game.paletteSize * j / iterations);
                                if (color > game.paletteSize - 1)
                                {
                                    color = game.paletteSize - 1;
                                }

                                // The block is cut at WIDTH and at rowEnd so it never writes into
                                // another worker's rows.
                                for (int i = 0; i < game.res && (col + i) < WIDTH; i++)
                                {
                                    for (int k = 0; k < game.res && (row + k) < rowEnd; k++)
                                    {
                                        // Points that reach the cap without escaping are drawn
                                        // black.
                                        if (j < iterations)
                                        {
                                            game.grid[col + i, row + k] = game.palette[color];
                                        }
                                        else
                                        {
                                            game.grid[col + i, row + k] = Color.Black;
                                        }
                                    }
                                }
                            }
                            // One increment per computed row, which feeds the progress percentage
                            // in Update.
                            Interlocked.Increment(ref game.threadProgress);
                        }
                    }
                    else
                    {
                        /***      QUAD ALGORITHM       ***/

                        for (int row = rowStart; row < rowEnd; row += game.res)
                        {
                            for (int col = 0; col < WIDTH; col += game.res)
                            {
                                Quad iImg, iReal;
                                // Same mapping as the double path, computed with the Quad camera
                                // fields.
                                iReal = ((Quad)(col - WIDTH / 2.0) + game.q_camOffsetX) * q_d4width * game.q_camZoom;
                                iImg = ((Quad)(row - HEIGHT / 2.0) + game.q_camOffsetY) * q_d4width * game.q_camZoom;
                                // The starting Z is still converted from the double settings.
                                Quad zReal = (Quad)Config.Z_re, zImg = (Quad)Config.Z_im, zReal2 = zReal * zReal, zImg2 = zImg * zImg;
                                int j = 0;
                                for (; (zReal2 + zImg2 < (Quad)4.0d) && (j < iterations); j++)
                                {
                                    zImg = zReal * zImg;
                                    zImg += zImg;
                                    zImg += iImg;
                                    zReal = zReal2 - zImg2 + iReal;
                                    zReal2 = zReal * zReal;
                                    zImg2 = zImg * zImg;
                                }

                                int color = game.paletteSize - (game.paletteSize * j / iterations);
                                if (color > game.paletteSize - 1)
                                {
                                    color = game.paletteSize - 1;
                                }

                                for (int i = 0; i < game.res && (col + i) < WIDTH; i++)
                                {
                                    for (int k = 0; k < game.res && (row + k) < rowEnd; k++)
                                    {
                                        if (j < iterations)
                                        {
                                            game.grid[col + i, row + k] = game.palette[color];
                                        }
                                        else
                                        {
                                            game.grid[col + i, row + k] = Color.Black;
                                        }
                                    }
                                }
                            }
                            Interlocked.Increment(ref game.threadProgress);
                        }
                    }
                    // Marks this worker done; Update stops waiting when every worker has
                    // decremented.
                    Interlocked.Decrement(ref game.threadsRunning);
                }
            }
        }
    }
}
