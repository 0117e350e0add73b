/*
 * Sends a SOAP envelope and its attachments as one Message Queuing message. Listen starts a
 * background thread that rebuilds each received message into an envelope and passes it to
 * Dispatch. The body layout must match on both sides: the envelope XML as a length-prefixed
 * string, then the attachment count, then for each attachment its id, content type, byte length
 * and bytes. The queue path is derived from the Via, and a missing queue is created as
 * transactional.
 */
using System;
using System.IO;
using System.Messaging;
using System.Threading;

using Microsoft.Web.Services2;
using Microsoft.Web.Services2.Attachments;
using Microsoft.Web.Services2.Messaging;

namespace Transport
{
	/// <summary>
	/// Carries SOAP envelopes and their attachments through the Message Queuing queue that a
	/// soap.msmq Via names: soap.msmq://./private$/name is the queue .\private$\name.
	/// </summary>
	public class SoapMsmqTransport : SoapTransport
	{
		static MessageQueue Queue(Uri via)
		{
			string path = via.Host + via.AbsolutePath.Replace('/', '\\');
			if (!MessageQueue.Exists(path))
				MessageQueue.Create(path, true);
			return new MessageQueue(path);
		}

		public override void Send(SoapEnvelope envelope, Uri via)
		{
			Message message = new Message();
			BinaryWriter writer = new BinaryWriter(message.BodyStream);
			writer.Write(envelope.OuterXml);
			writer.Write(envelope.Context.Attachments.Count);
			foreach (Attachment attachment in envelope.Context.Attachments)
			{
				MemoryStream bytes = new MemoryStream();
				// Rewinding first means a stream that has already been read is still copied whole.
				attachment.Stream.Position = 0;
				attachment.Stream.CopyTo(bytes);
				writer.Write(attachment.Id);
				writer.Write(attachment.ContentType);
				writer.Write((int)bytes.Length);
				writer.Write(bytes.ToArray());
			}
			writer.Flush();

			// A transaction in the context takes the message; without one it is sent on its own.
			MessageQueueTransaction transaction = envelope.Context["MessageQueueTransaction"] as MessageQueueTransaction;
			if (transaction != null)
				Queue(via).Send(message, transaction);
			else
				Queue(via).Send(message, MessageQueueTransactionType.Single);
		}

		public override void Listen(Uri via)
		{
			MessageQueue queue = Queue(via);
			Thread thread = new Thread(delegate()
			{
				while (true)
				{
					// Receive blocks until a message arrives, so this loop never ends; the
					// background flag lets the process exit anyway.
					Message message = queue.Receive();
					BinaryReader reader = new BinaryReader(message.BodyStream);
					SoapEnvelope envelope = new SoapEnvelope();
					envelope.LoadXml(reader.ReadString());
					for (int i = reader.ReadInt32(); i > 0; i--)
						envelope.Context.Attachments.Add(new Attachment(reader.ReadString(), reader.ReadString(), new MemoryStream(reader.ReadBytes(reader.ReadInt32()))));
					// The transaction fields of the queued message go into the context, so
					// receivers can tell which messages were sent together.
					envelope.Context.Add("TransactionId", message.TransactionId);
					envelope.Context.Add("IsFirstInTransaction", message.IsFirstInTransaction);
					envelope.Context.Add("IsLastInTransaction", message.IsLastInTransaction);
					envelope.Context.Add("Acknowledgment", message.Acknowledgment);
					Dispatch(envelope, via);
				}
			});
			thread.IsBackground = true;
			thread.Start();
		}
	}
}
