/*
 * Works out and stores access settings for the items of one entity and phase, and resolves what a
 * given user may do with each item. One constructor picks the first access rule whose condition
 * matches the record data, ordered by Position then Name; the other takes a rule id directly. Both
 * then call Load, which fills DefaultItems (stored with rule 0) and RuleItems (stored with the
 * chosen rule). GetItems lays rule items over the defaults. GetUserAccess merges role-based
 * settings, default settings and local-profile entries into one ElementAccess per item key, and
 * GetAccessItemUsers lists who can read or write a single item. Save writes back whichever list is
 * active inside a transaction and deletes stored items that were not among those saved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TelnoTia.Db.Data;
using static TelnoTia.Db.Meta.Model;

namespace TelnoTia.Db.Web.Access
{
    public class EntityAccess
    {
        /// <summary>
        /// Items stored for RuleId; stays empty when RuleId is 0.
        /// </summary>
        public AccessItemList RuleItems { get; private set; }
        /// <summary>
        /// Items stored with no rule, that is rule id 0; GetItems walks this list, so it sets which
        /// items exist.
        /// </summary>
        public AccessItemList DefaultItems { get; private set; }

        public Entity Entity { get; private set; }

        /// <summary>
        /// A value of 0 is sent to the data layer as null.
        /// </summary>
        public Int64 PhaseId { get; private set; }

        /// <summary>
        /// 0 means no rule matched or none was given; then only defaults are loaded and Save writes
        /// DefaultItems.
        /// </summary>
        public Int64 RuleId { get; private set; }

        /// <summary>
        /// Filled by the first GetAllUsers call and kept for the life of this object; once it is
        /// set, the session passed to later calls is not used.
        /// </summary>
        private IList<User> _allUsers;

        public IList<User> GetAllUsers(DbSession session)
        {
            if (_allUsers == null)
            {
                _allUsers = User.GetAllUsers(session, true);
            }

            return _allUsers;
        }

        /// <summary>
        /// Evaluates the rules against the record data and then loads items. If no rule's Check
        /// returns true, RuleId stays 0 and only the defaults load.
        /// </summary>
        public EntityAccess(Entity entity, long phaseId, DbSession session, IDictionary<string, object> data)
        {
            var accessRules = new AccessRuleCollection(entity, phaseId);
            accessRules.Refresh(session);

            //По всем дефинициям в порядке добавления проверяем
            foreach (var def in accessRules.OrderBy(i => i.Position).ThenBy(i => i.Name))
            {
                //Первая подходящая дефиниция задает AccessRule.Id
                if (def.Rule.Check(session, data))
                {
                    // The break keeps the first match: if rule A (Position 1) and rule B (Position
                    // 2) both match, RuleId is A's Id.
                    RuleId = def.Id;
                    break;
                }
            }

            // These must be set before Load, which reads Entity and PhaseId to query the items.
            Entity = entity;
            PhaseId = phaseId;
            // Both lists must exist before Load, which clears and refills them.
            DefaultItems = new AccessItemList();
            RuleItems = new AccessItemList();
            Load();
        }
        
        /// <summary>
        /// Skips rule evaluation; a ruleId of 0 loads the defaults only.
        /// </summary>
        public EntityAccess(Entity entity, long phaseId, long ruleId)
        {
            Entity = entity;
            PhaseId = phaseId;
            RuleId = ruleId;
            DefaultItems = new AccessItemList();
            RuleItems = new AccessItemList();
            Load();
        }

        /// <summary>
        /// Returns one ElementAccess per item key for this user and record. Each item starts denied
        /// and collects grants from roles the user holds on this entity or its bases, from roles
        /// held on a parent entity, and from the item's role-default or plain default settings.
        /// Local profile entries for the record are applied last.
        /// </summary>
        public EntityUserAccess GetUserAccess(DbSession session, User user, object dataId)
        {
            EntityUserAccess result = new EntityUserAccess();

            // The user's roles per entity id, so the roles on each parent entity are looked up
            // once for all items.
            var entityRoles = new Dictionary<Guid, List<Role>>();
            entityRoles[Entity.Id] = user.GetActivityRoles(session, Entity, dataId);
            // HasRoles is true when the user holds any role on this entity or is a functional
            // administrator; it decides below whether the plain item defaults apply.
            result.HasRoles = entityRoles[Entity.Id].Count > 0 || user.IsFunctionalAdministrator;

            foreach (var item in GetItems())
            {
                // Starts as a copy of the user's roles on this entity. Roles that match an item
                // role entry are removed, and any that remain bring in the role-default settings.
                List<Role> userItemRoles = new List<Role>();
                userItemRoles.AddRange(entityRoles[Entity.Id]);
                // Each accumulator starts from SetDenied and is combined with Merge.
                ElementAccess itemAccess = new ElementAccess(AccessUtils.ToJSString(item.ItemType)).SetDenied();
                itemAccess.IsRequired = item.IsRequired;

                ElementAccess itemAccessByRoles = new ElementAccess(AccessUtils.ToJSString(item.ItemType)).SetDenied();
                ElementAccess itemAccessByDefault = new ElementAccess(AccessUtils.ToJSString(item.ItemType)).SetDenied();

                // Set when a matching role is held on an entity other than this one or its bases;
                // the plain item defaults are then skipped.
                bool hasDefers = false;
                foreach (var role in item.Roles)
                {
                    // A functional administrator gets every role entry merged into both
                    // accumulators, with no role lookup.
                    if (user.IsFunctionalAdministrator)
                    {
                        itemAccessByRoles.Merge(role);
                        itemAccessByDefault.Merge(role);
                    }
                    else
                    {
                        Entity curEntity = Entity;

                        //если указана родительская сущность, то берем ее
                        if (!DbUtility.DbIsEmpty(role.ParentEntityId))
                        {
                            // ParentEntityId indexes the model's entity table directly.
                            curEntity = Entity.Model.Entities.Items[role.ParentEntityId];
                        }

                        List<Role> curEntityRoles = null;
                        // Roles for curEntity are computed once and reused by later items. When
                        // curEntity is this entity, the list built at the top of the method is
                        // used.
                        if (!entityRoles.ContainsKey(curEntity.Id))
                        {
                            object curDataId = dataId;
                            curEntityRoles = new List<Role>();

                            //Поднимаем DataId до подходящего для выбранного дочернего объекта
                            {
                                // Tries curEntity, then each entity up its Base chain, until some
                                // field of this entity references one of them. For example, a
                                // field that references the parent's base type matches on the
                                // second pass. SingleOrDefault throws if two fields reference the
                                // same entity.
                                Entity subentity = curEntity;
                                Column joinColumn = null;
                                do
                                {
                                    joinColumn = Entity.Fields.SingleOrDefault(i => i.DataRefEntityId == subentity.Id);
                                    subentity = subentity.Base;
                                } while (joinColumn == null && subentity != null);

                                if (joinColumn != null)
                                {
                                    // The join column's value for this record is taken as the
                                    // parent record id; no row gives null.
                                    using (DataTable t = session.DAO.GetColumnData(joinColumn, curDataId))
                                    {
                                        if (t.Rows.Count == 0)
                                            curDataId = null;
                                        else
                                            curDataId = t.Rows[0][joinColumn.Name];
                                    }
                                }
                                else
                                {
                                    // No referencing field, so this source adds no roles.
                                    curDataId = null;
                                }
                            }

                            //еще не считывали роли
                            if (curDataId != null)
                                curEntityRoles.AddRange(user.GetActivityRoles(session, curEntity, curDataId));

                            //Подниматься только дочеривсы сущностей
                            curDataId = dataId;
                            // Second source: from the original record, climb the activity
                            // hierarchy until a row whose EntityId is curEntity is found. If a
                            // step returns no row, the climb ends with null.
                            while (!DbUtility.DbIsEmpty(curDataId))
                            {
                                using (var t2 = session.DAO.GetParentActivityData(curDataId, curEntity.Id, user.Id))
                                    if (t2.Rows.Count == 0)
                                    {
                                        curDataId = null;
                                        break;
                                    }
                                    else
                                    {
                                        curDataId = t2.Rows[0]["ActivityId"];
                                        // Stops with curDataId set to the ActivityId of the row
                                        // belonging to curEntity.
                                        if (DbUtility.DbToGuid(t2.Rows[0]["EntityId"]).Equals(curEntity.Id))
                                            break;
                                    }
                            }

                            // Roles from both sources go into the same list, so one role can
                            // appear twice.
                            if (curDataId != null)
                                curEntityRoles.AddRange(user.GetActivityRoles(session, curEntity, curDataId));

                            entityRoles.Add(curEntity.Id, curEntityRoles);
                        }
                        else
                        {
                            curEntityRoles = entityRoles[curEntity.Id];
                        }

                        if (curEntityRoles != null)
                        {
                            foreach (var userRole in curEntityRoles)
                            {
                                if (userRole != null && role != null)
                                    if (userRole.Id == role.RoleId)
                                    {
                                        // A role held on this entity or one of its bases counts as
                                        // a direct grant. A role held on a parent entity goes to
                                        // the default accumulator and sets hasDefers.
                                        if (userRole.Entity.Id == Entity.Id || Entity.Bases.Contains(userRole.Entity))
                                        {
                                            itemAccessByRoles.Merge(role);
                                            // Once removed, the matched role no longer counts
                                            // toward the leftover check below.
                                            userItemRoles.Remove(userRole);
                                        }
                                        else
                                        {
                                            itemAccessByDefault.Merge(role);
                                            hasDefers = true;
                                        }
                                    }
                            }
                        }
                    }
                }

                // Role defaults apply when the user holds a role here that no item role entry
                // matched. For example, the user holds A and B, the item lists only A, so B is
                // left over and the role defaults merge in.
                if (userItemRoles.Count > 0 || user.IsFunctionalAdministrator)
                {
                    ElementAccess roleDefAccess = new ElementAccess(AccessUtils.ToJSString(item.ItemType)).SetDenied();
                    roleDefAccess.IsReadonly = item.RoleDefaultIsReadonly;
                    roleDefAccess.IsVisible = item.RoleDefaultIsVisible;
                    roleDefAccess.IsSeparate = item.RoleDefaultIsSeparate;
                    roleDefAccess.ReviewCycleId = item.RoleDefaultReviewCycleId;
                    itemAccessByRoles.Merge(roleDefAccess);
                }

                // Reached only with no roles here and no parent-role match, so the default
                // accumulator is still denied and these fields set its values outright.
                if (!result.HasRoles && !hasDefers)
                {
                    itemAccessByDefault.IsReadonly = item.DefaultIsReadonly;
                    itemAccessByDefault.IsVisible = item.DefaultIsVisible;
                    itemAccessByDefault.IsSeparate = item.DefaultIsSeparate;
                    itemAccessByDefault.ReviewCycleId = item.DefaultReviewCycleId;
                }

                // Role-based grants are merged first, then default grants, into the denied base.
                itemAccess.Merge(itemAccessByRoles);
                itemAccess.Merge(itemAccessByDefault);
                // The key is the lowercased enum name plus the item id; Field with id "12" gives
                // "field12". The local profile loop below uses the same format.
                string itemKey = item.ItemType.ToString().ToLower() + item.ItemId;
                // A boss who would not otherwise see the item sees it if the role default, the
                // plain default or any role entry on the item is visible.
                if (user.IsBoss && !itemAccess.IsVisible)
                    itemAccess.IsVisible = item.RoleDefaultIsVisible || item.DefaultIsVisible || item.Roles.Any(i => i.IsVisible);
                // A repeated key merges into the existing entry instead of replacing it.
                if (result.ContainsKey(itemKey))
                {
                    result[itemKey].Merge(itemAccess);
                }
                else
                {
                    result.Add(itemKey, itemAccess);
                }
            }                

            //LocalProfile
            foreach (var item in LocalProfile.Get(session, Entity, dataId))
            {
                // An existing entry is transformed by ApplyLocalProfile; otherwise an entry is
                // built from the profile alone.
                string itemKey = item.ItemType.ToString().ToLower() + item.ItemId;
                if (result.ContainsKey(itemKey))
                {
                    result[itemKey] = result[itemKey].ApplyLocalProfile(item.Value);
                }
                else
                {
                    result[itemKey] = AccessUtils.MakeAccessItem(item);
                }
            }

            return result;
        }
        
        
        /// <summary>
        /// Returns "read" and "write" user lists for one item, taking the rule item before the
        /// default one; returns null when neither list has the item.
        /// </summary>
        public Dictionary<string, IList<User>> GetAccessItemUsers(DbSession session, object dataId, AccessItemType itemType, string itemId)
        {
            AccessItem item = RuleItems.FirstOrDefault(i => i.ItemType == itemType && i.ItemId == itemId);
            if (item == null)
            {
                item = DefaultItems.FirstOrDefault(i => i.ItemType == itemType && i.ItemId == itemId);
            }
            if (item == null)
            {
                return null;
            }
            var result = new Dictionary<string, IList<User>>();

            // read - пользователи, которым поле IsVisible
            var readUsers = new List<User>();
            // write - пользователи, которым поле IsVisible и !IsReadonly
            var writeUsers = new List<User>();
            result["read"] = readUsers;
            result["write"] = writeUsers;

            IList<User> allUsers = GetAllUsers(session);
	
            // Visible and writable by default: all users read and write, and role entries are not
            // looked at.
            if (item.DefaultIsVisible && !item.DefaultIsReadonly)
            {
                readUsers.AddRange(allUsers);
                writeUsers.AddRange(readUsers);
                return result;
            }


            // Read-only by default: all users can read, but the write list is still built from the
            // roles below.
            if (item.DefaultIsVisible && item.DefaultIsReadonly)
            {
                readUsers.AddRange(allUsers);
            }

            // Role defaults are applied to every role of the entity, using the users active in
            // that role on this record.
            if (item.RoleDefaultIsVisible && !item.RoleDefaultIsReadonly)
            {
                foreach (var role in Entity.GetRoles(true))
                {
                    IList<User> roleUsers = User.GetRoleAcivitysUser(session, role, Entity, dataId);
                    readUsers.AddRange(roleUsers);
                    writeUsers.AddRange(roleUsers);
                }
            }
            else if (item.RoleDefaultIsVisible && item.RoleDefaultIsReadonly)
            {
                foreach (var role in Entity.GetRoles(true))
                {
                    IList<User> roleUsers = User.GetRoleAcivitysUser(session, role, Entity, dataId);
                    readUsers.AddRange(roleUsers);
                }
            }

            foreach (var accessItemRole in item.Roles)
            {
                object curDataId = dataId;
                Entity curEntity = Entity;
                // For a parent-entity role, the record id comes from the join column first. The
                // activity climb, here with no user filter, is tried only when the join column
                // yields an empty value.
                if (!DbUtility.DbIsEmpty(accessItemRole.ParentEntityId))
                {
                    curEntity = Entity.Model.Entities.Items[accessItemRole.ParentEntityId];
                    Entity subentity = curEntity;
                    Column joinColumn = null;
                    do
                    {
                        joinColumn = Entity.Fields.SingleOrDefault(i => i.DataRefEntityId == subentity.Id);
                        subentity = subentity.Base;
                    } while (joinColumn == null && subentity != null);

                    if (joinColumn != null)
                    {
                        using (DataTable t = session.DAO.GetColumnData(joinColumn, curDataId))
                        {
                            if (t.Rows.Count == 0)
                                curDataId = null;
                            else
                                curDataId = t.Rows[0][joinColumn.Name];
                        }
                    }
                    else
                    {
                        curDataId = null;
                    }

                    if (DbUtility.DbIsEmpty(curDataId))
                    {
                        curDataId = dataId;
                        while (!DbUtility.DbIsEmpty(curDataId))
                        {
                            using (var t2 = session.DAO.GetParentActivityData(curDataId, curEntity.Id, null))
                            {
                                if (t2.Rows.Count == 0)
                                {
                                    curDataId = null;
                                    break;
                                }
                                else
                                {
                                    curDataId = t2.Rows[0]["ActivityId"];
                                    if (DbUtility.DbToGuid(t2.Rows[0]["EntityId"]).Equals(curEntity.Id))
                                        break;
                                }
                            }
                        }


                    }

                }
                // Only visible entries add users; read-only entries add them to the read list
                // alone.
                if (accessItemRole.IsVisible)
                {
                    // The role is matched by id among curEntity's roles.
                    var role = curEntity.GetRoles(true).FirstOrDefault(i => i.Id == accessItemRole.RoleId);
                    IList<User> roleUsers = User.GetRoleAcivitysUser(session, role, curEntity, curDataId);
                    readUsers.AddRange(roleUsers);
                    if (!accessItemRole.IsReadonly)
                    {
                        writeUsers.AddRange(roleUsers);
                    }
                }
            }

            // Bosses and functional administrators are added to both lists whatever the item's
            // settings.
            foreach (var disposer in allUsers.Where(i => i.IsBoss || i.IsFunctionalAdministrator))
            {
                readUsers.Add(disposer);
                writeUsers.Add(disposer);
            }

            // Overlapping roles add the same user more than once; UserComparer removes the
            // duplicates.
            result["read"] = readUsers.Distinct(new UserComparer()).ToList();
            result["write"] = writeUsers.Distinct(new UserComparer()).ToList();

            return result;
        }

        /// <summary>
        /// Walks DefaultItems in order and swaps in the rule item with the same type and id where
        /// there is one; rule items with no default counterpart are left out.
        /// </summary>
        public AccessItemList GetItems()
        {
            AccessItemList result = new AccessItemList();
            foreach (var item in DefaultItems)
            {
                var itemRule = RuleItems.GetItem(item.ItemType, item.ItemId);
                if (itemRule == null)
                {
                    result.Add(item);
                }
                else
                {
                    result.Add(itemRule);
                }
            }
            return result;
        }

        /// <summary>
        /// Reloads both lists from the database; RuleItems stays empty when RuleId is 0.
        /// </summary>
        public void Load()
        {
            DefaultItems.Clear();
            LoadItems(DefaultItems, 0);
            RuleItems.Clear();
            if (RuleId != 0)
            {
                LoadItems(RuleItems, RuleId);
            }
        }

        /// <summary>
        /// Existing items are indexed by Id, so several rows with the same AccessItemId feed one
        /// item. The first row sets its default and role-default settings, and every row is passed
        /// to item.Load.
        /// </summary>
        private void LoadItems(List<AccessItem> items, long ruleId)
        {
            Dictionary<long, AccessItem> dictItems = new Dictionary<long, AccessItem>();
            items.ForEach(it => dictItems.Add(it.Id, it));

            // A zero rule or phase id is passed as null, the same mapping Save uses.
            using (DataTable t = Entity.Session.DAO.GetAccessItem(Entity.Id, ruleId != 0 ? (long?)ruleId : null, PhaseId != 0 ? (long?)PhaseId : null))
            {
                foreach (DataRow row in t.Rows)
                {
                    AccessItemType itemType = AccessUtils.FromString(DbUtility.DbToString(row["ItemType"]));
                    AccessItem item = null;
                    if (!dictItems.TryGetValue(DbUtility.DbToLong(row["AccessItemId"]), out item))
                    {
                        item = new AccessItem(this, itemType, DbUtility.DbToString(row["ItemId"]));
                        item.Id = DbUtility.DbToLong(row["AccessItemId"]);
                        item.ItemType = itemType;
                        item.ItemId = DbUtility.DbToString(row["ItemId"]);
                        item.IsRequired = DbUtility.DbToBoolean(row["IsRequired"]);
                        item.DefaultIsVisible = DbUtility.DbToBoolean(row["DefaultIsVisible"]);
                        item.DefaultIsReadonly = DbUtility.DbToBoolean(row["DefaultIsReadonly"]);
                        item.DefaultIsSeparate = DbUtility.DbToBoolean(row["DefaultIsSeparate"]);
                        item.DefaultReviewCycleId = DbUtility.DbToLong(row["DefaultReviewCycleId"]);
                        item.RoleDefaultIsVisible = DbUtility.DbToBoolean(row["RoleDefaultIsVisible"]);
                        item.RoleDefaultIsReadonly = DbUtility.DbToBoolean(row["RoleDefaultIsReadonly"]);
                        item.RoleDefaultIsSeparate = DbUtility.DbToBoolean(row["RoleDefaultIsSeparate"]);
                        item.RoleDefaultReviewCycleId = DbUtility.DbToLong(row["RoleDefaultReviewCycleId"]);
                        dictItems.Add(item.Id, item);
                    }
                    item.Load(row);
                }
            }
            // Existing items are added back along with new ones, so the list must be cleared
            // first, as Load does, or items appear twice.
            items.AddRange(dictItems.Select(i => i.Value));
        }

        /// <summary>
        /// Saves RuleItems when RuleId is set and DefaultItems otherwise, all in one transaction;
        /// any failure rolls back and rethrows.
        /// </summary>
        public void Save()
        {
            DbSession session = Entity.Session;

            session.BeginTransaction();
            try
            {
                AccessItemList items = DefaultItems;
                if (RuleId != 0)
                {
                    items = RuleItems;
                }
                if (items.Count > 0)
                {
                    // Ids are read after each item.Save and joined with ", ", for example "4, 7".
                    // Stored items for this entity, rule and phase that are not in that set are
                    // then deleted.
                    string ids = "";
                    foreach (var item in items)
                    {
                        item.Save(Entity.Session);
                        if (!string.IsNullOrEmpty(ids))
                            ids += ", ";
                        ids += item.Id.ToString();
                    }

                    session.DAO.DeleteAccessItemExcept(Entity.Id, (RuleId != 0) ? (long?)RuleId : null, (PhaseId != 0) ? (long?)PhaseId : null, ids);
                }
                else
                {
                    // An empty list deletes every stored item for this entity, rule and phase.
                    session.DAO.DeleteAccessItem(Entity.Id, (RuleId != 0) ? (long?)RuleId : null, (PhaseId != 0) ? (long?)PhaseId : null);
                }
                Entity.Session.Commit();
            }
            catch
            {
                Entity.Session.Rollback();
                throw;
            }
        }

    }
}
