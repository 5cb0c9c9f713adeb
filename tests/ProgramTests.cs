/*
 * Drives the built program end to end under mono and checks what it prints and saves. Run starts
 * it with redirected streams, then takes the title and answer pairs in order: for each pair it
 * waits for the window through Xdotool and either types a path and presses Return or presses
 * Escape. It then requires the program to exit within thirty seconds. Copy gives each case a fresh
 * temp folder holding one sample image. The theory checks the saved sheet's size and sample
 * pixels; the fact checks the messages printed for bad input and for a cancelled dialog.
 */
using BigGustave;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TerrariaTileGen.Tests
{
    /// <summary>
    /// Starts the built program as a user does and answers its dialogs with xdotool. One class, so
    /// that no two programs' dialogs share the display at once.
    /// </summary>
    public class ProgramTests
    {
        static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Expected centre colour of each variant, indexed by the third item of the tile tuples
        /// below.
        /// </summary>
        static readonly Pixel[] Colours =
        {
            new Pixel(200, 50, 100, 255, false),
            new Pixel(50, 200, 150, 255, false),
            new Pixel(100, 150, 250, 255, false)
        };

        /// <summary>Runs the program with the given arguments, answering each dialog by title with
        /// a typed path and Return, or with Escape where the answer is null. Returns its output.</summary>
        static string Run(string arguments, params string[] titlesAndAnswers)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Here, "Program.exe") + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var program = Process.Start(start))
            {
                // Closing input at once means any console read in the program sees end of input
                // instead of blocking.
                program.StandardInput.Close();
                // Output is read in the background while the loop answers dialogs, so a full pipe
                // cannot stall the program; the text is collected after exit.
                var output = program.StandardOutput.ReadToEndAsync();
                for (int i = 0; i < titlesAndAnswers.Length; i += 2)
                {
                    // With --sync, search blocks until a window with that title exists; only the
                    // first matching window id is used.
                    string window = Xdotool("search --sync --name \"" + titlesAndAnswers[i] + "\"").Split('\n')[0];
                    System.Threading.Thread.Sleep(1000);
                    if (titlesAndAnswers[i + 1] != null)
                        Xdotool("type --window " + window + " " + titlesAndAnswers[i + 1]);
                    Xdotool("key --window " + window + (titlesAndAnswers[i + 1] != null ? " Return" : " Escape"));
                }
                // A hung program is killed after thirty seconds so the run goes on, and the assert
                // then shows whatever it printed.
                bool ended = program.WaitForExit(30000);
                if (!ended)
                    program.Kill();
                Assert.True(ended, "The program did not end: " + output.Result);
                return output.Result;
            }
        }

        static string Xdotool(string arguments)
        {
            // The timeout wrapper ends any xdotool call after twenty seconds with a nonzero exit
            // code, which fails the assert below.
            var start = new ProcessStartInfo("timeout", "20 xdotool " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var xdotool = Process.Start(start))
            {
                string output = xdotool.StandardOutput.ReadToEnd();
                xdotool.WaitForExit();
                Assert.True(xdotool.ExitCode == 0, "xdotool " + arguments + " failed");
                return output;
            }
        }

        /// <summary>A folder of its own holding a copy of a test image. Its name is lower case, so
        /// that xdotool can type it.</summary>
        static string Copy(string image)
        {
            // The random name keeps each case's folder and its saved sheet apart from every other.
            string folder = Path.Combine(Path.GetTempPath(), "sheet" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(Here, "data", image), Path.Combine(folder, image));
            return Path.Combine(folder, image);
        }

        [Theory]
        [InlineData("small.png")]
        [InlineData("large.png")]
        public void BuildsTheWallSheetFromDialogs(string image)
        {
            string variants = Copy(image);

            // The style and save answers are bare file names, and the sheet is later read from the
            // variants image's folder.
            string output = Run("", "Select Varients", variants, "Select Style", "plain.png", "Save Image", "sheet.png");

            Assert.Contains("Succsess!", output);
            Png sheet;
            using (var stream = File.OpenRead(Path.Combine(Path.GetDirectoryName(variants), "sheet.png")))
                sheet = Png.Open(stream);
            Assert.Equal(467, sheet.Width);
            Assert.Equal(180, sheet.Height);
            // Tile column, row and the variant that varientOrder picks there.
            foreach (var tile in new[] { (2, 0, 1), (3, 0, 2), (0, 1, 1), (11, 4, 2), (12, 4, 0) })
            {
                // Tiles sit 36 pixels apart, so tile (11, 4) starts at (396, 144).
                int x = tile.Item1 * 36, y = tile.Item2 * 36;
                Pixel colour = Colours[tile.Item3];
                Assert.Equal(colour, sheet.GetPixel(x + 16, y + 16));
                // One pixel per tile must hold a fifth of each channel, so (200, 50, 100) gives
                // (40, 10, 20).
                Assert.Equal(new Pixel((byte) (colour.R / 5), (byte) (colour.G / 5), (byte) (colour.B / 5), 255, false), sheet.GetPixel(x + 31, y));
                // The pixel at column 33 of each tile must be fully transparent.
                Assert.Equal(0, sheet.GetPixel(x + 33, y + 16).A);
            }
        }

        [Fact]
        public void RefusesWrongInputAndEnds()
        {
            string missing = Path.Combine(Path.GetTempPath(), "missing.png");
            // A missing path given as argument is reported and the program ends without opening a
            // dialog.
            Assert.Contains("Could not find file at path: " + missing, Run("\"" + missing + "\""));

            string wrong = Copy("wrong.png");
            Assert.Contains("The image for varients should be", Run("\"" + wrong + "\""));

            string small = Copy("small.png");
            // The variants image given again as the style image is refused.
            Assert.Contains("Style image must consist of", Run("\"" + small + "\"", "Select Style", small));

            // Pressing Escape on the variants dialog must end the program before it shows the
            // style dialog.
            Assert.DoesNotContain("Select Style", Run("", "Select Varients", null));
        }
    }
}
