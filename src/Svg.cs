/*
 * Renders drawing primitives as SVG markup and wraps it in a page. Draw maps each point from a
 * Y-up model space onto the page, optionally mirrored, and appends one element per primitive; Page
 * adds the root element and a white background. Numbers are written with at most three decimals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WelmeDor.Core;

public static class Svg
{
    /// <summary>
    /// The invariant culture guarantees '.' as the decimal separator, as SVG requires.
    /// </summary>
    private static string N(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// 画布坐标 = 原点 + 坐标 × 比例。Y 向上，SVG Y 向下，故取反。
    /// mirror=true 时按宽度 W 水平镜像。
    /// </summary>
    public static void Draw(StringBuilder sb, List<Prim> prims,
                            double ox, double oy, double scale, bool mirror, double W)
    {
        Func<V2, string> T = p =>
        {
            // Mirroring reflects x to W−x before scaling; for example, with W 10 a point at x 2 is
            // drawn at 8.
            double x = mirror ? W - p.X : p.X;
            return N(ox + x * scale) + "," + N(oy - p.Y * scale);
        };
        foreach (var p in prims)
            switch (p.Kind)
            {
                case PrimKind.Region:
                    sb.Append("<path d=\"");
                    // The outline and each hole become subpaths of one path, and evenodd fill
                    // leaves the holes unpainted.
                    foreach (var g in new[] { p.Pts }.Concat(p.Holes ?? new List<List<V2>>()))
                        sb.Append("M").Append(string.Join(" L", g.Select(T))).Append(" Z ");
                    sb.Append("\" fill=\"").Append(p.Color.Hex)
                      .Append("\" fill-rule=\"evenodd\" stroke=\"").Append(p.LineColor.Hex)
                      .Append("\" stroke-width=\"").Append(p.Layer == Layers.Wall ? "1" : "0.5")
                      .Append("\" stroke-linejoin=\"miter\"/>\n");
                    break;
                case PrimKind.Fill:
                    sb.Append("<polygon points=\"").Append(string.Join(" ", p.Pts.Select(T)))
                      .Append("\" fill=\"").Append(p.Color.Hex).Append("\" stroke=\"none\"/>\n");
                    break;
                case PrimKind.Line:
                    // A closed primitive becomes a polygon that joins its last point back to its
                    // first; otherwise a polyline stays open.
                    sb.Append(p.Closed ? "<polygon" : "<polyline")
                      .Append(" points=\"").Append(string.Join(" ", p.Pts.Select(T)))
                      .Append("\" fill=\"none\" stroke=\"").Append(p.Color.Hex)
                      .Append("\" stroke-width=\"0.8\"/>\n");
                    break;
                case PrimKind.Text:
                    var lines = p.Text.Split('\n');
                    var fs = p.Height * scale;
                    var lh = fs * 1.3;
                    double cx = ox + (mirror ? W - p.At.X : p.At.X) * scale;
                    // Raises the first line by half the block height so that the lines centre on
                    // At. With 3 lines, fs 10 and lh 13, the baselines fall 9.5 above, 3.5 below
                    // and 16.5 below the anchor; the +0.35·fs roughly centres each glyph row.
                    double cy = oy - p.At.Y * scale - (lines.Length - 1) * lh / 2;
                    for (int i = 0; i < lines.Length; i++)
                        sb.Append("<text x=\"").Append(N(cx)).Append("\" y=\"").Append(N(cy + i * lh + fs * 0.35))
                          .Append("\" font-family=\"Arial\" font-size=\"").Append(N(fs))
                          .Append("\" text-anchor=\"middle\" fill=\"").Append(p.Color.Hex)
                          .Append("\">").Append(System.Security.SecurityElement.Escape(lines[i]))
                          .Append("</text>\n");
                    break;
            }
    }

    /// <summary>
    /// The viewBox equals width and height, so one drawing unit maps to one page unit, and the
    /// background rect comes first so the body paints over it.
    /// </summary>
    public static string Page(double width, double height, string body)
        => "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"" + N(width) + "\" height=\"" + N(height)
         + "\" viewBox=\"0 0 " + N(width) + " " + N(height) + "\">\n"
         + "<rect width=\"100%\" height=\"100%\" fill=\"white\"/>\n" + body + "</svg>\n";
}
