// Stand-in for the Xbox 360-only Thread.SetProcessorAffinity of XNA 3.1: it does nothing here.
namespace System.Threading
{
	public static class ThreadExtensions
	{
		public static void SetProcessorAffinity(this Thread thread, params int[] hardwareThreads)
		{
		}
	}
}
