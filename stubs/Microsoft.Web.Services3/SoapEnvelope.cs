// Stand-in for Microsoft WSE 3.0 (Microsoft.Web.Services3): the SOAP 1.1 envelope, its context and
// the filter pipeline, with only the members that the client and the server call.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Web.Services3.Addressing;

namespace Microsoft.Web.Services3
{
	/// <summary>
	/// A SOAP 1.1 envelope with a Header and a Body.
	/// </summary>
	public class SoapEnvelope : XmlDocument
	{
		internal const string Namespace = "http://schemas.xmlsoap.org/soap/envelope/";

		private SoapContext context = new SoapContext();

		public SoapEnvelope()
		{
			AppendChild(CreateElement("soap", "Envelope", Namespace));
			DocumentElement.AppendChild(CreateElement("soap", "Header", Namespace));
			DocumentElement.AppendChild(CreateElement("soap", "Body", Namespace));
		}

		public SoapContext Context
		{
			get { return context; }
		}

		internal XmlElement Header
		{
			get { return DocumentElement["Header", Namespace]; }
		}

		internal XmlElement Body
		{
			get { return DocumentElement["Body", Namespace]; }
		}

		/// <summary>
		/// Replaces the body with the object serialized by XmlSerializer.
		/// </summary>
		public void SetBodyObject(object obj)
		{
			StringWriter writer = new StringWriter();
			new XmlSerializer(obj.GetType()).Serialize(writer, obj);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(writer.ToString());

			Body.RemoveAll();
			Body.AppendChild(ImportNode(doc.DocumentElement, true));
		}

		/// <summary>
		/// Reads the first element of the body back as an object of the given type.
		/// </summary>
		public object GetBodyObject(Type type)
		{
			foreach (XmlNode node in Body.ChildNodes)
			{
				if (node is XmlElement)
					return new XmlSerializer(type).Deserialize(new XmlNodeReader(node));
			}
			return null;
		}
	}

	/// <summary>
	/// The addressing headers of an envelope and the named values that go along with it.
	/// </summary>
	public class SoapContext
	{
		private AddressingHeaders addressing = new AddressingHeaders();
		private Hashtable items = new Hashtable();

		public AddressingHeaders Addressing
		{
			get { return addressing; }
		}

		public void Add(string key, object value)
		{
			items.Add(key, value);
		}

		// null when the key is absent
		public object this[string key]
		{
			get { return items[key]; }
		}
	}

	public enum SoapFilterResult
	{
		Continue,
		Terminate
	}

	public abstract class SoapFilter
	{
		public abstract SoapFilterResult ProcessMessage(SoapEnvelope envelope);
	}

	public class Pipeline
	{
		private Collection<SoapFilter> inputFilters;

		// No caller gives output filters; only the input filters are run, on each received message.
		public Pipeline(Collection<SoapFilter> inputFilters, Collection<SoapFilter> outputFilters)
		{
			this.inputFilters = inputFilters;
		}

		/// <summary>
		/// Runs the input filters in order; false as soon as one does not say Continue.
		/// </summary>
		internal bool ProcessInputMessage(SoapEnvelope envelope)
		{
			foreach (SoapFilter filter in inputFilters)
			{
				if (filter.ProcessMessage(envelope) != SoapFilterResult.Continue)
					return false;
			}
			return true;
		}
	}
}
