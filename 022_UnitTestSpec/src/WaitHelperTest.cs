using BraraTix.WaitHelperNS;
using NUnit.Framework;
using System;
using System.Diagnostics;

namespace UnitTestSpec
{
    class WaitHelperTest
    {
        [Test]
        public void WaitTillExists_ReturnsOnceTheGetterFindsIt()
        {
            int calls = 0;
            var found = new WaitHelper().WaitTillExists(() => ++calls < 3 ? null : "found", 5000, WaitHelper.ThrowTimeout(), 10);
            Assert.AreEqual("found", found);
            Assert.AreEqual(3, calls);
        }

        [Test]
        public void WaitForTrigger_TimesOutWithItsException()
        {
            var ex = Assert.Throws<WaitHelperTimeoutException>(() =>
                new WaitHelper().WaitForTrigger(() => false, 100, WaitHelper.ThrowTimeout("Opening"), 10));
            StringAssert.StartsWith("Opening timed out after", ex.Message);
        }

        [Test]
        public void WaitTillExists_WithoutTimeoutActionReturnsNull()
        {
            Assert.IsNull(new WaitHelper().WaitTillExists<string>(() => null, 50, null, 10));
        }

        [Test]
        public void WaitProcessHelper_AbortsWhenTheProcessExits()
        {
            using var process = Process.Start(new ProcessStartInfo("sleep", "0.3") { UseShellExecute = false });
            var helper = new WaitProcessHelper(process);
            Assert.Throws<WaitHelperProcessException>(() => helper.WaitForTrigger(() => false, 10000, WaitHelper.ThrowTimeout(), 20));
            // The same wait wrapped by WhenProcessOpen turns into false.
            Assert.IsFalse(helper.WhenProcessOpen(() => helper.WaitForTrigger(() => false, 10000, WaitHelper.ThrowTimeout(), 20)));
        }
    }
}
