/*
 * Checks two core helpers: a lazy singleton in the process-wide ServiceContainer, and
 * SafeAction.RaiseEvent. The factory must run once and give the same object to both resolves, and
 * a resolve after Unregister must throw. With a throwing middle handler in a multicast delegate,
 * the handlers on either side must still run.
 */
using System;
using Xunit;
using ZalnoDor.Core;
using ZalnoDor.Enhancements;

namespace GaltaRia.Tests
{
    public class ZalnoDorCoreTests
    {
        private interface IProbe { }
        private sealed class Probe : IProbe { }

        [Fact]
        public void LazySingletonIsCreatedOnceAndThenServedAsSingleton()
        {
            var container = ServiceContainer.Instance;
            int created = 0;
            container.RegisterLazySingleton<IProbe>(() => { created++; return new Probe(); });
            try
            {
                var first = container.Resolve<IProbe>();
                var second = container.Resolve<IProbe>();
                Assert.Same(first, second);
                Assert.Equal(1, created);
                Assert.True(container.IsRegistered<IProbe>());
            }
            finally
            {
                // Unregister runs in finally so that a failed assertion does not leave IProbe in
                // the shared container for later tests.
                container.Unregister<IProbe>();
            }
            Assert.Throws<InvalidOperationException>(() => container.Resolve<IProbe>());
        }

        [Fact]
        public void RaiseEventRunsEveryHandlerPastOneThatThrows()
        {
            int ran = 0;
            Action handlers = () => ran++;
            handlers += () => throw new InvalidOperationException("boom");
            handlers += () => ran++;
            SafeAction.RaiseEvent(handlers, "Probe");
            Assert.Equal(2, ran);
        }
    }
}
