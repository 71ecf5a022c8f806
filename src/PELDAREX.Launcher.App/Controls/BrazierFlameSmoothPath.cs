using SkiaSharp;

namespace PELDAREX.Launcher.App.Controls;

public sealed partial class BrazierFlameLayer
{
    private sealed partial class BrazierFlameVisualHandler
    {
        /// <summary>A smooth open curve through every point, in order.</summary>
        private static SKPath CreateSmoothPath(ReadOnlySpan<SKPoint> points)
        {
            var path = new SKPath();
            AppendSmoothBoundary(path, points, invert: false, startPath: true);
            return path;
        }

        /// <summary>
        /// Appends a Catmull-Rom curve through the points as cubic segments, last to first when
        /// inverted. It starts a new figure, or joins the current one with a line.
        /// </summary>
        private static void AppendSmoothBoundary(SKPath path, ReadOnlySpan<SKPoint> points, bool invert, bool startPath)
        {
            if (points.Length == 0) return;
            if (startPath) path.MoveTo(At(points, invert, 0));
            else path.LineTo(At(points, invert, 0));
            for (var index = 0; index < points.Length - 1; index++)
            {
                SKPoint before = At(points, invert, index - 1), from = At(points, invert, index);
                SKPoint to = At(points, invert, index + 1), after = At(points, invert, index + 2);
                path.CubicTo(
                    from.X + ((to.X - before.X) / 6f), from.Y + ((to.Y - before.Y) / 6f),
                    to.X - ((after.X - from.X) / 6f), to.Y - ((after.Y - from.Y) / 6f),
                    to.X, to.Y);
            }
        }

        /// <summary>The point at an index clamped to the ends, counted from the far end when inverted.</summary>
        private static SKPoint At(ReadOnlySpan<SKPoint> points, bool invert, int index)
        {
            var clamped = Math.Clamp(index, 0, points.Length - 1);
            return points[invert ? points.Length - 1 - clamped : clamped];
        }
    }
}
