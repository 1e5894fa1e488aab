/*
 * Turns a saved change to an entity record into queued mail. ProcessChanges walks the model's mail
 * settings for the entity and tests each rule with CheckRuleOnChanges. For every rule that passes,
 * it gathers recipients from the setting's roles, their deputies and a templated address list. It
 * then writes MailQueue rows whose text and dates come from TemplateProcessor. TemplateProcessor
 * first expands htmlrow blocks by querying related rows, then fills {placeholders} from author
 * fields, ServerUrl or dotted paths into the record's data. An exception inside one rule's send
 * block is caught and logged only while the session is active, so later rules still run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using TelnoTia.Db.Data;

namespace TelnoTia.Db.Web
{
    public static class RuleChecker
    {
        /// <summary>
        /// The caller's data dictionary is changed in place: IsNew and ChangedFields are added
        /// before any rule runs, so service-tier rule scripts can read them. Later steps read its
        /// Subject, Place, DateAndTime, Duration and PlanDate entries as fallbacks. A null
        /// dictionary is replaced by a new empty one.
        /// </summary>
        public static void ProcessChanges(DbSession session, Meta.Model.Entity entity, object id, EntityHelper.ChangeInfoList changes, ITelsarioUserContext userContext, IDictionary<string, object> data, Boolean isNew)
        {
            List<string> listForwardTo;
            if (data == null)
            {
                data = new Dictionary<string, object>();
            }
            data["IsNew"] = isNew;

            // Identifiers are joined in change order; changes to Status and Owner give
            // "Status,Owner".
            data["ChangedFields"] = String.Join(",", changes.Select(ch => ch.ElementIdentifier).ToArray() );

            Meta.Model model = entity.Model;
            // Caches each role's users for the whole call, so GetRoleAcivitysUser runs at most
            // once per role, even when several settings or rules name the same role.
            Dictionary<Meta.Model.Role, List<User>> dictUsers = new Dictionary<Meta.Model.Role, List<User>>();
            foreach (Meta.Model.MailSetting mailSetting in model.MailSettings)
            {
                // Only settings whose EntityId equals this exact entity's id are used here.
                if (mailSetting.EntityId == entity.Id)
                {
                    foreach (Meta.Model.Rule rule in mailSetting.Rules)
                    {
                        // Each rule that passes runs the whole send block, so a setting with two
                        // passing rules queues its mail twice.
                        bool isValidRule = CheckRuleOnChanges(session, entity, changes, rule, data);
                        if (isValidRule )
                        {
                            // check users
                            try
                            {
                                List<User> users = new List<User>();

                                foreach (Meta.Model.Role role in mailSetting.RolesTo)
                                {
                                    if (!dictUsers.ContainsKey(role))
                                    {
                                        dictUsers[role] = User.GetRoleAcivitysUser(session, role, entity, id);
                                    }
                                    users.AddRange(dictUsers[role]);
                                }

                                AddDeputyUserToList(model, users);

                                // UserComparer treats users as equal when both Id and EMail match.
                                users = users.Distinct(new UserComparer()).ToList();

                                // The Emails template may expand to a comma-separated address
                                // list.
                                string forwardTo = TemplateProcessor.ProcessTemplate(mailSetting.Emails, session, entity, id, userContext.User, changes);

                                // " a@x, b@y" becomes ["a@x", "b@y"]; a null or empty result gives
                                // an empty list rather than [""].
                                listForwardTo = string.IsNullOrEmpty(forwardTo) ? new List<string>() : forwardTo.Split(',').Select(i => i.Trim()).ToList();
                                // Role users and deputies are added only when they have a
                                // non-empty EMail and IsReceiveMail is set.
                                listForwardTo.AddRange(users.Where(i => !string.IsNullOrEmpty(i.EMail) && i.IsReceiveMail).Select(i => i.EMail.Trim()));

                                // Distinct uses ordinal string equality, so "A@x" and "a@x" both
                                // stay.
                                listForwardTo = listForwardTo.Distinct().ToList();

                                // With no recipients, nothing is queued for this rule.
                                if (listForwardTo.Count > 0)
                                {
                                    // One MailQueue instance is filled here and reused by the
                                    // branches below, which change only To and the dates between
                                    // inserts. Subject and Place use their template when one is
                                    // set; otherwise they fall back to the data entry of the same
                                    // name, or null.
                                    var mail = new MailQueue
                                    { 
                                        Aggregate = mailSetting.Aggregate,
                                        Type = (int)mailSetting.Type,
                                        Status = MailQueueStatus.Pending,
                                        Note = string.Empty,
                                        EntityId = entity.Id,
                                        DataId = id.ToString(),
                                        Action = isNew ? MailAction.Insert : MailAction.Edit,
                                        Subject = !string.IsNullOrEmpty(mailSetting.Subject) ? TemplateProcessor.ProcessTemplate(mailSetting.Subject, session, entity, id, userContext.User, changes) : (data.ContainsKey("Subject")) ? (string)data["Subject"] : null,
                                        Place = !string.IsNullOrEmpty(mailSetting.Place) ? TemplateProcessor.ProcessTemplate(mailSetting.Place, session, entity, id, userContext.User, changes) : (data.ContainsKey("Place")) ? (string)data["Place"] : null,
                                        Body = TemplateProcessor.ProcessTemplate(mailSetting.Body, session, entity, id, userContext.User, changes),
                                    };

                                    // Reminder writes one row per recipient, leaving out the
                                    // author. Meeting writes one row addressed to all recipients.
                                    // Task writes one row per recipient.
                                    switch (mailSetting.Type)
                                    {
                                        case TelnoTia.Db.Meta.Model.MailType.Reminder:
                                            // The list is already distinct, so this removes the
                                            // author's address at most once.
                                            listForwardTo.Remove(userContext.User.EMail.Trim());
                                            foreach (var eMail in listForwardTo)
                                            {
                                                if (string.IsNullOrEmpty(eMail)) continue;
                                                mail.To = eMail;
                                                mail.InsertToDB(session);
                                            }
                                            break;
                                        case TelnoTia.Db.Meta.Model.MailType.Meeting:
                                            // The Begin template's text is parsed by
                                            // Convert.ToDateTime under the current culture.
                                            // Without a template, the start comes from
                                            // data["DateAndTime"], or stays null.
                                            mail.BeginDate = !string.IsNullOrEmpty(mailSetting.Begin) ? Convert.ToDateTime(TemplateProcessor.ProcessTemplate(mailSetting.Begin, session, entity, id, userContext.User, changes)) : (data.ContainsKey("DateAndTime")) ? (DateTime?)data["DateAndTime"] : null;
                                            // Without an End template, the end is computed from
                                            // DateAndTime plus Duration.
                                            mail.EndDate = !string.IsNullOrEmpty(mailSetting.End) ? Convert.ToDateTime(TemplateProcessor.ProcessTemplate(mailSetting.End, session, entity, id, userContext.User, changes)) : GetMeetingEndDate(data);
                                            mail.From = Db.Web.Properties.Settings.Default.MsExchangeEmail;
                                            mail.To = string.Join(",", listForwardTo.ToArray());
                                            mail.InsertToDB(session);
                                            break;
                                        case TelnoTia.Db.Meta.Model.MailType.Task:
                                            foreach (var eMail in listForwardTo)
                                            {
                                                if (string.IsNullOrEmpty(eMail)) continue;
                                                // A task's due date goes into EndDate, taken from
                                                // the Begin template or data["PlanDate"]. It is
                                                // recomputed for each recipient.
                                                mail.EndDate = !string.IsNullOrEmpty(mailSetting.Begin) ? Convert.ToDateTime(TemplateProcessor.ProcessTemplate(mailSetting.Begin, session, entity, id, userContext.User, changes)) : (data.ContainsKey("PlanDate")) ? (DateTime?)data["PlanDate"] : null;
                                                mail.From = Db.Web.Properties.Settings.Default.MsExchangeEmail;
                                                mail.To = eMail;
                                                mail.InsertToDB(session);
                                            }
                                            break;
                                        default:
                                            // A mail type outside the three handled cases throws,
                                            // and the catch below logs it.
                                            throw new ArgumentOutOfRangeException();
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Logging writes through the same session, so it is skipped once
                                // the session is no longer active.
                                if (session.Active)
                                {
                                    DbLog.WriteError(session, "system", "RuleChecker", ex.Message + "\n" + ex.Source + "\n" + ex.TargetSite + "\n" + ex.StackTrace);
                                }
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds Duration to DateAndTime as hours: 10:00 with Duration 2 gives 12:00. Either key
        /// missing or holding null gives null. The casts unbox directly, so Duration must be a
        /// boxed long.
        /// </summary>
        private static DateTime? GetMeetingEndDate(IDictionary<string, object> data)
        {
            var date = (DateTime?)(data.ContainsKey("DateAndTime") ? data["DateAndTime"] : null);
            var duration = (long?)(data.ContainsKey("Duration") ? data["Duration"] : null);

            if (!date.HasValue || !duration.HasValue)
            {
                return null;
            }

            return date.Value.AddHours(duration.Value);
        }

        /// <summary>
        /// Each row of GetTelsarioMails pairs an AccountId with a DeputyAccountId. When a row's
        /// AccountId matches a listed user, that row's deputy is appended.
        /// </summary>
        private static void AddDeputyUserToList(Meta.Model model, List<User> users)
        {
            using (var table = model.Session.DAO.GetTelsarioMails())
            {
                var allUsers = User.GetAllUsers(model.Session, true);

                foreach (DataRow row in table.Rows)
                {
                    // j is fixed before the inner loop, so deputies appended for this row are not
                    // scanned against the same row. Later rows do scan them. With users [A] and
                    // rows A→B then B→C, the first row adds B and the second adds C.
                    int j = users.Count;
                    for (int i = 0; i < j; i++)
                    {
                        var user = users[i];
                        if (DbUtility.DbToLong(row["AccountId"]) == user.Id)
                        {
                            users.Add(allUsers.SingleOrDefault(u => u.Id == DbUtility.DbToLong(row["DeputyAccountId"])));
                        }
                    }
                }
            }
        }


        #region TemplateProcessor
        /// <summary>
        /// One instance is built per ProcessTemplate call and holds that call's session, entity,
        /// id, author and changes for the match evaluators.
        /// </summary>
        private class TemplateProcessor
        {
            public DbSession Session;
            public Meta.Model.Entity Entity;
            public object Id;
            public User User;
            public EntityHelper.ChangeInfoList Changes;

            private IDictionary<string, object> _data;
            /// <summary>
            /// Loads the record's data on first use and keeps it for the rest of the instance. Each
            /// change adds four keys such as "Status%OldValue%" and "Status%NewDisplayValue%", so
            /// templates can write {Status%NewValue%}.
            /// </summary>
            public IDictionary<string, object> Data
            {
                get
                {
                    if (_data == null)
                    {
                        _data = EntityHelper.GetEntityData(Session, Entity, Id, true);

                        foreach (EntityHelper.ChangeInfo changeInfo in Changes)
                        {
                            _data[changeInfo.ElementIdentifier + "%OldDisplayValue%"] = changeInfo.OldDisplayValue;
                            _data[changeInfo.ElementIdentifier + "%OldValue%"] = changeInfo.OldValue;
                            _data[changeInfo.ElementIdentifier + "%NewDisplayValue%"] = changeInfo.NewDisplayValue;
                            _data[changeInfo.ElementIdentifier + "%NewValue%"] = changeInfo.NewValue;
                        }
                    }
                    return _data;
                }
            }

            /// <summary>
            /// "{AuthorName}" is cut down to "AuthorName". The author and ServerUrl entries take
            /// precedence over data keys of the same name. Anything unresolved is returned with its
            /// braces unchanged.
            /// </summary>
            public string Replace(Match match)
            {
                Dictionary<string, string> replacements = new Dictionary<string, string>();

                replacements["AuthorName"] = User.Name;
                replacements["AuthorMail"] = User.EMail;
                replacements["AuthorId"] = User.Id.ToString();
                replacements["ServerUrl"] = Entity.Model.Parameters["ServerUrl"];

                string str = match.Value.Substring(1, match.Value.Length - 2);

                if (replacements.ContainsKey(str))
                {
                    return replacements[str];
                }
                else
                {
                    string replacement = ValueForPath(Data, str);
                    // ValueForPath hands back the path itself when it cannot resolve it, which is
                    // the signal that the placeholder is left as written.
                    if (replacement != str)
                    {
                        return replacement;
                    }
                }
                return match.Value;
            }

            // parameter példa: TelsarioTask.Description
            public string ValueForPath(IDictionary<string, object> data, string path)
            {
                // Walks a dotted path through nested dictionaries, for example
                // "TelsarioTask.Description". A missing key, or a middle step that is neither a
                // dictionary nor a list, returns the path unchanged. A null or DBNull value at any
                // step returns an empty string.
                string[] parts = path.Split('.');

                var current = data;

                for (int i = 0; i < parts.Count(); i++)
                {
                    if (current.ContainsKey(parts[i]))
                    {
                        object value = current[parts[i]];
                        if (value == null || value is DBNull)
                        {
                            return string.Empty;
                        }
                        if (i == parts.Count() - 1)
                        {
                            if (value is DateTime)
                            {
                                DateTime oDate = (DateTime)value;
                                // DateTime.Equals(object) is true only when the time of day is
                                // zero, so midnight values print as a short date and others print
                                // in full.
                                if (oDate.Date.Equals(value))
                                {
                                    oDate = (DateTime)value;
                                    return oDate.ToShortDateString();
                                }
                            }
                            return value.ToString();
                        }
                        else
                        {
                            if (value is IDictionary<string, object>)
                            {
                                current = (IDictionary<string, object>)value;
                            }
                            else if (value is System.Collections.IList)
                            {
                                // A list in the middle of a path applies the rest of the path to
                                // each row and joins the results with ", ". Rows giving "a" and
                                // "b" produce "a, b"; an empty list gives an empty string.
                                if ((value as System.Collections.IList).Count > 0)
                                {
                                    string text = string.Empty;
                                    string filter = string.Empty;
                                    for (int j = i + 1; j < parts.Count(); j++)
                                    {
                                        // Rebuilds the remaining path: parts ["A", "B", "C"] at i
                                        // = 0 give "B.C".
                                        filter = filter + ((j > i + 1) ? "." : string.Empty) + parts[j];
                                    }

                                    Boolean isFirst = true;

                                    foreach (IDictionary<string, object> row in (value as System.Collections.IList))
                                    {
                                      text = text + ((isFirst) ? "" : (", ")) + ValueForPath(row, filter);

                                      isFirst = false;
                                    }

                                    return text;
                                }
                                else
                                {
                                    return string.Empty;
                                }
                            }
                            else
                                return path;
                        }
                    }
                    else
                    {
                        return path;
                    }
                }
                return path;
            }

            public string PreProcessHTMLROW(string template)
            {
                // Without RegexOptions.Singleline, '.' does not match a newline, so an htmlrow
                // block must sit on one line.
                Regex htmlrowRegLine = new Regex(@"\<htmlrow (.)*\</htmlrow\>");
                string retVal = htmlrowRegLine.Replace(template, new MatchEvaluator(ReplaceHtmlRow));
                return retVal;
            }

            /// <summary>
            /// Reads the entity, field and filter attribute values up to their next quote; the
            /// offsets 8, 7 and 8 are the lengths of entity=", field=" and filter=".
            /// IsMultiFilter="true" switches to an IN list. The body is whatever follows the first
            /// '&gt;' of the stripped text. The filter value is resolved through ValueForPath
            /// against the outer record's data.
            /// </summary>
            public string ReplaceHtmlRow(Match match)
            {
                string retVal = string.Empty;
                string tmp = match.Value;

                // strip <htmlrow és </htmlrow>
                tmp = tmp.Substring("<htmlrow".Length, tmp.Length - ("<htmlrow".Length + "</htmlrow>".Length));

                int pIndex = tmp.IndexOf(@"entity=""", StringComparison.InvariantCultureIgnoreCase);
                string entity = tmp.Substring(pIndex + 8, tmp.IndexOf(@"""", pIndex + 8) - (pIndex + 8));

                pIndex = tmp.IndexOf(@"field=""", StringComparison.InvariantCultureIgnoreCase);
                string fieldName = tmp.Substring(pIndex + 7, tmp.IndexOf(@"""", pIndex + 7) - (pIndex + 7));

                pIndex = tmp.IndexOf(@"filter=""", StringComparison.InvariantCultureIgnoreCase);
                string filterFieldPath = tmp.Substring(pIndex + 8, tmp.IndexOf(@"""", pIndex + 8) - (pIndex + 8));
                string filterFieldValue = ValueForPath(this.Data, filterFieldPath);

                pIndex = tmp.IndexOf(@"IsMultiFilter=""true""", StringComparison.InvariantCultureIgnoreCase);
                bool isMultiFilter = !(pIndex == -1);

                pIndex = tmp.IndexOf(@">");

                string bodyTemplate = tmp.Substring(pIndex + 1, tmp.Length - (pIndex + 1));

                var entityMeta = Entity.Model.Entities.Find(entity);
                string sqlScript;
                List<SqlParam> sqlParams = new List<SqlParam>();
                // In single mode, @val carries the filter value. In multi mode, @val is NULL and
                // the real values go into @val0..@valN; "3, 5" gives "in (@val ,@val0,@val1)" with
                // "3" and "5".
                sqlParams.Add(new SqlParam("val", !isMultiFilter ? (object)filterFieldValue : DBNull.Value));

                if (!isMultiFilter)
                {
                    sqlScript = @"SELECT " + entityMeta.EntityIdFieldName +
                                            @" from " + entityMeta.EntityTableName +
                                            @" where " + fieldName + @" =  @val";
                }
                else
                {
                    sqlScript = @"SELECT " + entityMeta.EntityIdFieldName +
                                            @" from " + entityMeta.EntityTableName +
                                            @" where " + fieldName + @" in (@val ";

                    if (!String.IsNullOrEmpty(filterFieldValue))
                    {
                        string[] filterValues = filterFieldValue.Split(',');
                        for (int k = 0; k < filterValues.Length; k++)
                        {
                            sqlScript += @",@val" + k;
                            sqlParams.Add(new SqlParam("val" + k, filterValues[k].Trim()));
                        }
                    }
                    sqlScript += @")";
                }

                // Each matching id re-runs the body as a full template against that row's entity.
                // The outputs are joined with a leading space each, and no rows give an empty
                // string.
                using (DataTable dt = Session.ExecuteDataTable(sqlScript, sqlParams.ToArray()))
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        string tmp2 = ProcessTemplate(bodyTemplate, this.Session, entityMeta, row[entityMeta.EntityIdFieldName],  this.User, this.Changes);
                        retVal = retVal + " " + tmp2;
                    }
                }
                return retVal;
            }

            /// <summary>
            /// htmlrow blocks are expanded before placeholders, so placeholders inside a row body
            /// resolve against each row's entity rather than the outer one.
            /// </summary>
            public static string ProcessTemplate(string template, DbSession session, Meta.Model.Entity entity, object id, User user, EntityHelper.ChangeInfoList changes)
            {
                TemplateProcessor tp = new TemplateProcessor();

                tp.Session = session;
                tp.Entity = entity;
                tp.Id = id;
                tp.User = user;
                tp.Changes = changes;

                template = tp.PreProcessHTMLROW(template);

                // The lazy pattern takes the shortest {...} on one line, so "{A} and {B}" gives
                // two matches.
                Regex r = new Regex(@"\{(.)*?\}");
                return r.Replace(template, new MatchEvaluator(tp.Replace));
            }
        }
        #endregion

        /// <summary>
        /// A service-tier rule with a script is decided entirely by rule.Check over data. A rule
        /// with no expressions always passes. Otherwise each expression is checked against the
        /// change list, combined by And or Or, and the result returns early once it is settled.
        /// </summary>
        private static Boolean CheckRuleOnChanges(DbSession session, Meta.Model.Entity entity, EntityHelper.ChangeInfoList changes, Meta.Model.Rule rule, IDictionary<string, object> data)
        {
            if (rule.Tier == Meta.Model.Tier.Service && !string.IsNullOrEmpty(rule.Script))
            {
                return rule.Check(session, data);
            }

            if (rule.Expressions.Count == 0)
            {
                return true;
            }

            List<Meta.Model.Entity> entityList = new List<Meta.Model.Entity>();
            // Collects the entity and its Base chain, so an expression on a base entity also
            // applies to derived entities.
            for (Meta.Model.Entity e = entity; e != null; e = e.Base)
            {
                entityList.Add(e);
            }


            foreach (Meta.Model.RuleExpression ruleExpression in rule.Expressions)
            {
                Boolean expressionIsValid = false;

                foreach (EntityHelper.ChangeInfo change in changes)
                {
                    if ((entityList.Any(i => i.Id == ruleExpression.EntityId)))
                    {
                        if ( change.ElementTypeName == "Field" || change.ElementTypeName == "Element")
                        {
                            if ( change.ElementId.Equals(ruleExpression.FieldId.ToString()) && change.IsChanged() )
                            {
                                // string.Equals(object) is true only when NewValue is a string
                                // with the same characters. An empty Value accepts any change to
                                // the field.
                                if (string.IsNullOrEmpty(ruleExpression.Value) || ruleExpression.Value.Equals(change.NewValue))
                                {
                                    expressionIsValid = true;
                                }
                            }
                        }
                    }
                }

                // A second pass over the changes matches Role-type changes against the
                // expression's RoleId. Either pass may set expressionIsValid.
                foreach (EntityHelper.ChangeInfo change in changes)
                {
                    if ((entityList.Any(i => i.Id == ruleExpression.EntityId)))
                    {
                        if (change.ElementTypeName == "Role" )
                        {
                            if (change.ElementId.Equals(ruleExpression.RoleId.ToString()) && change.IsChanged())
                            {
                                if (string.IsNullOrEmpty(ruleExpression.Value) || ruleExpression.Value.Equals( change.NewValue))
                                {
                                    expressionIsValid = true;
                                }
                            }
                        }
                    }
                }

                // Under And, expressions [valid, invalid] return false at the second. Under Or,
                // [invalid, valid] return true at the second. Otherwise the loop continues.
                if ((expressionIsValid && rule.AndOr == Meta.Model.Rule.AndOrConsistency.Or) ||
                    (!expressionIsValid && rule.AndOr == Meta.Model.Rule.AndOrConsistency.And))
                {
                    return expressionIsValid;
                }
            }

            if (rule.AndOr == Meta.Model.Rule.AndOrConsistency.And) 
            { 
                return true; 
            }

            if (rule.AndOr == Meta.Model.Rule.AndOrConsistency.Or) 
            { 
                return false; 
            }

            // Reached only when AndOr is neither And nor Or.
            throw new NotImplementedException("unreachable code");
        }
    }
}
