// Stand-in for the outside library OcCommon.Inventories: notifying single items and inventories, the
// change arguments that are applied to them, and the Id value type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Text.Json.Serialization;
using GeneratedCommon.Repository;

namespace OcCommon.Inventories
{
    public enum InventoryItemChangedType { Add, Update, Remove, Reset }

    public interface IInventoryItemChangedArg
    {
        InventoryItemChangedType Type { get; }
    }

    public interface IInventoryItemChangedArg<T> : IInventoryItemChangedArg
    {
        T Item { get; }
        /// <summary>The new contents for Reset.</summary>
        IReadOnlyList<T> Items { get; }
    }

    public static class InventoryItemChangedArg
    {
        class Arg<T> : IInventoryItemChangedArg<T>
        {
            public InventoryItemChangedType Type { get; set; }
            public T Item { get; set; }
            public IReadOnlyList<T> Items { get; set; }
        }

        public static IInventoryItemChangedArg<T> Add<T>(T item) => new Arg<T> { Type = InventoryItemChangedType.Add, Item = item };
        public static IInventoryItemChangedArg<T> Update<T>(T item) => new Arg<T> { Type = InventoryItemChangedType.Update, Item = item };
        public static IInventoryItemChangedArg<T> Remove<T>(T item) => new Arg<T> { Type = InventoryItemChangedType.Remove, Item = item };

        /// <summary>The sequence is read once, here; null means empty.</summary>
        public static IInventoryItemChangedArg<T> Reset<T>(IEnumerable<T> items) =>
            new Arg<T> { Type = InventoryItemChangedType.Reset, Items = items?.ToArray() ?? new T[0] };
    }

    public struct SyncDifferenceItem
    {
        public SyncDifferenceItem(string propertyName, IInventoryItemChangedArg arg)
        {
            PropertyName = propertyName;
            Arg = arg;
        }

        public string PropertyName { get; }
        public IInventoryItemChangedArg Arg { get; }
    }

    public struct Id : IEquatable<Id>
    {
        [JsonConstructor]
        public Id(int value)
        {
            Value = value;
        }

        public int Value { get; }

        public bool Equals(Id other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Id other && Equals(other);
        public override int GetHashCode() => Value;
        public static bool operator ==(Id a, Id b) => a.Equals(b);
        public static bool operator !=(Id a, Id b) => !a.Equals(b);
    }

    public static class IdentityExtensions
    {
        public static Identity ToIdentity(this int value) => new Identity(value);
    }

    public interface INotifyItemChangedItem<T>
    {
        T Item { get; }
    }

    public interface INotifyItemChangedInventory<T>
    {
        IEnumerable<T> Items { get; }
        /// <summary>default(T) when absent.</summary>
        T GetItem(Identity identity);
        /// <summary>default(T) when absent.</summary>
        T GetItemByAliased(int value);
        IObservable<IInventoryItemChangedArg<T>> Changed { get; }
    }

    /// <summary>Untyped access for a repository that applies changes and snapshots by property name.</summary>
    public interface INotifyItemChanged
    {
        void Apply(IInventoryItemChangedArg arg);
        /// <summary>The item, or the inventory's elements as an array; setting it replaces them.</summary>
        object Value { get; set; }
    }

    public class NotifyItemChangedItem<T> : INotifyItemChangedItem<T>, INotifyItemChanged
    {
        public T Item { get; private set; }

        /// <summary>Remove sets the item back to its default; any other change sets it.</summary>
        public void Apply(IInventoryItemChangedArg arg)
        {
            var typed = (IInventoryItemChangedArg<T>)arg;
            Item = typed.Type == InventoryItemChangedType.Remove ? default : typed.Item;
        }

        public object Value
        {
            get => Item;
            set => Item = value == null ? default : (T)value;
        }
    }

    public class NotifyItemChangedInventory<T> : INotifyItemChangedInventory<T>, INotifyItemChanged
    {
        readonly Func<T, object> _key;
        readonly List<T> _items = new List<T>();
        readonly Subject<IInventoryItemChangedArg<T>> _changed = new Subject<IInventoryItemChangedArg<T>>();

        /// <param name="key">The identity of an element: one element is kept per key.</param>
        public NotifyItemChangedInventory(Func<T, object> key)
        {
            _key = key;
        }

        public IEnumerable<T> Items => _items;
        public IObservable<IInventoryItemChangedArg<T>> Changed => _changed;

        public T GetItem(Identity identity) => GetItemByAliased(identity.Value);

        public T GetItemByAliased(int value)
        {
            var index = IndexOf(value);
            return index < 0 ? default : _items[index];
        }

        int IndexOf(object key) => _items.FindIndex(x => Equals(_key(x), key));

        void Put(T item)
        {
            var index = IndexOf(_key(item));
            if (index < 0) _items.Add(item);
            else _items[index] = item;
        }

        public void Apply(IInventoryItemChangedArg arg)
        {
            var typed = (IInventoryItemChangedArg<T>)arg;
            switch (typed.Type)
            {
                case InventoryItemChangedType.Add:
                case InventoryItemChangedType.Update:
                    Put(typed.Item);
                    break;
                case InventoryItemChangedType.Remove:
                    var index = IndexOf(_key(typed.Item));
                    if (index >= 0) _items.RemoveAt(index);
                    break;
                case InventoryItemChangedType.Reset:
                    _items.Clear();
                    foreach (var item in typed.Items) Put(item);
                    break;
            }
            _changed.OnNext(typed);
        }

        public object Value
        {
            get => _items.ToArray();
            set => Apply(InventoryItemChangedArg.Reset((IEnumerable<T>)value));
        }
    }
}
