/*
 * Integration tests that drive the messaging code through real queues and processes. One
 * ServerFixture per test class purges the request queues, starts Server.exe under mono and
 * collects its standard output in a shared, locked StringBuilder. Each test notes the output
 * length before it acts, then either runs Client.exe or sends envelopes itself with SoapSender. It
 * then polls the output from that point until a predicate holds or a minute passes. Assertions
 * split that text into blocks at "----< " and match block headings and body text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Messaging;
using System.Text;
using System.Threading;
using System.Transactions;
using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Addressing;
using Microsoft.Web.Services3.Messaging;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Runs Server.exe as the README does, on queues emptied first, so that no message left over
	/// from an earlier run is taken for one of this run's.
	/// </summary>
	public class ServerFixture : IDisposable
	{
		public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// Appended to by the output-reading thread and read by the tests, so every access locks
		/// it.
		/// </summary>
		public readonly StringBuilder Output = new StringBuilder();
		private Process server;

		public ServerFixture()
		{
			foreach (string name in new string[] { "reqchannel", "reqchannel2", "reqchannel_ack" })
			{
				try
				{
					// Purge drops every message still in the queue; a queue that does not exist
					// throws, which the catch absorbs.
					new MessageQueue(@".\private$\" + name).Purge();
				}
				catch (Exception)
				{
					// a queue never used has nothing to purge
				}
			}
			server = Start(Folder, "Server.exe", Output);
			// No test starts until the server has printed this line; if it does not appear within
			// WaitFor's minute, the fixture fails.
			Assert.Contains("Press any key to exit a server", WaitFor(Output, 0, delegate(string s) { return s.Contains("Press any key to exit a server"); }));
		}

		public void Dispose()
		{
			server.Kill();
		}

		public static Process Start(string folder, string arguments, StringBuilder output)
		{
			// The first argument word is the assembly mono runs, e.g. "Client.exe 2" runs
			// Client.exe with the argument 2.
			ProcessStartInfo info = new ProcessStartInfo("mono", arguments);
			info.WorkingDirectory = folder;
			info.UseShellExecute = false;
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			Process process = new Process();
			process.StartInfo = info;
			// e.Data is null once the stream ends, and AppendLine(null) adds only a line break.
			process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { lock (output) output.AppendLine(e.Data); };
			process.Start();
			// BeginOutputReadLine is only valid after Start, when the redirected stream exists.
			process.BeginOutputReadLine();
			return process;
		}

		/// <summary>
		/// What the process printed after position from, once done holds for it or a minute has
		/// gone by.
		/// </summary>
		public static string WaitFor(StringBuilder output, int from, Predicate<string> done)
		{
			string printed = "";
			// 300 rounds of 200 ms make the minute; done is tried on the empty string first, so a
			// predicate true for "" returns at once.
			for (int i = 0; i < 300 && !done(printed); ++i)
			{
				Thread.Sleep(200);
				lock (output)
					printed = output.ToString(from, output.Length - from);
			}
			return printed;
		}
	}

	public class ServerTests : IClassFixture<ServerFixture>
	{
		private ServerFixture server;

		public ServerTests(ServerFixture server)
		{
			this.server = server;
		}

		private int Position
		{
			// Taken before a test acts, this marks where that test's output begins, so text
			// printed for earlier tests is not matched.
			get { lock (server.Output) return server.Output.Length; }
		}

		private static string[] Blocks(string printed)
		{
			// Text before the first separator is blocks[0]; "x----< A >---- y" gives "x" and "A
			// >---- y".
			return printed.Split(new string[] { "----< " }, StringSplitOptions.None);
		}

		/// <summary>
		/// The TxInfo ids of the messages with the text that went through CustomerInputFilter,
		/// then through MyReceiver.Receive.
		/// </summary>
		private static List<string> TransactionIds(string printed, string text)
		{
			List<string> ids = new List<string>();
			string[] blocks = Blocks(printed);
			for (int i = 0; i + 1 < blocks.Length; ++i)
			{
				if (blocks[i].StartsWith("CustomerInputFilter") && blocks[i].Contains(text)
					&& blocks[i + 1].StartsWith("SoapReceiver") && blocks[i + 1].Contains(text))
				{
					// 10 is the length of "TxInfo[id=", so the id is the text from there to the
					// next comma, e.g. "TxInfo[id=42, ..." gives "42".
					string txInfo = blocks[i + 1].Substring(blocks[i + 1].IndexOf("TxInfo[id=") + 10);
					ids.Add(txInfo.Substring(0, txInfo.IndexOf(',')));
				}
			}
			return ids;
		}

		private static bool Printed(string printed, string header, string text)
		{
			foreach (string block in Blocks(printed))
			{
				// A heading such as "SoapService: Foo" starts its block followed by " >----".
				if (block.StartsWith(header + " >----") && block.Contains(text))
					return true;
			}
			return false;
		}

		private string WaitFor(int from, Predicate<string> done)
		{
			return ServerFixture.WaitFor(server.Output, from, done);
		}

		private static void Send(string to, string queue, string action, string text, ReplyTo replyTo)
		{
			SoapEnvelope envelope = new SoapEnvelope();
			// Qualified because System.Action is also in scope; the string converts through the
			// implicit operator.
			envelope.Context.Addressing.Action = (Microsoft.Web.Services3.Addressing.Action)action;
			envelope.Context.Addressing.ReplyTo = replyTo;
			envelope.SetBodyObject(text);
			// The URI "to" becomes wsa:To, which picks the receiver; the via picks the queue
			// localhost\private$\queue. An ambient TransactionScope makes this send part of it.
			new SoapSender(new EndpointReference(new Uri(to), new Uri("soap.msmq://localhost/private/" + queue))).Send(envelope);
		}

		[Fact]
		public void ClientSendsEveryMessageToServer()
		{
			int from = Position;
			StringBuilder clientOutput = new StringBuilder();
			Process client = ServerFixture.Start(ServerFixture.Folder, "Client.exe 2", clientOutput);
			try
			{
				string echo = string.Format("ServiceEcho: [{0}] Hello world", client.Id);
				// This waits only for the DTC message; the other assertions check whatever had
				// been printed by then.
				string printed = WaitFor(from, delegate(string s) { return TransactionIds(s, "This is DTC transactional message").Count > 0; });
				// The client loops, so each of its messages is printed again and again.
				string clientPrinted = ServerFixture.WaitFor(clientOutput, 0, delegate(string s) { return s.Contains(echo); });

				Assert.NotEmpty(TransactionIds(printed, "id=0, Say: Hi, Alex"));
				Assert.NotEmpty(TransactionIds(printed, "id=1, Say: Hi, Alex"));
				Assert.Contains("My filter ABC</wc:someID>", printed);
				Assert.Contains(">urn:myReceiver</wsa:To>", printed);
				// The escaped "&lt;" shows that a string holding "<text id=" was serialized as the
				// body.
				Assert.True(Printed(printed, "SoapService: Foo", "<string>&lt;text id="));
				Assert.True(Printed(printed, "SoapService: Bar", "Hello world"));
				Assert.Contains(echo, clientPrinted);
				// The count given as the argument replaces numberOfTestLoops (3).
				Assert.DoesNotContain("Sending message #2", clientPrinted);
			}
			finally
			{
				client.Kill();
			}
		}

		[Fact]
		public void ClientSendsItsMessagesInOneQueueTransaction()
		{
			// A copy of the client's folder with multipleTransactionalMessages set to true.
			string folder = Path.Combine(Path.GetTempPath(), "client-" + Guid.NewGuid());
			Directory.CreateDirectory(folder);
			foreach (string name in new string[] { "Client.exe", "Microsoft.Web.Services3.dll" })
				File.Copy(Path.Combine(ServerFixture.Folder, name), Path.Combine(folder, name));
			// Replace needs this exact attribute text; if the config spells it otherwise, it is
			// copied unchanged.
			File.WriteAllText(Path.Combine(folder, "Client.exe.config"), File.ReadAllText(Path.Combine(ServerFixture.Folder, "Client.exe.config"))
				.Replace("\"multipleTransactionalMessages\" value=\"false\"", "\"multipleTransactionalMessages\" value=\"true\""));

			int from = Position;
			Process client = ServerFixture.Start(folder, "Client.exe 3", new StringBuilder());
			try
			{
				// Mono's ReadKey does not wait on redirected input: the transaction is committed.
				Predicate<string> shared = delegate(string s)
				{
					foreach (string id in TransactionIds(s, "id=0, Say: Hi, Alex"))
					{
						if (TransactionIds(s, "id=1, Say: Hi, Alex").Contains(id) && TransactionIds(s, "id=2, Say: Hi, Alex").Contains(id))
							return true;
					}
					return false;
				};
				// WaitFor also returns on timeout, so the predicate is checked again on the text
				// it returns.
				Assert.True(shared(WaitFor(from, shared)));
			}
			finally
			{
				client.Kill();
			}
		}

		[Fact]
		public void AmbientTransactionDeliversOnlyWhenComplete()
		{
			string marker = Guid.NewGuid().ToString();
			int from = Position;
			// Disposing without Complete rolls back, and the enlisted queue transaction is
			// aborted, so this message never reaches the queue.
			using (new TransactionScope())
				Send("urn:myReceiver", "reqchannel", "myReceiver", "rolled back " + marker, null);
			using (TransactionScope scope = new TransactionScope())
			{
				Send("urn:myReceiver", "reqchannel", "myReceiver", "completed " + marker, null);
				scope.Complete();
			}

			// Only the completed message is waited for; the second assertion relies on the
			// rolled-back one never having been queued.
			string printed = WaitFor(from, delegate(string s) { return TransactionIds(s, "completed " + marker).Count > 0; });
			Assert.NotEmpty(TransactionIds(printed, "completed " + marker));
			Assert.DoesNotContain("rolled back " + marker, printed);
		}

		[Fact]
		public void MessageToSecondQueueReachesMyReceiver()
		{
			string marker = Guid.NewGuid().ToString();
			int from = Position;
			Send("urn:myReceiver2", "reqchannel2", "myReceiver", marker, null);

			Assert.NotEmpty(TransactionIds(WaitFor(from, delegate(string s) { return TransactionIds(s, marker).Count > 0; }), marker));
		}

		[Fact]
		public void EchoReplyIsDispatchedToEchoResponse()
		{
			string marker = Guid.NewGuid().ToString();
			int from = Position;
			// The reply goes to the same queue and address with the action "Echo" + "Response", so
			// the service handles its own EchoResponse.
			Send("urn:myService", "reqchannel", "Echo", marker,
				new ReplyTo(new EndpointReference(new Uri("urn:myService"), new Uri("soap.msmq://localhost/private/reqchannel"))));

			string expected = "ServiceEcho: " + marker;
			Assert.True(Printed(WaitFor(from, delegate(string s) { return Printed(s, "SoapService: EchoResponse", expected); }), "SoapService: EchoResponse", expected));
		}

		[Fact]
		public void UnknownAddressOrActionFailsDispatch()
		{
			string marker = Guid.NewGuid().ToString();
			int from = Position;
			// No receiver is registered for urn:nobody, so the listener casts and calls on null
			// and the exception ends in OnDispatchFailed. "NoSuchMethod" makes SoapService.Receive
			// throw; that also ends in OnDispatchFailed.
			Send("urn:nobody", "reqchannel2", "myReceiver", "address " + marker, null);
			Send("urn:myService", "reqchannel", "NoSuchMethod", "action " + marker, null);

			Predicate<string> failed = delegate(string s)
			{
				// The ">" before each text matches it right after the opening tag of the
				// serialized string body.
				return Printed(s, "Dispatch Failed!", ">address " + marker) && Printed(s, "Dispatch Failed!", ">action " + marker);
			};
			Assert.True(failed(WaitFor(from, failed)));
		}
	}
}
