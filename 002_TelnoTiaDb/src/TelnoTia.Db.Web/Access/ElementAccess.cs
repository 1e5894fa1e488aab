/*
 * Holds the effective access computed for one element: its visibility, editability, required and
 * separate flags, plus an optional review cycle, change request and reviewer list. Merge folds
 * another grant into this one. Visibility and editability can only widen, required accumulates,
 * and review or change-request state is kept or cleared depending on what the other grant allows.
 * ApplyLocalProfile returns a new adjusted copy and leaves this instance unchanged. ReviewersInfo
 * flattens a Reviewer into entries marked "user" or "role".
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using TelnoTia.Db.Data;
using TelnoTia.Db.Meta;

namespace TelnoTia.Db.Web.Access
{
    public class ElementAccess
    {
        /// <summary>
        /// A fresh instance is visible, editable, not separate and not required, with no review
        /// cycle or change request.
        /// </summary>
        public ElementAccess(string itemType)
        {
            IsVisible = true;
            IsReadonly = false;
            ItemType = itemType;
            IsSeparate = false;
            IsRequired = false;
        }

        /// <summary>
        /// Hides the element and makes it read-only, then returns the same instance for chaining.
        /// Review cycle, change request and reviewers are left as they were.
        /// </summary>
        public ElementAccess SetDenied()
        {
            IsVisible = false;
            IsReadonly = true;
            IsSeparate = false;
            IsRequired = false;
            return this;
        }

        public bool IsVisible { get; set; }
        public bool IsReadonly { get; set; }
        public bool IsSeparate { get; set; }

        public long ReviewCycleId { get; set; }

        public long ChangeRequestId { get; set; }

        public string ItemType { get; set; }

        public string ReviewCycleName { get; set; }

        public bool ReviewCycleIsGrouping { get; set; }

        public long DocumentId { get; set; }

        public bool IsRequired { get; set; }

        public class ReviewerInfo
        {
            public long Id { get; set; }
            public string Name { get; set; }
            public string Type { get; set; }
        }

        public class ReviewersInfo : List<ReviewerInfo>
        {
            /// <summary>
            /// A reviewer that has both an account and a role yields two entries, and one with
            /// neither yields none. The inner this.Add calls resolve to List.Add(ReviewerInfo), so
            /// the method does not call itself.
            /// </summary>
            public void Add(Reviewer reviewer)
            {
                if (reviewer.Account != null)
                {
                    ReviewerInfo newReviewer = new ReviewerInfo();
                    newReviewer.Id = reviewer.Account.Id;
                    newReviewer.Name = reviewer.Account.Name;
                    newReviewer.Type = "user";
                    this.Add(newReviewer);
                }
                if (reviewer.Role != null)
                {
                    ReviewerInfo newReviewer = new ReviewerInfo();
                    newReviewer.Id = reviewer.Role.Id;
                    newReviewer.Name = reviewer.Role.Name;
                    newReviewer.Type = "role";
                    this.Add(newReviewer);
                }
            }
        }

        /// <summary>
        /// Created on first access, so Merge and ApplyLocalProfile can always clear the list or add
        /// to it.
        /// </summary>
        private ReviewersInfo _reviewers = null;
        public ReviewersInfo Reviewers
        {
            get
            {
                if (_reviewers == null)
                {
                    _reviewers = new ReviewersInfo();
                }
                return _reviewers;
            }
        }
        
        public void Merge(ElementAccess item)
        {
            // This check runs before IsReadonly is merged below, so it sees this grant's original
            // read-only state. A read-only grant with no cycle takes over the other grant's cycle
            // and reviewers when that grant is visible, editable and has a cycle.
            if (IsReadonly && ReviewCycleId == 0 && !item.IsReadonly && 
                item.ReviewCycleId != 0 && item.IsVisible)
            {
                ReviewCycleId = item.ReviewCycleId;
                ReviewCycleName = item.ReviewCycleName;
                ReviewCycleIsGrouping = item.ReviewCycleIsGrouping;
                Reviewers.Clear();
                Reviewers.AddRange(item.Reviewers);
            }
            // A grant that is visible and editable with no cycle removes the review requirement.
            // This cannot undo the block above, because that block needs item.ReviewCycleId to be
            // non-zero and this one needs it to be zero.
            if (ReviewCycleId != 0 && !item.IsReadonly && item.ReviewCycleId == 0 && item.IsVisible)
            {
                ReviewCycleId = 0;
                ReviewCycleName = String.Empty;
                ReviewCycleIsGrouping = false;
                Reviewers.Clear();
            }
            
            // The result is visible if either grant is visible, and read-only only if both are.
            // For example, this read-only and the item editable gives an editable result.
            if (!IsVisible)
            {
                IsVisible = item.IsVisible;
            }
            if (IsReadonly)
            {                
                IsReadonly = item.IsReadonly;
            }
            IsRequired = item.IsRequired || IsRequired;

            // A visible, editable grant with no change request clears the change request and, with
            // it, the review cycle and reviewers.
            if (ChangeRequestId != 0 &&
                item.ChangeRequestId == 0 && !item.IsReadonly && item.IsVisible)
            {
                ReviewCycleId = 0;
                ReviewCycleName = String.Empty;
                ReviewCycleIsGrouping = false;
                ChangeRequestId = 0;
                Reviewers.Clear();
            }
        }

        /// <summary>
        /// With Hide, every flag becomes false, the ids become 0, the name becomes empty and no
        /// reviewers are copied. Required forces IsRequired to true. Any other value keeps this
        /// instance's flags. For example, a visible, read-only element under Hide comes out
        /// invisible and not read-only.
        /// </summary>
        public ElementAccess ApplyLocalProfile(LocalProfileValue localProfileValue)
        {
            var result = new ElementAccess(this.ItemType)
            {
                IsVisible = this.IsVisible && !(localProfileValue == LocalProfileValue.Hide),
                IsReadonly = this.IsReadonly && !(localProfileValue == LocalProfileValue.Hide),
                IsSeparate = this.IsSeparate && !(localProfileValue == LocalProfileValue.Hide),
                IsRequired = (this.IsRequired || localProfileValue == LocalProfileValue.Required) && 
                                !(localProfileValue == LocalProfileValue.Hide),

                ReviewCycleId = localProfileValue == LocalProfileValue.Hide ? 0 : this.ReviewCycleId,
                ChangeRequestId = localProfileValue == LocalProfileValue.Hide ? 0 : this.ChangeRequestId,

                ReviewCycleName = localProfileValue == LocalProfileValue.Hide ? String.Empty : this.ReviewCycleName,
                ReviewCycleIsGrouping = localProfileValue == LocalProfileValue.Hide ? false : this.ReviewCycleIsGrouping
            };
            // Only the list is new; the ReviewerInfo objects in it are shared with this instance.
            if (localProfileValue != LocalProfileValue.Hide)
                result.Reviewers.AddRange(this.Reviewers);
            return result;
        }
   }     
}
