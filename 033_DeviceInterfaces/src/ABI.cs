/*
 * Fixes a test's type as ABI and seals serialization so subclasses cannot extend the base binary
 * form.
 */
using System;

namespace DeviceInterfaces
{
    public abstract class ABI : Test
    {
        protected ABI() : base() { }

        public override TestTypeEnum TestType { get { return TestTypeEnum.ABI; } }

        protected sealed override Byte[] ToBinary()
        {
            return base.ToBinary();
        }
    }
}
