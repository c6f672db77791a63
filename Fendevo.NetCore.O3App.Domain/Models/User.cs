namespace Fendevo.NetCore.O3App.Domain.Models
{
    /// <summary>
    /// Represent a user
    /// </summary>
    public class User
    {
        /// <summary>
        /// Gets or sets username
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets worker ID, also known as user number, staff id etc.
        /// </summary>
        public string WorkId { get; set; }
    }
}
