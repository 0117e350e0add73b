// Stand-in for COM+ component services (System.EnterpriseServices): lets a caller enter and leave a
// service domain and cast its vote; no transaction holds anything back.
namespace System.EnterpriseServices
{
	public enum TransactionOption { RequiresNew = 4 }

	public class ServiceConfig
	{
		public TransactionOption Transaction;
		public int TransactionTimeout;
		public string TrackingAppName, TransactionDescription;
		public bool TrackingEnabled;
	}

	public static class ServiceDomain
	{
		public static void Enter(ServiceConfig config) { }

		public static void Leave() { }
	}

	public static class ContextUtil
	{
		public static void SetComplete() { }

		public static void SetAbort() { }
	}
}
