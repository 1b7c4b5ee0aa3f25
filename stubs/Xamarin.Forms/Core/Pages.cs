// Stand-in for Xamarin.Forms (Core): Page, ContentPage, Application and Device (dispatcher, idiom, OpenUri hooks).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public class Page : VisualElement
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Page), null);
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Page), default(Thickness), propertyChanged: (b, o, n) => ((Page)b).ForceLayout());
        public static readonly BindableProperty IsBusyProperty = BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(Page), false);

        /// <summary>Answers DisplayAlert (page, title, message, accept, cancel) - a Launcher sets it; without it the answer is "cancel".</summary>
        public static Func<Page, string, string, string, string, Task<bool>> AlertHandler { get; set; }

        /// <summary>Answers DisplayActionSheet (page, title, cancel, destruction, buttons) - a Launcher sets it; without it the answer is cancel.</summary>
        public static Func<Page, string, string, string, string[], Task<string>> ActionSheetHandler { get; set; }

        public Page() { }

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }

        public event EventHandler Appearing;
        public event EventHandler Disappearing;
        public event EventHandler LayoutChanged;

        public Task DisplayAlert(string title, string message, string cancel) => DisplayAlert(title, message, null, cancel);

        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            Func<Page, string, string, string, string, Task<bool>> handler = AlertHandler;
            return handler != null ? handler(this, title, message, accept, cancel) : Task.FromResult(false);
        }

        public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            Func<Page, string, string, string, string[], Task<string>> handler = ActionSheetHandler;
            return handler != null ? handler(this, title, cancel, destruction, buttons) : Task.FromResult(cancel);
        }

        protected virtual void OnAppearing() { }
        protected virtual void OnDisappearing() { }
        protected virtual bool OnBackButtonPressed() => false;

        /// <summary>The platform calls these when the page is shown / hidden / the back button is pressed.</summary>
        public void SendAppearing()
        {
            OnAppearing();
            Appearing?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// This stub runs OnDisappearing and Disappearing even if the page never appeared.
        /// Xamarin.Forms skips the call in that case.
        /// </summary>
        public void SendDisappearing()
        {
            OnDisappearing();
            Disappearing?.Invoke(this, EventArgs.Empty);
        }

        public bool SendBackButtonPressed() => OnBackButtonPressed();

        public void ForceLayout() => ForceLayoutCore();

        internal override void ForceLayoutCore()
        {
            if (Width < 0 || Height < 0) return;
            LayoutChildren(Padding.Left, Padding.Top, Math.Max(0, Width - Padding.HorizontalThickness), Math.Max(0, Height - Padding.VerticalThickness));
            LayoutChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            ForceLayoutCore();
        }

        protected virtual void LayoutChildren(double x, double y, double width, double height)
        {
            foreach (Element e in LogicalChildren)
                if (e is View v) Xamarin.Forms.Layout.LayoutChildIntoBoundingRegion(v, new Rectangle(x, y, width, height));
        }
    }

    public class TemplatedPage : Page { }

    public class ContentPage : TemplatedPage
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentPage), null, propertyChanged: OnContentChanged);

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

        static void OnContentChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ContentPage p = (ContentPage)bindable;
            if (oldValue is View o) p.RemoveLogicalChild(o);
            if (newValue is View n) p.AddLogicalChild(n);
            p.ForceLayout();
        }
    }

    public class Application : Element, IResourcesProvider
    {
        static Application s_Current;
        ResourceDictionary m_Resources;
        Page m_MainPage;
        readonly Dictionary<string, object> m_Properties = new Dictionary<string, object>();

        public Application()
        {
            Current = this;
        }

        public static Application Current
        {
            get => s_Current;
            set => s_Current = value;
        }

        public ResourceDictionary Resources
        {
            get => m_Resources ?? (m_Resources = new ResourceDictionary());
            set
            {
                if (m_Resources == value) return;
                OnPropertyChanging();
                m_Resources = value;
                OnPropertyChanged();
                if (m_MainPage != null) m_MainPage.ApplyDynamicResourcesDeep();
            }
        }

        bool IResourcesProvider.IsResourcesCreated => m_Resources != null;

        public Page MainPage
        {
            get => m_MainPage;
            set
            {
                if (m_MainPage == value) return;
                OnPropertyChanging();
                if (m_MainPage != null) RemoveLogicalChild(m_MainPage);
                m_MainPage = value;
                if (m_MainPage != null) AddLogicalChild(m_MainPage);
                OnPropertyChanged();
            }
        }

        public IDictionary<string, object> Properties => m_Properties;

        /// <summary>
        /// Nothing is written in this stub, so Properties start empty on each run. Xamarin.Forms
        /// saves them to the platform's storage.
        /// </summary>
        public Task SavePropertiesAsync() => Task.CompletedTask;

        protected virtual void OnStart() { }
        protected virtual void OnSleep() { }
        protected virtual void OnResume() { }

        /// <summary>The platform calls these on start / going to background / coming back.</summary>
        public void SendStart() => OnStart();
        public void SendSleep() => OnSleep();
        public void SendResume() => OnResume();
    }

    public static class Device
    {
        public const string iOS = "iOS";
        public const string Android = "Android";
        public const string UWP = "UWP";
        public const string macOS = "macOS";
        public const string GTK = "GTK";
        public const string Tizen = "Tizen";
        public const string WPF = "WPF";

        /// <summary>Phone or tablet; the platform (or a test) sets it.</summary>
        public static TargetIdiom Idiom { get; set; } = TargetIdiom.Phone;

        /// <summary>
        /// Android unless something sets it. Xamarin.Forms reports the platform that is actually
        /// running.
        /// </summary>
        public static string RuntimePlatform { get; set; } = Android;

        /// <summary>Runs an action on the main thread; a Launcher replaces it with its UI loop. Default: run at once.</summary>
        public static Action<Action> MainThreadDispatcher { get; set; }

        /// <summary>True when the caller is not on the main thread (a Launcher sets it together with the dispatcher).</summary>
        public static Func<bool> IsInvokeRequiredHook { get; set; }

        /// <summary>Opens a URI on the device; a Launcher sets it. Default: nothing.</summary>
        public static Action<Uri> OpenUriHandler { get; set; }

        public static bool IsInvokeRequired => IsInvokeRequiredHook?.Invoke() ?? false;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (action == null) return;
            Action<Action> dispatcher = MainThreadDispatcher;
            if (dispatcher != null) dispatcher(action);
            else action();
        }

        public static Task InvokeOnMainThreadAsync(Action action) =>
            InvokeOnMainThreadAsync(() => { action(); return true; });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
        {
            TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();
            BeginInvokeOnMainThread(() =>
            {
                try { tcs.SetResult(func()); }
                catch (Exception ex) { tcs.SetException(ex); }
            });
            return tcs.Task;
        }

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) =>
            InvokeOnMainThreadAsync(async () => { await funcTask().ConfigureAwait(false); return true; });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask)
        {
            TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();
            BeginInvokeOnMainThread(async () =>
            {
                try { tcs.SetResult(await funcTask().ConfigureAwait(false)); }
                catch (Exception ex) { tcs.SetException(ex); }
            });
            return tcs.Task;
        }

        public static void OpenUri(Uri uri) => OpenUriHandler?.Invoke(uri);

        /// <summary>Font size in points for a named size (Android's scale).</summary>
        public static double GetNamedSize(NamedSize size, Type targetElementType) => GetNamedSize(size, targetElementType, false);

        /// <summary>
        /// This stub ignores targetElementType and useOldSizes and returns one fixed table. In
        /// Xamarin.Forms the platform picks the size.
        /// </summary>
        public static double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 14;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                default:
                    return 14;
            }
        }

        public static double GetNamedSize(NamedSize size, Element targetElement) => GetNamedSize(size, targetElement?.GetType());
    }
}
