// Stand-in for Xamarin.Forms: gesture recognizers with the Send* methods the device uses (tap, click, swipe; pan/pinch/drag/drop events).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Xamarin.Forms
{
    /// <summary>
    /// Recognizers here detect nothing themselves: the device calls a Send method with a gesture it
    /// has already recognised, and that method raises the matching event. Tap, click and swipe also
    /// run their command, and click and swipe first drop buttons or directions that the
    /// recognizer's mask does not include. Pan and pinch only report a status (started, running,
    /// completed, canceled) with totals or a scale. Drag starting and drop pass their data through
    /// a DataPackage, which is read back through a DataPackageView.
    /// </summary>
    public interface IGestureRecognizer : System.ComponentModel.INotifyPropertyChanged { }
    public class GestureRecognizer : Element, IGestureRecognizer { }

    public class TappedEventArgs : EventArgs { public TappedEventArgs(object parameter) { Parameter = parameter; } public object Parameter { get; } }

    public sealed class TapGestureRecognizer : GestureRecognizer
    {
        public static readonly BindableProperty CommandProperty = BP.Make<TapGestureRecognizer, ICommand>(nameof(Command));
        public static readonly BindableProperty CommandParameterProperty = BP.Make<TapGestureRecognizer, object>(nameof(CommandParameter));
        public static readonly BindableProperty NumberOfTapsRequiredProperty = BP.Make<TapGestureRecognizer, int>(nameof(NumberOfTapsRequired), 1);
        public TapGestureRecognizer() { }
        public TapGestureRecognizer(Action<View> tapped) { Tapped += (s, e) => tapped((View)s); }
        public TapGestureRecognizer(Action<View, object> tappedCallback) { Tapped += (s, e) => tappedCallback((View)s, ((TappedEventArgs)e).Parameter); }
        public ICommand Command { get => Get<ICommand>(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        public int NumberOfTapsRequired { get => Get<int>(NumberOfTapsRequiredProperty); set => SetValue(NumberOfTapsRequiredProperty, value); }
        public event EventHandler Tapped;
        /// <summary>A tap on <paramref name="sender"/>: runs Command (if it can execute) and raises Tapped (sender = the view).</summary>
        public void SendTapped(View sender)
        {
            Cmd.Run(Command, CommandParameter);
            Tapped?.Invoke(sender, new TappedEventArgs(CommandParameter));
        }
    }

    [Flags] public enum ButtonsMask { Primary = 1, Secondary = 2 }
    public sealed class ClickGestureRecognizer : GestureRecognizer
    {
        public static readonly BindableProperty CommandProperty = BP.Make<ClickGestureRecognizer, ICommand>(nameof(Command));
        public static readonly BindableProperty CommandParameterProperty = BP.Make<ClickGestureRecognizer, object>(nameof(CommandParameter));
        public static readonly BindableProperty NumberOfClicksRequiredProperty = BP.Make<ClickGestureRecognizer, int>(nameof(NumberOfClicksRequired), 1);
        public static readonly BindableProperty ButtonsProperty = BP.Make<ClickGestureRecognizer, ButtonsMask>(nameof(Buttons), ButtonsMask.Primary);
        public ICommand Command { get => Get<ICommand>(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        public int NumberOfClicksRequired { get => Get<int>(NumberOfClicksRequiredProperty); set => SetValue(NumberOfClicksRequiredProperty, value); }
        public ButtonsMask Buttons { get => Get<ButtonsMask>(ButtonsProperty); set => SetValue(ButtonsProperty, value); }
        public event EventHandler Clicked;
        public void SendClicked(View sender, ButtonsMask buttons = ButtonsMask.Primary)
        {
            if ((Buttons & buttons) == 0) return;
            Cmd.Run(Command, CommandParameter);
            Clicked?.Invoke(sender, new ClickedEventArgs(buttons, CommandParameter));
        }
    }
    public class ClickedEventArgs : EventArgs
    {
        public ClickedEventArgs(ButtonsMask buttons, object commandParameter) { Buttons = buttons; Parameter = commandParameter; }
        public ButtonsMask Buttons { get; }
        public object Parameter { get; }
    }

    public class SwipedEventArgs : EventArgs
    {
        public SwipedEventArgs(object parameter, SwipeDirection direction) { Parameter = parameter; Direction = direction; }
        public object Parameter { get; }
        public SwipeDirection Direction { get; }
    }
    public sealed class SwipeGestureRecognizer : GestureRecognizer
    {
        public static readonly BindableProperty CommandProperty = BP.Make<SwipeGestureRecognizer, ICommand>(nameof(Command));
        public static readonly BindableProperty CommandParameterProperty = BP.Make<SwipeGestureRecognizer, object>(nameof(CommandParameter));
        public static readonly BindableProperty DirectionProperty = BP.Make<SwipeGestureRecognizer, SwipeDirection>(nameof(Direction), default(SwipeDirection));
        public static readonly BindableProperty ThresholdProperty = BP.Make<SwipeGestureRecognizer, uint>(nameof(Threshold), 100u);
        public ICommand Command { get => Get<ICommand>(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        public SwipeDirection Direction { get => Get<SwipeDirection>(DirectionProperty); set => SetValue(DirectionProperty, value); }
        public uint Threshold { get => Get<uint>(ThresholdProperty); set => SetValue(ThresholdProperty, value); }
        public event EventHandler<SwipedEventArgs> Swiped;
        /// <summary>A swipe on <paramref name="sender"/>: only a direction this recognizer listens to raises Swiped and runs Command.</summary>
        public void SendSwiped(View sender, SwipeDirection direction)
        {
            if ((Direction & direction) == 0) return;
            Cmd.Run(Command, CommandParameter);
            Swiped?.Invoke(sender, new SwipedEventArgs(CommandParameter, direction));
        }
    }

    public class PanUpdatedEventArgs : EventArgs
    {
        public PanUpdatedEventArgs(GestureStatus type, int gestureId, double totalx, double totaly) { StatusType = type; GestureId = gestureId; TotalX = totalx; TotalY = totaly; }
        public PanUpdatedEventArgs(GestureStatus type, int gestureId) : this(type, gestureId, 0, 0) { }
        public GestureStatus StatusType { get; }
        public int GestureId { get; }
        public double TotalX { get; }
        public double TotalY { get; }
    }
    public class PanGestureRecognizer : GestureRecognizer
    {
        public static readonly BindableProperty TouchPointsProperty = BP.Make<PanGestureRecognizer, int>(nameof(TouchPoints), 1);
        public int TouchPoints { get => Get<int>(TouchPointsProperty); set => SetValue(TouchPointsProperty, value); }
        public event EventHandler<PanUpdatedEventArgs> PanUpdated;
        public void SendPan(Element sender, double totalX, double totalY, int gestureId) => PanUpdated?.Invoke(sender, new PanUpdatedEventArgs(GestureStatus.Running, gestureId, totalX, totalY));
        public void SendPanStarted(Element sender, int gestureId) => PanUpdated?.Invoke(sender, new PanUpdatedEventArgs(GestureStatus.Started, gestureId));
        public void SendPanCompleted(Element sender, int gestureId) => PanUpdated?.Invoke(sender, new PanUpdatedEventArgs(GestureStatus.Completed, gestureId));
        public void SendPanCanceled(Element sender, int gestureId) => PanUpdated?.Invoke(sender, new PanUpdatedEventArgs(GestureStatus.Canceled, gestureId));
    }

    public class PinchGestureUpdatedEventArgs : EventArgs
    {
        public PinchGestureUpdatedEventArgs(GestureStatus status, double scale, Point origin) { Status = status; Scale = scale; ScaleOrigin = origin; }
        public PinchGestureUpdatedEventArgs(GestureStatus status) : this(status, 1, default(Point)) { }
        public double Scale { get; } = 1;
        public Point ScaleOrigin { get; }
        public GestureStatus Status { get; }
    }
    public sealed class PinchGestureRecognizer : GestureRecognizer
    {
        public event EventHandler<PinchGestureUpdatedEventArgs> PinchUpdated;
        public void SendPinch(Element sender, double scale, Point currentScalePoint) => PinchUpdated?.Invoke(sender, new PinchGestureUpdatedEventArgs(GestureStatus.Running, scale, currentScalePoint));
        public void SendPinchStarted(Element sender, Point initialScalePoint) => PinchUpdated?.Invoke(sender, new PinchGestureUpdatedEventArgs(GestureStatus.Started, 1, initialScalePoint));
        public void SendPinchEnded(Element sender) => PinchUpdated?.Invoke(sender, new PinchGestureUpdatedEventArgs(GestureStatus.Completed));
        public void SendPinchCanceled(Element sender) => PinchUpdated?.Invoke(sender, new PinchGestureUpdatedEventArgs(GestureStatus.Canceled));
    }

    public class DataPackagePropertySet : Dictionary<string, object> { }
    public class DataPackage
    {
        public DataPackagePropertySet Properties { get; } = new DataPackagePropertySet();
        public ImageSource Image { get; set; }
        public string Text { get; set; }
        public DataPackageView View => new DataPackageView(this);
    }
    public class DataPackageView
    {
        readonly DataPackage _p;
        internal DataPackageView(DataPackage p) { _p = p; }
        public DataPackagePropertySet Properties => _p.Properties;
        public Task<ImageSource> GetImageAsync() => Task.FromResult(_p.Image);
        public Task<string> GetTextAsync() => Task.FromResult(_p.Text);
    }
    public class DragStartingEventArgs : EventArgs
    {
        public bool Handled { get; set; }
        public bool Cancel { get; set; }
        public DataPackage Data { get; } = new DataPackage();
    }
    public class DropCompletedEventArgs : EventArgs { }
    public class DragEventArgs : EventArgs
    {
        public DragEventArgs(DataPackage dataPackage) { Data = dataPackage; }
        public DataPackage Data { get; }
        public DataPackageOperation AcceptedOperation { get; set; } = DataPackageOperation.Copy;
    }
    public class DropEventArgs : EventArgs
    {
        public DropEventArgs(DataPackageView view) { Data = view; }
        public DataPackageView Data { get; }
        public bool Handled { get; set; }
    }
    public class DragGestureRecognizer : GestureRecognizer
    {
        public static readonly BindableProperty CanDragProperty = BP.Make<DragGestureRecognizer, bool>(nameof(CanDrag), true);
        public static readonly BindableProperty DragStartingCommandProperty = BP.Make<DragGestureRecognizer, ICommand>(nameof(DragStartingCommand));
        public static readonly BindableProperty DropCompletedCommandProperty = BP.Make<DragGestureRecognizer, ICommand>(nameof(DropCompletedCommand));
        public bool CanDrag { get => Get<bool>(CanDragProperty); set => SetValue(CanDragProperty, value); }
        public ICommand DragStartingCommand { get => Get<ICommand>(DragStartingCommandProperty); set => SetValue(DragStartingCommandProperty, value); }
        public ICommand DropCompletedCommand { get => Get<ICommand>(DropCompletedCommandProperty); set => SetValue(DropCompletedCommandProperty, value); }
        public event EventHandler<DragStartingEventArgs> DragStarting;
        public event EventHandler<DropCompletedEventArgs> DropCompleted;
        /// <summary>Starts a drag from <paramref name="sender"/>; the package is null when the drag is cancelled or not allowed.</summary>
        public DataPackage SendDragStarting(View sender)
        {
            if (!CanDrag) return null;
            var args = new DragStartingEventArgs();
            Cmd.Run(DragStartingCommand, null);
            DragStarting?.Invoke(sender, args);
            return args.Cancel ? null : args.Data;
        }
        public void SendDropCompleted(DropCompletedEventArgs args) { Cmd.Run(DropCompletedCommand, null); DropCompleted?.Invoke(this, args); }
    }
    public class DropGestureRecognizer : GestureRecognizer
    {
        public static readonly BindableProperty AllowDropProperty = BP.Make<DropGestureRecognizer, bool>(nameof(AllowDrop), true);
        public static readonly BindableProperty DropCommandProperty = BP.Make<DropGestureRecognizer, ICommand>(nameof(DropCommand));
        public bool AllowDrop { get => Get<bool>(AllowDropProperty); set => SetValue(AllowDropProperty, value); }
        public ICommand DropCommand { get => Get<ICommand>(DropCommandProperty); set => SetValue(DropCommandProperty, value); }
        public event EventHandler<DragEventArgs> DragOver, DragLeave;
        public event EventHandler<DropEventArgs> Drop;
        /// <summary>
        /// Handled is not read here. In Xamarin.Forms, a drop that no handler marks as handled
        /// copies the dropped text or image into the target view.
        /// </summary>
        public Task SendDrop(DropEventArgs args)
        {
            if (!AllowDrop) return Task.CompletedTask;
            Cmd.Run(DropCommand, null);
            Drop?.Invoke(this, args);
            return Task.CompletedTask;
        }
        public void SendDragOver(DragEventArgs args) => DragOver?.Invoke(this, args);
    }
}
