using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Bastion.App.Controls;
using Bastion.Core.Export;
using Bastion.Core.Models;

namespace Bastion.App.Services.Export
{
    public class SkiaSnapshotExporter
    {
        private readonly SvgExporter _svgExporter = new SvgExporter();

        /// <summary>
        /// Generates a high-resolution native raster PNG render matching physical schematic bounds.
        /// </summary>
        public void ExportToPng(SchematicCanvas canvas, Stream outputStream, double scaleMultiplier = 2.0)
        {
            if (canvas == null) throw new ArgumentNullException(nameof(canvas));
            if (outputStream == null) throw new ArgumentNullException(nameof(outputStream));

            // Each side is the canvas size times the multiplier, rounded, with a floor of 400 by
            // 300 pixels. A 300x200 canvas at 2.0 gives 600x400, while a 150x100 canvas gives
            // 400x300.
            int width = Math.Max(400, (int)Math.Round(canvas.Bounds.Width * scaleMultiplier));
            int height = Math.Max(300, (int)Math.Round(canvas.Bounds.Height * scaleMultiplier));

            var renderSize = new PixelSize(width, height);
            // The DPI is scaled together with the pixel size so the canvas renders at its layout
            // size, just sharper. With a multiplier of 2.0 this is 192 DPI.
            var dpiVector = new Vector(96 * scaleMultiplier, 96 * scaleMultiplier);

            using var renderTarget = new RenderTargetBitmap(renderSize, dpiVector);
            
            // Capture the canvas exactly as rendered in the workspace
            renderTarget.Render(canvas);

            // The bitmap is written to the caller's stream as PNG. The stream is not disposed
            // here, so the caller owns it.
            renderTarget.Save(outputStream);
        }

        /// <summary>
        /// Exports a high-resolution physical PNG directly onto disk.
        /// </summary>
        public void ExportToPngFile(SchematicCanvas canvas, string filePath, double scaleMultiplier = 2.0)
        {
            // File.Create truncates any existing file at this path. The using block closes the
            // file even if rendering throws.
            using var fs = File.Create(filePath);
            ExportToPng(canvas, fs, scaleMultiplier);
        }

        /// <summary>
        /// Exports the current document to a scalable vector graphics (SVG) format onto disk.
        /// </summary>
        public void ExportToSvgFile(SchematicDocument document, string filePath, SvgExporter.SvgExportOptions? options = null)
        {
            // The SVG comes from the document model, not from the on-screen canvas, so it does not
            // depend on the canvas bounds or the scale multiplier.
            var svgContent = _svgExporter.ExportToSvg(document, options);
            File.WriteAllText(filePath, svgContent);
        }
    }
}
