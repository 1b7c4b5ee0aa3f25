/*
 * Displays an image on a SkiaSharp canvas, loaded from a local file, an SVG, an HTTP(S) address or
 * a stream, and can play it as a horizontal strip of equal-width frames. Setting MySource or
 * StreamSource decodes the data into an SKBitmap or SKSvg, sets PixelWidth/PixelHeight and the
 * per-frame size, may store the bitmap in the application image cache, raises
 * ImagePixelSizeChanged and requests a repaint. The paint handler places the current frame on the
 * canvas using Aspect, the internal alignment options, OffsetY and the border, then reports the
 * drawn extent through RenderWidth/RenderHeight and RenderSizeChanged. Animate steps the frame
 * index from an application timer registered under ID 999; AnimationReset and CleanUp remove that
 * timer.
 */
using SkiaSharp;
using SkiaSharp.Extended.Svg;
using SkiaSharp.Views.Forms;
using System;
using System.IO;
using System.Threading.Tasks;
using VTA_UserControl;
using Xamarin.Forms;

namespace VTA
{
    public class CMyImage : SKCanvasView
    {
        /// <summary>
        /// Size of the whole decoded bitmap in pixels, including every frame of a sprite strip; it
        /// is set by the load paths and is not changed for SVG sources.
        /// </summary>
        public double PixelWidth { get; set; }
        public double PixelHeight { get; set; }

        public event ImagePixelSizeChanged ImagePixelSizeChanged;
        public event RenderSizeChanged RenderSizeChanged;

        public object MyTag
        {
            get { return GetValue(MyTagProperty); }
            set { SetValue(MyTagProperty, value); }
        }

        public static readonly BindableProperty MyTagProperty =
            BindableProperty.Create(propertyName: "MyTag",
                returnType: typeof(object),
                declaringType: typeof(CMyImage),
                defaultValue: null
                );

        public LayoutOptions InternalHorizontalOptions
        {
            get { return (LayoutOptions)GetValue(InternalHorizontalOptionsProperty); }
            set { SetValue(InternalHorizontalOptionsProperty, value); }
        }
        public static readonly BindableProperty InternalHorizontalOptionsProperty =
            BindableProperty.Create(propertyName: "InternalHorizontalOptions",
            returnType: typeof(LayoutOptions),
            declaringType: typeof(CMyImage),
            defaultValue: LayoutOptions.Fill
            );

        public LayoutOptions InternalVerticalOptions
        {
            get { return (LayoutOptions)GetValue(InternalVerticalOptionsProperty); }
            set { SetValue(InternalVerticalOptionsProperty, value); }
        }
        public static readonly BindableProperty InternalVerticalOptionsProperty =
            BindableProperty.Create(propertyName: "InternalVerticalOptions",
            returnType: typeof(LayoutOptions),
            declaringType: typeof(CMyImage),
            defaultValue: LayoutOptions.Fill
            );

        public ImageSource Source
        {
            get { return (ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }

        public static readonly BindableProperty ImageSourceProperty =
            BindableProperty.Create(propertyName: "Source",
                returnType: typeof(ImageSource),
                declaringType: typeof(CMyImage),
                defaultValue: null
                );

        /// <summary>
        /// Assigning through this setter decodes the stream at once with an empty file name, so a
        /// stream-loaded image is never added to the image cache. LoadImageStream disposes the
        /// stream after decoding, so the caller must not reuse it.
        /// </summary>
        public Stream StreamSource
        {
            get { return (Stream)GetValue(StreamSourceProperty); }
            set { SetValue(StreamSourceProperty, value); LoadImageStream(value, ""); }
        }

        public static readonly BindableProperty StreamSourceProperty =
            BindableProperty.Create(propertyName: "StreamSource",
                returnType: typeof(Stream),
                declaringType: typeof(CMyImage),
                defaultValue: null
                );

        /// <summary>
        /// Only this setter among the layout-related properties calls InvalidateSurface. Changing
        /// the alignment options, OffsetY or BorderWidth takes effect on the next repaint.
        /// </summary>
        public Aspect Aspect
        {
            get { return (Aspect)GetValue(AspectProperty); }
            set { SetValue(AspectProperty, value); InvalidateSurface(); }
        }

        public static readonly BindableProperty AspectProperty =
            BindableProperty.Create(propertyName: "Aspect",
                returnType: typeof(Aspect),
                declaringType: typeof(CMyImage),
                defaultValue: Aspect.AspectFit
                );

        /// <summary>
        /// Written on every paint as the bottom edge of the drawn rectangle in device-independent
        /// units. The NegativeInfinity default stays until the first paint.
        /// </summary>
        public double RenderHeight
        {
            get { return (double)GetValue(RenderHeightProperty); }
            set { SetValue(RenderHeightProperty, value); }
        }

        public static readonly BindableProperty RenderHeightProperty =
            BindableProperty.Create(propertyName: "RenderHeight",
                returnType: typeof(double),
                declaringType: typeof(CMyImage),
                defaultValue: double.NegativeInfinity
                );

        public double RenderWidth
        {
            get { return (double)GetValue(RenderWidthProperty); }
            set { SetValue(RenderWidthProperty, value); }
        }

        public static readonly BindableProperty RenderWidthProperty =
           BindableProperty.Create(propertyName: "RenderWidth",
               returnType: typeof(double),
               declaringType: typeof(CMyImage),
               defaultValue: double.NegativeInfinity
               );

        /// <summary>
        /// NegativeInfinity means "not set". Any other value makes the painter ignore Aspect and
        /// alignment and use a fill-and-shift layout instead.
        /// </summary>
        public double OffsetY
        {
            get { return (double)GetValue(OffsetYProperty); }
            set { SetValue(OffsetYProperty, value); }
        }

        public static readonly BindableProperty OffsetYProperty =
            BindableProperty.Create(propertyName: "OffsetY",
                returnType: typeof(double),
                declaringType: typeof(CMyImage),
                defaultValue: double.NegativeInfinity
                );

        public ImageCacheModeFlags Cache
        {
            get { return (ImageCacheModeFlags)GetValue(CacheProperty); }
            set { SetValue(CacheProperty, value); }
        }

        public static readonly BindableProperty CacheProperty =
            BindableProperty.Create(propertyName: "Cache",
                returnType: typeof(ImageCacheModeFlags),
                declaringType: typeof(CMyImage),
                defaultValue: ImageCacheModeFlags.None
                );

        /// <summary>
        /// Reloading only happens when the value differs from the stored one, except that
        /// "assets/picture/icon.png" reloads on every assignment. The load runs in this CLR setter,
        /// so a binding that sets MySourceProperty directly does not trigger it. A null value is
        /// stored but LoadImage ignores it, so the previous image stays on screen.
        /// </summary>
        public string MySource
        {
            get { return (string)GetValue(MySourceProperty); }
            set
            {
                if (((string)GetValue(MySourceProperty) != value) ||
                    ((value != null) && (value.ToLower() == "assets/picture/icon.png")))
                {
                    SetValue(MySourceProperty, value);
                    LoadImage(value);
                }
            }
        }

        public static readonly BindableProperty MySourceProperty =
            BindableProperty.Create(propertyName: "MySource",
                returnType: typeof(string),
                declaringType: typeof(CMyImage),
                defaultValue: null
                );

        /// <summary>
        /// Each assignment replaces m_aPaint with a Modulate color filter. Every channel of the
        /// drawn image, alpha included, is multiplied by the tint, so a white pixel becomes the
        /// tint color. The paint is used for bitmaps and SVGs alike.
        /// </summary>
        public Color TintColor
        {
            get { return (Color)GetValue(TintColorProperty); }
            set
            {
                try
                {
                    m_bTintColorSet = true;
                    SetValue(TintColorProperty, value);
                    m_aPaint = new SKPaint
                    {
                        ColorFilter = SKColorFilter.CreateBlendMode(value.ToSKColor(), SKBlendMode.Modulate),
                        FilterQuality = SKFilterQuality.Medium
                    };
                    InvalidateSurface();
                }
                catch (Exception ex)
                {
                    App.HandleError(ex);
                }
            }
        }

        public static readonly BindableProperty TintColorProperty =
            BindableProperty.Create(propertyName: "TintColor",
                returnType: typeof(Color),
                declaringType: typeof(CMyImage),
                defaultValue: Color.FromUint(0)
                );

        /// <summary>
        /// Measured in canvas pixels and not scaled by density. The NegativeInfinity default fails
        /// the "&gt; 0" test in the painter, so no border is drawn until a positive width is set.
        /// </summary>
        public double BorderWidth
        {
            get { return (double)GetValue(BorderWidthProperty); }
            set
            {
                SetValue(BorderWidthProperty, value);
            }
        }

        public static readonly BindableProperty BorderWidthProperty =
            BindableProperty.Create(propertyName: "BorderWidth",
                returnType: typeof(double),
                declaringType: typeof(CMyImage),
                defaultValue: double.NegativeInfinity
                );

        public Color BorderColor
        {
            get { return (Color)GetValue(BorderColorProperty); }
            set
            {
                try
                {
                    SetValue(BorderColorProperty, value);
                    InvalidateSurface();
                }
                catch (Exception ex)
                {
                    App.HandleError(ex);
                }
            }
        }

        public static readonly BindableProperty BorderColorProperty =
            BindableProperty.Create(propertyName: "BorderColor",
                returnType: typeof(Color),
                declaringType: typeof(CMyImage),
                defaultValue: Color.FromUint(0)
                );

        /// <summary>
        /// The number of equal-width frames laid side by side in the bitmap. Values above 1 divide
        /// the frame width at load time and enable Animate.
        /// </summary>
        public int FrameCount
        {
            get { return (int)GetValue(FrameCountProperty); }
            set { SetValue(FrameCountProperty, value); }
        }

        public static readonly BindableProperty FrameCountProperty =
            BindableProperty.Create(propertyName: "FrameCount",
                returnType: typeof(int),
                declaringType: typeof(CMyImage),
                defaultValue: 1
                );

        /// <summary>
        /// The total duration of one pass through all frames, in the timer's units. Animate divides
        /// it by FrameCount with integer division, so 250 with 4 frames gives a 62 tick interval.
        /// </summary>
        public int AnimationTime
        {
            get { return (int)GetValue(AnimationTimeProperty); }
            set { SetValue(AnimationTimeProperty, value); }
        }

        public static readonly BindableProperty AnimationTimeProperty =
            BindableProperty.Create(propertyName: "AnimationTime",
                returnType: typeof(int),
                declaringType: typeof(CMyImage),
                defaultValue: 250
                );

        public bool AnimateEndless
        {
            get { return (bool)GetValue(AnimateEndlessProperty); }
            set
            {
                SetValue(AnimateEndlessProperty, value);
            }
        }

        public static readonly BindableProperty AnimateEndlessProperty =
            BindableProperty.Create(propertyName: "AnimateEndless",
                returnType: typeof(bool),
                declaringType: typeof(CMyImage),
                defaultValue: false
                );

        /// <summary>
        /// Size of a single frame: the full bitmap size, or its width divided by FrameCount. It
        /// serves both as the aspect source and as the source-rectangle step.
        /// </summary>
        private SKSize m_aSize = new SKSize(0, 0);
        /// <summary>
        /// Remembers the most recently requested source, so a download that finishes after MySource
        /// has changed can see that it is stale.
        /// </summary>
        private string m_sURLFile = "";

        /// <summary>
        /// Attaches the paint handler and registers the control with DoHandleAppObjects. The
        /// matching call with false is made in the finalizer.
        /// </summary>
        public CMyImage()
        {
            PaintSurface += CMyImage_PaintSurface;
            App.DoHandleAppObjects(App.AppObjects.Images, true);
        }

        /// <summary>
        /// Runs on the finalizer thread, so removing the event handlers is posted to the main
        /// thread. Every exception is swallowed here, and CleanUp returns at once if it has already
        /// run.
        /// </summary>
        ~CMyImage()
        {
            try
            {
                App.DoHandleAppObjects(App.AppObjects.Images, false);
                CleanUp();
                UnapplyBindings();
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        if (ImagePixelSizeChanged != null)
                        {
                            // Removes each subscribed delegate one by one before nulling the
                            // event, so none of them stays attached to the field.
                            foreach (ImagePixelSizeChanged d in ImagePixelSizeChanged.GetInvocationList())
                            {
                                ImagePixelSizeChanged -= d;
                            }
                            ImagePixelSizeChanged = null;
                        }
                        if (RenderSizeChanged != null)
                        {
                            foreach (RenderSizeChanged d in RenderSizeChanged.GetInvocationList())
                            {
                                RenderSizeChanged -= d;
                            }
                            RenderSizeChanged = null;
                        }
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Idempotent through m_bCleanUpDone. After it runs, the paint handler is detached and the
        /// image references are dropped, so the control draws nothing. Nothing in this class resets
        /// the flag.
        /// </summary>
        public void CleanUp()
        {
            try
            {
                if (m_bCleanUpDone)
                {
                    return;
                }
                m_bCleanUpDone = true;
                // Stops any running frame animation; 999 is the ID that Animate registers with.
                App.TimerRemoveObject(this, 999);
                PaintSurface -= CMyImage_PaintSurface;
                UnapplyBindings();
                m_LoadIndicator = null;
                m_aBmp = null;
                m_aSVG = null;
                m_aPaint = null;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Set to true once a bitmap or SVG has loaded, and never set back to false in this class.
        /// Before the first load, painting does nothing.
        /// </summary>
        private bool m_bCanDraw;
        private SKBitmap m_aBmp;
        private SKSvg m_aSVG;
        private SKRect m_aRect;
        private SKPaint m_aPaint;
        private bool m_bTintColorSet;
        private int m_nFrame;
        LoadIndicator m_LoadIndicator;
        public bool CanShowLoadIndicator { get; set; }
        private bool m_bCleanUpDone;

        /// <summary>
        /// Chooses a loader from the text of the path. A path containing "http:" or "https:"
        /// anywhere is downloaded, a path containing ".svg" is parsed as SVG, and anything else is
        /// decoded as a bitmap, after a cache lookup when Cache is not None.
        /// </summary>
        private void LoadImage(string sFile)
        {
            try
            {
                if (sFile != null)
                {
                    m_sURLFile = sFile;
                    // Cleared before any branch, because the painter draws the SVG whenever m_aSVG
                    // is non-null. A stale SVG would otherwise hide a newly loaded bitmap.
                    m_aSVG = null;
                    if ((sFile.ToLower().IndexOf("http:") > -1) ||
                        (sFile.ToLower().IndexOf("https:") > -1))
                    {
                        LoadImageFromURL(sFile);
                    }
                    else if (sFile.ToLower().IndexOf(".svg") > -1)
                    {
                        m_aSVG = new SKSvg();
                        if (m_aSVG != null)
                        {
                            // The SVG branch does not set m_aSize or PixelWidth/PixelHeight. At
                            // paint time the SVG is scaled from its own ViewBox instead.
                            m_aSVG.Load(App.DPFF.MyLoadImageStream(sFile, false, true, true));
                            m_bCanDraw = true;
                            InvalidateSurface();
                        }
                    }
                    else
                    {
                        if (Cache != ImageCacheModeFlags.None)
                        {
                            // A cache hit reuses the stored bitmap and its stored frame size. That
                            // size was already divided by FrameCount when the entry was added, so
                            // it is not divided again here.
                            ImageCacheObj aCachedImage = App.DataProvider.ImageCacheList_Get(sFile);

                            if (aCachedImage != null)
                            {
                                m_aBmp = aCachedImage.aBmp;
                                m_aSize = aCachedImage.aSize;
                                m_bCanDraw = true;
                                PixelWidth = m_aBmp.Width;
                                PixelHeight = m_aBmp.Height;
                                ImagePixelSizeChanged?.Invoke(this);
                                InvalidateSurface();
                                return;
                            }
                        }
                        LoadImageStream(App.DPFF.MyLoadImageStream(sFile, false, true, true), sFile);
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// An async void method, so the caller continues before the download finishes, and any
        /// failure outside the inner try is swallowed without reporting.
        /// </summary>
        private async void LoadImageFromURL(string sFile)
        {
            try
            {
                if (Cache != ImageCacheModeFlags.None)
                {
                    ImageCacheObj aCachedImage = App.DataProvider.ImageCacheList_Get(sFile);

                    if (aCachedImage != null)
                    {
                        m_aBmp = aCachedImage.aBmp;
                        m_aSize = aCachedImage.aSize;
                        m_bCanDraw = true;
                        PixelWidth = m_aBmp.Width;
                        PixelHeight = m_aBmp.Height;
                        ImagePixelSizeChanged?.Invoke(this);
                        InvalidateSurface();
                        return;
                    }
                }

                // With no internet access the method returns silently and the previous image stays
                // visible.
                if (App.CheckInternet.HasInternetAccess)
                {
                    byte[] aByte = await App.DownloadProvider.GetHTTPByteStream(sFile);
                    if (aByte != null)
                    {
                        try
                        {
                            // The download may finish after MySource has changed. The bytes are
                            // decoded only if this URL is still the latest requested source;
                            // otherwise they are dropped.
                            if (m_sURLFile == sFile)
                            {
                                MemoryStream stm = new MemoryStream(aByte);
                                LoadImageStream(stm, sFile);
                                aByte = null;
                            }
                        }
                        catch (Exception ex)
                        {
                            App.HandleError(ex);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewinds the stream to position 0 before decoding, so a stream that has already been read
        /// still decodes from its start. The length is captured first and passed to the cache.
        /// </summary>
        private void LoadImageStream(Stream aStream, string sFile)
        {
            try
            {
                if (aStream != null)
                {
                    m_aSVG = null;
                    long aStreamLen = aStream.Length;
                    aStream.Position = 0;
                    m_aBmp = SKBitmap.Decode(aStream);

                    // A failed decode or a zero-size bitmap leaves m_bCanDraw and the size
                    // properties as they were. m_aBmp itself has already been overwritten by then.
                    if ((m_aBmp != null) && (m_aBmp.Width > 0) && (m_aBmp.Height > 0))
                    {
                        m_bCanDraw = true;
                        PixelWidth = m_aBmp.Width;
                        PixelHeight = m_aBmp.Height;
                        m_aSize = new SKSize(m_aBmp.Width, m_aBmp.Height);

                        if (FrameCount > 1)
                        {
                            // Splits a sprite strip into frames. For example, a 400-pixel-wide
                            // bitmap with FrameCount 4 gives frames 100 pixels wide.
                            m_aSize.Width = m_aSize.Width / FrameCount;
                        }

                        // Nothing is cached when the file name is empty (stream sources) or when
                        // it is "assets/picture/icon.png", which matches the always-reload rule in
                        // MySource.
                        if ((Cache != ImageCacheModeFlags.None) && (!string.IsNullOrEmpty(sFile)) &&
                            (sFile.ToLower() != "assets/picture/icon.png"))
                        {
                            App.DataProvider.ImageCacheList_Add(sFile, m_aBmp, m_aSize, Cache, aStreamLen);
                        }
                        ImagePixelSizeChanged?.Invoke(this);
                        // The repaint is posted to the main thread because this method can run
                        // after an await in LoadImageFromURL.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            InvalidateSurface();
                        });
                    }
                    aStream.Dispose();
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        // Animation
        private void OnAnimTimer(int nID)
        {
            try
            {
                if (nID == 999)
                {
                    m_nFrame++;
                    InvalidateSurface();
                    if (m_nFrame == FrameCount - 1)
                    {
                        if (!AnimateEndless)
                        {
                            App.TimerRemoveObject(this, nID);
                        }
                        else
                        {
                            m_nFrame = 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Restarts from frame 0 only when there is more than one frame, and calls TimerAddObject
        /// with an interval of AnimationTime / FrameCount and ID 999.
        /// </summary>
        public void Animate()
        {
            try
            {
                if (FrameCount > 1)
                {
                    m_nFrame = 0;
                    App.TimerAddObject(this, new MyTimerEvent(OnAnimTimer), AnimationTime / FrameCount, false, 999);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Removes the timer first, so that a tick arriving later cannot advance past the reset
        /// frame 0.
        /// </summary>
        public void AnimationReset()
        {
            try
            {
                App.TimerRemoveObject(this, 999);
                if (FrameCount > 1)
                {
                    m_nFrame = 0;
                    InvalidateSurface();
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        private void CMyImage_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            SKCanvasView_OnPainting(e);
        }

        /// <summary>
        /// Computes the target rectangle in canvas pixels, then draws the border, reports the
        /// render size and draws the image. Every step reads the shared fields that the load
        /// methods fill.
        /// </summary>
        public void SKCanvasView_OnPainting(SKPaintSurfaceEventArgs e)
        {
            try
            {
                if (m_bCanDraw)
                {
                    if ((m_aBmp != null) || (m_aSVG != null))
                    {
                        SKCanvas canvas = e.Surface.Canvas;

                        float fDens = App.GetDensity();

                        if (Aspect == Aspect.AspectFit)
                        {
                            // AspectFit centres the frame inside the canvas. A 100x100 frame on a
                            // 200x100 canvas becomes a rectangle from x 50 to 150.
                            m_aRect = new SKRect(0, 0, (int)CanvasSize.Width, (int)CanvasSize.Height).AspectFit(m_aSize);
                        }
                        else if (Aspect == Aspect.AspectFill)
                        {
                            m_aRect = new SKRect(0, 0, (int)CanvasSize.Width, (int)CanvasSize.Height).AspectFill(m_aSize);
                        }
                        else
                        {
                            m_aRect = new SKRect(0, 0, (int)CanvasSize.Width, (int)CanvasSize.Height);
                        }

                        // Only one alignment shift is applied. A horizontal Start or End takes
                        // precedence, and a vertical alignment is honoured only when the
                        // horizontal alignment is neither. In the example above, Start moves the
                        // rectangle to x 0, and End shifts it by 200 - 50 - 100 = 50 to x 100.
                        if (InternalHorizontalOptions.Alignment == LayoutAlignment.Start)
                        {
                            m_aRect.Offset(-m_aRect.Left, 0f);
                        }
                        else if (InternalHorizontalOptions.Alignment == LayoutAlignment.End)
                        {
                            m_aRect.Offset(CanvasSize.Width - m_aRect.Left - m_aRect.Width, 0f);
                        }
                        else if (InternalVerticalOptions.Alignment == LayoutAlignment.Start)
                        {
                            m_aRect.Offset(0f, -m_aRect.Top);
                        }
                        else if (InternalVerticalOptions.Alignment == LayoutAlignment.End)
                        {
                            m_aRect.Offset(0f, CanvasSize.Height - m_aRect.Top - m_aRect.Height);
                        }

                        // When OffsetY is set, the layout above is discarded. The frame is filled
                        // into a box as wide as the canvas and HeightRequest scaled by density,
                        // and that box is moved down by OffsetY times density.
                        if (OffsetY != double.NegativeInfinity)
                        {
                            m_aRect = new SKRect(0, 0, (int)CanvasSize.Width, (int)HeightRequest * fDens).AspectFill(m_aSize);
                            m_aRect.Offset(0, (int)(OffsetY * fDens));
                        }

                        canvas.Clear();
                        // The whole rectangle is painted in BorderColor and then shrunk by
                        // BorderWidth on every side. The inner area is filled with the "VTA_White"
                        // resource color, and the image is drawn into the shrunken rectangle.
                        if (BorderWidth > 0)
                        {
                            canvas.DrawRect(m_aRect,
                                new SKPaint()
                                {
                                    Color = BorderColor.ToSKColor()
                                });
                            m_aRect.Inflate((float)-BorderWidth, (float)-BorderWidth);

                            canvas.DrawRect(m_aRect,
                                new SKPaint()
                                {
                                    Color = App.GetResColor("VTA_White").ToSKColor()
                                });

                        }

                        // Converts the bottom-right corner of the drawn rectangle to
                        // device-independent units. A bottom edge of 200 pixels at density 2 gives
                        // a RenderHeight of 100. The event fires on every paint.
                        RenderHeight = (m_aRect.Top + m_aRect.Height) / fDens;
                        RenderWidth = (m_aRect.Left + m_aRect.Width) / fDens;
                        RenderSizeChanged?.Invoke(this, RenderWidth, RenderHeight);

                        if (m_aSVG != null)
                        {
                            // The SVG is scaled uniformly to fit its ViewBox into the canvas and
                            // is drawn from the origin, without using m_aRect. A 300x200 canvas
                            // with a 100x100 ViewBox gives scales 3 and 2, so 2 is used.
                            float scalex = CanvasSize.Width / m_aSVG.ViewBox.Width;
                            float scaley = CanvasSize.Height / m_aSVG.ViewBox.Height;
                            float currentScale = Math.Min(scalex, scaley);

                            canvas.Scale(currentScale);
                            if (m_aPaint != null)
                            {
                                canvas.DrawPicture(m_aSVG.Picture, m_aPaint);

                            }
                            else
                            {
                                canvas.DrawPicture(m_aSVG.Picture);
                            }
                        }
                        else
                        {
                            // Selects the current frame from the strip. With 100-pixel frames,
                            // frame 2 is taken from x 200 to 300.
                            SKRect aRectSource = new SKRect(m_aSize.Width * m_nFrame, 0, m_aSize.Width * m_nFrame + m_aSize.Width, m_aSize.Height);
                            if (m_aPaint != null)
                            {
                                canvas.DrawBitmap(m_aBmp, aRectSource, m_aRect, m_aPaint);
                            }
                            else
                            {
                                // Without a tint, a medium-quality paint is created once and
                                // stored, so later paints reuse it. A later TintColor assignment
                                // replaces it.
                                m_aPaint = new SKPaint
                                {
                                    FilterQuality = SKFilterQuality.Medium,
                                };
                                canvas.DrawBitmap(m_aBmp, aRectSource, m_aRect, m_aPaint);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }
    }
}
