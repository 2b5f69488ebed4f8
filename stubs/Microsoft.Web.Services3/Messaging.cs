// Stand-in for Microsoft WSE 3.0 (Microsoft.Web.Services3.Messaging): the soap.msmq transport over
// System.Messaging, senders, clients, receivers and their dispatch, with only the members that the
// client and the server call.
using System;
using System.Collections;
using System.IO;
using System.Messaging;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Transactions;
using Microsoft.Web.Services3.Addressing;

namespace Microsoft.Web.Services3.Messaging
{
	/// <summary>
	/// Sends envelopes to the queue of its destination's via.
	/// </summary>
	public class SoapSender
	{
		private EndpointReference destination;

		public SoapSender(EndpointReference destination)
		{
			this.destination = destination;
		}

		public EndpointReference Destination
		{
			get { return destination; }
		}

		/// <summary>
		/// soap.msmq://host/private/name is the queue host\private$\name.
		/// </summary>
		internal static string QueuePath(Uri via)
		{
			return via.Host + via.AbsolutePath.Replace("/private/", "/private$/").Replace('/', '\\');
		}

		/// <summary>
		/// Sends the envelope's XML in the MessageQueueTransaction of its context when there is one,
		/// else in the ambient transaction, else as a single-message transaction.
		/// </summary>
		public void Send(SoapEnvelope envelope)
		{
			envelope.Context.Addressing.Write(envelope, destination);

			Message message = new Message();
			message.BodyStream = new MemoryStream(Encoding.UTF8.GetBytes(envelope.OuterXml));
			using (MessageQueue queue = new MessageQueue(QueuePath(destination.Via.Value)))
			{
				MessageQueueTransaction mqTx = envelope.Context["MessageQueueTransaction"] as MessageQueueTransaction;
				if (mqTx != null)
					queue.Send(message, mqTx);
				else if (Transaction.Current != null)
				{
					// Mono has no Automatic transactions: the send is done in a queue transaction of
					// its own, which the ambient transaction commits or aborts.
					mqTx = new MessageQueueTransaction();
					mqTx.Begin();
					queue.Send(message, mqTx);
					Transaction.Current.EnlistVolatile(new QueueEnlistment(mqTx), EnlistmentOptions.None);
				}
				else
					queue.Send(message, MessageQueueTransactionType.Single);
			}
		}

		private class QueueEnlistment : IEnlistmentNotification
		{
			private MessageQueueTransaction mqTx;

			public QueueEnlistment(MessageQueueTransaction mqTx)
			{
				this.mqTx = mqTx;
			}

			public void Prepare(PreparingEnlistment preparingEnlistment)
			{
				preparingEnlistment.Prepared();
			}

			public void Commit(Enlistment enlistment)
			{
				mqTx.Commit();
				enlistment.Done();
			}

			public void Rollback(Enlistment enlistment)
			{
				mqTx.Abort();
				enlistment.Done();
			}

			public void InDoubt(Enlistment enlistment)
			{
				Rollback(enlistment);
			}
		}
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class SoapMethodAttribute : Attribute
	{
		internal string Action;

		public SoapMethodAttribute(string action)
		{
			Action = action;
		}
	}

	/// <summary>
	/// Sends for methods marked [SoapMethod]: the action is that of the calling method.
	/// </summary>
	public abstract class SoapClient
	{
		// How long SendRequestResponse waits for the reply.
		private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(30.0);

		private EndpointReference destination;

		protected SoapClient(EndpointReference destination)
		{
			this.destination = destination;
		}

		public EndpointReference Destination
		{
			get { return destination; }
		}

		/// <summary>
		/// Sends an envelope, or an object as the body of a new one, with the SoapMethod action of
		/// the method named.
		/// </summary>
		protected void SendOneWay(string methodName, object obj)
		{
			SoapEnvelope envelope = obj as SoapEnvelope;
			if (envelope == null)
			{
				envelope = new SoapEnvelope();
				envelope.SetBodyObject(obj);
			}

			SoapMethodAttribute method = (SoapMethodAttribute)Attribute.GetCustomAttribute(GetType().GetMethod(methodName), typeof(SoapMethodAttribute));
			envelope.Context.Addressing.Action = method.Action;
			new SoapSender(destination).Send(envelope);
		}

		/// <summary>
		/// Sends, then returns the next message on the ReplyTo queue; throws when none comes in time.
		/// </summary>
		protected SoapEnvelope SendRequestResponse(string methodName, SoapEnvelope envelope)
		{
			SendOneWay(methodName, envelope);
			using (MessageQueue queue = new MessageQueue(SoapSender.QueuePath(envelope.Context.Addressing.ReplyTo.Via.Value)))
				return SoapReceivers.Receive(queue, ReplyTimeout);
		}
	}

	public abstract class SoapReceiver
	{
		private Pipeline pipeline;

		public Pipeline Pipeline
		{
			get { return pipeline; }
			set { pipeline = value; }
		}

		protected abstract void Receive(SoapEnvelope message);

		/// <summary>
		/// The input filters of the pipeline, then Receive unless a filter stops the message.
		/// </summary>
		internal void ProcessMessage(SoapEnvelope message)
		{
			if (pipeline == null || pipeline.ProcessInputMessage(message))
				Receive(message);
		}
	}

	/// <summary>
	/// Calls the [SoapMethod] method named by the action; a value that it returns is sent to the
	/// request's ReplyTo.
	/// </summary>
	public abstract class SoapService : SoapReceiver
	{
		protected override void Receive(SoapEnvelope message)
		{
			string action = message.Context.Addressing.Action.Value;
			foreach (MethodInfo method in GetType().GetMethods())
			{
				SoapMethodAttribute attribute = (SoapMethodAttribute)Attribute.GetCustomAttribute(method, typeof(SoapMethodAttribute));
				if (attribute == null || attribute.Action != action)
					continue;

				Type parameterType = method.GetParameters()[0].ParameterType;
				object result = method.Invoke(this, new object[] { parameterType == typeof(SoapEnvelope) ? message : message.GetBodyObject(parameterType) });
				if (method.ReturnType != typeof(void) && message.Context.Addressing.ReplyTo != null)
				{
					SoapEnvelope reply = new SoapEnvelope();
					reply.SetBodyObject(result);
					reply.Context.Addressing.Action = action + "Response";
					reply.Context.Addressing.RelatesTo = message.Context.Addressing.MessageID;
					new SoapSender(message.Context.Addressing.ReplyTo).Send(reply);
				}
				return;
			}
			throw new InvalidOperationException("No SoapMethod for the action " + action);
		}
	}

	/// <summary>
	/// Receivers by queue: one background listener per queue, each message to the receiver
	/// registered for its To.
	/// </summary>
	public static class SoapReceivers
	{
		private static Hashtable queues = new Hashtable();

		public static void Add(EndpointReference endpoint, SoapReceiver receiver)
		{
			string path = SoapSender.QueuePath(endpoint.Via.Value);
			lock (queues)
			{
				Hashtable receivers = (Hashtable)queues[path];
				bool listening = receivers != null;
				if (!listening)
					queues[path] = receivers = Hashtable.Synchronized(new Hashtable());
				receivers[endpoint.Address] = receiver;

				if (!listening)
				{
					Thread listener = new Thread(delegate() { Listen(path, receivers); });
					listener.IsBackground = true;
					listener.Start();
				}
			}
		}

		private static void Listen(string path, Hashtable receivers)
		{
			MessageQueue queue = new MessageQueue(path);
			while (true)
			{
				SoapEnvelope envelope = Receive(queue, MessageQueue.InfiniteTimeout);
				try
				{
					// No receiver for the To, or a receiver that throws: the dispatch failed.
					((SoapReceiver)receivers[envelope.Context.Addressing.To]).ProcessMessage(envelope);
				}
				catch (Exception)
				{
					SoapTransport.OnDispatchFailed(envelope);
				}
			}
		}

		/// <summary>
		/// Takes the next message from the queue as an envelope, with its addressing headers and
		/// the transaction details of the queue message in its context.
		/// </summary>
		internal static SoapEnvelope Receive(MessageQueue queue, TimeSpan timeout)
		{
			Message message = queue.Receive(timeout);
			SoapEnvelope envelope = new SoapEnvelope();
			message.BodyStream.Position = 0;
			envelope.Load(message.BodyStream);

			envelope.Context.Add("TransactionId", message.TransactionId);
			envelope.Context.Add("IsFirstInTransaction", message.IsFirstInTransaction);
			envelope.Context.Add("IsLastInTransaction", message.IsLastInTransaction);
			envelope.Context.Add("Acknowledgment", message.Acknowledgment);
			envelope.Context.Addressing.Read(envelope);
			return envelope;
		}
	}

	public class SoapTransport
	{
		public delegate void DispatchFailedEventHandler(object sender, DispatchFailedEventArgs e);

		public static event DispatchFailedEventHandler DispatchFailed;

		public class DispatchFailedEventArgs : EventArgs
		{
			private SoapEnvelope message;

			internal DispatchFailedEventArgs(SoapEnvelope message)
			{
				this.message = message;
			}

			public SoapEnvelope Message
			{
				get { return message; }
			}
		}

		internal static void OnDispatchFailed(SoapEnvelope message)
		{
			DispatchFailedEventHandler handler = DispatchFailed;
			if (handler != null)
				handler(null, new DispatchFailedEventArgs(message));
		}
	}
}
