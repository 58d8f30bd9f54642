namespace norvilor.BTApp.Foundation.Models
{
    /// <summary>
    /// Passed to repository and sync calls to scope records by customer and area.
    /// </summary>
    public interface IUserContext
    {
        /// <summary>
        /// Identification for the customer
        /// </summary>
        string CustomerId { get; }

        /// <summary>
        /// Identification for the area the customer is working in
        /// </summary>
        string AreaId { get; }
    }
}
