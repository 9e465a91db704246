/*
 * Checks that disposing an EntryLock created with true calls its release action exactly once.
 */
using Xunit;

namespace TorroNix.Tests
{
	public class BuildTests
	{
		[Fact]
		public void EntryLockReleasesOnceOnSyncDispose()
		{
			int calls = 0;
			System.Action release = () => calls++;
			using (new EntryLock(true, release)) { }
			Assert.Equal(1, calls);
		}
	}
}
