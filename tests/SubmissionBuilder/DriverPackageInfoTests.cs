namespace Microsoft.UniversalStore.HardwareWorkflow.Tests.SubmissionBuilder
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder;
    using Xunit;

    public class DriverPackageInfoTests
    {
        private static readonly ISet<OperatingSystemsV2> Rs5X64 = new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows_v100_X64_RS5 };

        [Fact]
        public void CleanPackageIsSignable()
        {
            using (var package = new DriverPackage())
            using (var info = new DriverPackageInfo(package.Path, Rs5X64))
            {
                List<string> errors, warnings;
                var signable = info.TestSignability(out errors, out warnings);

                Assert.Empty(errors);
                Assert.True(signable);
                Assert.False(info.ContainsInboxDriverInf);
            }
        }
    }
}
