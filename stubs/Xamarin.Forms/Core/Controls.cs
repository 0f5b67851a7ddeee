// Stand-in for Xamarin.Forms: views (Label, Button, Entry, Editor, Switch, CheckBox, Slider, Stepper, pickers, Image, WebView, BoxView ...) with the Send* methods the device uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Xamarin.Forms
{
    internal static class Cmd
    {
        public static void Run(ICommand c, object p) { if (c != null && c.CanExecute(p)) c.Execute(p); }
    }

    [ContentProperty("Text")]
    public class Label : View
    {
        public static readonly BindableProperty TextProperty = BP.Make<Label, string>(nameof(Text), null, changed: (b, o, n) => { if (n != null) ((Label)b).FormattedText = null; });
        public static readonly BindableProperty FormattedTextProperty = BP.Make<Label, FormattedString>(nameof(FormattedText), null, changed: (b, o, n) =>
        {
            var l = (Label)b; l.RemoveExtra(o as BindableObject); if (n != null) { l.AddExtra((BindableObject)n); l.Text = null; }
        });
        public static readonly BindableProperty TextColorProperty = BP.Make<Label, Color>(nameof(TextColor), Color.Default);
        public static readonly BindableProperty FontSizeProperty = BP.Make<Label, double>(nameof(FontSize), -1d, creator: b => Device.GetNamedSize(NamedSize.Default, typeof(Label)));
        public static readonly BindableProperty FontAttributesProperty = BP.Make<Label, FontAttributes>(nameof(FontAttributes), FontAttributes.None);
        public static readonly BindableProperty FontFamilyProperty = BP.Make<Label, string>(nameof(FontFamily));
        public static readonly BindableProperty HorizontalTextAlignmentProperty = BP.Make<Label, TextAlignment>(nameof(HorizontalTextAlignment), TextAlignment.Start);
        [Obsolete] public static readonly BindableProperty XAlignProperty = HorizontalTextAlignmentProperty;
        public static readonly BindableProperty VerticalTextAlignmentProperty = BP.Make<Label, TextAlignment>(nameof(VerticalTextAlignment), TextAlignment.Start);
        public static readonly BindableProperty LineBreakModeProperty = BP.Make<Label, LineBreakMode>(nameof(LineBreakMode), LineBreakMode.WordWrap);
        public static readonly BindableProperty MaxLinesProperty = BP.Make<Label, int>(nameof(MaxLines), -1);
        public static readonly BindableProperty PaddingProperty = BP.Make<Label, Thickness>(nameof(Padding), default(Thickness));
        public static readonly BindableProperty TextDecorationsProperty = BP.Make<Label, TextDecorations>(nameof(TextDecorations), TextDecorations.None);
        public static readonly BindableProperty TextTypeProperty = BP.Make<Label, TextType>(nameof(TextType), TextType.Text);
        public static readonly BindableProperty TextTransformProperty = BP.Make<Label, TextTransform>(nameof(TextTransform), TextTransform.Default);
        public static readonly BindableProperty LineHeightProperty = BP.Make<Label, double>(nameof(LineHeight), -1d);
        public static readonly BindableProperty CharacterSpacingProperty = BP.Make<Label, double>(nameof(CharacterSpacing), 0d);
        public string Text { get => Get<string>(TextProperty); set => SetValue(TextProperty, value); }
        public FormattedString FormattedText { get => Get<FormattedString>(FormattedTextProperty); set => SetValue(FormattedTextProperty, value); }
        public Color TextColor { get => Get<Color>(TextColorProperty); set => SetValue(TextColorProperty, value); }
        [TypeConverter(typeof(FontSizeConverter))]
        public double FontSize { get => Get<double>(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public FontAttributes FontAttributes { get => Get<FontAttributes>(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
        public string FontFamily { get => Get<string>(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
        public TextAlignment HorizontalTextAlignment { get => Get<TextAlignment>(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
        public TextAlignment VerticalTextAlignment { get => Get<TextAlignment>(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }
        [Obsolete] public TextAlignment XAlign { get => HorizontalTextAlignment; set => HorizontalTextAlignment = value; }
        [Obsolete] public TextAlignment YAlign { get => VerticalTextAlignment; set => VerticalTextAlignment = value; }
        public LineBreakMode LineBreakMode { get => Get<LineBreakMode>(LineBreakModeProperty); set => SetValue(LineBreakModeProperty, value); }
        public int MaxLines { get => Get<int>(MaxLinesProperty); set => SetValue(MaxLinesProperty, value); }
        public Thickness Padding { get => Get<Thickness>(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public TextDecorations TextDecorations { get => Get<TextDecorations>(TextDecorationsProperty); set => SetValue(TextDecorationsProperty, value); }
        public TextType TextType { get => Get<TextType>(TextTypeProperty); set => SetValue(TextTypeProperty, value); }
        public TextTransform TextTransform { get => Get<TextTransform>(TextTransformProperty); set => SetValue(TextTransformProperty, value); }
        public double LineHeight { get => Get<double>(LineHeightProperty); set => SetValue(LineHeightProperty, value); }
        public double CharacterSpacing { get => Get<double>(CharacterSpacingProperty); set => SetValue(CharacterSpacingProperty, value); }
        /// <summary>
        /// In this stub Font is a plain auto-property that is not linked to FontSize, FontFamily or
        /// FontAttributes. In Xamarin.Forms, setting the obsolete Font updates those font
        /// properties.
        /// </summary>
        [Obsolete] public Font Font { get; set; }
    }

    public class GestureElement : Element, IGestureRecognizers
    {
        readonly ObservableCollection<IGestureRecognizer> _gestures = new ObservableCollection<IGestureRecognizer>();
        public GestureElement()
        {
            _gestures.CollectionChanged += (s, e) =>
            {
                foreach (var o in e.OldItems ?? new object[0]) RemoveExtra(o as BindableObject);
                foreach (var n in e.NewItems ?? new object[0]) AddExtra(n as BindableObject);
            };
        }
        public IList<IGestureRecognizer> GestureRecognizers => _gestures;
    }

    [ContentProperty("Text")]
    public class Span : GestureElement
    {
        public static readonly BindableProperty TextProperty = BP.Make<Span, string>(nameof(Text), "");
        public static readonly BindableProperty TextColorProperty = BP.Make<Span, Color>(nameof(TextColor), Color.Default);
        public static readonly BindableProperty BackgroundColorProperty = BP.Make<Span, Color>(nameof(BackgroundColor), Color.Default);
        public static readonly BindableProperty FontSizeProperty = BP.Make<Span, double>(nameof(FontSize), -1d, creator: b => Device.GetNamedSize(NamedSize.Default, typeof(Label)));
        public static readonly BindableProperty FontAttributesProperty = BP.Make<Span, FontAttributes>(nameof(FontAttributes), FontAttributes.None);
        public static readonly BindableProperty FontFamilyProperty = BP.Make<Span, string>(nameof(FontFamily));
        public static readonly BindableProperty TextDecorationsProperty = BP.Make<Span, TextDecorations>(nameof(TextDecorations), TextDecorations.None);
        public static readonly BindableProperty LineHeightProperty = BP.Make<Span, double>(nameof(LineHeight), -1d);
        public static readonly BindableProperty StyleProperty = BP.Make<Span, Style>(nameof(Style), null, changed: (b, o, n) => { ((Style)o)?.UnApply(b); ((Style)n)?.Apply(b); });
        public string Text { get => Get<string>(TextProperty); set => SetValue(TextProperty, value); }
        public Color TextColor { get => Get<Color>(TextColorProperty); set => SetValue(TextColorProperty, value); }
        [Obsolete] public Color ForegroundColor { get => TextColor; set => TextColor = value; }
        public Color BackgroundColor { get => Get<Color>(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
        [TypeConverter(typeof(FontSizeConverter))]
        public double FontSize { get => Get<double>(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public FontAttributes FontAttributes { get => Get<FontAttributes>(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
        public string FontFamily { get => Get<string>(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
        public TextDecorations TextDecorations { get => Get<TextDecorations>(TextDecorationsProperty); set => SetValue(TextDecorationsProperty, value); }
        public double LineHeight { get => Get<double>(LineHeightProperty); set => SetValue(LineHeightProperty, value); }
        public Style Style { get => Get<Style>(StyleProperty); set => SetValue(StyleProperty, value); }
    }

    [ContentProperty("Spans")]
    public class FormattedString : Element
    {
        readonly ObservableCollection<Span> _spans = new ObservableCollection<Span>();
        public FormattedString()
        {
            _spans.CollectionChanged += (s, e) =>
            {
                foreach (Span o in e.OldItems ?? new Span[0]) RemoveExtra(o);
                foreach (Span n in e.NewItems ?? new Span[0]) { AddExtra(n); n.PropertyChanged += (x, y) => OnPropertyChanged(nameof(Spans)); }
                OnPropertyChanged(nameof(Spans));
            };
        }
        public IList<Span> Spans => _spans;
        public static implicit operator FormattedString(string text) => new FormattedString { Spans = { new Span { Text = text } } };
        public static explicit operator string(FormattedString formatted) => formatted?.ToString();
        public override string ToString() => string.Concat(Spans.Select(s => s.Text));
    }

    public class ButtonContentLayout
    {
        public enum ImagePosition { Left, Top, Right, Bottom }
        public ButtonContentLayout(ImagePosition position, double spacing) { Position = position; Spacing = spacing; }
        public ImagePosition Position { get; }
        public double Spacing { get; }
    }

    // Common command handling for Button and ImageButton: IsEnabled follows Command.CanExecute.
    public abstract class CommandView : View
    {
        internal void CommandChanged(ICommand o, ICommand n)
        {
            if (o != null) o.CanExecuteChanged -= OnCanExecuteChanged;
            if (n != null) n.CanExecuteChanged += OnCanExecuteChanged;
            OnPropertyChanged(nameof(IsEnabled));
        }
        void OnCanExecuteChanged(object sender, EventArgs e) => OnPropertyChanged(nameof(IsEnabled));
        internal abstract ICommand CommandValue { get; }
        internal abstract object ParameterValue { get; }
        protected override bool IsEnabledCore => CommandValue == null || CommandValue.CanExecute(ParameterValue);
        public event EventHandler Clicked, Pressed, Released;
        /// <summary>A tap: runs Command (if it can execute) and raises Clicked, as the platform does.</summary>
        public void SendClicked()
        {
            if (!IsEnabled) return;
            Cmd.Run(CommandValue, ParameterValue);
            Clicked?.Invoke(this, EventArgs.Empty);
        }
        public void SendPressed() { if (IsEnabled) Pressed?.Invoke(this, EventArgs.Empty); }
        public void SendReleased() { if (IsEnabled) Released?.Invoke(this, EventArgs.Empty); }
    }

    public class Button : CommandView
    {
        public static readonly BindableProperty TextProperty = BP.Make<Button, string>(nameof(Text));
        public static readonly BindableProperty CommandProperty = BP.Make<Button, ICommand>(nameof(Command), null, changed: (b, o, n) => ((Button)b).CommandChanged((ICommand)o, (ICommand)n));
        public static readonly BindableProperty CommandParameterProperty = BP.Make<Button, object>(nameof(CommandParameter), null, changed: (b, o, n) => ((Button)b).RaisePropertyChanged(nameof(IsEnabled)));
        public static readonly BindableProperty TextColorProperty = BP.Make<Button, Color>(nameof(TextColor), Color.Default);
        public static readonly BindableProperty FontSizeProperty = BP.Make<Button, double>(nameof(FontSize), -1d, creator: b => Device.GetNamedSize(NamedSize.Default, typeof(Button)));
        public static readonly BindableProperty FontAttributesProperty = BP.Make<Button, FontAttributes>(nameof(FontAttributes), FontAttributes.None);
        public static readonly BindableProperty FontFamilyProperty = BP.Make<Button, string>(nameof(FontFamily));
        public static readonly BindableProperty BorderColorProperty = BP.Make<Button, Color>(nameof(BorderColor), Color.Default);
        public static readonly BindableProperty BorderWidthProperty = BP.Make<Button, double>(nameof(BorderWidth), -1d);
        public static readonly BindableProperty CornerRadiusProperty = BP.Make<Button, int>(nameof(CornerRadius), -1);
        public static readonly BindableProperty ImageSourceProperty = BP.Make<Button, ImageSource>(nameof(ImageSource));
        public static readonly BindableProperty PaddingProperty = BP.Make<Button, Thickness>(nameof(Padding), default(Thickness));
        public static readonly BindableProperty TextTransformProperty = BP.Make<Button, TextTransform>(nameof(TextTransform), TextTransform.Default);
        public static readonly BindableProperty CharacterSpacingProperty = BP.Make<Button, double>(nameof(CharacterSpacing), 0d);
        public static readonly BindableProperty LineBreakModeProperty = BP.Make<Button, LineBreakMode>(nameof(LineBreakMode), LineBreakMode.NoWrap);
        public static readonly BindableProperty ContentLayoutProperty = BP.Make<Button, ButtonContentLayout>(nameof(ContentLayout), new ButtonContentLayout(ButtonContentLayout.ImagePosition.Left, 10));
        public string Text { get => Get<string>(TextProperty); set => SetValue(TextProperty, value); }
        public ICommand Command { get => Get<ICommand>(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        internal override ICommand CommandValue => Command;
        internal override object ParameterValue => CommandParameter;
        public Color TextColor { get => Get<Color>(TextColorProperty); set => SetValue(TextColorProperty, value); }
        [TypeConverter(typeof(FontSizeConverter))]
        public double FontSize { get => Get<double>(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public FontAttributes FontAttributes { get => Get<FontAttributes>(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
        public string FontFamily { get => Get<string>(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
        public Color BorderColor { get => Get<Color>(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
        public double BorderWidth { get => Get<double>(BorderWidthProperty); set => SetValue(BorderWidthProperty, value); }
        public int CornerRadius { get => Get<int>(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
        public ImageSource ImageSource { get => Get<ImageSource>(ImageSourceProperty); set => SetValue(ImageSourceProperty, value); }
        [Obsolete] public FileImageSource Image { get => ImageSource as FileImageSource; set => ImageSource = value; }
        public Thickness Padding { get => Get<Thickness>(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public TextTransform TextTransform { get => Get<TextTransform>(TextTransformProperty); set => SetValue(TextTransformProperty, value); }
        public double CharacterSpacing { get => Get<double>(CharacterSpacingProperty); set => SetValue(CharacterSpacingProperty, value); }
        public LineBreakMode LineBreakMode { get => Get<LineBreakMode>(LineBreakModeProperty); set => SetValue(LineBreakModeProperty, value); }
        public ButtonContentLayout ContentLayout { get => Get<ButtonContentLayout>(ContentLayoutProperty); set => SetValue(ContentLayoutProperty, value); }
        /// <summary>
        /// As on Label, Font here is stored on its own and does not feed FontSize, FontFamily or
        /// FontAttributes, unlike the obsolete Font in Xamarin.Forms.
        /// </summary>
        [Obsolete] public Font Font { get; set; }
    }

    public class ImageButton : CommandView
    {
        public static readonly BindableProperty CommandProperty = BP.Make<ImageButton, ICommand>(nameof(Command), null, changed: (b, o, n) => ((ImageButton)b).CommandChanged((ICommand)o, (ICommand)n));
        public static readonly BindableProperty CommandParameterProperty = BP.Make<ImageButton, object>(nameof(CommandParameter), null, changed: (b, o, n) => ((ImageButton)b).RaisePropertyChanged(nameof(IsEnabled)));
        public static readonly BindableProperty SourceProperty = BP.Make<ImageButton, ImageSource>(nameof(Source));
        public static readonly BindableProperty AspectProperty = BP.Make<ImageButton, Aspect>(nameof(Aspect), Aspect.AspectFit);
        public static readonly BindableProperty IsOpaqueProperty = BP.Make<ImageButton, bool>(nameof(IsOpaque), false);
        public static readonly BindableProperty PaddingProperty = BP.Make<ImageButton, Thickness>(nameof(Padding), default(Thickness));
        public static readonly BindableProperty CornerRadiusProperty = BP.Make<ImageButton, int>(nameof(CornerRadius), 0);
        public static readonly BindableProperty BorderColorProperty = BP.Make<ImageButton, Color>(nameof(BorderColor), Color.Default);
        public static readonly BindableProperty BorderWidthProperty = BP.Make<ImageButton, double>(nameof(BorderWidth), -1d);
        public ICommand Command { get => Get<ICommand>(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        internal override ICommand CommandValue => Command;
        internal override object ParameterValue => CommandParameter;
        public ImageSource Source { get => Get<ImageSource>(SourceProperty); set => SetValue(SourceProperty, value); }
        public Aspect Aspect { get => Get<Aspect>(AspectProperty); set => SetValue(AspectProperty, value); }
        public bool IsOpaque { get => Get<bool>(IsOpaqueProperty); set => SetValue(IsOpaqueProperty, value); }
        public Thickness Padding { get => Get<Thickness>(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public int CornerRadius { get => Get<int>(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
        public Color BorderColor { get => Get<Color>(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
        public double BorderWidth { get => Get<double>(BorderWidthProperty); set => SetValue(BorderWidthProperty, value); }
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string oldTextValue, string newTextValue) { OldTextValue = oldTextValue; NewTextValue = newTextValue; }
        public string NewTextValue { get; }
        public string OldTextValue { get; }
    }

    public class InputView : View
    {
        public static readonly BindableProperty TextProperty = BP.Make<InputView, string>(nameof(Text), null, BindingMode.TwoWay,
            changed: (b, o, n) => ((InputView)b).OnTextChanged((string)o, (string)n));
        public static readonly BindableProperty KeyboardProperty = BP.Make<InputView, Keyboard>(nameof(Keyboard), Keyboard.Default, coerce: (b, v) => v ?? Keyboard.Default);
        public static readonly BindableProperty IsSpellCheckEnabledProperty = BP.Make<InputView, bool>(nameof(IsSpellCheckEnabled), true);
        public static readonly BindableProperty MaxLengthProperty = BP.Make<InputView, int>(nameof(MaxLength), int.MaxValue);
        public static readonly BindableProperty IsReadOnlyProperty = BP.Make<InputView, bool>(nameof(IsReadOnly), false);
        public static readonly BindableProperty PlaceholderProperty = BP.Make<InputView, string>(nameof(Placeholder));
        public static readonly BindableProperty PlaceholderColorProperty = BP.Make<InputView, Color>(nameof(PlaceholderColor), Color.Default);
        public static readonly BindableProperty TextColorProperty = BP.Make<InputView, Color>(nameof(TextColor), Color.Default);
        public static readonly BindableProperty CharacterSpacingProperty = BP.Make<InputView, double>(nameof(CharacterSpacing), 0d);
        public static readonly BindableProperty TextTransformProperty = BP.Make<InputView, TextTransform>(nameof(TextTransform), TextTransform.Default);
        internal InputView() { }
        public string Text { get => Get<string>(TextProperty); set => SetValue(TextProperty, value); }
        public Keyboard Keyboard { get => Get<Keyboard>(KeyboardProperty); set => SetValue(KeyboardProperty, value); }
        public bool IsSpellCheckEnabled { get => Get<bool>(IsSpellCheckEnabledProperty); set => SetValue(IsSpellCheckEnabledProperty, value); }
        public int MaxLength { get => Get<int>(MaxLengthProperty); set => SetValue(MaxLengthProperty, value); }
        public bool IsReadOnly { get => Get<bool>(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
        public string Placeholder { get => Get<string>(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }
        public Color PlaceholderColor { get => Get<Color>(PlaceholderColorProperty); set => SetValue(PlaceholderColorProperty, value); }
        public Color TextColor { get => Get<Color>(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double CharacterSpacing { get => Get<double>(CharacterSpacingProperty); set => SetValue(CharacterSpacingProperty, value); }
        public TextTransform TextTransform { get => Get<TextTransform>(TextTransformProperty); set => SetValue(TextTransformProperty, value); }
        public event EventHandler<TextChangedEventArgs> TextChanged;
        protected virtual void OnTextChanged(string oldValue, string newValue) => TextChanged?.Invoke(this, new TextChangedEventArgs(oldValue, newValue));
        public string UpdateFormsText(string original, TextTransform transform)
            => transform == TextTransform.Lowercase ? original?.ToLowerInvariant() : transform == TextTransform.Uppercase ? original?.ToUpperInvariant() : original;
    }

    public class Entry : InputView
    {
        public static readonly BindableProperty IsPasswordProperty = BP.Make<Entry, bool>(nameof(IsPassword), false);
        public static readonly BindableProperty ReturnTypeProperty = BP.Make<Entry, ReturnType>(nameof(ReturnType), ReturnType.Default);
        public static readonly BindableProperty ReturnCommandProperty = BP.Make<Entry, ICommand>(nameof(ReturnCommand));
        public static readonly BindableProperty ReturnCommandParameterProperty = BP.Make<Entry, object>(nameof(ReturnCommandParameter));
        public static readonly BindableProperty HorizontalTextAlignmentProperty = BP.Make<Entry, TextAlignment>(nameof(HorizontalTextAlignment), TextAlignment.Start);
        public static readonly BindableProperty VerticalTextAlignmentProperty = BP.Make<Entry, TextAlignment>(nameof(VerticalTextAlignment), TextAlignment.Center);
        public static readonly BindableProperty FontSizeProperty = BP.Make<Entry, double>(nameof(FontSize), -1d, creator: b => Device.GetNamedSize(NamedSize.Default, typeof(Entry)));
        public static readonly BindableProperty FontAttributesProperty = BP.Make<Entry, FontAttributes>(nameof(FontAttributes), FontAttributes.None);
        public static readonly BindableProperty FontFamilyProperty = BP.Make<Entry, string>(nameof(FontFamily));
        public static readonly BindableProperty IsTextPredictionEnabledProperty = BP.Make<Entry, bool>(nameof(IsTextPredictionEnabled), true);
        public static readonly BindableProperty CursorPositionProperty = BP.Make<Entry, int>(nameof(CursorPosition), 0);
        public static readonly BindableProperty SelectionLengthProperty = BP.Make<Entry, int>(nameof(SelectionLength), 0);
        public static readonly BindableProperty ClearButtonVisibilityProperty = BP.Make<Entry, ClearButtonVisibility>(nameof(ClearButtonVisibility), ClearButtonVisibility.Never);
        public bool IsPassword { get => Get<bool>(IsPasswordProperty); set => SetValue(IsPasswordProperty, value); }
        public ReturnType ReturnType { get => Get<ReturnType>(ReturnTypeProperty); set => SetValue(ReturnTypeProperty, value); }
        public ICommand ReturnCommand { get => Get<ICommand>(ReturnCommandProperty); set => SetValue(ReturnCommandProperty, value); }
        public object ReturnCommandParameter { get => GetValue(ReturnCommandParameterProperty); set => SetValue(ReturnCommandParameterProperty, value); }
        public TextAlignment HorizontalTextAlignment { get => Get<TextAlignment>(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
        public TextAlignment VerticalTextAlignment { get => Get<TextAlignment>(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }
        [TypeConverter(typeof(FontSizeConverter))]
        public double FontSize { get => Get<double>(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public FontAttributes FontAttributes { get => Get<FontAttributes>(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
        public string FontFamily { get => Get<string>(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
        public bool IsTextPredictionEnabled { get => Get<bool>(IsTextPredictionEnabledProperty); set => SetValue(IsTextPredictionEnabledProperty, value); }
        public int CursorPosition { get => Get<int>(CursorPositionProperty); set => SetValue(CursorPositionProperty, value); }
        public int SelectionLength { get => Get<int>(SelectionLengthProperty); set => SetValue(SelectionLengthProperty, value); }
        public ClearButtonVisibility ClearButtonVisibility { get => Get<ClearButtonVisibility>(ClearButtonVisibilityProperty); set => SetValue(ClearButtonVisibilityProperty, value); }
        public event EventHandler Completed;
        /// <summary>The return key: raises Completed and runs ReturnCommand.</summary>
        public void SendCompleted()
        {
            if (!IsEnabled) return;
            Completed?.Invoke(this, EventArgs.Empty);
            Cmd.Run(ReturnCommand, ReturnCommandParameter);
        }
    }

    public class Editor : InputView
    {
        public static readonly BindableProperty AutoSizeProperty = BP.Make<Editor, EditorAutoSizeOption>(nameof(AutoSize), EditorAutoSizeOption.Disabled);
        public static readonly BindableProperty FontSizeProperty = BP.Make<Editor, double>(nameof(FontSize), -1d, creator: b => Device.GetNamedSize(NamedSize.Default, typeof(Editor)));
        public static readonly BindableProperty FontAttributesProperty = BP.Make<Editor, FontAttributes>(nameof(FontAttributes), FontAttributes.None);
        public static readonly BindableProperty FontFamilyProperty = BP.Make<Editor, string>(nameof(FontFamily));
        public static readonly BindableProperty IsTextPredictionEnabledProperty = BP.Make<Editor, bool>(nameof(IsTextPredictionEnabled), true);
        public EditorAutoSizeOption AutoSize { get => Get<EditorAutoSizeOption>(AutoSizeProperty); set => SetValue(AutoSizeProperty, value); }
        [TypeConverter(typeof(FontSizeConverter))]
        public double FontSize { get => Get<double>(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public FontAttributes FontAttributes { get => Get<FontAttributes>(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
        public string FontFamily { get => Get<string>(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
        public bool IsTextPredictionEnabled { get => Get<bool>(IsTextPredictionEnabledProperty); set => SetValue(IsTextPredictionEnabledProperty, value); }
        public event EventHandler Completed;
        public void SendCompleted() { if (IsEnabled) Completed?.Invoke(this, EventArgs.Empty); }
    }

    public class SearchBar : InputView
    {
        public static readonly BindableProperty SearchCommandProperty = BP.Make<SearchBar, ICommand>(nameof(SearchCommand));
        public static readonly BindableProperty SearchCommandParameterProperty = BP.Make<SearchBar, object>(nameof(SearchCommandParameter));
        public static readonly BindableProperty CancelButtonColorProperty = BP.Make<SearchBar, Color>(nameof(CancelButtonColor), Color.Default);
        public static readonly BindableProperty FontSizeProperty = BP.Make<SearchBar, double>(nameof(FontSize), -1d, creator: b => Device.GetNamedSize(NamedSize.Default, typeof(SearchBar)));
        public static readonly BindableProperty HorizontalTextAlignmentProperty = BP.Make<SearchBar, TextAlignment>(nameof(HorizontalTextAlignment), TextAlignment.Start);
        public ICommand SearchCommand { get => Get<ICommand>(SearchCommandProperty); set => SetValue(SearchCommandProperty, value); }
        public object SearchCommandParameter { get => GetValue(SearchCommandParameterProperty); set => SetValue(SearchCommandParameterProperty, value); }
        public Color CancelButtonColor { get => Get<Color>(CancelButtonColorProperty); set => SetValue(CancelButtonColorProperty, value); }
        [TypeConverter(typeof(FontSizeConverter))]
        public double FontSize { get => Get<double>(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public TextAlignment HorizontalTextAlignment { get => Get<TextAlignment>(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
        public event EventHandler SearchButtonPressed;
        public void OnSearchButtonPressed()
        {
            if (!IsEnabled) return;
            Cmd.Run(SearchCommand, SearchCommandParameter);
            SearchButtonPressed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ToggledEventArgs : EventArgs { public ToggledEventArgs(bool value) { Value = value; } public bool Value { get; } }
    public class CheckedChangedEventArgs : EventArgs { public CheckedChangedEventArgs(bool value) { Value = value; } public bool Value { get; } }
    public class ValueChangedEventArgs : EventArgs
    {
        public ValueChangedEventArgs(double oldValue, double newValue) { OldValue = oldValue; NewValue = newValue; }
        public double NewValue { get; }
        public double OldValue { get; }
    }
    public class DateChangedEventArgs : EventArgs
    {
        public DateChangedEventArgs(DateTime oldDate, DateTime newDate) { OldDate = oldDate; NewDate = newDate; }
        public DateTime NewDate { get; }
        public DateTime OldDate { get; }
    }

    public class Switch : View
    {
        public static readonly BindableProperty IsToggledProperty = BP.Make<Switch, bool>(nameof(IsToggled), false, BindingMode.TwoWay,
            changed: (b, o, n) => ((Switch)b).Toggled?.Invoke(b, new ToggledEventArgs((bool)n)));
        public static readonly BindableProperty OnColorProperty = BP.Make<Switch, Color>(nameof(OnColor), Color.Default);
        public static readonly BindableProperty ThumbColorProperty = BP.Make<Switch, Color>(nameof(ThumbColor), Color.Default);
        public bool IsToggled { get => Get<bool>(IsToggledProperty); set => SetValue(IsToggledProperty, value); }
        public Color OnColor { get => Get<Color>(OnColorProperty); set => SetValue(OnColorProperty, value); }
        public Color ThumbColor { get => Get<Color>(ThumbColorProperty); set => SetValue(ThumbColorProperty, value); }
        public event EventHandler<ToggledEventArgs> Toggled;
    }

    public class CheckBox : View
    {
        public static readonly BindableProperty IsCheckedProperty = BP.Make<CheckBox, bool>(nameof(IsChecked), false, BindingMode.TwoWay,
            changed: (b, o, n) => ((CheckBox)b).CheckedChanged?.Invoke(b, new CheckedChangedEventArgs((bool)n)));
        public static readonly BindableProperty ColorProperty = BP.Make<CheckBox, Color>(nameof(Color), Color.Default);
        public bool IsChecked { get => Get<bool>(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
        public Color Color { get => Get<Color>(ColorProperty); set => SetValue(ColorProperty, value); }
        public event EventHandler<CheckedChangedEventArgs> CheckedChanged;
    }

    public class Slider : View
    {
        public static readonly BindableProperty MinimumProperty = BP.Make<Slider, double>(nameof(Minimum), 0d, changed: (b, o, n) => b.CoerceValue(ValueProperty));
        public static readonly BindableProperty MaximumProperty = BP.Make<Slider, double>(nameof(Maximum), 1d, changed: (b, o, n) => b.CoerceValue(ValueProperty));
        public static readonly BindableProperty ValueProperty = BP.Make<Slider, double>(nameof(Value), 0d, BindingMode.TwoWay,
            changed: (b, o, n) => ((Slider)b).ValueChanged?.Invoke(b, new ValueChangedEventArgs((double)o, (double)n)),
            coerce: (b, v) => Math.Max(((Slider)b).Minimum, Math.Min(((Slider)b).Maximum, (double)v)));
        public static readonly BindableProperty MinimumTrackColorProperty = BP.Make<Slider, Color>(nameof(MinimumTrackColor), Color.Default);
        public static readonly BindableProperty MaximumTrackColorProperty = BP.Make<Slider, Color>(nameof(MaximumTrackColor), Color.Default);
        public static readonly BindableProperty ThumbColorProperty = BP.Make<Slider, Color>(nameof(ThumbColor), Color.Default);
        public static readonly BindableProperty ThumbImageSourceProperty = BP.Make<Slider, ImageSource>(nameof(ThumbImageSource));
        public static readonly BindableProperty DragStartedCommandProperty = BP.Make<Slider, ICommand>(nameof(DragStartedCommand));
        public static readonly BindableProperty DragCompletedCommandProperty = BP.Make<Slider, ICommand>(nameof(DragCompletedCommand));
        public Slider() { }
        /// <summary>
        /// This constructor does not check that min is below max. Xamarin.Forms throws
        /// ArgumentOutOfRangeException when min is greater than or equal to max. Here Maximum is
        /// always set before Minimum, so a call such as (5, 2, 3) leaves Minimum 5 and Maximum 2
        /// without error. Value is then coerced by Math.Max(5, Math.Min(2, 3)), giving 5.
        /// </summary>
        public Slider(double min, double max, double val) { Maximum = max; Minimum = min; Value = val; }
        public double Minimum { get => Get<double>(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public double Maximum { get => Get<double>(MaximumProperty); set => SetValue(MaximumProperty, value); }
        public double Value { get => Get<double>(ValueProperty); set => SetValue(ValueProperty, value); }
        public Color MinimumTrackColor { get => Get<Color>(MinimumTrackColorProperty); set => SetValue(MinimumTrackColorProperty, value); }
        public Color MaximumTrackColor { get => Get<Color>(MaximumTrackColorProperty); set => SetValue(MaximumTrackColorProperty, value); }
        public Color ThumbColor { get => Get<Color>(ThumbColorProperty); set => SetValue(ThumbColorProperty, value); }
        public ImageSource ThumbImageSource { get => Get<ImageSource>(ThumbImageSourceProperty); set => SetValue(ThumbImageSourceProperty, value); }
        public ICommand DragStartedCommand { get => Get<ICommand>(DragStartedCommandProperty); set => SetValue(DragStartedCommandProperty, value); }
        public ICommand DragCompletedCommand { get => Get<ICommand>(DragCompletedCommandProperty); set => SetValue(DragCompletedCommandProperty, value); }
        public event EventHandler<ValueChangedEventArgs> ValueChanged;
        public event EventHandler DragStarted, DragCompleted;
        public void SendDragStarted() { DragStarted?.Invoke(this, EventArgs.Empty); Cmd.Run(DragStartedCommand, null); }
        public void SendDragCompleted() { DragCompleted?.Invoke(this, EventArgs.Empty); Cmd.Run(DragCompletedCommand, null); }
    }

    public class Stepper : View
    {
        public static readonly BindableProperty MinimumProperty = BP.Make<Stepper, double>(nameof(Minimum), 0d, changed: (b, o, n) => b.CoerceValue(ValueProperty));
        public static readonly BindableProperty MaximumProperty = BP.Make<Stepper, double>(nameof(Maximum), 100d, changed: (b, o, n) => b.CoerceValue(ValueProperty));
        public static readonly BindableProperty IncrementProperty = BP.Make<Stepper, double>(nameof(Increment), 1d);
        public static readonly BindableProperty ValueProperty = BP.Make<Stepper, double>(nameof(Value), 0d, BindingMode.TwoWay,
            changed: (b, o, n) => ((Stepper)b).ValueChanged?.Invoke(b, new ValueChangedEventArgs((double)o, (double)n)),
            coerce: (b, v) => Math.Max(((Stepper)b).Minimum, Math.Min(((Stepper)b).Maximum, (double)v)));
        public double Minimum { get => Get<double>(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public double Maximum { get => Get<double>(MaximumProperty); set => SetValue(MaximumProperty, value); }
        public double Increment { get => Get<double>(IncrementProperty); set => SetValue(IncrementProperty, value); }
        public double Value { get => Get<double>(ValueProperty); set => SetValue(ValueProperty, value); }
        public event EventHandler<ValueChangedEventArgs> ValueChanged;
    }

    public class ProgressBar : View
    {
        public static readonly BindableProperty ProgressProperty = BP.Make<ProgressBar, double>(nameof(Progress), 0d, coerce: (b, v) => Math.Max(0, Math.Min(1, (double)v)));
        public static readonly BindableProperty ProgressColorProperty = BP.Make<ProgressBar, Color>(nameof(ProgressColor), Color.Default);
        public double Progress { get => Get<double>(ProgressProperty); set => SetValue(ProgressProperty, value); }
        public Color ProgressColor { get => Get<Color>(ProgressColorProperty); set => SetValue(ProgressColorProperty, value); }
        /// <summary>
        /// Progress jumps straight to the coerced value, and length and easing are ignored. The
        /// returned task is already complete with false. In Xamarin.Forms, ProgressTo animates
        /// Progress over length milliseconds using the easing and completes when the animation
        /// ends.
        /// </summary>
        public Task<bool> ProgressTo(double value, uint length, Easing easing) { Progress = value; return Task.FromResult(false); }
    }

    public class ActivityIndicator : View
    {
        public static readonly BindableProperty IsRunningProperty = BP.Make<ActivityIndicator, bool>(nameof(IsRunning), false);
        public static readonly BindableProperty ColorProperty = BP.Make<ActivityIndicator, Color>(nameof(Color), Color.Default);
        public bool IsRunning { get => Get<bool>(IsRunningProperty); set => SetValue(IsRunningProperty, value); }
        public Color Color { get => Get<Color>(ColorProperty); set => SetValue(ColorProperty, value); }
    }

    public class BoxView : View
    {
        public static readonly BindableProperty ColorProperty = BP.Make<BoxView, Color>(nameof(Color), Color.Default);
        public static readonly BindableProperty CornerRadiusProperty = BP.Make<BoxView, CornerRadius>(nameof(CornerRadius), default(CornerRadius));
        public Color Color { get => Get<Color>(ColorProperty); set => SetValue(ColorProperty, value); }
        public CornerRadius CornerRadius { get => Get<CornerRadius>(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    }

    public class Image : View
    {
        public static readonly BindableProperty SourceProperty = BP.Make<Image, ImageSource>(nameof(Source), null, changed: (b, o, n) => { var i = (Image)b; i.RemoveExtra(o as BindableObject); i.AddExtra(n as BindableObject); });
        public static readonly BindableProperty AspectProperty = BP.Make<Image, Aspect>(nameof(Aspect), Aspect.AspectFit);
        public static readonly BindableProperty IsOpaqueProperty = BP.Make<Image, bool>(nameof(IsOpaque), false);
        public static readonly BindableProperty IsAnimationPlayingProperty = BP.Make<Image, bool>(nameof(IsAnimationPlaying), false);
        static readonly BindablePropertyKey IsLoadingPropertyKey = BP.ReadOnly<Image, bool>(nameof(IsLoading), false);
        public static readonly BindableProperty IsLoadingProperty = IsLoadingPropertyKey.BindableProperty;
        public ImageSource Source { get => Get<ImageSource>(SourceProperty); set => SetValue(SourceProperty, value); }
        public Aspect Aspect { get => Get<Aspect>(AspectProperty); set => SetValue(AspectProperty, value); }
        public bool IsOpaque { get => Get<bool>(IsOpaqueProperty); set => SetValue(IsOpaqueProperty, value); }
        public bool IsAnimationPlaying { get => Get<bool>(IsAnimationPlayingProperty); set => SetValue(IsAnimationPlayingProperty, value); }
        /// <summary>
        /// Nothing in this stub ever sets IsLoadingPropertyKey, so IsLoading stays false. In
        /// Xamarin.Forms the platform renderer sets it while the image loads.
        /// </summary>
        public bool IsLoading => Get<bool>(IsLoadingProperty);
    }

    public class DatePicker : View
    {
        public static readonly BindableProperty FormatProperty = BP.Make<DatePicker, string>(nameof(Format), "d");
        public static readonly BindableProperty DateProperty = BP.Make<DatePicker, DateTime>(nameof(Date), default(DateTime), BindingMode.TwoWay,
            changed: (b, o, n) => ((DatePicker)b).DateSelected?.Invoke(b, new DateChangedEventArgs((DateTime)o, (DateTime)n)),
            coerce: (b, v) => { var p = (DatePicker)b; var d = ((DateTime)v).Date; return d > p.MaximumDate ? p.MaximumDate : d < p.MinimumDate ? p.MinimumDate : d; },
            creator: b => DateTime.Today);
        public static readonly BindableProperty MinimumDateProperty = BP.Make<DatePicker, DateTime>(nameof(MinimumDate), new DateTime(1900, 1, 1));
        public static readonly BindableProperty MaximumDateProperty = BP.Make<DatePicker, DateTime>(nameof(MaximumDate), new DateTime(2100, 12, 31));
        public static readonly BindableProperty TextColorProperty = BP.Make<DatePicker, Color>(nameof(TextColor), Color.Default);
        public static readonly BindableProperty CharacterSpacingProperty = BP.Make<DatePicker, double>(nameof(CharacterSpacing), 0d);
        public static readonly BindableProperty FontSizeProperty = BP.Make<DatePicker, double>(nameof(FontSize), -1d, creator: b => Device.GetNamedSize(NamedSize.Default, typeof(DatePicker)));
        public static readonly BindableProperty FontAttributesProperty = BP.Make<DatePicker, FontAttributes>(nameof(FontAttributes), FontAttributes.None);
        public static readonly BindableProperty FontFamilyProperty = BP.Make<DatePicker, string>(nameof(FontFamily));
        public string Format { get => Get<string>(FormatProperty); set => SetValue(FormatProperty, value); }
        public DateTime Date { get => Get<DateTime>(DateProperty); set => SetValue(DateProperty, value); }
        public DateTime MinimumDate { get => Get<DateTime>(MinimumDateProperty); set => SetValue(MinimumDateProperty, value); }
        public DateTime MaximumDate { get => Get<DateTime>(MaximumDateProperty); set => SetValue(MaximumDateProperty, value); }
        public Color TextColor { get => Get<Color>(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double CharacterSpacing { get => Get<double>(CharacterSpacingProperty); set => SetValue(CharacterSpacingProperty, value); }
        [TypeConverter(typeof(FontSizeConverter))]
        public double FontSize { get => Get<double>(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public FontAttributes FontAttributes { get => Get<FontAttributes>(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
        public string FontFamily { get => Get<string>(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
        public event EventHandler<DateChangedEventArgs> DateSelected;
    }

    public class TimePicker : View
    {
        public static readonly BindableProperty FormatProperty = BP.Make<TimePicker, string>(nameof(Format), "t");
        public static readonly BindableProperty TimeProperty = BP.Make<TimePicker, TimeSpan>(nameof(Time), TimeSpan.Zero, BindingMode.TwoWay,
            validate: (b, v) => { var t = (TimeSpan)v; return t.TotalHours < 24 && t.TotalMilliseconds >= 0; });
        public static readonly BindableProperty TextColorProperty = BP.Make<TimePicker, Color>(nameof(TextColor), Color.Default);
        public static readonly BindableProperty CharacterSpacingProperty = BP.Make<TimePicker, double>(nameof(CharacterSpacing), 0d);
        public static readonly BindableProperty FontSizeProperty = BP.Make<TimePicker, double>(nameof(FontSize), -1d, creator: b => Device.GetNamedSize(NamedSize.Default, typeof(TimePicker)));
        public static readonly BindableProperty FontAttributesProperty = BP.Make<TimePicker, FontAttributes>(nameof(FontAttributes), FontAttributes.None);
        public static readonly BindableProperty FontFamilyProperty = BP.Make<TimePicker, string>(nameof(FontFamily));
        public string Format { get => Get<string>(FormatProperty); set => SetValue(FormatProperty, value); }
        public TimeSpan Time { get => Get<TimeSpan>(TimeProperty); set => SetValue(TimeProperty, value); }
        public Color TextColor { get => Get<Color>(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double CharacterSpacing { get => Get<double>(CharacterSpacingProperty); set => SetValue(CharacterSpacingProperty, value); }
        [TypeConverter(typeof(FontSizeConverter))]
        public double FontSize { get => Get<double>(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public FontAttributes FontAttributes { get => Get<FontAttributes>(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
        public string FontFamily { get => Get<string>(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
    }

    public class Picker : View
    {
        public static readonly BindableProperty TitleProperty = BP.Make<Picker, string>(nameof(Title));
        public static readonly BindableProperty TitleColorProperty = BP.Make<Picker, Color>(nameof(TitleColor), Color.Default);
        public static readonly BindableProperty TextColorProperty = BP.Make<Picker, Color>(nameof(TextColor), Color.Default);
        public static readonly BindableProperty CharacterSpacingProperty = BP.Make<Picker, double>(nameof(CharacterSpacing), 0d);
        public static readonly BindableProperty FontSizeProperty = BP.Make<Picker, double>(nameof(FontSize), -1d, creator: b => Device.GetNamedSize(NamedSize.Default, typeof(Picker)));
        public static readonly BindableProperty FontAttributesProperty = BP.Make<Picker, FontAttributes>(nameof(FontAttributes), FontAttributes.None);
        public static readonly BindableProperty FontFamilyProperty = BP.Make<Picker, string>(nameof(FontFamily));
        public static readonly BindableProperty HorizontalTextAlignmentProperty = BP.Make<Picker, TextAlignment>(nameof(HorizontalTextAlignment), TextAlignment.Start);
        public static readonly BindableProperty VerticalTextAlignmentProperty = BP.Make<Picker, TextAlignment>(nameof(VerticalTextAlignment), TextAlignment.Center);
        public static readonly BindableProperty ItemsSourceProperty = BP.Make<Picker, IList>(nameof(ItemsSource), null, changed: (b, o, n) => ((Picker)b).OnItemsSourceChanged((IList)o, (IList)n));
        public static readonly BindableProperty SelectedIndexProperty = BP.Make<Picker, int>(nameof(SelectedIndex), -1, BindingMode.TwoWay,
            changed: (b, o, n) => ((Picker)b).OnSelectedIndexChanged(), coerce: (b, v) => { var p = (Picker)b; int c = p.Items.Count; return c == 0 ? -1 : Math.Max(-1, Math.Min((int)v, c - 1)); });
        public static readonly BindableProperty SelectedItemProperty = BP.Make<Picker, object>(nameof(SelectedItem), null, BindingMode.TwoWay, changed: (b, o, n) => ((Picker)b).OnSelectedItemChanged(n));
        /// <summary>
        /// Callers can still add to or remove from Items while ItemsSource is set, and the next
        /// Refill overwrites those changes. In Xamarin.Forms, Items is locked while ItemsSource is
        /// set and changing it throws InvalidOperationException.
        /// </summary>
        readonly ObservableCollection<string> _items = new ObservableCollection<string>();
        BindingBase _display;
        bool _filling;

        public Picker()
        {
            _items.CollectionChanged += (s, e) =>
            {
                if (_filling) return;
                ClampIndex();
            };
        }
        public string Title { get => Get<string>(TitleProperty); set => SetValue(TitleProperty, value); }
        public Color TitleColor { get => Get<Color>(TitleColorProperty); set => SetValue(TitleColorProperty, value); }
        public Color TextColor { get => Get<Color>(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double CharacterSpacing { get => Get<double>(CharacterSpacingProperty); set => SetValue(CharacterSpacingProperty, value); }
        [TypeConverter(typeof(FontSizeConverter))]
        public double FontSize { get => Get<double>(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public FontAttributes FontAttributes { get => Get<FontAttributes>(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
        public string FontFamily { get => Get<string>(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
        public TextAlignment HorizontalTextAlignment { get => Get<TextAlignment>(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
        public TextAlignment VerticalTextAlignment { get => Get<TextAlignment>(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }
        /// <summary>The shown strings (filled from ItemsSource through ItemDisplayBinding when ItemsSource is set).</summary>
        public IList<string> Items => _items;
        public IList ItemsSource { get => Get<IList>(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public int SelectedIndex { get => Get<int>(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public BindingBase ItemDisplayBinding { get => _display; set { _display = value; Refill(); } }
        public event EventHandler SelectedIndexChanged;

        void OnItemsSourceChanged(IList o, IList n)
        {
            if (o is INotifyCollectionChanged oc) oc.CollectionChanged -= OnSourceCollectionChanged;
            if (n is INotifyCollectionChanged nc) nc.CollectionChanged += OnSourceCollectionChanged;
            Refill();
        }
        void OnSourceCollectionChanged(object s, NotifyCollectionChangedEventArgs e) => Refill();
        void Refill()
        {
            var src = ItemsSource;
            _filling = true;
            _items.Clear();
            if (src != null) foreach (var i in src) _items.Add(GetDisplayMember(i));
            _filling = false;
            int idx = IndexOfItem(SelectedItem);
            if (idx >= 0) SelectedIndex = idx; else ClampIndex();
        }
        int IndexOfItem(object item) => item == null ? -1 : ItemsSource != null ? ItemsSource.IndexOf(item) : _items.IndexOf(item as string);
        void ClampIndex()
        {
            int old = SelectedIndex, c = _items.Count, now = c == 0 ? -1 : Math.Max(-1, Math.Min(old, c - 1));
            if (now != old) SelectedIndex = now; else UpdateSelectedItem(now);
        }
        internal string GetDisplayMember(object item)
        {
            if (_display == null || item == null) return item?.ToString() ?? "";
            var probe = new Probe { BindingContext = item };
            probe.SetBinding(Probe.ValueProperty, _display);
            return probe.GetValue(Probe.ValueProperty)?.ToString() ?? "";
        }
        void UpdateSelectedItem(int i)
            => SelectedItem = i < 0 ? null : ItemsSource != null ? (i < ItemsSource.Count ? ItemsSource[i] : null) : (i < _items.Count ? _items[i] : null);
        void OnSelectedIndexChanged()
        {
            UpdateSelectedItem(SelectedIndex);
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
        void OnSelectedItemChanged(object item)
        {
            int i = IndexOfItem(item);
            if (i != SelectedIndex) SelectedIndex = i;
        }
    }

    [TypeConverter(typeof(WebViewSourceTypeConverter))]
    public abstract class WebViewSource : BindableObject
    {
        public static implicit operator WebViewSource(Uri url) => new UrlWebViewSource { Url = url?.AbsoluteUri };
        public static implicit operator WebViewSource(string url) => new UrlWebViewSource { Url = url };
        public event EventHandler SourceChanged;
        protected void OnSourceChanged() => SourceChanged?.Invoke(this, EventArgs.Empty);
    }
    public class UrlWebViewSource : WebViewSource
    {
        public static readonly BindableProperty UrlProperty = BP.Make<UrlWebViewSource, string>(nameof(Url), null, changed: (b, o, n) => ((UrlWebViewSource)b).OnSourceChanged());
        public string Url { get => Get<string>(UrlProperty); set => SetValue(UrlProperty, value); }
    }
    public class HtmlWebViewSource : WebViewSource
    {
        public static readonly BindableProperty HtmlProperty = BP.Make<HtmlWebViewSource, string>(nameof(Html), null, changed: (b, o, n) => ((HtmlWebViewSource)b).OnSourceChanged());
        public static readonly BindableProperty BaseUrlProperty = BP.Make<HtmlWebViewSource, string>(nameof(BaseUrl), null, changed: (b, o, n) => ((HtmlWebViewSource)b).OnSourceChanged());
        public string Html { get => Get<string>(HtmlProperty); set => SetValue(HtmlProperty, value); }
        public string BaseUrl { get => Get<string>(BaseUrlProperty); set => SetValue(BaseUrlProperty, value); }
    }

    public class WebNavigationEventArgs : EventArgs
    {
        protected WebNavigationEventArgs(WebNavigationEvent navigationEvent, WebViewSource source, string url) { NavigationEvent = navigationEvent; Source = source; Url = url; }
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
        public WebNavigatedEventArgs(WebNavigationEvent navigationEvent, WebViewSource source, string url, WebNavigationResult result) : base(navigationEvent, source, url) { Result = result; }
        public WebNavigationResult Result { get; }
    }

    public class WebView : View
    {
        public static readonly BindableProperty SourceProperty = BP.Make<WebView, WebViewSource>(nameof(Source), null, changed: (b, o, n) => ((WebView)b).OnSourceSet((WebViewSource)n));
        static readonly BindablePropertyKey CanGoBackPropertyKey = BP.ReadOnly<WebView, bool>(nameof(CanGoBack), false);
        public static readonly BindableProperty CanGoBackProperty = CanGoBackPropertyKey.BindableProperty;
        static readonly BindablePropertyKey CanGoForwardPropertyKey = BP.ReadOnly<WebView, bool>(nameof(CanGoForward), false);
        public static readonly BindableProperty CanGoForwardProperty = CanGoForwardPropertyKey.BindableProperty;
        public static readonly BindableProperty CookiesProperty = BP.Make<WebView, CookieContainer>(nameof(Cookies));
        readonly List<WebViewSource> _history = new List<WebViewSource>();
        int _pos = -1;
        bool _moving;
        [TypeConverter(typeof(WebViewSourceTypeConverter))]
        public WebViewSource Source { get => Get<WebViewSource>(SourceProperty); set => SetValue(SourceProperty, value); }
        public bool CanGoBack => Get<bool>(CanGoBackProperty);
        public bool CanGoForward => Get<bool>(CanGoForwardProperty);
        public CookieContainer Cookies { get => Get<CookieContainer>(CookiesProperty); set => SetValue(CookiesProperty, value); }
        public event EventHandler<WebNavigatingEventArgs> Navigating;
        public event EventHandler<WebNavigatedEventArgs> Navigated;
        public event EventHandler<EvalRequested> EvalRequested;
        static string UrlOf(WebViewSource s) => s is UrlWebViewSource u ? u.Url : (s as HtmlWebViewSource)?.BaseUrl;
        /// <summary>
        /// No page is ever loaded in this stub. Navigating is raised synchronously, and unless a
        /// handler cancels, the history is updated and Navigated follows at once with
        /// WebNavigationResult.Success. In Xamarin.Forms the platform renderer raises Navigated
        /// after the real load, and the result can be a failure, timeout or cancel.
        /// </summary>
        void OnSourceSet(WebViewSource s)
        {
            if (s == null || _moving) return;
            if (!SendNavigating(WebNavigationEvent.NewPage, s)) return;
            _history.RemoveRange(_pos + 1, _history.Count - _pos - 1);
            _history.Add(s);
            _pos = _history.Count - 1;
            Done(WebNavigationEvent.NewPage, s);
        }
        bool SendNavigating(WebNavigationEvent ev, WebViewSource s)
        {
            var a = new WebNavigatingEventArgs(ev, s, UrlOf(s));
            Navigating?.Invoke(this, a);
            return !a.Cancel;
        }
        void Done(WebNavigationEvent ev, WebViewSource s)
        {
            SetValue(CanGoBackPropertyKey, _pos > 0);
            SetValue(CanGoForwardPropertyKey, _pos < _history.Count - 1);
            Navigated?.Invoke(this, new WebNavigatedEventArgs(ev, s, UrlOf(s), WebNavigationResult.Success));
        }
        /// <summary>
        /// Going back or forward in this stub assigns the history entry back to Source, with
        /// _moving suppressing a new history entry, so Source changes and PropertyChanged fires. In
        /// Xamarin.Forms, GoBack and GoForward are handed to the platform renderer and do not
        /// reassign Source.
        /// </summary>
        void Move(int delta, WebNavigationEvent ev)
        {
            int np = _pos + delta;
            if (np < 0 || np >= _history.Count || !SendNavigating(ev, _history[np])) return;
            _pos = np;
            _moving = true;
            try { Source = _history[_pos]; } finally { _moving = false; }
            Done(ev, _history[_pos]);
        }
        public void GoBack() => Move(-1, WebNavigationEvent.Back);
        public void GoForward() => Move(1, WebNavigationEvent.Forward);
        /// <summary>
        /// Reload only raises Navigated with Refresh for the current entry. It raises no Navigating
        /// and does nothing when history is empty, whereas Xamarin.Forms asks the platform to
        /// reload the page.
        /// </summary>
        public void Reload() { if (_pos >= 0) Done(WebNavigationEvent.Refresh, _history[_pos]); }
        public void Eval(string script) => EvalRequested?.Invoke(this, new EvalRequested(script));
        /// <summary>
        /// The script is only forwarded through EvalRequested, and the task always completes with
        /// null. In Xamarin.Forms, EvaluateJavaScriptAsync returns the result the platform web view
        /// gives for the script.
        /// </summary>
        public Task<string> EvaluateJavaScriptAsync(string script) { Eval(script); return Task.FromResult<string>(null); }
    }
    public class EvalRequested : EventArgs { public EvalRequested(string script) { Script = script; } public string Script { get; } }

    [TypeConverter(typeof(ImageSourceConverter))]
    public abstract class ImageSource : Element
    {
        protected ImageSource() { }
        public virtual bool IsEmpty => false;
        public static ImageSource FromFile(string file) => new FileImageSource { File = file };
        public static ImageSource FromStream(Func<System.IO.Stream> stream) => new StreamImageSource { Stream = t => Task.FromResult(stream()) };
        public static ImageSource FromStream(Func<System.Threading.CancellationToken, Task<System.IO.Stream>> stream) => new StreamImageSource { Stream = stream };
        public static ImageSource FromUri(Uri uri) => uri == null ? null : new UriImageSource { Uri = uri };
        public static ImageSource FromResource(string resource, Type resolvingType) => FromResource(resource, resolvingType?.Assembly);
        /// <summary>
        /// Here the assembly is looked up only when the Stream delegate is invoked, so
        /// GetCallingAssembly reports the assembly of the code that invokes the delegate.
        /// Xamarin.Forms resolves the calling assembly when FromResource itself is called.
        /// </summary>
        public static ImageSource FromResource(string resource, System.Reflection.Assembly sourceAssembly = null)
            => new StreamImageSource { Stream = t => Task.FromResult((sourceAssembly ?? System.Reflection.Assembly.GetCallingAssembly()).GetManifestResourceStream(resource)) };
        public static implicit operator ImageSource(string source)
            => source == null ? null : Uri.TryCreate(source, UriKind.Absolute, out Uri u) && u.Scheme != "file" ? FromUri(u) : FromFile(source);
        public static implicit operator ImageSource(Uri uri) => uri == null ? null : !uri.IsAbsoluteUri ? FromFile(uri.OriginalString) : FromUri(uri);
        public virtual Task<bool> Cancel() => Task.FromResult(false);
        protected void OnSourceChanged() => OnPropertyChanged("Source");
    }
    public sealed class FileImageSource : ImageSource
    {
        public static readonly BindableProperty FileProperty = BP.Make<FileImageSource, string>(nameof(File));
        public override bool IsEmpty => string.IsNullOrEmpty(File);
        [TypeConverter(typeof(FileImageSourceConverter))]
        public string File { get => Get<string>(FileProperty); set => SetValue(FileProperty, value); }
        public static implicit operator FileImageSource(string file) => file == null ? null : new FileImageSource { File = file };
        public static implicit operator string(FileImageSource file) => file?.File;
        public override string ToString() => File;
    }
    public class StreamImageSource : ImageSource
    {
        public static readonly BindableProperty StreamProperty = BP.Make<StreamImageSource, Func<System.Threading.CancellationToken, Task<System.IO.Stream>>>(nameof(Stream));
        public override bool IsEmpty => Stream == null;
        public virtual Func<System.Threading.CancellationToken, Task<System.IO.Stream>> Stream { get => Get<Func<System.Threading.CancellationToken, Task<System.IO.Stream>>>(StreamProperty); set => SetValue(StreamProperty, value); }
    }
    public sealed class UriImageSource : ImageSource
    {
        public static readonly BindableProperty UriProperty = BP.Make<UriImageSource, Uri>(nameof(Uri));
        public static readonly BindableProperty CacheValidityProperty = BP.Make<UriImageSource, TimeSpan>(nameof(CacheValidity), TimeSpan.FromDays(1));
        public static readonly BindableProperty CachingEnabledProperty = BP.Make<UriImageSource, bool>(nameof(CachingEnabled), true);
        public override bool IsEmpty => Uri == null;
        [TypeConverter(typeof(UriTypeConverter))]
        public Uri Uri { get => Get<Uri>(UriProperty); set => SetValue(UriProperty, value); }
        public TimeSpan CacheValidity { get => Get<TimeSpan>(CacheValidityProperty); set => SetValue(CacheValidityProperty, value); }
        public bool CachingEnabled { get => Get<bool>(CachingEnabledProperty); set => SetValue(CachingEnabledProperty, value); }
        public override string ToString() => Uri?.ToString();
    }
    public class FontImageSource : ImageSource
    {
        public static readonly BindableProperty GlyphProperty = BP.Make<FontImageSource, string>(nameof(Glyph));
        public static readonly BindableProperty ColorProperty = BP.Make<FontImageSource, Color>(nameof(Color), Color.Default);
        public static readonly BindableProperty FontFamilyProperty = BP.Make<FontImageSource, string>(nameof(FontFamily));
        public static readonly BindableProperty SizeProperty = BP.Make<FontImageSource, double>(nameof(Size), 30d);
        public override bool IsEmpty => string.IsNullOrEmpty(Glyph);
        public string Glyph { get => Get<string>(GlyphProperty); set => SetValue(GlyphProperty, value); }
        public Color Color { get => Get<Color>(ColorProperty); set => SetValue(ColorProperty, value); }
        public string FontFamily { get => Get<string>(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
        [TypeConverter(typeof(FontSizeConverter))]
        public double Size { get => Get<double>(SizeProperty); set => SetValue(SizeProperty, value); }
    }

    [TypeConverter(typeof(BrushTypeConverter))]
    public abstract class Brush : Element
    {
        public static Brush Default => new SolidColorBrush(Color.Default);
        public static SolidColorBrush Transparent => new SolidColorBrush(Color.Transparent);
        public static SolidColorBrush Black => new SolidColorBrush(Color.Black);
        public static SolidColorBrush White => new SolidColorBrush(Color.White);
        public static SolidColorBrush Red => new SolidColorBrush(Color.Red);
        public static SolidColorBrush Gray => new SolidColorBrush(Color.Gray);
        public abstract bool IsEmpty { get; }
        public static bool IsNullOrEmpty(Brush brush) => brush == null || brush.IsEmpty;
        public static implicit operator Brush(Color color) => new SolidColorBrush(color);
    }
    public class SolidColorBrush : Brush
    {
        public static readonly BindableProperty ColorProperty = BP.Make<SolidColorBrush, Color>(nameof(Color), Color.Default);
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get => Get<Color>(ColorProperty); set => SetValue(ColorProperty, value); }
        public override bool IsEmpty => Color.IsDefault;
        public override bool Equals(object obj) => obj is SolidColorBrush b && b.Color == Color;
        public override int GetHashCode() => Color.GetHashCode();
    }

    public class MenuItem : Element
    {
        public static readonly BindableProperty TextProperty = BP.Make<MenuItem, string>(nameof(Text));
        public static readonly BindableProperty CommandProperty = BP.Make<MenuItem, ICommand>(nameof(Command));
        public static readonly BindableProperty CommandParameterProperty = BP.Make<MenuItem, object>(nameof(CommandParameter));
        public static readonly BindableProperty IsDestructiveProperty = BP.Make<MenuItem, bool>(nameof(IsDestructive), false);
        public static readonly BindableProperty IconImageSourceProperty = BP.Make<MenuItem, ImageSource>(nameof(IconImageSource));
        public static readonly BindableProperty IsEnabledProperty = BP.Make<MenuItem, bool>(nameof(IsEnabled), true);
        public string Text { get => Get<string>(TextProperty); set => SetValue(TextProperty, value); }
        public ICommand Command { get => Get<ICommand>(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        public bool IsDestructive { get => Get<bool>(IsDestructiveProperty); set => SetValue(IsDestructiveProperty, value); }
        public ImageSource IconImageSource { get => Get<ImageSource>(IconImageSourceProperty); set => SetValue(IconImageSourceProperty, value); }
        [Obsolete] public FileImageSource Icon { get => IconImageSource as FileImageSource; set => IconImageSource = value; }
        public bool IsEnabled { get => Get<bool>(IsEnabledProperty) && (Command == null || Command.CanExecute(CommandParameter)); set => SetValue(IsEnabledProperty, value); }
        public event EventHandler Clicked;
        protected virtual void OnClicked() => Clicked?.Invoke(this, EventArgs.Empty);
        /// <summary>A tap on the item: runs Command and raises Clicked.</summary>
        public void Activate()
        {
            if (!IsEnabled) return;
            Cmd.Run(Command, CommandParameter);
            OnClicked();
        }
    }
    public class ToolbarItem : MenuItem
    {
        public ToolbarItem() { }
        public ToolbarItem(string name, string icon, Action activated, ToolbarItemOrder order = ToolbarItemOrder.Default, int priority = 0)
        {
            Text = name; if (icon != null) IconImageSource = icon; if (activated != null) Clicked += (s, e) => activated(); Order = order; Priority = priority;
        }
        public ToolbarItemOrder Order { get; set; }
        public int Priority { get; set; }
    }
}

namespace Xamarin.Forms.Shapes
{
    public enum PenLineCap { Flat, Square, Round }
    public enum PenLineJoin { Miter, Bevel, Round }
    public enum Stretch { None, Fill, Uniform, UniformToFill }
    public abstract class Shape : View
    {
        public static readonly BindableProperty FillProperty = BP.Make<Shape, Brush>(nameof(Fill));
        public static readonly BindableProperty StrokeProperty = BP.Make<Shape, Brush>(nameof(Stroke));
        public static readonly BindableProperty StrokeThicknessProperty = BP.Make<Shape, double>(nameof(StrokeThickness), 1d);
        public static readonly BindableProperty StrokeDashArrayProperty = BP.Make<Shape, DoubleCollection>(nameof(StrokeDashArray));
        public static readonly BindableProperty StrokeLineCapProperty = BP.Make<Shape, PenLineCap>(nameof(StrokeLineCap), PenLineCap.Flat);
        public static readonly BindableProperty StrokeLineJoinProperty = BP.Make<Shape, PenLineJoin>(nameof(StrokeLineJoin), PenLineJoin.Miter);
        public static readonly BindableProperty AspectProperty = BP.Make<Shape, Stretch>(nameof(Aspect), Stretch.None);
        public Brush Fill { get => Get<Brush>(FillProperty); set => SetValue(FillProperty, value); }
        public Brush Stroke { get => Get<Brush>(StrokeProperty); set => SetValue(StrokeProperty, value); }
        public double StrokeThickness { get => Get<double>(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
        public DoubleCollection StrokeDashArray { get => Get<DoubleCollection>(StrokeDashArrayProperty); set => SetValue(StrokeDashArrayProperty, value); }
        public PenLineCap StrokeLineCap { get => Get<PenLineCap>(StrokeLineCapProperty); set => SetValue(StrokeLineCapProperty, value); }
        public PenLineJoin StrokeLineJoin { get => Get<PenLineJoin>(StrokeLineJoinProperty); set => SetValue(StrokeLineJoinProperty, value); }
        public Stretch Aspect { get => Get<Stretch>(AspectProperty); set => SetValue(AspectProperty, value); }
    }
    public sealed class Ellipse : Shape { }
    public sealed class Rectangle : Shape
    {
        public static readonly BindableProperty RadiusXProperty = BP.Make<Rectangle, double>(nameof(RadiusX), 0d);
        public static readonly BindableProperty RadiusYProperty = BP.Make<Rectangle, double>(nameof(RadiusY), 0d);
        public double RadiusX { get => Get<double>(RadiusXProperty); set => SetValue(RadiusXProperty, value); }
        public double RadiusY { get => Get<double>(RadiusYProperty); set => SetValue(RadiusYProperty, value); }
    }
    public sealed class Line : Shape
    {
        public static readonly BindableProperty X1Property = BP.Make<Line, double>(nameof(X1), 0d);
        public static readonly BindableProperty Y1Property = BP.Make<Line, double>(nameof(Y1), 0d);
        public static readonly BindableProperty X2Property = BP.Make<Line, double>(nameof(X2), 0d);
        public static readonly BindableProperty Y2Property = BP.Make<Line, double>(nameof(Y2), 0d);
        public double X1 { get => Get<double>(X1Property); set => SetValue(X1Property, value); }
        public double Y1 { get => Get<double>(Y1Property); set => SetValue(Y1Property, value); }
        public double X2 { get => Get<double>(X2Property); set => SetValue(X2Property, value); }
        public double Y2 { get => Get<double>(Y2Property); set => SetValue(Y2Property, value); }
    }
    [TypeConverter(typeof(DoubleCollectionConverter))]
    public sealed class DoubleCollection : ObservableCollection<double>
    {
        public DoubleCollection() { }
        public DoubleCollection(double[] values) : base(values) { }
        public static implicit operator DoubleCollection(double[] d) => new DoubleCollection(d);
    }
}
