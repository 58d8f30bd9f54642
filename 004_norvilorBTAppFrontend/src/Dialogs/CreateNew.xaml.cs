/*
 * Popup that collects one text value for the EditorOptions passed in. On OK it sends a NewPAP
 * holding the text and option through MessagingCenter under "CreateNew", clears the field and
 * closes itself through DialogHandler.
 */
using System;
using norvilor.BTApp.Frontend.Controls;
using norvilor.BTApp.Frontend.Helper;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend.Dialogs
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CreateNew : DialogView
    {
        private EditorOptions createNewValueFor;

        public override PresentationMode PresentationMode => PresentationMode.Popup;

        public override Size DialogSize => Size.Zero;

        public override bool IsClosable => true;

        public override string Title => ResourceLoader.Instance["CreateNew_Title"];

        public CreateNew(EditorOptions option)
        {
            InitializeComponent();

            createNewValueFor = option;
        }

        private void NewField_TextChanged(object sender, TextChangedEventArgs e)
        {
            // For example, "   " trims to empty and disables OK, while " a " enables it.
            OkButton.IsEnabled = !string.IsNullOrWhiteSpace(e.NewTextValue.Trim());
        }

        private void OkButton_Clicked(object sender, EventArgs e)
        {
            var newPAP = new NewPAP();
            newPAP.NewValue = NewField.Text;
            newPAP.PAPOption = createNewValueFor;
            MessagingCenter.Send<CreateNew, NewPAP>(this, "CreateNew", newPAP);
            // Runs after the send, so the payload keeps the text. Clearing fires TextChanged with
            // empty text, which disables OK again.
            NewField.Text = string.Empty;
            DialogHandler.CloseDialog(this, Navigation);
        }

        public override void OnDialogDisappearing()
        {

        }
    }

    public class NewPAP
    {
        public string NewValue { get; set; }
        public EditorOptions PAPOption { get; set; }
    }
}
