using System;
using System.Collections;
using System.Collections.Generic;

namespace Obradex.Common.Items
{
    /// <summary>
    /// Children keep insertion order, which is the order they are serialized and read back in.
    /// </summary>
    public class ItemVector : Item, IList<Item>, IValueAssignable<List<Item>>
    {
        /// <summary>
        /// Internal list that represents the container of the ItemVector class itself and will hold all the instances of another contained
        /// inside this vector
        /// </summary>
        private List<Item> m_items;

        /// <summary>
        /// Actual vector of items that are represented and hold within this instance
        /// </summary>
        public List<Item> Value
        {
            get => m_items;

            // Replacing the list does not set Parent on its items, and a null list is not
            // rejected.
            set => m_items = value;
        }

        /// <summary>
        /// Initializes a new instance of the ItemVector class with a given name.
        /// </summary>
        /// <param name="name">Specifies the name of the input item</param>
        public ItemVector(string name) : this(name, null)
        {

        }

        /// <summary>
        /// Initializes a new instance of the ItemVector class with a given name and a list of values.
        /// </summary>
        /// <param name="name">Specifies the name of the input item.</param>
        /// <param name="initialItems">List of initial items to add to the vector input item.</param>
        public ItemVector(string name, List<Item> initialItems) : base(name, ITEM_VALUE_TYPE.Vector)
        {
            // The initial items are added one by one, so each gets this vector as its parent. The
            // caller's list itself is not kept.
            m_items = new List<Item>();
            if (initialItems != null)
            {
                initialItems.ForEach((x) =>
                {
                    Add(x);
                });
            }
        }

        public int IndexOf(Item item)
        {
            return m_items.IndexOf(item);
        }

        public void Insert(int index, Item item)
        {
            // Setting the parent again moves the reference, so an item added to two vectors points
            // to the last one.
            item.Parent = this;
            m_items.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            // Removing or clearing does not reset the removed items' Parent.
            m_items.RemoveAt(index);
        }

        public void Add(Item item)
        {
            item.Parent = this;
            m_items.Add(item);

        }

        public void Clear()
        {
            m_items.Clear();
        }

        public bool Contains(Item item)
        {
            return m_items.Contains(item);
        }

        public void CopyTo(Item[] array, int arrayIndex)
        {
            m_items.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Number of items within the vector
        /// </summary>
        public int Count
        {
            get => m_items.Count;
        }

        /// <summary>
        /// Indicates whether the vector item instance is read only
        /// </summary>
        public bool IsReadOnly
        {
            get => false;
        }

        /// <summary>
        /// Removes a given item from the vector
        /// </summary>
        /// <param name="item">Item which to remove</param>
        /// <returns>Whether or not the given item was removed</returns>
        public bool Remove(Item item)
        {
            // Removes only when some element shares the name, and then removes the given instance
            // by reference. A same-named different instance returns false and leaves the list
            // unchanged.
            foreach (Item _item in m_items)
            {
                if (_item.Name.Equals(item.Name))
                {
                    return m_items.Remove(item);
                }
            }
            return false;
        }

        public IEnumerator<Item> GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        public Item this[int index]
        {
            get
            {
                // An index at or past Count yields null, while a negative index still throws from
                // the list.
                if (index >= m_items.Count)
                {
                    return null;
                }
                else
                {
                    return m_items[index];
                }
            }

            set
            {
                // Assigning null is ignored and leaves the slot unchanged.
                if (value != null)
                {
                    value.Parent = this;
                    m_items[index] = value;
                }
            }
        }

        public Item this[string name]
        {
            get
            {
                Item itemToReturn = null;

                foreach (Item item in m_items)
                {
                    // Returns the first direct child with that name, or null. Nested vectors are
                    // not searched, and a child with a null name throws.
                    if (item.Name.Equals(name))
                    {
                        itemToReturn = item;
                        break;
                    }
                }

                return itemToReturn;
            }
        }

        public override byte[] ToByteStream()
        {
            // The header is followed by a 4-byte child count, then each child's unframed stream in
            // order.
            byte[] baseBytes = base.ToByteStream();
            byte[] sizeBytes = BitConverter.GetBytes(Count);

            byte[] byteStream = new byte[baseBytes.Length + sizeBytes.Length];
            int offset = 0;
            Buffer.BlockCopy(baseBytes, 0, byteStream, offset, baseBytes.Length);
            offset += baseBytes.Length;
            Buffer.BlockCopy(sizeBytes, 0, byteStream, offset, sizeBytes.Length);
            offset += sizeBytes.Length;

            // The buffer grows once per child, and offset always marks the end of the data written
            // so far.
            foreach (Item item in m_items)
            {
                byte[] itemBytes = item.ToByteStream();
                byte[] oldByteStream = byteStream;
                byteStream = null;
                Array.Resize(ref byteStream, oldByteStream.Length + itemBytes.Length);
                Buffer.BlockCopy(oldByteStream, 0, byteStream, 0, oldByteStream.Length);
                // The previous buffer is zeroed once copied, so stale copies of the data do not
                // remain.
                Array.Clear(oldByteStream, 0, oldByteStream.Length);
                oldByteStream = null;
                Buffer.BlockCopy(itemBytes, 0, byteStream, offset, itemBytes.Length);
                offset += itemBytes.Length;
                Array.Clear(itemBytes, 0, itemBytes.Length);
                itemBytes = null;
            }

            return byteStream;
        }

        /// <summary>
        /// The actual dispose method as of the IDisposable pattern
        /// </summary>
        /// <param name="disposing">Whether or not to dispose of unmaneged and managed resources</param>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Children are only dropped from the list, not disposed.
                    m_items.Clear();
                }
            }

            base.Dispose(disposing);
        }

        public Item FindRecursively(string name)
        {
            Item itemToReturn = null;

            foreach (Item item in m_items)
            {
                // Depth-first search. An element is checked before its own children, and the first
                // match in list order wins.
                if (item.Name.Equals(name))
                {
                    itemToReturn = item;
                    break;
                }

                // A miss inside a nested vector leaves itemToReturn null, so the search continues
                // with later siblings.
                if (item is ItemVector)
                {
                    itemToReturn = ((ItemVector)item).FindRecursively(name);
                }

                if (itemToReturn != null)
                {
                    break;
                }
            }

            return itemToReturn;
        }

        public List<Item> GetAllRecursively()
        {
            List<Item> items = new List<Item>();

            foreach (Item item in m_items)
            {
                // Pre-order: each vector is listed before its descendants.
                items.Add(item);
                if (item is ItemVector)
                {
                    items.AddRange(((ItemVector)item).GetAllRecursively());
                }
            }

            return items;
        }

        public List<T> GetAllRecursively<T>() where T : Item
        {
            List<T> items = new List<T>();

            foreach (Item item in m_items)
            {
                // A vector that matches T is added and also descended into.
                if (item is T)
                {
                    items.Add((T)item);
                }

                if (item is ItemVector)
                {
                    items.AddRange(((ItemVector)item).GetAllRecursively<T>());
                }
            }

            return items;
        }
    }
}
