/*
 * Runs the C# script attached to each enabled data handler of an entity when that entity's data
 * changes. ExecuteHandlers runs an immediate handler at once; for any other handler it stores the
 * before and after state as JSON through the session DAO. ExecuteDefferedHandlers later reads
 * those stored calls, matches each to a handler of a freshly built Model, and runs it.
 * ExecuteHandler wraps both states in DynamicEntity objects inside a DynamicContext, compiles the
 * script on first use into a static class with a Work method, and caches the resulting type per
 * script text in a static dictionary shared by all threads. Compile and runtime errors are logged
 * and yield null, so the deferred path leaves that stored call unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.CodeDom.Compiler;
using TelnoTia.Db.Meta;
using static TelnoTia.Db.Meta.Model;
using System.Linq;

namespace TelnoTia.Db.Web
{
    public class DataHandlerExecutor
    {
        public static int SourceOffset = 19;
        /// <summary>
        /// Compiled runner types keyed by the full script text, so handlers with identical scripts
        /// share one compiled type. A failed build stores null, so the next call for that script
        /// tries to compile again; nothing in this class removes entries.
        /// </summary>
        private static System.Collections.Concurrent.ConcurrentDictionary<string, Type> dynamicRunners = new System.Collections.Concurrent.ConcurrentDictionary<string, Type>();
        /// <summary>
        /// Serializes compilation so two threads never build the same script at the same time.
        /// </summary>
        private static object lockObject = new object();

        /// <summary>
        /// Handlers run in the entity's list order, and disabled ones are skipped. An immediate
        /// handler runs synchronously in the caller's session, and the Executed and NextCall values
        /// its script sets are discarded here.
        /// </summary>
        public static void ExecuteHandlers(DbSession session, Entity entity, IDictionary<string, object> beforeData, IDictionary<string, object> afterData)
        {
            foreach (DataHandler dataHandler in entity.DataHandlers)
            {
                if (dataHandler.IsEnabled && dataHandler.IsImmediate)
                {
                    ExecuteHandler(session, dataHandler, beforeData, afterData);
                }

                if (dataHandler.IsEnabled && !dataHandler.IsImmediate)
                {
                    // Both states are stored as JSON so ExecuteDefferedHandlers can rebuild the
                    // dictionaries later without the original objects.
                    string beforeState = JsonHelper.Serialize(beforeData);
                    string afterState = JsonHelper.Serialize(afterData);
                    session.DAO.InsertDataHandlerCall(dataHandler.Id, beforeState, afterState);
                }
            }
        }

        /// <summary>
        /// Uses its own session built from the connection string, and the finally block closes it
        /// even when a handler or the DAO throws.
        /// </summary>
        public static void ExecuteDefferedHandlers(string connectionString)
        {
            DbSession session = new DbSession(connectionString);
            session.Open();

            try
            {
                using (DataTable dt = session.DAO.GetUnexecutedDataHandlerCall())
                {
                    if (dt.Rows.Count > 0)
                    {
                        // The Model is built only when there is work to do, and once for the whole
                        // batch of rows.
                        Model model = new Model(session);

                        foreach (DataRow dr in dt.Rows)
                        {
                            bool found = false;
                            DataHandler dataHandler = null;

                            // Linear search over every entity's handlers for the stored handler
                            // Id. IsEnabled is not checked here, so a call stored while its
                            // handler was enabled still runs.
                            foreach (Entity en in model.Entities)
                            {
                                foreach (DataHandler dh in en.DataHandlers)
                                {
                                    if (dh.Id == dr["DataHandlerId"].DbToGuid())
                                    {
                                        found = true;
                                        dataHandler = dh;
                                        break;
                                    }
                                }

                                if (found)
                                {
                                    break;
                                }
                            }

                            // A call whose handler is no longer in the model is skipped and its
                            // row is left untouched.
                            if (!found)
                            {
                                continue;
                            }

                            var beforeData = JsonHelper.Deserialize(dr["BeforeState"].DbToString());
                            var afterData = JsonHelper.Deserialize(dr["AfterState"].DbToString());

                            DynamicContext dynamicContext = ExecuteHandler(session, dataHandler, beforeData, afterData);
                            if (dynamicContext != null)
                            {
                                session.DAO.UpdateDataHandlerCall((int)(dynamicContext.Executed ? DataHandlerCallStatus.Executed : DataHandlerCallStatus.ToDo), dr["DataHandlerCallId"].DbToGuid(), dynamicContext.NextCall);
                            }
                        }
                    }
                }
            }
            finally
            {
                if (session.Active)
                {
                    session.Close();
                }
            }
        }

        /// <summary>
        /// Returns the names of the fields whose values differ. When beforeData is non-null, only
        /// its keys are examined, so a key present only in afterData is not reported. Example:
        /// before {A:1, B:"x", C:null}, after {A:1, B:"y", C:null, D:5} gives ["B"]. A is equal, C
        /// is null on both sides, and D is never looked at.
        /// </summary>
        public static List<string> DeltaData(IDictionary<string, object> beforeData, IDictionary<string, object> afterData)
        {
            List<string> result = new List<string>();

            if(beforeData != null)
            {
                foreach(KeyValuePair<string, object> kvpBefore in beforeData)
                {
                    if(afterData == null || !afterData.ContainsKey(kvpBefore.Key))
                    {
                        result.Add(kvpBefore.Key);
                    }
                    else
                    {
                        string key = kvpBefore.Key;
                        object beforeValue = kvpBefore.Value;
                        object afterValue = null;
                        afterData.TryGetValue(key, out afterValue);

                        // A field that is null on both sides counts as unchanged.
                        if(beforeValue != null || afterValue != null)
                        {
                            // Scalars are compared with Equals, which is type-sensitive: a boxed
                            // int 1 against a long 1 counts as changed.
                            if(beforeValue == null || afterValue == null)
                            {
                                result.Add(key);
                            }
                            else if(beforeValue.GetType().IsPrimitive || beforeValue is string || beforeValue is Guid || beforeValue is DBNull || beforeValue is DateTime || beforeValue is decimal)
                            {
                                if(!beforeValue.Equals(afterValue))
                                {
                                    result.Add(key);
                                }
                            }
                            else if(beforeValue.GetType() == afterValue.GetType())
                            {
                                // Reached only when the before value is not a scalar and both
                                // values share a type; a non-scalar before value whose after value
                                // has a different type is not reported. Lists are compared by
                                // count and membership only, so order is ignored and [1,1,2]
                                // against [1,2,2] counts as equal.
                                if(beforeValue is System.Collections.IList)
                                {
                                    System.Collections.IList beforeList = beforeValue as System.Collections.IList;
                                    System.Collections.IList afterList = afterValue as System.Collections.IList;

                                    if(afterList.Count != beforeList.Count)
                                    {
                                        result.Add(key);
                                    }
                                    else
                                    {
                                        bool equals = true;
                                        foreach(object i in beforeList)
                                        {
                                            if(!afterList.Contains(i))
                                            {
                                                equals = false;
                                                break;
                                            }
                                        }
                                        
                                        if(!equals)
                                        {
                                            result.Add(key);
                                        }
                                    }
                                }
                                else
                                {
                                    // Any other non-list object of the same type is always
                                    // reported as changed, with no deeper comparison.
                                    result.Add(key);
                                }
                            }                            
                        }
                    }
                }
            }
            else
            {
                // With no before state, every after key is reported, as for a new record.
                result.AddRange(afterData.Keys);
            }
            
            return result;
        }

        /// <summary>
        /// Returns the context after the script has run, or null when the script failed to compile
        /// or threw. Executed = true and NextCall = now are defaults that the script may overwrite.
        /// </summary>
        private static DynamicContext ExecuteHandler(DbSession session, DataHandler dataHandler, IDictionary<string, object> beforeData, IDictionary<string, object> afterData)
        {
            Stopwatch sw = new Stopwatch();
            Stopwatch swScript = new Stopwatch();
            sw.Start();

            DynamicEntity beforeEntity = new DynamicEntity(dataHandler.Model);
            // Uses the dictionary overload of Load, so the record itself is not re-read from the
            // database.
            beforeEntity.Load(session, dataHandler.Entity, beforeData);

            swScript.Start();

            DynamicEntity afterEntity = new DynamicEntity(dataHandler.Model);
            afterEntity.Load(session, dataHandler.Entity, afterData);

            List<string> delta = DeltaData(beforeData, afterData);

            DynamicContext dynamicContext = new DynamicContext()
            {
                BeforeEntity = beforeEntity,
                AfterEntity = afterEntity,
                Executed = true,
                NextCall = DateTime.Now,
                Session = session,
                Model = dataHandler.Model,
                DeltaNames = delta
            };

            Type runnerType;
            // Double-checked lookup: a lock-free read first, then a second read inside the lock,
            // so only the first thread compiles a given script.
            dynamicRunners.TryGetValue(dataHandler.Script, out runnerType);

            if (runnerType == null)
            {
                lock (lockObject)
                {
                    dynamicRunners.TryGetValue(dataHandler.Script, out runnerType);
                    if (runnerType == null)
                    {
                        runnerType = BuildHandler(session, dataHandler);
                        dynamicRunners[dataHandler.Script] = runnerType;
                    }
                }
            }

            if (runnerType == null)
            {
                return null; //Mark as ToDo
            }

            // Work is static on the generated class, so it is invoked with a null target.
            MethodInfo methodInfo = runnerType.GetMethod("Work");
            
            try
            {
                methodInfo.Invoke(null, new DynamicContext[] { dynamicContext });
                swScript.Stop();             
            }
            catch(Exception ex)
            {
                // MethodInfo.Invoke wraps the script's exception in a TargetInvocationException,
                // so the script's own message and stack trace are in InnerException. The error is
                // logged only while the session is still active.
                if (session.Active)
                {
                    string err = dataHandler.Id + "(" + dataHandler.Name + ")\n" +
                        ex.Message + "\n" +
                        ex.Source + "\n" +
                        ex.TargetSite + "\n" +
                        ex.StackTrace;

                    if (ex.InnerException != null)
                    {
                        err += "\n" + ex.InnerException.Message + "\n" +
                        ex.InnerException.Source + "\n" +
                        ex.InnerException.TargetSite + "\n" +
                        ex.InnerException.StackTrace;
                    }

                    DbLog.WriteError(session, "system", "DataHandlerExecutor.Execute", err);
                }
                return null; //Mark as ToDo
            }
            sw.Stop();

            return dynamicContext;
        }
        
        private static Type BuildHandler(DbSession session, DataHandler dataHandler)
        {
            // The random suffix gives each compiled class its own name, which is then used to
            // fetch the type from the in-memory assembly.
            Random random = new Random();
            string runnerBaseName = "Runner";
            string runnerName = runnerBaseName + random.Next().ToString();

            CompilerResults results = GetCompilerResultForDataHandler(session, dataHandler.Script, runnerName);

            //compiled with no errors
            if (results.Errors.Count == 0)
            {
                return results.CompiledAssembly.GetType(runnerName);
            }

            // On failure, every compiler error text plus this assembly's path goes into a single
            // log entry.
            Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            
            StringBuilder message = new StringBuilder();
            
            //print errors
            foreach (CompilerError item in results.Errors)
            {
                message.AppendLine(item.ErrorText);
            }
            message.AppendLine(assembly.Location);

            DbLog.WriteError(session, "system", "DataHandlerExecutor.Compile", message.ToString());
            return null; //Mark as ToDo
        }

        /// <summary>
        /// Compiles the script as the body of Work in a public static class called name. It
        /// references the base framework assemblies plus every loaded assembly whose full name
        /// contains "TelnoTia", so scripts can use the application's types. Compiler error
        /// positions refer to the wrapped source, not to the script alone.
        /// </summary>
        public static CompilerResults GetCompilerResultForDataHandler(DbSession session, string script, string name)
        {
            List<string> referencedAssemblies = new List<string>() { "System.dll", "Microsoft.CSharp.dll", "System.Data.dll", "System.Core.dll", "System.Xml.dll" };
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.FullName.Contains("TelnoTia"))
                {
                    referencedAssemblies.Add(assembly.Location);
                }
            }

            //Builds source code for dynamic data handler at runtime

            //Compile a dynamic data handler class in memory
            CompilerResults results;

            //Use proper C# 4.0 compiler
            CompilerParameters cp = new CompilerParameters();
            // The assembly is kept in memory and no temporary files are left behind.
            cp.TempFiles.KeepFiles = false;
            cp.GenerateInMemory = true;
            cp.ReferencedAssemblies.AddRange(referencedAssemblies.ToArray());

            var csc = new Microsoft.CSharp.CSharpCodeProvider(
                                      new Dictionary<string, string>() { { "CompilerVersion", "v4.0" } });

#region SourceCode0
            // The script is pasted in verbatim, so it must be statements valid inside a void
            // method. Because context is dynamic, the script reaches BeforeEntity, DeltaNames and
            // the other fields through late binding.
            string sourceCode = @"
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Linq;
using TelnoTia.Db;
using TelnoTia.Db.Meta;
using TelnoTia.Db.Web;  
using System.Threading;
  
public static class " + name + @"
{
    public static void Work(dynamic context)
    {

" + script + @"
    }
}    
";
#endregion SourceCode0

            // Results are returned even when there are errors; callers check Errors.Count.
            results = csc.CompileAssemblyFromSource(cp, sourceCode);

            return results;
        }
    }
}
