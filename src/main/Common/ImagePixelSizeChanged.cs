/*
 * Handler signature that takes only the sender after an image's pixel size changes.
 */
using System;

namespace VTA
{
    public delegate void ImagePixelSizeChanged(Object sender);
}
