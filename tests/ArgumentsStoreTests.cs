using AgentSetup;
using Xunit;

namespace Tests
{
    public class ArgumentsStoreTests
    {
        [Fact]
        public void KeysAndValuesFollowTheStoreRules()
        {
            AgentArguments arguments = new AgentArguments(new[]
            {
                "-DOMAIN", "first", "-Domain", "second",
                "-agentlocation", @"C:\Program~$~Files\agent",
                "-ProxyFile"
            });

            // Asked for without the "-" and in another case; the first value wins.
            Assert.Equal("first", arguments.Domain);
            Assert.Equal(@"C:\Program Files\agent", arguments.AgentLocation);
            // A key in the last place has no value and is dropped.
            Assert.Equal(string.Empty, arguments.ProxyFile);
            Assert.Null(arguments.UserName);
        }
    }
}
