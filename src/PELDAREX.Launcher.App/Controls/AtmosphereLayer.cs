/*
 * Paints an animated atmosphere of mist ribbons, dust streaks, ash flakes and cinder sparks, plus
 * soft cloud glows at FarStorm depth, through an Avalonia composition custom visual drawn with
 * SkiaSharp. The control builds a handler when it joins the visual tree, keeps the visual's size
 * matched to its Bounds, and switches animation on or off by sending the handler Start or Stop
 * messages. While running, the handler adds up elapsed time from composition frame timestamps and
 * redraws every frame from that one clock. Each handler generates its particle sets once, from
 * fixed Random seeds chosen by depth, and positions them each frame through AtmosphereMotion
 * helpers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering.Composition;
using Avalonia.Skia;
using PELDAREX.Launcher.Core.Visual;
using SkiaSharp;

namespace PELDAREX.Launcher.App.Controls;

/// <summary>
/// Draws nothing through ordinary control rendering; all output comes from the child composition
/// visual attached below.
/// </summary>
public sealed class AtmosphereLayer : Control
{
    /// <summary>
    /// Null until the control is attached with an available compositor, and reset to null on
    /// detach, so every use is null-conditional.
    /// </summary>
    private CompositionCustomVisual? _customVisual;
    /// <summary>
    /// Defaults to true, so a freshly attached layer starts animating without anyone setting the
    /// property.
    /// </summary>
    private bool _isAnimationEnabled = true;

    /// <summary>
    /// The control subscribes to its own events, so attach and detach can repeat; each attach
    /// builds a new handler whose elapsed clock starts again at zero.
    /// </summary>
    public AtmosphereLayer()
    {
        AttachedToVisualTree += (_, _) => AttachCompositionVisual();
        DetachedFromVisualTree += (_, _) => DetachCompositionVisual();
        PropertyChanged += (_, change) =>
        {
            if (change.Property == BoundsProperty)
            {
                UpdateVisualSize();
            }
        };
    }

    /// <summary>
    /// Read only when AttachCompositionVisual builds the handler, so changing it while attached has
    /// no effect until the next attach. Only Distant picks the larger particle sets; every other
    /// value, FarStorm included, uses the smaller ones.
    /// </summary>
    public AtmosphereDepth Depth { get; set; }

    public bool IsAnimationEnabled
    {
        get => _isAnimationEnabled;
        set
        {
            // Skipping unchanged values avoids sending a redundant message to the handler.
            if (_isAnimationEnabled == value)
            {
                return;
            }

            _isAnimationEnabled = value;
            // When detached, the message is dropped, but the stored flag is applied again by
            // AttachCompositionVisual on the next attach.
            ApplyAnimationState();
        }
    }

    private void AttachCompositionVisual()
    {
        // The element's composition visual can be missing, for example before the tree is
        // rendered; then nothing is created and the layer stays blank until it is attached again.
        var compositor = ElementComposition.GetElementVisual(this)?.Compositor;

        if (compositor is null)
        {
            return;
        }

        // Depth is captured here and fixed for the handler's lifetime, because the handler builds
        // its particle lists in its constructor.
        _customVisual = compositor.CreateCustomVisual(new AtmosphereVisualHandler(Depth));
        ElementComposition.SetElementChildVisual(this, _customVisual);
        // Size is pushed before the start message so the first requested frame sees a real size;
        // OnRender skips any frame with zero width or height.
        UpdateVisualSize();
        ApplyAnimationState();
    }

    private void DetachCompositionVisual()
    {
        // Stop lets the running frame loop end on its own by no longer re-registering, before the
        // reference is dropped.
        _customVisual?.SendHandlerMessage(AtmosphereVisualHandler.StopMessage);
        _customVisual = null;
    }

    private void UpdateVisualSize()
    {
        if (_customVisual is not null)
        {
            // The handler reads this back as EffectiveSize and treats it as the canvas width and
            // height in pixels.
            _customVisual.Size = new Vector(
                Bounds.Width,
                Bounds.Height);
        }
    }

    private void ApplyAnimationState()
    {
        // The only link from the flag to the handler; the handler ignores a repeated Start, so
        // resending is harmless.
        _customVisual?.SendHandlerMessage(
            _isAnimationEnabled
                ? AtmosphereVisualHandler.StartMessage
                : AtmosphereVisualHandler.StopMessage);
    }

    /// <summary>
    /// The control drives this handler only through the two message objects below, and the handler
    /// keeps its own running state and clock.
    /// </summary>
    private sealed class AtmosphereVisualHandler : CompositionCustomVisualHandler
    {
        /// <summary>
        /// Plain objects used as sentinels and compared by reference in OnMessage, so no other
        /// object can trigger start or stop.
        /// </summary>
        public static readonly object StartMessage = new();
        public static readonly object StopMessage = new();

        private readonly AtmosphereDepth _depth;
        private readonly IReadOnlyList<AmbientParticle> _dust;
        private readonly IReadOnlyList<AmbientParticle> _ash;
        private readonly IReadOnlyList<CinderParticle> _cinders;
        private readonly IReadOnlyList<MistRibbon> _mist;
        /// <summary>
        /// Grows only while running, so stopping and restarting resumes the animation where it
        /// paused instead of jumping ahead.
        /// </summary>
        private TimeSpan _elapsed;
        /// <summary>
        /// Null marks the first frame after a start or stop, which sets a baseline and adds no
        /// time.
        /// </summary>
        private TimeSpan? _lastFrame;
        private bool _running;

        public AtmosphereVisualHandler(AtmosphereDepth depth)
        {
            _depth = depth;
            _dust = CreateParticles(depth, isAsh: false);
            _ash = CreateParticles(depth, isAsh: true);
            _cinders = CreateCinders(depth);
            _mist = CreateMist(depth);
        }

        public override void OnRender(ImmediateDrawingContext drawingContext)
        {
            var width = EffectiveSize.X;
            var height = EffectiveSize.Y;

            // Skips drawing until the control has a non-empty layout size.
            if (width <= 0 || height <= 0)
            {
                return;
            }

            // Drawing needs direct SkiaSharp canvas access; with a renderer that doesn't offer
            // this feature, the layer draws nothing.
            var skiaFeature = drawingContext.TryGetFeature<ISkiaSharpApiLeaseFeature>();
            if (skiaFeature is null)
            {
                return;
            }

            // The lease is disposed at the end of OnRender, so the canvas must not be kept past
            // this call.
            using var lease = skiaFeature.Lease();
            var canvas = lease.SkCanvas;
            var elapsedSeconds = _elapsed.TotalSeconds;

            // Draw order sets layering: storm clouds at the back, then mist, dust, ash and cinders
            // on top.
            if (_depth == AtmosphereDepth.FarStorm)
            {
                DrawStormBreathing(canvas, width, height, elapsedSeconds);
            }

            DrawMist(canvas, width, height, elapsedSeconds);
            DrawDust(canvas, width, height, elapsedSeconds);
            DrawAsh(canvas, width, height, elapsedSeconds);
            DrawCinders(canvas, width, height, elapsedSeconds);
        }

        public override void OnMessage(object message)
        {
            // Start is ignored while already running, so a second frame-request chain never builds
            // up; clearing _lastFrame keeps paused time out of the clock.
            if (ReferenceEquals(message, StartMessage))
            {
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

            // Stop only clears the flag; the next OnAnimationFrameUpdate then returns without
            // re-registering, which ends the loop.
            if (ReferenceEquals(message, StopMessage))
            {
                _running = false;
                _lastFrame = null;
            }
        }

        /// <summary>
        /// Each frame adds the time since the previous frame; frames at 10.000 s and 10.016 s add
        /// 0.016 s, while the first frame after a start only records its timestamp.
        /// </summary>
        public override void OnAnimationFrameUpdate()
        {
            if (!_running)
            {
                return;
            }

            if (_lastFrame is not null)
            {
                _elapsed += CompositionNow - _lastFrame.Value;
            }

            _lastFrame = CompositionNow;
            Invalidate();
            RegisterForNextAnimationFrameUpdate();
        }

        /// <summary>
        /// Each ribbon is a six-segment wavy polyline, stroked twice: a wide blurred body and a
        /// narrower, fainter core.
        /// </summary>
        private void DrawMist(SKCanvas canvas, double canvasWidth, double canvasHeight, double elapsedSeconds)
        {
            foreach (var ribbon in _mist)
            {
                var wind = AtmosphereMotion.IntegrateWind(elapsedSeconds, ribbon.Phase, ribbon.Inertia);
                // The horizontal wrap spans the canvas plus one ribbon length on each side, so a
                // ribbon can leave fully off one edge before it comes back. With a 1000 px canvas
                // and a 300 px ribbon, the span is 1600 and the result is shifted left by 300.
                var travelWidth = canvasWidth + ribbon.Length * 2;
                var x = AtmosphereMotion.Wrap(ribbon.SeedX * travelWidth + ribbon.Speed * wind.Drift, travelWidth) - ribbon.Length;
                var y = ribbon.SeedY * canvasHeight
                    + Math.Sin(elapsedSeconds * ribbon.VerticalFrequency + ribbon.Phase) * ribbon.VerticalAmplitude;

                using var path = new SKPath();
                // Seven points (start plus six) trace the sine wave along the ribbon; more
                // segments give smoother curves at more cost per ribbon.
                const int segments = 6;
                path.MoveTo((float)x, (float)y);
                for (var index = 1; index <= segments; index++)
                {
                    var along = index / (double)segments;
                    var px = x + ribbon.Length * along;
                    var py = y + Math.Sin(
                        along * Math.PI * ribbon.WaveCycles
                        + ribbon.Phase
                        + elapsedSeconds * ribbon.WaveSpeed) * ribbon.WaveAmplitude;
                    path.LineTo((float)px, (float)py);
                }

                // Shimmer varies between 0.64 and 1.0 of the ribbon's base opacity, slowly, with
                // each ribbon offset by its phase.
                var shimmer = 0.82 + Math.Sin(elapsedSeconds * 0.21 + ribbon.Phase) * 0.18;
                var mistOpacity = ribbon.Opacity * shimmer;
                // New paints and blur filters are built for every ribbon on every frame because
                // width and blur differ per ribbon.
                using var paint = new SKPaint
                {
                    Style = SKPaintStyle.Stroke,
                    StrokeCap = SKStrokeCap.Round,
                    StrokeJoin = SKStrokeJoin.Round,
                    StrokeWidth = (float)ribbon.Width,
                    Color = new SKColor(121, 129, 133, (byte)Math.Clamp(mistOpacity * 255, 0, 255)),
                    IsAntialias = true,
                    MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)ribbon.Blur)
                };

                // The core uses 34% of the width, 42% of the alpha and 55% of the blur of the
                // outer stroke.
                using var core = new SKPaint
                {
                    Style = SKPaintStyle.Stroke,
                    StrokeCap = SKStrokeCap.Round,
                    StrokeJoin = SKStrokeJoin.Round,
                    StrokeWidth = (float)(ribbon.Width * 0.34),
                    Color = new SKColor(145, 148, 147, (byte)Math.Clamp(mistOpacity * 0.42 * 255, 0, 255)),
                    IsAntialias = true,
                    MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)(ribbon.Blur * 0.55))
                };

                canvas.DrawPath(path, paint);
                canvas.DrawPath(path, core);
            }
        }

        private void DrawDust(SKCanvas canvas, double canvasWidth, double canvasHeight, double elapsedSeconds)
        {
            // One paint is shared by all dust particles, and its color and stroke width are reset
            // before each line.
            using var paint = new SKPaint { Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round, IsAntialias = true };
            foreach (var particle in _dust)
            {
                var position = AtmosphereMotion.CalculateWindDriven(
                    canvasWidth,
                    canvasHeight,
                    particle.SeedX,
                    particle.SeedY,
                    elapsedSeconds,
                    particle.HorizontalSpeed,
                    particle.VerticalSpeed,
                    particle.WobbleAmplitude,
                    particle.WobbleFrequency,
                    particle.Phase,
                    particle.Inertia);
                // The pulse varies between 0.44 and 1.0, so dust flickers but never fully
                // disappears; clamping keeps the alpha byte within 0–255.
                var pulse = 0.72 + Math.Sin(elapsedSeconds * particle.PulseSpeed + particle.Phase) * 0.28;
                var opacity = (byte)Math.Clamp(particle.Opacity * pulse * 255, 0, 255);
                var wind = AtmosphereMotion.SampleWind(elapsedSeconds, particle.Phase, particle.Inertia);
                // Stronger wind drift stretches the streak, and lift tilts it. The start point
                // sits lift below the centre and the end lift above, so the streak rises to the
                // right on screen.
                var length = particle.Width * (1 + wind.Drift * 0.72);
                var lift = particle.Height * (0.22 + wind.Lift * 0.18);
                paint.Color = new SKColor(178, 174, 161, opacity);
                paint.StrokeWidth = (float)particle.Height;
                canvas.DrawLine(
                    (float)(position.X - length * 0.5),
                    (float)(position.Y + lift),
                    (float)(position.X + length * 0.5),
                    (float)(position.Y - lift),
                    paint);
            }
        }

        private void DrawAsh(SKCanvas canvas, double canvasWidth, double canvasHeight, double elapsedSeconds)
        {
            // Ash is filled rather than stroked, so only the color changes per flake.
            using var paint = new SKPaint { IsAntialias = true };
            foreach (var particle in _ash)
            {
                var position = AtmosphereMotion.CalculateWindDriven(
                    canvasWidth,
                    canvasHeight,
                    particle.SeedX,
                    particle.SeedY,
                    elapsedSeconds,
                    particle.HorizontalSpeed,
                    particle.VerticalSpeed,
                    particle.WobbleAmplitude,
                    particle.WobbleFrequency,
                    particle.Phase,
                    particle.Inertia);
                // Ash spins at its own rate; RotationSpeed is read only here.
                var rotation = elapsedSeconds * particle.RotationSpeed + particle.Phase;
                // Abs(sin) keeps the width factor between 0.38 and 1.0, so a flake narrows and
                // widens as if turning edge-on. Ash opacity has no pulse.
                var pulse = 0.38 + Math.Abs(Math.Sin(elapsedSeconds * particle.PulseSpeed + particle.Phase)) * 0.62;
                var semiMajor = particle.Width * pulse;
                var semiMinor = particle.Height;
                var opacity = (byte)Math.Clamp(particle.Opacity * 255, 0, 255);

                using var path = new SKPath();
                // Five points around an ellipse alternate between full radius and 48% of it,
                // closing into an irregular flake that rotates with the angle offset.
                for (var index = 0; index < 5; index++)
                {
                    var angle = rotation + index * Math.PI * 2 / 5;
                    var radialWave = index % 2 == 0 ? 1 : 0.48;
                    var point = new SKPoint(
                        (float)(position.X + Math.Cos(angle) * semiMajor * radialWave),
                        (float)(position.Y + Math.Sin(angle) * semiMinor * radialWave));

                    if (index == 0)
                    {
                        path.MoveTo(point);
                    }
                    else
                    {
                        path.LineTo(point);
                    }
                }

                path.Close();
                paint.Color = new SKColor(149, 147, 141, opacity);
                canvas.DrawPath(path, paint);
            }
        }

        private void DrawCinders(SKCanvas canvas, double canvasWidth, double canvasHeight, double elapsedSeconds)
        {
            // Both paints use additive Plus blending, so overlapping cinders brighten. The glow
            // pass is blurred, 2.6 times wider and much fainter than the core pass.
            using var glowPaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeCap = SKStrokeCap.Round,
                IsAntialias = true,
                BlendMode = SKBlendMode.Plus,
                MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 0.72f)
            };
            using var paint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeCap = SKStrokeCap.Round,
                IsAntialias = true,
                BlendMode = SKBlendMode.Plus
            };

            foreach (var cinder in _cinders)
            {
                // life is the fraction of the cinder's repeating lifetime. The fade rises over the
                // first 10%, holds, and falls from 62% to the end. With a lifetime of 1.5 s and
                // elapsed plus phase of 4.0, life is 1.0/1.5 ≈ 0.667 and fade ≈ 0.958.
                var life = PositiveModulo(elapsedSeconds + cinder.Phase, cinder.Lifetime) / cinder.Lifetime;
                var fade = SmoothStep(0, 0.10, life) * (1 - SmoothStep(0.62, 1, life));

                // Nearly invisible cinders are skipped before the more costly position and wind
                // calculations.
                if (fade < 0.025)
                {
                    continue;
                }

                var position = AtmosphereMotion.CalculateWindDriven(
                    canvasWidth,
                    canvasHeight,
                    cinder.SeedX,
                    cinder.SeedY,
                    elapsedSeconds,
                    cinder.HorizontalSpeed,
                    cinder.VerticalSpeed,
                    cinder.WobbleAmplitude,
                    cinder.WobbleFrequency,
                    cinder.Phase,
                    cinder.Inertia);
                var wind = AtmosphereMotion.SampleWind(elapsedSeconds, cinder.Phase, cinder.Inertia);
                // Wind drift lengthens the streak a little and wind lift steepens it; the alpha
                // byte is the fade times opacity, scaled by 58 for the glow and 225 for the core.
                var length = cinder.Length * (0.82 + wind.Drift * 0.22);
                var lift = length * (0.10 + wind.Lift * 0.045);
                var opacity = fade * cinder.Opacity;

                glowPaint.StrokeWidth = (float)(cinder.Width * 2.6);
                glowPaint.Color = new SKColor(231, 74, 9, (byte)Math.Clamp(opacity * 58, 0, 255));
                paint.StrokeWidth = (float)cinder.Width;
                paint.Color = new SKColor(255, 135, 22, (byte)Math.Clamp(opacity * 225, 0, 255));

                // The head sits at the computed position and the tail trails length to the left
                // and lift lower on screen.
                var start = new SKPoint((float)(position.X - length), (float)(position.Y + lift));
                var end = new SKPoint((float)position.X, (float)position.Y);
                canvas.DrawLine(start, end, glowPaint);
                canvas.DrawLine(start, end, paint);
            }
        }

        /// <summary>
        /// Storm glows repeat on their own clocks: a large cloud pulse every 23 s, and three chains
        /// of smaller puffs that fire 7.3, 29.8 and 53.6 seconds into each 67 s cycle at different
        /// origins. The direction sign makes the middle chain spread leftward.
        /// </summary>
        private static void DrawStormBreathing(
            SKCanvas canvas,
            double canvasWidth,
            double canvasHeight,
            double elapsedSeconds)
        {
            DrawOriginalCloudBreathing(canvas, canvasWidth, canvasHeight, elapsedSeconds);

            var cycle = PositiveModulo(elapsedSeconds, 67);
            DrawCloudChain(canvas, canvasWidth, canvasHeight, cycle, 7.3, 0.43, 0.34, 1);
            DrawCloudChain(canvas, canvasWidth, canvasHeight, cycle, 29.8, 0.68, 0.33, -1);
            DrawCloudChain(canvas, canvasWidth, canvasHeight, cycle, 53.6, 0.53, 0.38, 1);
        }

        private static void DrawOriginalCloudBreathing(
            SKCanvas canvas,
            double canvasWidth,
            double canvasHeight,
            double elapsedSeconds)
        {
            // Two overlapping bells, peaking at 15.8 s and, at 48% strength, 16.35 s into the 23 s
            // cycle, make a brief double flash. Outside about 15.3 s to 16.6 s, lift falls below
            // 0.015 and nothing is drawn.
            var cycle = PositiveModulo(elapsedSeconds, 23);
            var firstCloud = Bell(cycle, 15.8, 0.23);
            var trailingCloud = Bell(cycle, 16.35, 0.14) * 0.48;
            var lift = Math.Max(firstCloud, trailingCloud);
            if (lift < 0.015)
            {
                return;
            }

            // The alpha tops out at 19, and the heavy blur with additive blending makes a faint
            // wash instead of a visible shape.
            using var paint = new SKPaint
            {
                Color = new SKColor(132, 149, 164, (byte)Math.Clamp(lift * 19, 0, 19)),
                IsAntialias = true,
                MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 72),
                BlendMode = SKBlendMode.Plus
            };
            // SkiaSharp's DrawOval takes centre and radii here: centred at 15% width and 31%
            // height, with radii of 34% and 32% of the canvas.
            canvas.DrawOval(
                (float)(canvasWidth * 0.15),
                (float)(canvasHeight * 0.31),
                (float)(canvasWidth * 0.34),
                (float)(canvasHeight * 0.32),
                paint);
        }

        private static void DrawCloudChain(
            SKCanvas canvas,
            double canvasWidth,
            double canvasHeight,
            double cycle,
            double eventStart,
            double originX,
            double originY,
            double direction)
        {
            // Each chain has four puffs, one per vertical offset, and the offsets are fractions of
            // the canvas height added to originY.
            ReadOnlySpan<double> verticalOffsets = [0, -0.035, -0.012, -0.052];
            for (var index = 0; index < verticalOffsets.Length; index++)
            {
                // Puffs fire 0.27 s apart, and each is 10% weaker, 0.058 canvas widths further
                // along the direction, and slightly smaller. For index 2 the puff peaks at
                // eventStart + 0.54 with its lift scaled by 0.8, and its centre sits at originX ±
                // 0.116 widths.
                var center = eventStart + index * 0.27;
                var firstCloud = Bell(cycle, center, 0.085);
                var trailingCloud = Bell(cycle, center + 0.13, 0.24) * 0.24;
                var lift = Math.Max(firstCloud, trailingCloud) * (1 - index * 0.10);
                if (lift < 0.012)
                {
                    continue;
                }

                // The alpha is capped at 42, and weak puffs below 0.012 lift are skipped just
                // above.
                using var paint = new SKPaint
                {
                    Color = new SKColor(151, 169, 184, (byte)Math.Clamp(lift * 42, 0, 42)),
                    IsAntialias = true,
                    MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 54),
                    BlendMode = SKBlendMode.Plus
                };
                canvas.DrawOval(
                    (float)(canvasWidth * (originX + direction * index * 0.058)),
                    (float)(canvasHeight * (originY + verticalOffsets[index])),
                    (float)(canvasWidth * (0.082 - index * 0.006)),
                    (float)(canvasHeight * (0.06 - index * 0.004)),
                    paint);
            }
        }

        /// <summary>
        /// Builds dust (isAsh false) or ash particles. The count and every range depend on kind and
        /// whether depth is Distant, and a fixed seed per combination makes each handler of the
        /// same kind and depth get the same field.
        /// </summary>
        private static IReadOnlyList<AmbientParticle> CreateParticles(
            AtmosphereDepth depth,
            bool isAsh)
        {
            var isDistant = depth == AtmosphereDepth.Distant;
            var count = isAsh ? (isDistant ? 132 : 54) : (isDistant ? 470 : 176);
            var random = new Random(isAsh
                ? (isDistant ? 0x4952_4131 : 0x4952_4132)
                : (isDistant ? 0x4952_4431 : 0x4952_4432));
            var particles = new List<AmbientParticle>(count);

            for (var index = 0; index < count; index++)
            {
                // NextDouble is called in a fixed order: these three lines first, then the record
                // arguments left to right. Adding, removing or reordering any draw changes the
                // values of every later particle.
                var riseSpeed = isAsh && isDistant ? 0.3 + random.NextDouble() * 0.44 : isAsh ? 0.48 + random.NextDouble() * 0.62 : isDistant ? 0.16 + random.NextDouble() * 0.3 : 0.26 + random.NextDouble() * 0.42;
                var windSpeed = isAsh ? (isDistant ? 29 + random.NextDouble() * 23 : 55 + random.NextDouble() * 39) : isDistant ? 24 + random.NextDouble() * 25 : 43 + random.NextDouble() * 37;
                var particleSize = isAsh ? (isDistant ? 5 + random.NextDouble() * 7 : 8 + random.NextDouble() * 11) : isDistant ? 0.55 + random.NextDouble() * 2.1 : 1.1 + random.NextDouble() * 3.4;
                particles.Add(new AmbientParticle(
                    SeedX: random.NextDouble(),
                    SeedY: random.NextDouble(),
                    HorizontalSpeed: windSpeed,
                    VerticalSpeed: riseSpeed,
                    WobbleAmplitude: isAsh ? 0.8 + random.NextDouble() * 2.8 : 0.35 + random.NextDouble() * 1.4,
                    WobbleFrequency: 0.28 + random.NextDouble() * 0.72,
                    Phase: random.NextDouble() * Math.PI * 2,
                    Inertia: isDistant ? 0.66 + random.NextDouble() * 0.25 : 0.30 + random.NextDouble() * 0.34,
                    Width: particleSize,
                    Height: isAsh ? particleSize * (0.35 + random.NextDouble() * 0.42) : particleSize * (0.34 + random.NextDouble() * 0.25),
                    Opacity: isAsh
                        ? isDistant ? 0.10 + random.NextDouble() * 0.09 : 0.13 + random.NextDouble() * 0.11
                        : isDistant ? 0.10 + random.NextDouble() * 0.09 : 0.13 + random.NextDouble() * 0.11,
                    PulseSpeed: 0.45 + random.NextDouble() * 1.25,
                    RotationSpeed: -1.2 + random.NextDouble() * 2.4));
            }

            return particles;
        }

        /// <summary>
        /// Distant depth gets 94 cinders and other depths 34, with a fixed seed per depth so the
        /// same depth always gives the same sparks.
        /// </summary>
        private static IReadOnlyList<CinderParticle> CreateCinders(AtmosphereDepth depth)
        {
            var isDistant = depth == AtmosphereDepth.Distant;
            var count = isDistant ? 94 : 34;
            var random = new Random(isDistant ? 0x4952_4331 : 0x4952_4332);
            var result = new List<CinderParticle>(count);
            for (var index = 0; index < count; index++)
            {
                result.Add(new CinderParticle(
                    SeedX: random.NextDouble(),
                    SeedY: 0.12 + random.NextDouble() * 0.82,
                    HorizontalSpeed: isDistant ? 72 + random.NextDouble() * 72 : 118 + random.NextDouble() * 96,
                    VerticalSpeed: isDistant ? 5 + random.NextDouble() * 9 : 9 + random.NextDouble() * 15,
                    WobbleAmplitude: isDistant ? 0.35 + random.NextDouble() * 1.2 : 0.7 + random.NextDouble() * 2.0,
                    WobbleFrequency: 1.2 + random.NextDouble() * 2.8,
                    Inertia: isDistant ? 0.62 + random.NextDouble() * 0.24 : 0.20 + random.NextDouble() * 0.31,
                    Length: isDistant ? 1.1 + random.NextDouble() * 2.6 : 2 + random.NextDouble() * 4.4,
                    Width: isDistant ? 0.16 + random.NextDouble() * 0.24 : 0.24 + random.NextDouble() * 0.34,
                    Opacity: isDistant ? 0.22 + random.NextDouble() * 0.34 : 0.29 + random.NextDouble() * 0.43,
                    Lifetime: 0.72 + random.NextDouble() * 1.55,
                    Phase: random.NextDouble() * Math.PI * 2));
            }

            return result;
        }

        /// <summary>
        /// Distant depth gets 19 mist ribbons and other depths 9. The ribbons sit between 30% and
        /// 88% of the height, and distant ribbons are longer, slower and thinner.
        /// </summary>
        private static IReadOnlyList<MistRibbon> CreateMist(AtmosphereDepth depth)
        {
            var isDistant = depth == AtmosphereDepth.Distant;
            var count = isDistant ? 19 : 9;
            var random = new Random(isDistant ? 0x4952_4D31 : 0x4952_4D32);
            var result = new List<MistRibbon>(count);
            for (var index = 0; index < count; index++)
            {
                result.Add(new MistRibbon(
                    SeedX: random.NextDouble(),
                    SeedY: 0.30 + random.NextDouble() * 0.58,
                    Length: isDistant ? 260 + random.NextDouble() * 280 : 180 + random.NextDouble() * 210,
                    Width: isDistant ? 17 + random.NextDouble() * 29 : 22 + random.NextDouble() * 36,
                    Blur: isDistant ? 12 + random.NextDouble() * 14 : 15 + random.NextDouble() * 17,
                    Speed: isDistant ? 6 + random.NextDouble() * 8 : 13 + random.NextDouble() * 12,
                    Inertia: isDistant ? 0.82 + random.NextDouble() * 0.13 : 0.64 + random.NextDouble() * 0.22,
                    WaveAmplitude: isDistant ? 4 + random.NextDouble() * 8 : 7 + random.NextDouble() * 12,
                    WaveCycles: 1.1 + random.NextDouble() * 1.4,
                    WaveSpeed: 0.18 + random.NextDouble() * 0.30,
                    VerticalAmplitude: 2 + random.NextDouble() * 6,
                    VerticalFrequency: 0.08 + random.NextDouble() * 0.16,
                    Opacity: isDistant ? 0.14 + random.NextDouble() * 0.09 : 0.12 + random.NextDouble() * 0.08,
                    Phase: random.NextDouble() * Math.PI * 2));
            }

            return result;
        }

        /// <summary>
        /// Gaussian-shaped pulse: 1 at center, about 0.37 at one width away and about 0.018 at two
        /// widths, never reaching zero.
        /// </summary>
        private static double Bell(double value, double center, double width)
        {
            var normalized = (value - center) / width;
            return Math.Exp(-(normalized * normalized));
        }

        /// <summary>
        /// Smooth Hermite ramp, 0 below edge0 and 1 above edge1; halfway between the edges it
        /// returns 0.5. Callers always pass distinct edges.
        /// </summary>
        private static double SmoothStep(double edge0, double edge1, double value)
        {
            var x = Math.Clamp((value - edge0) / (edge1 - edge0), 0, 1);
            return x * x * (3 - 2 * x);
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so a negative remainder is shifted up. For example,
        /// -1 with length 23 gives 22.
        /// </summary>
        private static double PositiveModulo(double value, double length)
        {
            var result = value % length;
            return result < 0 ? result + length : result;
        }

        /// <summary>
        /// Shared by dust and ash; seeds are fractions of the canvas, and the speeds and sizes are
        /// used as given by the drawing methods.
        /// </summary>
        private sealed record AmbientParticle(
            double SeedX,
            double SeedY,
            double HorizontalSpeed,
            double VerticalSpeed,
            double WobbleAmplitude,
            double WobbleFrequency,
            double Phase,
            double Inertia,
            double Width,
            double Height,
            double Opacity,
            double PulseSpeed,
            double RotationSpeed);

        /// <summary>
        /// Per-spark settings; Lifetime and Phase together set where the spark is in its fade
        /// cycle.
        /// </summary>
        private sealed record CinderParticle(
            double SeedX,
            double SeedY,
            double HorizontalSpeed,
            double VerticalSpeed,
            double WobbleAmplitude,
            double WobbleFrequency,
            double Inertia,
            double Length,
            double Width,
            double Opacity,
            double Lifetime,
            double Phase);

        /// <summary>
        /// Per-ribbon settings; Length and Width are in pixels, while SeedX and SeedY are fractions
        /// of the canvas.
        /// </summary>
        private sealed record MistRibbon(
            double SeedX,
            double SeedY,
            double Length,
            double Width,
            double Blur,
            double Speed,
            double Inertia,
            double WaveAmplitude,
            double WaveCycles,
            double WaveSpeed,
            double VerticalAmplitude,
            double VerticalFrequency,
            double Opacity,
            double Phase);
    }
}
