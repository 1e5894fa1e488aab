namespace TelnoTia.Db.Web.Access
{
    using System;
    using TelnoTia.Db.Data;

    /// <summary>
    /// Access to the roles
    /// </summary>
    public class AccessItemRole : ElementAccess
    {
        /// <summary>
        /// Gets or sets the Id
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Gets or sets the role Id
        /// </summary>
        public long RoleId { get; set; }

        /// <summary>
        /// Gets or sets the File FlowBlock Document instance identifier
        /// </summary>
        public Guid ParentEntityId { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AccessItemRole" /> class
        /// </summary>
        /// <param name="itemType">Access item type</param>
        public AccessItemRole(string itemType)
            : base(itemType)
        {
            // A role item always starts visible and editable, whatever defaults ElementAccess
            // sets.
            IsVisible = true;
            IsReadonly = false;
        }
    }
}
