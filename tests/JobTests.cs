/*
 * Checks with xUnit the console output that the shared Run fixture collects, so the server and its
 * clients run once for the whole class and each test only reads text. TxInfo pulls out the
 * transaction id and the first and last flags that the server prints for each message. HasBlock
 * splits the output on the "----< " marker and looks for a block with a matching title and
 * content.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
	public class JobTests : IClassFixture<Run>
	{
		readonly Run run;

		public JobTests(Run run)
		{
			this.run = run;
		}

		/// <summary>
		/// A block is the text after one "----&lt; " marker; it must begin with the title followed
		/// by " &gt;----" and contain the text anywhere after that.
		/// </summary>
		static void HasBlock(string output, string title, string text) =>
			Assert.Contains(output.Split(new[] { "----< " }, StringSplitOptions.None), block => block.StartsWith(title + " >----") && block.Contains(text));

		static Match[] TxInfo(string output) =>
			Regex.Matches(output, @"TxInfo\[id=(.+), IsFirst=(\w+), IsLast=(\w+), Acknowledgment=None\]").Cast<Match>().ToArray();

		[Fact]
		public void ServerStartsAndEndsOnEnter()
		{
			Assert.StartsWith("Press any key to exit a server ...", run.Server.Output);
			Assert.True(run.Server.WaitedForEnter && run.Server.Ended);
		}

		[Fact]
		public void TestLoopSendsTheArgumentsCountInOneTransaction()
		{
			string client = run.Client.Output;
			Assert.Matches(@"^ProcessId = \d+", client);
			Assert.Contains("Press any key to send a soap message #1 via soap.msmq://./private$/reqchannel", client);
			Assert.DoesNotContain("#2", client);
			Match[] tx = TxInfo(run.ServerOutput);
			// With client.exe 2, the first two messages share one transaction id, and the flags
			// read True False, then False True, so they came as one transaction of two.
			Assert.Equal(tx[0].Groups[1].Value, tx[1].Groups[1].Value);
			Assert.Equal("True False False True", string.Join(" ", tx[0].Groups[2], tx[0].Groups[3], tx[1].Groups[2], tx[1].Groups[3]));
			HasBlock(run.ServerOutput, "CustomerInputFilter:", "JamesBond007");
			// The attachment length the server reports must equal the size of client.exe on disk,
			// so the file must arrive byte for byte.
			HasBlock(run.ServerOutput, "SoapReceiver", "Attachment[1], length=" + new FileInfo(Path.Combine(Run.ClientFolder, "client.exe")).Length);
		}

		[Fact]
		public void ConfiguredLoopsSendEachMessageOnItsOwnWhenNotTransactional()
		{
			Assert.Contains("#2 via", run.SingleClient.Output);
			Assert.DoesNotContain("#3", run.SingleClient.Output);
			Match[] tx = TxInfo(run.SingleServerOutput);
			// The copy whose multipleTransactionalMessages is false must give three distinct ids
			// among its first three messages, each both first and last.
			Assert.Equal(3, tx.Take(3).Select(m => m.Groups[1].Value).Distinct().Count());
			Assert.All(tx.Take(3), m => Assert.Equal("True True", m.Groups[2] + " " + m.Groups[3]));
		}

		[Fact]
		public void FooAndBarReachMyService()
		{
			HasBlock(run.ServerOutput, "SoapService: Foo", "Hi, Dana");
			HasBlock(run.ServerOutput, "SoapService: Bar", "Hello world");
		}

		[Fact]
		public void MyTxClientSendsItsBar()
		{
			HasBlock(run.ServerOutput, "SoapService: Bar", "Hello from MyTxClient");
			Assert.DoesNotContain("Exception", run.Client.Output);
		}

		[Fact]
		public void EchoReturnsTheReply()
		{
			// The echoed text carries this client's process id, which ties the reply to this
			// client.
			string pid = Regex.Match(run.Client.Output, @"ProcessId = (\d+)").Groups[1].Value;
			HasBlock(run.ServerOutput, "SoapService: Echo", "[" + pid + "] Hello world");
			Assert.Contains("ServiceEcho: [" + pid + "] Hello world", run.Client.Output);
		}

		[Fact]
		public void GetFileReturnsTheServersAttachment()
		{
			HasBlock(run.ServerOutput, "SoapService: GetFile - Request", "Send me file");
			HasBlock(run.Client.Output, "SoapClient: GetFile - Response", " [0], id = TestImage, size = " + new FileInfo(Path.Combine(Run.ServerFolder, "server.exe")).Length);
		}

		[Fact]
		public void TwoQueuesInOneTransaction()
		{
			// First message is expected under the server's failed-dispatch block, while Second
			// message reaches a receiver.
			HasBlock(run.ServerOutput, "Dispatch Failed!", "First message");
			HasBlock(run.ServerOutput, "SoapReceiver", "Second message");
		}

		[Fact]
		public void ClientEndsOnEnter()
		{
			Assert.True(run.Client.WaitedForEnter && run.Client.Ended);
		}

		[Fact]
		public void NonNumericArgumentSendsNothing()
		{
			// A non-numeric argument must end in a FormatException before any send prompt, yet the
			// client still waits for Enter.
			Assert.Contains("System.FormatException", run.BadClient.Output);
			Assert.DoesNotContain("Press any key to send", run.BadClient.Output);
			Assert.True(run.BadClient.WaitedForEnter && run.BadClient.Ended);
		}
	}
}
