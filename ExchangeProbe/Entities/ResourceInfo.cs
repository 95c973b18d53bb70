/*
 * Flat record of a resource with a single set of event fields, serialized with every field as an
 * XML attribute. The defaults leave HasEvent false and the texts empty when no event is filled in.
 */
using System;
using System.Xml.Serialization;

namespace ExchangeProbe.Entities
{
	[Serializable]
	public class ResourceInfo
	{

        [XmlAttribute]
        public string      Name = string.Empty;
        [XmlAttribute]
        public string      DisplayName = string.Empty;

        [XmlAttribute]
        public bool        HasEvent = false;
        [XmlAttribute]
        public string      EventSubject = string.Empty;
        [XmlAttribute]
        public string      EventDesription = string.Empty;
        [XmlAttribute]
        public string      EventOrganizer = string.Empty;
        [XmlAttribute]
        public DateTime    EventStart;
        [XmlAttribute]
        public DateTime    EventEnd;
	};
}
