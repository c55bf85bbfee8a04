using Xunit;

namespace PririTor.Tests
{
    public class SessionTests
    {
        [Fact]
        public void LogOnAndCreateTableDrawsServerValues()
        {
            using (Session s = new Session())
            {
                s.LogOnWithTable();
                Assert.Equal("Net income", s.Cell("B6"));
                Assert.Equal(2060.0, s.Cell("C6"));
            }
        }
    }
}
