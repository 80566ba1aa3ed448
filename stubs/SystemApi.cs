// Stand-in for the system configuration API (NationalInstruments.SystemApi): property bags of
// tagged values, and a hardware manager for this machine that keeps its items in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace NationalInstruments.SystemApi
{
    public readonly record struct AttributeTag(uint Value)
    {
        public static readonly AttributeTag DriverUserAlias0 = new AttributeTag(0x0100);

        /// <summary>
        /// The first of the expert-indexed driver names; expert n is stored at this tag plus n.
        /// </summary>
        public static readonly AttributeTag DriverProgName0 = new AttributeTag(0x0200);
    }

    /// <summary>
    /// A property value; two properties are equal when their values are.
    /// </summary>
    public sealed record SysProperty(object Value)
    {
        public static explicit operator SysProperty(string value)
        {
            return new SysProperty(value);
        }
    }

    public interface IReadOnlyPropertyBag
    {
        /// <summary>
        /// Null when the bag holds no property of the tag.
        /// </summary>
        SysProperty this[AttributeTag attributeTag] { get; }

        IEnumerable<AttributeTag> AttributeTags { get; }

        bool ContainsProperty(AttributeTag attributeTag);

        /// <summary>
        /// Throws KeyNotFoundException when the bag holds no property of the tag.
        /// </summary>
        SysProperty GetProperty(AttributeTag attributeTag);
    }

    public sealed class PropertyBag : IReadOnlyPropertyBag
    {
        private readonly Dictionary<AttributeTag, SysProperty> _properties = new Dictionary<AttributeTag, SysProperty>();

        public SysProperty this[AttributeTag attributeTag] => _properties.TryGetValue(attributeTag, out SysProperty property) ? property : null;

        public IEnumerable<AttributeTag> AttributeTags => _properties.Keys.ToList();

        public bool ContainsProperty(AttributeTag attributeTag)
        {
            return _properties.ContainsKey(attributeTag);
        }

        public SysProperty GetProperty(AttributeTag attributeTag)
        {
            return _properties[attributeTag];
        }

        /// <summary>
        /// The in-memory store saves every property of a bag, so the modified mark is not kept.
        /// </summary>
        public void SetProperty(AttributeTag attributeTag, SysProperty property, bool isModified)
        {
            _properties[attributeTag] = property;
        }
    }
}

namespace NationalInstruments.SystemApi.Hardware
{
    /// <summary>
    /// The hardware items of this machine, kept in memory. Whoever plays the system (tests, the
    /// example) adds the items with <see cref="AddItem"/>.
    /// </summary>
    public sealed class HardwareManager
    {
        public const int UnknownItemErrorCode = -2147418113;

        private readonly object _itemsLock = new object();
        private readonly Dictionary<Guid, PropertyBag> _items = new Dictionary<Guid, PropertyBag>();

        public static HardwareManager LocalInstance { get; } = new HardwareManager();

        public Guid AddItem(PropertyBag properties)
        {
            Guid itemId = Guid.NewGuid();
            lock (_itemsLock)
            {
                _items.Add(itemId, properties);
            }

            return itemId;
        }

        public IEnumerable<IReadOnlyPropertyBag> GetAllItems(Func<IReadOnlyPropertyBag, bool> predicate)
        {
            lock (_itemsLock)
            {
                return _items.Values.Where(predicate).ToList();
            }
        }

        public Guid GetItemId(IReadOnlyPropertyBag item)
        {
            lock (_itemsLock)
            {
                return _items.FirstOrDefault(pair => ReferenceEquals(pair.Value, item)).Key;
            }
        }

        /// <summary>
        /// Stores the given properties on the item and returns 0, or UnknownItemErrorCode for an
        /// unknown item.
        /// </summary>
        public int SaveItem(Guid itemId, PropertyBag properties, string expertName, string userName, out Guid savedItemId, out string errorMessage)
        {
            lock (_itemsLock)
            {
                savedItemId = itemId;
                errorMessage = null;
                if (!_items.TryGetValue(itemId, out PropertyBag item))
                {
                    errorMessage = $"No item has the id {itemId}.";
                    return UnknownItemErrorCode;
                }

                foreach (AttributeTag attributeTag in properties.AttributeTags)
                {
                    item.SetProperty(attributeTag, properties[attributeTag], true);
                }

                return 0;
            }
        }

        /// <summary>
        /// The items live in memory and are saved in place, so what an item holds is already
        /// current.
        /// </summary>
        public Task RefreshSingleItemAsync(Guid itemId, params AttributeTag[] attributeTags)
        {
            return Task.CompletedTask;
        }
    }
}

namespace NationalInstruments.SystemApi.SystemManagement
{
    public static class PropertyBagExtensions
    {
        /// <summary>
        /// The string values stored at the first tag and the tags after it, one for each expert,
        /// up to the first tag the bag does not hold.
        /// </summary>
        public static IEnumerable<string> GetExpertIndexedStringValues(this IReadOnlyPropertyBag propertyBag, AttributeTag firstTag)
        {
            for (uint expertIndex = 0; propertyBag.ContainsProperty(new AttributeTag(firstTag.Value + expertIndex)); expertIndex++)
            {
                yield return (string)propertyBag[new AttributeTag(firstTag.Value + expertIndex)].Value;
            }
        }
    }
}
