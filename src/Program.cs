/*
 * Builds a 467x180 wall tile sheet by painting one of three colour variants through a style
 * template. The variant image comes from the first argument or a file dialog, and the style image
 * comes from a dialog. Both sizes are checked before anything is drawn. PlaceAllVarients then
 * walks a 13x5 grid of slots, choosing each slot's variant from varientOrder, and PlaceTileVarient
 * scales the half-size style up to 32-pixel tiles, using each style pixel's alpha and darkness to
 * clear, outline or tint the variant pixel. SaveImage encodes the finished builder and writes it
 * wherever the user chooses.
 */
using BigGustave;
using System;
using System.IO;
using System.Windows.Forms;

namespace TerrariaTileGen
{
    class Program
    {
        /// <summary>
        /// Static state shared by WallMain, PlaceTileVarient and SaveImage; both images and result
        /// must be set before PlaceAllVarients runs.
        /// </summary>
        public static Png varientImage;
        public static Png styleImage;

        public static PngBuilder result;

        /// <summary>
        /// 1 for 32-pixel variants and 2 for 16-pixel ones; dividing variant coordinates by it
        /// makes each pixel of a small image fill a 2x2 block.
        /// </summary>
        public static int sourceScale = 1;

        public static bool wall;

        /// <summary>
        /// Folder of the variant file picked by dialog, used as the save dialog's start; it stays
        /// null when the variant comes from args.
        /// </summary>
        public static string varientPath;

        /// <summary>
        /// Five rows of 16 entries read as i + j * 16, so only the first 13 of each row are used;
        /// each value picks variant 0, 1 or 2, e.g. slot (2,0) reads entry 2 and draws variant 1.
        /// </summary>
        public static int[] varientOrder =
        {
            0, 0, 1, 2,
            0, 0, 0, 1,
            2, 0, 0, 0,
            0, 0, 0, 0,

            1, 0, 1, 2,
            1, 1, 0, 1,
            2, 1, 1, 1,
            1, 0, 0, 0,

            2, 0, 1, 2,
            2, 2, 0, 1,
            2, 2, 2, 2,
            2, 0, 0, 0,

            0, 0, 0, 0,
            1, 1, 2, 2,
            0, 1, 2, 0,
            1, 2, 0, 0,

            0, 0, 0, 0,
            0, 1, 1, 2,
            2, 0, 1, 2,
            0, 0, 0, 0
        };


        /// <summary>
        /// Windows Forms file dialogs require a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            wall = true;
            WallMain(args);
        }

        static void WallMain(string[] args)
        {
            Console.Title = "Terraria Wall Generation Util";
            varientImage = GetImage(args, "Select Varients");

            if (varientImage == null)
                return;

            switch (varientImage.Height)
            {
                case 16:
                    sourceScale = 2;
                    break;
                case 32:
                    sourceScale = 1;
                    break;
                default:
                    Error(
                    "The image for varients should be 3 16x16 2 pixel spaced, " +
                    "or 32x32 4 pixel spaced varients. " +
                    "If done correctly the image should be either 52x16 or 104x32.");
                    return;
            }

            // The width must match the height: 52 for 16-pixel variants, 104 for 32-pixel ones.
            if (varientImage.Width != 104 / sourceScale)
            {
                Error(
                "The image for varients should be 3 16x16 2 pixel spaced, " +
                "or 32x32 4 pixel spaced varients. " +
                "If done correctly the image should be either 52x16 or 104x32.");
                return;
            }

            // The true argument gives the sheet an alpha channel, so blank style pixels can stay
            // transparent.
            result = PngBuilder.Create(467, 180, true);

            styleImage = GetImage(null, "Select Style, Many are included with the program under the styles folder.", @"Styles\Wall");

            if (styleImage == null)
                return;

            if (styleImage.Width != 234 || styleImage.Height != 90)
            {
                Error("Style image must consist of 16x16 tiles with 2 pixel spacing forming a 234x90 image.");
                return;
            }

            PlaceAllVarients();
            if (SaveImage())
            {
                Console.WriteLine("Succsess! Press any key to close.");
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Only reports and waits for a key; each caller returns on its own afterwards.
        /// </summary>
        static void Error(string message)
        {
            Console.WriteLine(message);
            Console.WriteLine("Press any key to exit.");
            Console.ReadKey();
        }

        static void PlaceAllVarients()
        {
            for (int i = 0; i < 13; i++)
            {
                for (int j = 0; j < 5; j++)
                {
                    PlaceTileVarient(i, j, varientOrder[i + j * 16]);
                }
            }
        }

        static void PlaceTileVarient(int x, int y, int varient)
        {
            int tileSize = wall ? 32 : 16;
            int spacing = wall ? 4 : 2;

            for (int i = 0; i < tileSize; i++)
            {
                for (int j = 0; j < tileSize; j++)
                {
                    Pixel resultantPixel;
                    // Output coordinates are halved to read the 16-pixel, 2-spaced style sheet, so
                    // each style pixel covers 2x2 output pixels; for x = 1, i = 0 this reads (0 +
                    // 32) / 2 + 2 = 18, the first column of the second style tile.
                    var stylePixel = styleImage.GetPixel((i + x * tileSize) / 2 + x * (spacing / 2), (j + y * tileSize) / 2 + y * (spacing / 2));
                    // Variants sit 36 output pixels apart; for variant 2 at sourceScale 2 the last
                    // column is (72 + 31) / 2 = 51, the final column of a 52-wide image, and
                    // Math.Min keeps reads inside the width.
                    var varientPixel = varientImage.GetPixel(Math.Min((i + (varient * (tileSize + spacing))) / sourceScale, varientImage.Width - 1), j / sourceScale);

                    bool blank = stylePixel.A == 0;
                    // Only the red channel decides outline pixels, and only fully opaque ones
                    // count; dark translucent pixels fall through to the blend.
                    bool line = stylePixel.R <= 40 && stylePixel.A == 255;

                    // Outline pixels become the variant colour at one fifth brightness, e.g. red
                    // 200 gives 40.
                    if (blank)
                        resultantPixel = new Pixel(0, 0, 0, 0, false);
                    else if (line)
                        resultantPixel = new Pixel((byte) (varientPixel.R / 5), (byte) (varientPixel.G / 5), (byte) (varientPixel.B / 5), 255, false);
                    else
                        resultantPixel = PixelLerp(stylePixel, varientPixel, stylePixel.A / 255f);

                    // Destination tiles step by 36 pixels, so the last written column is 12 * 36 +
                    // 31 = 463.
                    result.SetPixel(resultantPixel, i + x * (tileSize + spacing), j + y * (tileSize + spacing));
                }
            }
        }

        static Png GetImage(string[] args, string title, string startingFolder = null)
        {
            Console.WriteLine(title);
            // Only the variant request passes args; the style call passes null and always shows a
            // dialog.
            if (args != null && args.Length != 0 && args[0] != null)
            {
                if (File.Exists(args[0]))
                {
                    using (var stream = File.OpenRead(args[0]))
                        return Png.Open(stream);
                }
                Error("Could not find file at path: " + args[0]);
            }
            else
            {
                OpenFileDialog openFile = new OpenFileDialog();
                openFile.Filter = "PNG Image|*.png";
                openFile.Title = title;
                // BaseDirectory is joined to the folder name by plain concatenation.
                if (startingFolder != null && Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + startingFolder))
                    openFile.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory + startingFolder;

                if (openFile.ShowDialog() != DialogResult.OK)
                    return null;

                // Only the first dialog pick made without a starting folder records the folder.
                if (startingFolder == null && varientPath == null)
                {
                    varientPath = DirectoryOfFile(openFile.FileName);
                }

                using (var stream = File.OpenRead(openFile.FileName))
                    return Png.Open(stream);
            }
            return null;
        }

        static bool SaveImage()
        {
            // The image is encoded before the dialog, so cancelling discards the encoded bytes.
            MemoryStream memoryStream = new MemoryStream();
            result.Save(memoryStream);
            SaveFileDialog saveFile = new SaveFileDialog();
            saveFile.Filter = "PNG Image|*.png";
            saveFile.Title = "Save Image";
            Console.WriteLine(varientPath);
            if (varientPath != null)
                saveFile.InitialDirectory = varientPath;
            // A cancelled dialog still returns true, so WallMain prints its success message.
            if (saveFile.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    using (var file = File.Create(saveFile.FileName))
                    {
                        // WriteTo copies the whole buffer regardless of the stream's position.
                        memoryStream.WriteTo(file);
                    }
                }
                catch
                {
                    // Any exception from creating or writing the file ends up here.
                    Error("Could not save file. It may have been blocked by an antivirus.");
                    return false;
                }
            }
            return true;
        }

        static byte ToGrayscale(Pixel pixel)
        {
            // Integer average, truncated, e.g. 10, 20 and 31 give 20.
            return (byte) ((pixel.R + pixel.G + pixel.B) / 3);
        }

        static Pixel PixelLerp(Pixel pixel1, Pixel pixel2, float by)
        {
            return new Pixel(
                (byte) Lerp(pixel1.R, pixel2.R, by),
                (byte) Lerp(pixel1.G, pixel2.G, by),
                (byte) Lerp(pixel1.B, pixel2.B, by));
        }

        static float Lerp(float firstFloat, float secondFloat, float by)
        {
            // by = 0 returns the first value and by = 1 returns the second.
            return firstFloat * (1 - by) + secondFloat * by;
        }

        static string DirectoryOfFile(string path)
        {
            return Path.GetDirectoryName(path);
        }
    }
}
