/*
 * Sends SOAP messages with attachments over MSMQ queues through a WS-Addressing SoapSender, then
 * drives MyClient and MyTxClient with one-way and request-response calls, and finally sends two
 * messages to two different queues. One MessageQueueTransaction variable is shared across the
 * batches and passed to each message through its context under the key "MessageQueueTransaction".
 * When the multipleTransactionalMessages setting is on, each batch is begun before its sends and
 * committed after them. Any exception is printed, and the finally block aborts a transaction that
 * is still pending and disposes it.
 */
using System;
using System.EnterpriseServices;
using System.Messaging;
using System.Configuration;
using System.Diagnostics;

using Microsoft.Web.Services2;
using Microsoft.Web.Services2.Attachments;
using Microsoft.Web.Services2.Addressing;
using Microsoft.Web.Services2.Messaging;
using System.Xml;



namespace Client
{
	class Client
	{
		[STAThread]
		static void Main(string[] args)
		{
			MessageQueueTransaction messageQueueTransaction = null;

			int processId = Process.GetCurrentProcess().Id;
			Console.WriteLine(String.Format("ProcessId = {0}", processId));
			
			try
			{
          string configuredLoops = ConfigurationSettings.AppSettings["numberOfTestLoops"];
          // A command-line argument overrides the configured loop count; with neither present,
          // Convert.ToInt32 of null yields 0 and the loop is skipped.
          int numberOfTestLoops = Convert.ToInt32(args.Length == 0 ? configuredLoops : args[0]);
          // Convert.ToBoolean of a missing setting yields false, so both flags default to off.
          bool waitToContinue = Convert.ToBoolean(ConfigurationSettings.AppSettings["breakpointInTestLoop"]);
        bool multipleTransactionalMessages = Convert.ToBoolean(ConfigurationSettings.AppSettings["multipleTransactionalMessages"]);

				// Set the service to send SOAP messages to
				EndpointReference myReceiver = new EndpointReference(
					new Uri("urn:myReceiver"),
					new Uri(@"soap.msmq://./private$/reqchannel")					
				);

				EndpointReference myError = new EndpointReference(	
					new Uri("urn:myError"), 
					new Uri(@"soap.msmq://./private$/reqchannel_error")
				);
				
				EndpointReference myAck = new EndpointReference(	
					new Uri("urn:myAck"), 
					new Uri(@"soap.msmq://./private$/reqchannel_ack")
				);				

				SoapSender sender = new SoapSender(myReceiver);
				// Reference properties are attached to the destination so that they travel with
				// the messages this sender sends.
				sender.Destination.ReferenceProperties = CreateReferenceProperties();


				if (multipleTransactionalMessages == true)
				{
					// A single transaction is begun before the loop, so all of the loop's messages
					// share it and are committed together afterwards.
					messageQueueTransaction = new MessageQueueTransaction();
					messageQueueTransaction.Begin();
				}

				for (int i = 0; i < numberOfTestLoops; i++)
				{
					Console.WriteLine(String.Format("Press any key to send a soap message #{0} via {1}", i, myReceiver.Via.Value));

					// When pausing is enabled, this blocks until a line is entered.
					if (waitToContinue == true) Console.ReadLine();
				
					SoapEnvelope message = new SoapEnvelope();
					message.Context.Addressing.Action = new Microsoft.Web.Services2.Addressing.Action("myReceiver");
					message.Context.Addressing.FaultTo = new FaultTo(myError);
					message.Context.Addressing.ReplyTo = new ReplyTo(myAck);
				
					// The loop index goes into the body's id, so message #2 carries id=2.
					message.SetBodyObject (string.Format("<text id={0}><Say>Hi, Dana</Say></text>", i));				
					// Without the flag the transaction is null, and that null is what the context
					// carries.
					message.Context.Add("MessageQueueTransaction", messageQueueTransaction);
					
					// The attachment id is also the loop index, so attachment ids line up with the
					// body ids.
					Attachment attachment = new Microsoft.Web.Services2.Attachments.Attachment(
						Convert.ToString(i), "image/gif", "client.exe");

					message.Context.Attachments .Add(attachment);

					sender.Send(message);
				}

				// Commit only a pending transaction; after commit it is no longer pending, so the
				// finally block will not abort it.
				if ( messageQueueTransaction != null && messageQueueTransaction.Status == MessageQueueTransactionStatus.Pending )
					messageQueueTransaction.Commit();


				//
				// My basic 2.0 SOAPClient test
				//

				EndpointReference myClientDestination = new EndpointReference(
					new Uri("urn:myService"),
					new Uri(@"soap.msmq://./private$/reqchannel")
					);

				// MyClient targets a different address URI but the same via queue as the sender
				// above.
				MyClient myClient = new MyClient(myClientDestination);
				SoapEnvelope myClientEnvelope = new SoapEnvelope();
				myClientEnvelope.Context.Addressing.Action = 
					new Microsoft.Web.Services2.Addressing.Action("myService");
				myClientEnvelope.Context.Addressing.FaultTo = new FaultTo(myError);

				myClientEnvelope.SetBodyObject (string.Format("<text id={0}><Say>Hi, Dana</Say></text>", Guid.NewGuid()));

				myClient.Foo(myClientEnvelope);
				myClient.Bar("Hello world");
				// This Bar is sent inside a COM+ transaction rather than the shared queue
				// transaction.
				new MyTxClient(myClientDestination).Bar("Hello from MyTxClient");

				// Echo blocks until the response arrives; the text is tagged with this process's
				// id.
				Console.WriteLine(myClient.Echo(String.Format("[{0}] Hello world", processId)));

				myClient.GetFile("Send me file");

				// Next test ...
				if (multipleTransactionalMessages == true)
				{
					messageQueueTransaction = new MessageQueueTransaction();
					messageQueueTransaction.Begin();
				}

				// Both clients use the same address URI but route through different via queues.
				MyClient myClient1 = new MyClient(
					new Uri("urn:myReceiver"),
					new Uri(@"soap.msmq://./private$/reqchannel")
				);
				
				MyClient myClient2 = new MyClient(
					new Uri("urn:myReceiver"),
					new Uri(@"soap.msmq://./private$/reqchannel2")
				);

				SoapEnvelope myClient1Message = new SoapEnvelope();
				myClient1Message.SetBodyObject (string.Format("<Say>First message</Say>"));
				
				SoapEnvelope myClient2Message = new SoapEnvelope();
				myClient2Message.SetBodyObject (string.Format("<Say>Second message</Say>"));

				// Both messages share one transaction, so when the flag is on their sends are
				// committed together.
				myClient1Message.Context.Add("MessageQueueTransaction", messageQueueTransaction);
				myClient2Message.Context.Add("MessageQueueTransaction", messageQueueTransaction);

				myClient1.Foo(myClient1Message);
				myClient2.Foo(myClient2Message);
				
				if ( messageQueueTransaction != null && messageQueueTransaction.Status == MessageQueueTransactionStatus.Pending )
					messageQueueTransaction.Commit();

			}
			catch(Exception ex)
			{
				// Exceptions are printed and not rethrown, so control still reaches the final
				// pause.
				Console.WriteLine(ex);
			}
			finally
			{
				// A transaction still pending here means a failure came before its commit, so it
				// is aborted before being disposed.
				if(messageQueueTransaction != null)
				{
					if(messageQueueTransaction.Status == MessageQueueTransactionStatus.Pending)
						messageQueueTransaction.Abort();
					messageQueueTransaction.Dispose();
				}
			}
			
			// Keeps the console window open until Enter is pressed.
			Console.ReadLine();
		}

		/// <summary>
		/// Parses an XML fragment in the WS-Addressing 2004/03 namespace holding one custom
		/// element, and wraps its root as ReferenceProperties.
		/// </summary>
		private static ReferenceProperties CreateReferenceProperties()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(@"
								<wsa:ReferenceProperties xmlns:wsa='http://schemas.xmlsoap.org/ws/2004/03/addressing'>
									<wc:someID xmlns:wc='http://no.go'>JamesBond007</wc:someID>
								</wsa:ReferenceProperties>
							 ");

			return new ReferenceProperties(doc.DocumentElement);
		}

	}
}
