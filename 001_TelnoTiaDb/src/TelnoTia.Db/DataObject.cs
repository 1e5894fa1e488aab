/*
 * Base class for objects whose field values live in a FieldValueCollection, reached by position or
 * by name through the two indexers. It supports IEditableObject transactions: BeginEdit keeps a
 * cloned snapshot of Values, CancelEdit puts a clone of that snapshot back, and EndEdit discards
 * it.
 */
using System;
using System.ComponentModel;
using TelnoTia.Db.Utility;

namespace TelnoTia.Db
{
    public abstract class DataObject : MarshalByRefObject, IEditableObject
    {
        /// <summary>
        /// Values is created before the virtual InitializeFields call so that an override can
        /// already use it. The override runs before any derived constructor body has executed.
        /// </summary>
        protected DataObject(object context)
        {
            Values = new FieldValueCollection(this);
            InitializeFields(context);
        }

        protected virtual void InitializeFields(object context)
        {
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public FieldValueCollection Values { get; private set; }

        [Browsable(false)]
        public bool IsEditMode { get; private set; }

        public object this[int index]
        {
            get { return Values[index].Value; }
            set { Values[index].Value = value; }
        }

        public object this[string fieldName]
        {
            get { return Values[fieldName].Value; }
            set { Values[fieldName].Value = value; }
        }

        internal virtual void OnFieldChanging(string name, object oldValue, object newValue)
        {
        }

        internal virtual void OnFieldChanged(string name, object oldValue, object newValue)
        {
        }

        private FieldValueCollection _backupFields;

        /// <summary>
        /// Calls made while already editing are ignored, so the snapshot keeps the state from the
        /// first BeginEdit.
        /// </summary>
        public void BeginEdit()
        {
            if (!IsEditMode)
            {
                _backupFields = (FieldValueCollection) Values.Clone();
                IsEditMode = true;
            }
        }

        public void CancelEdit()
        {
            if (IsEditMode)
            {
                // Values becomes a new collection cloned from the snapshot, so a reference taken
                // from Values before the cancel still points at the edited collection.
                Values = (FieldValueCollection) _backupFields.Clone();
                IsEditMode = false;
            }
        }

        public void EndEdit()
        {
            if (IsEditMode)
            {
                // Committing only drops the snapshot; the edits already made in Values stay.
                _backupFields = null;
                IsEditMode = false;
            }
        }
    }
}
