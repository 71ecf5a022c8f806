/*
 * Paints a stack of translucent Skia overlays on top of whatever sits beneath the control: a
 * diagonal colour grade, a slowly pulsing central veil, four drifting blurred fog ovals, two
 * flickering warm glows and an edge vignette. The control creates a composition custom visual when
 * it is attached to the visual tree, keeps that visual's size equal to its Bounds, and turns
 * IsAnimationEnabled into start or stop messages for the handler. The handler only adds to its
 * animation clock between consecutive frames while running, so pausing freezes the motion and
 * resuming continues from the same point. Nothing is drawn when the size is empty or the renderer
 * offers no Skia lease.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering.Composition;
using Avalonia.Skia;
using SkiaSharp;

namespace PELDAREX.Launcher.App.Controls;

/// <summary>
/// Skia scene integration. The image remains the source of truth; this modest
/// layer adds editorial depth, a cinematic grade, ground fog and projected fire.
/// </summary>
public sealed class SceneIntegrationLayer : Control
{
    /// <summary>
    /// Null until the control is attached and a compositor exists, so every use checks for null; a
    /// flag set before attaching is only stored and is applied later by AttachCompositionVisual.
    /// </summary>
    private CompositionCustomVisual? _customVisual;
    private bool _isAnimationEnabled = true;

    public SceneIntegrationLayer()
    {
        AttachedToVisualTree += (_, _) => AttachCompositionVisual();
        DetachedFromVisualTree += (_, _) => DetachCompositionVisual();
        // Without reacting to Bounds changes, the custom visual would keep the size it had when it
        // was created.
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
            if (_isAnimationEnabled == value)
            {
                return;
            }

            _isAnimationEnabled = value;
            ApplyAnimationState();
        }
    }

    private void AttachCompositionVisual()
    {
        // If the element has no composition visual yet, attaching does nothing and no overlay
        // appears for this attachment.
        var compositor = ElementComposition.GetElementVisual(this)?.Compositor;
        if (compositor is null)
        {
            return;
        }

        // Each attach builds a new handler, so the animation clock starts again from zero after a
        // detach and reattach.
        _customVisual = compositor.CreateCustomVisual(new SceneIntegrationVisualHandler());
        ElementComposition.SetElementChildVisual(this, _customVisual);
        UpdateVisualSize();
        ApplyAnimationState();
    }

    private void DetachCompositionVisual()
    {
        // The stop message lets the handler end its frame loop before the control forgets the
        // visual.
        _customVisual?.SendHandlerMessage(SceneIntegrationVisualHandler.StopMessage);
        _customVisual = null;
    }

    private void UpdateVisualSize()
    {
        if (_customVisual is not null)
        {
            _customVisual.Size = new Vector(Bounds.Width, Bounds.Height);
        }
    }

    private void ApplyAnimationState()
    {
        _customVisual?.SendHandlerMessage(_isAnimationEnabled
            ? SceneIntegrationVisualHandler.StartMessage
            : SceneIntegrationVisualHandler.StopMessage);
    }

    private sealed class SceneIntegrationVisualHandler : CompositionCustomVisualHandler
    {
        /// <summary>
        /// OnMessage compares messages by reference, so only these two instances are recognised.
        /// </summary>
        public static readonly object StartMessage = new();
        public static readonly object StopMessage = new();
        private TimeSpan _elapsed;
        /// <summary>
        /// Null means no earlier frame timestamp exists, so the first frame after a start adds no
        /// time.
        /// </summary>
        private TimeSpan? _lastFrame;
        private bool _running;

        public override void OnRender(ImmediateDrawingContext drawingContext)
        {
            var width = EffectiveSize.X;
            var height = EffectiveSize.Y;
            if (width <= 0 || height <= 0)
            {
                return;
            }

            // On a rendering backend that is not Skia, this feature is missing and the overlay is
            // skipped.
            var feature = drawingContext.TryGetFeature<ISkiaSharpApiLeaseFeature>();
            if (feature is null)
            {
                return;
            }

            using var lease = feature.Lease();
            var canvas = lease.SkCanvas;
            var seconds = _elapsed.TotalSeconds;

            // Order matters: the soft-light grade goes first, and the SrcOver vignette goes last
            // so it darkens the edges over all the other layers.
            DrawCinematicGrade(canvas, width, height);
            DrawDepthVeil(canvas, width, height, seconds);
            DrawGroundFog(canvas, width, height, seconds);
            // Positions are fractions of the size, and phase 1.7 keeps the second glow from
            // flickering in step with the first.
            DrawFireBounce(canvas, width, height, seconds, 0.552, 0.748, 0.0);
            DrawFireBounce(canvas, width, height, seconds, 0.787, 0.748, 1.7);
            DrawVignette(canvas, width, height);
        }

        public override void OnMessage(object message)
        {
            if (message == StartMessage)
            {
                // A repeated start returns here, which avoids a second chain of frame
                // registrations.
                if (_running)
                {
                    return;
                }

                _running = true;
                _lastFrame = null;
                Invalidate();
                RegisterForNextAnimationFrameUpdate();
                return;
            }

            if (message == StopMessage)
            {
                // Stop does not invalidate, so the last frame stays on screen and the next frame
                // update returns without registering again, which ends the loop.
                _running = false;
                _lastFrame = null;
            }
        }

        public override void OnAnimationFrameUpdate()
        {
            if (!_running)
            {
                return;
            }

            if (_lastFrame is not null)
            {
                // Elapsed time grows by the gap on the composition clock, for example frames at
                // 1.000 s and 1.016 s add 16 ms.
                _elapsed += CompositionNow - _lastFrame.Value;
            }

            _lastFrame = CompositionNow;
            Invalidate();
            RegisterForNextAnimationFrameUpdate();
        }

        private static void DrawCinematicGrade(SKCanvas canvas, double width, double height)
        {
            // A clamped gradient runs from the top-left to the bottom-right corner and is blended
            // with soft light.
            using var gradeShader = SKShader.CreateLinearGradient(
                new SKPoint(0, 0),
                new SKPoint((float)width, (float)height),
                new[]
                {
                    new SKColor(13, 23, 32, 34),
                    new SKColor(26, 27, 28, 14),
                    new SKColor(112, 69, 27, 31)
                },
                new float[] { 0f, 0.52f, 1f },
                SKShaderTileMode.Clamp);

            using var gradePaint = new SKPaint { Shader = gradeShader, BlendMode = SKBlendMode.SoftLight };
            canvas.DrawRect(0, 0, (float)width, (float)height, gradePaint);
        }

        private static void DrawDepthVeil(
            SKCanvas canvas,
            double width,
            double height,
            double elapsedSeconds)
        {
            // Pulse swings between 0.72 and 1.0 over about 39 s; the byte cast truncates, so the
            // inner alpha ranges from 12 to 17 and the middle alpha from 15 to 21.
            var pulse = 0.86 + Math.Sin(elapsedSeconds * 0.16) * 0.14;
            using var centerShader = SKShader.CreateRadialGradient(
                new SKPoint((float)(width * 0.64), (float)(height * 0.49)),
                (float)(width * 0.58),
                new[]
                {
                    new SKColor(128, 122, 108, (byte)(17 * pulse)),
                    new SKColor(70, 80, 88, (byte)(21 * pulse)),
                    new SKColor(10, 15, 21, 0)
                },
                new[] { 0f, 0.54f, 1f },
                SKShaderTileMode.Clamp);
            using var centerPaint = new SKPaint
            {
                Shader = centerShader,
                IsAntialias = true,
                BlendMode = SKBlendMode.Screen
            };
            canvas.DrawRect(0, 0, (float)width, (float)height, centerPaint);
        }

        private static void DrawGroundFog(
            SKCanvas canvas,
            double width,
            double height,
            double elapsedSeconds)
        {
            for (var index = 0; index < 4; index++)
            {
                // Each oval drifts at its own rate, and index times 1.71 offsets its starting
                // phase. For index 2 the centre is at width times 0.65 plus or minus 0.055 and
                // height times 0.77, the radii are width times 0.29 and height times 0.046, and
                // the blur is height times 0.048.
                var drift = elapsedSeconds * (0.055 + index * 0.012) + index * 1.71;
                var x = width * (0.19 + index * 0.23) + Math.Sin(drift) * width * 0.055;
                var y = height * (0.66 + index * 0.055);
                using var fogPaint = new SKPaint
                {
                    Color = new SKColor(108, 116, 118, (byte)(index < 2 ? 25 : 19)),
                    IsAntialias = true,
                    MaskFilter = SKMaskFilter.CreateBlur(
                        SKBlurStyle.Normal,
                        (float)(height * (0.032 + index * 0.008))),
                    BlendMode = SKBlendMode.Screen
                };

                // This overload takes a centre point and two radii, not a bounding box.
                canvas.DrawOval(
                    (float)x,
                    (float)y,
                    (float)(width * (0.23 + index * 0.03)),
                    (float)(height * (0.03 + index * 0.008)),
                    fogPaint);
            }
        }

        private static void DrawFireBounce(
            SKCanvas canvas,
            double width,
            double height,
            double elapsedSeconds,
            double normalizedX,
            double normalizedY,
            double phase)
        {
            // Intensity stays between 0.56 and 1.0, so the inner alpha ranges from 25 to 46 after
            // truncation.
            var intensity = 0.78
                + Math.Sin(elapsedSeconds * 2.73 + phase) * 0.12
                + Math.Sin(elapsedSeconds * 6.11 + phase * 1.8) * 0.10;
            using var bounceShader = SKShader.CreateRadialGradient(
                new SKPoint((float)(width * normalizedX), (float)(height * normalizedY)),
                (float)(width * 0.125),
                new[]
                {
                    new SKColor(255, 139, 38, (byte)Math.Clamp(46 * intensity, 0, 52)),
                    new SKColor(221, 78, 12, (byte)Math.Clamp(21 * intensity, 0, 25)),
                    new SKColor(150, 38, 6, 0)
                },
                new[] { 0f, 0.34f, 1f },
                SKShaderTileMode.Clamp);

            using var bouncePaint = new SKPaint
            {
                Shader = bounceShader,
                IsAntialias = true,
                BlendMode = SKBlendMode.Screen
            };
            // The whole area is filled; past the glow radius, which is 12.5 % of the width, the
            // clamped gradient is fully transparent.
            canvas.DrawRect(0, 0, (float)width, (float)height, bouncePaint);
        }

        private static void DrawVignette(SKCanvas canvas, double width, double height)
        {
            // The radius is 0.79 of the longer side. Alpha rises slowly to 4 at 66 % of the
            // radius, then climbs to 78, and the clamp keeps 78 beyond the edge of the ring.
            using var vignetteShader = SKShader.CreateRadialGradient(
                new SKPoint((float)(width * 0.56), (float)(height * 0.47)),
                (float)(Math.Max(width, height) * 0.79),
                new[]
                {
                    new SKColor(4, 8, 13, 0),
                    new SKColor(4, 8, 13, 4),
                    new SKColor(4, 8, 13, 78)
                },
                new[] { 0f, 0.66f, 1f },
                SKShaderTileMode.Clamp);

            using var vignettePaint = new SKPaint
            {
                Shader = vignetteShader,
                BlendMode = SKBlendMode.SrcOver
            };
            canvas.DrawRect(0, 0, (float)width, (float)height, vignettePaint);
        }
    }
}
