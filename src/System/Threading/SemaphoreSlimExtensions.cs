namespace System.Threading
{
	/// <summary>
	/// Extensions for <see cref="SemaphoreSlim"/>
	/// </summary>
	public static class SemaphoreSlimExtensions
	{
		/// <summary>
		/// Releases the lock only if it won't exceed the maximum count.
		/// </summary>
		/// <returns><c>true</c>, if release was tryed, <c>false</c> otherwise.</returns>
		/// <param name="semaphore">Semaphore.</param>
		/// <param name="maxCount">Max count.</param>
		/// <param name="releaseCount">Release count.</param>
		public static bool TryRelease(this SemaphoreSlim semaphore, int maxCount = 1, int releaseCount = 1)
		{
			lock (semaphore)
			{
				// maxCount minus CurrentCount is the room left. For example, with maxCount 1 and
				// CurrentCount 1, a release of 1 is refused.
				if (maxCount - semaphore.CurrentCount < releaseCount)
					return false;

				semaphore.Release(releaseCount);

				return true;
			}
		}
	}
}
