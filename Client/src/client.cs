/*
 * A console program that sends SOAP messages over MSMQ queues with the WSE messaging classes,
 * repeating the whole run each time a key is pressed. Main reads its settings, sends numbered
 * one-way messages through a SoapSender, and can group them in one MessageQueueTransaction passed
 * in each envelope's context. It then calls one-way and request/response operations through
 * MyClient, and a transactional one-way send through MyTxClient. The finally block aborts a
 * transaction that is still pending and disposes it. SimpleClient spreads one send over
 * thread-pool workers, each holding a dependent clone of the ambient transaction.
 */
using System;
using System.Configuration;
using System.Messaging;
using System.Transactions;
using System.Diagnostics;
using System.Threading;
using System.Xml;
using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Addressing;
using Microsoft.Web.Services3.Messaging;

namespace Client
{
	class Client
	{
		[STAThread]
		static void Main(string[] args)
		{
			// Declared outside the try so the finally block can abort and dispose it.
			MessageQueueTransaction mqTx = null;
			int currentPID = Process.GetCurrentProcess().Id;
			Console.WriteLine(string.Format("ProcessId = {0}", currentPID));

			while (true)
			{
				try
				{
					// 1. Get a number of testing loops
					string defaultLoops = ConfigurationManager.AppSettings["numberOfTestLoops"];
					// A first command-line argument overrides the config value, so "client 10"
					// sends 10 messages. A missing setting converts to 0 and sends none; a
					// non-numeric value throws and is printed by the catch.
					int numberOfTestLoops = System.Convert.ToInt32(args.Length == 0 ? defaultLoops : args[0]);

					// 2. Get a break point status
					bool breakpointInTestLoop = System.Convert.ToBoolean(ConfigurationManager.AppSettings["breakpointInTestLoop"]);
					// A missing setting converts to false, so messages are sent without a shared
					// transaction.
					bool multipleTransactionalMessages = System.Convert.ToBoolean(ConfigurationManager.AppSettings["multipleTransactionalMessages"]);

					// 3. Create an endpoint reference to a DESTINATION   
					      EndpointReference myDest = new EndpointReference(new Uri("urn:myReceiver"), new Uri("soap.msmq://localhost/private/reqchannel")); // via localhost (static)
					      // Used below as the ReplyTo address for the Foo envelope.
					      EndpointReference myAck = new EndpointReference(new Uri("urn:myAck"), new Uri("soap.msmq://localhost/private/reqchannel_ack")); // via localhost (static)
							       SoapSender mySender = new SoapSender(myDest);
							       // The someID element is carried with the destination address on
							       // messages from this sender.
							       mySender.Destination.ReferenceProperties = CreateReferenceProperties("My filter ABC");


							       if (multipleTransactionalMessages)
							       {
								       // One transaction spans every send in the loop, so they are
								       // committed or aborted together.
								       mqTx = new MessageQueueTransaction();
								       mqTx.Begin();
							       }

							       for (int i = 0; i < numberOfTestLoops; ++i)
							       {
								       Console.WriteLine(String.Format("Sending message #{0} via {1}", i, myDest.Via.Value));

								       // Pauses before each message until Enter is pressed.
								       if (breakpointInTestLoop) Console.ReadLine();

								       SoapEnvelope soap = new SoapEnvelope();
								       soap.Context.Addressing.Action = "myReceiver";
								       soap.SetBodyObject(String.Format("id={0}, Say: Hi, Alex", i));

								       // Carries the shared transaction, or null when
								       // multipleTransactionalMessages is false.
								       soap.Context.Add("MessageQueueTransaction", mqTx);
								       mySender.Send(soap);
							       }

							       if (multipleTransactionalMessages)
							       {
								       Console.WriteLine("\nPress 'a' key to abort transaction or any key to continue");
								       // After an abort the status is no longer Pending, so the
								       // commit below is skipped.
								       if (Console.ReadKey(true).Key == ConsoleKey.A)
								       {
									       if (mqTx != null)
										       mqTx.Abort();
								       }
							       }

							       // Commits only a transaction still pending; with the setting
							       // off, mqTx is null here on the first pass.
							       if (mqTx != null && mqTx.Status == MessageQueueTransactionStatus.Pending)
								       mqTx.Commit();


							       // Uses the same queue as myDest; only the logical address
							       // differs.
							       EndpointReference myDest2 = new EndpointReference(new Uri("urn:myService"), new Uri("soap.msmq://localhost/private/reqchannel"));
							       MyClient mc = new MyClient(myDest2);
							       mc.Destination.ReferenceProperties = CreateReferenceProperties("My filter ABC");

							       SoapEnvelope soap2 = new SoapEnvelope();
							       soap2.Context.Addressing.Action = "myService";
							       soap2.Context.Addressing.ReplyTo = new ReplyTo(myAck);
							       // A new Guid each run keeps each Foo message distinct.
							       soap2.SetBodyObject(String.Format("<text id={0}><Say>Hi, Alex</Say></text>", System.Guid.NewGuid()));

							       mc.Foo(soap2);
							       mc.Bar("Hello world");


							       Console.WriteLine("Request/Response test....");
							       // The process id in the text shows which client a reply came
							       // back to.
							       string echo = mc.Echo(string.Format("[{0}] Hello world", currentPID));
							       ConsoleColor oldColor = Console.ForegroundColor;
							       Console.ForegroundColor = ConsoleColor.Green;
							       Console.WriteLine(echo);
							       Console.ForegroundColor = oldColor;

							//
							// Transaction Test
							//

							MyTxClient myTx = new MyTxClient(myDest);
							myTx.Destination.ReferenceProperties = CreateReferenceProperties("My filter ABC");
							myTx.Bar("This is DTC transactional message");
				}
				catch (Exception ex)
				{
					// Any failure is printed and the loop goes on to the next prompt.
					Console.WriteLine(ex);
				}
				finally
				{
					if (mqTx != null)
					{
						// Still pending only if an exception skipped the commit or abort above.
						if (mqTx.Status == MessageQueueTransactionStatus.Pending)
							mqTx.Abort();

						mqTx.Dispose();
					}
				}

				Console.WriteLine("\nPress any key to test again");
				Console.ReadKey(true);
			}
		}

		/// <summary>
		/// The text is inserted without escaping, so a value containing &lt; or &amp; makes LoadXml
		/// throw.
		/// </summary>
		static private ReferenceProperties CreateReferenceProperties(string text)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(
				string.Format(@"<wsa:ReferenceProperties xmlns:wsa='http://schemas.xmlsoap.org/ws/2004/08/addressing'>
							<wc:someID xmlns:wc='http://no.go'>{0}</wc:someID>
						  </wsa:ReferenceProperties>", text));
			return new ReferenceProperties(doc.DocumentElement);
		}

	}

	/// <summary>
	/// Foo and Bar send one-way; Echo sends and then waits for the reply.
	/// </summary>
	class MyClient : SoapClient
	{
		public MyClient(EndpointReference destination)
			: base(destination)
		{
		}

		public MyClient(Uri address, Uri via)
			: base(new EndpointReference(address, via))
		{
		}

		[SoapMethod("Foo")]
		public void Foo(SoapEnvelope envelope)
		{
			this.SendOneWay("Foo", envelope);
		}

		[SoapMethod("Bar")]
		public void Bar(string text)
		{
			this.SendOneWay("Bar", text);
		}

		[SoapMethod("Echo")]
		public string Echo(string text)
		{
			EndpointReference ackDest = new EndpointReference(new Uri("urn:myClient"), new Uri("soap.msmq://localhost/private/reqchannel_ack"));

			SoapEnvelope requestEnvelope = new SoapEnvelope();
			requestEnvelope.SetBodyObject(text);
			// The reply is sent to the ack queue, addressed as urn:myClient.
			requestEnvelope.Context.Addressing.ReplyTo = new ReplyTo(ackDest);
			SoapEnvelope responseEnvelope = this.SendRequestResponse("Echo", requestEnvelope);

			// The reply body must deserialize as a string.
			return (string)responseEnvelope.GetBodyObject(typeof(string));
		}
	}

	class SimpleClient : SoapClient
	{
		public SimpleClient(EndpointReference destination)
			: base(destination)
		{
		}

		public SimpleClient(Uri address, Uri via)
			: base(new EndpointReference(address, via))
		{
		}

		/// <summary>
		/// Bundles what one worker needs, because QueueUserWorkItem passes a single object.
		/// </summary>
		internal class MyState
		{
			public DependentTransaction dtx;
			public string ticketId;
			public string text;
			public int index;
		}

		[SoapMethod("Bar")]
		public string[] Bar(string text)
		{
			int loops = 5;
			string[] tickets = new string[loops];
			// The 20-second timeout covers all five workers, since the commit waits for them.
			using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, TimeSpan.FromSeconds(20.0)))
			{
				// 5 multiple enlisted dependent transactions
				for (int i = 0; i < loops; ++i)
				{
					MyState state = new MyState();
					// With BlockCommitUntilComplete, disposing the outer scope blocks its commit
					// until every clone has completed.
					state.dtx = Transaction.Current.DependentClone(DependentCloneOption.BlockCommitUntilComplete);
					state.ticketId = System.Guid.NewGuid().ToString();
					state.text = text;
					state.index = i;

					ThreadPool.QueueUserWorkItem(new WaitCallback(MyWorker), state);

					// Tickets are recorded at once, so Bar returns them without waiting for the
					// sends themselves.
					tickets[i] = state.ticketId;
				}

				scope.Complete();
			}

			return tickets;
		}

		public void MyWorker(object state)
		{
			try
			{
				MyState myState = state as MyState;

				// Makes the dependent clone ambient on this pool thread, so the send enlists in
				// it.
				using (TransactionScope scope = new TransactionScope(myState.dtx))
				{
					string body = myState.index + ", " + myState.ticketId + ": " + myState.text;
					// The five workers share this client's destination, so each sets its ticket
					// and sends under one lock: no other ticket can replace it in between.
					lock (base.Destination)
					{
						base.Destination.ReferenceProperties = WorkflowContext(myState.ticketId);
						this.SendOneWay("Bar", body);
					}

					Console.WriteLine("Press key 'a' to abort this workflow or any key to continue ...");
					// Throwing skips both Complete calls, so this scope rolls back the transaction
					// shared by all five workers.
					if (Console.ReadKey(true).Key == ConsoleKey.A)
						throw new Exception("The workflow has been aborted");
					scope.Complete();
				}
				// Must follow the inner scope; this releases the outer commit that is waiting on
				// this clone.
				myState.dtx.Complete();
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex);
			}
		}

		[SoapMethod("Echo")]
		public void Echo(string text)
		{
			EndpointReference re = new EndpointReference(new Uri("urn:myReceiver"));
			re.Via = new Uri("soap.msmq://localhost/private/reqchannel");

			SoapEnvelope soap = new SoapEnvelope();
			soap.SetBodyObject(text);
			// The reply goes to the request queue, addressed as urn:myReceiver.
			soap.Context.Addressing.ReplyTo = new ReplyTo(re);
			this.SendOneWay("Echo", soap);
		}

		// Add TicketID Context
		private ReferenceProperties WorkflowContext(string ticketId)
		{
			XmlDocument doc = new XmlDocument();
			string ns = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
			// A Guid string holds only hex digits and hyphens, so it needs no XML escaping.
			doc.LoadXml(
				string.Format(@"<wsa:ReferenceProperties xmlns:wsa='{0}'>
							<ticketId>{1}</ticketId>
						  </wsa:ReferenceProperties>", ns, ticketId));
			return new ReferenceProperties(doc.DocumentElement);
		}

	}

	class MyTxClient : SoapClient
	{
		public MyTxClient(EndpointReference destination)
			: base(destination)
		{
		}

		// RequiresNew
		[SoapMethod("Bar")]
		public void Bar(string text)
		{
			try
			{
				// RequiresNew starts a transaction separate from any ambient one, with a 60-second
				// timeout. A failure here only reaches the trace output, not the console.
				using (TransactionScope scope = new TransactionScope(TransactionScopeOption.RequiresNew, TimeSpan.FromSeconds(60.0)))
				{
					this.SendOneWay("Bar", text);
					scope.Complete();
				} // of TransactionScope
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.Message);
			}
		}
	}
}
