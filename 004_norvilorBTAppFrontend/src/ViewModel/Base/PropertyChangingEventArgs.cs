using System;
namespace norvilor.BTApp.Frontend.ViewModel.Base
{
    /// <summary>
    /// Carries the name of a property before its value changes, the counterpart of a
    /// property-changed notification.
    /// </summary>
    public class PropertyChangingEventArgs : EventArgs
    {
        #region Properties
        /// <summary>
        /// The name of the property whose value is changing.
        /// </summary>
        public string PropertyName { get; private set; }
        #endregion
        #region Constructors
        public PropertyChangingEventArgs(string propertyName)
        {
            PropertyName = propertyName;
        }
        #endregion
    }
}
