using System;
using norvilor.BTApp.Foundation.ApiConnection;
using norvilor.BTApp.Frontend.Dialogs;
using norvilor.BTApp.Frontend.ViewModel;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.Helper
{
    /// <summary>
    /// Starts a synchronization together with its progress dialog.
    /// </summary>
    public class SyncHelper
    {
        private static readonly object singletonLock = new object();
        private static SyncHelper instance;

        public static SyncHelper Instance
        {
            get
            {
                lock (singletonLock)
                {
                    if (instance == null)
                    {
                        instance = new SyncHelper();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Does nothing while a synchronization runs.
        /// </summary>
        public void StartSyncOperation(INavigation navigation, bool includePictures)
        {
            if (SynchronizationManager.IsRunning)
            {
                return;
            }

            var dialog = new SyncDialog();
            try
            {
                SyncDialogVM.Instance.StartSync(navigation, dialog, includePictures);
            }
            catch (InvalidOperationException)
            {
                // Another synchronization started since the check above; its own dialog or
                // caller reports it.
                DialogHandler.CloseDialog(dialog, navigation);
            }
        }
    }
}
