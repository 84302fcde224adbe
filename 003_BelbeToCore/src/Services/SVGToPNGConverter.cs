/*
 * Renders an SVG file to a PNG on disk with SkiaSharp through Svg.Skia. The bitmap size comes from
 * the picture's cull rectangle at the requested DPI relative to 96, and is then shrunk to fit the
 * width and height caps while keeping its proportions. ConvertSvgDataToPng wraps the file-based
 * method for byte arrays: it writes a temp file, converts it, reads the PNG back and deletes both
 * temp files. Caught errors are logged to the console and reported as false or null.
 */
using System;
using System.IO;
using SkiaSharp;
using Svg.Skia;

namespace BelbeTo.Core.Services;

/// <summary>
/// Converts SVG files to PNG using pure .NET C# (no Python required)
/// Uses Svg.Skia and SkiaSharp for high-quality rendering
/// </summary>
public class SvgToPngConverter
{
    /// <summary>
    /// Converts an SVG file to PNG with specified DPI using pure C#
    /// </summary>
    public static bool ConvertSvgToPng(
        string svgPath, 
        string pngPath, 
        int dpi = 300,
        int maxWidth = 3000,
        int maxHeight = 3000)
    {
        try
        {
            Console.WriteLine($"[SVG Converter] Converting {Path.GetFileName(svgPath)} to PNG at {dpi} DPI");
            
            // Load and parse SVG
            using var svg = new SKSvg();
            var picture = svg.Load(svgPath);
            
            if (picture == null)
            {
                Console.WriteLine("[SVG Converter] Failed to load SVG document");
                return false;
            }
            
            // Calculate target size at specified DPI
            var svgBounds = picture.CullRect;
            
            // Scale to target DPI
            var scale = dpi / 96f;
            // Sizes are scaled relative to 96 units per inch. At 300 DPI the scale is 3.125, so a
            // 200×100 picture becomes 625×312, because the cast truncates 312.5.
            int targetWidth = (int)(svgBounds.Width * scale);
            int targetHeight = (int)(svgBounds.Height * scale);
            
            // Apply maximum size constraints
            if (maxWidth > 0 && targetWidth > maxWidth)
            {
                // The width cap is applied first. A 4000×2000 target with maxWidth 3000 gives a
                // ratio of 0.75 and becomes 3000×1500, and the scale shrinks by the same ratio so
                // the drawing still fills the surface. A cap of zero or less disables this limit.
                var ratio = (float)maxWidth / targetWidth;
                targetWidth = maxWidth;
                targetHeight = (int)(targetHeight * ratio);
                scale *= ratio;
            }
            
            // The height cap is checked against the already reduced height, so once both steps
            // have run, both limits hold together.
            if (maxHeight > 0 && targetHeight > maxHeight)
            {
                var ratio = (float)maxHeight / targetHeight;
                targetHeight = maxHeight;
                targetWidth = (int)(targetWidth * ratio);
                scale *= ratio;
            }
            
            // Ensure minimum size
            if (targetWidth <= 0 || targetHeight <= 0)
            {
                // Empty bounds, or a picture so thin that truncation reaches zero, stop here
                // before any surface is created.
                Console.WriteLine("[SVG Converter] Invalid target dimensions after scaling");
                return false;
            }
            
            Console.WriteLine($"[SVG Converter] Rendering at {targetWidth}x{targetHeight} pixels");
            
            // Create surface and draw
            using var surface = SKSurface.Create(new SKImageInfo(targetWidth, targetHeight, SKColorType.Rgba8888, SKAlphaType.Premul));
            
            if (surface == null)
            {
                Console.WriteLine("[SVG Converter] Failed to create Skia surface");
                return false;
            }
            
            // The scale is applied to the canvas before drawing so the picture's own coordinates
            // map onto the target pixel grid.
            var canvas = surface.Canvas;
            // The canvas is cleared first so transparent regions of the SVG come out white in the
            // PNG.
            canvas.Clear(SKColors.White); // White background for documentation
            
            // Apply scale transformation for DPI
            canvas.Scale(scale);
            
            // Draw SVG
            canvas.DrawPicture(picture);
            canvas.Flush();
            
            // Save as PNG
            using var snapshot = surface.Snapshot();
            // The snapshot is taken after the flush, so it holds the finished drawing.
            using var data = snapshot.Encode(SKEncodedImageFormat.Png, 100);
            
            if (data == null)
            {
                Console.WriteLine("[SVG Converter] Failed to encode PNG");
                return false;
            }
            
            // The parent directory is created only when pngPath names one; a bare file name is
            // written into the current directory.
            var outputDir = Path.GetDirectoryName(pngPath);
            if (!string.IsNullOrEmpty(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }
            
            // FileMode.Create overwrites an existing file, and FileShare.Read lets other readers
            // open it while it is being written.
            using (var stream = File.Open(pngPath, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                data.SaveTo(stream);
            }
            
            var fileInfo = new FileInfo(pngPath);
            // The size is logged in whole kilobytes by integer division, so a 1500-byte file shows
            // as 1 KB.
            Console.WriteLine($"[SVG Converter] PNG created: {fileInfo.Length / 1024} KB");
            
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SVG Converter] Error: {ex.Message}");
            return false;
        }
    }
    
    /// <summary>
    /// Converts SVG data to PNG byte array with specified DPI
    /// </summary>
    public static byte[]? ConvertSvgDataToPng(
        byte[] svgData, 
        int dpi = 300,
        int maxWidth = 3000,
        int maxHeight = 3000)
    {
        try
        {
            // Create temporary files
            var tempSvg = Path.GetTempFileName();
            // The PNG path reuses the temp file name with a .png extension. GetTempFileName does
            // not create that file, so it exists only if the conversion wrote it.
            var tempPng = Path.ChangeExtension(tempSvg, ".png");
            
            try
            {
                // Write SVG data
                File.WriteAllBytes(tempSvg, svgData);
                
                // Convert
                if (ConvertSvgToPng(tempSvg, tempPng, dpi, maxWidth, maxHeight))
                {
                    // Read PNG data
                    return File.ReadAllBytes(tempPng);
                }
                
                return null;
            }
            finally
            {
                // Cleanup
                if (File.Exists(tempSvg)) File.Delete(tempSvg);
                // Cleanup runs on both success and failure, after the PNG bytes have already been
                // read into memory.
                if (File.Exists(tempPng)) File.Delete(tempPng);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SVG Converter] Error converting data: {ex.Message}");
            return null;
        }
    }
}
