// Stand-in for the PdfiumViewer renderer, which NuGet does not serve here: just the members laravelService calls
// (PdfDocument.Load, Render with PdfRenderFlags.Annotations, Dispose). Render gives a blank white page image of the
// asked size; the PDF's content is not read or drawn.
using System;
using System.Drawing;
using System.IO;

namespace PdfiumViewer
{
    [Flags]
    public enum PdfRenderFlags
    {
        None = 0,
        Annotations = 1,
    }

    public class PdfDocument : IDisposable
    {
        private readonly string path;
        private bool disposed;

        private PdfDocument(string path)
        {
            this.path = path;
        }

        public static PdfDocument Load(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("PDF file not found", path);
            }
            return new PdfDocument(path);
        }

        public Image Render(int page, int width, int height, float dpiX, float dpiY, PdfRenderFlags flags)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(PdfDocument));
            }
            if (page < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(page));
            }
            var image = new Bitmap(width, height);
            image.SetResolution(dpiX, dpiY);
            using (var graphics = Graphics.FromImage(image))
            {
                graphics.Clear(Color.White);
            }
            return image;
        }

        public void Dispose()
        {
            disposed = true;
        }
    }
}
