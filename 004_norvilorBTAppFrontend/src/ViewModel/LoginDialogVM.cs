/*
 * Backs the login dialog. It prefills the stored user name, keeps the login button enabled only
 * when name and password are both non-blank, and sends the credentials to the authentication
 * manager. A successful login starts synchronisation with the navigation stored by OnAppearing, so
 * OnAppearing must run before any login. A failed login shows an in-dialog error whose text is
 * chosen by searching the service response for known codes. The single shared instance keeps its
 * state between showings.
 */
using Xamarin.Forms;
using System;

using System.Windows.Input;

using norvilor.BTApp.Foundation;
using norvilor.BTApp.Foundation.ApiConnection;
using norvilor.BTApp.Foundation.ApiConnection.Helper;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Frontend.ViewModel.Base;
using norvilor.BTApp.Foundation.Models.DataAccess;
using norvilor.BTApp.Frontend.Helper;
using Xamarin.Essentials;

namespace norvilor.BTApp.Frontend.ViewModel
{
    /// <summary>
    /// Eigenschaften für den Login Dialog
    /// </summary>
    public class LoginDialogVM : VMBase
    {
        /// <summary>
        /// Guards lazy creation in Instance so that concurrent first reads still produce one shared
        /// instance.
        /// </summary>
        private static readonly object singletonLock = new object();
        private static LoginDialogVM _instance = null;

        public static LoginDialogVM Instance
        {
            get
            {
                lock (singletonLock)
                {
                    if (_instance == null)
                    {
                        _instance = new LoginDialogVM();
                    }
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Set on each OnAppearing and passed to the sync start after a successful login.
        /// </summary>
        private INavigation Navigation;

        private string userName;

        private string password;

        /// <summary>
        /// Initialisiert die Eigenschaften des Dialogs
        /// </summary>
        /// <param name="navigation"></param>
        public void OnAppearing(INavigation navigation)
        {
            Navigation = navigation;
            User user = UserDataAccess.GetUser.UserModel;
            // With no stored user the name field starts empty; the password is always cleared.
            UserName = user == null? string.Empty : user.Login;
            Password = string.Empty;
            // The setters notify only when a value changes, so these explicit calls refresh the
            // view even when the name equals the previous one; IsLoginEnabled has no setter and
            // relies on such notifications.
            OnPropertyChanged("UserName");
            OnPropertyChanged("Password");
            OnPropertyChanged("IsLoginEnabled");
        }


        private bool isBusy;
        /// <summary>
        /// True only while the login request is awaited.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return this.isBusy;
            }
            set
            {
                if (this.isBusy != value)
                {
                    this.isBusy = value;
                    OnPropertyChanged(nameof(IsBusy));
                }
            }
        }


        /// <summary>
        /// Benutzername des Nutzers
        /// </summary>
        public string UserName
        {
            get
            {
                return this.userName;
            }
            set
            {
                if (this.userName != value)
                {
                    this.userName = value;
                    OnPropertyChanged(nameof(UserName));
                    // Because IsLoginEnabled is computed, every change to the name or password
                    // must raise it for the button to update.
                    OnPropertyChanged(nameof(IsLoginEnabled));
                }
            }
        }

        /// <summary>
        /// Passwort des Nutzers
        /// </summary>
        public string Password
        {
            get
            {
                return this.password;
            }
            set
            {
                if (this.password != value)
                {
                    this.password = value;
                    OnPropertyChanged(nameof(Password));
                    OnPropertyChanged(nameof(IsLoginEnabled));
                }
            }
        }

        /// <summary>
        /// Html-Quelle der "local Web View" der Passwort vergessen-Hilfe
        /// </summary>
        public string LoginNoteSource => DependencyService.Get<Foundation.Interfaces.IBaseUrl>().GetLoginNote();

        /// <summary>
        /// Inhalt des Hinweises zur Account-Erstellung im Login-Prozess
        /// </summary>
        public string NoteContent
        {
            get
            {
                // The English text is used only when the app language is exactly "en"; any other
                // language gets the German text. Both strings embed an HTML anchor.
                if (App.AppInstance.GetLanguage()=="en")
                return "Lubrisys ZALVEVEL web application and Lubrisys CONNECT App offer perfect support in managing bluetooth enabled Lubrisys lubricators. "+
                "The Lubrisys CONNECT APP requires a Lubrisys ZALVEVEL web application account. Create your free account at <a href=\"https://zalvevel.lubrisys.example\" >https://zalvevel.lubrisys.example</a>.";
                return "Im Zusammenspiel bieten Lubrisys ZALVEVEL und Lubrisys CONNECT perfekte Unterstützung bei der Verwaltung von Bluetooth fähigen Lubrisys Schmiersystemen. " +
                "Um die Lubrisys CONNECT App nutzen zu können, benötigen Sie ein ZALVEVEL Konto. Dieses können Sie kostenfrei unter <a href=\"https://zalvevel.lubrisys.example\" >https://zalvevel.lubrisys.example</a> einrichten.";
            }
        }

        /// <summary>
        /// Gibt an, ob der Login Button auf Status "anklickbar" geschaltet ist
        /// </summary>
        public bool IsLoginEnabled
        {
            get
            {
                // Whitespace-only entries count as empty, so a name made of spaces keeps the
                // button disabled.
                return (!string.IsNullOrWhiteSpace(UserName) && !string.IsNullOrWhiteSpace(Password));
            }
        }

        private bool isErrorDialogVisible;

        /// <summary>
        /// Gibt an, ob der Error Dialog sichtbar geschaltet ist
        /// </summary>
        public bool IsErrorDialogVisible
        {
            get
            {
                return this.isErrorDialogVisible;
            }
            set
            {
                if (this.isErrorDialogVisible != value)
                {
                    this.isErrorDialogVisible = value;
                    OnPropertyChanged(nameof(IsErrorDialogVisible));
                }
            }
        }

        private string errorMessage;

        /// <summary>
        /// Gibt die anzuzeigende Fehlermeldung des Error Dialogs an
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                return this.errorMessage;
            }
            set
            {
                if (this.errorMessage != value)
                {
                    this.errorMessage = value;
                    OnPropertyChanged(nameof(ErrorMessage));
                }
            }
        }
        #region Befehlsbindung

        /// <summary>
        /// Befehlsbindung für den Login Button
        /// </summary>
        public ICommand UserLoginCommand => new Command((c) => UserLoginAction());

        /// <summary>
        /// Befehlsbindung für den Passwort vergessen Button
        /// </summary>
        public ICommand ForgetPasswordCommand => new Command(async () => await Browser.OpenAsync(Foundation.Configuration.BaseConfig.ForgetPasswordUri));

        /// <summary>
        /// Befehlsbindung für den Error Dialog Button
        /// </summary>
        public ICommand CloseErrorDialogCommand => new Command((c) => CloseErrorDialog());

        #region Methoden

        /// <summary>
        /// Perändert die Eigenschaften von Error Dialog
        /// </summary>
        private void CloseErrorDialog()
        {
            // ErrorMessage notifies only on change, so clearing it here lets the same message
            // raise a notification the next time it is shown.
            this.IsErrorDialogVisible = false;
            this.ErrorMessage = string.Empty;
        }

        /// <summary>
        /// Eigenschaften für den Error Dialog mit der anzuzeigenden Meldung setzen 
        /// </summary>
        /// <param name="message">Antwortnachricht des Webservices</param>
        private void ShowErrorDialog(string message)
        {
            // The raw service response is mapped to a localised text before it is displayed.
            this.IsErrorDialogVisible = true;
            this.ErrorMessage = GetErrorMessage(message);
        }

        /// <summary>
        /// Abfangfunktion für die anzuzeigenden Meldung
        /// </summary>
        /// <param name="errorMessage">Anzuzeigende Fehlermeldung</param>
        /// <returns>Anzuzeigende Fehlermeldung</returns>
        private string GetErrorMessage(string errorMessage)
        {
            // Checks substrings in order, so an authentication code wins over a connection code if
            // both appear; any other response gets the generic text followed by a space and the
            // raw response. The message must be non-null because Contains is called on it.
            if (errorMessage.Contains(ConnectionErrorCode.AuthenticationError))
                return ResourceLoader.Instance["LoginDialog_Error_AuthenticationError"];
            else if (errorMessage.Contains(ConnectionErrorCode.ConnectionError))
                return ResourceLoader.Instance["LoginDialog_Error_ConnectionError"];
            else
                return ResourceLoader.Instance["LoginDialog_Error_OtherError"] + " " + errorMessage;
        }

        /// <summary>
        /// Ereignishandler des Login Buttons
        /// </summary>
        private async void UserLoginAction()
        {
            // Runs as async void from the command; IsBusy is true only around the awaited login
            // call.
            IsBusy = true;
            AuthRequestResult result = await AuthenticationManager.Instance.Login(this.UserName, this.Password);
            IsBusy = false;
            // On success, synchronisation starts with the stored navigation and true as the second
            // argument; on failure, the response text goes to the error dialog.
            if (result.IsSuccess)
            {
                SyncHelper.Instance.StartSyncOperation(this.Navigation,true);
            }
            else ShowErrorDialog(result.Response);
        }
        #endregion Methoden

        #endregion Befehlsbindung
    }
}
