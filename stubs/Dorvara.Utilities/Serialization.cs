// Stand-in for the maker's Dorvara.Utilities.Serialization: only the members Dorvara.Gui calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Dorvara.Utilities.Serialization
{
	/// <summary>A dictionary that XmlSerializer writes as item elements with a key and a value.</summary>
	[Serializable]
	[XmlRoot("Dictionary")]
	public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
	{
		public SerializableDictionary() { }

		protected SerializableDictionary(SerializationInfo info, StreamingContext context) : base(info, context) { }

		public XmlSchema GetSchema() { return null; }

		public void ReadXml(XmlReader reader)
		{
			var keySerializer = new XmlSerializer(typeof(TKey));
			var valueSerializer = new XmlSerializer(typeof(TValue));
			bool empty = reader.IsEmptyElement;
			reader.Read();
			if (empty)
				return;
			while (reader.MoveToContent() == XmlNodeType.Element)
			{
				reader.ReadStartElement("item");
				reader.ReadStartElement("key");
				var key = (TKey)keySerializer.Deserialize(reader);
				reader.ReadEndElement();
				reader.ReadStartElement("value");
				var value = (TValue)valueSerializer.Deserialize(reader);
				reader.ReadEndElement();
				reader.ReadEndElement();
				Add(key, value);
			}
			reader.ReadEndElement();
		}

		public void WriteXml(XmlWriter writer)
		{
			var keySerializer = new XmlSerializer(typeof(TKey));
			var valueSerializer = new XmlSerializer(typeof(TValue));
			foreach (var pair in this)
			{
				writer.WriteStartElement("item");
				writer.WriteStartElement("key");
				keySerializer.Serialize(writer, pair.Key);
				writer.WriteEndElement();
				writer.WriteStartElement("value");
				valueSerializer.Serialize(writer, pair.Value);
				writer.WriteEndElement();
				writer.WriteEndElement();
			}
		}
	}

	public static class Extensions
	{
		/// <summary>Reads the file at path with an XmlSerializer for T.</summary>
		public static T LoadXml<T>(this string path)
		{
			using (var stream = File.OpenRead(path))
				return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
		}

		public static void AddValueChecked(this SerializationInfo info, string name, object value)
		{
			info.AddValue(name, value);
		}
	}
}
