// Stand-in for Microsoft WSE 3.0 (Microsoft.Web.Services3.Addressing): endpoint references and the
// WS-Addressing (2004/08) headers, with only the members that the client and the server call.
using System;
using System.Xml;

namespace Microsoft.Web.Services3.Addressing
{
	/// <summary>
	/// A logical address and the transport address (Via) that messages to it are sent to.
	/// </summary>
	public class EndpointReference
	{
		internal Uri Address;
		private Via via;
		private ReferenceProperties referenceProperties;

		// With no via given, messages go to the address itself.
		public EndpointReference(Uri address)
			: this(address, address)
		{
		}

		public EndpointReference(Uri address, Uri via)
		{
			Address = address;
			this.via = via;
		}

		public Via Via
		{
			get { return via; }
			set { via = value; }
		}

		public ReferenceProperties ReferenceProperties
		{
			get { return referenceProperties; }
			set { referenceProperties = value; }
		}
	}

	public class Via
	{
		private Uri value;

		private Via(Uri value)
		{
			this.value = value;
		}

		public Uri Value
		{
			get { return value; }
		}

		public static implicit operator Via(Uri value)
		{
			return new Via(value);
		}
	}

	/// <summary>
	/// The children of a wsa:ReferenceProperties element; each is sent as a header of its own.
	/// </summary>
	public class ReferenceProperties
	{
		internal XmlElement Element;

		public ReferenceProperties(XmlElement element)
		{
			Element = element;
		}
	}

	public class ReplyTo : EndpointReference
	{
		public ReplyTo(EndpointReference endpoint)
			: base(endpoint.Address, endpoint.Via.Value)
		{
			ReferenceProperties = endpoint.ReferenceProperties;
		}
	}

	public class Action
	{
		internal string Value;

		private Action(string value)
		{
			Value = value;
		}

		public static implicit operator Action(string value)
		{
			return value == null ? null : new Action(value);
		}
	}

	/// <summary>
	/// The WS-Addressing headers of a message: written into the envelope when it is sent, read
	/// back from it when it is received.
	/// </summary>
	public class AddressingHeaders
	{
		internal const string Namespace = "http://schemas.xmlsoap.org/ws/2004/08/addressing";

		private Action action;
		private ReplyTo replyTo;
		internal Uri To;
		internal string MessageID;
		internal string RelatesTo;

		public Action Action
		{
			get { return action; }
			set { action = value; }
		}

		public ReplyTo ReplyTo
		{
			get { return replyTo; }
			set { replyTo = value; }
		}

		internal void Write(SoapEnvelope envelope, EndpointReference destination)
		{
			To = destination.Address;
			MessageID = "uuid:" + Guid.NewGuid();

			XmlElement header = envelope.Header;
			if (action != null)
				header.AppendChild(CreateHeader(envelope, "Action", action.Value));
			header.AppendChild(CreateHeader(envelope, "MessageID", MessageID));
			if (RelatesTo != null)
				header.AppendChild(CreateHeader(envelope, "RelatesTo", RelatesTo));
			if (replyTo != null)
			{
				// The via goes along with the address, so that the reply can be sent.
				XmlElement element = CreateHeader(envelope, "ReplyTo", null);
				element.AppendChild(CreateHeader(envelope, "Address", replyTo.Address.ToString()));
				element.AppendChild(CreateHeader(envelope, "Via", replyTo.Via.Value.ToString()));
				header.AppendChild(element);
			}
			header.AppendChild(CreateHeader(envelope, "To", To.ToString()));
			if (destination.ReferenceProperties != null)
			{
				foreach (XmlNode property in destination.ReferenceProperties.Element.ChildNodes)
					header.AppendChild(envelope.ImportNode(property, true));
			}
		}

		internal void Read(SoapEnvelope envelope)
		{
			XmlElement header = envelope.Header;
			action = Text(header, "Action");
			MessageID = Text(header, "MessageID");
			RelatesTo = Text(header, "RelatesTo");
			if (header["To", Namespace] != null)
				To = new Uri(Text(header, "To"));

			XmlElement element = header["ReplyTo", Namespace];
			if (element != null)
				replyTo = new ReplyTo(new EndpointReference(new Uri(Text(element, "Address")), new Uri(Text(element, "Via"))));
		}

		private static XmlElement CreateHeader(SoapEnvelope envelope, string name, string text)
		{
			XmlElement element = envelope.CreateElement("wsa", name, Namespace);
			if (text != null)
				element.InnerText = text;
			return element;
		}

		private static string Text(XmlElement parent, string name)
		{
			XmlElement element = parent[name, Namespace];
			return element == null ? null : element.InnerText;
		}
	}
}
