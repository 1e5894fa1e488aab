/*
 * Wraps one SQL Server connection and its optional transaction, runs parameterized text and
 * stored-procedure commands, and caches form, picklist and role metadata as DataTables for the
 * life of the session. Every DAO query and every cache refresh goes through the session's Execute
 * methods, which bind each command to the current Connection and Transaction, so Open (or
 * CreateDatabase or CreateWebUser) has to run before any query. Each Refresh method rebuilds one
 * group of cached dictionaries under that group's lock. ClearForm drops one form's entries, and
 * Close disposes them all. Provisioning methods such as MakeArea and BackupAndDeleteDB run on the
 * same connection and move it between databases with USE statements, which stay in effect for
 * later calls.
 */
namespace TelnoTia.Db
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Data;
  using System.Data.SqlClient;
  using System.Linq;
  using System.Reflection;
  using System.Text;
  using System.Web.Security;
  using static TelnoTia.Db.Meta.Model;
  using TelnoTia.Db.Properties;
  using TelnoTia.Db.Utility;

  /// <summary>
  /// Holds the connection string, the live connection, a depth counter for nested transactions and
  /// the metadata caches below; the DAO field exposes query methods that call back into this
  /// instance.
  /// </summary>
  [Serializable]
  public class DbSession
  {
    /// <summary>
    /// Element tables per form, keyed by FormId and filled by RefreshFormElements; the Guid.Empty
    /// key holds an empty table with the same columns, which the getters return when a lookup
    /// misses.
    /// </summary>
    [DisposableCollectionAttribute]
    private Dictionary<Guid, DataTable> _formElementsByForm = new Dictionary<Guid, DataTable>();

    /// <summary>
    /// Top-level elements of each form, keyed by FormId: rows whose ParentId converts to
    /// Guid.Empty, copied out of the per-form table.
    /// </summary>
    [DisposableCollectionAttribute]
    private Dictionary<Guid, DataTable> _formElementsByParentForm = new Dictionary<Guid, DataTable>();

    /// <summary>
    /// Child elements grouped by their parent element's FormElementId, so one form adds one entry
    /// for each element that has children.
    /// </summary>
    [DisposableCollectionAttribute]
    private Dictionary<Guid, DataTable> _formElementsByParent = new Dictionary<Guid, DataTable>();

    /// <summary>
    /// Serializes RefreshFormElements so two rebuilds of the three element dictionaries do not
    /// interleave; the getters read the dictionaries without taking it.
    /// </summary>
    private object formElementsLock = new Object();

    /// <summary>
    /// All attributes of a form's elements keyed by FormId, plus the Guid.Empty empty-schema
    /// fallback.
    /// </summary>
    [DisposableCollectionAttribute]
    private Dictionary<Guid, DataTable> _formElementAttributesByForm = new Dictionary<Guid, DataTable>();

    /// <summary>
    /// Attributes grouped by the FormElementId that owns them.
    /// </summary>
    [DisposableCollectionAttribute]
    private Dictionary<Guid, DataTable> _formElementAttributesByElement = new Dictionary<Guid, DataTable>();

    private object formElementAttributesLock = new Object();

    /// <summary>
    /// Event bindings of each form keyed by FormId, with the Guid.Empty fallback; the two
    /// dictionaries below split them into form-level and element-level groups.
    /// </summary>
    [DisposableCollectionAttribute]
    private Dictionary<Guid, DataTable> _formEventBindingsByForm = new Dictionary<Guid, DataTable>();
    /// <summary>
    /// Bindings whose FormElementId converts to Guid.Empty, which belong to the form itself, keyed
    /// by FormId.
    /// </summary>
    [DisposableCollectionAttribute]
    private Dictionary<Guid, DataTable> _formEventBindingsByParentForm = new Dictionary<Guid, DataTable>();

    /// <summary>
    /// Bindings grouped by the FormElementId they are attached to.
    /// </summary>
    [DisposableCollectionAttribute]
    private Dictionary<Guid, DataTable> _formEventBindingsByParent = new Dictionary<Guid, DataTable>();

    private object formEventBindingsLock = new Object();

    /// <summary>
    /// Handlers of each form keyed by FormId, with no grouping and no fallback entry, because
    /// GetFormHandlers loads a missing form before reading.
    /// </summary>
    [DisposableCollectionAttribute]
    private Dictionary<Guid, DataTable> _formHandlersByForm = new Dictionary<Guid, DataTable>();

    private object formHandlersLock = new Object();

    /// <summary>
    /// Actions of all handlers on a form keyed by FormId, plus the Guid.Empty fallback schema.
    /// </summary>
    [DisposableCollectionAttribute]
    private Dictionary<Guid, DataTable> _formHandlerActionsByForm = new Dictionary<Guid, DataTable>();

    /// <summary>
    /// Actions grouped by FormHandlerId.
    /// </summary>
    [DisposableCollectionAttribute]
    private Dictionary<Guid, DataTable> _formHandlerActionsByHandler = new Dictionary<Guid, DataTable>();

    private object formHandlerActionsLock = new Object();

    /// <summary>
    /// The whole MetaPicklist table split by ItemId; unlike the form caches it is loaded for all
    /// items in one query, and Guid.Empty holds the empty fallback.
    /// </summary>
    [DisposableCollectionAttribute]
    private Dictionary<Guid, DataTable> _picklistByItem = new Dictionary<Guid, DataTable>();

    private object picklistsLock = new Object();

    /// <summary>
    /// The whole Role table split by EntityId, with the Guid.Empty empty fallback.
    /// </summary>
    [DisposableCollectionAttribute]
    private Dictionary<Guid, DataTable> _rolesByEntity = new Dictionary<Guid, DataTable>();

    private object rolesLock = new Object();

    #region DAO
		/// <summary>
		/// Query object created by the constructor; all its methods run on this session's
		/// connection and transaction.
		/// </summary>
		public _DAO DAO;

		/// <summary>
		/// Named queries; the only state is the back-reference to the session, so every method
		/// needs the owning session to be open.
		/// </summary>
		public class _DAO
		{
			private DbSession session;

			/// <summary>
			/// Version value that selects the current body in synFileStorage instead of a numbered
			/// row in synFileStorageVersion.
			/// </summary>
			private const int FileVersionIsNotVersion = -1;

			internal _DAO(DbSession session)
			{
				this.session = session;
			}


			#region DAO
      /// <summary>
      /// Reads phases through the SelectActivityPhases procedure; activityId is an object, so any
      /// key type the procedure accepts can be passed through.
      /// </summary>
      public DataTable GetActivityPhases(object activityId, string userLang)
      {
        string sql = "EXEC [SelectActivityPhases] @ActivityId, @UserLang";
        return session.ExecuteDataTable(sql, new SqlParam("ActivityId", activityId), new SqlParam("UserLang", userLang));
      }

      public DataTable GetActivityPhasesByEntity(Guid entityId)
      {
        // A phase with a null Name gets the localized resource text, which is joined into the
        // statement as a literal and not passed as a parameter; rows come back in Position order.
        string sql = "SELECT ActivityPhaseId, isnull(Name,'" + MultiLanguageUtils.Resources.AMWOPhase + "') as Name FROM ActivityPhase WHERE EntityId = @EntityId ORDER BY Position";
        return session.ExecuteDataTable(sql, new SqlParam("EntityId", entityId));
      }

      /// <summary>
      /// Rules already linked to this entity and phase through AccessPhaseRule, with the link id;
      /// GetMetaRule returns the PhaseRules rules that have no such link.
      /// </summary>
      public DataTable GetAccessPhaseRules(Guid entityId, long activityPhaseId)
      {
        string sql = @"
                select mr.*, apr.AccessPhaseRuleId
                from MetaRule mr 
                  inner join AccessPhaseRule apr on apr.RuleId = mr.RuleId
                where apr.EntityId = @EntityId and apr.ActivityPhaseId = @ActivityPhaseId
";
        return session.ExecuteDataTable(sql, new SqlParam("EntityId", entityId), new SqlParam("ActivityPhaseId", activityPhaseId));
      }

      public DataTable GetMetaRule(Guid entityId, long activityPhaseId)
      {
        // The NOT IN subquery uses the same entity and phase filter as GetAccessPhaseRules, so
        // each PhaseRules rule shows up in one of the two results.
        string sql = @"
                    select * 
                    from MetaRule mr 
                      inner join MetaRuleType mrt on mrt.RuleTypeId = mr.RuleTypeId
                    where mrt.[Name] = 'PhaseRules'
                      --убираем уже полученные правила
                      and mr.RuleId not in (select RuleId from AccessPhaseRule apr where apr.EntityId = @EntityId and apr.ActivityPhaseId = @ActivityPhaseId)
";
        return session.ExecuteDataTable(sql, new SqlParam("EntityId", entityId), new SqlParam("ActivityPhaseId", activityPhaseId));
      }

      public DataTable GetPointTemplateData(Guid entityId)
      {
        // Left joins keep templates with no phase, whose PhaseName falls back to the resource
        // text; a template linked to several phases gives one row per phase, sorted by phase
        // Position and then by name.
        string sql = @"SELECT pt.PointTemplateId, pt.Name, isnull(ap.Name,'" + MultiLanguageUtils.Resources.AMWOPhase + @"') as PhaseName
                  FROM PointTemplate pt 
                    INNER JOIN PointTemplateMetaEntity m ON pt.PointTemplateId = m.PointTemplateId 
                    left join PointTemplateActivityPhase pap on pap.PointTemplateId = pt.PointTemplateId
                    left join ActivityPhase ap on pap.ActivityPhaseId = ap.ActivityPhaseId
                  WHERE m.EntityId = @EntityId
                  ORDER BY ap.Position, Name";
        return session.ExecuteDataTable(sql, new SqlParam("EntityId", entityId));
      }

      public DataTable GetDocumentsByEntity(System.Guid entityId)
      {
        string sql = "SELECT d.DocumentId, d.Name as Name, d.Identifier, d.IsFile, d.IsLink FROM Document d WHERE EntityId = @EntityId ORDER BY d.Position, d.Name";
        return session.ExecuteDataTable(sql, new SqlParam("EntityId", entityId));
      }

      /// <summary>
      /// ModifiedEntityId of every group the account belongs to; there is no DISTINCT, so an entity
      /// granted through two groups appears twice.
      /// </summary>
      public DataTable GetModifiedEntities(long accountId)
      {
        string sql = @"select gaw.ModifiedEntityId
                                         from GroupMember gm
                                           inner join GroupModifiedEntity gaw on gm.GroupId = gaw.GroupId
                                         where gm.AccountId = @AccountId";

        return session.ExecuteDataTable(sql, new SqlParam("AccountId", accountId));
      }

      /// <summary>
      /// Same shape as GetModifiedEntities, over GroupAllowedView.
      /// </summary>
      public DataTable GetAllowedViews(long accountId)
      {

        string sql = @"select gaw.AllowedViewId
                                 from GroupMember gm
                                   inner join GroupAllowedView gaw on gm.GroupId = gaw.GroupId
                                 where gm.AccountId = @AccountId";

        return session.ExecuteDataTable(sql, new SqlParam("AccountId", accountId));
      }

      public bool HasAllowAutoView(long accountId)
      {
        // count(1) without GROUP BY always returns exactly one row, which is why Rows[0] is read
        // without a check; the result is true when any of the account's groups has
        // IsAutoViewVisible = 1.
        string sql = @"select count(1) as ResCount
                                 from GroupMember gm
                                   inner join [Group] g on gm.GroupId = g.GroupId
                                 where gm.AccountId = @AccountId and g.IsAutoViewVisible = 1";

        using (DataTable table = session.ExecuteDataTable(sql, new SqlParam("AccountId", accountId)))
        {
          return DbUtility.DbToInt(table.Rows[0]["ResCount"]) > 0;
        }
      }


      public DataTable GetReviewCycleInfo(Guid entityId)
      {
        return session.ExecuteDataTable("SELECT ReviewCycleId, Name FROM ReviewCycle WHERE EntityId = @EntityId ORDER BY Name", new SqlParam("EntityId", entityId));
      }

      public DataTable GetViewSamplesForUser(long accountId, string viewName)
      {
        // Named samples only (name not null) that the user created or that are shared; the unnamed
        // sample for each user and view is the default one read by GetViewSampleDefault.
        string sql = @"select name, viewSampleId from ViewSample where viewName = @viewName and (CreationAuthorId = @UserId or IsShared = 1) and name is not null";
        return session.ExecuteDataTable(sql, new SqlParam("UserId", accountId), new SqlParam("ViewName", viewName));
      }

      public DataTable GetViewSampleById(Guid viewSampleId)
      {
        string sql = @"select Sample from ViewSample where ViewSampleId = @ViewSampleId";
        return session.ExecuteDataTable(sql, new SqlParam("ViewSampleId", viewSampleId));
      }

      public DataTable GetViewSampleDefault(long accountId, string viewName)
      {
        // Newest unnamed sample of this user for the view, so at most one row.
        string sql = @"select top(1) Sample from ViewSample where CreationAuthorId = @UserId and ViewName = @ViewName and name is null order by CreationDate desc";
        return session.ExecuteDataTable(sql, new SqlParam("UserId", accountId), new SqlParam("ViewName", viewName));
      }
      public void DeleteViewSample(Guid viewSampleId)
      {
        string sql = "delete from ViewSample where ViewSampleId = @viewSampleId";
        session.ExecuteNonQuery(sql, new SqlParam("ViewSampleId", viewSampleId));
      }

      public void MergeViewSample(long accountId, string viewName, object name, string sample, object viewSampleId)
      {
        // A row matches by id, or by the same view, author and name with null names compared as
        // empty strings. A matched row gets the new Sample and a fresh CreationDate; otherwise a
        // row is inserted, with a new id when viewSampleId is null. Example: saving a default
        // (name null) twice for the same view and user updates the first row instead of adding a
        // second.
        string sql = @"MERGE ViewSample AS target
USING (select ISNULL(@ViewSampleId,newid()), @ViewName, @CreationAuthorId, getdate(), @Name, @Sample) AS source (viewSampleId, viewName, creationAuthorId, CreationDate, Name, Sample)
    ON (target.ViewSampleId = source.ViewSampleId or (target.ViewName = source.ViewName and isnull(target.Name,'') = isnull(source.Name,'') and target.CreationAuthorId = source.CreationAuthorId ) )
WHEN MATCHED THEN 
    UPDATE SET Sample = source.Sample, CreationDate = source.CreationDate
WHEN NOT MATCHED THEN
    INSERT (ViewSampleId, ViewName, CreationAuthorId, CreationDate, Name, Sample) 
    VALUES (source.ViewSampleId, source.ViewName,source.CreationAuthorId, source.CreationDate, source.Name, source.Sample); ";
        session.ExecuteNonQuery(sql, new SqlParam("ViewName", viewName), new SqlParam("CreationAuthorId", accountId), new SqlParam("Name", name), new SqlParam("Sample", sample), new SqlParam("ViewSampleId", viewSampleId));
      }

      public int GetCurrentActivityPhaseId(object activityId)
      {
        // ExecuteScalar yields null when no activity has that id; DbUtility.DbToInt decides what
        // that becomes.
        return DbUtility.DbToInt(session.ExecuteScalar(@"SELECT ActivityPhaseId FROM Activity WHERE ActivityId = @ActivityId", new SqlParam("ActivityId", activityId)));
      }

      public void SetActivityPhaseId(object activityId, int activityPhaseId)
      {
        session.ExecuteNonQuery(@"UPDATE Activity SET ActivityPhaseId = @ActivityPhaseId WHERE ActivityId = @ActivityId", new SqlParam("ActivityId", activityId), new SqlParam("ActivityPhaseId", activityPhaseId));
      }

      public DataTable GetActivityPointTemplates(Guid entityId, long currentPhaseId, long activityId)
      {
        // Required or phase-finish templates of the entity and phase that have no Point yet among
        // the activity's descendant points. The WHERE filters on em and am turn the left joins
        // into inner ones in effect, so a template needs both an entity link and a phase link to
        // appear.
        string sql = @"select pt.PointTemplateId, pt.Name 
from PointTemplate pt
  LEFT JOIN dbo.PointTemplateMetaEntity em ON pt.PointTemplateId = em.PointTemplateId
			LEFT JOIN dbo.PointTemplateActivityPhase am ON pt.PointTemplateId = am.PointTemplateId
where (pt.IsRequired = 1 or pt.IsPhaseFinish = 1)
  and em.EntityId = @EntityId
  and am.ActivityPhaseId = @PhaseId
  and not exists (select 1 
                  from Point p 
                    inner join activity a on a.activityId = p.PointId
                  where p.PointTemplateId = pt.PointTemplateId
                    and a.ActivityId in (select N from GetActivityChildren(@ActivityId, dbo.GetEntityId('Point')))
                 ) 
            ";
        return session.ExecuteDataTable(sql, new SqlParam("EntityId", entityId), new SqlParam("PhaseId", currentPhaseId), new SqlParam("ActivityId", activityId));
      }

      public DataTable GetFillDocuments(long activityId, System.Collections.Generic.List<long> documentIds)
      {
        // Ids are joined into the IN list as text, for example 3 and 7 become IN (3,7). An empty
        // list becomes IN (null), which matches no document, so the result is empty. Each document
        // comes back with the count of its files whose DataId, cast to text, equals the activity
        // id.
        string documentIdsString = string.Join(",", documentIds);
        string sql = string.Format(@"select d.DocumentId, d.Name,  count(df.FileId) as cnt
from document d
  left join documentFile df on d.DocumentId = df.DocumentId and cast(df.DataId as nvarchar(20))= cast(@DataId as nvarchar(20))
where d.DocumentId in ({0})
group by d.DocumentId, d.Name  ",
                    string.IsNullOrEmpty(documentIdsString) ? "null" : documentIdsString);
        return session.ExecuteDataTable(sql, new SqlParam("DataId", activityId));
      }


      public DataTable GetActivityPhasesByPoint(long pointId, string lang)
      {
        string sql = "EXEC SelectActivityPhasesByPoint @PointId, @UserLang";
        return session.ExecuteDataTable(sql, new SqlParam("PointId", pointId), new SqlParam("UserLang", lang));
      }

      public bool CheckPointBeforeArchive(long id)
      {
        string sql = "exec CheckPointBeforeArchive @ActivityId";
        // True when the CheckPointBeforeArchive procedure reports a nonzero UnclosedPoint in its
        // first row.
        using (DataTable table = session.ExecuteDataTable(sql, new SqlParam("ActivityId", id)))
        {
          return DbUtility.DbToInt(table.Rows[0]["UnclosedPoint"]) != 0;
        }
      }

      public bool CheckUnclosedPoints(long id)
      {
        // Counts descendant points of the activity with no FactDate; the method is true when at
        // least one such point is still open.
        string sql = @"select count(1) as UnclosedPoint 
from Point p 
  inner join Activity a on a.ActivityId = p.PointId 
where p.FactDate is null and a.ActivityId in (select N from GetActivityChildren(@ActivityId, dbo.GetEntityId('Point')))";
        using (DataTable table = session.ExecuteDataTable(sql, new SqlParam("ActivityId", id)))
        {
          return DbUtility.DbToInt(table.Rows[0]["UnclosedPoint"]) != 0;
        }
      }

      public bool CheckIsCurrentPhasePoint(long pointId)
      {
        string sql = @"SELECT dbo.CheckIsCurrentPhaseFinishPoint(@PointId)";
        return DbUtility.DbToBoolean(session.ExecuteScalar(sql, new SqlParam("PointId", pointId)));
      }



      public int CheckUnclosedPoints2(long activityId, long pointTemplateId, object sourcePointId)
      {
        // Counts descendant points of the template that are closed (FactDate set) or are the
        // source point itself. A null sourcePointId becomes 0 through ISNULL, so then only closed
        // points count, unless some point has id 0.
        var sql = @"SELECT COUNT(*) 
FROM Point p 
  INNER JOIN Activity a ON p.PointId = a.ActivityId   
WHERE a.ActivityId in (select N from GetActivityChildren(@DataId, dbo.GetEntityId('Point')))
  AND p.PointTemplateId = @PointTemplateId 
  AND (p.FactDate IS NOT NULL OR p.PointId = ISNULL(@SourcePointId, 0))";

        return DbUtility.DbToInt(session.ExecuteScalar(sql, new SqlParam("DataId", activityId), new SqlParam("PointTemplateId", pointTemplateId), new SqlParam("SourcePointId", sourcePointId)));
      }


      public string GetPointTemplateName(long pointTemplateId)
      {
        string sql = "SELECT Name FROM PointTemplate WHERE PointTemplateId = @PointTemplateId";
        return DbUtility.DbToString(session.ExecuteScalar(sql, new SqlParam("PointTemplateId", pointTemplateId)));
      }

      public DataTable GetGleaningTreeData()
      {
        // Every gleaning tag with its entity title and tag type name; the left joins keep tags
        // that have neither.
        string sql = @"select gt.*, me.Title as EntityTitle, gtt.[Name] as gttTitle
from GleaningTag gt
  left join MetaEntity me on me.EntityId = gt.EntityId
  left join GleaningTagType gtt on gt.GleaningTagTypeId = gtt.GleaningTagTypeId";

        return session.ExecuteDataTable(sql);
      }

      public DataTable GetChangeRequestFormData(Guid formId, object dataId)
      {
        // Distinct element keys (PropertyName, else FieldName, else Name) changed by open requests
        // (State 1) on this form and record, each with its request id. DataId is compared as
        // nvarchar(50) text, so numeric and text keys match by their string form.
        const string q = @"SELECT DISTINCT COALESCE(e.PropertyName, e.FieldName, e.Name), cr.ChangeRequestId 
FROM ChangeRequest cr 
  INNER JOIN ChangeRequestValue v ON cr.ChangeRequestId = v.ChangeRequestId 
  INNER JOIN MetaFormElement e ON v.FormElementId = e.FormElementId 
WHERE cr.[State] = 1 
  AND cr.FormId = @FormId 
  AND cast(cr.DataId as nvarchar(50)) = cast(@DataId as nvarchar(50))";

        return session.ExecuteDataTable(q, new SqlParam("FormId", formId), new SqlParam("DataId", dataId));
      }

      public void InsertComment(Guid entityId, object dataId, long accountId, string content, long? parentId)
      {
        const string q = @"insert into CommentList (EntityID, DataID, AuthorID, Content, ParentId) values (@EntityID, @DataID, @AuthorID, @Content, @ParentId)";

        session.ExecuteNonQuery(q, new SqlParam("EntityID", entityId), new SqlParam("DataID", dataId), new SqlParam("AuthorID", accountId), new SqlParam("Content", content), new SqlParam("ParentId", parentId));
      }

      public DataTable GetCommentsCount(Guid entityId, long? commentId, object dataId)
      {
        const string q = @"EXEC CommentsCount @CommentID, @EntityID, @DataID";

        return session.ExecuteDataTable(q, new SqlParam("CommentID", commentId), new SqlParam("EntityID", entityId), new SqlParam("DataID", dataId));
      }

      public DataTable GetComments(Guid entityId, object dataId)
      {
        const string q = @"EXEC SelectComments @EntityID, @DataID";

        return session.ExecuteDataTable(q, new SqlParam("EntityID", entityId), new SqlParam("DataID", dataId));
      }
      public void DeleteComment(long commentId)
      {
        session.ExecuteNonQuery("exec DeleteComment @CommentID", new SqlParam("CommentID", commentId));
      }

      public void InsertChatTemplate(long accountId, string template)
      {
        const string q = @"INSERT INTO NoteUserTemplate (UserId, Template) VALUES (@UserId, @Template)";
        session.ExecuteNonQuery(q, new SqlParam("UserId", accountId), new SqlParam("Template", template));
      }

      public void DeleteChatUserTemplates(long accountId)
      {
        const string q = @"DELETE FROM NoteUserTemplate WHERE UserId = @UserId";
        session.ExecuteNonQuery(q, new SqlParam("UserId", accountId));
      }

      public DataTable GetChatData(long accountId)
      {
        const string q = @"SELECT DISTINCT Template FROM NoteUserTemplate WHERE UserId = @UserId";
        return session.ExecuteDataTable(q, new SqlParam("UserId", accountId));
      }

      public void InsertNote(Guid entityId, long accountId, object id, string subject, string body, string fullbody, long roleId, int priority)
      {
        const string q = @"INSERT INTO [Note] (EntityId,  DataId, Subject, Body, BodyFull, RoleId, Priority, CreationAuthorId, CreationDate) VALUES (@EntityId, @DataId, @Subject, @Body, @BodyFull, @RoleId, @Priority, @CreationAuthorId, GETDATE())";
        session.ExecuteNonQuery(q, new SqlParam("EntityId", entityId), new SqlParam("DataId", id), new SqlParam("Subject", subject), new SqlParam("Body", body), new SqlParam("BodyFull", fullbody), new SqlParam("RoleId", roleId), new SqlParam("Priority", priority), new SqlParam("CreationAuthorId", accountId));
      }

      public void InsertBoardRecord(long accountId, string body)
      {
        const string q = @"INSERT INTO Board (Body, CreationAuthorId, CreationDate) VALUES (@Body, @UserId, GETDATE())";
        session.ExecuteNonQuery(q, new SqlParam("Body", body), new SqlParam("UserId", accountId));
      }

      public long GetBoardCount(long accountId)
      {
        // Posts with a PostId above the user's last read id from BoardUserReads, or all posts when
        // the user has no row, because ISNULL turns a missing id into 0. Example: last read 40 and
        // ids 41 to 45 present give 5.
        const string q = @"SELECT COUNT(PostId) FROM Board WHERE PostId > ISNULL((SELECT PostId FROM BoardUserReads WHERE UserId = @UserId), 0)";
        return DbUtility.DbToLong(session.ExecuteScalar(q, new SqlParam("UserId", accountId)));
      }

      public DataTable GetBoard(long lastId, long count, long top)
      {
        // Returns at most count posts newer than lastId, newest first, each with the author's Name
        // from Account; the inner join drops posts whose author account is gone.
        const string q = @"SELECT TOP(@cnt) * 
FROM (SELECT TOP(@cnt + @top) b.*, a.Name AS UserName 
      FROM Board b 
        INNER JOIN Account a ON b.CreationAuthorId = a.AccountId 
      WHERE PostId > @LastId 
      ORDER BY PostId DESC) posts 
ORDER BY PostId DESC";
        return session.ExecuteDataTable(q, new SqlParam("LastId", lastId), new SqlParam("cnt", count), new SqlParam("top", top));
      }

      public void MergeBoardReads(long accountId, long maxId)
      {
        // Stores maxId as the user's last read post and inserts the row on first use;
        // GetBoardCount reads it back.
        const string q = @"MERGE BoardUserReads target 
USING (SELECT @UserId) AS source (UserId) ON (target.UserId = source.UserId) 
WHEN MATCHED THEN 
UPDATE 
SET PostId = @PostId 
WHEN NOT MATCHED THEN 
INSERT (PostId, UserId) VALUES (@PostId, @UserId);";
        session.ExecuteNonQuery(q, new SqlParam("PostId", maxId), new SqlParam("UserId", accountId));
      }



      public void UpdatePassword(long accountId, string newPassword)
      {
        const string q = @"update [user] set password = @password where userid = @userid";
        session.ExecuteNonQuery(q, new SqlParam("password", newPassword), new SqlParam("userId", accountId));
      }

      public void UpdateHashPassword(long accountId, string hash, string salt)
      {
        // Hash and salt are written exactly as given; this method does not produce either one.
        const string q = @"update [user] set PasswordHash = @hash, PasswordSalt = @salt where userid = @userid";
        session.ExecuteNonQuery(q, new SqlParam("hash", hash), new SqlParam("salt", salt), new SqlParam("userId", accountId));
      }

      public long GetChangeRequestReviewId(long accountId, long requestId)
      {
        // Finds the review row of this request that the account may act on, tested through
        // dbo.IsGroupMember or dbo.IsOrgUnitMemberForEntity on the review's UserId; when several
        // rows match, ExecuteScalar takes the first row's value.
        const string q = @"SELECT [ChangeRequestReviewId] 
                FROM ChangeRequestReview 
                WHERE ChangeRequestId = @ChangeRequestId 
                  AND (dbo.IsGroupMember(UserId, @UserId) = 1  OR dbo.IsOrgUnitMemberForEntity(UserId, @UserId, dbo.GetEntityId('ChangeRequest')) = 1)";
        return DbUtility.DbToInt(session.ExecuteScalar(q, new SqlParam("ChangeRequestId", requestId), new SqlParam("UserId", accountId)));
      }

      public void UpdateChangeRequestReview(long changeRequestReviewId, int state, string comment)
      {
        // StateDate is stamped with server time together with the new state and comment.
        const string q = @"UPDATE ChangeRequestReview SET [State] = @State, StateDate = GETDATE(), [Comment] = @Comment WHERE ChangeRequestReviewId = @ChangeRequestReviewId";
        session.ExecuteScalar(q, new SqlParam("ChangeRequestReviewId", changeRequestReviewId), new SqlParam("State", state), new SqlParam("Comment", comment));
      }

      public int GetChangeRequestState(long changeRequestId)
      {
        const string q = @"SELECT [State] FROM ChangeRequest WHERE ChangeRequestId = @ChangeRequestId";
        return DbUtility.DbToInt(session.ExecuteScalar(q, new SqlParam("ChangeRequestId", changeRequestId)));
      }

      public int UpdateChangeRequestReviewAndReturnState(long changeRequestId, long changeRequestReviewId, int state, string comment)
      {
        // The update and the state read are two separate statements; they share a transaction only
        // if one is open on this session.
        UpdateChangeRequestReview(changeRequestReviewId, state, comment);
        return GetChangeRequestState(changeRequestId);
      }

      public void UpdateChangeRequestExternalState(long accountId, long changeRequestId, long externalState, long? state)
      {
        // A null state leaves State as it is through coalesce; ExternalReviewState and
        // ChangeAuthorId are always overwritten.
        const string q = @"UPDATE ChangeRequest SET ExternalReviewState = @ExternalState, State = coalesce(@State,State), ChangeAuthorId = @UserId WHERE ChangeRequestId = @ChangeRequestId";
        session.ExecuteNonQuery(q, new SqlParam("ChangeRequestId", changeRequestId), new SqlParam("UserId", accountId), new SqlParam("ExternalState", externalState), new SqlParam("State", state));
      }

      public DataTable GetReviewCycleMissprint(Guid entityId)
      {
        // Only the entity's system review cycles (IsSystem = 1).
        const string q = @"select rc.ReviewCycleId from ReviewCycle rc where rc.EntityId = @EntityId and IsSystem = 1";
        return session.ExecuteDataTable(q, new SqlParam("EntityId", entityId));
      }

      public DataTable GetReviewerList(Guid entityId, object dataId, long reviewCycleId, long userAccountId)
      {
        // Called with CommandType.StoredProcedure, so the four parameters are matched to the
        // procedure by name.
        return session.ExecuteStoredProcDataTable("dbo.GetReviewerList", 
          new SqlParam("ReviewCycleId", reviewCycleId), 
          new SqlParam("EntityId", entityId), 
          new SqlParam("DataId", dataId), 
          new SqlParam("UserAccountId", userAccountId));
      }

      public void UpdateChangeRequestIsSuper(long changeRequestId)
      {
        const string q = @"UPDATE ChangeRequest SET IsSuper = 1 WHERE ChangeRequestId = @ChangeRequestId";
        session.ExecuteNonQuery(q, new SqlParam("ChangeRequestId", changeRequestId));
      }

      public DataTable GetChangeRequestValues(long changeRequestId)
      {
        const string q = @"SELECT * FROM ChangeRequestValue WHERE ChangeRequestId = @ChangeRequestId";
        return session.ExecuteDataTable(q, new SqlParam("ChangeRequestId", changeRequestId));
      }

      public Guid GetChangeRequestForm(long changeRequestId)
      {
        const string q = @"SELECT FormId FROM ChangeRequest WHERE ChangeRequestId = @ChangeRequestId";
        return DbUtility.DbToGuid(session.ExecuteScalar(q, new SqlParam("ChangeRequestId", changeRequestId)));
      }

      public long InsertChangeRequest(long accountId, Guid entityId, Guid formId, object dataId, long reviewCycleId, string description, string comment1, string comment2, string comment3, long? fileId)
      {
        // New requests start in State 1, with the same user and server time recorded as creator
        // and as last changer. The new id goes through OUTPUT INTO a table variable and is
        // selected at the end, so ExecuteScalar returns it; OUTPUT INTO, unlike a bare OUTPUT,
        // stays valid if the table has triggers.
        const string q = @"DECLARE @Result TABLE (Id BIGINT); 
INSERT INTO ChangeRequest 
(EntityId, FormId, DataId, ReviewCycleId, Description, Comment1, Comment2, Comment3, State, FileId, CreationAuthorId, CreationDate, ChangeAuthorId, ChangeDate) 
OUTPUT inserted.ChangeRequestId INTO @Result 
VALUES (@EntityId, @FormId, @DataId, @ReviewCycleId, @Description, @Comment1, @Comment2, @Comment3, 1, @FileId, @UserId, GETDATE(), @UserId, GETDATE()); 
SELECT Id FROM @Result";
        return DbUtility.DbToLong(session.ExecuteScalar(q, new SqlParam("EntityId", entityId), new SqlParam("FormId", formId), new SqlParam("DataId", dataId), new SqlParam("ReviewCycleId", reviewCycleId), new SqlParam("Description", description), new SqlParam("Comment1", comment1), new SqlParam("Comment2", comment2), new SqlParam("Comment3", comment3), new SqlParam("UserId", accountId), new SqlParam("FileId", fileId)));
      }

      public void InsertChangeRequestReviewer(long changeRequestId, long accountId, bool isSuper, int? position)
      {
        // Every reviewer row starts in State 1; position may be null.
        const string q = @"INSERT INTO ChangeRequestReview (ChangeRequestId, UserId, State, IsSuper, Position) VALUES (@ChangeRequestId, @UserId, 1,@IsSuper, @Position)";
        session.ExecuteNonQuery(q, new SqlParam("ChangeRequestId", changeRequestId), new SqlParam("UserId", accountId), new SqlParam("IsSuper", isSuper), new SqlParam("Position", position));
      }

      public void InsertChangeRequestValue(long changeRequestId, Guid elementId, object oldValue, object oldDisplayValue, object newValue, object newDisplayValue, int changeRequestType)
      {
        const string q = @"INSERT INTO ChangeRequestValue (ChangeRequestId, FormElementId, OldValue, OldDisplayValue, NewValue, NewDisplayValue, ChangeRequestType) VALUES (@ChangeRequestId, @FormElementId, @OldValue, @OldDisplayValue, @NewValue, @NewDisplayValue, @ChangeRequestType)";
        session.ExecuteNonQuery(q, new SqlParam("ChangeRequestId", changeRequestId), new SqlParam("FormElementId", elementId), new SqlParam("OldValue", oldValue), new SqlParam("OldDisplayValue", oldDisplayValue), new SqlParam("NewValue", newValue), new SqlParam("NewDisplayValue", newDisplayValue), new SqlParam("ChangeRequestType", changeRequestType));
      }


      public DataTable GetDocumentAndExtInfo(long documentId, string ext)
      {
        // The extension is matched by a left join that has nothing to do with the document, so an
        // unknown extension still returns the document, with null icon and MIME.
        string sql = @"SELECT d.EntityId, d.Name, fe.icon, fe.MIME FROM Document d left join FileExts fe on fe.Extension = @Ext WHERE d.DocumentId = @DocumentId";

        return session.ExecuteDataTable(sql, new SqlParam("DocumentId", documentId), new SqlParam("Ext", ext));
      }

      public DataTable GetDocumentActivityPhase(long documentId, string lang)
      {
        const string q = @"select ap.ActivityPhaseId, Position, Name as Name
                    from DocumentActivityPhase dap
                        inner join ActivityPhase ap on dap.ActivityPhaseId = ap.ActivityPhaseId
                    where DocumentId = @DocumentId";

        return session.ExecuteDataTable(q, new SqlParam("DocumentId", documentId), new SqlParam("UserLang", lang));
      }

      public DataTable GetFilesInfo(object dataId, long documentId, bool useTaldeniaFileStorage)
      {
        // When the storage flag is set, a subquery adds each file's stored body size as filesize.
        // The extension is the text after the last dot: RIGHT(Name, CHARINDEX('.',
        // REVERSE(Name))). For report.v2.pdf, REVERSE gives fdp.2v.troper, the first dot is at 4,
        // so .pdf is compared with '.' + Extension. A name with no dot yields an empty string and
        // null type columns. Commas inside tag names are doubled before the names are joined with
        // commas, so a tag a,b arrives as a,,b and can be told apart from the separators.
        string sql = $@"SELECT f.*, ext.Icon, ext.MIME, ext.Name AS TypeName , Tags {(useTaldeniaFileStorage ? ",(select datalength(fs.Body) as fileSize from synFileStorage fs where fs.FileId = f.FileID) as filesize" : string.Empty)}
FROM DocumentFile f (nolock) 
LEFT JOIN FileExts ext (nolock) ON RIGHT(f.Name, CHARINDEX('.', REVERSE(f.Name))) = ('.' + ext.Extension) 
cross apply(
select dbo.Concatenate(replace(h.Name, ',',',,'),',') as tags
from HashtagDocumentFile hdf 
    inner join Hashtag h on h.HashtagId = hdf.HashtagId
where hdf.FileId = f.FileId
) t
WHERE f.DataId = @DataId AND f.DocumentId = @DocumentId";

        // DataId is sent as text from dataId.ToString(), so a null dataId throws
        // NullReferenceException before any query runs.
        return session.ExecuteDataTable(sql, new SqlParam("DataId", dataId.ToString()), new SqlParam("DocumentId", documentId));
      }


      public DataTable GetFileInfo(long fileId)
      {
        // Same extension match as GetFilesInfo; the inner join to Document means a file whose
        // document is gone is not returned.
        string sql = @"SELECT f.*, ext.Icon, ext.MIME, ext.Name AS TypeName, d.Name as DocumentName, d.EntityId, d.Identifier
FROM DocumentFile f 
  LEFT JOIN FileExts ext ON RIGHT(f.Name, CHARINDEX('.', REVERSE(f.Name))) = ('.' + ext.Extension) 
  inner join Document d on d.documentId = f.documentId
WHERE f.FileId = @FileId";

        return session.ExecuteDataTable(sql, new SqlParam("FileId", fileId));
      }

      public long InsertFileLink(long accountId, long documentId, object dataId, long? activityPhaseId, string linkName, string url)
      {
        // Stores a link row (IsLink 1) with its URL and returns the new FileId captured through
        // OUTPUT INTO.
        string sql = @"DECLARE @T TABLE ([Id] BIGINT) 
INSERT INTO DocumentFile (DocumentId, DataId, Name, Url, CreateAuthorId, ActivityPhaseId, IsLink) 
OUTPUT inserted.FileId into @T 
VALUES (@DocumentId, @DataId, @Name, @Url, @CreateAuthorId, @ActivityPhaseId, 1) 
select * from @T";

        return DbUtility.DbToLong(session.ExecuteScalar(sql, new SqlParam("DocumentId", documentId), new SqlParam("DataId", dataId), new SqlParam("Name", linkName), new SqlParam("Url", url), new SqlParam("CreateAuthorId", accountId), new SqlParam("ActivityPhaseId", activityPhaseId)));
      }

      public bool IsDeprecatedExt(string ext)
      {
        // count(1) comes back as a boxed int, so Equals(1) is true only when exactly one row marks
        // the extension deprecated.
        string sql = @"select count(1) from FileExts where Extension = @Ext and IsDeprecated = 1";
        return session.ExecuteScalar(sql, new SqlParam("Ext", ext)).Equals(1);
      }

      public DataTable GetFileStorageLastModifiedInfo(Guid fileStorageId)
      {
        string sql = @"select df.DataId, d.DocumentId, d.EntityId,d.Identifier, fs.LastModified
from synFileStorage fs
  inner join DocumentFile df on df.FileId = fs.FileId
  inner join Document d on d.DocumentId = df.DocumentId  
where fs.FileStorageId = @FileStorageId
";
        return session.ExecuteDataTable(sql, new SqlParam("FileStorageId", fileStorageId));
      }

      public DataTable GetFileStorageContentClassicMode(Guid fileStorageId, int version)
      {
        // FileVersionIsNotVersion (-1) reads the current body from synFileStorage. Any other value
        // reads that version's body from synFileStorageVersion, with Ext and Name from the parent
        // row and CreationDate reported as LastModified.
        string sql = version == FileVersionIsNotVersion ? @"select Body, Ext, Name, LastModified from synFileStorage where FileStorageId = @FileStorageId" : @"select fsv.Body, fs.Ext, fs.Name, fsv.CreationDate as LastModified 
from synFileStorageVersion fsv inner join synFileStorage fs on fs.FileStorageId = fsv.FileStorageId 
where fsv.FileStorageId = @FileStorageId and Version = @Version";
        return session.ExecuteDataTable(sql, new SqlParam("FileStorageId", fileStorageId), new SqlParam("Version", version));
      }

      public DataTable GetFileStorageContentFSMode(Guid fileStorageId, int version)
      {
        // Same version choice as the classic mode, but returns the FILESTREAM PathName and
        // GET_FILESTREAM_TRANSACTION_CONTEXT() instead of the body; SQL Server returns a null
        // context outside a transaction, so a usable context needs an active transaction on this
        // session.
        string sql = version == FileVersionIsNotVersion ? @"select Ext, Name, LastModified, Body.PathName() as PathName, GET_FILESTREAM_TRANSACTION_CONTEXT() as cont from synFileStorage where FileStorageId = @FileStorageId" : @"select fs.Ext, fs.Name, fsv.CreationDate as LastModified, fsv.Body.PathName() as PathName, GET_FILESTREAM_TRANSACTION_CONTEXT() as cont 
from synFileStorageVersion fsv inner join synFileStorage fs on fs.FileStorageId = fsv.FileStorageId
where fsv.FileStorageId = @FileStorageId and Version = @Version";
        return session.ExecuteDataTable(sql, new SqlParam("FileStorageId", fileStorageId), new SqlParam("Version", version));
      }

      public void DeleteFileInStorageMode(long fileId)
      {
        // Runs in one server-side transaction. It deletes every stored version of the file except
        // the highest-numbered one, so versions 1, 2 and 3 leave only 3. It then marks the
        // synFileStorage row IsDeleted instead of deleting it, and removes the hashtag links and
        // the DocumentFile row. The flag matters for the chkFileId check that MakeArea installs,
        // which accepts a storage row without a file only when IsDeleted is 1.
        string sql = @"begin tran    
    delete from synFileStorageVersion
    where FileStorageVersionId in 
    (select fsv.FileStorageVersionId
    from synFileStorageVersion fsv 
      inner join synfilestorage fs on fsv.FileStorageId = fs.FileStorageId
    where fs.FileId = @FileId

    except 
    (select top(1) fsv.FileStorageVersionId
    from synFileStorageVersion fsv 
      inner join synfilestorage fs on fsv.FileStorageId = fs.FileStorageId
    where fs.FileId = @FileId
    order by version desc)
    );
 
    --delete from synFileStorage where FileId = @FileId;
    update synFileStorage set IsDeleted = 1 where FileId = @FileId;
    delete from HashtagDocumentFile where FileId = @FileId;
    delete from DocumentFile where FileId = @FileId;
    
    commit;
    ";
        session.ExecuteNonQuery(sql, new SqlParam("FileId", fileId));
      }

      public void DeleteDocumentFile(long fileId)
      {
        const string q = "delete from DocumentFile where FileId = @FileId;";

        session.ExecuteNonQuery(q, new SqlParam("FileId", fileId));
      }

      public void UpdateDocumentFileUrl(long fileId, string url)
      {
        string sql = @"update DocumentFile set url = @url where FileId =@FileId";
        session.ExecuteNonQuery(sql, new SqlParam("FileId", fileId), new SqlParam("URL", url));
      }

      public void CopyFileStorageToVersion(long accountId, Guid fileStorageId)
      {
        // Copies the current body into a new version numbered one above the highest existing
        // version, or 1 when there is none; with versions 1 and 2 the copy becomes version 3.
        // Running it before UpdateFileStorage keeps the old body.
        string sql = @"insert into synFileStorageVersion (FileStorageId, Version, Body, CreationDate, CreationAuthorId)
select fs.FileStorageId, 
  (select isnull(max(Version),0)+1 from synFileStorageVersion where FileStorageId = @FileStorageId), 
  fs.Body, 
  getdate(), 
  @UserId
from synFileStorage fs
where fs.FileStorageId = @FileStorageId";
        session.ExecuteNonQuery(sql, new SqlParam("FileStorageId", fileStorageId), new SqlParam("UserId", accountId));
      }

      public void UpdateFileStorage(Guid fileStorageId, System.IO.Stream inputStream)
      {
        // FillParameters binds the stream as Binary with size -1 (max), and LastModified is set to
        // server time.
        string sql = @"update synFileStorage 
set body =@body,
    LastModified = getDate()
where fileStorageId = @fileStorageId";
        session.ExecuteNonQuery(sql, new SqlParam("fileStorageId", fileStorageId), new SqlParam("body", inputStream));
      }

      public Guid InsertFileStorage(long fileId, string fileName, string fileExt, System.IO.Stream inputStream)
      {
        // OUTPUT INSERTED.FileStorageId returns the server-generated key, which ExecuteScalar
        // reads from the single output row.
        string sql = @"insert into synFileStorage (fileId, name, ext, body, lastModified)
output INSERTED.FileStorageId
values (@fileId, @name, @ext, @body, getdate())";
        return DbUtility.DbToGuid(session.ExecuteScalar(sql, new SqlParam("fileId", fileId), new SqlParam("name", fileName), new SqlParam("ext", fileExt), new SqlParam("body", inputStream)));
      }

      public DataTable GetTasInfo()
      {
        string sql = @"exec dbo.GetTagsInfo";
        return session.ExecuteDataTable(sql);
      }

      public object GetFileStorageGuid(long fileId)
      {
        // Returns the raw scalar, which is null when the file has no storage row; top(1) picks one
        // row if there are several.
        string sql = @"select top(1) FileStorageId from synFileStorage where FileId = @FileId";
        return session.ExecuteScalar(sql, new SqlParam("FileId", fileId));
      }

      public long InsertDocumentFile(long accountId, long documentId, object dataId, string fileName, long? activityPhaseId)
      {
        // Creates a non-link file row (IsLink 0) with an empty Url and returns its new FileId.
        string sql = @"DECLARE @T TABLE ([Id] BIGINT) 
INSERT INTO DocumentFile (DocumentId, DataId, Name, Url, CreateAuthorId, ActivityPhaseId, IsLink) 
OUTPUT inserted.FileId into @T 
VALUES (@DocumentId, @DataId, @Name, '', @CreateAuthorId, @ActivityPhaseId, 0) 
select * from @T";

        return DbUtility.DbToLong(session.ExecuteScalar(sql, new SqlParam("DocumentId", documentId), new SqlParam("DataId", dataId), new SqlParam("Name", fileName), new SqlParam("ActivityPhaseId", activityPhaseId), new SqlParam("CreateAuthorId", accountId)));
      }

      public DataTable GetAnotherFileStorageInfo(Guid guid, object id)
      {
        // A non-null id takes priority and lists the file's versions newest first. The left joins
        // keep a file with no storage or versions as one row with null version columns. Without an
        // id, a non-empty guid lists that storage's versions through inner joins, which drop
        // versions whose author account is gone. With neither, the method returns null, not an
        // empty table.
        if (id != null)
        {
          string sql = @"select fs.FileId, fsv.FileStorageId,
  fs.Name, 
  fs.Ext, 
  fsv.Version, 
  fsv.CreationDate, 
  fsv.CreationAuthorId,
  a.Name as CreationAuthorName,
  datalength(fsv.Body) as filesize,
  (select dbo.Concatenate(replace(h.Name, ',',',,'),',') from hashtag h inner join hashtagDocumentFile hdf on hdf.HashtagId = h.HashtagId where hdf.FileId = df.FileId) as Tags
from DocumentFile df     
  left join synFileStorage fs on df.FileId = fs.FileId
  left join synFileStorageVersion fsv on fs.FileStorageId = fsv.FileStorageId
  left join Account a on a.AccountId = fsv.CreationAuthorId
where df.FileId = @FileId
order by fsv.Version desc";
          return session.ExecuteDataTable(sql, new SqlParam("FileId", id));
        }


        if (guid != Guid.Empty)
        {
          string sql = @"select fs.FileId, fsv.FileStorageId,
  fs.Name, 
  fs.Ext, 
  fsv.Version, 
  fsv.CreationDate, 
  fsv.CreationAuthorId,
  a.Name as CreationAuthorName,
  datalength(fsv.Body) as filesize,
  (select dbo.Concatenate(replace(h.Name, ',',',,'),',') from hashtag h inner join hashtagDocumentFile hdf on hdf.HashtagId = h.HashtagId where hdf.FileId = df.FileId) as Tags
from synFileStorage fs
  inner join synFileStorageVersion fsv on fs.FileStorageId = fsv.FileStorageId
  inner join Account a on a.AccountId = fsv.CreationAuthorId
  inner join DocumentFile df on df.FileId = fs.FileId
where fs.FileStorageId = @FileStorageId 
order by fsv.Version desc";
          return session.ExecuteDataTable(sql, new SqlParam("FileStorageId", guid == Guid.Empty ? DBNull.Value : (object)guid));
        }

        return null;
      }

      public DataTable GetAnotherSharePointInfo(object id)
      {
        // One row for the file with its creator's name and escaped tag list; the inner join to
        // Account drops files whose creator account is gone.
        string sql = @"select df.FileId, 
  df.Name, 
  df.CreateAuthorId,
  a.Name as CreationAuthorName,    
  (select dbo.Concatenate(replace(h.Name, ',',',,'),',') from hashtag h inner join hashtagDocumentFile hdf on hdf.HashtagId = h.HashtagId where hdf.FileId = df.FileId) as Tags
from DocumentFile df 
  inner join Account a on a.AccountId = df.CreateAuthorId
where df.FileId =@FileId";
        return session.ExecuteDataTable(sql, new SqlParam("FileId", id));
      }

      public DataTable FindAll(string text, string action, int maxCount, string account, string lang)
      {
        string sql = "exec dbo.sp_FindAll @Text, @totalMaxCount, @action,  @userAccount, @userLang";

        // Parameters are bound by name, so their order in this call does not have to follow the
        // order in the EXEC text.
        return session.ExecuteDataTable(sql, new SqlParam("Text", text), new SqlParam("action", action), new SqlParam("totalMaxCount", maxCount), new SqlParam("userAccount", account), new SqlParam("userLang", lang));
      }

      public DataTable FindDocumentByContent(string text, int maxCount)
      {
        // maxCount -1 means no limit; any other value is written into the text as TOP(n), so 0
        // returns no rows. FREETEXT searches the full-text index on the stored body.
        string sql = "select " + (maxCount != -1 ? "top(" + maxCount + ")" : "") + " df.Name, df.Url, df.DataId, d.EntityId, df.DocumentId from synFileStorage sfs inner join DocumentFile df on sfs.FileId = df.FileId inner join document d on d.documentid = df.documentid where FREETEXT(body,@text)";
        return session.ExecuteDataTable(sql, new SqlParam("text", text));
      }

      public DataTable FindDocumentByName(string text, int maxCount)
      {
        // Matches file names that contain text anywhere; % and _ inside text act as LIKE
        // wildcards.
        string sql = "select " + (maxCount != -1 ? "top(" + maxCount + ")" : "") + " df.Name, df.Url, df.DataId, d.EntityId, df.DocumentId from documentfile df inner join document d on d.documentid = df.documentid  where df.name like '%'+@text + '%'";
        return session.ExecuteDataTable(sql, new SqlParam("text", text));
      }


      public DataTable GetReportFiles(long accountId, string reportName, string lang)
      {
        var query = new List<SqlParam>()
                {
                  new SqlParam("ReportName", reportName),
                  new SqlParam("AccountId", accountId),
                  new SqlParam("Lang", lang)
                };

        return session.ExecuteDataTable("exec GetReportingFiles @ReportName, @AccountId, @Lang", query.ToArray());
      }

      /// <summary>
      /// Wraps a name in brackets and doubles each closing bracket so it reads as one identifier:
      /// a]b becomes [a]]b], and null becomes [].
      /// </summary>
      private static string QuoteIdentifier(string name)
      {
        return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
      }

      /// <summary>
      /// Doubles single quotes for use inside N'...' literals: O'Neil becomes O''Neil, and null
      /// becomes an empty string.
      /// </summary>
      private static string EscapeLiteral(string value)
      {
        return (value ?? string.Empty).Replace("'", "''");
      }

      public void BackupAndDeleteDB(string dbName, string backupPath)
      {
        // Backs up to backupPath\dbName_ followed by the UTC time as yyyy_MM_dd_HH_mm_ss and .bak.
        // In the same batch it switches to master, forces single-user mode with immediate rollback
        // of other sessions, and drops the database. The USE master stays in effect on this
        // connection afterwards.
        const string sql = @"BACKUP DATABASE {0} TO  DISK = N'{1}\{3}_{2}.bak' WITH NOFORMAT, NOINIT,  NAME = N'{3}-Full Database Backup', SKIP, NOREWIND, NOUNLOAD,  STATS = 10;
use master; ALTER DATABASE {0} SET SINGLE_USER WITH ROLLBACK IMMEDIATE; drop database {0}";

        session.ExecuteNonQuery(string.Format(sql, QuoteIdentifier(dbName), EscapeLiteral(backupPath), DateTime.UtcNow.ToString("yyyy_MM_dd_HH_mm_ss"), EscapeLiteral(dbName)));
      }

      public DataTable GetArea()
      {
        const string query = "select * from Area";
        return session.ExecuteDataTable(query);
      }

      public DataTable GetEntitySelectQuery(Entity entity, bool selectAncestors, bool visibleOnly, bool returnIdAnyway, bool expandReferences)
      {
        var query = entity.BuildSelectQuery(selectAncestors, visibleOnly, returnIdAnyway, expandReferences);
        return session.ExecuteDataTable(query);
      }

      public DataTable GetEntityDisplayQuery(Entity entity)
      {
        var query = entity.BuildDisplayQuery();
        return session.ExecuteDataTable(query);
      }

      public string GetSQLServerPath()
      {
        string sql = @"select top(1) physical_name from sys.database_files";
        return session.ExecuteScalar(sql).ToString();
      }

      /// <summary>
      /// Provisions a new area, a main database plus a file-storage database, from two backups and
      /// registers it. Each step is a separate batch on this session's connection, and every USE
      /// leaves the connection in that database for the next batch, so the order of the batches
      /// matters.
      /// </summary>
      public void MakeArea(string backupPath, string backupFilePath, string dataFolder, string fileStreamUser, string areaConnectionString, string dbName, string host)
      {
        // Restores the main database as dbName and moves its data and log files into dataFolder as
        // dbName.mdf and dbName_log.ldf.
        var q = string.Format(@"
USE [master]
RESTORE DATABASE {1}
FROM DISK = N'{0}' 
WITH FILE = 1,  
MOVE N'lorbera' TO N'{2}\{3}.mdf',  
MOVE N'lorbera_log' TO N'{2}\{3}_log.ldf',  
NOUNLOAD,  STATS = 5", EscapeLiteral(backupPath), QuoteIdentifier(dbName), EscapeLiteral(dataFolder), EscapeLiteral(dbName));
        session.ExecuteNonQuery(q);

        // The file-storage database is named dbName plus _files and restored with REPLACE; its
        // files, the FILESTREAM container among them, are placed in dataFolder under that name.
        string dbfilesName = dbName + "_files";

        q = string.Format(@"
USE [master]
RESTORE DATABASE {1} 
FROM  DISK = N'{0}' WITH  FILE = 1,  
MOVE N'ppmplus_wo_sp_files' TO N'{2}\{3}.mdf',  
MOVE N'ppmplus_wo_sp_files_log' TO N'{2}\{3}_log.ldf',  
MOVE N'taldenia_files_File1' TO N'{2}\{3}',  
NOUNLOAD,  REPLACE,  STATS = 5", EscapeLiteral(backupFilePath), QuoteIdentifier(dbfilesName), EscapeLiteral(dataFolder), EscapeLiteral(dbfilesName));
        session.ExecuteNonQuery(q);


        // TRUSTWORTHY and sa ownership are set for each of the two databases, one batch per
        // database.
        q = string.Format(@"
alter database {0} set trustworthy on
ALTER AUTHORIZATION on database::{0} to sa
", QuoteIdentifier(dbName));
        session.ExecuteNonQuery(q);

        q = string.Format(@"
alter database {0} set trustworthy on
ALTER AUTHORIZATION on database::{0} to sa
", QuoteIdentifier(dbfilesName));
        session.ExecuteNonQuery(q);

        // Points the synFileStorage and synFileStorageVersion synonyms in the main database at the
        // restored files database, so the DAO's file queries reach the new storage.
        q = string.Format(@"
USE {0}
 
drop synonym [synFileStorageVersion]
CREATE SYNONYM [dbo].[synFileStorageVersion] FOR {1}.[dbo].[FileStorageVersion]

drop synonym [synFileStorage]
CREATE SYNONYM [dbo].[synFileStorage] FOR {1}.[dbo].[FileStorage] 
", QuoteIdentifier(dbName), QuoteIdentifier(dbfilesName));
        session.ExecuteNonQuery(q);

        // This batch's USE leaves the connection in the files database; the next two batches
        // contain no USE and rely on that to alter the function and the constraint there.
        q = string.Format(@"
use {1}
ALTER TABLE [dbo].[FileStorage] DROP CONSTRAINT [chkFileId]
", QuoteIdentifier(dbName), QuoteIdentifier(dbfilesName));
        session.ExecuteNonQuery(q);

        // CheckFileId now counts DocumentFile rows in the new main database, so the storage check
        // looks up files there.
        q = string.Format(@"
ALTER FUNCTION [dbo].[CheckFileId]( @FileId bigint)
RETURNS int
AS 
BEGIN     
   RETURN (Select count(1) from {0}.dbo.DocumentFile d where d.FileId = @FileId );
END;
", QuoteIdentifier(dbName), QuoteIdentifier(dbfilesName));
        session.ExecuteNonQuery(q);
        // Re-adds chkFileId: a storage row is valid when its FileId has exactly one DocumentFile
        // row or the row has IsDeleted = 1. WITH CHECK validates existing rows too, so a restored
        // row that fails the test makes this step throw.
        q = string.Format(@"
ALTER TABLE [dbo].[FileStorage]  WITH CHECK ADD  CONSTRAINT [chkFileId] CHECK  (([dbo].[CheckFileId]([FileId])=(1) or [IsDeleted]=(1)))

ALTER TABLE [dbo].[FileStorage] CHECK CONSTRAINT [chkFileId]
", dbName, dbfilesName);
        session.ExecuteNonQuery(q);
        // Gives fileStreamUser read and write access in both databases. The user is created for
        // its login only when database_principal_id finds no principal of that name; the name is
        // escaped as a literal for that test and bracket-quoted everywhere else.
        q = string.Format(@"
USE {0}
if database_principal_id('{3}') is null
begin
    CREATE USER {2} FOR LOGIN {2}
end
ALTER ROLE [db_datareader] ADD MEMBER {2}
ALTER ROLE [db_datawriter] ADD MEMBER {2}

use {1}
if database_principal_id('{3}') is null
begin
    CREATE USER {2} FOR LOGIN {2}
end
ALTER ROLE [db_datareader] ADD MEMBER {2}
ALTER ROLE [db_datawriter] ADD MEMBER {2}
", QuoteIdentifier(dbName), QuoteIdentifier(dbfilesName), QuoteIdentifier(fileStreamUser), EscapeLiteral(fileStreamUser));
        session.ExecuteNonQuery(q);


        // Membership.GeneratePassword makes a 16-character password with at least 2
        // non-alphanumeric characters; it is used for the new login and kept only inside the
        // connection string registered below.
        var password = Membership.GeneratePassword(16, 2);

        // Creates the login sa_ plus dbName with that password, maps it as db_owner in both
        // databases and grants VIEW SERVER STATE from master.
        q = string.Format(@"
USE [master]

CREATE LOGIN {2} WITH PASSWORD=N'{1}', DEFAULT_DATABASE={0}, CHECK_EXPIRATION=OFF, CHECK_POLICY=ON

USE {0}

CREATE USER {2} FOR LOGIN {2}

USE {0}

ALTER ROLE [db_owner] ADD MEMBER {2}

USE {3}

CREATE USER {2} FOR LOGIN {2}

USE {3}

ALTER ROLE [db_owner] ADD MEMBER {2}

use [master]
grant VIEW Server state to {2}
", QuoteIdentifier(dbName), EscapeLiteral(password), QuoteIdentifier("sa_" + dbName), QuoteIdentifier(dbfilesName));
        session.ExecuteNonQuery(q);


        // The Area row goes into the catalog database named by areaConnectionString's
        // InitialCatalog, which goes into insertq before the builder is rewritten. The stored
        // connection string then points at dbName with the new login and password. Name and dbName
        // both receive dbName.
        var builder = new SqlConnectionStringBuilder(areaConnectionString);
        var insertq = string.Format(@"use {0}; insert into area(areaid, name, description, connectionstring, dbName, host) values(NEWID(), @name,null, @connectionString, @name, @host)",
            QuoteIdentifier(builder.InitialCatalog));
        builder.InitialCatalog = dbName;
        builder.UserID = string.Format("sa_{0}", dbName);
        builder.Password = password;
        session.ExecuteNonQuery(insertq, new SqlParam("Name", dbName), new SqlParam("host", host), new SqlParam("connectionString", builder.ConnectionString));



        // Sets the new database's MetaModel Title to dbName; the connection stays in dbName
        // afterwards.
        var q2 = string.Format(@"use {0}; update metamodel set value =@name where name = 'Title'",
            QuoteIdentifier(dbName));
        session.ExecuteNonQuery(q2, new SqlParam("name", dbName));
      }

      public string GetThrustworty(string dbName)
      {
        // Returns is_trustworthy_on as text, True or False; for an unknown name ExecuteScalar
        // returns null and ToString throws.
        const string sql = @"select is_trustworthy_on from sys.databases where name = @Name";
        return session.ExecuteScalar(sql, new SqlParam("Name", dbName)).ToString();
      }

      public string GetCLREnabled()
      {
        // The server-wide clr enabled setting as text, 0 or 1.
        const string sql = @"SELECT value FROM sys.configurations WHERE name = 'clr enabled'";
        return session.ExecuteScalar(sql).ToString();
      }

      public string GetSAState(string dbName)
      {
        // Login name that owns the database, from the compatibility view sysdatabases; an unknown
        // name makes ToString throw on the null scalar.
        const string sql = @"select suser_sname(sid) from  master.dbo.sysdatabases where name = @Name";
        return session.ExecuteScalar(sql, new SqlParam("Name", dbName)).ToString();
      }

      public string GetMLStringState()
      {
        // Exercises the database's MLString type by setting the ru value to ok and reading it with
        // fr requested; whatever the type returns comes back as text, and a SQL error surfaces as
        // an exception.
        const string sql = @"select MLString::SetNewValue(null,'ru',@test).GetLangOrDefault('fr')";
        return session.ExecuteScalar(sql, new SqlParam("test", "ok")).ToString();
      }

      public DataTable GetReviewerInfo(long cycleId)
      {
        const string q = @"SELECT * FROM Reviewer WHERE ReviewCycleId = @ReviewCycleId";
        return session.ExecuteDataTable(q, new SqlParam("ReviewCycleId", cycleId));
      }

      public void DeleteLocalProfile(Guid entityId, object dataId, string itemType, string itemId)
      {
        string sql = @"delete from LocalProfile where entityId = @entityId and dataId = @dataId and itemType = @itemType and itemId = @itemId";
        session.ExecuteNonQuery(sql,
            new SqlParam("entityId", entityId),
            new SqlParam("dataId", dataId),
            new SqlParam("itemType", itemType),
            new SqlParam("itemId", itemId));
      }

      public void MergeLocalProfile(Guid entityId, object dataId, string itemType, string itemId, int value)
      {
        // Inserts or updates Value for the key made of entityId, dataId, itemType and itemId;
        // DeleteLocalProfile removes the same key.
        const string q = @"merge  LocalProfile as target
                  using (select @entityId, @dataId, @itemType, @itemId) as Source(entityId, dataId, itemType, itemId)
                    on (target.entityId = source.entityId and target.dataId = source.dataId and target.itemType = source.itemType and target.itemId = source.itemId)
                  when matched then
                    update set target.Value = @Value
                  when not matched then
                    insert (entityId, dataId, itemType, itemId, value) values(@entityId, @dataId, @itemType, @itemId, @value);";

        session.ExecuteNonQuery(q, new SqlParam("entityId", entityId), new SqlParam("dataId", dataId), new SqlParam("itemType", itemType), new SqlParam("itemId", itemId), new SqlParam("value", value));
      }


      public int IsExistsLocalProfile(Guid entityId)
      {
        string sql = @"select count(1) from LocalProfile lp where lp.EntityId = @EntityId";

        // count(1) arrives as a boxed int, so the direct cast to int works.
        return (int)session.ExecuteScalar(sql, new SqlParam("EntityId", entityId));
      }

      public DataTable GetLocalProfileInfo(Guid entityId, object dataId)
      {
        string sql = @"select * from LocalProfile lp where lp.EntityId = @EntityId and lp.dataId = @DataId";

        return session.ExecuteDataTable(sql, new SqlParam("EntityId", entityId), new SqlParam("DataId", dataId));

      }

      public DataTable GetAccessItemRole(long accessItemId)
      {
        string sql = @"SELECT * FROM AccessItemRole WHERE AccessItemId = @AccessItemId";
        return session.ExecuteDataTable(sql, new SqlParam("AccessItemId", accessItemId));
      }

      public void DeleteAccessItem(long accessItemId)
      {
        // Removes every role row of the access item and leaves the AccessItem row in place.
        string sql = @"DELETE FROM AccessItemRole WHERE AccessItemId = @AccessItemId";
        session.ExecuteNonQuery(sql, new SqlParam("AccessItemId", accessItemId));
      }

      public void DeleteAccessItemExcept(long accessItemId, List<string> exists)
      {
        // Each string is trimmed and parsed as long before it is written into the NOT IN list, so
        // a non-numeric entry throws FormatException before the statement runs; " 5" and "9 " give
        // NOT IN (5, 9). An empty list produces NOT IN (), which SQL Server rejects.
        string sql = @"DELETE FROM AccessItemRole WHERE AccessItemId = @AccessItemId AND AccessItemRoleId NOT IN (" + string.Join(", ", exists.Select(item => long.Parse(item.Trim())).ToArray()) + ")";
        session.ExecuteNonQuery(sql, new SqlParam("AccessItemId", accessItemId));
      }

      public long InsertAccessItemRole(long accessItemId, long roleId, Guid parentEntityId, bool isVisible, bool isReadonly, bool isSeparate, long? reviewCycleId)
      {
        // Returns the new AccessItemRoleId through OUTPUT INTO and a final SELECT.
        string sql = @"DECLARE @Result TABLE (Id BIGINT); 
INSERT INTO AccessItemRole (AccessItemId, RoleId, ParentEntityId, IsVisible, IsReadonly, IsSeparate, ReviewCycleId) 
OUTPUT inserted.AccessItemRoleId INTO @Result 
VALUES (@AccessItemId, @RoleId, @ParentEntityId, @IsVisible, @IsReadonly, @IsSeparate, @ReviewCycleId); 
SELECT Id FROM @Result;";
        return DbUtility.DbToLong(session.ExecuteScalar(sql, new SqlParam("AccessItemId", accessItemId), new SqlParam("RoleId", roleId), new SqlParam("ParentEntityId", parentEntityId), new SqlParam("IsVisible", isVisible), new SqlParam("IsReadonly", isReadonly), new SqlParam("IsSeparate", isSeparate), new SqlParam("ReviewCycleId", reviewCycleId)));
      }

      public void UpdateAccessItemRole(long accessItemRoleId, long accessItemId, long roleId, Guid parentEntityId, bool isVisible, bool isReadonly, bool isSeparate, long? reviewCycleId)
      {
        string sql = "UPDATE AccessItemRole SET AccessItemId = @AccessItemId, RoleId = @RoleId, ParentEntityId = @ParentEntityId, IsVisible = @IsVisible, IsReadonly = @IsReadonly, IsSeparate = @IsSeparate, ReviewCycleId = @ReviewCycleId WHERE AccessItemRoleId = @Id";
        session.ExecuteNonQuery(sql, new SqlParam("Id", accessItemRoleId), new SqlParam("AccessItemId", accessItemId), new SqlParam("RoleId", roleId), new SqlParam("ParentEntityId", parentEntityId), new SqlParam("IsVisible", isVisible), new SqlParam("IsReadonly", isReadonly), new SqlParam("IsSeparate", isSeparate), new SqlParam("ReviewCycleId", reviewCycleId));
      }

      public void UpdateAccessItem(long accessItemId, string itemType, string itemId, bool isRequired, bool defaultIsVisible, bool defaultIsReadonly, bool defaultIsSeparate, long? defaultReviewCycleId, bool roleIsVisible, bool roleIsReadonly, bool roleIsSeparate, long? roleReviewCycleId)
      {
        // Matches on AccessItemId and ItemType together, so a different itemType updates nothing;
        // ItemId is not changed by this statement.
        string sql = @"UPDATE AccessItem SET IsRequired = @IsRequired, DefaultIsVisible = @DefaultIsVisible, DefaultIsReadonly = @DefaultIsReadonly, DefaultIsSeparate = @DefaultIsSeparate, DefaultReviewCycleId = @DefaultReviewCycleId, RoleDefaultIsVisible = @RoleDefaultIsVisible, RoleDefaultIsReadonly = @RoleDefaultIsReadonly, RoleDefaultIsSeparate = @RoleDefaultIsSeparate, RoleDefaultReviewCycleId = @RoleDefaultReviewCycleId WHERE AccessItemId = @Id AND ItemType = @ItemType";

        session.ExecuteNonQuery(sql, new SqlParam("Id", accessItemId), new SqlParam("ItemType", itemType), new SqlParam("ItemId", itemId), new SqlParam("IsRequired", isRequired), new SqlParam("DefaultIsVisible", defaultIsVisible), new SqlParam("DefaultIsReadonly", defaultIsReadonly), new SqlParam("DefaultIsSeparate", defaultIsSeparate), new SqlParam("DefaultReviewCycleId", defaultReviewCycleId), new SqlParam("RoleDefaultIsVisible", roleIsVisible), new SqlParam("RoleDefaultIsReadonly", roleIsReadonly), new SqlParam("RoleDefaultIsSeparate", roleIsSeparate), new SqlParam("RoleDefaultReviewCycleId", roleReviewCycleId));
      }

      public long InsertAccessItem(Guid entityId, long? phaseId, long? ruleId, string itemType, string itemId, bool isRequired, bool defaultIsVisible, bool defaultIsReadonly, bool defaultIsSeparate, long? defaultReviewCycleId, bool roleIsVisible, bool roleIsReadonly, bool roleIsSeparate, long? roleReviewCycleId)
      {
        // Inserts one access item with its defaults and role defaults and returns the new
        // AccessItemId through OUTPUT INTO.
        string sql = @"DECLARE @Result TABLE (Id BIGINT); 
INSERT INTO AccessItem (EntityId, ActivityPhaseId, AccessRuleId, ItemType, ItemId, IsRequired, DefaultIsVisible, DefaultIsReadonly, DefaultIsSeparate, DefaultReviewCycleId, RoleDefaultIsVisible, RoleDefaultIsReadonly, RoleDefaultIsSeparate, RoleDefaultReviewCycleId) 
OUTPUT inserted.AccessItemId INTO @Result VALUES 
(@EntityId, @ActivityPhaseId, @RuleId, @ItemType, @ItemId, @IsRequired, @DefaultIsVisible, @DefaultIsReadonly, @DefaultIsSeparate, @DefaultReviewCycleId, @RoleDefaultIsVisible, @RoleDefaultIsReadonly, @RoleDefaultIsSeparate, @RoleDefaultReviewCycleId); 
SELECT Id FROM @Result;";
        return DbUtility.DbToLong(session.ExecuteScalar(sql, new SqlParam("EntityId", entityId), new SqlParam("ActivityPhaseId", phaseId), new SqlParam("RuleId", ruleId), new SqlParam("ItemType", itemType), new SqlParam("ItemId", itemId), new SqlParam("IsRequired", isRequired), new SqlParam("DefaultIsVisible", defaultIsVisible), new SqlParam("DefaultIsReadonly", defaultIsReadonly), new SqlParam("DefaultIsSeparate", defaultIsSeparate), new SqlParam("DefaultReviewCycleId", defaultReviewCycleId), new SqlParam("RoleDefaultIsVisible", roleIsVisible), new SqlParam("RoleDefaultIsReadonly", roleIsReadonly), new SqlParam("RoleDefaultIsSeparate", roleIsSeparate), new SqlParam("RoleDefaultReviewCycleId", roleReviewCycleId)));
      }



      public DataTable GetParentActivityData(object dataId, Guid? entityId, long? userid)
      {
        // Returns the parent activity of the given activity through ParentId, or an empty table
        // when there is none.
        string sql = @"SELECT parent.EntityId, parent.ActivityId, parent.ActivityId FROM Activity cur INNER JOIN Activity parent ON cur.ParentId = parent.ActivityId WHERE cur.ActivityId = @DataId";
        return session.ExecuteDataTable(sql, new SqlParam("DataId", dataId));
      }

      public void DeleteAccessItemExcept(Guid entityId, long? accessRuleId, long? phaseId, string existing)
      {
        // Deletes the entity's access items for one phase and rule, except the ids listed in
        // existing. Phase and rule match null-safely: equal, or both null. The comma-separated ids
        // are trimmed and parsed as long, then inlined, so "4, 8" yields NOT IN (4,8).
        string sql = @"DELETE FROM AccessItem WHERE EntityId = @EntityId AND (ActivityPhaseId = @ActivityPhaseId or (ActivityPhaseId is null and @ActivityPhaseId is null)) AND ((AccessRuleId IS NULL AND @AccessRuleId IS NULL) OR AccessRuleId = @AccessRuleId) AND AccessItemId NOT IN (" + string.Join(",", existing.Split(',').Select(item => long.Parse(item.Trim())).ToArray()) + ")";
        session.ExecuteNonQuery(sql, new SqlParam("EntityId", entityId), new SqlParam("ActivityPhaseId", phaseId), new SqlParam("AccessRuleId", accessRuleId));
      }

      public void DeleteAccessItem(Guid entityId, long? accessRuleId, long? phaseId)
      {
        // Passes -1 as the only id to keep, so every item of that entity, phase and rule is
        // deleted unless an item has id -1.
        DeleteAccessItemExcept(entityId, accessRuleId, phaseId, "-1");
      }

      public DataTable GetAccessItem(Guid entityId, long? accessRuleId, long? phaseId)
      {
        // The left join gives one row per role row, and a single row with null role columns for an
        // item that has none; phase and rule use the same null-safe match as the delete.
        string sql = @"SELECT *
FROM AccessItem ai  
  left join AccessItemRole air on ai.AccessItemId = air.AccessItemId
WHERE ai.EntityId = @EntityId AND 
  (ai.ActivityPhaseId = @ActivityPhaseId or (ai.ActivityPhaseId is null and @ActivityPhaseId is null)) AND   
  ((ai.AccessRuleId IS NULL AND @AccessRuleId IS NULL) OR ai.AccessRuleId = @AccessRuleId)
";
        return session.ExecuteDataTable(sql, new SqlParam("EntityId", entityId), new SqlParam("ActivityPhaseId", phaseId), new SqlParam("AccessRuleId", accessRuleId));
      }

      public DataTable GetAccessRule(Guid entityId, long phaseId)
      {
        // isnull(PhaseId,0) lets phaseId 0 select rules with no phase; (nolock) reads without
        // waiting on locks and may see uncommitted rows.
        string sql = @"SELECT * FROM AccessRule (nolock) WHERE EntityId = @EntityId AND isnull(PhaseId,0) = @PhaseId ORDER BY Name";
        return session.ExecuteDataTable(sql, new SqlParam("EntityId", entityId), new SqlParam("PhaseId", phaseId));
      }


      public void InsertDataHandlerCall(Guid dataHandlerId, String beforeState, String afterState)
      {
        string sql = @"INSERT INTO DataHandlerCall(DataHandlerId, State, CallTime, RiseTime, BeforeState, AfterState) VALUES (@DataHandlerId, @State, @CallTime, @RiseTime, @BeforeState, @AfterState)";
        // Queues a call in State 1 with CallTime and RiseTime set to the local DateTime.Now, so
        // GetUnexecutedDataHandlerCall returns it right away.
        session.ExecuteNonQuery(sql, new SqlParam("DataHandlerId", dataHandlerId), new SqlParam("State", 1), new SqlParam("CallTime", DateTime.Now), new SqlParam("RiseTime", DateTime.Now), new SqlParam("BeforeState", beforeState), new SqlParam("AfterState", afterState));
      }

      public DataTable GetUnexecutedDataHandlerCall()
      {
        // Calls not in State 2 whose CallTime is at or before the application's local time, not
        // the server's clock.
        String sql = @"select * from DataHandlerCall where State != 2 and CallTime <= @DateTimeNow";
        return session.ExecuteDataTable(sql, new SqlParam("DateTimeNow", DateTime.Now));
      }

      public void UpdateDataHandlerCall(Int64 state, Guid dataHandlerId, DateTime nextCall)
      {
        // Sets the new state and next CallTime on the row whose DataHandlerCallId equals the given
        // id.
        String sql = @"update DataHandlerCall set State=@State, CallTime = @NextCallTime where DataHandlerCallId = @DataHandlerCallId";
        session.ExecuteNonQuery(sql, new SqlParam("State", state), new SqlParam("NextCallTime", nextCall), new SqlParam("DataHandlerCallId", dataHandlerId));
      }

      public DataTable GetUnsendedMailQueue(int sendState)
      {
        // Non-aggregated messages whose status differs from sendState, oldest attempt first; a
        // null Aggregate counts as non-aggregated.
        String sql = @"Select * from MailQueue where [status] != @SentState and isnull([Aggregate],0) = 0 order by [lastAttempt]";
        return session.ExecuteDataTable(sql, new SqlParam("SentState", sendState));
      }

      public DataTable GetUnsendedDidgest(int sendState)
      {
        // Aggregated messages not yet sent, ordered by recipient and then subject, so the rows for
        // one recipient and subject sit next to each other.
        String sql = @"Select * from MailQueue where [status] != @SentState and [Aggregate] = 1 Order by [To], [Subject], [lastAttempt], [Body]";
        return session.ExecuteDataTable(sql, new SqlParam("SentState", sendState));
      }

      public void InsertMailQueue(String body, String to, String subject, String from, int status, String note, Int32 type, String place, Nullable<DateTime> beginDate, Nullable<DateTime> endDate, Boolean isAggregate, Guid entityId, String dataId, Int32 action, String externalId)
      {
        // MailQueueId comes from newid() and lastAttempt from server time.
        String sql = @"INSERT INTO MailQueue
(MailQueueId, Body, [to], Subject, [From], status, note, lastAttempt, [Type], Place, [Begin], [End], [Aggregate], [EntityId], [DataId], [Action], [ExternalId]) 
VALUES (newid(), @Body, @To, @Subject, @From, @Status, @Note, getdate(), @Type, @Place, @Begin, @End, @Aggregate, @EntityId, @DataId, @Action, @ExternalId)";

        session.ExecuteNonQuery(sql,
            new SqlParam("Body", body),
            new SqlParam("To", to),
            new SqlParam("Subject", subject),
            new SqlParam("From", from),
            new SqlParam("Status", status),
            new SqlParam("Note", note),
            new SqlParam("Type", type),
            new SqlParam("Place", place),
            new SqlParam("Begin", beginDate),
            new SqlParam("End", endDate),
            new SqlParam("Aggregate", isAggregate),
            new SqlParam("EntityId", entityId),
            new SqlParam("DataId", dataId),
            new SqlParam("Action", action),
            new SqlParam("ExternalId", externalId));
      }

      public void UpdateMailQueue(Guid mailQueueId, Int32 status, String note, Nullable<DateTime> lastAttempt)
      {
        String sql = @"update MailQueue set [status]=@status, Note=@Note, LastAttempt=@LastAttempt where MailQueueId = @Id";
        session.ExecuteNonQuery(sql, new SqlParam("Id", mailQueueId), new SqlParam("status", status), new SqlParam("Note", note), new SqlParam("LastAttempt", lastAttempt));
      }


      public DataTable CheckAfterSave(Guid entityId, string id, long userAccountId, string userLang)
      {
        // Runs the CheckAfterSave procedure with CommandType.StoredProcedure; the record id is
        // passed as text.
        return session.ExecuteStoredProcDataTable("CheckAfterSave", new SqlParam("EntityId", entityId), new SqlParam("DataId", id), new SqlParam("UserAccountId", userAccountId), new SqlParam("UserLang", userLang));
      }


      public DataTable GetUserPageElement(long accountId)
      {
        String query = @"select * from UserPageElement where UserId = @UserId";
        return session.ExecuteDataTable(query, new SqlParam("UserId", accountId));
      }

      public DataTable GetAllowedPageElement(long accountId)
      {
        String query = @"exec dbo.GetAllowedUserPageElements @UserId";
        return session.ExecuteDataTable(query, new SqlParam("UserId", accountId));
      }

      public DataTable GetColumnData(TelnoTia.Db.Meta.Model.Column mc, object dataId)
      {
        // Column, table and key names come from the model and are wrapped in brackets; only the
        // key value is a parameter. The result holds just that one column for the matching row.
        String query = @"select [" + mc.Name + @"] from [" + mc.Entity.EntityTableName + @"] where [" + mc.Entity.EntityIdFieldName + @"] = @DataId ";
        return session.ExecuteDataTable(query, new SqlParam("DataId", dataId));
      }

      public void InsertMLChangeLog(Int64 changeLogId, String lang, Int64 status, String account, String value)
      {
        // dbo.GetAccountId resolves the account on the server from its login name, and the result
        // fills both creator and changer.
        String query = @"INSERT INTO MLChangeLog(ChangeLogId,Lang,MLChangeStateId,LangValue,CreationDate,CreationAuthorId,ChangeDate,ChangeAuthorId) VALUES (@ChangeLogId,@Lang,@MLChangeStateId,@LangValue,GETDATE(),dbo.GetAccountId(@UserAccount),GETDATE(),dbo.GetAccountId(@UserAccount))";
        session.ExecuteNonQuery(query, new SqlParam("ChangeLogId", changeLogId), new SqlParam("Lang", lang), new SqlParam("MLChangeStateId", status), new SqlParam("LangValue", value), new SqlParam("UserAccount", account));
      }

      public long InsertChangeLog(object id, Guid entityId, String entityName, String entityTitle, Boolean isNew, String elementTypeName, String elementTypeTitle, String elementId, String elementTitle, String elementIdentifier, String oldValue, String newValue, String oldDisplayValue, String newDisplayValue, String account, Int64? accountId, String deputyAccount, Int64? deputyAccountId, Int64? changeRequestId, Boolean isDelete)
      {

        // Writes one change-log row stamped with server time and returns the identity read by
        // select @@identity in the same batch.
        String query = @"INSERT INTO ChangeLog (DataId, EntityId, EntityName, EntityTitle, IsNew, ElementTypeName, ElementTypeTitle, ElementId, ElementTitle, ElementIdentifier, OldValue, NewValue, OldDisplayValue, NewDisplayValue, UserId, UserAccount, ChangeRequestId, Date, IsDeleted, DeputyUserId, DeputyUserAccount ) 
VALUES (@DataId, @EntityId, @EntityName, @EntityTitle, @IsNew, @ElementTypeName, @ElementTypeTitle, @ElementId, @ElementTitle, @ElementIdentifier, @OldValue, @NewValue, @OldDisplayValue, @NewDisplayValue, @UserAccountId, @UserAccount, @ChangeRequestId, GETDATE(), @IsDeleted, @DeputyUserAccountId, @DeputyUserAccount); 
select @@identity";
        return DbUtility.DbToLong(session.ExecuteScalar(query, new SqlParam("DataId", id), new SqlParam("EntityId", entityId), new SqlParam("EntityName", entityName), new SqlParam("EntityTitle", entityTitle), new SqlParam("IsNew", isNew), new SqlParam("ElementTypeName", elementTypeName), new SqlParam("ElementTypeTitle", elementTypeTitle), new SqlParam("ElementId", elementId), new SqlParam("ElementTitle", elementTitle), new SqlParam("ElementIdentifier", elementIdentifier), new SqlParam("OldValue", oldValue), new SqlParam("NewValue", newValue), new SqlParam("OldDisplayValue", oldDisplayValue), new SqlParam("NewDisplayValue", newDisplayValue), new SqlParam("UserAccountId", accountId), new SqlParam("UserAccount", account), new SqlParam("ChangeRequestId", changeRequestId), new SqlParam("IsDeleted", isDelete), new SqlParam("DeputyUserAccount", deputyAccount), new SqlParam("DeputyUserAccountId", deputyAccountId)));
      }

      public DataTable GetMultiEntityData(TelnoTia.Db.Meta.Model.FormElement element, object id)
      {
        // Runs the element's prebuilt multi-entity SELECT with @Id bound to the record id.
        return session.ExecuteDataTable(element.MultiEntitySelectQuery, new SqlParam("Id", id));
      }

      public void DeleteMultiEntityData(TelnoTia.Db.Meta.Model.FormElement element, object id)
      {
        session.ExecuteNonQuery(element.MultiEntityDeleteQuery, new SqlParam("Id", id));
      }

      public void InsertMultiEntityData(TelnoTia.Db.Meta.Model.FormElement element, object id, object value)
      {
        // The element's insert text receives the record as @Id and one value as @Value, so each
        // call adds a single value.
        session.ExecuteNonQuery(element.MultiEntityInsertQuery, new SqlParam("Id", id), new SqlParam("Value", value));
      }



      public void DeleteEntityItem(Entity entity, object id)
      {
        // Runs the entity model's DELETE text with the record id as @Id.
        session.ExecuteNonQuery(entity.BuildDeleteQuery(), new SqlParam("Id", id));
      }

      public void DeleteEntityAdditional(TelnoTia.Db.Meta.Model.Entity entity, object id)
      {
        // The additional-delete text receives the record as @dataId and the entity's own Id as
        // @EntityId.
        session.ExecuteNonQuery(entity.BuildAdditionalDeleteQuery(), new SqlParam("dataId", id), new SqlParam("EntityId", entity.Id));
      }

      public DataTable GetRoleData(Guid entityId, object dataId, long roleId)
      {
        // Accounts holding one role on one record; the three Role*Data methods share this key of
        // record, entity and role.
        string sql = @"SELECT AccountId FROM RoleAssignment WHERE DataId = @Id AND EntityId = @EntityId AND RoleId = @RoleId";
        return session.ExecuteDataTable(sql, new SqlParam("Id", dataId), new SqlParam("EntityId", entityId), new SqlParam("RoleId", roleId));
      }

      public void DeleteRoleData(Guid entityId, object dataId, long roleId)
      {
        string sql = @"DELETE FROM RoleAssignment WHERE DataId = @Id AND EntityId = @EntityId AND RoleId = @RoleId";
        session.ExecuteNonQuery(sql, new SqlParam("Id", dataId), new SqlParam("EntityId", entityId), new SqlParam("RoleId", roleId));
      }

      public void InsertRoleData(Guid entityId, object dataId, long accountId, long roleId)
      {
        string sql = @"INSERT INTO RoleAssignment (DataId, EntityId, RoleId, AccountId) VALUES (@Id, @EntityId, @RoleId, @AccountId)";
        session.ExecuteNonQuery(sql, new SqlParam("Id", dataId), new SqlParam("EntityId", entityId), new SqlParam("RoleId", roleId), new SqlParam("AccountId", accountId));
      }

      public DataTable GetRoleData2(TelnoTia.Db.Meta.Model.Entity entity, object id)
      {
        // Without an inheritance column, assignments are looked up for the entity's own Id. With
        // one, the entity ids come from that column of the record's own row, so a record stored
        // under a base table uses the assignments of the entity it names.
        String sql = @"SELECT AccountId, RoleId FROM RoleAssignment WHERE DataId = @DataId and EntityId = @EntityId";

        var inheritColumn = entity.Columns.FirstOrDefault(i => i.IsInheritanceLink);

        if (inheritColumn != null)
        {
          sql = @"SELECT AccountId, RoleId FROM RoleAssignment " +
              @" WHERE DataId = @DataId and EntityId in (select " + inheritColumn.Name + " from " + entity.EntityTableName + " where " + entity.EntityIdFieldName + @"  = @Id)";
        }


        // The second parameter follows the branch: EntityId for the plain query, or Id for the
        // inheritance query, which finds the record's row by its key.
        return session.ExecuteDataTable(sql, new SqlParam("DataId", id), inheritColumn == null ? new SqlParam("EntityId", entity.Id) : new SqlParam("Id", id));
      }


      public DataTable GetTelsarioList(long userId)
      {
        const string sql = @"exec GetTelsarioList @UserId";
        return session.ExecuteDataTable(sql, new SqlParam("UserId", userId));
      }

      public bool IsValidTelsarioPair(string telsarioUser, string originUser)
      {
        const string sql = @"exec dbo.IsValidTelsarioPair @ReplacedAccount, @DeputyAccount";
        // The first argument maps to ReplacedAccount and the second to DeputyAccount; the first
        // column of the procedure's first row is converted to bool.
        return DbUtility.DbToBoolean(session.ExecuteScalar(sql, new SqlParam("ReplacedAccount", telsarioUser), new SqlParam("DeputyAccount", originUser)));
      }

      public DataTable GetTelsarioMails()
      {
        // Substitutions active today (BeginDate reached and EndDate null or not passed) with their
        // replaced and deputy accounts. Both accounts need a User row and the deputy needs an
        // email, or the substitution is left out.
        const string sql = @"declare @EntityId uniqueidentifier = dbo.GetEntityId('Substitution');
declare @SubstitutionRoleId bigint = (select dbo.GetRoleId('ReplacedUser', 'Substitution'));
declare @DeputyRoleId bigint = (select dbo.GetRoleId('DeputyUser', 'Substitution'));

select acS.AccountId, acS.EMail as Email, acD.AccountId as DeputyAccountId, acD.EMail as DeputyEmail
from Substitution s
  inner join RoleAssignment raS on raS.DataId = s.SubstitutionId and raS.EntityId =@EntityId and raS.RoleId = @SubstitutionRoleId
  inner join RoleAssignment raD on raD.DataId = s.SubstitutionId and raD.EntityId =@EntityId and raD.RoleId = @DeputyRoleId
  inner join [Account] acS on acs.AccountId = raS.AccountId
  inner join [User] uS on us.UserId = raS.AccountId
  inner join [Account] acD on acD.AccountId = raD.AccountId
  inner join [User] uD on uD.UserId = raD.AccountId
where cast(getDate() As Date) between s.BeginDate and coalesce(s.EndDate, getdate())
  and acd.email is not null
  ; ";
        return session.ExecuteDataTable(sql);
      }

      public DataTable GetUserById(long userId)
      {
        // Account columns plus User flags for one id; the inner join means an account without a
        // User row gives an empty table.
        String sql =
                  @"select acc.[Name], acc.Account, acc.EMail, acc.[Enabled], acc.AccountId as Id, 
                             us.FullName, us.IsBoss, us.IsFunctionalAdministrator, us.IsReceiveMail
                      from Account acc
                      join[User] us on us.UserId = acc.AccountId
                      where acc.AccountId = @userId";

        return session.ExecuteDataTable(sql, new SqlParam("userId", userId));
      }
      #endregion
		}
    #endregion

    /// <summary>
    /// Kept apart from Connection so it can be changed while closed; Open rewrites it.
    /// </summary>
    private string _connectionString;

    /// <summary>
    /// Only stores the connection string and creates the DAO; no connection is opened until Open.
    /// </summary>
    public DbSession(String connectionString)
    {
      _connectionString = connectionString;
      DAO = new _DAO(this);
    }

    /// <summary>
    /// Disposes and removes the table under key, and does nothing when the key is missing, so
    /// callers can use it before replacing an entry without checking.
    /// </summary>
    private void DisposeCollectionTable<T>(Dictionary<T, DataTable> collection, T key)
    {
      DataTable table;
      if (collection.TryGetValue(key, out table))
      {
        table.Dispose();
        collection.Remove(key);
      }
    }

    /// <summary>
    /// The first row for a key creates an empty copy of the source table's columns. Each row is
    /// then copied by value through ItemArray, so the bucket gets its own row and the source table
    /// keeps the original. Rows land in the order they are passed, which keeps the query's ORDER BY
    /// inside each bucket.
    /// </summary>
    private void AddRowToCollection<T>(Dictionary<T, DataTable> collection, T key, DataRow row)
    {
      if (!collection.ContainsKey(key))
        collection[key] = row.Table.Clone();
      collection[key].Rows.Add(row.ItemArray);
    }

    /// <summary>
    /// Uses reflection to find every instance field that carries DisposableCollectionAttribute, and
    /// disposes and empties its dictionary. The cast means a marked field has to be a
    /// Dictionary&lt;Guid, DataTable&gt;, or InvalidCastException is thrown. Close runs this, and
    /// after it every getter reloads on its next call.
    /// </summary>
    private void DisposeGetterCollections()
    {
      var infos = GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

      foreach (var info in infos)
      {
        if (info.GetCustomAttributes(typeof(DisposableCollectionAttribute), true).Length != 0)
        {
          var value = (Dictionary<Guid, DataTable>)info.GetValue(this);
          if (value != null)
          {
            foreach (var table in value.Values)
              table.Dispose();

            value.Clear();
          }
        }
      }
    }

    /// <summary>
    /// Drops all cached tables of one form. The per-form tables are the only record of which
    /// element and handler ids belong to the form, so each block walks those rows to dispose the
    /// child buckets before it disposes the per-form table. The Guid.Empty fallbacks and the
    /// picklist and role caches are left alone.
    /// </summary>
    public void ClearForm(Guid formId)
    {
      if (_formElementsByForm.ContainsKey(formId))
      {
        foreach (DataRow row in _formElementsByForm[formId].Rows)
        {
          DisposeCollectionTable(_formElementsByParent, DbUtility.DbToGuid(row["FormElementId"]));
          _formElementsByParent.Remove(DbUtility.DbToGuid(row["FormElementId"]));
        }
        DisposeCollectionTable(_formElementsByParentForm, formId);
        _formElementsByParentForm.Remove(formId);

        DisposeCollectionTable(_formElementsByForm, formId);
        _formElementsByForm.Remove(formId);
      }

      if (_formElementAttributesByForm.ContainsKey(formId))
      {
        foreach (DataRow row in _formElementAttributesByForm[formId].Rows)
        {
          DisposeCollectionTable(_formElementAttributesByElement, DbUtility.DbToGuid(row["FormElementId"]));
          _formElementAttributesByElement.Remove(DbUtility.DbToGuid(row["FormElementId"]));
        }

        DisposeCollectionTable(_formElementAttributesByForm, formId);
        _formElementAttributesByForm.Remove(formId);
      }

      if (_formEventBindingsByForm.ContainsKey(formId))
      {
        foreach (DataRow row in _formEventBindingsByForm[formId].Rows)
        {
          DisposeCollectionTable(_formEventBindingsByParent, DbUtility.DbToGuid(row["FormElementId"]));
          _formEventBindingsByParent.Remove(DbUtility.DbToGuid(row["FormElementId"]));
        }

        DisposeCollectionTable(_formEventBindingsByParentForm, formId);
        _formEventBindingsByParentForm.Remove(formId);

        DisposeCollectionTable(_formEventBindingsByForm, formId);
        _formEventBindingsByForm.Remove(formId);
      }

      // Handlers have no child buckets, so only the per-form entry is dropped.
      if (_formHandlersByForm.ContainsKey(formId))
      {
        DisposeCollectionTable(_formHandlersByForm, formId);
        _formHandlersByForm.Remove(formId);
      }

      if (_formHandlerActionsByForm.ContainsKey(formId))
      {
        foreach (DataRow row in _formHandlerActionsByForm[formId].Rows)
        {
          DisposeCollectionTable(_formHandlerActionsByHandler, DbUtility.DbToGuid(row["FormHandlerId"]));
          _formHandlerActionsByHandler.Remove(DbUtility.DbToGuid(row["FormHandlerId"]));
        }

        DisposeCollectionTable(_formHandlerActionsByForm, formId);
        _formHandlerActionsByForm.Remove(formId);
      }
    }

    /// <summary>
    /// Reloads the whole form when it is not cached or needRefresh is set, then returns the
    /// children of parent. An element with no children gets the Guid.Empty table, one instance
    /// shared by every miss, so rows added to it would show up for every later miss.
    /// </summary>
    public DataTable GetFormElementsByParent(FormElement parent, bool needRefresh = false)
    {
      if (parent == null || parent.Form == null)
        throw new ArgumentNullException("parent or parent.Form");

      if (!_formElementsByForm.ContainsKey(parent.Form.Id) || needRefresh)
        RefreshFormElements(parent.Form.Id);

      DataTable result;
      if (!_formElementsByParent.TryGetValue(parent.Id, out result))
        result = _formElementsByForm[Guid.Empty];
      return result;        
    }

    /// <summary>
    /// Top-level elements of the form, with the same reload rule and fallback as
    /// GetFormElementsByParent.
    /// </summary>
    public DataTable GetFormElementsByParentForm(Form form, bool needRefresh = false)
    {
      if (form == null)
        throw new ArgumentNullException("form");

      if (!_formElementsByForm.ContainsKey(form.Id) || needRefresh)
        RefreshFormElements(form.Id);

      DataTable result;
      if (!_formElementsByParentForm.TryGetValue(form.Id, out result))
        result = _formElementsByForm[Guid.Empty];
      return result;
    }

    /// <summary>
    /// Loads all elements of the form, ordered by Position, and replaces the per-form table. The
    /// Guid.Empty fallback is made once, from the first form loaded, and kept across refreshes. The
    /// first loop disposes the old buckets of each element id and of the form's top level before
    /// the second loop rebuilds them, so a refresh does not append to stale rows. Example: rows A
    /// (no parent), B (parent A) and C (parent A) give a top-level bucket [A] and a bucket [B, C]
    /// under A.
    /// </summary>
    private void RefreshFormElements(Guid formId)
    {
      lock (formElementsLock)
      {
        DataTable queryResult = ExecuteDataTable("SELECT * FROM MetaFormElement (nolock) WHERE FormId = @FormId ORDER BY Position", new SqlParam("FormId", formId));
        DisposeCollectionTable(_formElementsByForm, formId);
        _formElementsByForm[formId] = queryResult;
        if (!_formElementsByForm.ContainsKey(Guid.Empty))
          _formElementsByForm[Guid.Empty] = queryResult.Clone();

        foreach (DataRow row in queryResult.Rows)
        {
          DisposeCollectionTable(_formElementsByParent, DbUtility.DbToGuid(row["FormElementId"]));
          DisposeCollectionTable(_formElementsByParentForm, formId);
        }

        foreach (DataRow row in queryResult.Rows)
        {
          var parent = DbUtility.DbToGuid(row["ParentId"]);
          if (!Guid.Empty.Equals(parent))
            AddRowToCollection(_formElementsByParent, parent, row);
          else
            AddRowToCollection(_formElementsByParentForm, formId, row);
        }
      }
    }

    /// <summary>
    /// Attributes of one element; all of the form's attributes are reloaded when the form is
    /// missing or needRefresh is set, and an element without attributes gets the shared empty
    /// fallback.
    /// </summary>
    public DataTable GetFormElementAttributesByParent(FormElement parent, bool needRefresh = false)
    {
      if (parent == null || parent.Form == null)
        throw new ArgumentNullException("parent or parent.Form");

      if (!_formElementAttributesByForm.ContainsKey(parent.Form.Id) || needRefresh)
        RefreshFormElementsAttribute(parent.Form.Id);

      DataTable result;
      if (!_formElementAttributesByElement.TryGetValue(parent.Id, out result))
        result = _formElementAttributesByForm[Guid.Empty];
      return result;
    }

    /// <summary>
    /// Attributes are fetched through the form's element ids, ordered by AttributeType and then
    /// Name, and that order carries into each element's bucket. Old buckets of every element id in
    /// the new result are disposed before the rebuild.
    /// </summary>
    private void RefreshFormElementsAttribute(Guid formId)
    {
      lock (formElementAttributesLock)
      {
        DataTable queryResult = ExecuteDataTable("SELECT * FROM MetaFormElementAttribute (nolock) WHERE FormElementId in (select fe.FormElementId from MetaFormElement fe where fe.FormId = @FormId) order BY AttributeType, Name",
          new SqlParam("FormId", formId));
        DisposeCollectionTable(_formElementAttributesByForm, formId);
        if (!_formElementAttributesByForm.ContainsKey(Guid.Empty))
          _formElementAttributesByForm[Guid.Empty] = queryResult.Clone();
        _formElementAttributesByForm[formId] = queryResult;

        foreach (DataRow row in queryResult.Rows)
          DisposeCollectionTable(_formElementAttributesByElement, DbUtility.DbToGuid(row["FormElementId"]));


        foreach (DataRow row in queryResult.Rows)
        {
          var parent = DbUtility.DbToGuid(row["FormElementId"]);
          AddRowToCollection(_formElementAttributesByElement, parent, row);
        }
      }
    }

    /// <summary>
    /// Bindings of one element, with the same reload rule and shared empty fallback as the element
    /// getters.
    /// </summary>
    public DataTable GetFormEventBindingsByParent(FormElement parent, bool needRefresh = false)
    {
      if (parent == null || parent.Form == null)
        throw new ArgumentNullException("parent or parent.Form");

      if (!_formEventBindingsByForm.ContainsKey(parent.Form.Id) || needRefresh)
        RefreshFormEventBindings(parent.Form.Id);

      DataTable result;
      if (!_formEventBindingsByParent.TryGetValue(parent.Id, out result))
        result = _formEventBindingsByForm[Guid.Empty];
      return result;
    }

    /// <summary>
    /// Bindings attached to the form itself rather than to an element.
    /// </summary>
    public DataTable GetFormEventBindingsByParentForm(Form form, bool needRefresh = false)
    {
      if (form == null)
        throw new ArgumentNullException("form");

      if (!_formEventBindingsByForm.ContainsKey(form.Id) || needRefresh)
        RefreshFormEventBindings(form.Id);

      DataTable result;
      if (!_formEventBindingsByParentForm.TryGetValue(form.Id, out result))
        result = _formEventBindingsByForm[Guid.Empty];
      return result;
    }

    /// <summary>
    /// Bindings with an empty FormElementId go to the form-level bucket and the rest to their
    /// element's bucket; old buckets are disposed first, as in RefreshFormElements.
    /// </summary>
    private void RefreshFormEventBindings(Guid formId)
    {
      lock (formEventBindingsLock)
      {
        DataTable queryResult = ExecuteDataTable("SELECT * FROM MetaFormEventBinding (nolock) WHERE FormId = @FormId",
          new SqlParam("FormId", formId));
        DisposeCollectionTable(_formEventBindingsByForm, formId);
        if (!_formEventBindingsByForm.ContainsKey(Guid.Empty))
          _formEventBindingsByForm[Guid.Empty] = queryResult.Clone();
        _formEventBindingsByForm[formId] = queryResult;

        foreach (DataRow row in queryResult.Rows)
        {
          DisposeCollectionTable(_formEventBindingsByParent, DbUtility.DbToGuid(row["FormElementId"]));
          DisposeCollectionTable(_formEventBindingsByParentForm, formId);
        }

        foreach (DataRow row in queryResult.Rows)
        {
          var parent = DbUtility.DbToGuid(row["FormElementId"]);
          if (!Guid.Empty.Equals(parent))
            AddRowToCollection(_formEventBindingsByParent, parent, row);
          else
            AddRowToCollection(_formEventBindingsByParentForm, formId, row);
        }
      }
    }

    /// <summary>
    /// Returns the cached per-form table itself, reloading it when absent or asked; a form with no
    /// handlers gets an empty table from the query, so no fallback is needed.
    /// </summary>
    public DataTable GetFormHandlers(Form form, bool needRefresh = false)
    {
      if (form == null)
        throw new ArgumentNullException("form");

      if (!_formHandlersByForm.ContainsKey(form.Id) || needRefresh)
        RefreshFormHandlers(form.Id);
      return _formHandlersByForm[form.Id];
    }

    private void RefreshFormHandlers(Guid formId)
    {
      lock (formHandlersLock)
      {
        DataTable queryResult = ExecuteDataTable("SELECT * FROM MetaFormHandler (nolock) WHERE FormId = @FormId", new SqlParam("FormId", formId));
        DisposeCollectionTable(_formHandlersByForm, formId);
        _formHandlersByForm[formId] = queryResult;
      }
    }

    /// <summary>
    /// Actions of one handler. Unlike the other getters, a miss returns a new Clone of the empty
    /// fallback, so each call gets its own empty table.
    /// </summary>
    public DataTable GetFormHandlerActionsByParent(FormHandler parent, bool needRefresh = false)
    {
      if (parent == null || parent.Form == null)
        throw new ArgumentNullException("parent or parent.Form");

      if (!_formHandlerActionsByForm.ContainsKey(parent.Form.Id) || needRefresh)
        RefreshFormHandlerActions(parent.Form.Id);

      DataTable result;
      if (!_formHandlerActionsByHandler.TryGetValue(parent.Id, out result))
        result = _formHandlerActionsByForm[Guid.Empty].Clone();
      return result;
    }

    /// <summary>
    /// Fetches the actions of all handlers on the form in one query and splits them by
    /// FormHandlerId, after disposing the old buckets of those handlers.
    /// </summary>
    private void RefreshFormHandlerActions(Guid formId)
    {
      lock (formHandlerActionsLock)
      {
        DataTable queryResult = ExecuteDataTable("SELECT * FROM MetaFormHandlerAction (nolock) WHERE FormHandlerId in (select fh.FormHandlerId from MetaFormHandler fh where fh.FormId = @FormId)",
          new SqlParam("FormId", formId));
        DisposeCollectionTable(_formHandlerActionsByForm, formId);
        if (!_formHandlerActionsByForm.ContainsKey(Guid.Empty))
          _formHandlerActionsByForm[Guid.Empty] = queryResult.Clone();
        _formHandlerActionsByForm[formId] = queryResult;

        foreach (DataRow row in queryResult.Rows)
          DisposeCollectionTable(_formHandlerActionsByHandler, DbUtility.DbToGuid(row["FormHandlerId"]));

        foreach (DataRow row in queryResult.Rows)
        {
          var parent = DbUtility.DbToGuid(row["FormHandlerId"]);
          AddRowToCollection(_formHandlerActionsByHandler, parent, row);
        }
      }
    }

    /// <summary>
    /// All picklists load together on first use or on request, so needRefresh reloads every item
    /// and not only this one; an item with no entries gets the Guid.Empty table.
    /// </summary>
    public DataTable GetPicklist(MetaProperty item, bool needRefresh = false)
    {
      if (item == null)
        throw new ArgumentNullException("item");

      if (_picklistByItem.Count == 0 || needRefresh)
        RefreshPicklists();

      DataTable result;
      if (!_picklistByItem.TryGetValue(item.Id, out result))
        result = _picklistByItem[Guid.Empty];
      return result;
    }

    /// <summary>
    /// Disposes and clears every bucket, the old fallback included, then rebuilds the fallback from
    /// this query's schema and splits the rows by ItemId in Position, Name order.
    /// </summary>
    private void RefreshPicklists()
    {
      lock (picklistsLock)
      {
        DataTable queryResult = ExecuteDataTable("SELECT * FROM MetaPicklist ORDER BY Position, Name");
        foreach (KeyValuePair<Guid, DataTable> pair in _picklistByItem)
          pair.Value.Dispose();
        _picklistByItem.Clear();

        _picklistByItem[Guid.Empty] = queryResult.Clone();
        foreach (DataRow row in queryResult.Rows)
        {
          var itemId = DbUtility.DbToGuid(row["ItemId"]);
          AddRowToCollection(_picklistByItem, itemId, row);
        }
      }
    }

    /// <summary>
    /// Roles load for all entities at once on first use or on request; an entity with no roles gets
    /// the Guid.Empty table.
    /// </summary>
    public DataTable GetRolesByEntity(Entity entity, bool needRefresh = false)
    {
      if (entity == null)
        throw new ArgumentNullException("entity");

      if (_rolesByEntity.Count == 0 || needRefresh)
        RefreshRoles();

      DataTable result;
      if (!_rolesByEntity.TryGetValue(entity.Id, out result))
        result = _rolesByEntity[Guid.Empty];
      return result;
    }

    /// <summary>
    /// Rows are ordered by EntityId, Position and Name, so each entity's bucket keeps Position,
    /// then Name order.
    /// </summary>
    private void RefreshRoles()
    {
      lock (rolesLock)
      {
        DataTable queryResult = ExecuteDataTable("SELECT * FROM [Role] ORDER BY EntityId, Position, Name");
        foreach (KeyValuePair<Guid, DataTable> pair in _rolesByEntity)
          pair.Value.Dispose();
        _rolesByEntity.Clear();

        _rolesByEntity[Guid.Empty] = queryResult.Clone();
        foreach (DataRow row in queryResult.Rows)
        {
          var entityId = DbUtility.DbToGuid(row["EntityId"]);
          AddRowToCollection(_rolesByEntity, entityId, row);
        }
      }
    }

    /// <summary>
    /// Changing the string closes an open connection first, so the next Open uses the new value,
    /// and Close also disposes every cache so metadata is reloaded from the new database; setting
    /// the same string does nothing.
    /// </summary>
    public string ConnectionString
    {
      get { return _connectionString; }
      set
      {
        if (!String.Equals(_connectionString, value))
        {
          if (Active)
            Close();
          _connectionString = value;
        }
      }
    }

    /// <summary>
    /// True only when a connection object exists and reports Open; a broken or closed connection
    /// counts as inactive.
    /// </summary>
    public bool Active
    {
      get { return Connection != null && Connection.State == ConnectionState.Open; }
    }

    /// <summary>
    /// Throws DbSessionOpenedException when already active. The stored string is rewritten with
    /// Persist Security Info=True, so the password stays in the connection's ConnectionString after
    /// it opens. The nesting depth is reset. A failed Open disposes the connection and sets it back
    /// to null before rethrowing, which leaves Active false.
    /// </summary>
    public void Open()
    {
      if (Active)
        throw new DbSessionOpenedException(this);

      var builder = new SqlConnectionStringBuilder(ConnectionString) { PersistSecurityInfo = true };
      _connectionString = builder.ConnectionString;
      _transactionCallDepth = 0;
      Connection = new SqlConnection(ConnectionString);

      try
      {
        Connection.Open();
      }
      catch
      {
        Connection.Dispose();
        Connection = null;

        throw;
      }
    }

    /// <summary>
    /// Throws DbSessionClosedException when not active. Errors from closing or disposing are
    /// swallowed, so the rest always runs: the connection is dropped, the nesting depth goes to 0
    /// and every cached metadata table is disposed.
    /// </summary>
    public void Close()
    {
      if (!Active)
        throw new DbSessionClosedException(this);

      try
      {
        Connection.Close();
        Connection.Dispose();
      }
      catch
      {
      }

      Connection = null;
      _transactionCallDepth = 0;

      DisposeGetterCollections();
    }

    /// <summary>
    /// Each GetSchema overload opens its own short-lived connection from ConnectionString, so it
    /// works whether or not the session is open and never sees the session's transaction.
    /// </summary>
    public DataTable GetSchema()
    {
      using (SqlConnection conn = new SqlConnection(ConnectionString))
      {
        conn.Open();
        return conn.GetSchema();
      }
      
    }

    public DataTable GetSchema(string collectionName)
    {
      using (SqlConnection conn = new SqlConnection(ConnectionString))
      {
        conn.Open();
        return conn.GetSchema(collectionName);
      }
     
    }

    public DataTable GetSchema(string collectionName, string[] restrictionValues)
    {
      using (SqlConnection conn = new SqlConnection(ConnectionString))
      {
        conn.Open();
        return conn.GetSchema(collectionName, restrictionValues);
      }
      
    }

    /// <summary>
    /// Uses dbo as the owner.
    /// </summary>
    public ColumnInfoCollection GetColumnsInfo(string tableName)
    {
      return GetColumnsInfo("dbo", tableName);
    }

    /// <summary>
    /// Unlike GetSchema, this uses the session's own connection and transaction.
    /// </summary>
    public ColumnInfoCollection GetColumnsInfo(string owner, string tableName)
    {
      return DbUtility.GetColumnsInfo(Connection, Transaction, owner, tableName);
    }

    public bool IsInTransaction
    {
      get { return Transaction != null; }
    }

    /// <summary>
    /// Set by Open, CreateDatabase and CreateWebUser; cleared by Close or by a failed Open.
    /// </summary>
    public SqlConnection Connection { get; private set; }

    /// <summary>
    /// Non-null only between BeginTransaction and Commit or Rollback; CreateCommand enlists every
    /// new command in it.
    /// </summary>
    public SqlTransaction Transaction { get; private set; }

    /// <summary>
    /// Starts a transaction on the open connection and sets the nesting depth to 1.
    /// </summary>
    public void BeginTransaction()
    {
      Transaction = Connection.BeginTransaction();
      _transactionCallDepth = 1;
    }

    /// <summary>
    /// Rolls back, disposes and clears the transaction and resets the depth, whatever depth the
    /// nested calls had reached.
    /// </summary>
    public void Rollback()
    {
      Transaction.Rollback();
      Transaction.Dispose();
      Transaction = null;
      _transactionCallDepth = 0;
    }

    public void Commit()
    {
      Transaction.Commit();
      Transaction.Dispose();
      Transaction = null;
      _transactionCallDepth = 0;
    }

    /// <summary>
    /// Nested calls share one transaction and count depth. Example: NestedBeginTransaction (depth
    /// 1, transaction started), NestedBeginTransaction (2), NestedCommit (1), NestedCommit
    /// (commits, depth 0).
    /// </summary>
    public void NestedBeginTransaction()
    {
      if (_transactionCallDepth == 0)
        BeginTransaction();
      else
        _transactionCallDepth++;
    }

    /// <summary>
    /// Only the outermost call rolls back; an inner NestedRollback just lowers the depth, so the
    /// work stays pending until the outer call commits or rolls back.
    /// </summary>
    public void NestedRollback()
    {
      if (_transactionCallDepth == 1)
        Rollback();
      else
        _transactionCallDepth--;
    }

    /// <summary>
    /// Commits only at depth 1; a deeper call just lowers the depth.
    /// </summary>
    public void NestedCommit()
    {
      if (_transactionCallDepth == 1)
        Commit();
      else
        _transactionCallDepth--;
    }

    /// <summary>
    /// Depth of nested transaction calls; 0 means none is open through the nested methods, and Open
    /// and Close reset it.
    /// </summary>
    private int _transactionCallDepth;

    /// <summary>
    /// Text of the most recent command, kept so it can be read after a failure.
    /// </summary>
    public string LastQuery;

    /// <summary>
    /// Binds the command to the current connection and transaction; CommandTimeout 0 lets it run
    /// with no time limit.
    /// </summary>
    public SqlCommand CreateCommand(string cmdText)
    {
      LastQuery = cmdText;
      return new SqlCommand(cmdText, Connection, Transaction) { CommandTimeout = 0 };
    }

    /// <summary>
    /// Skips parameters flagged Ignore. A Stream value is bound as Binary with size -1 (max) and
    /// sent as the parameter's content; any other value goes through AddWithValue after
    /// SqlParam.ToDb. A null array or command does nothing.
    /// </summary>
    private void FillParameters(SqlCommand cmd, params SqlParam[] parameters)
    {
      if (parameters == null || cmd == null)
        return;
      foreach (SqlParam p in parameters)
      {
        if (p.Ignore)
          continue;
        if (!(p.Value is System.IO.Stream))
          cmd.Parameters.AddWithValue(p.Name, p.ToDb());
        else
          cmd.Parameters.Add(p.Name, SqlDbType.Binary, -1).Value = p.Value;
      }
    }


    /// <summary>
    /// Runs text that returns no rows; the open transaction, if there is one, applies.
    /// </summary>
    public void ExecuteNonQuery(string cmdText, params SqlParam[] parameters)
    {
      LastQuery = cmdText;

      SqlCommand cmd = CreateCommand(cmdText);
      cmd.CommandTimeout = 0;
      FillParameters(cmd, parameters);
      ExecutePreparedNonQuery(cmd);
    }

    /// <summary>
    /// Dictionary overload: MapParameters binds the values, and with emptyToNull the parameters
    /// named in the text but absent from values are sent as NULL.
    /// </summary>
    public void ExecuteNonQuery(string cmdText, IDictionary<string, object> values, bool emptyToNull = false)
    {
      LastQuery = cmdText;

      SqlCommand cmd = CreateCommand(cmdText);
      cmd.CommandTimeout = 0;
      MapParameters(cmd, values, emptyToNull);
      ExecutePreparedNonQuery(cmd);
    }

    /// <summary>
    /// Only the first result set is returned; later sets are still read into tables and dropped.
    /// </summary>
    public DataTable ExecuteDataTable(string cmdText, params SqlParam[] parameters)
    {
      return ExecuteDataTables(cmdText, parameters).FirstOrDefault();
    }

    /// <summary>
    /// Runs name as a stored procedure, so parameters are matched by name and no EXEC text is
    /// needed.
    /// </summary>
    public DataTable ExecuteStoredProcDataTable(string name, params SqlParam[] parameters)
    {
      SqlCommand cmd = CreateCommand(name);
      cmd.CommandType = CommandType.StoredProcedure;
      FillParameters(cmd, parameters);
      return ExecutePreparedCommand(cmd).FirstOrDefault();
    }

    public DataTable ExecuteStoredProcDataTable(string name, IDictionary<string, object> values)
    {
      SqlCommand cmd = CreateCommand(name);
      cmd.CommandType = CommandType.StoredProcedure;
      MapParameters(cmd, values, false);
      return ExecutePreparedCommand(cmd).FirstOrDefault();
    }

    public void ExecuteStoredProcNonQuery(string name, params SqlParam[] parameters)
    {
      SqlCommand cmd = CreateCommand(name);
      cmd.CommandType = CommandType.StoredProcedure;
      FillParameters(cmd, parameters);
      ExecutePreparedNonQuery(cmd);
    }


    /// <summary>
    /// Returns one DataTable per result set, in order.
    /// </summary>
    public List<DataTable> ExecuteDataTables(string cmdText, params SqlParam[] parameters)
    {
      LastQuery = cmdText;

      SqlCommand cmd = CreateCommand(cmdText);
      FillParameters(cmd, parameters);
      return ExecutePreparedCommand(cmd);
    }

    public DataTable ExecuteDataTable(string cmdText, IDictionary<string, object> values, bool emptyToNull = false)
    {
      return ExecuteDataTables(cmdText, values, emptyToNull).FirstOrDefault();
    }

    public List<DataTable> ExecuteDataTables(string cmdText, IDictionary<string, object> values, bool emptyToNull = false)
    {
      LastQuery = cmdText;

      SqlCommand cmd = CreateCommand(cmdText);
      MapParameters(cmd, values, emptyToNull);
      return ExecutePreparedCommand(cmd);
    }

    /// <summary>
    /// DataTable.Load reads the current result set and moves the reader to the next one, closing it
    /// after the last. The loop keeps loading until the reader reports closed, so a batch with two
    /// SELECTs returns two tables.
    /// </summary>
    public static List<DataTable> ExecutePreparedCommand(SqlCommand cmd)
    {
      var result = new List<DataTable>();
      using (SqlDataReader reader = cmd.ExecuteReader())
      {
        while (!reader.IsClosed)
        {
          var dt = new DataTable();
          dt.Load(reader);
          result.Add(dt);
        }
        reader.Close();
      }

      return result;
    }

    /// <summary>
    /// The row count returned by ExecuteNonQuery is dropped.
    /// </summary>
    public static void ExecutePreparedNonQuery(SqlCommand cmd)
    {
      cmd.ExecuteNonQuery();
    }


    /// <summary>
    /// Adds only values that are null, DBNull, strings or value types, converted by DbUtility.ToDb;
    /// other reference types in the dictionary are skipped without notice. With emptyToNull, every
    /// parameter name that DbUtility.ExtractParamsFromQuery finds in the text and that is not yet
    /// bound is added as DBNull.Value, so the command does not fail on an undeclared parameter.
    /// </summary>
    private static void MapParameters(SqlCommand cmd, object values, bool emptyToNull)
    {
      string cmdText = cmd.CommandText;
      IDictionary<string, object> parameters = DbUtility.ExtractParameters(values);

      if (parameters != null)
        foreach (KeyValuePair<string, object> pair in parameters)
        {
          if (pair.Value == null || pair.Value is DBNull || pair.Value is string || pair.Value.GetType().IsValueType)
            cmd.Parameters.AddWithValue(pair.Key, DbUtility.ToDb(pair.Value));
        }

      if (emptyToNull)
        foreach (string parameterName in DbUtility.ExtractParamsFromQuery(cmdText))
        {
          if (!DbUtility.ContainsParameter(cmd, parameterName))
          {
            cmd.Parameters.AddWithValue(parameterName, DBNull.Value);
          }
        }
    }

    /// <summary>
    /// Returns the reader open; without MARS, no other command can run on this session's connection
    /// until the caller closes it.
    /// </summary>
    public SqlDataReader ExecuteReader(string cmdText, params SqlParam[] parameters)
    {
      LastQuery = cmdText;

      SqlCommand cmd = CreateCommand(cmdText);
      FillParameters(cmd, parameters);

      return cmd.ExecuteReader();
    }

    public object ExecuteScalar(string cmdText, IDictionary<string, object> values, bool emptyToNull = false)
    {
      LastQuery = cmdText;

      SqlCommand cmd = CreateCommand(cmdText);
      MapParameters(cmd, values, emptyToNull);
      return cmd.ExecuteScalar();
    }

    /// <summary>
    /// Returns the first column of the first row, or null when the query yields no rows, as
    /// SqlCommand.ExecuteScalar does.
    /// </summary>
    public object ExecuteScalar(string cmdText, params SqlParam[] parameters)
    {
      LastQuery = cmdText;

      SqlCommand cmd = CreateCommand(cmdText);
      FillParameters(cmd, parameters);
      return cmd.ExecuteScalar();
    }

    /// <summary>
    /// Lets a command built elsewhere run on this session and enlists it in the open transaction,
    /// if any.
    /// </summary>
    public void AssignCommand(SqlCommand command)
    {
      command.Connection = Connection;
      if (IsInTransaction)
        command.Transaction = Transaction;
    }

    /// <summary>
    /// A named SQL script run by CreateDatabase; Required is stored for callers, and nothing in
    /// this class acts on it.
    /// </summary>
    public class DbFeature
    {
      protected internal DbFeature(string caption, string sql, bool required)
      {
        Caption = caption;
        SQL = sql;
        Required = required;
      }

      public string Caption { get; protected internal set; }

      public string SQL { get; protected internal set; }

      public bool Required { get; protected internal set; }

      public override string ToString()
      {
        return Caption;
      }

      /// <summary>
      /// Splits the script on GO lines bounded by \n or \r on both sides and runs each batch on
      /// connection with no transaction. Example: A\r\nGO\r\nB contains \nGO\r and gives the
      /// batches A\r and \nB. A GO at the very start or end of the script, or with spaces around
      /// it, is not treated as a separator.
      /// </summary>
      public virtual void Execute(SqlConnection connection)
      {
        foreach (string batch in SQL.Split(new[] { "\nGO\n", "\rGO\r", "\rGO\n", "\nGO\r" }, StringSplitOptions.RemoveEmptyEntries))
          using (var cmd = new SqlCommand(batch, connection))
            cmd.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Creates the database named by ConnectionString's InitialCatalog. It connects to master,
    /// issues CREATE DATABASE with the name in brackets, switches the same connection to the new
    /// database, builds the model storage through this session and runs each feature script in the
    /// given order. The new connection replaces Connection and stays open, so the session is Active
    /// afterwards, and a failing feature leaves the partly built database in place.
    /// </summary>
    public void CreateDatabase(IEnumerable<DbFeature> features)
    {
      var builder = new SqlConnectionStringBuilder(ConnectionString);
      string databaseName = builder.InitialCatalog;

      builder.InitialCatalog = "master";
      Connection = new SqlConnection(builder.ConnectionString);
      Connection.Open();

      using (var cmd = new SqlCommand(@"CREATE DATABASE [" + databaseName + "]", Connection))
        cmd.ExecuteNonQuery();

      Connection.ChangeDatabase(databaseName);

      TelnoTia.Db.Meta.Model.CreateModelStorage(this);

      foreach (DbFeature feature in features)
        feature.Execute(Connection);
    }

    /// <summary>
    /// Opens a new connection from ConnectionString, assigns it to Connection and runs the
    /// CreateWebUser procedure; null arguments are sent as empty strings, and the connection stays
    /// open afterwards.
    /// </summary>
    public void CreateWebUser(string accountName, string email, string firstName, string surname)
    {
      var builder = new SqlConnectionStringBuilder(ConnectionString);

      Connection = new SqlConnection(builder.ConnectionString);
      Connection.Open();

      using (var cmd = new SqlCommand("exec [dbo].[CreateWebUser] @AccountName=@AccountName, @EMAIL=@EMAIL, @FIRSTNAME=@FIRSTNAME, @SURNAME=@SURNAME", Connection))
      {
        cmd.Parameters.AddWithValue("AccountName", accountName ?? string.Empty);
        cmd.Parameters.AddWithValue("EMAIL", email ?? string.Empty);
        cmd.Parameters.AddWithValue("FIRSTNAME", firstName ?? string.Empty);
        cmd.Parameters.AddWithValue("SURNAME", surname ?? string.Empty);
        cmd.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Sends info as ASCII bytes to SET CONTEXT_INFO on the session's connection, where database
    /// code can read it for the rest of that connection; non-ASCII characters become '?'.
    /// </summary>
    public void SetContextInfo(string info)
    {
      SqlCommand cmd = CreateCommand("set context_info @info");
      cmd.Parameters.Add("info", SqlDbType.VarBinary).Value = Encoding.ASCII.GetBytes(info);
      cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Accepts only ASCII letters, digits and underscore; an empty string passes, and a null string
    /// throws NullReferenceException in the foreach.
    /// </summary>
    public bool IsCorrectLightSQLName(string name)
    {
      foreach (char c in name)
      {
        bool isLetter = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
        bool isDigit = c >= '0' && c <= '9';
        if (!isLetter && !isDigit && c != '_')
          return false;
      }
      return true;
    }

    /// <summary>
    /// Built-in feature scripts loaded from the assembly resources; the first three are marked
    /// Required and the rest are not.
    /// </summary>
    public static class DbFeatures
    {
      public static readonly DbFeature Utils = new DbFeature("Утилиты", Resources.Feature_Utils, true);
      public static readonly DbFeature Users = new DbFeature("Доступ", Resources.Feature_User, true);
      public static readonly DbFeature EventLog = new DbFeature("Лог событий", Resources.Feature_EventLog, true);
      public static readonly DbFeature Load = new DbFeature("Загрузка данных", Resources.Feature_Load, false);
      public static readonly DbFeature Time = new DbFeature("Календарь", Resources.Feature_Time, false);
      public static readonly DbFeature PeriodType = new DbFeature("Типы периодов", Resources.Feature_PeriodType, false);
      public static readonly DbFeature Scenario = new DbFeature("Сценарии", Resources.Feature_Scenario, false);
      public static readonly DbFeature Addition = new DbFeature("Типы итогов", Resources.Feature_Addition, false);
      public static readonly DbFeature Measure = new DbFeature("Единицы измерений", Resources.Feature_Measure, false);
      public static readonly DbFeature LifeCycle = new DbFeature("Жизненный цикл", Resources.Feature_LifeCycle, false);
      public static readonly DbFeature Documents = new DbFeature("Документы", Resources.Feature_Document, false);
      public static readonly DbFeature DataLog = new DbFeature("Лог данных", Resources.Feature_DataLog, false);
      public static readonly DbFeature Social = new DbFeature("Социальные модули", Resources.Feature_Social, false);
      public static readonly DbFeature ChangeRequest = new DbFeature("Запросы на изменения", Resources.Feature_ChangeRequest, false);
      public static readonly DbFeature AccessRule = new DbFeature("Матрица доступа", Resources.Feature_AccessRule, false);
      public static readonly DbFeature PointTemplate = new DbFeature("Типовые КТ", Resources.Feature_PointTemplate, false);
      public static readonly DbFeature Comments = new DbFeature("Коментарии", Resources.Feature_Comment, false);
      public static readonly DbFeature Activities = new DbFeature("Активности", Resources.Feature_Activities, false);
      public static readonly DbFeature Mail = new DbFeature("Рассылки", Resources.Feature_Mail, false);
      public static readonly DbFeature ToDo = new DbFeature("ToDo-список", Resources.Feature_ToDo, false);

      /// <summary>
      /// Lists all twenty features; passed unchanged to CreateDatabase, they run in this order,
      /// utilities first.
      /// </summary>
      public static readonly List<DbFeature> All = new List<DbFeature>(new[] { Utils, Users, EventLog, Load, Time, PeriodType, Scenario, Addition, Measure, LifeCycle, Documents, DataLog, Social, ChangeRequest, AccessRule, PointTemplate, Comments, Activities, Mail, ToDo});
    }
  }
}
