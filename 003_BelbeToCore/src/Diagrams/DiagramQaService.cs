namespace BelbeTo.Core.Diagrams;

public sealed record DiagramQaResult(bool HasOverlap, int OverlappingPairs);

/// <summary>
/// Layout QA for a rasterized diagram. The text boxes come from the SVG the PNG was rasterized
/// from (same name, .svg) through SvgTextOverlapAnalyzer; the minimum gap is given in PNG pixels at
/// the rasterization DPI (SvgToPngConverter draws 96 SVG units per inch).
/// </summary>
public class DiagramQaService
{
    private readonly int _dpi;
    private readonly int _minTextGapPx;

    public DiagramQaService(int dpi, int minTextGapPx)
    {
        _dpi = dpi > 0 ? dpi : 300;
        _minTextGapPx = Math.Max(0, minTextGapPx);
    }

    /// <summary>
    /// A PNG without its SVG beside it has no text boxes to compare and reports no overlap.
    /// </summary>
    public DiagramQaResult CheckOverlap(string pngPath)
    {
        string svgPath = Path.ChangeExtension(pngPath, ".svg");
        int pairs = File.Exists(svgPath) ? SvgTextOverlapAnalyzer.CountOverlaps(svgPath, _minTextGapPx * 96f / _dpi) : 0;
        return new DiagramQaResult(pairs > 0, pairs);
    }
}
