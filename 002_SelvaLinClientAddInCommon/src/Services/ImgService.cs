using Microsoft.Extensions.Logging;
using SelvaLin.Client.AddIn.Common.AddIn;
using SelvaLin.Client.AddIn.Common.Exceptions;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using SelvaLin.Client.AddIn.Common.Models.ExportImage;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace SelvaLin.Client.AddIn.Common.Services
{
    /// <summary>
    /// Image files for the pages: size and format, conversion to PNG, JPG or TIF, one image made
    /// of several stacked top to bottom, and base64 image data saved as a file. A new file never
    /// overwrites one: a taken name gets a number, "name (1).jpg". A missing file fails with
    /// FileNotExist and a file GDI+ can't read with InvalidFileFormat.
    /// </summary>
    public class ImgService
    {
        private static readonly object saveLock = new object();
        private readonly ILogger<ImgService> logger;

        public ImgService(ILogger<ImgService> logger)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public ImageInfo GetImageInfo(string filePath)
        {
            using (var image = Load(filePath))
            {
                return new ImageInfo { Width = image.Width, Height = image.Height, Format = FormatName(image.RawFormat) };
            }
        }

        /// <summary>
        /// Writes each image beside itself in the new format and returns the new files' paths, in
        /// the order given.
        /// </summary>
        public List<string> ConvertImagesFormat(IEnumerable<string> filePaths, ExportImageFormat format)
        {
            var result = new List<string>();
            foreach (var filePath in filePaths)
            {
                using (var image = Load(filePath))
                {
                    result.Add(Save(image, Path.ChangeExtension(filePath, Extension(format)), format));
                }
            }

            logger.LogInformation("ConvertImagesFormat: {count} images to {format}", result.Count, format);
            return result;
        }

        /// <summary>
        /// Stacks the images top to bottom, left-aligned, as wide as the widest, into "composite"
        /// in the first image's folder; returns its path.
        /// </summary>
        public string CreateCompositeImage(IList<string> filePaths, ExportImageFormat format)
        {
            if (filePaths == null || filePaths.Count == 0)
            {
                throw new SelvaLinException(ErrorCode.InvalidParameter, "No image to compose.");
            }

            using (var images = new ImageList())
            {
                foreach (var filePath in filePaths)
                {
                    images.Add(Load(filePath));
                }

                using (var composite = new Bitmap(images.Max(i => i.Width), images.Sum(i => i.Height)))
                {
                    using (var graphics = Graphics.FromImage(composite))
                    {
                        var top = 0;
                        foreach (var image in images)
                        {
                            graphics.DrawImage(image, 0, top, image.Width, image.Height);
                            top += image.Height;
                        }
                    }

                    return Save(composite, Path.Combine(Path.GetDirectoryName(Path.GetFullPath(filePaths[0])), "composite" + Extension(format)), format);
                }
            }
        }

        /// <summary>
        /// Saves the image in base64 (bare, or a "data:image/...;base64," URL as a canvas gives it)
        /// under a new name in the folder, with the extension of its format; returns the path.
        /// </summary>
        public string SaveBase64ToFile(string base64, string folderPath)
        {
            byte[] data;
            try
            {
                data = Convert.FromBase64String(base64.Substring(base64.IndexOf(',') + 1));
            }
            catch (FormatException ex)
            {
                throw new SelvaLinException(ErrorCode.InvalidParameter, ex.Message);
            }

            string extension;
            try
            {
                using (var image = Image.FromStream(new MemoryStream(data)))
                {
                    extension = "." + FormatName(image.RawFormat).ToLowerInvariant();
                }
            }
            catch (ArgumentException)
            {
                throw new SelvaLinException(ErrorCode.InvalidFileFormat, "The data is not an image.");
            }

            Directory.CreateDirectory(folderPath);
            var path = Path.Combine(folderPath, Guid.NewGuid().ToString("N") + extension);
            File.WriteAllBytes(path, data);
            return path;
        }

        private static Image Load(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                throw new SelvaLinException(ErrorCode.FileNotExist, filePath);
            }

            try
            {
                // GDI+ answers a file it can't decode with OutOfMemoryException (or ArgumentException).
                return Image.FromFile(filePath);
            }
            catch (Exception ex) when (ex is OutOfMemoryException || ex is ArgumentException)
            {
                throw new SelvaLinException(ErrorCode.InvalidFileFormat, filePath);
            }
        }

        /// <summary>
        /// JPG has no transparency, so the image is laid on white first.
        /// </summary>
        private static string Save(Image image, string filePath, ExportImageFormat format)
        {
            lock (saveLock)
            {
                filePath = Utils.GetNewFileNameIfFileExists(filePath);
                if (format != ExportImageFormat.JPG)
                {
                    image.Save(filePath, format == ExportImageFormat.TIF ? ImageFormat.Tiff : ImageFormat.Png);
                    return filePath;
                }

                using (var flat = new Bitmap(image.Width, image.Height))
                {
                    using (var graphics = Graphics.FromImage(flat))
                    {
                        graphics.Clear(Color.White);
                        graphics.DrawImage(image, 0, 0, image.Width, image.Height);
                    }

                    flat.Save(filePath, ImageFormat.Jpeg);
                }

                return filePath;
            }
        }

        private static string Extension(ExportImageFormat format) => "." + format.ToString().ToLowerInvariant();

        private static string FormatName(ImageFormat format)
        {
            if (format.Guid == ImageFormat.Png.Guid) return "PNG";
            if (format.Guid == ImageFormat.Jpeg.Guid) return "JPG";
            if (format.Guid == ImageFormat.Tiff.Guid) return "TIF";
            if (format.Guid == ImageFormat.Bmp.Guid) return "BMP";
            if (format.Guid == ImageFormat.Gif.Guid) return "GIF";
            return "Unknown";
        }
    }
}
