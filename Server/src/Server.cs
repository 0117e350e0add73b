/*
 * Hosts SOAP messaging over local MSMQ private queues with WSE. Main subscribes a dispatch-failure
 * handler, then binds one raw receiver and one typed service to endpoint references. The same
 * receiver instance is bound to two queues, and only the first binding carries reference
 * properties. Each handler prints its message as indented XML through OutputXmlLayout, inside a
 * lock on the shared strSync, so multi-line blocks from concurrent messages do not interleave.
 */
using System;

namespace Server
{
	class Server
	{
		class MyReceiver : Microsoft.Web.Services2.Messaging.SoapReceiver
		{
			public MyReceiver()
			{				
				Pipeline.IsIntermediary = true;
				// The filter is added in the constructor. Because one instance serves both queues,
				// messages on either queue pass through it before Receive.
				Pipeline.InputFilters.Add( new CustomerInputFilter() );
			}
			
			protected override void Receive(Microsoft.Web.Services2.SoapEnvelope message)
			{
				lock (strSync)
				{
					Console.WriteLine("----< SoapReceiver >----");
					// An object array supplies the four context values. Each key is looked up by
					// name in the message context.
					string strTxInfo = string.Format("TxInfo[id={0}, IsFirst={1}, IsLast={2}, Acknowledgment={3}]", new object[]
						{message.Context["TransactionId"],
							message.Context["IsFirstInTransaction"],
							message.Context["IsLastInTransaction"],
							message.Context["Acknowledgment"]});
					Console.WriteLine(strTxInfo);
					Console.WriteLine(Server.OutputXmlLayout(message.OuterXml));
					if ( message.Context.Attachments.Count > 0 )
					{
						// Each attachment prints one line with its id and stream length, so two
						// attachments print two lines.
						for ( int i=0; i<message.Context.Attachments.Count; i++ )
						{
							string strAttachmentInfo = string.Format("Attachment[{0}], length={1}", 
								message.Context.Attachments[i].Id, 
								message.Context.Attachments[i].Stream.Length);
							Console.WriteLine(strAttachmentInfo);
						}
						message.Context.Attachments.Clear();
					}

					Console.WriteLine("");
				}
			}
		}

		public class CustomerInputFilter : Microsoft.Web.Services2.SoapInputFilter
		{
			public override void ProcessMessage(Microsoft.Web.Services2.SoapEnvelope envelope)
			{
				// The null check runs before taking the lock, so a missing envelope fails without
				// holding strSync.
				if (envelope == null)
					throw new ArgumentNullException("No envelope!");

				lock (strSync)
				{
					Console.WriteLine("----< CustomerInputFilter: >----");
					Console.WriteLine( Server.OutputXmlLayout(envelope.OuterXml) );
					Console.WriteLine("");
				}
			}
		}
		
		class MyService : Microsoft.Web.Services2.Messaging.SoapService
		{
			[Microsoft.Web.Services2.Messaging.SoapMethod("Foo")]
			public void Foo(Microsoft.Web.Services2.SoapEnvelope envelope)
			{
				lock (strSync)
				{
					Console.WriteLine("----< SoapService: Foo >----");
					Console.WriteLine( Server.OutputXmlLayout(envelope.OuterXml) );
					Console.WriteLine("");
				}
			}

			[Microsoft.Web.Services2.Messaging.SoapMethod("Bar")]
			public void Bar(string text)
			{
				lock (strSync)
				{
					Console.WriteLine("----< SoapService: Bar >----");
					Console.WriteLine( text );
					Console.WriteLine("");
				}
			}

			[Microsoft.Web.Services2.Messaging.SoapMethod("Echo")]
			public string Echo(string text)
			{
				lock (strSync)
				{
					Console.WriteLine("----< SoapService: Echo >----");
					Console.WriteLine( text );
					Console.WriteLine("");
				}
				// The returned string becomes the reply body, so "hi" returns "ServiceEcho: hi".
				// It is built outside the lock, since only console output needs serialising.
				return "ServiceEcho: " + text;
			}

			[Microsoft.Web.Services2.Messaging.SoapMethod("GetFile")]
			public Microsoft.Web.Services2.SoapEnvelope GetFile(Microsoft.Web.Services2.SoapEnvelope request)
			{
				lock (strSync)
				{
					Console.WriteLine("----< SoapService: GetFile - Request >----");
					Console.WriteLine( Server.OutputXmlLayout(request.OuterXml) );
					Console.WriteLine("");
				}

				// The reply is a new envelope whose only content is one attachment, with id
				// "TestImage", created from the file path "server.exe".
				Microsoft.Web.Services2.SoapEnvelope response = new Microsoft.Web.Services2.SoapEnvelope();
				Microsoft.Web.Services2.Attachments.Attachment att = new Microsoft.Web.Services2.Attachments.Attachment("TestImage",  "image/gif", "server.exe");
				response.Context.Attachments.Add(att);
				return response;
			}
		}

		[STAThread]
		static void Main(string[] args)
		{
			try
			{
				// The handler is subscribed before any receiver is registered, so every dispatch
				// from then on is covered.
				Microsoft.Web.Services2.Messaging.SoapTransport.DispatchFailed += new Microsoft.Web.Services2.Messaging.SoapTransport.DispatchFailedEventHandler(OnDispatchFailed);

				MyReceiver receiver = new MyReceiver();

				Microsoft.Web.Services2.Addressing.EndpointReference epr = new Microsoft.Web.Services2.Addressing.EndpointReference (
					new Uri("urn:myReceiver"), 
					new Uri("soap.msmq://./private$/reqchannel") );
				// Only this binding gets reference properties; the reqchannel2 binding of the same
				// receiver uses a bare reference.
				epr.ReferenceProperties = Server.CreateReferenceProperties();
					
				Microsoft.Web.Services2.Messaging.SoapReceivers.Add(epr, receiver);

				// The service shares the reqchannel queue with the receiver and is told apart by
				// its urn:myService address.
				Microsoft.Web.Services2.Messaging.SoapReceivers.Add(
					new Microsoft.Web.Services2.Addressing.EndpointReference (
					new Uri("urn:myService"), 
					new Uri("soap.msmq://./private$/reqchannel") ), 
					new MyService() );

				Microsoft.Web.Services2.Messaging.SoapReceivers.Add(
					new Microsoft.Web.Services2.Addressing.EndpointReference (
					new Uri("urn:myReceiver"), 
					new Uri("soap.msmq://./private$/reqchannel2") ), 
					receiver );

				Console.WriteLine("Press any key to exit a server ...");
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
			}
			finally
			{
				// ReadLine sits in finally, so the process stays alive for the registered
				// receivers whether setup succeeded or threw.
				Console.ReadLine();
			}
		}

		static string strSync = "";

		static void OnDispatchFailed(object sender, Microsoft.Web.Services2.Messaging.SoapTransport.DispatchFailedEventArgs e)
		{
			lock (strSync)
			{ 
				Console.WriteLine("----< Dispatch Failed! >----");
				Console.WriteLine( Server.OutputXmlLayout( e.Message.OuterXml ) );
				Console.WriteLine("");
			}
		}

		static Microsoft.Web.Services2.Addressing.ReferenceProperties CreateReferenceProperties()
		{
			System.Xml.XmlDocument xmldoc = new System.Xml.XmlDocument();
			xmldoc.LoadXml(" <wsa:ReferenceProperties xmlns:wsa='http://schemas.xmlsoap.org/ws/2004/03/addressing'>\r\n\t\t\t\t\t\t\t\t\t\t\t\t<wc:someID xmlns:wc='http://no.go'>JamesBond007</wc:someID>\r\n\t\t\t\t\t\t\t\t\t\t </wsa:ReferenceProperties> "
				);
			// DocumentElement is the wsa:ReferenceProperties element itself, so its child element
			// becomes the property set.
			return new Microsoft.Web.Services2.Addressing.ReferenceProperties( xmldoc.DocumentElement );
		}

		private static string OutputXmlLayout(string strSource)
		{
			System.Text.StringBuilder text = new System.Text.StringBuilder();
			using (System.IO.StringWriter sw = new System.IO.StringWriter(text))
			{
				System.Xml.XmlTextWriter w = new System.Xml.XmlTextWriter(sw);
				w.Indentation = 3;
				// With Indentation 3 and Indented formatting, each nesting level is indented three
				// spaces.
				w.Formatting = System.Xml.Formatting.Indented;

				System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
				// With a null resolver, LoadXml fetches no external DTDs or entities; malformed
				// input still throws XmlException to the calling handler.
				doc.XmlResolver = null;
				doc.LoadXml(strSource);
				doc.Save(w);

				w.Flush();
				// Closing the writer flushes everything into the StringBuilder through sw before
				// it is read.
				w.Close();
			}
			return text.ToString();
		}
	}
}
