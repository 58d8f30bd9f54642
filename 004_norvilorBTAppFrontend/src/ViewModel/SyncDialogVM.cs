/*
 * Drives a synchronization progress dialog through one shared instance. StartSync presents the
 * dialog, subscribes to the progress events and starts the sync with SyncResult as the callback.
 * Progress reports update a fraction and a status text for the view. The result closes the dialog
 * and, depending on the outcome, resets the progress, opens the terms page, shows a message or
 * handles an access failure by logging out.
 */
using norvilor.BTApp.Frontend.Dialogs;
using norvilor.BTApp.Frontend.ViewModel.Base;
using norvilor.BTApp.Foundation.Models.DataAccess;
using System;
using System.Linq;
using System.Windows.Input;
using NLog;
using Xamarin.Forms;
using norvilor.BTApp.Frontend.Helper;
using norvilor.BTApp.Foundation.ApiConnection;
using System.Runtime.ExceptionServices;
using norvilor.BTApp.Frontend.Pages;

namespace norvilor.BTApp.Frontend.ViewModel
{
    public class SyncDialogVM : VMBase
    {
        private static readonly object singletonLock = new object();
        private static SyncDialogVM _instance = null;
        private INavigation Navigation;
        SyncDialog syncView;
        /// <summary>
        /// The first read creates the instance inside the lock; later reads return the same object,
        /// so the stored navigation and dialog carry over until the next StartSync replaces them.
        /// </summary>
        public static SyncDialogVM Instance
        {
            get
            {
                lock (singletonLock)
                {
                    if (_instance == null)
                    {
                        _instance = new SyncDialogVM();
                    }
                    return _instance;
                }
            }
        }

        private bool syncActive;

        public bool SyncActive
        {
            get
            {
                return syncActive;
            }
            set
            {
                // Raises a change only when the value differs.
                if (syncActive != value)
                {
                    syncActive = value;
                    OnPropertyChanged(nameof(SyncActive));
                }
            }
        }
        private double syncProgressStatus;
        public double SyncProgressStatus
        {
            get
            {
                return syncProgressStatus;
            }
            private set
            {
                syncProgressStatus = value;
                OnPropertyChanged(nameof(SyncProgressStatus));
            }
        }
        private string syncState;
        public string SyncState
        {
            get
            {
                return syncState;
            }
            private set
            {
                syncState = value;
                OnPropertyChanged(nameof(SyncState));
            }
        }

        public ICommand CancelSyncCommand
        {
            get
            {
                return new Command(c => CancelSyncAction());
            }
        }

        private void CancelSyncAction()
        {
            SynchronizationManager.CancelSynchronization(false);
        }

        /// <summary>
        /// Handlers are removed before they are added, so each sync has one set of handlers on
        /// the shared instance.
        /// </summary>
        public void StartSync(INavigation navigation, SyncDialog view, bool isFullSync)

        {
            Navigation = navigation;
            syncView = view;
            SynchronizationManager.ProgressReported -= SynchronizationManager_ProgressReported;
            SynchronizationManager.ProgressReported += SynchronizationManager_ProgressReported;
            SynchronizationManager.ProcessCompleted -= SynchronizationManager_ProcessCompleted;
            SynchronizationManager.ProcessCompleted += SynchronizationManager_ProcessCompleted;
            DialogHandler.PresentDialog(syncView, Navigation);
            SynchronizationManager.StartSynchronization(UserDataAccess.GetUser.UserModel, isFullSync, SyncResult);
        }

        private void SynchronizationManager_ProcessCompleted(object sender, SynchronizationProcessCompletedEventArgs e)
        {
            
        }
        
        private void SynchronizationManager_ProgressReported(object sender, SynchronizationProgressReportedEventArgs e)
        {
            // Reports with no processed items or an unknown total leave the display as it is.
            // Example: 30 of 120 items gives 0.25 and a text of the stage name followed by " : 25
            // %".
            if (e.Report.ProcessedItems > 0 )
            {
                if (e.Report.TotalItems != null)
                {
                    // The cast to double keeps the integer division from truncating to 0.
                    SyncProgressStatus = (double)e.Report.ProcessedItems / e.Report.TotalItems.Value;
                    SyncState = e.Report.Stage.ToString() + " : " + Math.Round(SyncProgressStatus * 100).ToString() + " %"; 
                }              
            }
        }
        
        private async void SyncResult(SynchronizationResult result)
        {
            // On completion the progress is cleared, and a user with no customer id is sent on to
            // the terms page.
            if (result.ResultType.Equals(SynchronizationResultType.Completed))
            {
                DialogHandler.CloseDialog(syncView, Navigation);
                SyncProgressStatus = 0.0;
                SyncState = String.Empty;
                if (string.IsNullOrEmpty(UserDataAccess.GetUser.UserModel.CustomerId))
                {
                  await Navigation.PushAsync(new ToSPage());
                }
            } 
            else if (result.ResultType.Equals(SynchronizationResultType.Cancelled))
            {               
                DialogHandler.CloseDialog(syncView, Navigation);               
                await MessageBox.ShowMessageBoxAsync("", ResourceLoader.Instance["SyncCancelled"], ResourceLoader.Instance["Ok"]);
                SyncProgressStatus = 0.0;
                SyncState = " 0%"; 
            } 
            else
            {               
                    DialogHandler.CloseDialog(syncView, Navigation);
                // Any result other than Completed or Cancelled is handled as a failure through its
                // exception.
                CheckException(result.Exception);                                   
            }           
        }
                
        private async void CheckException(ExceptionDispatchInfo exceptionInfo)
        {
            // The innermost exception decides: an access failure leads to logout, anything else
            // just shows its message.
            if (exceptionInfo.SourceException.GetBaseException() is UnauthorizedAccessException)
            {                
                await MessageBox.ShowMessageBoxAsync("", ResourceLoader.Instance["UnAuthorizedExceptionInfo"], ResourceLoader.Instance["LoginDialog_Error_Ok"]);
                var user = UserDataAccess.GetUser.UserModel;
                AuthRequestResult result = await AuthenticationManager.Instance.Logout(user.ApiKey);

                // The user is deleted and the login page shown when logout succeeds or its
                // response contains "Unauthorized".
                if (result.IsSuccess || result.Response.Contains("Unauthorized"))
                {
                    UserDataAccess.DeleteUser();
                    // Setting MainPage to a new NavigationPage drops the whole current page stack.
                    Application.Current.MainPage = new NavigationPage(new LoginDialog());
                }
            }
            else
            {
                await MessageBox.ShowMessageBoxAsync("", exceptionInfo.SourceException.Message, ResourceLoader.Instance["Ok"]);
            }            
        }
    }
}
