/*
 * Runs the tool with no device line and checks that help, an unknown verb and start-up failures
 * each end with their own exit code.
 */
namespace Tests
{
    using Xunit;

    public class StartTests
    {
        /// <summary>
        /// Empty text matches any output.
        /// </summary>
        [Theory]
        [InlineData(4, "", "--help")]
        [InlineData(4, "", "unknown")]
        [InlineData(1, "Cannot find input file 'missing.bin'.", "upload", "-f", "missing.bin")]
        [InlineData(2, "Cannot open /tmp/ttyMissing.", "read", "-p", "/tmp/ttyMissing")]
        public void ParserAndStartErrorsExitWithTheirCodes(int code, string text, params string[] args)
        {
            var (exitCode, output) = Tool.Run(args);
            Assert.Equal(code, exitCode);
            Assert.Contains(text, output);
        }
    }
}
