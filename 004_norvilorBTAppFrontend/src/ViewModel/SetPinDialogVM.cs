/*
 * A single shared view model for the PIN entry dialog, driven by PinStatus events from
 * DataTransfer and sending PINs through the active ComAdapter. An MLInput event with the stored
 * PIN "0000" opens EnterPINDialog to ask for a new PIN; any other stored PIN is sent again as
 * UserInput on a background task. An InvalidPin event reopens the dialog with an invalid-PIN text,
 * and blocked states show an alert that includes the timeout. Inside the dialog, SendPinCommand
 * stores and sends a four-character PIN, or, when the input is empty, confirms a reset that sends
 * "0000" as ComputerInput. SetNavigationData supplies the navigation that DialogHandler uses to
 * present and close the dialog.
 */
using norvilor.BTApp.Foundation;
using norvilor.BTApp.Foundation.BTConnection;
using norvilor.BTApp.Frontend.Dialogs;
using norvilor.BTApp.Frontend.Helper;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.ViewModel
{
    public class SetPinDialogVM : Base.VMBase
    {
        /// <summary>
        /// Guards the lazy creation in PinDialogVM, so concurrent first reads produce one instance.
        /// </summary>
        private static readonly object setPinDialogVMLock = new object();
        private static SetPinDialogVM _setPinDialogVM = null;
        /// <summary>
        /// string.Format with only the resource text returns that text; these are the initial title
        /// and content.
        /// </summary>
        private string title = string.Format(ResourceLoader.Instance["SetPinDialog_Title"]);
        private string content = string.Format(ResourceLoader.Instance["SetPinDialog_Content"]);
        private INavigation navigation;
        private string newPinValue;
        /// <summary>
        /// A copy of DataTransfer.Instance.Pin, taken in the constructor and refreshed at the start
        /// of every status event.
        /// </summary>
        private string pin;
        private EnterPINDialog pinEnterDialog;

        private SetPinDialogVM()
        {
            this.pin = DataTransfer.Instance.Pin;
            // Removing before adding keeps exactly one subscription of this handler on the
            // DataTransfer event.
            DataTransfer.Instance.PinStatusEvent -= Instance_PinStatusEvent;
            DataTransfer.Instance.PinStatusEvent += Instance_PinStatusEvent;
        }

        public static SetPinDialogVM PinDialogVM
        {
            get
            {
                lock (setPinDialogVMLock)
                {
                    if (_setPinDialogVM == null)
                    {
                        _setPinDialogVM = new SetPinDialogVM();
                    }
                    return _setPinDialogVM;
                }
            }
        }

        #region Properties

        public bool IsSaveEnabled
        {
            get
            {
                // True only for exactly four characters that are not all whitespace. For example,
                // "1234" gives true, while "123" and "    " give false.
                return !string.IsNullOrWhiteSpace(this.PinValueNew) && this.PinValueNew.Length == 4;
            }
        }

        public string PinValueNew
        {
            get
            {
                return this.newPinValue;
            }

            set
            {
                if (this.newPinValue != value)
                {
                    this.newPinValue = value;
                    OnPropertyChanged("PinValueNew");
                    // IsSaveEnabled is derived from PinValueNew, so it is raised alongside it.
                    OnPropertyChanged("IsSaveEnabled");
                }
            }
        }

        public string Title
        {
            get
            {
                return this.title;
            }

            set
            {
                this.title = value;
                OnPropertyChanged("Title");
            }
        }

        public string Content
        {
            get
            {
                return this.content;
            }

            set
            {
                this.content = value;
                OnPropertyChanged("Content");
            }
        }

        #endregion Properties

        public void SetNavigationData(INavigation navigation)
        {
            this.navigation = navigation;
        }

        /// <summary>
        /// Besides handling DataTransfer events, SendPinAction calls this directly, and the MLInput
        /// branch calls it again on a worker task.
        /// </summary>
        public void Instance_PinStatusEvent(object sender, PinStatus e)
        {
            this.pin = DataTransfer.Instance.Pin;

            switch (e)
            {
                // Forwards whatever PIN DataTransfer currently holds to the adapter as user input.
                case PinStatus.UserInput:
                    CommunicationManager.Instance.ComAdapter.SendPinData(PinStatus.UserInput, DataTransfer.Instance.Pin);
                    break;

                case PinStatus.MLInput:
                    // "0000" is the value SendPinAction writes on a reset; in that case the dialog
                    // asks for a new PIN. PinValueNew is cleared, so saving stays disabled until
                    // four characters are typed.
                    if (this.pin == "0000")
                    {
                        this.Title = string.Format(ResourceLoader.Instance["SetPinDialog_Title"]);
                        this.Content = string.Format(ResourceLoader.Instance["SetPinDialog_Content"]);
                        this.PinValueNew = null;

                        this.pinEnterDialog = new EnterPINDialog();
                        DialogHandler.PresentDialog(pinEnterDialog, this.navigation);
                    }
                    else
                    {
                        // Re-enters this handler as UserInput on a worker thread, which sends the
                        // stored PIN to the adapter.
                        Task.Run(() =>
                        {
                            Instance_PinStatusEvent(this, PinStatus.UserInput);
                        });
                    }

                    break;

                case PinStatus.ComputerInput:
                    CommunicationManager.Instance.ComAdapter.SendPinData(PinStatus.ComputerInput, DataTransfer.Instance.Pin);
                    break;

                case PinStatus.ValidPin:
                    // A valid PIN needs no action.
                    break;

                case PinStatus.BlockedPin:
                case PinStatus.InvalidFormerPin:
                    // The alert is marshalled to the main thread because this handler can run on a
                    // worker task. PinTimeOut is formatted into the message.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Application.Current.MainPage.DisplayAlert("",
                            string.Format(ResourceLoader.Instance["SetPinDialog_PinBlocked"], DataTransfer.Instance.PinTimeOut), ResourceLoader.Instance["Ok"]);
                    });
                    break;

                case PinStatus.InvalidPin:
                    // Unlike MLInput, PinValueNew is not cleared here, so the previous entry stays
                    // in the reopened dialog.
                    this.Title = string.Format(ResourceLoader.Instance["SetPinDialog_Title"]);
                    this.Content = string.Format(ResourceLoader.Instance["SetPinDialog_InvalidPinTitle"]);

                    this.pinEnterDialog = new EnterPINDialog();
                    DialogHandler.PresentDialog(pinEnterDialog, this.navigation);
                    break;
            }
        }

        #region Commands

        public ICommand SendPinCommand
        {
            get
            {
                // A new command is built on each get.
                return new Xamarin.Forms.Command(async () =>
                {
                    await this.SendPinAction();
                });
            }
        }

        public ICommand CloseCommand
        {
            get
            {
                return new Xamarin.Forms.Command(() =>
                {
                    // Closes the dialog instance most recently presented by this view model.
                    DialogHandler.CloseDialog(this.pinEnterDialog, this.navigation);
                });
            }
        }

        #endregion Commands

        private async Task SendPinAction()
        {
            // Empty or whitespace-only input is treated as a request to reset the PIN.
            if (string.IsNullOrWhiteSpace(this.PinValueNew))
            {
                var resetConfirmed = await Application.Current.MainPage.DisplayAlert(ResourceLoader.Instance["SetPinDialog_ResetPinTitle"],
                            string.Format(ResourceLoader.Instance["SetPinDialog_ResetPinConfirm"]), ResourceLoader.Instance["Accept"], ResourceLoader.Instance["Cancel"]);
                if (resetConfirmed)
                {
                    // On confirmation the PIN is reset to "0000", sent as ComputerInput, and the
                    // dialog is closed. Cancelling leaves the dialog open.
                    DataTransfer.Instance.Pin = "0000";
                    CommunicationManager.Instance.ComAdapter.SendPinData(PinStatus.ComputerInput, DataTransfer.Instance.Pin);
                    DialogHandler.CloseDialog(this.pinEnterDialog, this.navigation);
                }
            }
            else if (this.PinValueNew.Length != 4)
            {
                await Application.Current.MainPage.DisplayAlert(ResourceLoader.Instance["SetPinDialog_PinFailedTitle"],
                            ResourceLoader.Instance["SetPinDialog_PinFailedInfo"], ResourceLoader.Instance["Ok"]);

                return;
            }
            else
            {
                // Stored before the handler call, because the UserInput case sends
                // DataTransfer.Instance.Pin rather than PinValueNew.
                DataTransfer.Instance.Pin = PinValueNew;
                Instance_PinStatusEvent(this, PinStatus.UserInput);
                DialogHandler.CloseDialog(this.pinEnterDialog, this.navigation);
            }
        }
    }
}
