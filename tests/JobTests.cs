/*
 * Runs the built tool's read, write and upload commands against one device that every test in the
 * class shares, then checks exit codes, printed text, the device's registers and the output file.
 * Each test sets the registers it relies on before the run.
 */
namespace Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using Xunit;

    public class JobTests : IClassFixture<Line>
    {
        // Protocol addresses in the stand-in: register - 40001.
        const int TransactionSizeRegister = 99;
        const int BankRegister = 101;
        static readonly string Upload = Path.Combine(AppContext.BaseDirectory, "file.bin");
        readonly Line line;

        public JobTests(Line line)
        {
            this.line = line;
        }

        [Fact]
        public void ReadPrintsRegistersOneALine()
        {
            // Protocol address 19 is register 40020, so the two-register read at 40020 returns
            // these two values. 65535, the top 16-bit value, must print as is.
            line.Device.Registers[19] = 1234;
            line.Device.Registers[20] = 65535;
            var (code, output) = Tool.Run("read", "-p", Line.Port, "-a", "40020", "-n", "2");
            Assert.Equal(0, code);
            Assert.Contains("Read Values:\n1234\n65535\n", output);
        }

        [Theory]
        [InlineData(new[] { 7, 8, 9 }, "-v", "7", "8", "9")]
        [InlineData(new[] { 1, 0, 0 })]
        public void WriteLeavesValuesInRegisters(int[] registers, params string[] values)
        {
            // Protocol addresses 9..11 are registers 40010..40012. Clearing them first means the
            // case without -v passes only if the tool itself leaves 1 in 40010 and 0 in the next
            // two.
            Array.Clear(line.Device.Registers, 9, 3);
            var (code, _) = Tool.Run(new[] { "write", "-p", Line.Port, "-a", "40010" }.Concat(values).ToArray());
            Assert.Equal(0, code);
            Assert.Equal(registers, line.Device.Registers[9..12]);
        }

        [Theory]
        [InlineData(5, "ERROR: Cannot read registers", "read")]
        [InlineData(6, "ERROR: Cannot write registers", "write", "-v", "5")]
        public void ExchangeWithoutAnswerFails(int code, string error, params string[] args)
        {
            // The device answers only address 1, so a request to slave 2 gets no reply and times
            // out. Read and write then exit with different codes.
            var (exitCode, output) = Tool.Run(args.Concat(new[] { "-p", Line.Port, "-r", "2" }).ToArray());
            Assert.Equal(code, exitCode);
            Assert.Contains(error, output);
        }

        [Theory]
        [InlineData(1000)]
        [InlineData(1024)]
        public void UploadSendsFileInWholeSectors(int length)
        {
            byte[] data = new byte[length];
            new Random(length).NextBytes(data);
            File.WriteAllBytes(Upload, data);
            File.Delete(Line.Output);
            // A leftover bank of 7 would put the first slot at byte 7 * 65280 * 128 of the output
            // file. The file comparison at offset 0 passes only if the upload sets the bank to 0.
            line.Device.Registers[BankRegister] = 7;
            var (code, output) = Tool.Run("upload", "-p", Line.Port, "-f", Upload);
            Assert.Equal(0, code);
            // Transactions of 64 registers carry 128 bytes, so 1024 bytes take 8. A 1000-byte file
            // is expected padded with 0xFF to the same 1024 bytes.
            Assert.Contains("Transactions: 8.", output);
            Assert.Contains("Upload file '" + Upload + "' done.", output);
            Assert.Equal(data.Concat(Enumerable.Repeat((byte)0xFF, 1024 - length)), File.ReadAllBytes(Line.Output));
            Assert.Equal(0, line.Device.Registers[BankRegister]);
        }

        [Theory]
        [InlineData(5000, 64, "ERROR: File is too large for remote File System Size.")]
        [InlineData(100, 0, "ERROR: Transaction Size is 0.")]
        [InlineData(100, 3, "ERROR: Transaction Size is not sector aligned.")]
        public void UploadFailsAfterAFailedCheck(int length, int transactionSize, string error)
        {
            File.WriteAllBytes(Upload, new byte[length]);
            File.Delete(Line.Output);
            line.Device.Registers[TransactionSizeRegister] = transactionSize;
            var (code, output) = Tool.Run("upload", "-p", Line.Port, "-f", Upload);
            // This is put back before the asserts, which throw on failure, so a failing case
            // cannot leave the shared device with a bad transaction size.
            line.Device.Registers[TransactionSizeRegister] = 64;
            Assert.Equal(3, code);
            Assert.Contains(error, output);
            Assert.Contains("Upload file '" + Upload + "' failed.", output);
            Assert.DoesNotContain("100%", output);
            Assert.DoesNotContain("Completed", output);
            Assert.False(File.Exists(Line.Output));
        }
    }
}
