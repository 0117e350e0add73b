/*
 * Bar enters a COM+ service domain with a new transaction, a 20-second timeout and tracking
 * enabled, then sends the message one-way. It votes to commit on success, votes to abort and
 * traces the message on failure, and always leaves the domain.
 */
using System;
using System.EnterpriseServices;
using System.Diagnostics;

using Microsoft.Web.Services2;
using Microsoft.Web.Services2.Addressing;
using Microsoft.Web.Services2.Messaging;


namespace Client
{
	class MyTxClient : SoapClient
	{
		public MyTxClient(EndpointReference destination)
			:
			base(destination)
		{
		}

		[SoapMethod("Bar")]
		public void Bar(string text)
		{
			try
			{
				ServiceConfig config = new ServiceConfig();
				config.Transaction = TransactionOption.RequiresNew;
				config.TransactionTimeout = 20; // seconds
				config.TrackingAppName = "SoapMSMQ Test";
				config.TransactionDescription = "Update Database and send message";
				config.TrackingEnabled = true;
				ServiceDomain.Enter(config);

				base.SendOneWay("Bar", text);

				ContextUtil.SetComplete();
			}
			catch (Exception ex)
			{
				ContextUtil.SetAbort();
				Trace.WriteLine(ex.Message);
			}
			finally
			{
				// Leave pairs with Enter and runs on both the success and the failure path.
				ServiceDomain.Leave();
			}
		}
	}
}
