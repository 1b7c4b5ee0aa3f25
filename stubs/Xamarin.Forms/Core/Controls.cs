// Stand-in for Xamarin.Forms (Core): the controls the app uses - Label, Entry/SearchBar (InputView), Button, Image and
// image sources, Slider, Picker, ProgressBar, WebView, gesture recognizers, Keyboard, FormattedString/Span, Clipboard.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Xamarin.Forms
{
    #region Text
    public class Span : BindableObject
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Span), "");
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Span), Color.Default);
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(Span), -1d);
        public static readonly BindableProperty FontFamilyProperty = BindableProperty.Create(nameof(FontFamily), typeof(string), typeof(Span), null);
        public static readonly BindableProperty FontAttributesProperty = BindableProperty.Create(nameof(FontAttributes), typeof(FontAttributes), typeof(Span), FontAttributes.None);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public string FontFamily { get => (string)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
        public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
    }

    public class FormattedString : Element
    {
        readonly ObservableCollection<Span> m_Spans = new ObservableCollection<Span>();

        public IList<Span> Spans => m_Spans;

        /// <summary>The spans' texts joined together.</summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Span s in m_Spans) sb.Append(s.Text);
            return sb.ToString();
        }

        public static implicit operator FormattedString(string text)
        {
            FormattedString fs = new FormattedString();
            fs.Spans.Add(new Span { Text = text });
            return fs;
        }

        public static explicit operator string(FormattedString formatted) => formatted?.ToString();
    }

    public class Label : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Label), null, propertyChanged: OnTextChanged);
        public static readonly BindableProperty FormattedTextProperty = BindableProperty.Create(nameof(FormattedText), typeof(FormattedString), typeof(Label), null, propertyChanged: OnTextChanged);
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Label), Color.Default);
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(Label), 14d, propertyChanged: OnTextChanged);
        public static readonly BindableProperty FontFamilyProperty = BindableProperty.Create(nameof(FontFamily), typeof(string), typeof(Label), null);
        public static readonly BindableProperty FontAttributesProperty = BindableProperty.Create(nameof(FontAttributes), typeof(FontAttributes), typeof(Label), FontAttributes.None);
        public static readonly BindableProperty LineBreakModeProperty = BindableProperty.Create(nameof(LineBreakMode), typeof(LineBreakMode), typeof(Label), LineBreakMode.WordWrap, propertyChanged: OnTextChanged);
        public static readonly BindableProperty HorizontalTextAlignmentProperty = BindableProperty.Create(nameof(HorizontalTextAlignment), typeof(TextAlignment), typeof(Label), TextAlignment.Start);
        public static readonly BindableProperty VerticalTextAlignmentProperty = BindableProperty.Create(nameof(VerticalTextAlignment), typeof(TextAlignment), typeof(Label), TextAlignment.Start);
        public static readonly BindableProperty MaxLinesProperty = BindableProperty.Create(nameof(MaxLines), typeof(int), typeof(Label), -1, propertyChanged: OnTextChanged);
        public static readonly BindableProperty LineHeightProperty = BindableProperty.Create(nameof(LineHeight), typeof(double), typeof(Label), -1d);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public FormattedString FormattedText { get => (FormattedString)GetValue(FormattedTextProperty); set => SetValue(FormattedTextProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public string FontFamily { get => (string)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
        public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
        public LineBreakMode LineBreakMode { get => (LineBreakMode)GetValue(LineBreakModeProperty); set => SetValue(LineBreakModeProperty, value); }
        public TextAlignment HorizontalTextAlignment { get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
        public TextAlignment VerticalTextAlignment { get => (TextAlignment)GetValue(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }
        public int MaxLines { get => (int)GetValue(MaxLinesProperty); set => SetValue(MaxLinesProperty, value); }
        public double LineHeight { get => (double)GetValue(LineHeightProperty); set => SetValue(LineHeightProperty, value); }

        /// <summary>The text shown: FormattedText if set, else Text.</summary>
        internal string DisplayText => FormattedText != null ? FormattedText.ToString() : Text;

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint) =>
            TextMeasure.Measure(DisplayText, FontSize, LineBreakMode, MaxLines, widthConstraint, heightConstraint);

        static void OnTextChanged(BindableObject bindable, object oldValue, object newValue) =>
            ((VisualElement)bindable).InvalidateMeasureInternal();
    }

    /// <summary>A plain estimate of text size (no fonts here): average glyph width 0.5 em, line height 1.2 em.</summary>
    internal static class TextMeasure
    {
        public static SizeRequest Measure(string text, double fontSize, LineBreakMode mode, int maxLines, double widthConstraint, double heightConstraint)
        {
            if (string.IsNullOrEmpty(text)) return new SizeRequest(new Size(0, 0));
            if (fontSize <= 0) fontSize = 14;
            double charW = fontSize * 0.5, lineH = fontSize * 1.2;
            string[] paragraphs = text.Replace("\r\n", "\n").Split('\n');
            double maxW = 0;
            int lines = 0;
            bool bWrap = mode == LineBreakMode.WordWrap || mode == LineBreakMode.CharacterWrap;
            foreach (string p in paragraphs)
            {
                double w = p.Length * charW;
                if (bWrap && !double.IsInfinity(widthConstraint) && widthConstraint > 0 && w > widthConstraint)
                {
                    int n = (int)Math.Ceiling(w / widthConstraint);
                    lines += n;
                    maxW = Math.Max(maxW, widthConstraint);
                }
                else
                {
                    lines++;
                    maxW = Math.Max(maxW, (!double.IsInfinity(widthConstraint) && widthConstraint > 0) ? Math.Min(w, widthConstraint) : w);
                }
            }
            if (maxLines > 0) lines = Math.Min(lines, maxLines);
            return new SizeRequest(new Size(Math.Ceiling(maxW), Math.Ceiling(lines * lineH)), new Size(0, Math.Ceiling(lineH)));
        }
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string oldTextValue, string newTextValue)
        {
            OldTextValue = oldTextValue;
            NewTextValue = newTextValue;
        }
        public string OldTextValue { get; }
        public string NewTextValue { get; }
    }

    [TypeConverter(typeof(KeyboardTypeConverter))]
    public class Keyboard
    {
        internal Keyboard(KeyboardFlags flags = KeyboardFlags.None) { Flags = flags; }
        internal KeyboardFlags Flags { get; }

        /// <summary>
        /// All five keyboards here carry no flags and differ only by reference, while in
        /// Xamarin.Forms Email, Numeric, Text and the rest are distinct keyboard kinds that
        /// renderers tell apart; Xamarin.Forms also has Chat, Telephone and Url, which are absent
        /// here, so KeyboardTypeConverter throws for those names.
        /// </summary>
        public static Keyboard Default { get; } = new Keyboard();
        public static Keyboard Text { get; } = new Keyboard();
        public static Keyboard Email { get; } = new Keyboard();
        public static Keyboard Numeric { get; } = new Keyboard();
        public static Keyboard Plain { get; } = new Keyboard();
        public static Keyboard Create(KeyboardFlags flags) => new Keyboard(flags);
    }

    public class KeyboardTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            string s = value?.Trim();
            if (s != null && s.StartsWith("Keyboard.", StringComparison.Ordinal)) s = s.Substring(9);
            System.Reflection.PropertyInfo pi = typeof(Keyboard).GetProperty(s ?? "", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (pi != null) return pi.GetValue(null);
            throw new FormatException($"Cannot convert \"{value}\" into Keyboard");
        }
    }

    public class InputView : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(InputView), null, BindingMode.TwoWay, propertyChanged: OnTextChanged);
        public static readonly BindableProperty PlaceholderProperty = BindableProperty.Create(nameof(Placeholder), typeof(string), typeof(InputView), null);
        public static readonly BindableProperty PlaceholderColorProperty = BindableProperty.Create(nameof(PlaceholderColor), typeof(Color), typeof(InputView), Color.Default);
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(InputView), Color.Default);
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(InputView), 14d);
        public static readonly BindableProperty FontFamilyProperty = BindableProperty.Create(nameof(FontFamily), typeof(string), typeof(InputView), null);
        public static readonly BindableProperty FontAttributesProperty = BindableProperty.Create(nameof(FontAttributes), typeof(FontAttributes), typeof(InputView), FontAttributes.None);
        public static readonly BindableProperty KeyboardProperty = BindableProperty.Create(nameof(Keyboard), typeof(Keyboard), typeof(InputView), Keyboard.Default);
        public static readonly BindableProperty IsSpellCheckEnabledProperty = BindableProperty.Create(nameof(IsSpellCheckEnabled), typeof(bool), typeof(InputView), true);
        public static readonly BindableProperty MaxLengthProperty = BindableProperty.Create(nameof(MaxLength), typeof(int), typeof(InputView), int.MaxValue);
        public static readonly BindableProperty IsReadOnlyProperty = BindableProperty.Create(nameof(IsReadOnly), typeof(bool), typeof(InputView), false);
        public static readonly BindableProperty HorizontalTextAlignmentProperty = BindableProperty.Create(nameof(HorizontalTextAlignment), typeof(TextAlignment), typeof(InputView), TextAlignment.Start);
        public static readonly BindableProperty VerticalTextAlignmentProperty = BindableProperty.Create(nameof(VerticalTextAlignment), typeof(TextAlignment), typeof(InputView), TextAlignment.Center);

        internal InputView() { }

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public string Placeholder { get => (string)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }
        public Color PlaceholderColor { get => (Color)GetValue(PlaceholderColorProperty); set => SetValue(PlaceholderColorProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public string FontFamily { get => (string)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
        public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
        public Keyboard Keyboard { get => (Keyboard)GetValue(KeyboardProperty); set => SetValue(KeyboardProperty, value); }
        public bool IsSpellCheckEnabled { get => (bool)GetValue(IsSpellCheckEnabledProperty); set => SetValue(IsSpellCheckEnabledProperty, value); }
        public int MaxLength { get => (int)GetValue(MaxLengthProperty); set => SetValue(MaxLengthProperty, value); }
        public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
        public TextAlignment HorizontalTextAlignment { get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
        public TextAlignment VerticalTextAlignment { get => (TextAlignment)GetValue(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        static void OnTextChanged(BindableObject bindable, object oldValue, object newValue)
        {
            InputView iv = (InputView)bindable;
            iv.TextChanged?.Invoke(iv, new TextChangedEventArgs((string)oldValue, (string)newValue));
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            SizeRequest r = TextMeasure.Measure(string.IsNullOrEmpty(Text) ? (Placeholder ?? " ") : Text, FontSize, LineBreakMode.NoWrap, 1, widthConstraint, heightConstraint);
            return new SizeRequest(new Size(r.Request.Width, r.Request.Height + 16));
        }
    }

    public class Entry : InputView
    {
        public static readonly BindableProperty IsPasswordProperty = BindableProperty.Create(nameof(IsPassword), typeof(bool), typeof(Entry), false);
        public static readonly BindableProperty IsTextPredictionEnabledProperty = BindableProperty.Create(nameof(IsTextPredictionEnabled), typeof(bool), typeof(Entry), true);
        public static readonly BindableProperty ReturnTypeProperty = BindableProperty.Create(nameof(ReturnType), typeof(ReturnType), typeof(Entry), ReturnType.Default);

        public bool IsPassword { get => (bool)GetValue(IsPasswordProperty); set => SetValue(IsPasswordProperty, value); }
        public bool IsTextPredictionEnabled { get => (bool)GetValue(IsTextPredictionEnabledProperty); set => SetValue(IsTextPredictionEnabledProperty, value); }
        public ReturnType ReturnType { get => (ReturnType)GetValue(ReturnTypeProperty); set => SetValue(ReturnTypeProperty, value); }

        public event EventHandler Completed;

        /// <summary>The platform calls this when the user finishes input (Enter).</summary>
        public void SendCompleted() => Completed?.Invoke(this, EventArgs.Empty);
    }

    public enum ReturnType { Default, Done, Go, Next, Search, Send }

    public class SearchBar : InputView
    {
        public static readonly BindableProperty CancelButtonColorProperty = BindableProperty.Create(nameof(CancelButtonColor), typeof(Color), typeof(SearchBar), Color.Default);
        public static readonly BindableProperty SearchCommandProperty = BindableProperty.Create(nameof(SearchCommand), typeof(ICommand), typeof(SearchBar), null);

        public Color CancelButtonColor { get => (Color)GetValue(CancelButtonColorProperty); set => SetValue(CancelButtonColorProperty, value); }
        public ICommand SearchCommand { get => (ICommand)GetValue(SearchCommandProperty); set => SetValue(SearchCommandProperty, value); }

        public event EventHandler SearchButtonPressed;

        /// <summary>The platform calls this when the user presses the search key.</summary>
        public void OnSearchButtonPressed()
        {
            // The command runs with Text as its argument and without a CanExecute check;
            // Xamarin.Forms first checks CanExecute(SearchCommandParameter), returns if that is
            // false, and otherwise executes with SearchCommandParameter.
            SearchCommand?.Execute(Text);
            SearchButtonPressed?.Invoke(this, EventArgs.Empty);
        }
    }
    #endregion

    public class Button : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Button), null);
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Button), Color.Default);
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(Button), 14d);
        public static readonly BindableProperty FontFamilyProperty = BindableProperty.Create(nameof(FontFamily), typeof(string), typeof(Button), null);
        public static readonly BindableProperty FontAttributesProperty = BindableProperty.Create(nameof(FontAttributes), typeof(FontAttributes), typeof(Button), FontAttributes.None);
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(Button), Color.Default);
        public static readonly BindableProperty BorderWidthProperty = BindableProperty.Create(nameof(BorderWidth), typeof(double), typeof(Button), -1d);
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(int), typeof(Button), -1);
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(Button), null);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(Button), null);
        public static readonly BindableProperty ImageSourceProperty = BindableProperty.Create(nameof(ImageSource), typeof(ImageSource), typeof(Button), null);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public string FontFamily { get => (string)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
        public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
        public Color BorderColor { get => (Color)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
        public double BorderWidth { get => (double)GetValue(BorderWidthProperty); set => SetValue(BorderWidthProperty, value); }
        public int CornerRadius { get => (int)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        public ImageSource ImageSource { get => (ImageSource)GetValue(ImageSourceProperty); set => SetValue(ImageSourceProperty, value); }

        public event EventHandler Clicked;
        public event EventHandler Pressed;
        public event EventHandler Released;

        /// <summary>The platform calls this for a tap: Pressed, Released, Clicked (+ Command).</summary>
        public void SendClicked()
        {
            // One call raises Pressed and Released as well as Clicked; in Xamarin.Forms, Pressed
            // and Released come from separate SendPressed and SendReleased calls, and SendClicked
            // does not raise them.
            if (!IsEnabled) return;
            Pressed?.Invoke(this, EventArgs.Empty);
            Released?.Invoke(this, EventArgs.Empty);
            if (Command != null && Command.CanExecute(CommandParameter)) Command.Execute(CommandParameter);
            Clicked?.Invoke(this, EventArgs.Empty);
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            SizeRequest r = TextMeasure.Measure(Text ?? "", FontSize, LineBreakMode.NoWrap, 1, widthConstraint, heightConstraint);
            return new SizeRequest(new Size(r.Request.Width + 32, Math.Max(40, r.Request.Height + 16)));
        }
    }

    #region Images
    public abstract class ImageSource : Element
    {
        public static ImageSource FromFile(string file) => new FileImageSource { File = file };
        public static ImageSource FromStream(Func<Stream> stream) => new StreamImageSource { Stream = token => Task.Run(stream, token) };
        public static ImageSource FromUri(Uri uri) => new UriImageSource { Uri = uri };
        public static implicit operator ImageSource(string source) =>
            Uri.TryCreate(source, UriKind.Absolute, out Uri uri) && uri.Scheme != "file" ? FromUri(uri) : FromFile(source);
        public virtual bool IsEmpty => false;
    }

    public sealed class FileImageSource : ImageSource
    {
        public static readonly BindableProperty FileProperty = BindableProperty.Create(nameof(File), typeof(string), typeof(FileImageSource), null);
        public string File { get => (string)GetValue(FileProperty); set => SetValue(FileProperty, value); }
        public override bool IsEmpty => string.IsNullOrEmpty(File);
        public override string ToString() => "File: " + File;
    }

    public class StreamImageSource : ImageSource
    {
        public static readonly BindableProperty StreamProperty = BindableProperty.Create(nameof(Stream), typeof(Func<CancellationToken, Task<Stream>>), typeof(StreamImageSource), null);
        public virtual Func<CancellationToken, Task<Stream>> Stream { get => (Func<CancellationToken, Task<Stream>>)GetValue(StreamProperty); set => SetValue(StreamProperty, value); }
        public override bool IsEmpty => Stream == null;
    }

    public sealed class UriImageSource : ImageSource
    {
        public static readonly BindableProperty UriProperty = BindableProperty.Create(nameof(Uri), typeof(Uri), typeof(UriImageSource), null);
        public Uri Uri { get => (Uri)GetValue(UriProperty); set => SetValue(UriProperty, value); }
        public TimeSpan CacheValidity { get; set; } = TimeSpan.FromDays(1);
        public bool CachingEnabled { get; set; } = true;
        public override bool IsEmpty => Uri == null;
        public override string ToString() => "Uri: " + Uri;
    }

    public class Image : View
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(Image), null, propertyChanged: OnSourceChanged);
        public static readonly BindableProperty AspectProperty = BindableProperty.Create(nameof(Aspect), typeof(Aspect), typeof(Image), Aspect.AspectFit);
        public static readonly BindableProperty IsOpaqueProperty = BindableProperty.Create(nameof(IsOpaque), typeof(bool), typeof(Image), false);
        public static readonly BindableProperty IsLoadingProperty = BindableProperty.Create(nameof(IsLoading), typeof(bool), typeof(Image), false);

        public ImageSource Source { get => (ImageSource)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
        public Aspect Aspect { get => (Aspect)GetValue(AspectProperty); set => SetValue(AspectProperty, value); }
        public bool IsOpaque { get => (bool)GetValue(IsOpaqueProperty); set => SetValue(IsOpaqueProperty, value); }
        /// <summary>
        /// Nothing in this stub ever sets IsLoadingProperty, so IsLoading stays false; in
        /// Xamarin.Forms the platform renderer sets it while an image loads.
        /// </summary>
        public bool IsLoading => (bool)GetValue(IsLoadingProperty);

        static void OnSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            Image img = (Image)bindable;
            if (oldValue is Element o) img.RemoveLogicalChild(o);
            if (newValue is Element n) img.AddLogicalChild(n);
            img.InvalidateMeasureInternal();
        }
    }
    #endregion

    #region Slider, Picker, ProgressBar
    public class ValueChangedEventArgs : EventArgs
    {
        public ValueChangedEventArgs(double oldValue, double newValue) { OldValue = oldValue; NewValue = newValue; }
        public double OldValue { get; }
        public double NewValue { get; }
    }

    public class Slider : View
    {
        public static readonly BindableProperty MinimumProperty = BindableProperty.Create(nameof(Minimum), typeof(double), typeof(Slider), 0d,
            coerceValue: (b, v) => { Slider s = (Slider)b; s.Value = Math.Max((double)v, s.Value); return v; });
        public static readonly BindableProperty MaximumProperty = BindableProperty.Create(nameof(Maximum), typeof(double), typeof(Slider), 1d,
            coerceValue: (b, v) => { Slider s = (Slider)b; s.Value = Math.Min((double)v, s.Value); return v; });
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(double), typeof(Slider), 0d, BindingMode.TwoWay,
            coerceValue: (b, v) => { Slider s = (Slider)b; return Math.Min(s.Maximum, Math.Max(s.Minimum, (double)v)); },
            propertyChanged: (b, o, n) => ((Slider)b).ValueChanged?.Invoke(b, new ValueChangedEventArgs((double)o, (double)n)));
        public static readonly BindableProperty MinimumTrackColorProperty = BindableProperty.Create(nameof(MinimumTrackColor), typeof(Color), typeof(Slider), Color.Default);
        public static readonly BindableProperty MaximumTrackColorProperty = BindableProperty.Create(nameof(MaximumTrackColor), typeof(Color), typeof(Slider), Color.Default);
        public static readonly BindableProperty ThumbColorProperty = BindableProperty.Create(nameof(ThumbColor), typeof(Color), typeof(Slider), Color.Default);

        public Slider() { }
        /// <summary>
        /// Maximum is set before Minimum without checking that min is below max; Xamarin.Forms
        /// throws ArgumentOutOfRangeException when min is not below max.
        /// </summary>
        public Slider(double min, double max, double val) { Maximum = max; Minimum = min; Value = val; }

        public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
        public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public Color MinimumTrackColor { get => (Color)GetValue(MinimumTrackColorProperty); set => SetValue(MinimumTrackColorProperty, value); }
        public Color MaximumTrackColor { get => (Color)GetValue(MaximumTrackColorProperty); set => SetValue(MaximumTrackColorProperty, value); }
        public Color ThumbColor { get => (Color)GetValue(ThumbColorProperty); set => SetValue(ThumbColorProperty, value); }

        public event EventHandler<ValueChangedEventArgs> ValueChanged;
        public event EventHandler DragStarted;
        public event EventHandler DragCompleted;

        /// <summary>The platform calls these around a user drag.</summary>
        public void SendDragStarted() => DragStarted?.Invoke(this, EventArgs.Empty);
        public void SendDragCompleted() => DragCompleted?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// A fixed 40 by 40 size is returned whatever the constraints; in Xamarin.Forms the size
        /// comes from the platform slider's native measure.
        /// </summary>
        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint) => new SizeRequest(new Size(40, 40));
    }

    public class Picker : View
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Picker), null);
        public static readonly BindableProperty TitleColorProperty = BindableProperty.Create(nameof(TitleColor), typeof(Color), typeof(Picker), Color.Default);
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Picker), Color.Default);
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(Picker), 14d);
        public static readonly BindableProperty FontFamilyProperty = BindableProperty.Create(nameof(FontFamily), typeof(string), typeof(Picker), null);
        public static readonly BindableProperty FontAttributesProperty = BindableProperty.Create(nameof(FontAttributes), typeof(FontAttributes), typeof(Picker), FontAttributes.None);
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IList), typeof(Picker), null, propertyChanged: OnItemsSourceChanged);
        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(Picker), -1, BindingMode.TwoWay,
            coerceValue: (b, v) => { Picker p = (Picker)b; int n = p.Items.Count; return n == 0 ? -1 : Math.Min(Math.Max(-1, (int)v), n - 1); },
            propertyChanged: OnSelectedIndexChanged);
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(Picker), null, BindingMode.TwoWay,
            propertyChanged: OnSelectedItemChanged);

        readonly ObservableCollection<string> m_Items = new ObservableCollection<string>();

        public Picker()
        {
            m_Items.CollectionChanged += (s, e) => { if (ItemsSource == null) SelectedIndex = SelectedIndex; };
        }

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public Color TitleColor { get => (Color)GetValue(TitleColorProperty); set => SetValue(TitleColorProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public string FontFamily { get => (string)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
        public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
        public IList ItemsSource { get => (IList)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        /// <summary>
        /// Items stays writable even while ItemsSource is set, and OnItemsSourceChanged rebuilds it
        /// from scratch; Xamarin.Forms locks Items while ItemsSource is set and throws
        /// InvalidOperationException on changes.
        /// </summary>
        public IList<string> Items => m_Items;
        /// <summary>
        /// ItemDisplayBinding is stored but never read: items from ItemsSource are shown through
        /// ToString, whereas Xamarin.Forms uses ItemDisplayBinding, when it is set, to get each
        /// item's text.
        /// </summary>
        public BindingBase ItemDisplayBinding { get; set; }

        public event EventHandler SelectedIndexChanged;

        static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            Picker p = (Picker)bindable;
            p.m_Items.Clear();
            if (newValue is IList list)
                foreach (object o in list) p.m_Items.Add(o?.ToString() ?? "");
            p.SelectedIndex = p.SelectedIndex;
        }

        static void OnSelectedIndexChanged(BindableObject bindable, object oldValue, object newValue)
        {
            Picker p = (Picker)bindable;
            int i = (int)newValue;
            object item = null;
            if (i >= 0)
                item = p.ItemsSource != null ? (i < p.ItemsSource.Count ? p.ItemsSource[i] : null) : (i < p.m_Items.Count ? p.m_Items[i] : null);
            p.SetValueCore(SelectedItemProperty, item, true);
            p.SelectedIndexChanged?.Invoke(p, EventArgs.Empty);
        }

        static void OnSelectedItemChanged(BindableObject bindable, object oldValue, object newValue)
        {
            Picker p = (Picker)bindable;
            int i = p.ItemsSource != null ? p.ItemsSource.IndexOf(newValue) : p.m_Items.IndexOf(newValue as string);
            p.SetValueCore(SelectedIndexProperty, i, true);
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint) =>
            TextMeasure.Measure(SelectedItem?.ToString() ?? Title ?? " ", FontSize, LineBreakMode.NoWrap, 1, widthConstraint, heightConstraint);
    }

    public class ProgressBar : View
    {
        public static readonly BindableProperty ProgressProperty = BindableProperty.Create(nameof(Progress), typeof(double), typeof(ProgressBar), 0d,
            coerceValue: (b, v) => Math.Min(1, Math.Max(0, (double)v)));
        public static readonly BindableProperty ProgressColorProperty = BindableProperty.Create(nameof(ProgressColor), typeof(Color), typeof(ProgressBar), Color.Default);

        public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
        public Color ProgressColor { get => (Color)GetValue(ProgressColorProperty); set => SetValue(ProgressColorProperty, value); }

        /// <summary>
        /// Progress is set at once and the task completes immediately, with length and easing
        /// ignored; Xamarin.Forms animates Progress to the value over length milliseconds using the
        /// easing.
        /// </summary>
        public Task<bool> ProgressTo(double value, uint length, Easing easing)
        {
            Progress = value;
            return Task.FromResult(true);
        }
    }
    #endregion

    #region WebView
    public abstract class WebViewSource : BindableObject { }

    public class HtmlWebViewSource : WebViewSource
    {
        public static readonly BindableProperty HtmlProperty = BindableProperty.Create(nameof(Html), typeof(string), typeof(HtmlWebViewSource), null);
        public static readonly BindableProperty BaseUrlProperty = BindableProperty.Create(nameof(BaseUrl), typeof(string), typeof(HtmlWebViewSource), null);
        public string Html { get => (string)GetValue(HtmlProperty); set => SetValue(HtmlProperty, value); }
        public string BaseUrl { get => (string)GetValue(BaseUrlProperty); set => SetValue(BaseUrlProperty, value); }
    }

    public class UrlWebViewSource : WebViewSource
    {
        public static readonly BindableProperty UrlProperty = BindableProperty.Create(nameof(Url), typeof(string), typeof(UrlWebViewSource), null);
        public string Url { get => (string)GetValue(UrlProperty); set => SetValue(UrlProperty, value); }
    }

    public enum WebNavigationEvent { Back = 1, Forward = 2, NewPage = 3, Refresh = 4 }
    public enum WebNavigationResult { Success = 1, Cancel = 2, Timeout = 3, Failure = 4 }

    public class WebNavigationEventArgs : EventArgs
    {
        protected WebNavigationEventArgs(WebNavigationEvent navigationEvent, WebViewSource source, string url)
        {
            NavigationEvent = navigationEvent;
            Source = source;
            Url = url;
        }
        public WebNavigationEvent NavigationEvent { get; }
        public WebViewSource Source { get; }
        public string Url { get; }
    }

    public class WebNavigatingEventArgs : WebNavigationEventArgs
    {
        public WebNavigatingEventArgs(WebNavigationEvent navigationEvent, WebViewSource source, string url) : base(navigationEvent, source, url) { }
        public bool Cancel { get; set; }
    }

    public class WebNavigatedEventArgs : WebNavigationEventArgs
    {
        public WebNavigatedEventArgs(WebNavigationEvent navigationEvent, WebViewSource source, string url, WebNavigationResult result)
            : base(navigationEvent, source, url) { Result = result; }
        public WebNavigationResult Result { get; }
    }

    public class WebView : View
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(WebViewSource), typeof(WebView), null);

        public WebView() { }

        public WebViewSource Source { get => (WebViewSource)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
        public bool CanGoBack { get; private set; }
        public bool CanGoForward { get; private set; }

        public event EventHandler<WebNavigatingEventArgs> Navigating;
        public event EventHandler<WebNavigatedEventArgs> Navigated;

        /// <summary>The platform calls this before following a link; returns true when the app cancelled it.</summary>
        public bool SendNavigating(WebNavigatingEventArgs args)
        {
            Navigating?.Invoke(this, args);
            return args.Cancel;
        }

        public void SendNavigated(WebNavigatedEventArgs args) => Navigated?.Invoke(this, args);

        /// <summary>
        /// Here scripts return null, and Eval, GoBack, GoForward and Reload do nothing, so
        /// CanGoBack and CanGoForward stay false; Xamarin.Forms hands these calls to the platform
        /// web view, which evaluates scripts and navigates.
        /// </summary>
        public Task<string> EvaluateJavaScriptAsync(string script) => Task.FromResult<string>(null);
        public void Eval(string script) { }
        public void GoBack() { }
        public void GoForward() { }
        public void Reload() { }
    }
    #endregion

    #region Gestures
    public class GestureRecognizer : Element, IGestureRecognizer { }

    public sealed class TapGestureRecognizer : GestureRecognizer
    {
        public static readonly BindableProperty NumberOfTapsRequiredProperty = BindableProperty.Create(nameof(NumberOfTapsRequired), typeof(int), typeof(TapGestureRecognizer), 1);
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(TapGestureRecognizer), null);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(TapGestureRecognizer), null);

        public int NumberOfTapsRequired { get => (int)GetValue(NumberOfTapsRequiredProperty); set => SetValue(NumberOfTapsRequiredProperty, value); }
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }

        public event EventHandler Tapped;

        /// <summary>The platform calls this for a tap on the view that holds the recognizer.</summary>
        public void SendTapped(View sender)
        {
            if (Command != null && Command.CanExecute(CommandParameter)) Command.Execute(CommandParameter);
            Tapped?.Invoke(sender, new TappedEventArgs(CommandParameter));
        }
    }

    public class TappedEventArgs : EventArgs
    {
        public TappedEventArgs(object parameter) { Parameter = parameter; }
        public object Parameter { get; }
    }

    public class PanUpdatedEventArgs : EventArgs
    {
        public PanUpdatedEventArgs(GestureStatus type, int gestureId, double totalx, double totaly)
        {
            StatusType = type;
            GestureId = gestureId;
            TotalX = totalx;
            TotalY = totaly;
        }
        public PanUpdatedEventArgs(GestureStatus type, int gestureId) : this(type, gestureId, 0, 0) { }
        public GestureStatus StatusType { get; }
        public int GestureId { get; }
        public double TotalX { get; }
        public double TotalY { get; }
    }

    public class PanGestureRecognizer : GestureRecognizer
    {
        public int TouchPoints { get; set; } = 1;
        public event EventHandler<PanUpdatedEventArgs> PanUpdated;
        public void SendPan(View sender, PanUpdatedEventArgs args) => PanUpdated?.Invoke(sender, args);
    }

    public class PinchGestureUpdatedEventArgs : EventArgs
    {
        public PinchGestureUpdatedEventArgs(GestureStatus status, double scale, Point origin)
        {
            Status = status;
            Scale = scale;
            ScaleOrigin = origin;
        }
        public PinchGestureUpdatedEventArgs(GestureStatus status) : this(status, 1, new Point()) { }
        public GestureStatus Status { get; }
        public double Scale { get; } = 1;
        public Point ScaleOrigin { get; }
    }

    public sealed class PinchGestureRecognizer : GestureRecognizer
    {
        public event EventHandler<PinchGestureUpdatedEventArgs> PinchUpdated;
        public void SendPinch(View sender, PinchGestureUpdatedEventArgs args) => PinchUpdated?.Invoke(sender, args);
    }
    #endregion

    /// <summary>Not part of real Xamarin.Forms (it lives in Essentials); one file aliases it, without calling members.</summary>
    public static class Clipboard
    {
    }
}
