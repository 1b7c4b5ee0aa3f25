/*
 * Declares an empty bindable logic class for the content selection page; it holds no state, and
 * its constructor and finalizer do nothing.
 */
using Plugin.SimpleAudioPlayer;
using Xamarin.Forms;

namespace VTA
{
#pragma warning disable 0649     //Field 'xxx' is never assigned to, and will always have its default value.
    public class CVTA_ContentSelectionPageLogic : BindableObject
    {
        public CVTA_ContentSelectionPageLogic()
        {
        }
        
        ~CVTA_ContentSelectionPageLogic()
        {
        }
    }
#pragma warning restore 0649     //Field 'xxx' is never assigned to, and will always have its default value.

}
