/*
 * Checks that WaitOnSemaphore returns true both when the semaphore starts with a free slot and
 * when a task releases it about one second later.
 */
using NUnit.Framework;
using System.Threading;
using System.Threading.Tasks;

namespace UnitTestSpec
{
    class SharedTest
	{
		[Test]
		public void DialogWaitImmediateSuccess()
		{
			using var sem = new Semaphore(1, 1);
			Assert.IsTrue(VALRARIX.NonDialogMessageBox.WaitOnSemaphore(sem, "testing"));
		}

		[Test]
		public void DialogWaitDelayedSuccess()
		{
			using var sem = new Semaphore(0, 1);
			bool wasReleased = false;
			Task.Delay(1 * 1000).ContinueWith(t => { wasReleased = true; sem.Release(); });
			Assert.IsTrue(VALRARIX.NonDialogMessageBox.WaitOnSemaphore(sem, "testing"));
			// Confirms the wait ended only after the release, not before.
			Assert.IsTrue(wasReleased);
		}
	}
}
