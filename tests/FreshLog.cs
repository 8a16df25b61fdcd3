using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LogInstance.Tests {
	/// <summary>
	/// Clears what Log keeps after Stop, so each test starts as a fresh process would.
	/// </summary>
	public class FreshLog : Log {
		public static void Reset() {
			thread = null;
			mac = null;
		}
	}
}
