/*
 * Shows a photo-cropping overlay: Show asks whether to pick a gallery photo or take a new one,
 * loads it into aImage, and makes the control visible. The user then pans, zooms and rotates the
 * image beneath a Skia canvas that darkens everything outside a centred circle. On apply, the
 * ScreenShotDone handler takes the screenshot bytes from aBkFade, crops them to that circle, and
 * writes the result as a PNG to isolated storage. PictureCaptureControlDone is raised when the
 * user cancels from the menu and after a successful save, but not by the cancel button.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using VTA;
using ValleviaTintEffect;
using Xamarin.Forms.Xaml;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System.IO;

namespace VTA_UserControl
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PictureCaptureControl : CMyGrid
    {
        #region events
        public event VTA_UserControl.PictureCaptureControlClicked PictureCaptureControlDone;
        #endregion

        #region "members"
        /// <summary>
        /// Guards CleanUp so that an explicit call and the finalizer unhook the event and clear
        /// effects at most once.
        /// </summary>
        private bool m_bCleanUpDone = false;
        private string m_sFilename = "";
        private string m_sFilePath = "";
        double m_dblXStart = 0, m_dblYStart = 0;
        /// <summary>
        /// Circle radius in canvas pixels; the paint handler recomputes it on every paint, so 150
        /// only holds until the first paint.
        /// </summary>
        int m_nRadius = 150;
        /// <summary>
        /// Canvas pixels per layout unit, used as the starting zoom and the upper bound for
        /// zoom-in.
        /// </summary>
        double m_dblScaleBase = 1;
        #endregion

        #region "constructor/destructor"
        public PictureCaptureControl()
        {
            InitializeComponent();
            
            aBkFade.Effects.Add(new TintEffect());
            aBkFade.ScreenShotDone += PictureCaptureControl_ScreenShotDone;
        }
        ~PictureCaptureControl()
        {
            CleanUp();
        }
        /// <summary>
        /// Exceptions are swallowed because the finalizer also calls this method.
        /// </summary>
        public void CleanUp()
        {
            try
            {
                if (m_bCleanUpDone)
                    return;
                m_bCleanUpDone = true;

                aBkFade.ScreenShotDone -= PictureCaptureControl_ScreenShotDone;
                aBkFade.Effects.Clear();
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region "operations"
        /// <summary>
        /// Passing false only hides the control; every other step runs only when showing.
        /// </summary>
        public async void Show(bool bShow, string sFilename = "", string sFilePath = "")
        {
            try
            {
                if(bShow == true)
                {
                    aImage.TranslationX = 0;
                    aImage.TranslationY = 0;
                    // A scale of 0 tells the paint handler to reset the zoom to m_dblScaleBase on
                    // its next paint.
                    aImage.Scale = 0;
                    aImage.Rotation = 0;
                    m_sFilePath = sFilePath;
                    // The saved crop is always PNG, so any incoming extension is replaced, e.g.
                    // "pic.jpg" becomes "pic.png".
                    m_sFilename = System.IO.Path.ChangeExtension(sFilename, "png");
                    string response = "";
                    // The menu offers only the sources the device supports; if neither is
                    // supported no sheet is shown, response stays empty, and the control opens
                    // with no new image.
                    if (CrossMedia.Current.IsPickPhotoSupported == true && CrossMedia.Current.IsTakePhotoSupported == true)
                    {
                        response = await Xamarin.Forms.Application.Current.MainPage.DisplayActionSheet("Menu caption", "Abbrechen", null, new[] { "Aus der Galerie auswählen", "Foto aunehmen" });
                    }
                    else if (CrossMedia.Current.IsPickPhotoSupported == true)
                    {
                        response = await Xamarin.Forms.Application.Current.MainPage.DisplayActionSheet("Menu caption", "Abbrechen", null, new[] { "Aus der Galerie auswählen" });
                    }
                    else if (CrossMedia.Current.IsTakePhotoSupported == true)
                    {
                        response = await Xamarin.Forms.Application.Current.MainPage.DisplayActionSheet("Menu caption", "Abbrechen", null, new[] { "Foto aunehmen" });
                    }

                    Plugin.Media.Abstractions.MediaFile aFile = null;
                    // The menu's cancel choice hides the control and still raises the done event.
                    if (response == "Abbrechen")
                    {
                        this.IsVisible = false;
                        PictureCaptureControlDone?.Invoke();
                        return;
                    }
                    if(response == "Aus der Galerie auswählen")
                    {
                        if (CrossMedia.Current.IsPickPhotoSupported == true)
                        {
                            aFile = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions() { PhotoSize = PhotoSize.Medium });
                        }
                    }else if(response == "Foto aunehmen")
                    {
                        if (CrossMedia.Current.IsTakePhotoSupported == true)
                        {
                            aFile = await CrossMedia.Current.TakePhotoAsync(
                            new StoreCameraMediaOptions()
                            {
                                Directory = "",
                                SaveToAlbum = false,
                                CompressionQuality = 75,
                                CustomPhotoSize = 50,
                                PhotoSize = PhotoSize.MaxWidthHeight,
                                MaxWidthHeight = 2000,
                                DefaultCamera = CameraDevice.Rear
                            });
                        }
                    }

                    if (aFile != null)
                    {
                        // The media file is disposed inside the stream factory, right after its
                        // stream is obtained.
                        aImage.Source = ImageSource.FromStream(() =>
                        {
                            var stream = aFile.GetStream();
                            aFile.Dispose();
                            return stream;
                        });
                    }

                    // Repainting updates the radius and scale base for the current canvas size.
                    aSkiaCanvasView.InvalidateSurface();
                }

                this.IsVisible = bShow;

            }catch(Exception exc)
            {
                App.HandleError(exc);
            }
        }
        #endregion

        #region "SkiaControl"
        void aSkiaCanvas_PaintSurface(object sender, SkiaSharp.Views.Forms.SKPaintSurfaceEventArgs args)
        {
            try
            {
                SKImageInfo info = args.Info;
                SKSurface surface = args.Surface;
                SKCanvas canvas = surface.Canvas;
                // The circle diameter is 60% of the shorter canvas side, e.g. a 1000x1600 canvas
                // gives 1000 * 0.6 / 2 = 300.
                m_nRadius = (int)(Math.Min(aSkiaCanvasView.CanvasSize.Width, aSkiaCanvasView.CanvasSize.Height) * 0.6 / 2);

                // Example: a 1080-pixel canvas laid out 360 units wide gives a base scale of 3.
                m_dblScaleBase = aSkiaCanvasView.CanvasSize.Width / (aSkiaCanvasView.Width);
                if (aImage.Scale == 0)
                    aImage.Scale = m_dblScaleBase;

                canvas.Clear();
                DrawToCanvas(canvas, info.Width, info.Height, Color.FromRgba(0,0,0,0.4), SKBlendMode.Multiply);
            }catch(Exception exc)
            {
                App.HandleError(exc);
            }
        }
        /// <summary>
        /// Clipping with Difference against the circle restricts the rectangle fill to the area
        /// outside the circle, leaving its inside untouched.
        /// </summary>
        void DrawToCanvas(SKCanvas aCanvas, int nWidth, int nHeight, Color aColor, SKBlendMode aBlendMode)
        {
            try
            {
                SKPath aSKPathClip = new SKPath();
                aSKPathClip.FillType = SKPathFillType.EvenOdd;
                aSKPathClip.AddCircle(nWidth / 2, nHeight / 2, m_nRadius);
                aCanvas.ClipPath(aSKPathClip, SKClipOperation.Difference, true);
                SKPaint aSKPaint = new SKPaint();
                aSKPaint.BlendMode = aBlendMode;
                aSKPaint.Style = SKPaintStyle.Fill;
                aSKPaint.Color = aColor.ToSKColor();
                aSKPaint.StrokeWidth = 0;
                aCanvas.DrawRect(0, 0, nWidth, nHeight, aSKPaint);
            }catch(Exception exc)
            {
                App.HandleError(exc);
            }
        }
        private void PictureCaptureControl_ScreenShotDone(object sender)
        {
            try
            {
                // The screenshot is cropped to a square of side 2 * radius + 2 around the image
                // centre, e.g. radius 300 gives 602x602.
                SKMemoryStream imageStream = new SKMemoryStream(aBkFade.ScreenShot);
                SKBitmap bitmap = SKBitmap.Decode(imageStream);
                SKImage aSKImage = SKImage.FromBitmap(bitmap);
                aSKImage = aSKImage.Subset(new SKRectI(aSKImage.Width / 2 - m_nRadius - 1, aSKImage.Height / 2 - m_nRadius - 1, aSKImage.Width / 2 + m_nRadius + 1, aSKImage.Height / 2 + m_nRadius + 1));

                // draw second image
                SKImageInfo info = new SKImageInfo(aSKImage.Width, aSKImage.Height);
                SKSurface surface = SKSurface.Create(info);
                surface.Canvas.DrawImage(aSKImage, new SKPoint(0, 0));

                // Drawing transparent black with Modulate multiplies the pixels outside the circle
                // by zero, so they become fully transparent and only the circular crop keeps
                // colour.
                DrawToCanvas(surface.Canvas, aSKImage.Width, aSKImage.Height, Color.FromRgba(0, 0, 0, 0), SKBlendMode.Modulate);

                aSKImage = surface.Snapshot();

                // With no target folder given, the current picture path from App.DPFF is used; the
                // folder and file name are joined by plain concatenation with no separator added.
                if (string.IsNullOrEmpty(m_sFilePath))
                {
                    App.DPFF.WriteIsolatedStorageStream(App.DPFF.GetCurrentPicPath() + m_sFilename, aSKImage.Encode(SKEncodedImageFormat.Png, 100).AsStream(), true);
                }
                else
                {
                    App.DPFF.WriteIsolatedStorageStream(m_sFilePath + m_sFilename, aSKImage.Encode(SKEncodedImageFormat.Png, 100).AsStream(), true);
                }

                // The event fires before the control hides itself, once the file has been written.
                PictureCaptureControlDone?.Invoke();
                this.Show(false);
            }catch(Exception exc)
            {
                App.HandleError(exc);
            }
        }
        #endregion
        #region "buttons"
        private void aBtn_Clicked(object sender)
        {
            try
            {
                // Apply sets aBkFade.MyTag to the current time, so each press sets a different
                // value; the crop and save happen in PictureCaptureControl_ScreenShotDone when
                // aBkFade raises ScreenShotDone.
                if (sender == aBtnApply)
                {
                    aBkFade.MyTag = DateTime.Now.ToString();
                }
                else if (sender == aBtnCancel)
                {
                    // The cancel button hides the control without raising
                    // PictureCaptureControlDone.
                    this.Show(false);
                }
                else if (sender == aBtnRotate)
                {
                    aImage.Rotation += -90;
                }
                else if (sender == aBtnZoomOut)
                {
                    // Zoom steps by 0.1 and is held between 0.1 and m_dblScaleBase + 3, e.g. 6 for
                    // a base of 3.
                    aImage.Scale -= 0.1;
                    if (aImage.Scale < 0.1)
                        aImage.Scale = 0.1;
                }
                else if (sender == aBtnZoomIn)
                {
                    aImage.Scale += 0.1;
                    if (aImage.Scale > this.m_dblScaleBase + 3)
                        aImage.Scale = this.m_dblScaleBase + 3;
                }
            }
            catch (Exception exc)
            {
                App.HandleError(exc);
            }
        }
        #endregion
        #region "gesture"
        private void PanGestureRecognizer_PanUpdated(object sender, PanUpdatedEventArgs e)
        {
            try
            {
                // TotalX and TotalY are measured from the start of the gesture, so the translation
                // at the start is stored and offset; without that, each new pan would snap the
                // image back to its origin.
                if (e.StatusType == GestureStatus.Started)
                {
                    m_dblXStart = aImage.TranslationX;
                    m_dblYStart = aImage.TranslationY;
                }
                else if (e.StatusType == GestureStatus.Running)
                {
                    aImage.TranslationX = m_dblXStart + e.TotalX;
                    aImage.TranslationY = m_dblYStart + e.TotalY;
                }
            }
            catch (Exception exc)
            {
                App.HandleError(exc);
            }
        }
        private void PinchGestureRecognizer_PinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {

        }
        #endregion
    }
}
