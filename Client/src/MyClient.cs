/*
 * Wraps a SoapClient whose destination comes either from an EndpointReference or from an address
 * and via pair. Foo and Bar send one-way. Echo and GetFile send request-response messages whose
 * ReplyTo points at the acknowledgement queue. Echo reads the reply body back as a string, and
 * GetFile prints each attachment returned.
 */
using System;
using System.Messaging;
using System.EnterpriseServices;

using Microsoft.Web.Services2;
using Microsoft.Web.Services2.Attachments;
using Microsoft.Web.Services2.Addressing;
using Microsoft.Web.Services2.Messaging;


namespace Client
{
	class MyClient : SoapClient
	{
		public MyClient(EndpointReference destination)
			:
			base(destination)
		{
		}

		public MyClient(Uri address, Uri via)
			:
			base(new EndpointReference(address, via))
		{
		}

		[SoapMethod("Foo")]
		public void Foo(SoapEnvelope envelope)
		{
			base.SendOneWay("Foo", envelope);	
		}

		[SoapMethod("Bar")]
		public void Bar(string text)
		{
			base.SendOneWay("Bar", text);
		}

		[SoapMethod("Echo")]
		public string Echo(string text)
		{
			EndpointReference replyTo = new EndpointReference(	
				new Uri("urn:myClient"), 
				new Uri(@"soap.msmq://./private$/reqchannel_ack")
				);			

			SoapEnvelope envelope = new SoapEnvelope();
			envelope.SetBodyObject(text);
			envelope.Context.Addressing.ReplyTo = new ReplyTo(replyTo);

			SoapEnvelope response = base.SendRequestResponse("Echo", envelope);
			// The reply body is deserialized as System.String, the same type as typeof(string).
			return (string) response.GetBodyObject(Type.GetType("System.String"));
		}

		[SoapMethod("GetFile")]
		public void GetFile(string name)
		{
			EndpointReference replyTo = new EndpointReference(	
				new Uri("urn:myClient"));
			// The via is assigned through an explicit cast from Uri; the resulting endpoint is the
			// same one Echo builds through its constructor.
			replyTo.Via = (Microsoft.Web.Services2.Referral.Via)new Uri (@"soap.msmq://./private$/reqchannel_ack");

			SoapEnvelope envelope = new SoapEnvelope();
			envelope.SetBodyObject(name);
			envelope.Context.Addressing.ReplyTo = new ReplyTo(replyTo);

			SoapEnvelope response = base.SendRequestResponse("GetFile", envelope);
			
			Console.WriteLine("----< SoapClient: GetFile - Response >----");
			// For each attachment, prints its index, id and stream length, then clears the
			// collection.
			if (response.Context.Attachments.Count > 0)
			{
				for (int i = 0; i < response.Context.Attachments.Count;i++)
				{
					Attachment attach = response.Context.Attachments[i];
					Console.WriteLine(" [{0}], id = {1}, size = {2}", i, attach.Id, attach.Stream.Length);
				}
				response.Context.Attachments.Clear();
			}
			else
				Console.WriteLine("No Attachment");
		}
	}
}
