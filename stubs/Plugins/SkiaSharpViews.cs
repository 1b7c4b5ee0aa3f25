// Stand-in for SkiaSharp.Views.Forms: SKCanvasView (an Xamarin.Forms View that raises PaintSurface with a real
// SkiaSharp surface of its size in pixels) and the Color conversion.
using System;
using SkiaSharp;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }

        public SKImageInfo Info { get; }
    }

    public class SKCanvasView : View
    {
        private bool m_bPaintPending;

        public SKCanvasView()
        {
            SizeChanged += (s, e) => InvalidateSurface();
        }

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        /// <summary>The view's size in device pixels.</summary>
        public SKSize CanvasSize
        {
            get
            {
                float fDensity = Android.App.Application.Context.Resources.DisplayMetrics.Density;
                return Width > 0 && Height > 0 ? new SKSize((float)(Width * fDensity), (float)(Height * fDensity)) : SKSize.Empty;
            }
        }

        /// <summary>Asks for a repaint; it happens once on the main thread, like the next frame on the device.</summary>
        public void InvalidateSurface()
        {
            if (m_bPaintPending)
            {
                return;
            }
            m_bPaintPending = true;
            Device.BeginInvokeOnMainThread(Paint);
        }

        private void Paint()
        {
            m_bPaintPending = false;
            SKSize aSize = CanvasSize;
            if (aSize.Width < 1 || aSize.Height < 1)
            {
                return;
            }
            SKImageInfo aInfo = new SKImageInfo((int)aSize.Width, (int)aSize.Height);
            // The surface is new on each paint and is disposed once the handlers return, whereas
            // the library's view shows what was drawn.
            using (SKSurface aSurface = SKSurface.Create(aInfo))
            {
                OnPaintSurface(new SKPaintSurfaceEventArgs(aSurface, aInfo));
            }
        }

        protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
            PaintSurface?.Invoke(this, e);
        }
    }

    public static class Extensions
    {
        public static SKColor ToSKColor(this Color color)
        {
            return new SKColor((byte)(color.R * 255), (byte)(color.G * 255), (byte)(color.B * 255), (byte)(color.A * 255));
        }
    }
}
