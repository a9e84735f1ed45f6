/*
 * Shrinks a PDF on a worker thread. It opens the file with the password and sets a compression
 * level and options from the mode. It then downsamples each page image whose effective resolution
 * is above a mode-dependent PPI cap and saves the result through a TransactionalFileStream.
 * Progress runs from 0 to 0.5 over the image pass and from 0.5 to 1 during the save. An
 * OperationCanceledException reaching the outer catch is rethrown, and any other exception makes
 * the method return false.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommonLib;
using CommonLib.Common;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Exporting;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Parsing;


namespace pdfconverter.Utils
{
    public static class CompressPDFUtils
    {
        public static async Task<bool> CompressPDF(string inputFile, int compressMode, string outputfileName, string password, IProgress<double> progress = null, CancellationToken cancellationToken = default)
        {
            // Checked before scheduling, so a token that is already cancelled throws at once
            // without queuing any work.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                await Task.Run(TaskExceptionHelper.ExceptionBoundary(() =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    progress?.Report(0.0);

                    // Mode 0 gives 75, mode 1 gives 110, and any other value gives 220.
                    double maxPPI = GetMaxPPI(compressMode);

                    PdfLoadedDocument pdf = new PdfLoadedDocument((string)(LongPathFile)inputFile, password);
                    bool committed = false;

                    try
                    {
                        // With incremental update off, the save writes the whole document instead
                        // of appending changes after the original content.
                        pdf.FileStructure.IncrementalUpdate = false;

                        // A mode outside 0 to 2 leaves the document's compression level as loaded,
                        // but still uses the 220 PPI cap.
                        if (compressMode == 0)
                        {
                            pdf.Compression = PdfCompressionLevel.Best;

                        }
                        else if (compressMode == 1)
                        {
                            pdf.Compression = PdfCompressionLevel.Normal;
                        }
                        else if (compressMode == 2)
                        {
                            pdf.Compression = PdfCompressionLevel.BestSpeed;
                        }

                        PdfCompressionOptions options = new PdfCompressionOptions();
                        options.OptimizePageContents = true;
                        options.RemoveMetadata = true;
                        options.OptimizeFont = true;
                        options.CompressImages = true;
                        pdf.CompressionOptions = options;

                        //缩减图片大小
                        for (int i = 0; i < pdf.Pages.Count; i++)
                        {
                            PdfPageBase mPage = pdf.Pages[i];

                            PdfImageInfo[] imgs = mPage.ImagesInfo;
                            cancellationToken.ThrowIfCancellationRequested();

                            for (int j = 0; j < imgs.Length; j++)
                            {
                                cancellationToken.ThrowIfCancellationRequested();

                                PdfImageInfo img = imgs[j];
                                // Zero sizes pass this check. With a zero width, pageX is 0 and
                                // imgX is infinite, and ResizeImage then returns null because its
                                // target width truncates to 0.
                                if (img.Bounds.Width < 0 || img.Bounds.Height < 0)
                                {
                                    continue;
                                }
                                // Bounds are in points (1/72 inch), and multiplying by 2.54
                                // converts them to centimetres. For example, 144 pt gives 5.08 cm.
                                double pageX = img.Bounds.Width * 2.54 / 72.0;
                                double pageY = img.Bounds.Height * 2.54 / 72.0;
                                double imgX = 0, imgY = 0;
                                try
                                {
                                    // Pixels times 2.54 over centimetres is pixels per inch, so
                                    // 600 px across 5.08 cm is 300 PPI. If reading the image
                                    // throws, both values stay 0 and the image is skipped.
                                    imgX = img.Image.Width * 2.54 / pageX;
                                    imgY = img.Image.Height * 2.54 / pageY;
                                }
                                catch
                                {
                                }

                                if (imgX > 0 && imgY > 0)
                                {
                                    PdfBitmap pdfImg = null;
                                    System.Drawing.Image drawImg = null;
                                    try
                                    {
                                        // Null means the image is within the cap, or too small to
                                        // resize, and it stays unchanged.
                                        drawImg = ResizeImage(img.Image, img.Bounds, maxPPI);
                                        if (drawImg != null)
                                        {
                                            pdfImg = new Syncfusion.Pdf.Graphics.PdfBitmap(drawImg);
                                            // The same quality of 50 is used for every replacement
                                            // image, whatever the mode.
                                            pdfImg.Quality = 50;

                                            // The index j matches the order of the ImagesInfo
                                            // array taken for this page above.
                                            mPage.ReplaceImage(j, pdfImg);
                                            // Disposed and nulled right away so the finally block
                                            // below does not dispose these objects again.
                                            pdfImg.Dispose();
                                            pdfImg = null;
                                            drawImg.Dispose();
                                            drawImg = null;
                                        }
                                    }
                                    finally
                                    {
                                        // Each disposal has its own try, so one failing does not
                                        // stop the others. The original image from ImagesInfo is
                                        // released whether or not it was replaced.
                                        try
                                        {
                                            imgs[j]?.Image?.Dispose();
                                        }
                                        catch
                                        {
                                        }

                                        try
                                        {
                                            pdfImg?.Dispose();
                                        }
                                        catch
                                        {
                                        }

                                        try
                                        {
                                            drawImg?.Dispose();
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }

                                // Each page gets an equal share of the first half. With 4 pages, i
                                // = 1 and the first of 2 images, this is 0.5 * (1 + 0.5) / 4 =
                                // 0.1875.
                                progress?.Report(0.5 * (i + (j + 1.0) / imgs.Length) / pdf.Pages.Count);
                            }

                            // Pages without images still move progress forward. After page 2 of 4
                            // this is 0.25.
                            progress?.Report(0.5 * (i + 1.0) / pdf.Pages.Count);
                        }

                        // Shared with the save handler below, and it only ever increases, so the
                        // reported values never go down.
                        double curProgress = 0.5;

                        pdf.SaveProgress += (s, a) =>
                        {
                            // Throwing here aborts the save. Disposing the uncommitted stream then
                            // removes the partial output, and the catch below rethrows the cancellation.
                            cancellationToken.ThrowIfCancellationRequested();
                            // Maps save progress onto the second half of the range, so a save
                            // progress of 0.4 is reported as 0.7.
                            double nextProgress = 0.5 + a.Progress * 0.5;
                            if (nextProgress > curProgress)
                            {
                                curProgress = nextProgress;
                                progress?.Report(curProgress);
                            }
                        };

                        using (TransactionalFileStream fs = new TransactionalFileStream((string)(LongPathFile)outputfileName, append: false, timeStampAsSuffix: true))
                        {
                            //另存为
                            pdf.Save(fs);
                            fs.Commit(null);
                            // Set only after Commit returns. If disposing the stream then throws,
                            // the catch still deletes the committed target.
                            committed = true;
                        }
                    }
                    catch (Exception)
                    {
                        // Until the commit, the output is written beside the target, and disposing
                        // the stream removes it; a file at the target is only this run's once committed.
                        try
                        {
                            if (committed && System.IO.File.Exists((string)(LongPathFile)outputfileName))
                            {
                                System.IO.File.Delete((string)(LongPathFile)outputfileName);
                            }
                        }
                        catch
                        {
                        }

                        // The rethrown exception reaches the outer catch: cancellation propagates
                        // to the caller, and anything else turns into false.
                        throw;
                    }
                    finally
                    {
                        try
                        {
                            // Closes the loaded document on success and on failure. Errors here
                            // are swallowed so they cannot replace the exception being rethrown.
                            pdf.Close(true);
                        }
                        catch
                        {
                        }
                    }
                }), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {

                // The exception itself is discarded, and the caller learns only that compression
                // failed.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps the compression mode to the highest pixels per inch an image may keep before
        /// ResizeImage shrinks it.
        /// </summary>
        private static double GetMaxPPI(int mode)
        {
            if (mode == 0)
            {
                return 75;
            }
            else if (mode == 1)
            {
                return 110;
            }
            else
            {
                return 220;
            }
        }

        //修改图片大小
        private static System.Drawing.Image ResizeImage(System.Drawing.Image imgToResize, RectangleF bounds, double maxPPI)
        {
            // Repeats the caller's conversion from points to centimetres and then to pixels per
            // inch for each axis.
            var pageX = bounds.Width * 2.54 / 72.0;
            var pageY = bounds.Height * 2.54 / 72.0;

            var imgCX = imgToResize.Width * 2.54 / pageX;
            var imgCY = imgToResize.Height * 2.54 / pageY;

            // Resizes only when either axis is at least 2 PPI over the cap. With a cap of 75, an
            // image at 76 by 300 PPI is resized, while one at 76 by 76 is not.
            if (imgCX - maxPPI >= 2 || imgCY - maxPPI >= 2)
            {
                // Target pixels are centimetres times PPI over 2.54, truncated; 5.08 cm at 75 PPI
                // gives 150 px. Both axes are set to the cap, so the new aspect ratio follows the
                // displayed bounds.
                int mX = (int)(pageX * maxPPI / 2.54);
                int mY = (int)(pageY * maxPPI / 2.54);
                // Bounds narrower than one pixel at the cap truncate to 0, and there is no valid
                // bitmap to draw.
                if (mX <= 0 || mY <= 0)
                {
                    return null;
                }
                // The caller owns the returned bitmap and disposes it after replacing the page
                // image.
                System.Drawing.Bitmap resizedImage = new System.Drawing.Bitmap(mX, mY);
                System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(resizedImage);
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(imgToResize, 0, 0, mX, mY);
                graphics.Dispose();

                return resizedImage;
            }
            // Null tells the caller to keep the original image.
            return null;
        }
    }
}
