/*
 * Builds a PDF with one page per image path, every page sized width by height and each image
 * stretched to fill it, using PdfSharp. Any failure is logged and rethrown.
 */
using Microsoft.Extensions.Logging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System;

namespace SelvaLin.Client.AddIn.Common.Services
{
    public class PDFService
    {
        private ILogger logger;

        public PDFService(ILogger<PDFService> logger)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Convert image to pdf.
        /// </summary>
        /// <param name="pdfPath">The target pdf file path.</param>
        /// <param name="imagePaths">The image path.</param>
        /// <param name="width">Page width.</param>
        /// <param name="height">Page height.</param>
        public void ConvertImagesToImagePDF(string pdfPath, string[] imagePaths, int width, int height)
        {
            try
            {
                using (PdfDocument document = new PdfDocument())
                {
                    // Page size and drawing use the same Presentation unit, so the image exactly
                    // covers the page and its aspect ratio is not preserved.
                    XUnit pageWidth = XUnit.FromPresentation(width);
                    XUnit pageHeight = XUnit.FromPresentation(height);

                    // Every image as a page.
                    foreach (string imagePath in imagePaths)
                    {
                        PdfPage page = document.AddPage();
                        page.Width = pageWidth;
                        page.Height = pageHeight;

                        using (XGraphics gfx = XGraphics.FromPdfPage(page, XGraphicsUnit.Presentation))
                        using (XImage image = XImage.FromFile(imagePath))
                        {
                            gfx.DrawImage(image, 0, 0, width, height);
                        }
                    }

                    // Saved only after every page is drawn. One unreadable image aborts the whole
                    // document.
                    document.Save(pdfPath);
                }
            }
            catch (Exception e)
            {
                this.logger.LogError(e, "ConvertImagesToImagePDF failed.");
                throw;
            }
        }
    }
}
