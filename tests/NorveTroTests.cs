using Xunit;
using static Tests.Helpers;

namespace Tests
{
    public class NorveTroTests
    {
        [Fact]
        public void UnknownArgumentPrintsUsageAndExits2()
        {
            var (code, output) = Run(Built("NorveTro.exe"), "--bogus");
            Assert.Equal(2, code);
            Assert.Contains("Usage: NorveTro.exe [--run | --ensure-today | --copy-only | --test-network]", output);
        }
    }
}
