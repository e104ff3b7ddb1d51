/*
 * Inserts a photo file as a picture on the active worksheet, sized to a requested height in
 * points, and reports failure through a localized error string instead of throwing.
 * InsertPhotoIntoActiveCell checks the file, the sheet's protection and the target cell, then gets
 * from CreateResampledCopy a file no taller than needed, and deletes that temporary copy as soon
 * as Excel has embedded it. The picture is then resized with its width capped, the target row and
 * column are enlarged to fit, and the picture is centred in the cell and tied to it. An exception
 * at any step removes a half-made picture.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using DalraVel.Core;

namespace DalraVel.ExcelAddIn
{
    internal static partial class AddInActions
    {
        /// <summary>
        /// Returns true only when the picture was added and placed; on each false return, error
        /// holds a message from Text.Get.
        /// </summary>
        public static bool InsertPhotoIntoActiveCell(string photoPath, double heightPoints, out string error)
        {
            error = string.Empty;
            // Declared outside the try so the catch can delete a picture that was added before a
            // later step failed.
            Shape picture = null;
            try
            {
                if (string.IsNullOrWhiteSpace(photoPath) || !File.Exists(photoPath))
                {
                    error = Text.Get("panel.insert.missing");
                    return false;
                }
                Range cell = Globals.ThisAddIn.Application.ActiveCell;
                if (cell == null)
                {
                    error = Text.Get("panel.insert.nocell");
                    return false;
                }
                Worksheet worksheet = cell.Worksheet;
                if (worksheet.ProtectDrawingObjects || worksheet.ProtectContents)
                {
                    error = Text.Get("panel.insert.protected");
                    return false;
                }

                int insertRow, insertColumn;
                // The configured position setting moves the target away from the active cell;
                // TryResolve fails when the moved cell would fall outside the sheet's row or
                // column count, and nothing is inserted.
                if (!PhotoInsertPositions.TryResolve(
                    AddInSettings.Load().PhotoInsertPosition,
                    cell.Row,
                    cell.Column,
                    worksheet.Rows.Count,
                    worksheet.Columns.Count,
                    out insertRow,
                    out insertColumn))
                {
                    error = Text.Get("panel.insert.boundary");
                    return false;
                }
                // From here cell is the resolved target, not the active cell, and all sizing and
                // centring below use it.
                cell = (Range)worksheet.Cells[insertRow, insertColumn];
                if (Convert.ToBoolean(cell.MergeCells))
                {
                    error = Text.Get("panel.insert.merged");
                    return false;
                }

                // This may return photoPath itself when the photo needs no downscaling.
                string imagePath = CreateResampledCopy(photoPath, heightPoints);
                try
                {
                    // The picture is embedded rather than linked, and the width and height of -1
                    // keep the image's own size, which the lines below read to get its aspect
                    // ratio.
                    picture = worksheet.Shapes.AddPicture(
                        imagePath,
                        Microsoft.Office.Core.MsoTriState.msoFalse,
                        Microsoft.Office.Core.MsoTriState.msoCTrue,
                        (float)Convert.ToDouble(cell.Left),
                        (float)Convert.ToDouble(cell.Top),
                        -1,
                        -1);
                }
                finally
                {
                    // Runs even if AddPicture throws, and deletes only a temporary copy, never the
                    // original photo.
                    if (!string.Equals(imagePath, photoPath, StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(imagePath); } catch (Exception) { }
                    }
                }
                // Unlocked so that setting Height and then Width each keeps its own value, without
                // Excel rescaling the other.
                picture.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoFalse;
                double sourceWidth = Convert.ToDouble(picture.Width);
                double sourceHeight = Convert.ToDouble(picture.Height);
                // A zero or negative height falls back to a ratio of 1, which avoids a division by
                // zero.
                double aspectRatio = sourceHeight <= 0 ? 1 : sourceWidth / sourceHeight;
                double imageHeight = heightPoints;
                double imageWidth = heightPoints * aspectRatio;
                double maxWidth = heightPoints * MaxWidthToHeightRatio;
                // With a height of 100 points, a 4:1 photo and a cap ratio of 2, the width drops
                // from 400 to 200 and the height to 50, so the ratio is kept.
                if (imageWidth > maxWidth)
                {
                    imageWidth = maxWidth;
                    imageHeight = aspectRatio <= 0 ? heightPoints : imageWidth / aspectRatio;
                }
                picture.Height = (float)imageHeight;
                picture.Width = (float)imageWidth;
                // The row is only grown, never shrunk.
                double requiredRowHeight = Convert.ToDouble(picture.Height) * RowHeightMargin;
                if (Convert.ToDouble(cell.RowHeight) < requiredRowHeight)
                    cell.RowHeight = requiredRowHeight;
                // The column is sized for maxWidth rather than this picture's width, so it fits
                // any capped picture of this height.
                double pictureWidthForColumn = maxWidth * RowHeightMargin;
                double originalWidth = Convert.ToDouble(cell.Width);
                if (originalWidth < pictureWidthForColumn)
                {
                    // ColumnWidth is in character units and Width in points, so the units are
                    // scaled in proportion. A column 50 points wide at 8 units that must reach 100
                    // points becomes 16 units. When either reading is zero,
                    // NominalPointsPerColumnUnit converts the points instead.
                    double originalColumnWidth = Convert.ToDouble(cell.ColumnWidth);
                    if (originalColumnWidth > 0 && originalWidth > 0)
                        cell.ColumnWidth = originalColumnWidth * (pictureWidthForColumn / originalWidth);
                    else
                        cell.ColumnWidth = pictureWidthForColumn / NominalPointsPerColumnUnit;
                    // The conversion is not exact, so the width grows one unit at a time until it
                    // is wide enough or MaxColumnWidthSteps tries are used.
                    for (int step = 0; step < MaxColumnWidthSteps && Convert.ToDouble(cell.Width) < pictureWidthForColumn; step++)
                        cell.ColumnWidth = Convert.ToDouble(cell.ColumnWidth) + 1;
                }
                // Centring uses the cell's size after the row and column have been enlarged.
                picture.Top = (float)(Convert.ToDouble(cell.Top) + (Convert.ToDouble(cell.Height) - Convert.ToDouble(picture.Height)) / 2);
                picture.Left = (float)(Convert.ToDouble(cell.Left) + (Convert.ToDouble(cell.Width) - Convert.ToDouble(picture.Width)) / 2);
                picture.Placement = XlPlacement.xlMoveAndSize;
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("Photo insertion failed", ex);
                error = Text.Get("panel.insert.failed") + " " + ex.Message;
                if (picture != null)
                {
                    try { picture.Delete(); } catch (Exception) { }
                }
                return false;
            }
        }

        /// <summary>
        /// Excel embeds a picture at its file's full size, so a photo taller than the insert needs
        /// (heightPoints at PixelsPerPoint) is scaled down into a JPEG copy in the temp folder. A
        /// photo no taller than that is returned as it is.
        /// </summary>
        private static string CreateResampledCopy(string photoPath, double heightPoints)
        {
            // PixelsPerPoint turns the height in points into the pixel height for the copy.
            int targetHeight = (int)Math.Ceiling(heightPoints * PixelsPerPoint);
            using (var source = Image.FromFile(photoPath))
            {
                if (targetHeight <= 0 || source.Height <= targetHeight)
                {
                    return photoPath;
                }
                // The width keeps the source ratio, with at least 1 pixel; a 4000×3000 photo
                // scaled to a height of 600 becomes 800 wide.
                int targetWidth = Math.Max(1, (int)Math.Round(source.Width * (double)targetHeight / source.Height));
                var folder = Path.Combine(Path.GetTempPath(), "SkuGalleryPro");
                Directory.CreateDirectory(folder);
                // Each call gets a new GUID name, so repeated inserts never overwrite one
                // another's copies.
                var copyPath = Path.Combine(folder, "insert-" + Guid.NewGuid().ToString("N") + ".jpg");
                using (var copy = new Bitmap(targetWidth, targetHeight))
                {
                    using (var graphics = Graphics.FromImage(copy))
                    {
                        // A JPEG has no transparency: transparent parts become white, not black.
                        graphics.Clear(Color.White);
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.DrawImage(source, 0, 0, targetWidth, targetHeight);
                    }
                    // First throws if no JPEG encoder is registered, and the caller's catch then
                    // reports the failure.
                    var jpeg = ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == ImageFormat.Jpeg.Guid);
                    using (var parameters = new EncoderParameters(1))
                    {
                        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, JpegQuality);
                        copy.Save(copyPath, jpeg, parameters);
                    }
                }
                return copyPath;
            }
        }
    }
}
