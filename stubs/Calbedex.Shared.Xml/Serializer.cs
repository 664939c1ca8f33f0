// Replacement for the maker's Calbedex.Shared.Xml serializer, which no registry serves: only the members
// that NordeBex.ClientLib calls, writing and reading the format described in shared/design.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace Calbedex.Shared.Xml {
	/// <summary>
	/// Simple values are attributes, byte[] goes through WriteBytes, lists and other classes are child
	/// elements named after the member.
	/// </summary>
	public class Serializer {
		public static object GetDBNull() {
			return DBNull.Value;
		}

		public void SerializeProperty(Type type, string name, object value, XElement node) {
			if (value == null)
				return;
			if (type == typeof(byte[]))
				WriteBytes(node, name, (byte[])value);
			else if (IsSimple(type))
				node.SetAttributeValue(name, Format(value));
			else
				node.Add(WriteElement(type, name, value));
		}

		protected virtual void WriteBytes(XElement node, string attributeName, byte[] bytes) {
			node.SetAttributeValue(attributeName, Convert.ToBase64String(bytes));
		}

		public T Deserialize<T>(XElement node) {
			return (T)ReadElement(typeof(T), node);
		}

		/// <summary>
		/// Reads the member name of node. An absent member gives defaultValue back, or throws when that is
		/// GetDBNull(), naming elementName and the member.
		/// </summary>
		public object GetValue(Type type, string name, object defaultValue, XElement node, string elementName) {
			var attribute = node.Attribute(name);
			if (attribute != null)
				return Parse(type, attribute.Value);
			var child = node.Element(name);
			if (child != null)
				return ReadElement(type, child);
			if (defaultValue is DBNull)
				throw new FormatException(elementName + " lacks the required member " + name);
			return defaultValue;
		}

		XElement WriteElement(Type type, string name, object value) {
			var element = new XElement(name);
			var itemType = ItemType(type);
			if (itemType == null) {
				foreach (var property in type.GetProperties())
					if (property.GetIndexParameters().Length == 0)
						SerializeProperty(property.PropertyType, property.Name, property.GetValue(value), element);
			} else foreach (var item in (IEnumerable)value) {
				if (IsSimple(itemType))
					element.Add(new XElement("Item", Format(item)));
				else
					element.Add(WriteElement(itemType, "Item", item));
			}
			return element;
		}

		object ReadElement(Type type, XElement element) {
			var itemType = ItemType(type);
			var result = Activator.CreateInstance(type);
			if (itemType == null) {
				foreach (var property in type.GetProperties())
					if (property.CanWrite && property.GetIndexParameters().Length == 0)
						property.SetValue(result, GetValue(property.PropertyType, property.Name, property.GetValue(result), element, element.Name.LocalName));
			} else foreach (var item in element.Elements())
				((IList)result).Add(IsSimple(itemType) ? Parse(itemType, item.Value) : ReadElement(itemType, item));
			return result;
		}

		static Type ItemType(Type type) {
			return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
		}

		static bool IsSimple(Type type) {
			return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime);
		}

		static string Format(object value) {
			if (value is DateTime)
				return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
			var formattable = value as IFormattable;
			return formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
		}

		static object Parse(Type type, string text) {
			if (type == typeof(string))
				return text;
			if (type.IsEnum)
				return Enum.Parse(type, text);
			if (type == typeof(DateTime))
				return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
			if (type == typeof(byte[]))
				return Convert.FromBase64String(text);
			return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// The serializer that BaseClient creates; it writes the same format as Serializer.
	/// </summary>
	public class FlexCompatibleSerializer : Serializer {
	}
}
