// Stand-in for WSE 2.0 (Microsoft.Web.Services2): the messaging members that the programs call,
// WS-Addressing headers, routing to registered receivers and the transports named in appSettings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Web.Services2.Addressing;
using Microsoft.Web.Services2.Attachments;
using Microsoft.Web.Services2.Messaging;
using Microsoft.Web.Services2.Referral;

namespace Microsoft.Web.Services2
{
	public class SoapEnvelope : XmlDocument
	{
		public SoapContext Context = new SoapContext();

		public SoapEnvelope()
		{
			LoadXml("<soap:Envelope xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'><soap:Header /><soap:Body /></soap:Envelope>");
			Context.Addressing.MessageID = "uuid:" + Guid.NewGuid();
		}

		internal XmlElement Header => (XmlElement)DocumentElement.FirstChild;
		internal XmlElement Body => (XmlElement)DocumentElement.LastChild;

		public void SetBodyObject(object body)
		{
			StringWriter text = new StringWriter();
			new XmlSerializer(body.GetType()).Serialize(text, body);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(text.ToString());
			Body.RemoveAll();
			Body.AppendChild(ImportNode(doc.DocumentElement, true));
		}

		public object GetBodyObject(Type type) => new XmlSerializer(type).Deserialize(new XmlNodeReader(Body.FirstChild));

		internal static SoapEnvelope From(object body)
		{
			SoapEnvelope envelope = body as SoapEnvelope;
			if (envelope == null)
			{
				envelope = new SoapEnvelope();
				envelope.SetBodyObject(body);
			}
			return envelope;
		}
	}

	public class SoapContext : Hashtable
	{
		public AddressingHeaders Addressing = new AddressingHeaders();
		public AttachmentCollection Attachments = new AttachmentCollection();
	}

	public abstract class SoapInputFilter
	{
		public abstract void ProcessMessage(SoapEnvelope envelope);
	}
}

namespace Microsoft.Web.Services2.Referral
{
	public class Via
	{
		public Uri Value;

		public static explicit operator Via(Uri value) => new Via { Value = value };
	}
}

namespace Microsoft.Web.Services2.Attachments
{
	public class Attachment
	{
		public string Id, ContentType;
		public Stream Stream;

		public Attachment(string id, string contentType, string path) : this(id, contentType, new MemoryStream(File.ReadAllBytes(path))) { }

		public Attachment(string id, string contentType, Stream stream)
		{
			Id = id;
			ContentType = contentType;
			Stream = stream;
		}
	}

	public class AttachmentCollection : List<Attachment> { }
}

namespace Microsoft.Web.Services2.Addressing
{
	public class EndpointReference
	{
		public Uri Address;
		public Via Via;
		public ReferenceProperties ReferenceProperties;

		public EndpointReference(Uri address)
		{
			Address = address;
		}

		public EndpointReference(Uri address, Uri via) : this(address)
		{
			Via = (Via)via;
		}

		protected EndpointReference(EndpointReference other) : this(other.Address)
		{
			Via = other.Via;
			ReferenceProperties = other.ReferenceProperties;
		}
	}

	public class ReplyTo : EndpointReference
	{
		public ReplyTo(EndpointReference endpoint) : base(endpoint) { }
	}

	public class FaultTo : EndpointReference
	{
		public FaultTo(EndpointReference endpoint) : base(endpoint) { }
	}

	public class ReferenceProperties : List<XmlElement>
	{
		public ReferenceProperties(XmlElement element)
		{
			foreach (XmlNode node in element.ChildNodes)
				if (node is XmlElement property)
					Add(property);
		}
	}

	public class Action
	{
		public string Value;

		public Action(string value)
		{
			Value = value;
		}
	}

	public class AddressingHeaders
	{
		const string Ns = "http://schemas.xmlsoap.org/ws/2004/03/addressing";

		public Action Action;
		public ReplyTo ReplyTo;
		public FaultTo FaultTo;
		public Uri To;
		public string MessageID, RelatesTo;

		internal void Write(SoapEnvelope envelope, EndpointReference destination)
		{
			To = destination.Address;
			XmlElement header = envelope.Header;
			Add(header, "Action", Action?.Value);
			Add(header, "To", To.ToString());
			Add(header, "MessageID", MessageID);
			Add(header, "RelatesTo", RelatesTo);
			Add(header, "ReplyTo", ReplyTo);
			Add(header, "FaultTo", FaultTo);
			foreach (XmlElement property in destination.ReferenceProperties ?? new List<XmlElement>())
				header.AppendChild(envelope.ImportNode(property, true));
		}

		static XmlElement Add(XmlElement parent, string name, string value)
		{
			if (value == null)
				return null;
			XmlElement element = parent.OwnerDocument.CreateElement("wsa", name, Ns);
			element.InnerText = value;
			return (XmlElement)parent.AppendChild(element);
		}

		static void Add(XmlElement parent, string name, EndpointReference endpoint)
		{
			if (endpoint == null)
				return;
			XmlElement element = Add(parent, name, "");
			Add(element, "Address", endpoint.Address.ToString());
			Add(element, "Via", endpoint.Via?.Value.ToString());
		}

		internal void Read(XmlElement header)
		{
			Action = header["Action", Ns] == null ? null : new Action(header["Action", Ns].InnerText);
			To = new Uri(header["To", Ns].InnerText);
			MessageID = header["MessageID", Ns]?.InnerText;
			RelatesTo = header["RelatesTo", Ns]?.InnerText;
			ReplyTo = header["ReplyTo", Ns] == null ? null : new ReplyTo(ReadEndpoint(header["ReplyTo", Ns]));
			FaultTo = header["FaultTo", Ns] == null ? null : new FaultTo(ReadEndpoint(header["FaultTo", Ns]));
		}

		static EndpointReference ReadEndpoint(XmlElement element)
		{
			EndpointReference endpoint = new EndpointReference(new Uri(element["Address", Ns].InnerText));
			if (element["Via", Ns] != null)
				endpoint.Via = (Via)new Uri(element["Via", Ns].InnerText);
			return endpoint;
		}
	}
}

namespace Microsoft.Web.Services2.Messaging
{
	public class SoapMethodAttribute : Attribute
	{
		public string Action;

		public SoapMethodAttribute(string action)
		{
			Action = action;
		}
	}

	public class Pipeline
	{
		public bool IsIntermediary;
		public List<SoapInputFilter> InputFilters = new List<SoapInputFilter>();
	}

	public abstract class SoapReceiver
	{
		public Pipeline Pipeline = new Pipeline();

		protected abstract void Receive(SoapEnvelope envelope);

		internal void Process(SoapEnvelope envelope)
		{
			foreach (SoapInputFilter filter in Pipeline.InputFilters)
				filter.ProcessMessage(envelope);
			Receive(envelope);
		}
	}

	public class SoapService : SoapReceiver
	{
		protected override void Receive(SoapEnvelope envelope)
		{
			foreach (MethodInfo method in GetType().GetMethods())
			{
				if (method.GetCustomAttribute<SoapMethodAttribute>()?.Action != envelope.Context.Addressing.Action?.Value)
					continue;
				Type type = method.GetParameters()[0].ParameterType;
				object result = method.Invoke(this, new[] { type == typeof(SoapEnvelope) ? envelope : envelope.GetBodyObject(type) });
				if (result == null)
					return;
				SoapEnvelope response = SoapEnvelope.From(result);
				response.Context.Addressing.RelatesTo = envelope.Context.Addressing.MessageID;
				new SoapSender(envelope.Context.Addressing.ReplyTo).Send(response);
			}
		}
	}

	public class SoapSender
	{
		public EndpointReference Destination;

		public SoapSender(EndpointReference destination)
		{
			Destination = destination;
		}

		public void Send(SoapEnvelope envelope)
		{
			envelope.Context.Addressing.Write(envelope, Destination);
			Uri via = Destination.Via?.Value ?? Destination.Address;
			SoapTransport.For(via).Send(envelope, via);
		}
	}

	public abstract class SoapClient
	{
		const int ResponseTimeout = 30000;

		SoapSender sender;

		protected SoapClient(EndpointReference destination)
		{
			sender = new SoapSender(destination);
		}

		protected void SendOneWay(string method, object body)
		{
			SoapEnvelope envelope = SoapEnvelope.From(body);
			envelope.Context.Addressing.Action = new Addressing.Action(method);
			sender.Send(envelope);
		}

		protected SoapEnvelope SendRequestResponse(string method, object body)
		{
			SoapEnvelope request = SoapEnvelope.From(body);
			ResponseReceiver receiver = new ResponseReceiver { RequestID = request.Context.Addressing.MessageID };
			SoapReceivers.Add(request.Context.Addressing.ReplyTo, receiver);
			lock (receiver)
			{
				SendOneWay(method, request);
				if (receiver.Response == null)
					Monitor.Wait(receiver, ResponseTimeout);
			}
			return receiver.Response ?? throw new TimeoutException("No response to " + method);
		}

		class ResponseReceiver : SoapReceiver
		{
			internal string RequestID;
			internal SoapEnvelope Response;

			protected override void Receive(SoapEnvelope envelope)
			{
				lock (this)
				{
					if (envelope.Context.Addressing.RelatesTo != RequestID)
						return;
					Response = envelope;
					Monitor.Pulse(this);
				}
			}
		}
	}

	public static class SoapReceivers
	{
		static readonly Dictionary<string, KeyValuePair<EndpointReference, SoapReceiver>> endpoints = new Dictionary<string, KeyValuePair<EndpointReference, SoapReceiver>>();
		static readonly HashSet<Uri> listening = new HashSet<Uri>();

		public static void Add(EndpointReference endpoint, SoapReceiver receiver)
		{
			lock (endpoints)
			{
				endpoints[endpoint.Address + " " + endpoint.Via.Value] = new KeyValuePair<EndpointReference, SoapReceiver>(endpoint, receiver);
				if (listening.Add(endpoint.Via.Value))
					SoapTransport.For(endpoint.Via.Value).Listen(endpoint.Via.Value);
			}
		}

		internal static SoapReceiver Find(SoapEnvelope envelope, Uri via)
		{
			KeyValuePair<EndpointReference, SoapReceiver> found;
			lock (endpoints)
				if (!endpoints.TryGetValue(envelope.Context.Addressing.To + " " + via, out found))
					return null;
			foreach (XmlElement property in found.Key.ReferenceProperties ?? new List<XmlElement>())
				if (!HasHeader(envelope, property))
					return null;
			return found.Value;
		}

		static bool HasHeader(SoapEnvelope envelope, XmlElement property)
		{
			foreach (XmlNode header in envelope.Header.ChildNodes)
				if (header.NamespaceURI == property.NamespaceURI && header.LocalName == property.LocalName && header.InnerText == property.InnerText)
					return true;
			return false;
		}
	}

	public abstract class SoapTransport
	{
		public delegate void DispatchFailedEventHandler(object sender, DispatchFailedEventArgs e);

		public class DispatchFailedEventArgs : EventArgs
		{
			public SoapEnvelope Message;
		}

		public static event DispatchFailedEventHandler DispatchFailed;

		public abstract void Send(SoapEnvelope envelope, Uri via);

		public abstract void Listen(Uri via);

		/// <summary>
		/// The transport type name is read from appSettings under the URI scheme, such as
		/// soap.msmq. WSE instead registers transports for a scheme in its own
		/// microsoft.web.services2 configuration section.
		/// </summary>
		internal static SoapTransport For(Uri via) => (SoapTransport)Activator.CreateInstance(Type.GetType(ConfigurationManager.AppSettings[via.Scheme], true));

		protected static void Dispatch(SoapEnvelope envelope, Uri via)
		{
			envelope.Context.Addressing.Read(envelope.Header);
			SoapReceiver receiver = SoapReceivers.Find(envelope, via);
			if (receiver != null)
				receiver.Process(envelope);
			else
				DispatchFailed?.Invoke(null, new DispatchFailedEventArgs { Message = envelope });
		}
	}
}
