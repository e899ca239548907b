using SolvaVex.Configuration.Utility.Arguments;
using Xunit;

namespace SolvaVex.Tests
{
    public class ArgumentsTests
    {
        [Fact]
        public void AppListTuple()
        {
            var args = new EnableArguments { AppList = "1.dll,t1;;3.exe" };
            Assert.Equal(new[] { ("1.dll", "t1"), ("3.exe", "") }, args.GetAppListTuple());
        }
    }
}
