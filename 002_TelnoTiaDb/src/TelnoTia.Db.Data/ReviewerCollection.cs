/*
 * Holds the reviewers of one ReviewCycle. Refresh loads that cycle's rows through the session's
 * data access object and builds each item with CreateItem. Items added through the AddingNew event
 * get a new Reviewer bound to the same cycle.
 */
using System.Data;
using TelnoTia.Db.Meta;

namespace TelnoTia.Db.Data
{
   public class ReviewerCollection : ModelDataObjectCollection<Reviewer>
    {
       public ReviewerCollection(ReviewCycle cycle) :
           base(cycle,true)
       {
           _cycle = cycle;
           AddingNew += new System.ComponentModel.AddingNewEventHandler(CollectionAddingNew);
       }
       void CollectionAddingNew(object sender, System.ComponentModel.AddingNewEventArgs e)
       {
           e.NewObject = new Reviewer(Cycle);
       }

       public ReviewCycle Cycle
       {
           get { return this._cycle; }
       }

       public override void Refresh(DbSession session)
       {
           using (DataTable table = session.DAO.GetReviewerInfo(this.Cycle.Id))
           {
               DoRefresh(session, table, "ReviewerId");
           }
       }

       protected override Reviewer CreateItem(DbSession session, DataRow row)
       {
           return new Reviewer(this.Cycle,row);
       }

       readonly ReviewCycle _cycle;
    }
}
