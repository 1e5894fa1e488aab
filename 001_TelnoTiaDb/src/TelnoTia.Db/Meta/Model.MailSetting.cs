/*
 * Describes one mail setting stored in the MailSettings table. InitializeFields registers columns
 * for the linked entity and field, a value, a list of emails, the type, a place, begin and end
 * texts, subject, body and an aggregate flag, and sets the type to MailType.Email for new
 * settings. The item belongs to the model's MailSettings list and shows its Description as its
 * text.
 */
using System;
using System.Data;
using System.Collections.Generic;
using TelnoTia.Db.Scripting;

namespace TelnoTia.Db.Meta
{
  public partial class Model
  {
    public partial class MailSetting : MetaItem
    {
      private List<Role> _rolesFrom;
      private List<Role> _rolesTo;
      private List<Rule> _rules;


      public MailSetting(Model model) : base(model) { }
      /// <summary>
      /// The id and row constructors pass a null session to the base, unlike DataSet, which passes
      /// the model's session.
      /// </summary>
      public MailSetting(Model model, System.Guid id) : base(model, null, id) { }
      public MailSetting(Model model, DataRow row) : base(model, null, row) { }

      protected override IDbObjectCollection GetParentList()
      {
        return Model.MailSettings;
      }

      public override string ToString()
      {
        return Description;
      }

      protected override void InitializeFields(object context)
      {
        base.InitializeFields(context);

        Values.Add("EntityId", SqlDbType.UniqueIdentifier, false, null);
        Values.Add("FieldId", SqlDbType.UniqueIdentifier, false, null);
        Values.Add("Value", SqlDbType.NVarChar, false, null);
        Values.Add("Emails", SqlDbType.NVarChar, false, null);
        Values.Add("Type", SqlDbType.Int, false, null);
        Values.Add("Place", SqlDbType.NVarChar, false, null);
        Values.Add("Begin", SqlDbType.NVarChar, false, null);
        Values.Add("End", SqlDbType.NVarChar, false, null);
        Values.Add("Subject", SqlDbType.NVarChar, false, null);
        Values.Add("Body", SqlDbType.NVarChar, false, null);
        Values.Add("Aggregate", SqlDbType.Bit, false, null);

        // The enum is stored as its int value because the Type column is registered as
        // SqlDbType.Int.
        this["Type"] = (int)MailType.Email;
      }

      protected override string IdFieldName
      {
        get { return "MailSettingId"; }
      }

      protected override string TableName
      {
        get { return "MailSettings"; }
      }
    }
  }
}
