/*
 * A bindable list of DbObject items that adds itself to its parent's OwnedItems, so the parent's
 * IsChanged, Save, Reload and Delete reach its items. When the collection owns its items (the
 * default), inserting an item sets the item's ParentList to the collection and removing it sets it
 * back to null. MarkDeleted and IsMarkedForDeletion depend on that. The class also sorts in place
 * by a property descriptor, searches linearly, and generates unique numbered names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;

namespace TelnoTia.Db
{
    public class DbObjectCollection<TItem> : BindingList<TItem>, IDbObjectCollection, IRaiseItemChangedEvents
    where TItem : DbObject
    {
        private readonly bool _itemsOwned;

        /// <summary>
        /// The parent registers the collection even when ownItems is false; only the ParentList
        /// wiring depends on the flag. A null parent means no registration.
        /// </summary>
        public DbObjectCollection(
            DbObject parent,
            bool ownItems)
        {
            _itemsOwned = ownItems;

            Parent = parent;
            if (parent != null)
            {
                parent.OwnedItems.Add(this);
            }
        }

        public DbObjectCollection(DbObject parent)
            : this(parent, true)
        {
        }

        public DbObject Parent { get; private set; }

        /// <summary>
        /// Called by the parent's Reload for each owned collection. The base version does nothing.
        /// </summary>
        public virtual void Refresh(
            DbSession session)
        {
        }

        #region // Listchanging events

        /// <summary>
        /// ParentList is set after the base insert has already raised ListChanged.
        /// </summary>
        protected override void InsertItem(int index, TItem item)
        {
            base.InsertItem(index, item);
            if (ItemsOwned)
            {
                item.ParentList = this;
            }
        }

        /// <summary>
        /// Cleared before the base removal, while the index still points at the item.
        /// </summary>
        protected override void RemoveItem(int index)
        {
            if (ItemsOwned) this[index].ParentList = null;

            base.RemoveItem(index);
        }

        /// <summary>
        /// Every item is detached before the base clears the list and raises its reset.
        /// </summary>
        protected override void ClearItems()
        {
            if (ItemsOwned)
            {
                foreach (TItem item in this)
                {
                    item.ParentList = null;
                }
            }
            base.ClearItems();
        }

        #endregion

        #region // Методы

        public bool ItemsOwned { get { return _itemsOwned; } }

        /// <summary>
        /// True as soon as one item is changed or unsaved; an empty collection gives false.
        /// </summary>
        public bool HasChanges
        {
            get
            {
                foreach (TItem item in this)
                {
                    if (item.IsChanged || item.IsNew)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /* Формирует уникальное имя в коллекции для заполнения значения поля.
        * fieldName - поле, в котором формируется уникальное значение 
        * core - первые буквы вида Оценка1, где Оценка - это шаблон
        */
        public string GenerateName(string fieldName, string core)
        {
            // Tries core+1, core+2 and so on up to core+9999, comparing each candidate
            // case-insensitively with every item's field as text. Example: with core "Item" and
            // existing values "item1" and "Item2", it returns "Item3". If all 9999 are taken, it
            // returns core unchanged.
            for (int i = 1; i < 10000; i++)
            {
                string name = core + i;
                bool existName = false;
                foreach (TItem item in Items)
                {
                    string itemName = DbUtility.DbToString(item[fieldName]);
                    if (name.Equals(itemName, StringComparison.OrdinalIgnoreCase))
                    {
                        existName = true;
                        break;
                    }
                }
                if (!existName)
                    return name;
            }
            return core;
        }

        #endregion

        #region Sort & Find

        protected override bool SupportsSearchingCore
        {
            get { return true; }
        }

        protected override bool SupportsSortingCore
        {
            get { return true; }
        }

        /// <summary>
        /// Set by ApplySortInternal and reset by RemoveSortCore. It backs IsSortedCore.
        /// </summary>
        bool _sorted;
        protected override bool IsSortedCore
        {
            get { return _sorted; }
        }

        ListSortDirection _sortDirection;
        protected override ListSortDirection SortDirectionCore
        {
            get { return _sortDirection; }
        }

        PropertyDescriptor _sortProperty;
        protected override PropertyDescriptor SortPropertyCore
        {
            get { return _sortProperty; }
        }

        /// <summary>
        /// Stores the sort settings, then sorts the items in place with a comparer that reads the
        /// property through its descriptor.
        /// </summary>
        protected override void ApplySortCore(
            PropertyDescriptor property,
            ListSortDirection direction)
        {
            _sortDirection = direction;
            _sortProperty = property;
            var comparer = new SortComparer<TItem>(property, direction);
            ApplySortInternal(comparer);
        }


        /// <summary>
        /// Resets only the sort state. The items keep their current order and no ListChanged is
        /// raised.
        /// </summary>
        protected override void RemoveSortCore()
        {
            _sorted = false;
            _sortDirection = ListSortDirection.Ascending;
            _sortProperty = null;
        }

        /// <summary>
        /// Sorts the underlying list directly, then raises one Reset so bound views redraw. If
        /// Items is not a List&lt;TItem&gt;, nothing is sorted and _sorted stays as it was.
        /// </summary>
        void ApplySortInternal(IComparer<TItem> comparer)
        {
            List<TItem> itemsList = Items as List<TItem>;
            if (itemsList == null) return;
            itemsList.Sort(comparer);
            _sorted = true;
            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        /// <summary>
        /// Returns the index of the first item whose property value equals key by object.Equals, or
        /// -1 if none does.
        /// </summary>
        protected override int FindCore(
            PropertyDescriptor property,
            object key)
        {
            for (int i = 0; i < Count; i++)
            {
                if (Equals(property.GetValue(Items[i]), key))
                {
                    return i;
                }
            }
            return -1;
        }

        class SortComparer<T> : IComparer<T>
        {
            readonly PropertyDescriptor _property;
            readonly ListSortDirection _direction;

            public SortComparer(
                PropertyDescriptor property,
                ListSortDirection direction)
            {
                _property = property;
                _direction = direction;
            }

            int IComparer<T>.Compare(T x, T y)
            {
                object xValue = _property.GetValue(x);
                object yValue = _property.GetValue(y);
                // Perform comparison and return result.
                return CompareValues(xValue, yValue, _direction);
            }



            /// <summary>
            /// Nulls sort first. Otherwise the first IComparable value decides, and failing that
            /// the ToString texts are compared. Descending flips the sign. Example: 3 against 7
            /// gives -1 ascending and 1 descending, and null against 5 gives -1 ascending.
            /// </summary>
            static int CompareValues(
                object value1,
                object value2,
                ListSortDirection direction)
            {
                int result = 0;
                // Null values go first.
                if (value1 == null || value2 == null)
                {
                    if (value1 != null) result = 1;
                    else if (value2 != null) result = -1;
                }
                // If the first value implements IComparable, use it.
                else if (value1 is IComparable)
                {
                    result = ((IComparable)value1).CompareTo(value2);
                }
                // Otherwise, use IComparable of the second value.
                else if (value2 is IComparable)
                {
                    // Negated because the operands are swapped.
                    result = ((IComparable)value2).CompareTo(value1) * -1;
                }
                // Otherwise, compare string representations.
                else if (!value1.Equals(value2))
                {
                    result = value1.ToString().CompareTo(value2.ToString());
                }
                // If descending, reverse values.
                return direction == ListSortDirection.Ascending ? result : result * -1;

            }

        }

        #endregion

        #region Binding

        /// <summary>
        /// Tells binding consumers that item property changes come through as ListChanged
        /// notifications.
        /// </summary>
        bool IRaiseItemChangedEvents.RaisesItemChangedEvents
        {
            get { return true; }
        }

        #endregion
    }
}
