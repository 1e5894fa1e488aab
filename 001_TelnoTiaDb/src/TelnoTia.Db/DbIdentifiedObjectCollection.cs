/*
 * Keeps a list of DbIdentifiedObject items and a dictionary from Id to item, so items can be
 * looked up by key as well as by position. The InsertItem, RemoveItem and ClearItems overrides
 * keep the dictionary in step with the list. Items that are still new are indexed only when their
 * Inserted event fires. Derived types supply CreateItem and resync the list from a DataTable
 * through DoRefresh or DoRefresh1, passing the name of the key column. Both methods reload
 * matching items in place and refresh those items' owned collections. They suppress list-change
 * events until one ResetBindings call at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace TelnoTia.Db
{
    [AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = true)]
    internal sealed class DisposableCollectionAttribute : Attribute
    {
        public DisposableCollectionAttribute()
        {
        }
    }

    public abstract class DbIdentifiedObjectCollection<TKey, TItem> : DbObjectCollection<TItem>
        where TItem : DbIdentifiedObject<TKey> 
    {
        /// <summary>
        /// Holds every item in the list that is not new, plus any new item once its Inserted
        /// handler has indexed it.
        /// </summary>
        private readonly Dictionary<TKey, TItem> _dictionary = new Dictionary<TKey, TItem>();
        private readonly DbIdentifiedObjectItemCollection _items;

        /// <summary>
        /// Gives read-only access by key as Items[key]; a missing key throws KeyNotFoundException
        /// from the dictionary indexer.
        /// </summary>
        public class DbIdentifiedObjectItemCollection
        {
            protected DbIdentifiedObjectCollection<TKey, TItem> Owner { get; private set; }

            internal DbIdentifiedObjectItemCollection(DbIdentifiedObjectCollection<TKey, TItem> owner)
            {
                Owner = owner;
            }

            public TItem this[TKey key]
            {
                get { return Owner._dictionary[key]; }
            }
        }

        protected DbIdentifiedObjectCollection(DbObject parent, bool ownItems)
            : base(parent, ownItems)
        {
            _items = new DbIdentifiedObjectItemCollection(this);
        }

        protected abstract TItem CreateItem(DbSession session, DataRow row);

        /// <summary>
        /// Does nothing at this level, so a collection reloads data only if its type overrides this
        /// method.
        /// </summary>
        public override void Refresh(DbSession session)
        {
        }

        /// <summary>
        /// Rebuilds the list from the table. It first snapshots the current items by Id, then
        /// clears the list and adds one item per row, reusing the old object when its Id matches.
        /// Items absent from the table are dropped. Duplicate Ids among the current items make the
        /// snapshot throw ArgumentException.
        /// </summary>
        protected void DoRefresh1(DbSession session, DataTable dt, string keyName)
        {
            RaiseListChangedEvents = false;

            var existingItems = new Dictionary<TKey, TItem>();
            foreach (TItem item in this)
                existingItems.Add(item.Id, item);

            // Reused items pass through InsertItem again, which rebuilds the dictionary that
            // ClearItems just emptied.
            ClearItems();

            int keyIndex = dt.Columns.IndexOf(keyName);

            foreach (DataRow row in dt.Rows)
            {
                // This is an unboxing cast, so the column value must be exactly TKey. For example,
                // DBNull, or an int in a column read with a long key, throws InvalidCastException.
                var id = (TKey) row[keyIndex];
                TItem item;
                if (!existingItems.TryGetValue(id, out item))
                    item = CreateItem(session, row);
                else
                {
                    item.Load(row);

                    foreach (IDbObjectCollection objectCollection in item.OwnedItems)
                        objectCollection.Refresh(session);
                }

                Add(item);
            }
            RaiseListChangedEvents = true;
            ResetBindings();
        }

        /// <summary>
        /// Mark-and-sweep resync that keeps surviving items in their positions. For example, with a
        /// list of [A,B,C] and table rows B and D, B is reloaded, D is appended, and A and C are
        /// removed, leaving [B,D].
        /// </summary>
        protected void DoRefresh(DbSession session, DataTable dt, string keyName)
        {
            RaiseListChangedEvents = false;

            // Every current item starts as a candidate for removal; a matching row clears the
            // mark.
            foreach (var item in this)
                item._toDelete = true;

            int keyIndex = dt.Columns.IndexOf(keyName);

            foreach (DataRow row in dt.Rows)
            {
                var id = (TKey) row[keyIndex];
                TItem item;
                // The lookup goes through the dictionary, so new items that were never indexed
                // cannot match a row; they stay marked and are removed in the sweep below.
                if (!TryGetValue(id, out item))
                {
                    item = CreateItem(session, row);
                    Add(item);
                }
                else
                {
                    item._toDelete = false;
                    item.Load(row);

                    foreach (IDbObjectCollection objectCollection in item.OwnedItems)
                        objectCollection.Refresh(session);
                }
            }

            // The index advances only when nothing is removed, because RemoveItem shifts the next
            // item into slot i.
            for (int i = 0; i < Count; )
            {
                if (this[i]._toDelete)
                {
                    RemoveItem(i);
                }
                else
                    i++;
            }

            // Re-enabling events before ResetBindings lets bound consumers receive one reset
            // instead of a notice per added or removed item.
            RaiseListChangedEvents = true;
            ResetBindings();
        }

        public new TItem this[int index]
        {
            get { return base.Items[index]; }
        }

        /// <summary>
        /// Hides the inherited Items with keyed lookup; code in this class still reaches the
        /// underlying list through base.Items.
        /// </summary>
        public new DbIdentifiedObjectItemCollection Items
        {
            get { return _items; }
        }

        public bool ContainsKey(TKey key)
        {
            return _dictionary.ContainsKey(key);
        }

        public bool TryGetValue(TKey key, out TItem item)
        {
            return _dictionary.TryGetValue(key, out item);
        }

        protected override void InsertItem(int index, TItem item)
        {
            // An item with an Id is indexed at once. A new item is indexed only when Inserted
            // fires, and only if it is still in the collection; indexer assignment is used there,
            // so an existing entry under that Id is overwritten.
            if (!item.IsNew)
                _dictionary.Add(item.Id, item);
            else
                item.Inserted += (sender, e) => { if (Contains(item)) _dictionary[item.Id] = item; };
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            // New items were never added to the dictionary, so only items that are not new need
            // removing from it.
            if (!base.Items[index].IsNew)
                _dictionary.Remove(base.Items[index].Id);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            // The list is cleared first, then the dictionary, so both end up empty.
            base.ClearItems();
            _dictionary.Clear();
        }
    }
}
