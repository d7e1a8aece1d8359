/*
 * Makes a Dictionary that XmlSerializer can write and read. WriteXml emits each entry as an item
 * element holding a key element and a value element. Each key and value is serialized with an
 * XmlSerializer for its own type. ReadXml reads that same layout and adds the entries back.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace LANNOLOR.Amelia.Tools.ImportUI.Data
{
	[XmlRoot("dictionary")]
	public class SerializableDictionary<TKey, TValue>
			: Dictionary<TKey, TValue>, IXmlSerializable
	{
		public SerializableDictionary() { }
		public SerializableDictionary(IDictionary<TKey, TValue> dictionary) : base(dictionary) { }
		public SerializableDictionary(IEqualityComparer<TKey> comparer) : base(comparer) { }
		public SerializableDictionary(int capacity) : base(capacity) { }
		public SerializableDictionary(int capacity, IEqualityComparer<TKey> comparer) : base(capacity, comparer) { }
		protected SerializableDictionary(SerializationInfo info, StreamingContext context) : base(info, context) { }

		#region IXmlSerializable Members
		public XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(XmlReader reader)
		{
			var keySerializer = new XmlSerializer(typeof(TKey));
			var valueSerializer = new XmlSerializer(typeof(TValue));

			// An empty root such as <dictionary/> has no end tag, so reading stops right after
			// consuming it.
			bool wasEmpty = reader.IsEmptyElement;
			reader.Read();

			if (wasEmpty)
				return;

			while (reader.NodeType != XmlNodeType.EndElement)
			{
				reader.ReadStartElement("item");

				reader.ReadStartElement("key");
				var key = (TKey)keySerializer.Deserialize(reader);
				reader.ReadEndElement();

				reader.ReadStartElement("value");
				var value = (TValue)valueSerializer.Deserialize(reader);
				reader.ReadEndElement();

				// A key repeated in the XML makes Add throw.
				Add(key, value);

				reader.ReadEndElement();
				// Skips whitespace between items, so the loop test sees either the next item or
				// the closing tag.
				reader.MoveToContent();
			}
			// Consumes the wrapper's end tag, leaving the reader after the dictionary.
			reader.ReadEndElement();
		}

		/// <summary>
		/// Writes only the items; the wrapper element is written by the XmlSerializer that calls
		/// this.
		/// </summary>
		public void WriteXml(XmlWriter writer)
		{
			var keySerializer = new XmlSerializer(typeof(TKey));
			var valueSerializer = new XmlSerializer(typeof(TValue));

			foreach (TKey key in this.Keys)
			{
				writer.WriteStartElement("item");

				writer.WriteStartElement("key");
				keySerializer.Serialize(writer, key);
				writer.WriteEndElement();

				writer.WriteStartElement("value");
				TValue value = this[key];
				valueSerializer.Serialize(writer, value);
				writer.WriteEndElement();

				writer.WriteEndElement();
			}
		}
		#endregion

	}
}
