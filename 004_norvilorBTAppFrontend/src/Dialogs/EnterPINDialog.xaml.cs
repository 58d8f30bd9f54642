/*
 * A closable popup dialog whose title and binding context both come from the same object,
 * ViewModel.SetPinDialogVM.PinDialogVM.
 */
using norvilor.BTApp.Frontend.Helper;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend.Dialogs
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class EnterPINDialog : DialogView
  {
    public override PresentationMode PresentationMode => PresentationMode.Popup;

    public override Size DialogSize => Size.Zero;

    public override bool IsClosable => true;

    public override string Title => ViewModel.SetPinDialogVM.PinDialogVM.Title;

    public EnterPINDialog()
    {
      InitializeComponent();

      SetBindingContext();
    }

    /// <summary>
    /// The property is read anew on each call, so calling this again rebinds the view if
    /// PinDialogVM has been replaced with a new instance.
    /// </summary>
    public void SetBindingContext()
    {
      BindingContext = ViewModel.SetPinDialogVM.PinDialogVM;
    }

    public override void OnDialogDisappearing()
    {
    }
  }
}
