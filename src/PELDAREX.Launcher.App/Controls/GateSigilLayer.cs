/*
 * Draws an animated emblem on an Avalonia composition visual using SkiaSharp: flickering sparks on
 * a blurred ring, a ticked rune circle and two squares turning in opposite directions. The control
 * creates a custom visual when it joins the visual tree, keeps its size in step with Bounds, and
 * passes animation and emphasis state to the handler only through messages. The handler owns all
 * timing and drawing state. While running, each frame update advances time and angles,
 * invalidates, and registers for the next frame. Emphasis brightens the glow and eases rotation
 * speed toward 1.65 times normal.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Rendering.Composition;
using Avalonia.Skia;

using SkiaSharp;

namespace PELDAREX.Launcher.App.Controls;

public sealed class GateSigilLayer : Avalonia.Controls.Control
{
    /// <summary>
    /// Null before attach, after detach, or when no compositor was found. Setters use ?. so changes
    /// made meanwhile only update the fields, and AttachCompositionVisual replays them later.
    /// </summary>
    private CompositionCustomVisual? _customVisual;
    private bool _isEmphasized;
    private bool _isAnimationEnabled = true;

    public GateSigilLayer()
    {
        AttachedToVisualTree += (_, _) => AttachCompositionVisual();
        DetachedFromVisualTree += (_, _) => DetachCompositionVisual();
        // Without this, the visual would keep the size it had at attach time when the control is
        // resized.
        PropertyChanged += (_, change) =>
        {
            if (change.Property == BoundsProperty)
            {
                UpdateVisualSize();
            }
        };
    }

    public bool IsAnimationEnabled
    {
        get => _isAnimationEnabled;
        set
        {
            // Skips repeated values so an unchanged setting does not send another Start or Stop
            // message, which would cause an extra invalidation.
            if (_isAnimationEnabled == value)
            {
                return;
            }

            _isAnimationEnabled = value;
            ApplyAnimationState();
        }
    }

    public bool IsEmphasized
    {
        get => _isEmphasized;
        set
        {
            if (_isEmphasized == value)
            {
                return;
            }

            _isEmphasized = value;
            _customVisual?.SendHandlerMessage(new GateSigilVisualHandler.EmphasisMessage(value));
        }
    }

    private void AttachCompositionVisual()
    {
        // If there is no element visual or compositor, nothing is created and the control stays
        // blank until it is attached again.
        var compositor = ElementComposition.GetElementVisual(this)?.Compositor;
        if (compositor == null)
        {
            return;
        }

        // Each attach creates a fresh handler, so elapsed time, angles and speed all restart from
        // their initial values.
        _customVisual = compositor.CreateCustomVisual(new GateSigilVisualHandler());
        ElementComposition.SetElementChildVisual(this, _customVisual);
        // Replays size, animation state and emphasis into the new handler, which otherwise starts
        // with its defaults (not emphasized).
        UpdateVisualSize();
        ApplyAnimationState();
        _customVisual.SendHandlerMessage(new GateSigilVisualHandler.EmphasisMessage(_isEmphasized));
    }

    private void DetachCompositionVisual()
    {
        // Stop is sent before the reference is dropped, so the handler stops registering for frame
        // updates.
        _customVisual?.SendHandlerMessage(GateSigilVisualHandler.StopMessage);
        _customVisual = null;
    }

    private void UpdateVisualSize()
    {
        if (_customVisual is not null)
        {
            _customVisual.Size = new (Bounds.Width, Bounds.Height);
        }
    }

    private void ApplyAnimationState()
    {
        _customVisual?.SendHandlerMessage(
            _isAnimationEnabled
                ? GateSigilVisualHandler.StartMessage
                : GateSigilVisualHandler.StopMessage);
    }

    private sealed class GateSigilVisualHandler : CompositionCustomVisualHandler
    {
        /// <summary>
        /// Plain sentinel objects that OnMessage matches by reference, not by value.
        /// </summary>
        public static readonly object StartMessage = new ();
        public static readonly object StopMessage = new ();
        /// <summary>
        /// Drives the spark flicker and halo pulse. It only grows while running, so stopping
        /// freezes the picture.
        /// </summary>
        private TimeSpan _elapsed;
        /// <summary>
        /// Null means the next frame only records a timestamp and advances nothing.
        /// </summary>
        private TimeSpan? _lastFrame;
        private bool _running;
        private bool _emphasized;
        /// <summary>
        /// Eased toward 1 or 1.65 each frame rather than switched at once.
        /// </summary>
        private double _speedMultiplier = 1;
        private double _ringAngle;
        /// <summary>
        /// Angles are in degrees. Both squares start at 45 so they appear as diamonds.
        /// </summary>
        private double _outerDiamondAngle = 45;
        private double _innerDiamondAngle = 45;

        /// <summary>
        /// Unlike the sheen layer, this draws even when stopped, so the resting emblem stays
        /// visible.
        /// </summary>
        public override void OnRender(ImmediateDrawingContext drawingContext)
        {
            var width = EffectiveSize.X;
            var height = EffectiveSize.Y;
            if (width <= 0 || height <= 0)
            {
                return;
            }

            var leaseFeature = drawingContext.TryGetFeature<ISkiaSharpApiLeaseFeature>();
            if (leaseFeature == null)
            {
                return;
            }

            using var lease = leaseFeature.Lease();
            var canvas = lease.SkCanvas;
            var centerX = (float)(width * 0.5);
            var centerY = (float)(height * 0.5);
            // Fits a 380 by 128 design box. At 380x128 the scale is 1; at 190x64 it is 0.5,
            // clamped up to 0.78; at 760x256 it is 2, clamped down to 1.35.
            var scale = (float)Math.Clamp(Math.Min(width / 380d, height / 128d), 0.78, 1.35);
            var seconds = _elapsed.TotalSeconds;
            // Oscillates between 0.70 and 0.94. At 0.82 the halo alpha is 38 + 0.82*24 = 57.68,
            // truncated to 57, or 87 when emphasized.
            var phase = 0.82 + Math.Sin(seconds * 1.08) * 0.12;

            using var halo = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 3 * scale,
                Color = new (55, 125, 255, (byte)((_emphasized ? 60 : 38) + phase * (_emphasized ? 34 : 24))),
                IsAntialias = true,
                BlendMode = SKBlendMode.Plus,
                MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 7.2f * scale)
            };
            using var fine = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 0.85f * scale,
                Color = new (111, 190, 255, 152),
                IsAntialias = true,
                BlendMode = SKBlendMode.Plus
            };
            using var bright = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1.15f * scale,
                StrokeCap = SKStrokeCap.Round,
                Color = new (211, 229, 255, 196),
                IsAntialias = true,
                BlendMode = SKBlendMode.Plus
            };
            // Draw order sets layering: sparks first, then the ring, then the outer diamond in
            // bright and the inner diamond in fine, all blended additively.
            DrawEnergyManifestation(
                canvas,
                centerX,
                centerY,
                55 * scale,
                seconds,
                (float)_ringAngle,
                scale,
                _emphasized);
            DrawRuneCircle(canvas, centerX, centerY, 58 * scale, 51 * scale, (float)_ringAngle, halo, fine, bright);
            DrawRotatedDiamond(canvas, centerX, centerY, 34 * scale, (float)_outerDiamondAngle, halo, bright);
            DrawRotatedDiamond(canvas, centerX, centerY, 24 * scale, (float)_innerDiamondAngle, halo, fine);
        }

        public override void OnMessage(object message)
        {
            if (message == StartMessage)
            {
                if (_running)
                {
                    return;
                }

                _running = true;
                // Clearing the timestamp stops the first frame after a restart from counting the
                // whole stopped period as elapsed time.
                _lastFrame = null;
                // Render the resting disc first; frame callbacks then register a continuing redraw.
                Invalidate();
                RegisterForNextAnimationFrameUpdate();
                return;
            }

            if (message == StopMessage)
            {
                _running = false;
                _lastFrame = null;
                // Redraws once so the frozen emblem reflects its final state.
                Invalidate();
                return;
            }

            if (message is EmphasisMessage emphasis)
            {
                _emphasized = emphasis.IsEmphasized;
                // Glow changes right away; speed follows only through the easing in
                // OnAnimationFrameUpdate.
                Invalidate();
            }
        }

        public override void OnAnimationFrameUpdate()
        {
            if (!_running)
            {
                return;
            }

            if (_lastFrame.HasValue)
            {
                // A stall longer than 0.1 s advances only 0.1 s, which avoids a visible jump; a
                // negative gap counts as 0.
                var deltaSeconds = Math.Clamp(
                    (CompositionNow - _lastFrame.Value).TotalSeconds,
                    0,
                    0.1);
                _elapsed += TimeSpan.FromSeconds(deltaSeconds);
                var targetMultiplier = _emphasized ? 1.65 : 1;
                // Frame-rate independent easing. At 60 fps the delta is 1/60, so smoothing is
                // about 0.055 and each frame closes about 5.5% of the remaining speed gap.
                var smoothing = 1 - Math.Exp(-deltaSeconds * 3.4);
                _speedMultiplier
                    += (targetMultiplier - _speedMultiplier) * smoothing;
                // Base rates are -5, +7.5 and -11 degrees per second, so the ring and inner
                // diamond turn against the outer diamond.
                _ringAngle = NormalizeAngle(
                    _ringAngle - 5.0 * _speedMultiplier * deltaSeconds);
                _outerDiamondAngle = NormalizeAngle(
                    _outerDiamondAngle + 7.5 * _speedMultiplier * deltaSeconds);
                _innerDiamondAngle = NormalizeAngle(
                    _innerDiamondAngle - 11.0 * _speedMultiplier * deltaSeconds);
            }

            _lastFrame = CompositionNow;
            Invalidate();
            RegisterForNextAnimationFrameUpdate();
        }

        private static void DrawEnergyManifestation(
            SKCanvas canvas,
            float centerX,
            float centerY,
            float radius,
            double seconds,
            float ringAngle,
            float scale,
            bool emphasized)
        {
            using var sparkRing = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 3.4f * scale,
                Color = new (45, 111, 255, emphasized ? (byte)62 : (byte)38),
                IsAntialias = true,
                BlendMode = SKBlendMode.Plus,
                MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 9.5f * scale)
            };
            canvas.DrawCircle(centerX, centerY, radius, sparkRing);

            // Each spark has its own cadence (0.54 to 0.98 by index modulo 5) and phase offset, so
            // they flash independently.
            const int sparkCount = 13;
            for (var index = 0; index < sparkCount; index++)
            {
                var cadence = 0.54 + ((index % 5) * 0.11);
                var offset = (index * 2.173) + ((index % 3) * 0.71);
                // The positive half of the sine raised to the 7th power gives short, sharp
                // flashes. Sparks below 0.035 are skipped as effectively invisible.
                var pulse = Math.Pow(Math.Max(0, Math.Sin((seconds * cadence) + offset)), 7);
                if (pulse < 0.035)
                {
                    continue;
                }

                // 13 evenly spaced slots that turn with the ring (degrees converted to radians),
                // plus a slow wobble of up to 0.055 radians.
                var angle = ((Math.PI * 2 * index / sparkCount)
                    + (ringAngle * Math.PI / 180))
                    + (Math.Sin((seconds * 0.31) + offset) * 0.055);
                // Index modulo 3 puts sparks 3.2 scaled units inside, on, or outside the radius.
                var sparkRadius = radius + (((index % 3) - 1) * 3.2f * scale);
                var spark = Polar(centerX, centerY, sparkRadius, angle);
                // At peak pulse 1, alpha is 158, or 218 when emphasized. The flame core adds 24,
                // capped at 255.
                var alpha = (byte)Math.Clamp(pulse * (emphasized ? 218 : 158), 0, 255);
                using var haze = new SKPaint
                {
                    Color = new (151, 69, 255, alpha),
                    IsAntialias = true,
                    BlendMode = SKBlendMode.Plus,
                    MaskFilter = SKMaskFilter.CreateBlur(
                        SKBlurStyle.Normal,
                        (2.8f + ((index % 4) * 0.75f)) * scale)
                };
                using var flame = new SKPaint
                {
                    Color = new (218, 171, 255, (byte)Math.Min(255, alpha + 24)),
                    IsAntialias = true,
                    BlendMode = SKBlendMode.Plus
                };
                var flameRadius = (1.1f + ((index % 4) * 0.34f)) * scale;
                // The blurred haze is 2.4 times the flame radius, and the solid core is 0.55
                // times.
                canvas.DrawCircle(spark.X, spark.Y, flameRadius * 2.4f, haze);
                canvas.DrawCircle(spark.X, spark.Y, flameRadius * 0.55f, flame);
            }
        }

        private static double NormalizeAngle(double angle)
        {
            // C# % keeps the dividend's sign, so -5 % 360 is -5, which is shifted to 355.
            var wrapped = angle % 360;
            return wrapped < 0 ? wrapped + 360 : wrapped;
        }

        private static void DrawRuneCircle(
            SKCanvas canvas,
            float centerX,
            float centerY,
            float outerRadius,
            float innerRadius,
            float angle,
            SKPaint halo,
            SKPaint fine,
            SKPaint bright)
        {
            canvas.DrawCircle(centerX, centerY, outerRadius, halo);
            canvas.DrawCircle(centerX, centerY, outerRadius, fine);
            canvas.DrawCircle(centerX, centerY, innerRadius, fine);

            // Save and Restore keep the ring rotation from affecting the diamonds drawn after it.
            canvas.Save();
            canvas.RotateDegrees(angle, centerX, centerY);
            const int segmentCount = 28;
            for (var index = 0; index < segmentCount; index++)
            {
                // 28 ticks starting at the top (minus a quarter turn).
                var theta = (Math.PI * 2 * index / segmentCount) - (Math.PI / 2);
                // Every fourth tick (7 in total) is major: drawn bright and inset only 0.8 instead
                // of 2. These insets are not scaled.
                var major = index % 4 == 0;
                var start = Polar(centerX, centerY, innerRadius + (major ? 0.8f : 2), theta);
                var end = Polar(centerX, centerY, outerRadius - (major ? 0.8f : 2), theta);
                canvas.DrawLine(start, end, major ? bright : fine);

                // Every other tick gets a short crossbar perpendicular to it at mid-radius, longer
                // on major ticks.
                if (index % 2 == 0)
                {
                    var normal = theta + (Math.PI / 2);
                    var middle = (innerRadius + outerRadius) * 0.5f;
                    var point = Polar(centerX, centerY, middle, theta);
                    var dx = (float)Math.Cos(normal);
                    var dy = (float)Math.Sin(normal);
                    var half = major ? 1.8f : 1.15f;
                    canvas.DrawLine(
                        new (point.X - (dx * half), point.Y - (dy * half)),
                        new (point.X + (dx * half), point.Y + (dy * half)),
                        fine);
                }
            }

            canvas.Restore();
        }

        /// <summary>
        /// Angle is in radians. With y pointing down, increasing angles run clockwise on screen.
        /// </summary>
        private static SKPoint Polar(float centerX, float centerY, float radius, double angle)
        {
            return new (
                centerX + ((float)Math.Cos(angle) * radius),
                centerY + ((float)Math.Sin(angle) * radius));
        }

        /// <summary>
        /// Draws an axis-aligned square with side 2*halfSize, rotated about the center, once as
        /// halo and once as line.
        /// </summary>
        private static void DrawRotatedDiamond(
            SKCanvas canvas,
            float centerX,
            float centerY,
            float halfSize,
            float angle,
            SKPaint halo,
            SKPaint line)
        {
            var rect = new SKRect(
                centerX - halfSize,
                centerY - halfSize,
                centerX + halfSize,
                centerY + halfSize);
            canvas.Save();
            canvas.RotateDegrees(angle, centerX, centerY);
            canvas.DrawRect(rect, halo);
            canvas.DrawRect(rect, line);
            canvas.Restore();
        }

        /// <summary>
        /// Sent by the control and matched with a type pattern in OnMessage.
        /// </summary>
        public sealed record EmphasisMessage(bool IsEmphasized);
    }
}
