/*
 * Paints a warm band of light that sweeps across the control once every 4.8 seconds, only while
 * animation is enabled. The control creates a composition custom visual on attach, resizes it with
 * Bounds, and sends Start or Stop messages. The handler builds up elapsed time from composition
 * frame timestamps and redraws every frame while running.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Rendering.Composition;
using Avalonia.Skia;

using SkiaSharp;

namespace PELDAREX.Launcher.App.Controls;

public sealed class ReadySheenLayer : Avalonia.Controls.Control
{
    /// <summary>
    /// Null while detached; setters use ?. and AttachVisual replays the stored state.
    /// </summary>
    private CompositionCustomVisual? _visual;
    private bool _isAnimationEnabled = true;

    public ReadySheenLayer()
    {
        AttachedToVisualTree += (_, _) => AttachVisual();
        DetachedFromVisualTree += (_, _) => DetachVisual();
        PropertyChanged += (_, change) =>
        {
            if (change.Property == BoundsProperty)
            {
                UpdateSize();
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
            ApplyState();
        }
    }

    private void AttachVisual()
    {
        var compositor = ElementComposition.GetElementVisual(this)?.Compositor;
        if (compositor == null)
        {
            return;
        }

        // Each attach gets a fresh handler, so the sweep cycle restarts from zero.
        _visual = compositor.CreateCustomVisual(new SheenHandler());
        ElementComposition.SetElementChildVisual(this, _visual);
        UpdateSize();
        ApplyState();
    }

    private void DetachVisual()
    {
        _visual?.SendHandlerMessage(SheenHandler.StopMessage);
        _visual = null;
    }

    private void UpdateSize()
    {
        if (_visual is not null)
        {
            _visual.Size = new (Bounds.Width, Bounds.Height);
        }
    }

    private void ApplyState()
    {
        _visual?.SendHandlerMessage(
            _isAnimationEnabled ? SheenHandler.StartMessage : SheenHandler.StopMessage);
    }

    private sealed class SheenHandler : CompositionCustomVisualHandler
    {
        public static readonly object StartMessage = new();
        public static readonly object StopMessage = new();

        private bool _running;
        private TimeSpan _elapsed;
        private TimeSpan? _lastFrame;

        public override void OnRender(ImmediateDrawingContext context)
        {
            // When stopped nothing is drawn, and Stop's Invalidate clears any band on screen.
            if (!_running || EffectiveSize.X <= 0 || EffectiveSize.Y <= 0)
            {
                return;
            }

            var feature = context.TryGetFeature<ISkiaSharpApiLeaseFeature>();
            if (feature is null)
            {
                return;
            }

            using var lease = feature.Lease();
            var canvas = lease.SkCanvas;
            // The sweep takes the first 1.15 s of each 4.8 s cycle, and the rest is blank. For
            // example, elapsed 5.375 gives cycle 0.575, phase 0.5, and x = -34 + (W + 68) * 0.5 =
            // W/2.
            var cycle = _elapsed.TotalSeconds % 4.8;
            if (cycle > 1.15)
            {
                return;
            }

            var phase = cycle / 1.15;
            // x runs from -34 to W + 34. Since the band spans x - 19 to x + 25, it starts and ends
            // fully off the edges.
            var x = (float)(-34 + ((EffectiveSize.X + 68) * phase));
            // Gradient 48 px wide, transparent at both ends, with a peak alpha of 72 at x.
            using var paint = new SKPaint
            {
                IsAntialias = true,
                BlendMode = SKBlendMode.Plus,
                Shader = SKShader.CreateLinearGradient(
                    new (x - 24, 0),
                    new (x + 24, 0),
                    [
                        new (255, 220, 145, 0),
                        new (255, 232, 174, 72),
                        new (255, 220, 145, 0)
                    ],
                    null,
                    SKShaderTileMode.Clamp)
            };

            // Parallelogram 26 px wide whose lower edge is 18 px further right than its top edge,
            // so it leans.
            using var path = new SKPath();
            path.MoveTo(x - 19, 0);
            path.LineTo(x + 7, 0);
            path.LineTo(x + 25, (float)EffectiveSize.Y);
            path.LineTo(x - 1, (float)EffectiveSize.Y);
            path.Close();
            canvas.DrawPath(path, paint);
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
                _lastFrame = null;
                // No Invalidate here; the first frame callback triggers the first redraw.
                RegisterForNextAnimationFrameUpdate();
                return;
            }

            if (message == StopMessage)
            {
                _running = false;
                _lastFrame = null;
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
                // The full gap between frames is counted without a clamp. Only restarting clears
                // _lastFrame.
                _elapsed += CompositionNow - _lastFrame.Value;
            }

            _lastFrame = CompositionNow;
            Invalidate();
            RegisterForNextAnimationFrameUpdate();
        }
    }
}
