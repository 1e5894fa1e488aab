/*
 * Base class for objects stored in the database. A subclass supplies DoSelect, DoInsert, DoUpdate
 * and DoDelete, and this class runs them inside a session transaction and passes saves and deletes
 * on to its owned collections. Field writes arrive from FieldValue in OnFieldChanging and
 * OnFieldChanged. Those methods set IsChanged and raise the property and Changing/Changed events.
 * Children removed with MarkDeleted wait in DeletedItems until the parent's next update deletes
 * them. BeginUpdate/EndUpdate silence Changing/Changed during save and reload, and
 * LockUpdate/UnlockUpdate silence all field-change handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Data;
using System.ComponentModel;
using System.Web;
using TelnoTia.Db.Utility;

namespace TelnoTia.Db
{
    public abstract class DbObject : DataObject, INotifyPropertyChanged, INotifyPropertyChanging
    {
        /// <summary>
        /// Starts true in the constructor. It is cleared by DoInitialize(DataRow) or by a
        /// successful insert in Save.
        /// </summary>
        private bool _isNew;
        private bool _isChanged;
        /// <summary>
        /// Nesting depth of BeginUpdate/EndUpdate. While it is above zero, OnChanging and OnChanged
        /// are not called for field writes.
        /// </summary>
        private int _updateCount;
        /// <summary>
        /// Nesting depth of LockUpdate/UnlockUpdate. While it is above zero, field-change handlers
        /// return at once, so IsChanged is not set and no event fires.
        /// </summary>
        private int _updateLockCount;

        /// <summary>
        /// Returned by the virtual Session property. The parameterless Save, Delete and Reload work
        /// through that property, not through this field.
        /// </summary>
        private readonly DbSession _session;

        protected DbObject(object context, DbSession session)
            : base(context)
        {
            _session = session;
            // A new instance counts as unsaved until DoInitialize(DataRow) loads it or Save
            // inserts it.
            _isNew = true;
        }

        protected DbObject(object context)
            : this(context, null)
        {
        }

        #region Properties

        /// <summary>
        /// Save resets it to false at the start. If anything sets it during that save, Save calls
        /// DoUpdate a second time after the owned items have been saved.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public bool IsDefferedSave { get; protected internal set; }

        /// <summary>
        /// Set by an owning DbObjectCollection when the object is inserted, and cleared when it is
        /// removed or the collection is cleared. MarkDeleted and IsMarkedForDeletion depend on it.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public IDbObjectCollection ParentList
        {
            get;
            internal set;
        }

        /// <summary>
        /// Used only after the first save of an object that has no ParentList. A non-null result
        /// gets the object added, unless it is already there.
        /// </summary>
        protected virtual IDbObjectCollection GetParentList()
        {
            return null;
        }

        /// <summary>
        /// Проверяет, учитываем ли мы данное поле при загрузке данных из таблицы, используемой сейчас для Select-а.
        /// Переопределяется при необходимости в наследниках.
        /// </summary>
        /// <param name="fieldValue">Проверяемое свойство</param>
        /// <returns>Проверка прошла успешно?</returns>
        protected virtual bool CheckVersion(FieldValue fieldValue)
        {
            return true;
        }

        #endregion

        #region Event

        public event PropertyChangedEventHandler PropertyChanged;
        public event PropertyChangingEventHandler PropertyChanging;
        /// <summary>
        /// One instance shared by every EventHandler event this class raises.
        /// </summary>
        static readonly EventArgs BlankEventArgs = new EventArgs();

        #endregion

        /// <summary>
        /// Acts only when the object sits in a collection that has a parent. A saved object goes
        /// into the parent's DeletedItems, so the parent's next Save deletes it in the database. An
        /// unsaved object is only dropped from the list.
        /// </summary>
        public virtual void MarkDeleted()
        {
            if (ParentList != null && ParentList.Parent != null)
            {
                if (!IsNew)
                {
                    ParentList.Parent.DeletedItems.Add(this);
                }
                ParentList.Remove(this);
            }
        }


        /// <summary>
        /// Acts only while IsMarkedForDeletion is true. It takes the object out of the parent's
        /// DeletedItems and adds it back to ParentList.
        /// </summary>
        public virtual void UnmarkDeleted()
        {
            if (IsMarkedForDeletion)
            {
                ParentList.Parent.DeletedItems.Remove(this);
                ParentList.Add(this);
            }
        }

        /// <summary>
        /// Readies a new object. IsNew stays true, and from here on the On* event raisers and the
        /// IsChanged setter are active.
        /// </summary>
        protected virtual void DoInitialize()
        {
            IsChanged = false;
            IsInitialized = true;
        }

        /// <summary>
        /// Load runs before IsInitialized is set, and Load writes through SetValue, so filling from
        /// the row raises no events. The object is then treated as already stored.
        /// </summary>
        protected virtual void DoInitialize(DataRow row)
        {
            Load(row);
            IsNew = false;
            IsChanged = false;
            IsInitialized = true;
        }

        #region State

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual DbSession Session
        {
            get
            {
                return _session;
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public bool IsNew
        {
            get { return _isNew; }
            protected set { _isNew = value; }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public bool IsChanged
        {
            // True if the object's own flag is set, if child deletions are pending, or if any
            // owned collection holds a changed or new item. For example, a saved parent with one
            // newly added child reports true even when none of its own fields changed.
            get
            {
                // если что-то удалено, нужно сохранить объект
                if (_isChanged || DeletedItems.Count > 0)
                {
                    return true;
                }

                foreach (var item in OwnedItems)
                {
                    if (item.HasChanges) return true;
                }

                // ни один объект не изменен - значит ничего не менено
                return false;
            }
            // Ignored until the object is initialized and when the value does not change.
            // Otherwise it raises ChangeState.
            internal set
            {
                if (_isChanged != value && IsInitialized)
                {
                    _isChanged = value;
                    OnChangeState();
                }
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public bool IsInitialized { get; private set; }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public bool IsDeleted { get; private set; }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public bool IsMarkedForDeletion
        {
            get
            {
                return ParentList != null && ParentList.Parent != null && ParentList.Parent.DeletedItems.Contains(this);
            }
        }

        /// <summary>
        /// When true, Save reads the row back through DoSelect after writing.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual bool AutoReload
        {
            get
            {
                return true;
            }
        }

        #endregion

        public void Validate()
        {
        }

        #region Update

        /// <summary>
        /// Each call must be paired with EndUpdate. Save and Reload pair them in try/finally.
        /// </summary>
        public void BeginUpdate()
        {
            _updateCount++;
        }

        public void EndUpdate()
        {
            _updateCount--;
        }

        /// <summary>
        /// Each call must be paired with UnlockUpdate. While locked, field changes neither mark the
        /// object changed nor raise any event.
        /// </summary>
        public void LockUpdate()
        {
            _updateLockCount++;
        }

        public void UnlockUpdate()
        {
            _updateLockCount--;
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public bool IsUpdating
        {
            get
            {
                return _updateCount > 0;
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public bool IsUpdateLocked
        {
            get
            {
                return _updateLockCount > 0;
            }
        }

        #endregion

        #region Save

        // делает автоматический Save без параметра session,
        // если сессия уже в транзакции, то он ее использует,
        // иначе он открывает новую транзакцию и делает коммит
        public void Save()
        {
            // Inside an existing transaction, the save joins it and the caller decides the commit.
            // Otherwise the save commits its own transaction, or rolls back and rethrows.
            if (Session.IsInTransaction)
            {
                Save(Session);
            }
            else
            {
                Session.BeginTransaction();
                try
                {
                    Save(Session);
                    Session.Commit();
                }
                catch
                {
                    Session.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Steps in order: insert, or delete pending children and then update; save the changed or
        /// new owned items; update again if deferred; reload if AutoReload; raise OnSaved; clear
        /// IsChanged. After the update scope ends, a first save may register the object with
        /// GetParentList.
        /// </summary>
        public void Save(
            DbSession session)
        {
            // Captured before the insert resets _isNew, so the tail can tell this was a first
            // save.
            bool isNew = IsNew;

            Validate();

            IsDefferedSave = false;

            // Keeps Changing/Changed quiet while hooks and subclass code write fields during the
            // save.
            BeginUpdate();
            try
            {
                OnSaving();

                #region insert/update/delete

                if (IsNew)
                {
                    OnInserting();
                    DoInsert(session);
                    // Cleared right after DoInsert, before OnInserted runs and before the owned
                    // items are saved.
                    _isNew = false;
                    OnInserted();
                }
                else
                {
                    OnUpdating();

                    // Pending child deletions run only on the update path. Children that were
                    // never saved are skipped.
                    foreach (DbObject item in DeletedItems)
                    {
                        if (!item.IsNew)
                        {
                            item.Delete(session);
                        }
                    }

                    DoUpdate(session);
                    // Emptied only after the deletes and DoUpdate have finished without throwing.
                    DeletedItems.Clear();
                    OnUpdated();
                }
                #endregion


                #region  saving owned collections

                // Children are written after the parent row has been inserted or updated. Each
                // child saves with the same session, so it joins the same transaction.
                foreach (IDbObjectCollection itemCollection in OwnedItems)
                {
                    foreach (DbObject item in itemCollection)
                    {
                        if (item.IsChanged || item.IsNew)
                        {
                            // An item already deleted in the database is not saved again, even if
                            // it is still in the collection.
                            if (!item.IsDeleted)
                            {
                                item.Save(session);
                            }
                        }
                    }
                }

                #endregion

                #region // issue FG-11983

                // If IsDefferedSave was set again while this save ran, the row is updated a second
                // time after the owned items are stored.
                if(IsDefferedSave)
                {
                    DoUpdate(session);
                }

                #endregion

                if (AutoReload)
                {
                    // Every returned row is loaded in turn, so with several rows the last one
                    // wins. An empty result is not an error here, unlike in DoReload.
                    using (DataTable table = DoSelect(session))
                    {
                        foreach (DataRow row in table.Rows)
                        {
                            Load(row);
                        }
                    }
                }

                OnSaved();
                // Cleared after OnSaved, so Saved handlers still see the object as changed.
                IsChanged = false;

            }
            finally
            {
                EndUpdate();
            }
            // Only for the first save of an object not yet in any list. The Contains check
            // prevents adding it twice.
            if (isNew && ParentList == null)
            {
                var parentList = GetParentList();
                if (parentList != null && !parentList.Contains(this))
                {
                    parentList.Add(this);
                }
            }
        }

        #endregion

        #region Reload

        /// <summary>
        /// Unlike Save and Delete, both branches simply reload with Session, and no transaction is
        /// opened.
        /// </summary>
        public void Reload()
        {
            if (Session.IsInTransaction)
            {
                Reload(Session);
            }
            else
            {
                Reload(Session);
            }
        }

        /// <summary>
        /// Does nothing for an unsaved object. Otherwise it re-reads its own row, refreshes each
        /// owned collection when a session is given, and then clears IsChanged.
        /// </summary>
        public void Reload(
            DbSession session)
        {
            if (IsNew)
            {
                return;
            }

            BeginUpdate();
            try
            {
                OnLoading();

                DoReload(session);

                if (session != null)
                {
                    foreach (IDbObjectCollection col in OwnedItems)
                    {
                        col.Refresh(session);
                    }
                }
                IsChanged = false;

                OnLoaded();
            }
            finally
            {
                EndUpdate();
            }
        }

        /// <summary>
        /// Hook called at the end of every Load, after all accepted fields have been set.
        /// </summary>
        protected virtual void DoAfterLoad()
        {
        }

        /// <summary>
        /// Uses only the first returned row. Pending child deletions in DeletedItems are discarded.
        /// </summary>
        protected virtual void DoReload(
            DbSession session)
        {
            using (DataTable table = DoSelect(session))
            {
                if (table.Rows.Count > 0)
                {
                    // always take only the first row in case there are multiple ones for safety
                    Load(table.Rows[0]);
                }
                else
                {
                    // The object's row no longer exists, or DoSelect returned nothing for it.
                    throw new KeyNotFoundException();
                }
                DeletedItems.Clear();
            }
        }

        #endregion

        #region Delete
        // делает автоматический Delete без параметра session,
        // если сессия уже в транзакции, то он ее использует,
        // иначе он открывает новую транзакцию и делает коммит
        public void Delete()
        {
            // Same transaction pattern as Save: join an open transaction, or commit or roll back
            // its own.
            if (Session.IsInTransaction)
            {
                Delete(Session);
            }
            else
            {
                Session.BeginTransaction();
                try
                {
                    Delete(Session);
                    Session.Commit();
                }
                catch
                {
                    Session.Rollback();
                    throw;
                }
            }
        }
        /// <summary>
        /// Calls the getter of every public property marked with OwnedItemsAttribute and discards
        /// the result. Any DbObjectCollection such a getter builds adds itself to OwnedItems in its
        /// constructor, so it takes part in the cascade that follows.
        /// </summary>
        private void PrepareOwnedItems()
        {
            PropertyInfo[] info = GetType().GetProperties();
            var query = from pi in info
                        where pi.GetCustomAttributes(typeof(OwnedItemsAttribute), false).Length > 0
                        select pi;
            foreach (PropertyInfo pi in query)
            {
                pi.GetValue(this, null);
            }
        }

        /// <summary>
        /// Throws for an unsaved object. Saved children are deleted first, depth-first, and then
        /// the object's own row. Finally the object leaves its ParentList and is flagged IsDeleted.
        /// </summary>
        public void Delete(DbSession session)
        {
            if (IsNew)
            {
                throw new DbException(Session, "Нельзя удалить не сохраненный объект!");
            }

            OnDeleting();
            // проставим все OwnedCollections, чтобы они были готовы к удалению
            PrepareOwnedItems();

            // Для удаления подобъектов необходимо вызвать Delete у каждого
            foreach (IDbObjectCollection ownedCollection in OwnedItems)
            {
                // создадим временный список подобъектов, т.к. Delete изменяет состав исходной коллекции
                // и вызывает исключение при работе с foreach
                var cache = new List<DbObject>();
                foreach (DbObject subObject in ownedCollection)
                {
                    cache.Add(subObject);
                }

                foreach (DbObject subObject in cache)
                {
                    if (!subObject.IsNew)
                    {
                        subObject.Delete(session);
                    }
                }
            }

            DoDelete(session);
            // A parent's Save checks this flag and skips the object even if it is still in a
            // collection.
            IsDeleted = true;
            if (ParentList != null)
            {
                ParentList.Remove(this);
            }
            OnDeleted();
        }

        #endregion

        /// <summary>
        /// For each field accepted by CheckVersion, reads the row column with the field's name and
        /// turns DBNull into null. The row must contain such a column, or the DataRow indexer
        /// throws. SetValue bypasses change notification, so loading does not set IsChanged.
        /// </summary>
        protected internal virtual void Load(DataRow row)
        {
            foreach (FieldValue fieldValue in Values)
            {
                if (CheckVersion(fieldValue))
                {
                    object val = row[fieldValue.Name];
                    if (val is DBNull)
                    {
                        fieldValue.SetValue(null);
                    }
                    else
                    {
                        fieldValue.SetValue(val);
                    }
                }
            }
            DoAfterLoad();
        }

        #region Events

        #region Base

        /// <summary>
        /// A lock stops everything. Otherwise IsChanged is set and PropertyChanged fires even
        /// during BeginUpdate, while OnChanged runs only outside an update scope and after
        /// initialization.
        /// </summary>
        internal override void OnFieldChanged(string name, object oldValue, object newValue)
        {
            if (IsUpdateLocked)
            {
                return;
            }
            base.OnFieldChanged(name, oldValue, newValue);
            IsChanged = true;

            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }

            if (IsUpdating == false && IsInitialized)
            {
                OnChanged(name, oldValue, newValue);
            }
        }

        /// <summary>
        /// Same gating as OnFieldChanged, but it does not touch IsChanged.
        /// </summary>
        internal override void OnFieldChanging(string name, object oldValue, object newValue)
        {
            if (IsUpdateLocked)
            {
                return;
            }
            base.OnFieldChanging(name, oldValue, newValue);

            if (PropertyChanging != null)
            {
                PropertyChanging(this, new PropertyChangingEventArgs(name));
            }

            if (IsUpdating == false && IsInitialized)
            {
                OnChanging(name, oldValue, newValue);
            }
        }

        public event EventHandler ChangeState;

        /// <summary>
        /// Raised by the IsChanged setter whenever the flag actually flips on an initialized
        /// object.
        /// </summary>
        protected virtual void OnChangeState()
        {
            if (ChangeState != null && IsInitialized)
            {
                ChangeState(this, BlankEventArgs);
            }
        }

        #endregion

        #region Changing|Changed

        public event EventHandler Changing;

        /// <summary>
        /// This raiser and every On* raiser below do nothing before initialization, so events added
        /// to an uninitialized object stay silent.
        /// </summary>
        protected virtual void OnChanging(string name, object oldValue, object newValue)
        {
            if (Changing != null && IsInitialized)
            {
                Changing(this, BlankEventArgs);
            }
        }

        public event EventHandler Changed;

        protected virtual void OnChanged(string name, object oldValue, object newValue)
        {
            if (Changed != null && IsInitialized)
            {
                Changed(this, BlankEventArgs);
            }
        }

        #endregion

        #region Inserting|Inserted

        public event EventHandler Inserting;

        protected virtual void OnInserting()
        {
            if (Inserting != null && IsInitialized)
            {
                Inserting(this, BlankEventArgs);
            }
        }

        public event EventHandler Inserted;

        protected virtual void OnInserted()
        {
            if (Inserted != null && IsInitialized)
            {
                Inserted(this, BlankEventArgs);
            }
        }

        #endregion

        #region Deleting|Deleted

        public event EventHandler Deleting;

        protected virtual void OnDeleting()
        {
            if (Deleting != null && IsInitialized)
            {
                Deleting(this, BlankEventArgs);
            }
        }

        public event EventHandler Deleted;

        protected virtual void OnDeleted()
        {
            if (Deleted != null && IsInitialized)
            {
                Deleted(this, BlankEventArgs);
            }
        }

        #endregion

        #region Saving|Saved

        public event EventHandler Saving;

        protected virtual void OnSaving()
        {
            if (Saving != null && IsInitialized)
            {
                Saving(this, BlankEventArgs);
            }
        }

        public event EventHandler Saved;

        protected virtual void OnSaved()
        {
            if (Saved != null && IsInitialized)
            {
                Saved(this, BlankEventArgs);
            }
        }

        #endregion

        #region Updating|Updated

        public event EventHandler Updating;

        protected virtual void OnUpdating()
        {
            if (Updating != null && IsInitialized)
            {
                Updating(this, BlankEventArgs);
            }
        }

        public event EventHandler Updated;

        protected virtual void OnUpdated()
        {
            if (Updated != null && IsInitialized)
            {
                Updated(this, BlankEventArgs);
            }
        }

        #endregion

        #region Loading|Loaded

        public event EventHandler Loading;

        protected virtual void OnLoading()
        {
            if (Loading != null && IsInitialized)
            {
                Loading(this, BlankEventArgs);
            }
        }

        public event EventHandler Loaded;

        protected virtual void OnLoaded()
        {
            if (Loaded != null && IsInitialized)
            {
                Loaded(this, BlankEventArgs);
            }
        }

        #endregion

        #endregion

        #region DB objects

        /// <summary>
        /// Filled by the children's MarkDeleted and used up by the update branch of Save. DoReload
        /// clears it, and any non-empty content makes IsChanged true.
        /// </summary>
        protected readonly List<DbObject> DeletedItems = new List<DbObject>();
        /// <summary>
        /// Each DbObjectCollection adds itself here in its constructor. IsChanged, Save, Reload and
        /// Delete walk this list.
        /// </summary>
        protected internal readonly List<IDbObjectCollection> OwnedItems = new List<IDbObjectCollection>();

        #endregion

        #region Abstract

        /// <summary>
        /// Must return the rows for this object. Reload takes only the first row, while Save's
        /// AutoReload loads every row.
        /// </summary>
        protected abstract DataTable DoSelect(DbSession session);
        protected abstract void DoInsert(DbSession session);
        protected abstract void DoUpdate(DbSession session);
        protected abstract void DoDelete(DbSession session);

        #endregion
    }
}
