/*
 * Checks that, after HandleSemaphore runs, a semaphore can be opened under its machine-wide name.
 */
using System.Threading;
using Xunit;
using y42Tools;

namespace melteVia.Tests
{
    public class Yanis42Tests
    {
        #region Semaphore ..

        [Fact]
        public void SemaphoreIstNachHandleSemaphoreUnterSeinemNamenZuOeffnen ()
        {
            Yanis42.HandleSemaphore ();

            // OpenExisting throws if no semaphore has this name, so the test already fails here
            // before the assert.
            using ( var semaphore = Semaphore.OpenExisting (Yanis42.SemaphoreName) )
            {
                Assert.NotNull (semaphore);
            }
        }

        #endregion
    }
}
