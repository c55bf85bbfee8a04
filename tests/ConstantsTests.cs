using Xunit;

namespace PririTor.Tests
{
    public class BuildTests
    {
        [Fact]
        public void TokenTypesOfLexerAndParserAgree()
        {
            Assert.Equal(FMExcelLexerTokenTypes.EOF, FMExcelBaseParserTokenTypes.EOF);
        }
    }
}
