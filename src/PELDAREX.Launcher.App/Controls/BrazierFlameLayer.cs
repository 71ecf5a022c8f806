/*
 * Draws animated flames, smoke, rising embers and a heat shimmer over two fixed points of a
 * background image, using a composition custom visual attached to an Avalonia control. The control
 * handles only the lifecycle. On attach it creates the visual with a shared, lazily decoded
 * background bitmap, keeps the visual's size in step with Bounds, and starts or stops the
 * animation by sending message objects. The handler owns the animation clock. On each render it
 * leases the Skia canvas and paints every effect from elapsed time and canvas size alone, carrying
 * no per-particle state between frames. Flame, ember and smoke parameters come from fixed-seed
 * generators that run once and are shared by every instance.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using Avalonia.Skia;
using PELDAREX.Launcher.Core.Visual;
using SkiaSharp;

namespace PELDAREX.Launcher.App.Controls;

/// <summary>
/// Composition-hosted Avalonia layer. The original gold braziers, stone work,
/// silhouette, windows and trees are never redrawn by this component.
/// </summary>
public sealed partial class BrazierFlameLayer : Control
{
    /// <summary>
    /// Decoded at most once, on the first attach, then shared by every layer and handler. A decode
    /// failure becomes the InvalidOperationException below, and Lazy caches that exception, so
    /// every later attach rethrows it.
    /// </summary>
    private static readonly Lazy<SKBitmap> BackgroundTexture = new(LoadBackgroundTexture);

    /// <summary>
    /// Null until the control is attached to a composited tree, and null again after detach. Every
    /// use is null-guarded, so property changes made while detached are harmless.
    /// </summary>
    private CompositionCustomVisual? _customVisual;
    /// <summary>
    /// Kept while detached so that AttachCompositionVisual can re-send the choice to a freshly
    /// created handler.
    /// </summary>
    private bool _isAnimationEnabled = true;

    public BrazierFlameLayer()
    {
        // A new visual and handler are built on every attach, so re-adding the control restarts
        // the animation clock at zero.
        AttachedToVisualTree += (_, _) => AttachCompositionVisual();
        DetachedFromVisualTree += (_, _) => DetachCompositionVisual();
        PropertyChanged += (_, change) =>
        {
            // Only Bounds changes are forwarded, because the handler derives every position and
            // scale from the visual's size.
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
            // Assigning the current value sends nothing to the handler.
            if (_isAnimationEnabled == value)
            {
                return;
            }

            _isAnimationEnabled = value;
            // If no visual exists yet, the null guard drops the message; attaching applies the
            // stored value later.
            ApplyAnimationState();
        }
    }

    private static SKBitmap LoadBackgroundTexture()
    {
        using var stream = AssetLoader.Open(
            new Uri("avares://PELDAREX/Assets/Branding/peldarex-realm-background-clean-v2.png"));
        // Decode returns null for unreadable data; throwing here ensures the Lazy never holds a
        // null bitmap.
        return SKBitmap.Decode(stream)
            ?? throw new InvalidOperationException("The PELDAREX clean background could not be decoded.");
    }

    private void AttachCompositionVisual()
    {
        // Yields null while the control has no composition visual of its own. In that case nothing
        // is created and the layer stays blank until a later attach.
        var compositor = ElementComposition.GetElementVisual(this)?.Compositor;
        if (compositor is null)
        {
            return;
        }

        // The handler receives the shared bitmap itself, not a copy, and only reads from it.
        _customVisual = compositor.CreateCustomVisual(new BrazierFlameVisualHandler(BackgroundTexture.Value));
        ElementComposition.SetElementChildVisual(this, _customVisual);
        // Size is set first so the first render already has dimensions. The animation state is
        // then pushed, because a new handler starts with _running false.
        UpdateVisualSize();
        ApplyAnimationState();
    }

    private void DetachCompositionVisual()
    {
        // Stop is sent before the reference is dropped, so the handler stops re-registering for
        // animation frames.
        _customVisual?.SendHandlerMessage(BrazierFlameVisualHandler.StopMessage);
        _customVisual = null;
    }

    private void UpdateVisualSize()
    {
        if (_customVisual is not null)
        {
            // The handler reads this value back through EffectiveSize; for example, Bounds of
            // 1920×1080 gives a 1920×1080 drawing area.
            _customVisual.Size = new Vector(Bounds.Width, Bounds.Height);
        }
    }

    private void ApplyAnimationState()
    {
        // OnMessage compares by reference, so only these two exact instances have any effect.
        _customVisual?.SendHandlerMessage(
            _isAnimationEnabled
                ? BrazierFlameVisualHandler.StartMessage
                : BrazierFlameVisualHandler.StopMessage);
    }

    private sealed partial class BrazierFlameVisualHandler(SKBitmap backgroundTexture) : CompositionCustomVisualHandler
    {
        /// <summary>
        /// Marker objects with no content; the handler matches them by reference identity only.
        /// </summary>
        public static readonly object StartMessage = new();
        public static readonly object StopMessage = new();

        /// <summary>
        /// Rows of outline points per side of each flame. Both CreateFlamePath and
        /// CreateFlameBodies divide by FlameLevels - 1, so the value must stay at least 2.
        /// </summary>
        private const int FlameLevels = 12;
        /// <summary>
        /// A 7×9 haze grid gives 63 vertices and 6×8 cells. The vertex count must stay within
        /// ushort range, because indices are stored as ushort.
        /// </summary>
        private const int HazeColumns = 7;
        private const int HazeRows = 9;
        /// <summary>
        /// Points sampled along each ember or smoke trail, held in one stackalloc buffer reused for
        /// every particle.
        /// </summary>
        private const int TrailSamples = 7;

        // Normalised centres of the original gold braziers' fire bowls.
        private const double LeftFlameX = 0.553;
        /// <summary>
        /// Positions are fractions of the canvas size, and both bowls share one height. On a
        /// 1920×1080 canvas the left centre is (1061.8, 811.4) and the right is (1512, 811.4).
        /// </summary>
        private const double LeftFlameY = 0.7513;
        private const double RightFlameX = 0.7875;
        private const double RightFlameY = 0.7513;

        /// <summary>
        /// Built once during static initialisation; the records are immutable, so sharing them
        /// between handlers is fine.
        /// </summary>
        private static readonly IReadOnlyList<FlameBody> FlameBodies = CreateFlameBodies();
        private static readonly IReadOnlyList<MicroEmber> MicroEmbers = CreateMicroEmbers();
        private static readonly IReadOnlyList<SmokeWisp> SmokeWisps = CreateSmokeWisps();
        /// <summary>
        /// The index buffer depends only on the grid shape, so it is computed once and reused every
        /// frame.
        /// </summary>
        private static readonly ushort[] HazeIndices = CreateGridIndices(HazeColumns, HazeRows);

        private readonly SKBitmap _backgroundTexture = backgroundTexture;
        /// <summary>
        /// Animation clock, advanced only by frame-to-frame gaps while running. Time therefore
        /// freezes while stopped and resumes without a jump.
        /// </summary>
        private TimeSpan _elapsed;
        /// <summary>
        /// Null after Start or Stop, so the first frame after a start records a timestamp but adds
        /// no time.
        /// </summary>
        private TimeSpan? _lastFrame;
        /// <summary>
        /// While false, OnAnimationFrameUpdate neither advances time nor re-registers, which ends
        /// the frame loop.
        /// </summary>
        private bool _running;

        public override void OnRender(ImmediateDrawingContext drawingContext)
        {
            var width = EffectiveSize.X;
            var height = EffectiveSize.Y;
            // EffectiveSize is zero until the control assigns Size, and any effect drawn at zero
            // size would collapse onto the corner.
            if (width <= 0 || height <= 0)
            {
                return;
            }

            var skiaLease = drawingContext.TryGetFeature<ISkiaSharpApiLeaseFeature>();
            // Backends that do not expose the SkiaSharp lease feature render nothing from this
            // layer.
            if (skiaLease is null)
            {
                return;
            }

            // The canvas is valid only while the lease is held, and the lease is disposed at the
            // end of this method.
            using var lease = skiaLease.Lease();
            var canvas = lease.SkCanvas;
            var time = _elapsed.TotalSeconds;

            // Draw order sets the layering. Haze goes first because it resamples the background
            // texture, then smoke, then fire, and embers last so they sit on top. The right
            // brazier uses a phase of 1.7 so the two fires never move in unison.
            DrawHeatHaze(canvas, width, height, LeftFlameX, LeftFlameY, time, 0.0);
            DrawHeatHaze(canvas, width, height, RightFlameX, RightFlameY, time, 1.7);
            DrawSmoke(canvas, width, height, time);
            DrawBrazierFire(canvas, width, height, LeftFlameX, LeftFlameY, time, 0.0, false);
            DrawBrazierFire(canvas, width, height, RightFlameX, RightFlameY, time, 1.7, true);
            DrawMicroEmbers(canvas, width, height, time);
        }

        public override void OnMessage(object message)
        {
            if (ReferenceEquals(message, StartMessage))
            {
                // A duplicate Start is ignored, so a second chain of frame callbacks is never
                // registered.
                if (_running)
                {
                    return;
                }

                // Invalidate repaints at once and registration starts the loop;
                // OnAnimationFrameUpdate then keeps the loop going.
                _running = true;
                _lastFrame = null;
                Invalidate();
                RegisterForNextAnimationFrameUpdate();
                return;
            }

            if (ReferenceEquals(message, StopMessage))
            {
                // Stop only clears flags. Nothing is invalidated, so the last painted frame stays
                // visible until something else triggers a render.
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

            // Example: frames at 5.000 s and 5.016 s add 0.016 s. The first frame after Start
            // skips this step and only stores its timestamp.
            if (_lastFrame is not null)
            {
                _elapsed += CompositionNow - _lastFrame.Value;
            }

            _lastFrame = CompositionNow;
            Invalidate();
            RegisterForNextAnimationFrameUpdate();
        }

        /// <summary>
        /// Paints one brazier in three passes: a soft glow oval, that brazier's flame bodies, then
        /// a small bright core. All three are anchored at the bowl centre and sized by the clamped
        /// width scale.
        /// </summary>
        private static void DrawBrazierFire(
            SKCanvas canvas,
            double canvasWidth,
            double canvasHeight,
            double normalizedX,
            double normalizedY,
            double elapsedSeconds,
            double brazierPhase,
            bool rightBrazier)
        {
            // The surrounding background is baked for a 1,440 px design width.
            // Keep the flame proportional on wide or ultra-wide windows so it
            // cannot become larger than the gold bowl it is meant to occupy.
            var scale = Math.Clamp(canvasWidth / 1440.0, 0.78, 1.35);
            // Per-brazier horizontal stretch. It widens the glow, body root spacing and body
            // widths, but not any heights.
            var horizontalScale = rightBrazier ? 1.4375 : 1.288;
            var anchorX = (float)(canvasWidth * normalizedX);
            var anchorY = (float)(canvasHeight * normalizedY);
            // Two sine terms keep the flicker between 0.86 and 1.00 (0.93 ± 0.045 ± 0.025), and
            // each brazier's phase shifts both terms.
            var flicker = 0.93
                + (Math.Sin(elapsedSeconds * 5.8 + brazierPhase) * 0.045)
                + (Math.Sin(elapsedSeconds * 11.3 + brazierPhase * 1.7) * 0.025);

            using var glow = new SKPaint
            {
                Color = new SKColor(255, 104, 18, 54),
                IsAntialias = true,
                MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)(10.5 * scale)),
                BlendMode = SKBlendMode.Screen,
            };
            // DrawOval takes a centre and two radii. At scale 1 on the left brazier with flicker
            // 1, the radii are about 23.2 by 7.7, centred 2.4 right of and 7 above the anchor.
            canvas.DrawOval(
                anchorX + (float)(2.4 * scale),
                anchorY - (float)(7.0 * scale),
                (float)(18.0 * scale * horizontalScale * flicker),
                (float)(7.7 * scale * flicker),
                glow);

            foreach (var body in FlameBodies)
            {
                // All 48 bodies are scanned for each brazier; exactly 24 carry a matching flag.
                if (body.RightBrazier != rightBrazier)
                {
                    continue;
                }

                // Each body loops on its own cycle. Example: at 10.0 s with Delay 0.05 and
                // Lifetime 0.4, 10.05 mod 0.4 is 0.05, giving progress 0.125.
                var progress = PositiveModulo(elapsedSeconds + body.Delay, body.Lifetime) / body.Lifetime;
                // RootOffset is in design pixels, so scale and the stretch spread the roots across
                // the bowl's width.
                var rootX = anchorX + (float)(body.RootOffset * scale * horizontalScale);
                DrawFlameBody(
                    canvas,
                    rootX,
                    anchorY,
                    body,
                    elapsedSeconds,
                    progress,
                    scale,
                    horizontalScale,
                    brazierPhase);
            }

            DrawHearthCore(canvas, anchorX, anchorY, elapsedSeconds, brazierPhase, scale);
        }

        /// <summary>
        /// Draws one flame tongue as a blurred halo plus a gradient fill, then a narrower, brighter
        /// inner core. All three use Screen blending, so they only ever lighten what is beneath
        /// them.
        /// </summary>
        private static void DrawFlameBody(
            SKCanvas canvas,
            float anchorX,
            float anchorY,
            FlameBody body,
            double elapsedSeconds,
            double progress,
            double scale,
            double horizontalScale,
            double brazierPhase)
        {
            // The body fades in over the first 7.5% of its cycle and fades out between 66% and
            // 97%. Example: progress 0.5 gives full Opacity, and progress 0.0375 gives half of it.
            var birth = SmoothStep(0.0, 0.075, progress);
            var death = 1.0 - SmoothStep(0.66, 0.97, progress);
            var alpha = birth * death * body.Opacity;
            // Nearly invisible bodies, near the ends of a cycle, skip path and shader creation
            // entirely.
            if (alpha < 0.02)
            {
                return;
            }

            // life is 0 at both ends of the cycle and 1 in the middle, so height varies between
            // 90% and 100%, and width between 92% and 100%, of their scaled sizes.
            var life = Math.Sin(progress * Math.PI);
            var height = body.Height * scale * 0.7 * (0.9 + life * 0.1);
            var width = body.Width * scale * horizontalScale * (0.92 + life * 0.08);
            using var outerFlame = CreateFlamePath(
                anchorX,
                anchorY,
                width,
                height,
                elapsedSeconds,
                body.Phase + brazierPhase,
                body.WindResponse,
                body.Asymmetry,
                progress);

            // The gradient runs from the root to a point one height up and 0.28 height to the
            // right, so the colour bands slant. Its last stop is fully transparent, which fades
            // the tip.
            using var outerShader = SKShader.CreateLinearGradient(
                new SKPoint(anchorX, anchorY),
                new SKPoint(anchorX + (float)(height * 0.28), anchorY - (float)height),
                [
                    new SKColor(255, 223, 115, (byte)Math.Clamp(alpha * 218, 0, 255)),
                    new SKColor(255, 132, 19, (byte)Math.Clamp(alpha * 232, 0, 255)),
                    new SKColor(211, 43, 5, (byte)Math.Clamp(alpha * 174, 0, 255)),
                    new SKColor(126, 20, 4, 0),
                ],
                [0f, 0.34f, 0.73f, 1f],
                SKShaderTileMode.Clamp);
            // The blurred halo is painted under the fill from the same path, giving the tongue a
            // soft orange edge.
            using var outerHalo = new SKPaint
            {
                Color = new SKColor(255, 101, 18, (byte)Math.Clamp(alpha * 68, 0, 255)),
                IsAntialias = true,
                MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)(2.4 * scale)),
                BlendMode = SKBlendMode.Screen,
            };
            using var outerPaint = new SKPaint
            {
                Shader = outerShader,
                IsAntialias = true,
                BlendMode = SKBlendMode.Screen,
            };

            canvas.DrawPath(outerFlame, outerHalo);
            canvas.DrawPath(outerFlame, outerPaint);

            // The core is 34% as wide and 60% as tall as the outer tongue. It runs 1.14× faster,
            // with shifted phase, weaker wind response and mirrored asymmetry, so it leans and
            // moves out of step with its shell.
            using var innerFlame = CreateFlamePath(
                anchorX,
                anchorY,
                width * 0.34,
                height * 0.6,
                elapsedSeconds * 1.14,
                body.Phase + brazierPhase + 0.61,
                body.WindResponse * 0.72,
                -body.Asymmetry,
                progress);
            using var innerShader = SKShader.CreateLinearGradient(
                new SKPoint(anchorX, anchorY),
                new SKPoint(anchorX + (float)(height * 0.15), anchorY - (float)(height * 0.68)),
                [
                    new SKColor(255, 249, 178, (byte)Math.Clamp(alpha * 198, 0, 255)),
                    new SKColor(255, 201, 52, (byte)Math.Clamp(alpha * 188, 0, 255)),
                    new SKColor(255, 91, 8, 0),
                ],
                [0f, 0.46f, 1f],
                SKShaderTileMode.Clamp);
            using var innerPaint = new SKPaint
            {
                Shader = innerShader,
                IsAntialias = true,
                BlendMode = SKBlendMode.Screen,
            };
            canvas.DrawPath(innerFlame, innerPaint);
        }

        /// <summary>
        /// Builds a closed flame outline. Twelve levels each get a centre and a width from wind,
        /// bend and sway terms, which yields a left and a right edge point; the two edges are
        /// joined into one smooth closed path. The caller owns and disposes the returned path.
        /// </summary>
        private static SKPath CreateFlamePath(
            float anchorX,
            float anchorY,
            double width,
            double height,
            double elapsedSeconds,
            double phase,
            double windResponse,
            double asymmetry,
            double lifeProgress)
        {
            // Both edge buffers live on the stack, so each call allocates nothing on the heap for
            // its points.
            Span<SKPoint> left = stackalloc SKPoint[FlameLevels];
            Span<SKPoint> right = stackalloc SKPoint[FlameLevels];
            var wind = AtmosphereMotion.SampleWind(elapsedSeconds, phase, 0.04);
            // The guide window's Tail and Head set how far up the flame the first and last levels
            // sit at this point in the body's life.
            var guide = AtmosphereMotion.CalculateFlameGuideWindow(lifeProgress);
            var guideHead = guide.Head;
            var guideTail = guide.Tail;

            for (var index = 0; index < FlameLevels; index++)
            {
                // Level runs from 0 at the root to 1 at the tip; for example, index 11 gives 1.0.
                var level = index / (double)(FlameLevels - 1);
                // levelDelay interpolates linearly from Tail at the root to Head at the tip.
                // Vertical position and all motion amplitudes are driven by it.
                var levelDelay = guideTail + ((guideHead - guideTail) * level);
                var localLife = Math.Pow(levelDelay, 1.28);
                // pointedLife is zero at the root and tip and peaks mid-flame; the 0.58 exponent
                // widens the belly.
                var pointedLife = Math.Pow(Math.Sin(level * Math.PI), 0.58);
                // Adds width near the root (at level 0 it is 0.48 × (1 - Tail)) and fades quickly
                // upward, so the base stays broad where sin gives zero.
                var tongue = (1.0 - guideTail) * Math.Pow(1.0 - level, 2.4) * 0.48;
                // The 0.03 floor keeps the tip from reaching zero width; at index 11, sin(π) is
                // about 0, so the floor applies.
                var widthProfile = Math.Max(0.03, pointedLife + tongue) * (0.88 + (Math.Sin(levelDelay * 9.0 + phase) * 0.12));
                var bend = Math.Sin((elapsedSeconds * 8.8) + phase + (levelDelay * 7.8) + (lifeProgress * 3.6));
                var sway = Math.Sin((elapsedSeconds * 15.7) + (phase * 1.7) + (levelDelay * 13.4));
                // Wind, bend and sway are all multiplied by localLife, so wherever levelDelay is 0
                // the outline does not move sideways, apart from the asymmetry lean.
                var centreX = anchorX
                    + (wind.Drift * windResponse * 17.5 * localLife)
                    + (bend * 3.6 * localLife)
                    + (sway * 1.15 * localLife)
                    + (asymmetry * width * levelDelay * 0.12);
                var centreY = anchorY - (height * levelDelay) - (bend * localLife * 0.86);
                // A floor of 0.22 px stops very thin tongues from degenerating into a line.
                var halfWidth = Math.Max(0.22, width * widthProfile);
                var edgeSway = sway * halfWidth * 0.075 * localLife;

                // The left edge shifts by +edgeSway and the right by −0.55×edgeSway, so the edges
                // move in opposite directions by unequal amounts and the width ripples.
                left[index] = new SKPoint((float)(centreX - (halfWidth * 0.5) + edgeSway), (float)centreY);
                right[index] = new SKPoint((float)(centreX + (halfWidth * 0.5) - (edgeSway * 0.55)), (float)centreY);
            }

            var path = new SKPath();
            // The left edge is appended in level order and the right edge reversed, so the contour
            // goes around the flame once before Close joins it back to the start.
            AppendSmoothBoundary(path, left, invert: false, startPath: true);
            AppendSmoothBoundary(path, right, invert: true, startPath: false);
            path.Close();
            return path;
        }

        private static void DrawHearthCore(
            SKCanvas canvas,
            float anchorX,
            float anchorY,
            double elapsedSeconds,
            double phase,
            double scale)
        {
            // breathing ranges from 0.76 to 1.00 and changes only the core's horizontal radius.
            var breathing = 0.88 + (Math.Sin((elapsedSeconds * 3.1) + phase) * 0.12);
            using var paint = new SKPaint
            {
                Color = new SKColor(255, 231, 111, 196),
                IsAntialias = true,
                MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)(1.25 * scale)),
                BlendMode = SKBlendMode.Screen,
            };
            canvas.DrawOval(
                anchorX,
                anchorY - (float)(2.8 * scale),
                (float)(7.0 * scale * breathing),
                (float)(3.0 * scale),
                paint);
        }

        private static void DrawMicroEmbers(
            SKCanvas canvas,
            double canvasWidth,
            double canvasHeight,
            double elapsedSeconds)
        {
            // Same clamped design-width scale as the flames. Example: a 2560 px canvas gives 1.78,
            // which is clamped to 1.35.
            var scale = Math.Clamp(canvasWidth / 1440.0, 0.78, 1.35);
            Span<SKPoint> trail = stackalloc SKPoint[TrailSamples];
            foreach (var ember in MicroEmbers)
            {
                // Delay offsets each ember's cycle so the 72 embers do not rise together.
                var timeline = PositiveModulo(elapsedSeconds + ember.Delay, ember.Lifetime);
                var progress = timeline / ember.Lifetime;
                // Fades in over the first 8% of the cycle and out over the last 28%; embers below
                // 0.02 are skipped.
                var alpha = SmoothStep(0.0, 0.08, progress) * (1.0 - SmoothStep(0.72, 1.0, progress));
                if (alpha < 0.02)
                {
                    continue;
                }

                // Example: TrailFraction 0.01 at progress 0.5 gives a window of 0.00825. The seven
                // samples then span progress 0.49175 to 0.5, and the window grows slightly as the
                // ember ages.
                var trailWindow = ember.TrailFraction * (0.65 + (progress * 0.35));
                // The clamp at zero shortens the trail right after birth instead of reaching into
                // the previous cycle.
                var tailProgress = Math.Max(0.0, progress - trailWindow);
                for (var index = 0; index < TrailSamples; index++)
                {
                    var amount = index / (double)(TrailSamples - 1);
                    var sampleProgress = tailProgress + ((progress - tailProgress) * amount);
                    trail[index] = CalculateEmberPoint(
                        ember,
                        canvasWidth,
                        canvasHeight,
                        elapsedSeconds,
                        sampleProgress,
                        scale);
                }

                using var path = CreateSmoothPath(trail);
                // As hotness rises from 0 to 1 between progress 0.52 and 0.96, the core colour
                // moves from (255,158,34) to (150,66,22) and its alpha factor falls from 210 to
                // 124, so embers dim and redden late in life.
                var hotness = SmoothStep(0.52, 0.96, progress);
                using var glowPaint = new SKPaint
                {
                    Style = SKPaintStyle.Stroke,
                    StrokeCap = SKStrokeCap.Round,
                    StrokeJoin = SKStrokeJoin.Round,
                    StrokeWidth = (float)(ember.Width * scale * 2.2),
                    Color = new SKColor(
                        (byte)Math.Clamp(255 - (hotness * 82), 0, 255),
                        (byte)Math.Clamp(76 - (hotness * 38), 0, 255),
                        (byte)Math.Clamp(8 + (hotness * 14), 0, 255),
                        (byte)Math.Clamp(alpha * ember.Opacity * 43, 0, 255)),
                    IsAntialias = true,
                    MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)(0.65 * scale)),
                    BlendMode = SKBlendMode.Screen,
                };
                using var paint = new SKPaint
                {
                    Style = SKPaintStyle.Stroke,
                    StrokeCap = SKStrokeCap.Round,
                    StrokeJoin = SKStrokeJoin.Round,
                    StrokeWidth = (float)(ember.Width * scale),
                    Color = new SKColor(
                        (byte)Math.Clamp(255 - (hotness * 105), 0, 255),
                        (byte)Math.Clamp(158 - (hotness * 92), 0, 255),
                        (byte)Math.Clamp(34 - (hotness * 12), 0, 255),
                        (byte)Math.Clamp(alpha * ember.Opacity * (210 - (hotness * 86)), 0, 255)),
                    IsAntialias = true,
                    BlendMode = SKBlendMode.Screen,
                };
                // The wide blurred glow stroke goes down first and the thin core stroke on top,
                // both drawn along the same trail path.
                canvas.DrawPath(path, glowPaint);
                canvas.DrawPath(path, paint);
            }
        }

        private static SKPoint CalculateEmberPoint(
            MicroEmber ember,
            double canvasWidth,
            double canvasHeight,
            double elapsedSeconds,
            double progress,
            double scale)
        {
            // The sampled trail must be a true temporal path. Do not place its
            // individual point in a second lifetime cycle or it will collapse
            // into frame-rate noise at the brazier.
            var anchorX = canvasWidth * (ember.RightBrazier ? RightFlameX : LeftFlameX);
            var anchorY = canvasHeight * (ember.RightBrazier ? RightFlameY : LeftFlameY);
            // Each ember samples the wind with its own phase and inertia, so neighbouring embers
            // respond differently.
            var wind = AtmosphereMotion.SampleWind(elapsedSeconds, ember.Phase, ember.Inertia);
            // Drift grows almost linearly with progress, while rise is front-loaded. At progress
            // 0.5, drift is 0.467 of HorizontalTravel and rise is 0.590 of VerticalTravel, each
            // then multiplied by the wind terms.
            var windDrift = Math.Pow(progress, 1.10) * ember.HorizontalTravel * wind.Drift;
            var guidedRise = Math.Pow(progress, 0.76) * ember.VerticalTravel * wind.Lift;
            // The sine envelope is zero at birth and death, so the secondary wobble only appears
            // mid-flight.
            var hoverEnvelope = Math.Sin(progress * Math.PI);
            var secondaryFlex = Math.Sin(
                    (progress * Math.PI * ember.FlexCycles) + ember.Phase + (elapsedSeconds * ember.FlexSpeed))
                * ember.FlexAmplitude
                * hoverEnvelope;
            var airflowFlex = wind.Flutter * ember.FlexAmplitude * Math.Pow(progress, 1.20);

            // Offsets are in design pixels multiplied by scale; the trail starts 6 of them above
            // the bowl centre.
            return new SKPoint(
                (float)(anchorX + ((ember.OriginOffset + windDrift + secondaryFlex + airflowFlex) * scale)),
                (float)(anchorY - ((6.0 + guidedRise) * scale)));
        }

        private static void DrawSmoke(
            SKCanvas canvas,
            double canvasWidth,
            double canvasHeight,
            double elapsedSeconds)
        {
            var scale = Math.Clamp(canvasWidth / 1440.0, 0.78, 1.35);
            Span<SKPoint> trail = stackalloc SKPoint[TrailSamples];
            foreach (var smoke in SmokeWisps)
            {
                var timeline = PositiveModulo(elapsedSeconds + smoke.Delay, smoke.Lifetime);
                var progress = timeline / smoke.Lifetime;
                // Opacity follows one sine hump per cycle. With Opacity capped near 0.13, the peak
                // alpha byte is at most about 33, and wisps below 0.004 are skipped.
                var alpha = Math.Sin(progress * Math.PI) * smoke.Opacity;
                if (alpha < 0.004)
                {
                    continue;
                }

                // Unlike embers, smoke uses its full TrailFraction throughout, so a wisp drags
                // 18–31% of its path behind it.
                var tailProgress = Math.Max(0.0, progress - smoke.TrailFraction);
                for (var index = 0; index < TrailSamples; index++)
                {
                    var amount = index / (double)(TrailSamples - 1);
                    trail[index] = CalculateSmokePoint(
                        smoke,
                        canvasWidth,
                        canvasHeight,
                        elapsedSeconds,
                        tailProgress + ((progress - tailProgress) * amount),
                        scale);
                }

                using var path = CreateSmoothPath(trail);
                // Stroke width grows from 0.75× to 1.75× Width over the cycle. This paint uses
                // default blending rather than Screen, so the grey smoke can darken what lies
                // beneath it.
                using var paint = new SKPaint
                {
                    Style = SKPaintStyle.Stroke,
                    StrokeCap = SKStrokeCap.Round,
                    StrokeJoin = SKStrokeJoin.Round,
                    StrokeWidth = (float)(smoke.Width * scale * (0.75 + progress)),
                    Color = new SKColor(99, 95, 88, (byte)Math.Clamp(alpha * 255, 0, 255)),
                    IsAntialias = true,
                    MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)(smoke.Blur * scale)),
                };
                canvas.DrawPath(path, paint);
            }
        }

        private static SKPoint CalculateSmokePoint(
            SmokeWisp smoke,
            double canvasWidth,
            double canvasHeight,
            double elapsedSeconds,
            double progress,
            double scale)
        {
            var anchorX = canvasWidth * (smoke.RightBrazier ? RightFlameX : LeftFlameX);
            var anchorY = canvasHeight * (smoke.RightBrazier ? RightFlameY : LeftFlameY);
            var wind = AtmosphereMotion.SampleWind(elapsedSeconds, smoke.Phase, smoke.Inertia);
            var windDrift = Math.Pow(progress, 1.10) * smoke.HorizontalTravel * wind.Drift;
            var guidedRise = Math.Pow(progress, 0.82) * smoke.VerticalTravel * wind.Lift;
            // The curl is scaled by a sine envelope, so it is zero at both ends of the wisp's
            // life.
            var curl = Math.Sin(
                    (progress * Math.PI * smoke.CurlCycles) + smoke.Phase + (elapsedSeconds * smoke.CurlSpeed))
                * smoke.CurlAmplitude
                * Math.Sin(progress * Math.PI);

            // The trail starts 10 design pixels above the bowl centre, higher than the embers' 6.
            return new SKPoint(
                (float)(anchorX + ((smoke.OriginOffset + windDrift + curl) * scale)),
                (float)(anchorY - ((10.0 + guidedRise) * scale)));
        }

        /// <summary>
        /// Simulates shimmer by redrawing a small patch of the background texture through a 7×9
        /// vertex mesh. The vertices are displaced, but each samples the texture at its resting
        /// position, so the image appears to wobble.
        /// </summary>
        private void DrawHeatHaze(
            SKCanvas canvas,
            double canvasWidth,
            double canvasHeight,
            double normalizedX,
            double normalizedY,
            double elapsedSeconds,
            double phase)
        {
            var scale = Math.Clamp(canvasWidth / 1440.0, 0.78, 1.35);
            var width = 60.0 * scale;
            var height = 48.0 * scale;
            // The 60×48 patch is centred horizontally on the bowl, and 94% of its height lies
            // above the bowl centre.
            var originX = (canvasWidth * normalizedX) - (width * 0.5);
            var originY = (canvasHeight * normalizedY) - (height * 0.94);
            // Cover-and-centre fit of the texture to the canvas. Example: a 1600×900 canvas with a
            // 1440×900 texture gives a scale of max(1.111, 1.0) = 1.111, destinationX of 0 and
            // destinationY of −50.
            var backgroundScale = Math.Max(
                canvasWidth / _backgroundTexture.Width,
                canvasHeight / _backgroundTexture.Height);
            var destinationX = (canvasWidth - (_backgroundTexture.Width * backgroundScale)) * 0.5;
            var destinationY = (canvasHeight - (_backgroundTexture.Height * backgroundScale)) * 0.5;
            var points = new SKPoint[HazeColumns * HazeRows];
            var texCoords = new SKPoint[HazeColumns * HazeRows];
            var colors = new SKColor[HazeColumns * HazeRows];

            for (var row = 0; row < HazeRows; row++)
            {
                // columnProfile is zero on the first and last rows, so the patch's top and bottom
                // edges neither move nor show.
                var vertical = row / (double)(HazeRows - 1);
                for (var column = 0; column < HazeColumns; column++)
                {
                    var horizontal = column / (double)(HazeColumns - 1);
                    var columnProfile = Math.Sin(vertical * Math.PI);
                    // The shimmer's centre line drifts from 0.43 to 0.55 across the patch going
                    // down, with a small time-based wobble.
                    var center = 0.43 + (vertical * 0.12)
                        + (Math.Sin((elapsedSeconds * 2.1) + phase + (vertical * 5.4)) * 0.025);
                    // Weight falls to zero 0.54 of the patch width away from the centre line.
                    var lateralDistance = Math.Abs(horizontal - center) / 0.54;
                    var horizontalFalloff = Math.Pow(
                        Math.Clamp(1.0 - lateralDistance, 0.0, 1.0), 1.35);
                    var profile = horizontalFalloff * columnProfile;

                    var restingX = originX + (horizontal * width);
                    var restingY = originY + (vertical * height);
                    // Two sine waves at different speeds and spatial frequencies mix, so the
                    // motion does not repeat visibly.
                    var phaseA = Math.Sin((elapsedSeconds * 3.8) + phase
                        + (vertical * 9.6) + (horizontal * 2.2));
                    var phaseB = Math.Sin((elapsedSeconds * 7.1) + (phase * 1.7)
                        + (vertical * 15.2) - (horizontal * 3.4));
                    var offsetX = ((phaseA * 0.82) + (phaseB * 0.28) + (vertical * 1.2))
                        * profile * scale;
                    var offsetY = phaseB * profile * 0.42 * scale;
                    // Row-major vertex index, matching the layout assumed by CreateGridIndices.
                    var index = (row * HazeColumns) + column;

                    points[index] = new SKPoint(
                        (float)(restingX + offsetX),
                        (float)(restingY + offsetY));
                    // The cover fit is inverted to turn the resting canvas position into texture
                    // pixels. With the example above, canvas point (800, 450) maps to (720, 450).
                    texCoords[index] = new SKPoint(
                        (float)((restingX - destinationX) / backgroundScale),
                        (float)((restingY - destinationY) / backgroundScale));
                    // Alpha is capped at 36 of 255, so the warped copy is a faint overlay; the row
                    // and column weights leave it fully transparent wherever profile is zero.
                    colors[index] = new SKColor(255, 255, 255, (byte)Math.Clamp(profile * 36, 0, 36));
                }
            }

            using var vertices = SKVertices.CreateCopy(SKVertexMode.Triangles, points, texCoords, colors, HazeIndices);
            using var shader = _backgroundTexture.ToShader(
                SKShaderTileMode.Clamp,
                SKShaderTileMode.Clamp,
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None));
            using var paint = new SKPaint { Shader = shader, IsAntialias = true };
            // Modulate multiplies the white, low-alpha vertex colours with the texture shader, so
            // each triangle shows the texture at that vertex alpha.
            canvas.DrawVertices(vertices, SKBlendMode.Modulate, paint);
        }

        /// <summary>
        /// Generates 24 flame bodies per brazier from a fixed seed, so the layout repeats on every
        /// launch. Named arguments are evaluated in written order, so adding, removing or
        /// reordering a random draw changes every value after it.
        /// </summary>
        private static IReadOnlyList<FlameBody> CreateFlameBodies()
        {
            var random = new Random(1_230_128_693);
            var bodies = new List<FlameBody>(48);
            for (var brazier = 0; brazier < 2; brazier++)
            {
                for (var index = 0; index < 24; index++)
                {
                    // Indices 0–5 are tall, 6–14 medium and 15–23 short; each tier has its own
                    // width, height, opacity and lifetime ranges.
                    var tall = index < 6;
                    var medium = index < 15;
                    var level = index % FlameLevels;
                    bodies.Add(new FlameBody(
                        RightBrazier: brazier == 1,
                        Delay: (index * 0.018) + (random.NextDouble() * 0.13),
                        Lifetime: tall
                            ? 0.30 + (random.NextDouble() * 0.20)
                            : 0.18 + (random.NextDouble() * 0.22),
                        RootOffset: -6.0 + (level * (12.0 / (FlameLevels - 1)))
                            + (index < FlameLevels ? -0.16 : 0.16),
                        Width: tall
                            ? 6.0 + (random.NextDouble() * 4.0)
                            : medium
                                ? 3.8 + (random.NextDouble() * 3.8)
                                : 2.0 + (random.NextDouble() * 3.0),
                        Height: tall
                            ? 16.0 + (random.NextDouble() * 7.0)
                            : medium
                                ? 10.0 + (random.NextDouble() * 8.0)
                                : 6.0 + (random.NextDouble() * 7.0),
                        WindResponse: 0.68 + (random.NextDouble() * 0.52),
                        Opacity: tall
                            ? 0.56 + (random.NextDouble() * 0.25)
                            : medium
                                ? 0.34 + (random.NextDouble() * 0.23)
                                : 0.19 + (random.NextDouble() * 0.18),
                        Asymmetry: -0.62 + (random.NextDouble() * 1.24),
                        Phase: random.NextDouble() * Math.PI * 2.0));
                }
            }

            return bodies;
        }

        private static IReadOnlyList<MicroEmber> CreateMicroEmbers()
        {
            var random = new Random(1_230_130_757);
            var embers = new List<MicroEmber>(72);
            // Even indices go to the left brazier and odd indices to the right, giving 36 embers
            // each.
            for (var index = 0; index < 72; index++)
            {
                embers.Add(new MicroEmber(
                    RightBrazier: (index % 2) == 1,
                    Delay: random.NextDouble() * 3.0,
                    Lifetime: 1.05 + (random.NextDouble() * 1.45),
                    OriginOffset: -2.0 + (random.NextDouble() * 4.0),
                    HorizontalTravel: 185.0 + (random.NextDouble() * 245.0),
                    VerticalTravel: 62.0 + (random.NextDouble() * 108.0),
                    TrailFraction: 0.006 + (random.NextDouble() * 0.010),
                    FlexAmplitude: 0.80 + (random.NextDouble() * 2.40),
                    FlexCycles: 1.8 + (random.NextDouble() * 2.7),
                    FlexSpeed: 3.0 + (random.NextDouble() * 4.2),
                    Inertia: 0.08 + (random.NextDouble() * 0.19),
                    Width: 0.18 + (random.NextDouble() * 0.30),
                    Opacity: 0.52 + (random.NextDouble() * 0.43),
                    Phase: random.NextDouble() * Math.PI * 2.0));
            }

            return embers;
        }

        private static IReadOnlyList<SmokeWisp> CreateSmokeWisps()
        {
            var random = new Random(1_230_130_771);
            var wisps = new List<SmokeWisp>(16);
            // 16 wisps alternating sides, so each brazier has 8, with slow lifetimes of 5.4–9.4 s.
            for (var index = 0; index < 16; index++)
            {
                wisps.Add(new SmokeWisp(
                    RightBrazier: (index % 2) == 1,
                    Delay: random.NextDouble() * 9.0,
                    Lifetime: 5.4 + (random.NextDouble() * 4.0),
                    OriginOffset: -3.0 + (random.NextDouble() * 6.0),
                    HorizontalTravel: 105.0 + (random.NextDouble() * 135.0),
                    VerticalTravel: 90.0 + (random.NextDouble() * 95.0),
                    TrailFraction: 0.18 + (random.NextDouble() * 0.13),
                    CurlAmplitude: 4.0 + (random.NextDouble() * 8.0),
                    CurlCycles: 1.10 + (random.NextDouble() * 1.50),
                    CurlSpeed: 0.28 + (random.NextDouble() * 0.52),
                    Inertia: 0.55 + (random.NextDouble() * 0.27),
                    Width: 4.5 + (random.NextDouble() * 6.5),
                    Blur: 3.5 + (random.NextDouble() * 4.0),
                    Opacity: 0.075 + (random.NextDouble() * 0.055),
                    Phase: random.NextDouble() * Math.PI * 2.0));
            }

            return wisps;
        }

        /// <summary>
        /// Splits each grid cell into two triangles sharing the top-right to bottom-left diagonal.
        /// Example for 7 columns, cell (0,0): triangles (0,7,1) and (1,7,8). A 7×9 grid yields 288
        /// indices.
        /// </summary>
        private static ushort[] CreateGridIndices(int columns, int rows)
        {
            var indices = new ushort[(columns - 1) * (rows - 1) * 6];
            var index = 0;
            for (var row = 0; row < rows - 1; row++)
            {
                for (var column = 0; column < columns - 1; column++)
                {
                    var topLeft = (ushort)((row * columns) + column);
                    var topRight = (ushort)(topLeft + 1);
                    var bottomLeft = (ushort)(topLeft + columns);
                    var bottomRight = (ushort)(bottomLeft + 1);
                    indices[index++] = topLeft;
                    indices[index++] = bottomLeft;
                    indices[index++] = topRight;
                    indices[index++] = topRight;
                    indices[index++] = bottomLeft;
                    indices[index++] = bottomRight;
                }
            }

            return indices;
        }

        /// <summary>
        /// Hermite ease between the edges, clamped outside them. Example: SmoothStep(0, 0.075,
        /// 0.0375) gives 0.5.
        /// </summary>
        private static double SmoothStep(double edge0, double edge1, double value)
        {
            var amount = Math.Clamp((value - edge0) / (edge1 - edge0), 0.0, 1.0);
            return amount * amount * (3.0 - (2.0 * amount));
        }

        private static double PositiveModulo(double value, double length)
        {
            // C# % keeps the sign of the dividend, so negatives are shifted up. Example: −0.5 mod
            // 0.3 gives −0.2, which becomes 0.1.
            var result = value % length;
            return result < 0.0 ? result + length : result;
        }

        /// <summary>
        /// Immutable per-tongue parameters. Delay and Lifetime (in seconds) set its cycle; offsets
        /// and sizes are design pixels before scaling.
        /// </summary>
        private sealed record FlameBody(
            bool RightBrazier,
            double Delay,
            double Lifetime,
            double RootOffset,
            double Width,
            double Height,
            double WindResponse,
            double Opacity,
            double Asymmetry,
            double Phase);

        /// <summary>
        /// Immutable per-ember parameters. Travel, offset and width are design pixels; Inertia is
        /// passed to the wind sampler.
        /// </summary>
        private sealed record MicroEmber(
            bool RightBrazier,
            double Delay,
            double Lifetime,
            double OriginOffset,
            double HorizontalTravel,
            double VerticalTravel,
            double TrailFraction,
            double FlexAmplitude,
            double FlexCycles,
            double FlexSpeed,
            double Inertia,
            double Width,
            double Opacity,
            double Phase);

        /// <summary>
        /// Immutable per-wisp parameters in the same units as the embers, plus the blur radius and
        /// curl settings.
        /// </summary>
        private sealed record SmokeWisp(
            bool RightBrazier,
            double Delay,
            double Lifetime,
            double OriginOffset,
            double HorizontalTravel,
            double VerticalTravel,
            double TrailFraction,
            double CurlAmplitude,
            double CurlCycles,
            double CurlSpeed,
            double Inertia,
            double Width,
            double Blur,
            double Opacity,
            double Phase);
    }
}
