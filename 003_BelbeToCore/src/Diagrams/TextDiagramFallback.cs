/*
 * Renders plain text as a PNG: a shaded title band above a bordered box that holds the source text
 * line by line. A throwaway 1x1 bitmap is used only to measure text, so the final image height is
 * known before the real bitmap is created and drawn. Blank input or any exception along the way
 * returns false instead of throwing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace BelbeTo.Core.Diagrams;

public static class TextDiagramFallback
{
    public static bool TryCreateTextPng(string title, string sourceText, string outputPngPath, int width = 1600)
    {
        try
        {
            // Whitespace-only text produces no image and no file.
            if (string.IsNullOrWhiteSpace(sourceText)) return false;

            // CRLF is replaced before lone CR, so a Windows line ending becomes one break rather
            // than two with an empty line between.
            var lines = sourceText.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            using var measureBitmap = new Bitmap(1, 1);
            using var measure = Graphics.FromImage(measureBitmap);
            measure.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using var titleFont = new Font("Segoe UI", 16, FontStyle.Bold, GraphicsUnit.Pixel);
            using var bodyFont = new Font("Consolas", 13, FontStyle.Regular, GraphicsUnit.Pixel);

            const int padding = 24;
            const int lineGap = 6;
            var titleSize = measure.MeasureString(title ?? "Diagram", titleFont, width - (padding * 2));
            var bodyHeight = 0;
            foreach (var line in lines)
            {
                // Measuring against the wrap width counts every row a long wrapped line takes, not
                // just one.
                var size = measure.MeasureString(line, bodyFont, width - (padding * 2));
                bodyHeight += (int)Math.Ceiling(size.Height) + lineGap;
            }

            // Height is title plus body plus both paddings plus 20, kept within 240..8000; e.g. a
            // 22px title and 10 lines of 19px (+6 gap each) give 22+250+48+20 = 340.
            var height = Math.Clamp((int)Math.Ceiling(titleSize.Height) + bodyHeight + (padding * 2) + 20, 240, 8000);
            using var bitmap = new Bitmap(width, height);
            using var g = Graphics.FromImage(bitmap);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.Clear(Color.White);

            var headerRect = new Rectangle(0, 0, width, (int)Math.Ceiling(titleSize.Height) + (padding));
            using (var headerBrush = new SolidBrush(Color.FromArgb(232, 238, 247)))
                g.FillRectangle(headerBrush, headerRect);

            using var titleBrush = new SolidBrush(Color.FromArgb(43, 43, 43));
            g.DrawString(title ?? "Diagram", titleFont, titleBrush, new RectangleF(padding, padding / 2f, width - (padding * 2), (int)Math.Ceiling(titleSize.Height)));

            var bodyRect = new Rectangle(padding / 2, headerRect.Bottom + (padding / 2), width - padding, height - headerRect.Bottom - padding);
            using var borderPen = new Pen(Color.FromArgb(155, 176, 211), 1);
            g.DrawRectangle(borderPen, bodyRect);

            var y = bodyRect.Top + (padding / 2f);
            using var bodyBrush = new SolidBrush(Color.FromArgb(43, 43, 43));
            foreach (var line in lines)
            {
                g.DrawString(line, bodyFont, bodyBrush, new RectangleF(bodyRect.Left + (padding / 2f), y, bodyRect.Width - padding, 1000));
                var lineSize = g.MeasureString(line, bodyFont, bodyRect.Width - padding);
                y += lineSize.Height + lineGap;
                // Once the next line would start inside the bottom padding, the remaining lines
                // are dropped, which trims text when the height hit the 8000 cap.
                if (y > height - padding) break;
            }

            var target = Path.GetDirectoryName(outputPngPath);
            if (!string.IsNullOrEmpty(target) && !Directory.Exists(target)) Directory.CreateDirectory(target);
            bitmap.Save(outputPngPath, System.Drawing.Imaging.ImageFormat.Png);
            // Success is judged by the file existing after the save.
            return File.Exists(outputPngPath);
        }
        catch
        {
            return false;
        }
    }
}
