namespace TelnoTia.Db.Web.Access
{
    using System;
    using System.Linq;
    using System.Web;
    using TelnoTia.Db.Data;

    /// <summary>
    /// Module for access control utililty methods
    /// </summary>
    public static class AccessUtils
    {
        /// <summary>
        /// Converts access item type to form necessary for the client side
        /// </summary>
        /// <param name="itemType">DB entity instance</param>
        /// <returns>String representation of the access item type</returns>
        public static string ToJSString(this AccessItemType itemType)
        {
            // Any type without a branch here, such as Unknown, yields an empty string rather than
            // an error.
            var result = "";

            // Keep these strings in step with FromString so a type survives the round trip to the
            // client and back.
            if (itemType == AccessItemType.Field)
            {
                result = "field";
            }
            else if (itemType == AccessItemType.Role)
            {
                result = "role";
            }
            else if (itemType == AccessItemType.Document)
            {
                result = "document";
            }
            else if (itemType == AccessItemType.Point)
            {
                result = "point";
            }
            else if (itemType == AccessItemType.FormElement)
            {
                result = "formElement";
            }
            else if (itemType == AccessItemType.Phase)
            {
                result = "phase";
            }

            return result;
        }

        /// <summary>
        /// Converts client side string to access item type
        /// </summary>
        /// <param name="itemString">String representation of an access item</param>
        /// <returns>Type of an access item</returns>
        public static AccessItemType FromString(string itemString)
        {
            // Unrecognised input, including null and differently cased text, falls back to
            // Unknown.
            var result = AccessItemType.Unknown;

            if (itemString == "field")
            {
                result = AccessItemType.Field;
            }
            else if (itemString == "role")
            {
                result = AccessItemType.Role;
            }
            else if (itemString == "document")
            {
                result = AccessItemType.Document;
            }
            else if (itemString == "point")
            {
                result = AccessItemType.Point;
            }
            else if (itemString == "formElement")
            {
                result = AccessItemType.FormElement;
            }
            else if (itemString == "phase")
            {
                result = AccessItemType.Phase;
            }

            return result;
        }

        /// <summary>
        /// Creates the access item from the local profile
        /// </summary>
        /// <param name="localProfile">Local profile</param>
        /// <returns>The access element makes of the local profile</returns>
        public static ElementAccess MakeAccessItem(this LocalProfile localProfile)
        {
            // All three flags come from one comparison, so a hidden profile gives false for each
            // and any other value gives true for each. Review cycle and change request data are
            // always reset to zero or empty.
            return new ElementAccess(AccessUtils.ToJSString(localProfile.ItemType))
            {
                IsVisible = localProfile.Value != LocalProfileValue.Hide, 
                IsReadonly = localProfile.Value != LocalProfileValue.Hide, 
                IsSeparate = localProfile.Value != LocalProfileValue.Hide,
                ReviewCycleId = 0,
                ChangeRequestId = 0, 
                ReviewCycleName = string.Empty,
                ReviewCycleIsGrouping = false
            };
        }
    }
}
