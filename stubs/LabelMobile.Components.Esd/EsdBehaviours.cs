// Stand-in (stubs/, compiled into the app) for the maker's component library LabelMobile.Components.Esd (not in the sources): the three behaviours
// DalveliaPage.xaml uses, on the app's own popups. Behaviours take the binding context of the view they are attached to.
using System.Windows.Input;
using PrisaRo.Overlays;
using Xamarin.Forms;

namespace LabelMobile.Components.Esd
{
    public abstract class EsdBehaviour<T> : Behavior<T> where T : View
    {
        protected T View { get; private set; }

        protected override void OnAttachedTo(T view)
        {
            base.OnAttachedTo(view);
            View = view;
            BindingContext = view.BindingContext;
            view.BindingContextChanged += (s, e) => BindingContext = view.BindingContext;
        }

        protected static BindableProperty Eigenschaft<TWert>(string name, BindingMode modus = BindingMode.OneWay, System.Action<BindableObject> geaendert = null)
            => BindableProperty.Create(name, typeof(TWert), typeof(EsdBehaviour<T>), default(TWert), modus, propertyChanged: (b, alt, neu) => geaendert?.Invoke(b));
    }

    // an overlay the view model opens by setting IsShown
    public abstract class EsdOverlayBehaviour : EsdBehaviour<View>
    {
        public static readonly BindableProperty IsShownProperty = Eigenschaft<bool>(nameof(IsShown), BindingMode.TwoWay, b => { var o = (EsdOverlayBehaviour)b; if (o.IsShown) o.Zeigen(); });
        public bool IsShown { get => (bool)GetValue(IsShownProperty); set => SetValue(IsShownProperty, value); }

        protected abstract void Zeigen();
    }

    public class EntryKeyDownBehavior : EsdBehaviour<Entry>
    {
        public static readonly BindableProperty CommandProperty = Eigenschaft<ICommand>(nameof(Command));
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }

        protected override void OnAttachedTo(Entry entry)
        {
            base.OnAttachedTo(entry);
            entry.Completed += (s, e) => { if (Command?.CanExecute(entry.Text) == true) Command.Execute(entry.Text); };
        }
    }

    public class AlertBehaviour : EsdOverlayBehaviour
    {
        public static readonly BindableProperty TextProperty = Eigenschaft<string>(nameof(Text));
        public static readonly BindableProperty AcceptCommandProperty = Eigenschaft<ICommand>(nameof(AcceptCommand));
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public ICommand AcceptCommand { get => (ICommand)GetValue(AcceptCommandProperty); set => SetValue(AcceptCommandProperty, value); }
        public string AcceptText { get; set; }
        public string RejectText { get; set; }

        protected override void Zeigen()
        {
            Popup.Show(Text, "", false, AcceptText, confirmAction: () => { IsShown = false; AcceptCommand?.Execute(null); }, cancelText: RejectText, cancelAction: () => IsShown = false);
        }
    }

    public class FormelOverlayBehaviour : EsdOverlayBehaviour
    {
        public static readonly BindableProperty FormelProperty = Eigenschaft<string>(nameof(Formel), BindingMode.TwoWay);
        public static readonly BindableProperty EvalResultProperty = Eigenschaft<double>(nameof(EvalResult), BindingMode.TwoWay);
        public static readonly BindableProperty FormelCommittedCommandProperty = Eigenschaft<ICommand>(nameof(FormelCommittedCommand));
        public string Formel { get => (string)GetValue(FormelProperty); set => SetValue(FormelProperty, value); }
        public double EvalResult { get => (double)GetValue(EvalResultProperty); set => SetValue(EvalResultProperty, value); }
        public ICommand FormelCommittedCommand { get => (ICommand)GetValue(FormelCommittedCommandProperty); set => SetValue(FormelCommittedCommandProperty, value); }
        public string Placeholder { get; set; }
        public string Instruction { get; set; }

        protected override void Zeigen()
        {
            FormelPopup.Show((formel, ergebnis) => { Formel = formel; EvalResult = ergebnis; FormelCommittedCommand?.Execute(null); }, Formel);
        }
    }
}
