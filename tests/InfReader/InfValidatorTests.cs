/*
 * Tests the INF validator, built for the universal type, against INF files written into a
 * temporary folder that Dispose deletes after each test.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.Tests.InfReader
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.UniversalStore.HardwareWorkflow.InfReader;
    using Xunit;

    public class InfValidatorTests : IDisposable
    {
        private readonly TempFolder _folder = new TempFolder();

        public void Dispose()
        {
            _folder.Dispose();
        }

        [Fact]
        public async Task ValidateAsyncReportsWhetherTheInfIsDeclarative()
        {
            var validator = new InfValidator(InfValidatorType.Universal);

            var declarative = await validator.ValidateAsync(_folder.Write("widget.inf", InfTests.WidgetInf));
            Assert.True(declarative.IsDeclarative);
            Assert.Empty((IEnumerable<string>)declarative.Notes);

            // This INF holds a DelFiles directive and a CoInstallers section, and true is passed
            // as the second argument; it should be reported as not declarative with two notes.
            var legacy = await validator.ValidateAsync(_folder.Write("legacy.inf", "[Version]\r\n[Install]\r\nDelFiles=Old\r\n[Install.CoInstallers]\r\nAddReg=R\r\n"), true);
            Assert.False(legacy.IsDeclarative);
            Assert.Equal(2, ((IEnumerable<string>)legacy.Notes).Count());

            // A whitespace-only path is expected to fail with ArgumentNullException, not
            // ArgumentException.
            await Assert.ThrowsAsync<ArgumentNullException>(() => (Task)validator.ValidateAsync(" "));
        }
    }
}
