/*
 * Turns a benefit family into an XElement tree and back by reflection, so the service can keep
 * each family in its own file. Write and Read share three cases, tested in the same order: simple
 * values become element text, lists become one child per item, and other objects become one child
 * per property that Properties keeps. Write also collects each cWICBusinessObject it meets, so the
 * caller can clear isNew once every file is written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Xml.Serialization;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;

namespace TALMEBEX.ClinicServicesDataModule
{
    /// <summary>
    /// Writes and reads a benefit family as plain XML: an element per property that has a public
    /// setter and no [XmlIgnore], named after the property; a list holds an element per item,
    /// named after the item's class. Null values and empty lists are left out; dates are ISO 8601.
    /// (XmlSerializer cannot hold DateTimeOffset values, which the entities use throughout.)
    /// </summary>
    internal static class FamilyXml
    {
        /// <summary>Writes value as an element; every record met is added to records.</summary>
        public static XElement Write(string name, object value, List<cWICBusinessObject> records)
        {
            // value must not be null, because its runtime type picks the branch; only property
            // values are checked for null, not list items.
            XElement element = new XElement(name);
            if (IsSimple(value.GetType()))
            {
                element.Value = Format(value);
            }
            else if (value is IList list)
            {
                foreach (object item in list)
                {
                    // Items are named by their runtime class; Read ignores this name and reads
                    // each child as the list's declared item type.
                    element.Add(Write(item.GetType().Name, item, records));
                }
            }
            else
            {
                if (value is cWICBusinessObject record)
                {
                    records.Add(record);
                }
                foreach (PropertyInfo property in Properties(value.GetType()))
                {
                    object propertyValue = property.GetValue(value);
                    // Because null and empty values are skipped, a later read leaves those
                    // properties at their defaults or at the empty lists their initializers
                    // create.
                    if (propertyValue != null && !(propertyValue is IList items && items.Count == 0))
                    {
                        element.Add(Write(property.Name, propertyValue, records));
                    }
                }
            }
            return element;
        }

        /// <summary>Reads an element written by Write; records read from the file are saved ones (isNew false).</summary>
        public static object Read(XElement element, Type type)
        {
            // A Nullable type is unwrapped so that, for example, a DateTime? property is parsed as
            // a DateTime; other types need a public parameterless constructor.
            Type valueType = Nullable.GetUnderlyingType(type) ?? type;
            if (IsSimple(valueType))
            {
                return Parse(element.Value, valueType);
            }
            object value = Activator.CreateInstance(type);
            if (value is IList list)
            {
                foreach (XElement child in element.Elements())
                {
                    // The list type must be generic, with its item type as the first type
                    // argument, as ClientList<T> is.
                    list.Add(Read(child, type.GetGenericArguments()[0]));
                }
            }
            else
            {
                foreach (XElement child in element.Elements())
                {
                    // Names match case-sensitively, and an element with no matching stored
                    // property fails the whole read instead of being dropped.
                    PropertyInfo property = Properties(type).FirstOrDefault(p => p.Name == child.Name.LocalName);
                    if (property == null)
                    {
                        throw new FormatException("<" + child.Name.LocalName + "> is not a stored member of " + type.Name + ".");
                    }
                    property.SetValue(value, Read(child, property.PropertyType));
                }
                if (value is cWICBusinessObject record)
                {
                    record.isNew = false;
                }
            }
            return value;
        }

        private static IEnumerable<PropertyInfo> Properties(Type type)
        {
            // GetSetMethod returns only public setters, so get-only properties such as
            // CurrentActiveCard are never stored; members declared by cWICBusinessObject itself
            // are skipped.
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetSetMethod() != null
                && p.GetIndexParameters().Length == 0
                && p.DeclaringType != typeof(cWICBusinessObject)
                && !p.IsDefined(typeof(XmlIgnoreAttribute), true));
        }

        private static bool IsSimple(Type type)
        {
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(Guid)
                || type == typeof(DateTime) || type == typeof(DateTimeOffset);
        }

        private static string Format(object value)
        {
            // The o format keeps the DateTime Kind and the DateTimeOffset offset, which Parse
            // restores through RoundtripKind and DateTimeOffset.Parse.
            if (value is DateTime date)
            {
                return date.ToString("o", CultureInfo.InvariantCulture);
            }
            if (value is DateTimeOffset offsetDate)
            {
                return offsetDate.ToString("o", CultureInfo.InvariantCulture);
            }
            // Convert.ToString would give True or False; Parse accepts either case.
            if (value is bool flag)
            {
                return flag ? "true" : "false";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object Parse(string text, Type type)
        {
            if (type == typeof(Guid))
            {
                return Guid.Parse(text);
            }
            if (type == typeof(DateTime))
            {
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            if (type == typeof(DateTimeOffset))
            {
                return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
            }
            if (type.IsEnum)
            {
                // Enums are written by name, so a file holding a member name that no longer exists
                // fails to load.
                return Enum.Parse(type, text);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
