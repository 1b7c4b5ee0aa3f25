/*
 * Defines a plain data holder for a cached image, with its name, file size, SkiaSharp bitmap, size
 * and cache mode.
 */
using System;
using SkiaSharp;

namespace VTA
{
    #region ImageCacheObj
    public class ImageCacheObj
    {
        public String sName {get;set;}
        public Int64 lFileSize {get;set;}
        public SKBitmap aBmp {get;set;}
        public SKSize aSize {get;set;}
        public ImageCacheModeFlags aCacheMode { get; set; }

        public ImageCacheObj()
        {
        }
    }
    #endregion
}
