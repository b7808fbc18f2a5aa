/*
 * Checks that a thread-pool wait registered on an already signaled, named manual-reset event runs
 * its callback without timing out.
 */
using NUnit.Framework;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace UnitTestSpec
{
    class Misc
	{
		/// <summary>
		/// Used for creating chef instance so we can send .Set() to it
		/// </summary>
		public static readonly EventWaitHandleSecurity DesiredEventWaitHandleSecurity = new();

		[OneTimeSetUp]
		public static void OneTimeSetup()
		{
			// Grants the world SID full control on the shared security object once, before any
			// test creates an event with it.
			DesiredEventWaitHandleSecurity.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), EventWaitHandleRights.FullControl, AccessControlType.Allow));
		}

		[Test]
		public void RegisterWaitForSingleObject_AlreadySet()
		{
			using var rawChef = new EventWaitHandle(false, EventResetMode.ManualReset, "VALRARIX_UnitTestSpec_Misc_1", out var createdNew, DesiredEventWaitHandleSecurity);
			Assert.IsNotNull(rawChef);
			// createdNew is true only if no event with this name already existed.
			Assert.IsTrue(createdNew);
			rawChef.Set();
			using var callbackCalled = new SemaphoreSlim(0, 1);
			Assert.IsFalse(callbackCalled.Wait(0));
			WaitOrTimerCallback callback = (_, timedOut) =>
			{
				if (!timedOut)
					callbackCalled.Release();
			};
			RegisteredWaitHandle? handle = null;
			try
			{ handle = ThreadPool.RegisterWaitForSingleObject(rawChef, callback, null, Timeout.Infinite, true); 
				Assert.IsTrue(callbackCalled.Wait(500));
			}
			finally
			{ handle?.Unregister(null);
			}

		}
	}
}
