/*
 * Wraps one stored historic version of a lubricator as a row in the history list. The detail view
 * model receives this row and reuses its Lubricator, received date and time, and source label. The
 * status icon first checks conflict and missing IDs, and only then looks at the device state taken
 * from the block that matches the version's source.
 */
using norvilor.BTApp.Foundation;
using norvilor.BTApp.Frontend.ViewModel.Base;
using System;
using System.Globalization;
using Xamarin.Essentials;

namespace norvilor.BTApp.Frontend.ViewModel
{
    public class LubricatorHistoryListItemVM : VMBase
    {
        /// <summary>
        /// Set once in the constructor; every other property reads through this instance.
        /// </summary>
        public Lubricator Lubricator { get; }
        public LubricatorBroadcastData LubricatorBroadcastData => Lubricator.BroadcastData;
        public string Id => Lubricator.Id;

        public LubricatorHistoryListItemVM(Lubricator lubricator)
        {
            Lubricator = lubricator;
        }

        /// <summary>
        /// The date and the time below are both shown in local time.
        /// </summary>
        public string LubricatorReceivedDate => Lubricator.TimeReceivedUtc.ToLocalTime().Date.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern, CultureInfo.CurrentCulture);
        /// <summary>
        /// ToLongTimeString applies the current culture's long time pattern.
        /// </summary>
        public string LubricatorReceivedTime => Lubricator.TimeReceivedUtc.ToLocalTime().ToLongTimeString();
        public string LubricatorCurrentStatus => CheckLubricatorCurrentStatus();
        public string LubricatorSource
        {
            get
            {
                // A source outside the three cases gives an empty label rather than a resource
                // lookup.
                switch (Lubricator.Source)
                {
                    case Lubricator.DataSource.Broadcast:
                        return ResourceLoader.Instance["DataSource_Broadcast"];

                    case Lubricator.DataSource.Connection:
                        return ResourceLoader.Instance["DataSource_Connection"];

                    case Lubricator.DataSource.ZALVEVEL:
                        return ResourceLoader.Instance["DataSource_ZALVEVEL"];

                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// True when either the stored Id or the broadcast's LubricatorId is blank, for example a
        /// version received before it was linked to a stored record.
        /// </summary>
        public bool IsUnlinked => String.IsNullOrWhiteSpace(Id) || string.IsNullOrWhiteSpace(LubricatorBroadcastData.LubricatorId);

        private string CheckLubricatorCurrentStatus()
        {
            var deviceState = Lubricator.Source == Lubricator.DataSource.Broadcast ? LubricatorBroadcastData.Status : Lubricator.ConnectionData.DeviceState;

            // Conflict or unlinked takes precedence over the device state, so a conflicted version
            // whose state is Ok still shows Synchronisation_failed.png.
            if (Lubricator.InConflict || IsUnlinked)
            {
                return "Synchronisation_failed.png";
            }
            else if (deviceState == LubricatorStatus.Ok)
            {
                return "OK.png";
            }
            else if (deviceState == LubricatorStatus.OFF)
            {
                return "OFF.png";
            }
            else
            {
                return "Attention.png";
            }
        }
    }
}
