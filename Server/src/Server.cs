/*
 * Hosts SOAP messaging over two private MSMQ queues with WSE 3.0 and prints each incoming message
 * to the console in color. Main subscribes to dispatch failures, then registers three endpoints.
 * One shared MyReceiver instance serves two of them and runs each message through
 * CustomerInputFilter before Receive. A MyService instance serves the third and dispatches by
 * action to its Foo, Bar, Echo and EchoResponse methods. Every console writer takes the same
 * static lock and restores the previous foreground color, so colored blocks from concurrent
 * deliveries don't interleave.
 */
using System;

using System.IO;
using System.Xml;
using System.Text;

using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Addressing;


using Microsoft.Web.Services3.Messaging;


namespace Server
{
	class Server
	{
		/// <summary>
		/// Shared lock taken by every console writer in this class, so a header, its body and the
		/// color reset are printed as one uninterrupted block.
		/// </summary>
		static string strSync = "";

		[STAThread]
		static void Main(string[] args)
		{
			try
			{
				// Subscribed before any endpoint is added, so the handler is in place before queue
				// listening starts.
				SoapTransport.DispatchFailed += new SoapTransport.DispatchFailedEventHandler(OnDispatchFailed);

				MyReceiver myReceiver = new MyReceiver();
				// This endpoint and endpoint_2 share the reqchannel queue and are told apart only
				// by their urn address.
				Microsoft.Web.Services3.Addressing.EndpointReference endpoint_1 = new Microsoft.Web.Services3.Addressing.EndpointReference(
					new Uri("urn:myReceiver"),
					new Uri("soap.msmq://localhost/private/reqchannel"));
				SoapReceivers.Add(endpoint_1, myReceiver);


				EndpointReference endpoint_2 = new EndpointReference(
					new Uri("urn:myService"),
					new Uri("soap.msmq://localhost/private/reqchannel"));
				SoapReceivers.Add(endpoint_2, new MyService());

				EndpointReference endpoint_3 = new EndpointReference(
					new Uri("urn:myReceiver2"),
					new Uri("soap.msmq://localhost/private/reqchannel2"));
				// The same myReceiver object also serves reqchannel2, so its pipeline and Receive
				// run for messages from both queues.
				SoapReceivers.Add(endpoint_3, myReceiver);


				Console.WriteLine("Press any key to exit a server ...");
			}
			catch(Exception ex)
			{
				Console.WriteLine( ex );
			}
			finally
			{
				// Waits for Enter whether registration succeeded or threw; the receivers keep
				// handling messages while it waits.
				Console.ReadLine();
				// The queue provider's threads would keep the process alive after Main returns.
				Environment.Exit(0);
			}
		}

		/// <summary>
		/// Runs when an incoming message could not be dispatched, and prints the failed envelope in
		/// red.
		/// </summary>
		static  void OnDispatchFailed(object sender, Microsoft.Web.Services3.Messaging.SoapTransport.DispatchFailedEventArgs e)
		{
			lock ( strSync )
			{
				ConsoleColor consoleColor = Console.ForegroundColor;

				Console.ForegroundColor = ConsoleColor.DarkRed;
				Console.WriteLine( "----< Dispatch Failed! >----" );

				Console.ForegroundColor = ConsoleColor.Red;
				Console.WriteLine( OutputXmlLayout( e.Message.OuterXml ) );

				Console.WriteLine( "" );
				Console.ForegroundColor = consoleColor;	// reset
			}
		}
		/// <summary>
		/// Raw receiver whose pipeline has input filters only, with null for output, so each
		/// message reaches CustomerInputFilter before Receive.
		/// </summary>
		private class MyReceiver : SoapReceiver
		{
			public	MyReceiver()
			{
				// Add a pipeline that will be executed on a per-receiver basis
				System.Collections.ObjectModel.Collection <Microsoft.Web.Services3.SoapFilter> inFilters = new System.Collections.ObjectModel.Collection<Microsoft.Web.Services3.SoapFilter>();
				inFilters.Add(new CustomerInputFilter());
				this.Pipeline = new Microsoft.Web.Services3.Pipeline(inFilters, null);
			}

			protected override void Receive(SoapEnvelope message)
			{
				lock ( strSync )
				{
					ConsoleColor consoleColor = Console.ForegroundColor;
					Console.ForegroundColor = ConsoleColor.DarkYellow;
					Console.WriteLine( "----< SoapReceiver >----" );

					Console.ForegroundColor = ConsoleColor.Magenta;
					// Prints the transaction details carried in the message context next to the
					// envelope.
					String strMsg = String.Format( "TxInfo[id={0}, IsFirst={1}, IsLast={2}, Acknowledgment={3}]",
						message.Context[ "TransactionId" ],
						message.Context[ "IsFirstInTransaction" ],
						message.Context[ "IsLastInTransaction" ],
						message.Context[ "Acknowledgment" ]);

					Console.WriteLine( strMsg );

					Console.ForegroundColor = ConsoleColor.Yellow;
					Console.WriteLine( OutputXmlLayout( message.OuterXml ) );

					Console.WriteLine( "" );
					Console.ForegroundColor = consoleColor;	// reset
				}
			}
		}

		/// <summary>
		/// Logs the envelope and returns Continue so the pipeline hands it on to the receiver.
		/// </summary>
		public class CustomerInputFilter : SoapFilter
		{
			public override SoapFilterResult ProcessMessage(Microsoft.Web.Services3.SoapEnvelope envelope)
			{
				if ( envelope == null )
					throw new ArgumentNullException("No envelope!");

				lock ( strSync )
				{
					ConsoleColor consoleColor = Console.ForegroundColor;
					Console.ForegroundColor = ConsoleColor.DarkCyan;
					Console.WriteLine( "----< CustomerInputFilter: >----" );

					Console.ForegroundColor = ConsoleColor.Cyan;
					Console.WriteLine( OutputXmlLayout( envelope.OuterXml ) );

					Console.WriteLine( "" );
					Console.ForegroundColor = consoleColor;	// reset
				}

				return SoapFilterResult.Continue;
			}
		}

		static private Microsoft.Web.Services3.Addressing.ReferenceProperties CreateReferenceProperties( String text )
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml( String.Format(@"<wsa:ReferenceProperties xmlns:wsa='http://schemas.xmlsoap.org/ws/2004/08/addressing'>
							<wc:someID xmlns:wc='http://no.go'>{0}</wc:someID>
						  </wsa:ReferenceProperties>",text) );
			return new Microsoft.Web.Services3.Addressing.ReferenceProperties(doc.DocumentElement);
		}

		/// <summary>
		/// Reparses the XML and rewrites it indented by three spaces per level. For example,
		/// "&lt;a&gt;&lt;b/&gt;&lt;/a&gt;" becomes "&lt;a&gt;", then "&lt;b /&gt;" on its own line
		/// indented three spaces, then "&lt;/a&gt;". Malformed input makes LoadXml throw.
		/// </summary>
		static private string OutputXmlLayout( string strSource )
		{
			StringBuilder sb = new StringBuilder();

			using ( StringWriter sw = new StringWriter( sb ) )
			{
				XmlTextWriter writer = new XmlTextWriter( sw );
				writer.Indentation = 3;
				writer.Formatting = Formatting.Indented;

				XmlDocument doc = new XmlDocument();
				// A null resolver keeps parsing from fetching any external resource the message
				// refers to.
				doc.XmlResolver = null;
				doc.LoadXml( strSource );
				doc.Save( writer );

				writer.Flush();
				writer.Close();
			}

			return sb.ToString();
		}

		/// <summary>
		/// Each incoming message is routed by its action to the method whose SoapMethod name
		/// matches.
		/// </summary>
		private class MyService : SoapService
		{
			[SoapMethod("Foo")]
			public void Foo(SoapEnvelope envelope)
			{
				lock ( strSync )
				{
					ConsoleColor consoleColor = Console.ForegroundColor;
					Console.ForegroundColor = ConsoleColor.DarkYellow;
					Console.WriteLine( "----< SoapService: Foo >----" );

					Console.ForegroundColor = ConsoleColor.Yellow;
					Console.WriteLine( OutputXmlLayout( envelope.OuterXml ) );

					Console.WriteLine( "" );
					Console.ForegroundColor = consoleColor;	// reset
				}
			}

			/// <summary>
			/// Receives the deserialized body text instead of the raw envelope that Foo gets.
			/// </summary>
			[SoapMethod("Bar")]
			public void Bar(String text) // or you can pass envelope as a first parameter.
			{
				lock ( strSync )
				{
					ConsoleColor consoleColor = Console.ForegroundColor;
					Console.ForegroundColor = ConsoleColor.DarkYellow;
					Console.WriteLine( "----< SoapService: Bar >----" );

					Console.ForegroundColor = ConsoleColor.Yellow;
					Console.WriteLine( text );

					Console.WriteLine( "" );
					Console.ForegroundColor = consoleColor;	// reset
				}
			}

			[SoapMethod("Echo")]
			public string Echo(String text)
			{
				lock ( strSync )
				{
					ConsoleColor consoleColor = Console.ForegroundColor;
					Console.ForegroundColor = ConsoleColor.DarkYellow;
					Console.WriteLine( "----< SoapService: Echo >----" );

					Console.ForegroundColor = ConsoleColor.Yellow;
					Console.WriteLine( text );

					Console.WriteLine( "" );
					Console.ForegroundColor = consoleColor;	// reset
				}
				// For example, "hi" yields "ServiceEcho: hi".
				return "ServiceEcho: " + text;
			}

			[SoapMethod("EchoResponse")]
			public void	EchoResponse(String text)
			{
				lock ( strSync )
				{
					ConsoleColor consoleColor = Console.ForegroundColor;
					Console.ForegroundColor = ConsoleColor.DarkYellow;
					Console.WriteLine( "----< SoapService: EchoResponse >----" );

					Console.ForegroundColor = ConsoleColor.Yellow;
					Console.WriteLine( text );

					Console.WriteLine( "" );
					Console.ForegroundColor = consoleColor;	// reset
				}
			}
		}
	}
}
