namespace norvilor.BTApp.Foundation.Models.DataAccess
{
    /// <summary>
    /// Kind of change made to a lubricator. Insert is 0, the default value.
    /// </summary>
    public enum LubricatorChangeType
    {
        /// <summary>
        /// Use when creating a new lubricator
        /// </summary>
        Insert,

        /// <summary>
        /// Use when updating an existing lubricator
        /// </summary>
        Replace,

        /// <summary>
        /// Use when deleting a lubricator
        /// </summary>
        Delete
    }
}
