using System;
using System.Globalization;
using System.Text;
using WelmeDor.Core;

// The library's example: the predicted plan of a W x D unit (metres) as an SVG page
// on standard output. An optional type code (STUDIO, 1BR_DEEP, 1BR_WIDE, 1BR_PLUS,
// 2BR) sets the unit type.
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: PlanSvg W D [type]");
            return 2;
        }
        var ic = CultureInfo.InvariantCulture;
        double W = double.Parse(args[0], ic), D = double.Parse(args[1], ic);
        Prediction p = ModelStore.Get(false).Predict(W, D, null, args.Length > 2 ? args[2] : null);
        var info = new PlanInfo
        {
            Title = LayoutModel.ClassLabel[p.Layout] + (p.Forced ? " (set)" : " " + LayoutModel.Pct(p.Confidence)),
            Detail = (W * D).ToString("0.0", ic) + " m² · " + W.ToString("0.00", ic) + " x " + D.ToString("0.00", ic) + " m",
        };
        var prims = PlanDrawing.Build(p.Solved.Rects, W, D, info, true, p.Access);
        // 60 px a metre, and 1.5 m around the unit so that the title under it shows.
        const double scale = 60, margin = 1.5;
        var body = new StringBuilder();
        Svg.Draw(body, prims, margin * scale, (D + margin) * scale, scale, false, W);
        Console.Write(Svg.Page((W + 2 * margin) * scale, (D + 2 * margin) * scale, body.ToString()));
        return 0;
    }
}
