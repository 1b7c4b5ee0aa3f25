// Stand-in for Plugin.Media: picking or taking a photo. Both open a request on the device that the user answers
// with a file (Launcher command `file <path>`), as the gallery or camera app would; backing out gives null.
using System;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize
    {
        Medium,
        MaxWidthHeight,
    }

    public enum CameraDevice
    {
        Rear,
        Front,
    }

    public class PickMediaOptions
    {
        public PhotoSize PhotoSize { get; set; }
    }

    public class StoreCameraMediaOptions
    {
        public string Directory { get; set; }
        public bool SaveToAlbum { get; set; }
        public int CompressionQuality { get; set; }
        public int CustomPhotoSize { get; set; }
        public PhotoSize PhotoSize { get; set; }
        public int? MaxWidthHeight { get; set; }
        public CameraDevice DefaultCamera { get; set; }
    }

    public class MediaFile : IDisposable
    {
        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public Stream GetStream()
        {
            return File.OpenRead(Path);
        }

        public void Dispose()
        {
        }
    }
}

namespace Plugin.Media
{
    public class MediaImplementation
    {
        private const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";

        /// <summary>
        /// Fixed to true in this stub, while Plugin.Media reports whether the device can actually
        /// pick photos.
        /// </summary>
        public bool IsPickPhotoSupported => true;

        public bool IsTakePhotoSupported => true;

        public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null)
        {
            return RequestFile(new Intent(Intent.ActionPick).SetType("image/*"));
        }

        /// <summary>
        /// The options are ignored here, so no resizing, compression, album saving or camera choice
        /// happens, unlike Plugin.Media, which applies them to the taken photo.
        /// </summary>
        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            return RequestFile(new Intent(ActionImageCapture));
        }

        private static Task<MediaFile> RequestFile(Intent intent)
        {
            TaskCompletionSource<MediaFile> aTcs = new TaskCompletionSource<MediaFile>();
            ActivityThread.StartRequest(intent, 0, (result, data) =>
                aTcs.TrySetResult(result == Result.Ok && data?.Data != null ? new MediaFile(data.Data.Path) : null));
            return aTcs.Task;
        }
    }

    public static class CrossMedia
    {
        public static MediaImplementation Current { get; } = new MediaImplementation();
    }
}
