using System.Collections.Generic;

namespace TALMEBEX.Infrastructure.Interface.BusinessEntities
{
    /// <summary>A list of business objects with lookups by property name.</summary>
    public class ClientList<T> : List<T>
    {
        public ClientList() { }

        public ClientList(IEnumerable<T> items) : base(items) { }

        /// <summary>The first item whose property of that name equals the value, or default.</summary>
        public T FindFirstInTheList(string propertyName, object value)
        {
            return Find(item => Matches(item, propertyName, value));
        }

        /// <summary>Adds to results every item whose property of that name equals the value.</summary>
        public void FindIntheList(string propertyName, object value, ClientList<T> results)
        {
            results.AddRange(FindAll(item => Matches(item, propertyName, value)));
        }

        private static bool Matches(T item, string propertyName, object value)
        {
            var property = item?.GetType().GetProperty(propertyName);
            return property != null && Equals(property.GetValue(item), value);
        }
    }

    /// <summary>Base of the business entities: isNew marks a record not yet saved (a loaded one is set false).</summary>
    public class cWICBusinessObject
    {
        public bool isNew { get; set; } = true;
    }

    public class cUserApplicationSettings
    {
        public bool IsDisconnectedLogin { get; set; }
        public bool ConnecetdNDT { get; set; }
    }
}
