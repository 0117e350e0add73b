// Stand-in for Message Queuing (System.Messaging): a queue is a folder under the temp path, a message
// a file; a transaction's messages appear together at Commit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.Messaging
{
	public enum Acknowledgment { None }

	public enum MessageQueueTransactionType { Single = 3 }

	public enum MessageQueueTransactionStatus { Initialized, Pending, Committed, Aborted }

	public class Message
	{
		public Stream BodyStream = new MemoryStream();
		public string TransactionId;
		public bool IsFirstInTransaction, IsLastInTransaction;
		public Acknowledgment Acknowledgment;
	}

	public class MessageQueue
	{
		readonly string folder;

		public MessageQueue(string path)
		{
			folder = Folder(path);
		}

		static string Folder(string path) => Path.Combine(Path.GetTempPath(), path.Replace('\\', Path.DirectorySeparatorChar));

		public static bool Exists(string path) => Directory.Exists(Folder(path));

		/// <summary>
		/// The transactional argument is ignored here, while System.Messaging creates a
		/// transactional queue when it is true. An existing folder is also no error here, whereas
		/// the real Create throws for a queue that already exists.
		/// </summary>
		public static MessageQueue Create(string path, bool transactional)
		{
			Directory.CreateDirectory(Folder(path));
			return new MessageQueue(path);
		}

		public void Send(object message, MessageQueueTransaction transaction) => transaction.Add(folder, (Message)message);

		public void Send(object message, MessageQueueTransactionType type)
		{
			MessageQueueTransaction transaction = new MessageQueueTransaction();
			transaction.Begin();
			Send(message, transaction);
			transaction.Commit();
		}

		public Message Receive()
		{
			while (true)
			{
				foreach (string file in Directory.GetFiles(folder, "*.msg").OrderBy(name => name, StringComparer.Ordinal))
				{
					try
					{
						File.Move(file, file + ".taken");
					}
					catch (IOException)
					{
						continue;
					}
					using (BinaryReader reader = new BinaryReader(File.OpenRead(file + ".taken")))
					{
						Message message = new Message { TransactionId = reader.ReadString(), IsFirstInTransaction = reader.ReadBoolean(), IsLastInTransaction = reader.ReadBoolean() };
						message.BodyStream = new MemoryStream(reader.ReadBytes(reader.ReadInt32()));
						File.Delete(file + ".taken");
						return message;
					}
				}
				Thread.Sleep(100);
			}
		}
	}

	public class MessageQueueTransaction
	{
		readonly List<KeyValuePair<string, Message>> messages = new List<KeyValuePair<string, Message>>();

		public MessageQueueTransactionStatus Status { get; private set; }

		public void Begin() => Status = MessageQueueTransactionStatus.Pending;

		internal void Add(string folder, Message message) => messages.Add(new KeyValuePair<string, Message>(folder, message));

		public void Commit()
		{
			string id = Guid.NewGuid().ToString();
			for (int i = 0; i < messages.Count; i++)
			{
				string file = Path.Combine(messages[i].Key, string.Format("{0:D19}{1:D4}{2}.msg", DateTime.UtcNow.Ticks, i, id));
				byte[] body = ((MemoryStream)messages[i].Value.BodyStream).ToArray();
				using (BinaryWriter writer = new BinaryWriter(File.Create(file + ".tmp")))
				{
					writer.Write(id);
					writer.Write(i == 0);
					writer.Write(i == messages.Count - 1);
					writer.Write(body.Length);
					writer.Write(body);
				}
				File.Move(file + ".tmp", file);
			}
			messages.Clear();
			Status = MessageQueueTransactionStatus.Committed;
		}

		public void Abort()
		{
			messages.Clear();
			Status = MessageQueueTransactionStatus.Aborted;
		}

		public void Dispose() { }
	}
}
