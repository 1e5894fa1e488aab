using System;
using System.IO;
using System.Xml.Serialization;

namespace TelnoTia.Db.ETL
{
    /// <summary>
    /// Basic DB format loader
    /// </summary>
    public abstract class BaseLoader
    {
        public event EventHandler<LoadProgressEventArgs> Progress;

        public event EventHandler<LoadLogEventArgs> LogEvent;

        /// <summary>
        /// Returns display name of the loader
        /// </summary>
        /// <returns>Display Name</returns>
        public virtual string GetDisplayName()
        {
            return GetType().Name;
        }

        #region Commands API
        /// <summary>
        /// Loads external or internal data to domain DB tables
        /// </summary>
        /// <param name="session">Database session</param>
        /// <param name="format">Load format</param>
        /// <param name="sourceDate">Source date</param>
        /// <returns>Load results information</returns>
        public virtual LoadInfo Load(DbSession session, SourceFormat format, DateTime sourceDate)
        {
            return Load(session, format, sourceDate, null);
        }

        /// <summary>
        /// Loads external or internal data to domain DB tables
        /// </summary>
        /// <param name="session">Database session</param>
        /// <param name="format">Load format</param>
        /// <param name="sourceDate">Source date</param>
        /// <param name="sourceUrl">URL-class of the source</param>
        /// <returns>Load results information</returns>
        public virtual LoadInfo Load(DbSession session, SourceFormat format, DateTime sourceDate, string sourceUrl)
        {
            // The load record is saved before BeginTransaction, so it is written outside the
            // transaction that wraps DoLoad. The second Save after the try block records the
            // outcome.
            var info = new LoadInfo(session) { SourceFormatId = format.Id, SourceDate = sourceDate, SourceUrl = sourceUrl };
            info.Save();
            session.BeginTransaction();
            try
            {
                // A false result rolls back the loaded data but marks the record Processed. This
                // tells it apart from the exception path, which sets ErrorMessage and leaves
                // Processed unset.
                if (DoLoad(session, info, format))
                {
                    session.Commit();
                    info.Success = true;
                }
                else
                {
                    session.Rollback();
                    info.Success = false;
                    info.Processed = true;
                }
            }
            catch (Exception ex)
            {
                session.Rollback();
                info.Success = false;
                info.ErrorMessage = ex.Message;
            }
            info.Save();
            return info;
        }

        public void Log(DbSession session, LoadInfo info, SourceFormat format, string eventType, string text)
        {
          OnLogEvent(eventType, text);
        }

        /// <summary>
        /// Derived loaders must override this. If they do not, the NotImplementedException is
        /// caught in Load and reported as ErrorMessage.
        /// </summary>
        protected virtual bool DoLoad(DbSession session, LoadInfo loadInfo, SourceFormat format)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Indicates whether a loader is capable of undoing a completed load.
        /// </summary>
        public virtual bool SupportsUndo
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Undoes a completed load.
        /// </summary>
        /// <param name="session">Database session</param>
        /// <param name="info">Load to undo</param>
        public virtual void Undo(DbSession session, LoadInfo info)
        {
            throw new NotSupportedException("Отмена этой загрузки не возможна!");
        }
        #endregion Commands API

        #region Plugin Management Utils

        /// <summary>
        /// Null or empty config yields a fresh instance from the public parameterless constructor,
        /// so the type must have one. Overrides, when given, change how the XML elements map onto
        /// the type.
        /// </summary>
        protected object XmlDeserializeConfigObject(string configStr, Type type, XmlAttributeOverrides compatibility)
        {
            object result;
            if (!string.IsNullOrEmpty(configStr))
            {
                StringReader reader = new StringReader(configStr);
                XmlSerializer configSerializer;

                if (compatibility == null)
                {
                    configSerializer = new XmlSerializer(type);
                }
                else
                {
                    configSerializer = new XmlSerializer(type, compatibility);
                }

                result = configSerializer.Deserialize(reader);
            }
            else
            {
                result = type.GetConstructor(Type.EmptyTypes).Invoke(null);
            }
            return result;
        }

        /// <summary>
        /// Serializes by the runtime type of config, which must not be null.
        /// </summary>
        public string XmlSerializeConfigObject(object config)
        {
            StringWriter writer = new StringWriter();
            XmlSerializer configSerializer = new XmlSerializer(config.GetType());
            configSerializer.Serialize(writer, config);
            writer.Flush();
            return writer.ToString();
        }
        #endregion Plugin Management Utils

        /// <summary>
        /// Indicates whether a loader is capable of showing configuration in WinUI
        /// </summary>
        public virtual bool SupportsWinUIConfig
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Indicates whether a loader is capable of showing configuration in WebUI
        /// </summary>
        public virtual bool SupportsWebUIConfig
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Shows configuration windows
        /// </summary>
        /// <param name="sourceFormat">Source format object</param>
        /// <param name="owner">Configuration window owner object</param>
        /// <param name="config">Configuration string (may be modified)</param>
        /// <returns>Indicates whether a configuration has been accepted</returns>
        public virtual bool ShowConfigWinUI(SourceFormat sourceFormat, object owner, ref string config)
        {
            return false;
        }

        /// <summary>
        /// Shows configuration windows
        /// </summary>
        /// <param name="sourceFormat">Source format object</param>
        /// <param name="owner">Configuration window owner object</param>
        /// <param name="config">Configuration string (may be modified)</param>
        /// <returns>Indicates whether a configuration has been accepted</returns>
        public virtual bool ShowConfigWebUI(SourceFormat sourceFormat, object owner, ref string config)
        {
            return false;
        }

        protected virtual void OnProgress(int percentComplete, string status)
        {
            // Raised only when there are subscribers.
            if (Progress != null) Progress(this, new LoadProgressEventArgs(percentComplete, status));
        }

        protected virtual void OnLogEvent(string eventType, string text)
        {
            // Raised only when there are subscribers. Log passes its text and event type straight
            // to this.
            if (LogEvent != null) LogEvent(this, new LoadLogEventArgs(eventType, text));
        }
    }
}
