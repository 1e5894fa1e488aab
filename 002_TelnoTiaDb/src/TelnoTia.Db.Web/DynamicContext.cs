/*
 * Carries state between the executor and a compiled handler script: both entity snapshots, the
 * changed field names, the session and model, plus Executed and NextCall, which the script may
 * set.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Dynamic;
using System.Linq.Expressions;
using TelnoTia.Db;
using TelnoTia.Db.Meta;
using static TelnoTia.Db.Meta.Model;

namespace TelnoTia.Db.Web
{
    public class DynamicContext
    {
        public DynamicEntity BeforeEntity;
        public DynamicEntity AfterEntity;

        public bool Executed;
        public DateTime NextCall;
        public DbSession Session;
        public Model Model;
        public List<string> DeltaNames;
    }
}
