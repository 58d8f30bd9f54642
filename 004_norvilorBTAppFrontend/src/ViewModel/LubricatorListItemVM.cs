/*
 * Row view model for a lubricator in the main list. It combines the stored lubricator, its latest
 * broadcast and the signed-in user's area to decide texts, icons and visibility. The constructor
 * subscribes to three events: broadcast received, lubricator changed in storage, and connection
 * changed. Each handler checks that the event concerns this row's Id, updates or replaces
 * Lubricator, and then calls RefreshProperty to raise PropertyChanged for the dependent
 * properties. Time-based values such as IsReceiving are only re-read by the UI when one of these
 * events triggers a refresh.
 */
using norvilor.BTApp.Foundation;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Models.DataAccess;
using norvilor.BTApp.Foundation.Support;
using norvilor.BTApp.Frontend.ViewModel.Base;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.ViewModel
{
    public class LubricatorListItemVM : VMBase
    {
        /// <summary>
        /// Public field that the event handlers replace with a freshly loaded copy from
        /// LubricatorAccess; the derived properties always read the current instance.
        /// </summary>
        public Lubricator Lubricator;

        public LubricatorBroadcastData LubricatorBroadcastData => Lubricator.BroadcastData;
        public string Id => Lubricator.Id;
        public string Point => Lubricator.Point;
        public string Area => Lubricator.Area;
        public string Plant => Lubricator.Plant;
        public LubricatorConnectionState ConnectionState => Lubricator.ConnectionState;
        /// <summary>
        /// Connection is allowed for lubricators in the user's area, and also for any lubricator
        /// that is not configured or has no broadcast data.
        /// </summary>
        public bool IsConnectionAllowed => IsSelectedUserArea || !IsInitialized;

        /// <summary>
        /// True only when a user model exists, its AreaId is not blank, and it equals the
        /// lubricator's CustomerAreaId; a user without an area matches no lubricator.
        /// </summary>
        public bool IsSelectedUserArea => UserDataAccess.GetUser.UserModel != null && !string.IsNullOrWhiteSpace(UserDataAccess.GetUser.UserModel.AreaId) && Lubricator.CustomerAreaId == UserDataAccess.GetUser.UserModel.AreaId;
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reduces to "not receiving, and either
        /// unconfigured or outside the user's area"; a row heard within the last 12 seconds is
        /// never hidden.
        /// </summary>
        public bool ShouldBeHidden => IsInitialized && !IsSelectedUserArea && !IsReceiving || !IsInitialized && !IsReceiving;
        public string TypeVolume
        {
            get
            {
                if (LubricatorBroadcastData == null)
                {
                    return string.Empty;
                }

                // Enum names are used as display text: a blank drive shows only the canister size,
                // and otherwise the text is "drive - size".
                var drive = LubricatorBroadcastData.Drive.ToString();
                var canisterSize = LubricatorBroadcastData.CanisterSize.ToString();

                if (string.IsNullOrWhiteSpace(drive))
                {
                    return canisterSize;
                }

                return drive + (string.IsNullOrWhiteSpace(canisterSize) ? string.Empty : $" - {canisterSize}");
            }
        }
        public string RunTime
        {
            get
            {
                // With no broadcast or a RunTimeValue of 0, the "NoRunTime" text is used;
                // otherwise the value is followed by a unit resource whose key is
                // "ListItemVM_RunTime" plus the lower-cased base name, and a null base yields just
                // "ListItemVM_RunTime".
                var runTime = LubricatorBroadcastData == null || LubricatorBroadcastData.RunTimeValue == 0 ? ResourceLoader.Instance["NoRunTime"] : $"{LubricatorBroadcastData.RunTimeValue}" + " " + ResourceLoader.Instance["ListItemVM_RunTime" + LubricatorBroadcastData.RunTimeBase.ToString().ToLower()];

                return ResourceLoader.Instance["LubricatorList_Runtime"] + ": " + runTime;
            }
        }

        public string RemainingDischargePeriod
        {
            get
            {
                // The remaining period's ToString text is followed by the "ListItmVM_NoRemPeriod"
                // resource text, and the label and ": " are placed in front.
                var remainingPeriod = Lubricator.RemainingPeriod.ToString() + " " + ResourceLoader.Instance["ListItmVM_NoRemPeriod"];

                return ResourceLoader.Instance["LubricatorList_RemainingDischargePeriod"] + ": " + remainingPeriod;
            }
        }

        public string ImageSource => ImageHandler.GetImageSource(Lubricator);

        public double ImageWidthRequest => CalculateLubricatorImageWidth();

        /// <summary>
        /// A broadcast whose drive is UNCONF counts as not configured.
        /// </summary>
        public bool IsInitialized => LubricatorBroadcastData != null && LubricatorBroadcastData.Drive != LubricatorType.UNCONF ? true : false;

        /// <summary>
        /// Reads LubricatorBroadcastData.LubricatorId directly, so it relies on broadcast data
        /// being present whenever Id is not blank.
        /// </summary>
        public bool IsUnlinked => String.IsNullOrWhiteSpace(Id) || string.IsNullOrWhiteSpace(LubricatorBroadcastData.LubricatorId);
        /// <summary>
        /// Point, Area and Plant are shown only when the lubricator is not in conflict, the value
        /// is not empty, and it lies in the user's area; the Id is shown only when all three are
        /// blank, so a row with a Point outside the user's area shows neither.
        /// </summary>
        public bool IsPointVisible => !IsInConflict && !String.IsNullOrEmpty(Point) && IsSelectedUserArea;
        public bool IsAreaVisible => !IsInConflict && !string.IsNullOrEmpty(Area) && IsSelectedUserArea;
        public bool IsPlantVisible => !IsInConflict && !string.IsNullOrEmpty(Plant) && IsSelectedUserArea;
        public bool IsIdVisible => string.IsNullOrWhiteSpace(Point) && string.IsNullOrWhiteSpace(Area) && string.IsNullOrWhiteSpace(Plant);

        /// <summary>
        /// A row counts as receiving for 12 seconds after TimeReceivedUtc; the value is computed at
        /// read time, so it only changes on screen after a refresh.
        /// </summary>
        public bool IsReceiving => DateTime.UtcNow - Lubricator.TimeReceivedUtc < TimeSpan.FromSeconds(12);
        public bool IsInConflict => Lubricator.InConflict;
        /// <summary>
        /// WarningText and LubricatorConfigureStatus use the same precedence: a conflict is
        /// reported before an unconfigured state.
        /// </summary>
        public bool IsWarningAvailable => IsInConflict || !IsInitialized;

        public string WarningText
        {
            get
            {

                if (IsInConflict) { return ResourceLoader.Instance["Lubricator_InConflict"]; }
                if (!IsInitialized) { return ResourceLoader.Instance["LubricatorList_Unconfigured"]; }
                return string.Empty;
            }
        }

        public string LubricatorConfigureStatus
        {
            get
            {
                if (IsInConflict) { return ResourceLoader.Instance["Lubricator_InConflict"]; }
                if (!IsInitialized) { return ResourceLoader.Instance["LubricatorList_Unconfigured"]; }

                return ResourceLoader.Instance["Lubricator_Configured"];
            }
        }

        public string LubricatorCurrentStatus => CheckLubricatorCurrentStatus();

        public string SignalStrength => CheckSignalStrength();

        /// <summary>
        /// Outside reception, in conflict or unlinked, the icon is "no signal". Otherwise the RSSI
        /// bands are [-90, -70) poor, [-70, -50) medium and -50 or higher good, so -75 is poor, -70
        /// is medium, and anything below -90 falls through to "no signal".
        /// </summary>
        public string CheckSignalStrength()
        {
            if (!IsReceiving || IsInConflict || IsUnlinked)
            {
                return "Signal_no.png";
            }

            var rssi = LubricatorBroadcastData.Rssi;

            if (rssi >= -90 && rssi < -70)
            {
                return "Signal_poor.png";
            }
            else if (rssi >= -70 && rssi < -50)
            {
                return "Signal_medium.png";
            }
            else if (rssi >= -50)
            {
                return "Signal_good.png";
            }
            return "Signal_no.png";
        }
        /// <summary>
        /// Reads the state only from broadcast data, whatever the lubricator's source, and gives
        /// conflict or unlinked precedence over that state.
        /// </summary>
        public string CheckLubricatorCurrentStatus()
        {
            if (IsInConflict || IsUnlinked)
            {
                return "Synchronisation_failed.png";
            }
            else if (LubricatorBroadcastData.Status == LubricatorStatus.Ok)
            {
                return "OK.png";
            }
            else if (LubricatorBroadcastData.Status == LubricatorStatus.OFF)
            {
                return "OFF.png";
            }
            else
            {
                return "Attention.png";
            }
        }

        private double CalculateLubricatorImageWidth()
        {
            var displayInfo = DeviceDisplay.MainDisplayInfo;
            var width = displayInfo.Width / displayInfo.Density;

            if (Device.Idiom != TargetIdiom.Phone)
            {
                return 75;
            }

            return Math.Round(width / 8);
        }

        public LubricatorListItemVM(Lubricator lubricator)
        {
            Lubricator = lubricator;
            // Removing the handler before adding it keeps each handler registered at most once for
            // this instance, even if the subscription code runs again.
            CommunicationManager.Instance.LubricatorBroadcastReceived -= Instance_LubricatorBroadcastReceived;
            CommunicationManager.Instance.LubricatorBroadcastReceived += Instance_LubricatorBroadcastReceived;
            LubricatorAccess.Shared.LubricatorChanged -= Shared_LubricatorChanged;
            LubricatorAccess.Shared.LubricatorChanged += Shared_LubricatorChanged;
            CommunicationManager.Instance.ConnectionChanged -= Instance_ConnectionChanged;
            CommunicationManager.Instance.ConnectionChanged += Instance_ConnectionChanged;

        }

        private void Instance_ConnectionChanged(object sender, LubricatorConnectionState e)
        {
            // The sender is cast to Lubricator, so this event must be raised with a Lubricator as
            // sender; only the connection state of the held object changes.
            if (Id == ((Lubricator)sender).Id)
            {
                Lubricator.ConnectionState = e;

                RefreshProperty(nameof(ConnectionState));
            }
        }

        private void Shared_LubricatorChanged(object sender, LubricatorChangedEventArgs e)
        {
            // Unlinked rows (no Id) cannot be told apart by Id nor reloaded by it.
            if (!string.IsNullOrEmpty(Id) && string.Equals(Id, e.Lubricator.Id))
            {
                // A deleted lubricator unsubscribes all three handlers, so the row stops reacting
                // to events, and no property change is raised.
                if (e.ChangeType == LubricatorChangeType.Delete)
                {
                    CommunicationManager.Instance.LubricatorBroadcastReceived -= Instance_LubricatorBroadcastReceived;
                    LubricatorAccess.Shared.LubricatorChanged -= Shared_LubricatorChanged;
                    CommunicationManager.Instance.ConnectionChanged -= Instance_ConnectionChanged;
                }
                else
                {
                    // The row reloads its stored copy instead of using the event's instance;
                    // IsReceiving is included in the refresh because the reloaded TimeReceivedUtc
                    // may differ.
                    Lubricator = LubricatorAccess.Shared.Get(e.Lubricator.Id);

                    RefreshProperty(
                        nameof(Area),
                        nameof(Plant),
                        nameof(Point),
                        nameof(IsIdVisible),
                        nameof(IsAreaVisible),
                        nameof(IsPlantVisible));

                    RefreshProperty(
                        nameof(IsReceiving));

                    RefreshProperty(nameof(IsInitialized),
                        nameof(SignalStrength),
                        nameof(LubricatorCurrentStatus));

                    RefreshProperty(nameof(TypeVolume),
                        nameof(RunTime),
                        nameof(RemainingDischargePeriod));

                    RefreshProperty(nameof(IsInConflict),
                        nameof(WarningText),
                        nameof(IsWarningAvailable));
                }
            }
        }

        private void Instance_LubricatorBroadcastReceived(object sender, LubricatorBroadcastData data)
        {
            if (string.Equals(Id, data.LubricatorId))
            {
                // The stored copy is reloaded before the conflict check. In conflict, the reloaded
                // copy is kept without applying the broadcast and without any notification.
                Lubricator = LubricatorAccess.Shared.Get(data.LubricatorId);

                if (!Lubricator.InConflict)
                {
                    // The broadcast is attached to the in-memory copy only; this handler does not
                    // write it back to storage.
                    Lubricator.BroadcastData = data;
                    RefreshProperty(nameof(LubricatorBroadcastData));

                    RefreshProperty(nameof(IsInitialized),
                        nameof(SignalStrength),
                        nameof(LubricatorCurrentStatus));

                    RefreshProperty(nameof(TypeVolume),
                        nameof(RunTime),
                        nameof(RemainingDischargePeriod));

                    RefreshProperty(nameof(IsInConflict),
                        nameof(WarningText),
                        nameof(IsWarningAvailable));
                }
            }
        }

        /// <summary>
        /// Raises PropertyChanged once for each name, in the order given.
        /// </summary>
        public void RefreshProperty(params string[] propertyNames)
        {
            foreach (var propertyName in propertyNames)
            {
                OnPropertyChanged(propertyName);
            }
        }
    }
}
