/*
 * Event data naming what kind of change happened to which Lubricator; a null lubricator throws
 * ArgumentNullException, so handlers always get one.
 */
using System;

namespace norvilor.BTApp.Foundation.Models.DataAccess
{
    public class LubricatorChangedEventArgs : EventArgs
    {
        public LubricatorChangedEventArgs(LubricatorChangeType changeType, Lubricator lubricator)
        {
            this.ChangeType = changeType;
            this.Lubricator = lubricator ?? throw new ArgumentNullException(nameof(lubricator));
        }
        
        public LubricatorChangeType ChangeType { get; }
        public Lubricator Lubricator { get; }
    }
}
