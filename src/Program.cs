/*
 * Runs a command-line Modbus RTU tool that reads registers, writes registers or uploads a file to
 * a remote file server over a serial port, and returns one of the exit codes below. Each verb
 * handler opens the port through EnsureComportOpen and then builds the shared static client on it.
 * Every later register access goes through the retrying read and write helpers, which use that
 * client. An upload runs on a worker task that queries the remote file system size and transaction
 * size and then streams the file sector by sector into banked file registers, reporting through
 * callbacks. The main thread waits for that task and then releases the port and client.
 */
using GalroRa.Modbus;
using CommandLine;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Uploadfile
{
    class Program
    {

        /// <summary>
        /// Process exit codes returned from Main; the parser's error branch maps any syntax problem
        /// to 4.
        /// </summary>
        static readonly int SUCCESS = 0;
        static readonly int ERROR_CANNOT_OPEN_INPUT_FILE = 1;
        static readonly int ERROR_CANNOT_OPEN_COM_PORT = 2;
        static readonly int ERROR_UPLOAD_FAILED = 3;
        static readonly int ERROR_SYNTAX_OF_COMMAND = 4;
        static readonly int ERROR_READ_REGISTERS = 5;
        static readonly int ERROR_WRITE_REGISTERS = 6;

        // Serial port manipulation and setup
        static readonly int InterpacketDelay_Serial = 10;      //!Interpacket delay in ms, interpacket delay before write the packet
        /// <summary>
        /// Drives the switch in EnsureComportOpen; with None, both DTR and RTS are turned off.
        /// </summary>
        static readonly Handshake HandshakeMode = Handshake.None;
        static readonly int ReadTimeout = 1000;
        static readonly int WriteTimeout = 1000;
        static readonly BytesWriteMode BytesWriteMode = BytesWriteMode.SingleBeginWriteNonBlocking;
        static readonly int InterCharacterDelay = 0;
        static readonly int ModbusWriteCommand = 0;             // 0: 0x10    1:0x43

        /// <summary>
        /// When true, each handler subscribes the empty acknowledgement handler to the client.
        /// </summary>
        static readonly bool CommunicationLogOn = false;
        public static ModbusRtuClient _MBClient = null;         // Created and handled in main thread to write modbus registers
        static readonly int WRTU2_MODBUS_FILE_REVID_REGISTER = 40001;
        static readonly int WRTU2_MODBUS_FILE_SYSTEM_NAME_REGISTER = 40033;
        static readonly int WRTU2_MODBUS_FILE_SYSTEM_SIZE_REGISTER = 40097;
        /// <summary>
        /// Holds a two-register value counted in registers; UploadFile doubles it to get the bytes
        /// per transaction.
        /// </summary>
        static readonly int WRTU2_MODBUS_FILE_SYSTEM_TRANSACTION_SIZE_REGISTER = 40100;
        static readonly int WRTU2_GEN2_MODBUS_FILE_SYSTEM_BANK_NUMBER_REGISTER = 40102;
        static readonly int WRTU2_FSAPI_FILENAME_MAX_LEN = 64;
        static readonly int WRTU2_FS_SECTOR_SIZE = 512;
        static readonly int WRTU2_MODBUS_FILE_SERVER_RESERVED_REGISTERS = 256;
        /// <summary>
        /// File data registers begin right after the reserved block: 40001 + 256 = 40257.
        /// </summary>
        static readonly int WRTU2_MODBUS_FILE_SYSTEM_FILE_REGISTER = WRTU2_MODBUS_FILE_REVID_REGISTER + WRTU2_MODBUS_FILE_SERVER_RESERVED_REGISTERS;
        /// <summary>
        /// Once the next target register passes 40001 + 65535 = 105536, UploadFile starts a new
        /// bank. The same number also caps the bank counter before it wraps to 0.
        /// </summary>
        static readonly int WRTU2_MODBUS_FILE_SYSTEM_BANK_SIZE = 65535;

        /// <summary>
        /// Replaced on every open attempt in EnsureComportOpen and passed to each new client;
        /// Cleanup closes it.
        /// </summary>
        public static SerialPort _SerialPort = null;
        /// <summary>
        /// Set just before the operation starts; the progress handler measures the average upload
        /// speed from it.
        /// </summary>
        private static DateTime _StartTimeOfFileOperation;
        /// <summary>
        /// Created per upload and checked by the worker loops and the interpacket delay; Cleanup
        /// sets it to null after the upload task has finished.
        /// </summary>
        private static CancellationTokenSource _FileOperationCTS;
        static int Main(string[] args)
        {
            Console.WriteLine("Modbus Command Line Tool Rev. 1.2");
            // MapResult dispatches on the verb that was parsed; help, version or bad arguments
            // take the error branch and exit with 4.
            return Parser.Default.ParseArguments<ReadOptions, WriteOptions, UploadOptions>(args)
            .MapResult(
              (ReadOptions opts) => RunReadAndReturnExitCode(opts),
              (WriteOptions opts) => RunWritetAndReturnExitCode(opts),
              (UploadOptions opts) => RunUploadAndReturnExitCode(opts),
              errs => ERROR_SYNTAX_OF_COMMAND);
        }

        private static int RunReadAndReturnExitCode(ReadOptions opts)
        {
            Console.WriteLine("Reading Modbus registers ...");
            Parity parity = opts.GetParityValue();
            StopBits stopbit = opts.GetSTopBitValue();
            if (EnsureComportOpen(opts.ComPort, opts.Baudrate, opts.DataBits, parity, stopbit) == false)
            {
                Console.WriteLine("Cannot open " + opts.ComPort + ".");
                return ERROR_CANNOT_OPEN_COM_PORT;
            }
            // The client wraps the port opened above. The RTU option is cast to byte, so only its
            // low eight bits are used; for example, 257 becomes 1.
            _MBClient = new ModbusRtuClient(_SerialPort, (byte)opts.Rtu);
            _MBClient.BytesWriteMode = BytesWriteMode;
            _MBClient.InterCharacterDelay = InterCharacterDelay;
            // With ModbusWriteCommand at 0 this is true, which also makes
            // WriteBatchRegisterWithRetry compare each reply with its request.
            _MBClient.BatchWriteSupport = ModbusWriteCommand == 0;
            if (CommunicationLogOn)
                _MBClient.RequestAck += OnModbusClient_RequestAck;
            _StartTimeOfFileOperation = DateTime.Now;
            List<int> mbRegs = new List<int>();
            try
            {
                // A failure that remains after all retries propagates here and becomes exit code
                // 5.
                mbRegs = ReadBatchRegistersWithRetry(opts.Address, opts.Number);
            }
            catch
            {
                Console.WriteLine("ERROR: Cannot read registers");
                return ERROR_READ_REGISTERS;
            }
            Console.WriteLine("Read Values:");
            foreach (int v in mbRegs)
                Console.WriteLine(string.Format("{0}", v));
            Console.WriteLine("Reading Modbus registers OK");
            return SUCCESS;
        }
        private static int RunWritetAndReturnExitCode(WriteOptions opts)
        {
            Console.WriteLine("Writing Modbus registers ...");
            Parity parity = opts.GetParityValue();
            StopBits stopbit = opts.GetSTopBitValue();
            if (EnsureComportOpen(opts.ComPort, opts.Baudrate, opts.DataBits, parity, stopbit) == false)
            {
                Console.WriteLine("Cannot open " + opts.ComPort + ".");
                return ERROR_CANNOT_OPEN_COM_PORT;
            }
            _MBClient = new ModbusRtuClient(_SerialPort, (byte)opts.Rtu);
            _MBClient.BytesWriteMode = BytesWriteMode;
            _MBClient.InterCharacterDelay = InterCharacterDelay;
            _MBClient.BatchWriteSupport = ModbusWriteCommand == 0;
            if (CommunicationLogOn)
                _MBClient.RequestAck += OnModbusClient_RequestAck;
            _StartTimeOfFileOperation = DateTime.Now;
            try
            {
                // All values go in one batch starting at Address; running out of retries gives
                // exit code 6.
                WriteBatchRegisterWithRetry(opts.Address, opts.Values.ToList<int>());
            }
            catch
            {
                Console.WriteLine("ERROR: Cannot write registers");
                return ERROR_WRITE_REGISTERS;
            }
            Console.WriteLine("Writing Modbus registers OK");
            return SUCCESS;
        }
        private static int RunUploadAndReturnExitCode(UploadOptions opts)
        {
            // Checked before the port is opened, so a missing file fails with exit code 1 without
            // any traffic to the device.
            if (File.Exists(opts.Filename) == false)
            {
                Console.WriteLine("Cannot find input file '" + opts.Filename + "'.");
                return ERROR_CANNOT_OPEN_INPUT_FILE;
            }
            Console.WriteLine("Prepare Connection ...");
            Parity parity = opts.GetParityValue();
            StopBits stopbit = opts.GetSTopBitValue();
            if (EnsureComportOpen(opts.ComPort, opts.Baudrate, opts.DataBits, parity, stopbit) == false)
            {
                Console.WriteLine("Cannot open " + opts.ComPort + ".");
                return ERROR_CANNOT_OPEN_COM_PORT;
            }
            _MBClient = new ModbusRtuClient(_SerialPort, (byte)opts.Rtu);
            _MBClient.BytesWriteMode = BytesWriteMode;
            _MBClient.InterCharacterDelay = InterCharacterDelay;
            _MBClient.BatchWriteSupport = ModbusWriteCommand == 0;
            if (CommunicationLogOn)
                _MBClient.RequestAck += OnModbusClient_RequestAck;
            // Set after the port and client are ready, so the average speed reported during the
            // upload also counts the setup register reads.
            _StartTimeOfFileOperation = DateTime.Now;
            // UploadFile blocks until the worker task and its continuation end, and it has already
            // released the port when it returns.
            if (UploadFile(opts.Filename, FileOperation_OnUpdateProgress, FileOperation_OnCompleted))
            {
                Console.WriteLine("Upload file '" + opts.Filename + "' done.");
                return SUCCESS;
            }
            else
            {
                Console.WriteLine("Upload file '" + opts.Filename + "' failed.");
                return ERROR_UPLOAD_FAILED;
            }
        }

        /// <summary>
        /// Left empty; it is subscribed only when CommunicationLogOn is true.
        /// </summary>
        private static void OnModbusClient_RequestAck(object sender, EventArgs e)
        {
        }

        private static void FileOperation_OnCompleted()
        {
            // No implementation because RunUploadAndReturnExitCode has implemented it.
        }

        /// <summary>
        /// Receives either a percentage or a message. Percentages are clamped to the range 0 to
        /// 100. A message starting with "TDB:" carries the total bytes sent and becomes an average
        /// speed line instead of being printed; for example, 2048 bytes after 4 seconds prints
        /// "Average speed: 512 bytes/sec".
        /// </summary>
        private static void FileOperation_OnUpdateProgress(int? progress, string message)
        {
            string progression = "";
            string notice = null;
            if (progress != null)
            {
                if (progress < 0)
                    progress = 0;
                if (progress > 100)
                    progress = 100;
                progression = string.Format("{0}% finshed.", progress.Value);
            }
            if (message != null)
            {
                if (message.StartsWith("TDB:"))
                {
                    // The text after the four-character prefix is the byte count that UploadFile
                    // formats with TDB.
                    int nBytesSent = int.Parse(message.Substring(4));
                    TimeSpan exectime = DateTime.Now - _StartTimeOfFileOperation;
                    int speed = (int)(nBytesSent / exectime.TotalSeconds);
                    progression += string.Format(" Average speed: {0} bytes/sec", speed);
                }
                else
                    notice = message;
            }
            if (string.IsNullOrEmpty(progression) == false)
                Console.WriteLine(progression);
            if (string.IsNullOrEmpty(notice) == false)
                Console.WriteLine(notice);
        }

        /// <summary>
        /// Check and ensure the communication port is opened.
        /// </summary>
        /// <param name="Comport">Name of COM port, e.g. COM1 and COM2 and COM4 etc.</param>
        /// <returns>true : communication port is opened.<br/>false : communication port is not opened.</returns>
        private static bool EnsureComportOpen(string Comport, int baudRate, int dataBits, Parity parity, StopBits stopBits)
        {
            // Makes three open attempts with a one-second pause between them. A new SerialPort is
            // created each time, and the method returns false only when the third attempt throws.
            int openTimes = 3;
            while (openTimes-- > 0)
            {
                try
                {
                    _SerialPort = new SerialPort(Comport, baudRate, parity, dataBits, stopBits);
                    _SerialPort.Open();
                    break;
                }
                catch (Exception e)
                {
                    if (openTimes == 0)
                        return false;
                }
                // Reached only after a failed attempt, because a successful Open breaks out of the
                // loop first.
                Console.WriteLine("SerialPort Open failed. retry ...");
                Thread.Sleep(1000);
            }
            // The timeouts and handshake are applied to the port that is already open, with both
            // timeouts at 1000 ms here.
            _SerialPort.ReadTimeout = ReadTimeout;
            _SerialPort.WriteTimeout = WriteTimeout;
            switch (HandshakeMode)
            {
                case Handshake.None:
                    _SerialPort.DtrEnable = false;
                    _SerialPort.RtsEnable = false;
                    _SerialPort.Handshake = Handshake.None;
                    break;
                case Handshake.RequestToSend:
                    _SerialPort.DtrEnable = true;
                    _SerialPort.RtsEnable = true;
                    _SerialPort.Handshake = Handshake.RequestToSend;
                    break;
                default:
                    _SerialPort.DtrEnable = true;
                    _SerialPort.RtsEnable = true;
                    _SerialPort.Handshake = Handshake.RequestToSendXOnXOff;
                    break;
            }
            return true;
        }

        /// <summary>
        /// Cleanup communication resources:
        /// 1) Close serial port
        /// 2) Close connection to server
        /// </summary>
        private static void Cleanup()
        {
            // Needs both the port and the client to be set, which holds because only the upload
            // handler calls UploadFile and it creates both first.
            _SerialPort.Close();
            _MBClient.Disconnect();
            _FileOperationCTS = null;
            Console.WriteLine("Release connection done.");
        }

        private static bool UploadFile(string path, Action<int?, string> onUpdateProgress, Action onCompleted)
        {
            // These local helpers send either a progress value or a notice through the single
            // callback, leaving the other argument null.
            void OnUpdateProgress(int p)
            {
                onUpdateProgress?.Invoke(p, null);
            }
            void OnUpdateNotice(string m)
            {
                onUpdateProgress?.Invoke(null, m);
            }
            // A new source is created per upload; its token stops the transfer loops and the
            // delay.
            _FileOperationCTS = new CancellationTokenSource();
            // Captured by both the worker task and its continuation and read only after Wait
            // returns, so the caller sees the final verdict.
            bool success = true;
            Task uploadTask = Task.Run(() =>
            {
                OnUpdateProgress(0);
                // Reads 32 registers, which is half of the 64-byte name limit because each
                // register holds two bytes.
                List<int> mbRegs = ReadBatchRegistersWithRetry(WRTU2_MODBUS_FILE_SYSTEM_NAME_REGISTER, WRTU2_FSAPI_FILENAME_MAX_LEN / 2);
                DoInterpacketDelay(_FileOperationCTS.Token);
                // Read file system size
                mbRegs = ReadBatchRegistersWithRetry(WRTU2_MODBUS_FILE_SYSTEM_SIZE_REGISTER, 2);
                DoInterpacketDelay(_FileOperationCTS.Token);
                long fsSize = 0;
                // The size spans two registers, low word first; for example, 0x0000 and 0x0010
                // give 0x100000, which is 1048576 bytes.
                fsSize |= mbRegs[0];
                fsSize |= (long)mbRegs[1] << 16;
                OnUpdateNotice(string.Format("File System Size: {0} bytes.", fsSize));
                // Size checking
                FileInfo fi = new FileInfo(path);
                // A file larger than the remote size stops here before any file data is sent.
                if (fi.Length > fsSize)
                {
                    OnUpdateNotice("ERROR: File is too large for remote File System Size.");
                    success = false;
                }
                else
                {
                    // Read Transaction Size
                    mbRegs = ReadBatchRegistersWithRetry(WRTU2_MODBUS_FILE_SYSTEM_TRANSACTION_SIZE_REGISTER, 2);
                    DoInterpacketDelay(_FileOperationCTS.Token);
                    int transSize = 0;
                    transSize |= mbRegs[0];
                    // Uses the same low-then-high word order as the size. The result counts
                    // registers, so doubling it gives bytes; for example, 64 registers become 128
                    // bytes.
                    transSize |= mbRegs[1] << 16;
                    transSize *= 2;
                    OnUpdateNotice(string.Format("Transaction Size: {0} bytes.", transSize));
                    if (transSize == 0)
                    {
                        OnUpdateNotice("ERROR: Transaction Size is 0.");
                        success = false;
                    }
                    else if (WRTU2_FS_SECTOR_SIZE % transSize != 0)
                    {
                        OnUpdateNotice("ERROR: Transaction Size is not sector aligned.");
                        success = false;
                    }
                    else
                    {
                        // Make up sector aligned transactions.
                        int filelen = (int)fi.Length;
                        // The length rounds up to a whole number of sectors. For example, 1000
                        // becomes 1024 and 100 becomes 512. An exact multiple such as 1024 stays.
                        if (fi.Length < WRTU2_FS_SECTOR_SIZE)
                            filelen = WRTU2_FS_SECTOR_SIZE;
                        else if (fi.Length % WRTU2_FS_SECTOR_SIZE != 0)
                            filelen += (int)(WRTU2_FS_SECTOR_SIZE - fi.Length % WRTU2_FS_SECTOR_SIZE);
                        // With the padded length from above, a 1000-byte file padded to 1024 with
                        // 128-byte transactions gives 8 transactions in total.
                        int nTransactions = filelen / transSize;
                        int nTransactionTotal = nTransactions;
                        OnUpdateNotice(string.Format("Transactions: {0}.", nTransactions));
                        // Open the source file
                        using (FileStream filestr = new FileStream(path, FileMode.Open))
                        using (BinaryReader br = new BinaryReader(filestr))
                        {
                            // The value -1 forces a bank-number write before the first sector.
                            int currentBankNumber = -1;
                            int nextRegister = WRTU2_MODBUS_FILE_SYSTEM_FILE_REGISTER;
                            int bytesSent = 0;
                            // Registers per write; each register carries two file bytes.
                            int nRegistersPerTransaction = transSize / 2;
                            byte[] sectorbuffer = new byte[WRTU2_FS_SECTOR_SIZE];
                            while (nTransactions > 0)
                            {
                                // Cancellation is checked once per sector here and once per
                                // transaction in the inner loop.
                                if (_FileOperationCTS.IsCancellationRequested)
                                    break;
                                // Put 0xFF.. filling data into all bytes of the sector buffer.
                                for (int i = 0; i < WRTU2_FS_SECTOR_SIZE; i++)
                                    sectorbuffer[i] = 0xFF;
                                // Read from file and fill the sector buffer with actual data.
                                int sectorbufferindex = 0;
                                // ReadBytes returns fewer than 512 bytes at the end of the file,
                                // so the tail of the last sector keeps the 0xFF filler. After the
                                // end of the file it returns an empty array, and the whole sector
                                // stays filler.
                                byte[] filebuffer = br.ReadBytes(WRTU2_FS_SECTOR_SIZE);
                                foreach (byte d in filebuffer)
                                    sectorbuffer[sectorbufferindex++] = d;
                                // If it is a new bank, we write the register allocated for bank# and also increase the bank#.
                                if (currentBankNumber == -1 || nextRegister > WRTU2_MODBUS_FILE_REVID_REGISTER + WRTU2_MODBUS_FILE_SYSTEM_BANK_SIZE)
                                {
                                    // Reset the target register for next bank.
                                    nextRegister = WRTU2_MODBUS_FILE_SYSTEM_FILE_REGISTER;
                                    // Advance bank number
                                    currentBankNumber++;
                                    // Keeps the bank number in the range 0 to 65535 by wrapping
                                    // back to 0, and the new number is written to register 40102
                                    // before any data of this sector.
                                    if (currentBankNumber > WRTU2_MODBUS_FILE_SYSTEM_BANK_SIZE)
                                        currentBankNumber = 0;
                                    // Write bank#
                                    mbRegs.Clear();
                                    mbRegs.Add(currentBankNumber);
                                    WriteBatchRegisterWithRetry(WRTU2_GEN2_MODBUS_FILE_SYSTEM_BANK_NUMBER_REGISTER, mbRegs);
                                    DoInterpacketDelay(_FileOperationCTS.Token);
                                }
                                sectorbufferindex = 0;
                                // Splits the sector into 512 / transSize writes; for example,
                                // there are four writes of 64 registers when transSize is 128.
                                while (sectorbufferindex < WRTU2_FS_SECTOR_SIZE)
                                {
                                    if (_FileOperationCTS.IsCancellationRequested)
                                        break;
                                    mbRegs.Clear();
                                    for (int i = 0; i < nRegistersPerTransaction; i++)
                                    {
                                        int d = 0;
                                        d |= sectorbuffer[sectorbufferindex++];
                                        // Bytes are packed little-endian into each register, so
                                        // bytes 0x34 then 0x12 give 0x1234.
                                        d |= sectorbuffer[sectorbufferindex++] << 8;
                                        mbRegs.Add(d);
                                    }
                                    // Thread rest needed to prevent crash.
                                    if (_MBClient != null)
                                        Thread.Sleep(1);
                                    // Add an interpacket delay if needed.
                                    if (sectorbufferindex > 0)
                                        DoInterpacketDelay(_FileOperationCTS.Token);
                                    // Write file bank registers.
                                    WriteBatchRegisterWithRetry(nextRegister, mbRegs);
                                    nTransactions--;
                                    // This is the integer percentage of transactions done: with 8
                                    // in total and 5 remaining, 3 * 100 / 8 gives 37. The value
                                    // 100 itself is reported only after the loop.
                                    int percentage = (nTransactionTotal - nTransactions) * 100 / nTransactionTotal;
                                    if (percentage < 100)
                                        OnUpdateProgress(percentage);
                                    // Count the number of bytes sent
                                    bytesSent += (nRegistersPerTransaction * 2);
                                    // After the last write the loop exits before it advances the
                                    // register or does the dummy read.
                                    if (nTransactions == 0)
                                        break;

                                    // Increase the target register pointer
                                    nextRegister++;
                                    // Read dummy register to refresh watchdog (EWDT) of the WRTU 2.0 so that we can write into next bank later
                                    // Because the target device is Modbus Idle, we can switch the active register set (RegisterSet #0 or #1) now.
                                    // But, we still use the active one rather the general one.
                                    byte currentRTU = _MBClient.Rtu;
                                    _MBClient.Rtu = 1;      // Active register set (1)
                                    // Uses a retry count of 2, so at most three attempts instead
                                    // of the default five.
                                    ReadBatchRegistersWithRetry(WRTU2_MODBUS_FILE_REVID_REGISTER, 1, 2);
                                    // Restores the configured RTU so that the next data write goes
                                    // to the device chosen in the options.
                                    _MBClient.Rtu = currentRTU;
                                }
                                // Notify progress
                                if (bytesSent % 1024 == 0)
                                {
                                    string notice;
                                    // Reported only when the running total is a whole number of
                                    // kilobytes, which with 512-byte sectors happens every second
                                    // sector; 1048576 bytes prints "Uploaded: 1 MB 0 KB".
                                    int tmp = bytesSent / 1024;
                                    if (tmp < 1024)
                                        notice = string.Format("Uploaded: {0} KB", tmp);
                                    else
                                    {
                                        int MB = tmp / 1024;
                                        tmp = tmp % 1024;
                                        notice = string.Format("Uploaded: {0} MB {1} KB", MB, tmp);
                                    }
                                    OnUpdateNotice(notice);
                                    // Carries the raw byte count to
                                    // FileOperation_OnUpdateProgress, which turns it into the
                                    // average speed line.
                                    OnUpdateNotice(string.Format("TDB:{0}", bytesSent));
                                }
                            }
                        }
                    }
                }
                // A failed size or transaction check ends the upload here as failed.
                if (success == false)
                    return;
                // Reached when the checks passed, including when the loops stopped early on
                // cancellation.
                OnUpdateProgress(100);
                OnUpdateNotice("Upload File Completed.");
                onCompleted?.Invoke();
            }).ContinueWith((task) =>
            {

                // A faulted task sets success to false too.
                if (task.Exception != null && task.Exception.InnerExceptions != null)
                {
                    OnUpdateNotice("ERROR: Upload file failed.");
                    OnUpdateNotice("ERROR: Exception: " + task.Exception.Message);
                    // The worker's exception arrives wrapped in an AggregateException, so the
                    // inner exception holds the error thrown by the register helpers.
                    OnUpdateNotice("ERROR: Inner Exception: " + task.Exception.InnerException.Message);
                    success = false;
                }
                // Runs after both success and failure of the worker.
                onCompleted?.Invoke();
            }, TaskContinuationOptions.NotOnCanceled);
            // Blocks the main thread until the upload and its continuation finish; after that the
            // port and client are released.
            uploadTask.Wait();
            Cleanup();
            return success;
        }

        /// <summary>
        /// Labels the attempt index for retry messages: 0 gives "1st time", 1 gives "2nd time" and
        /// 4 gives "5 times".
        /// </summary>
        private static string GetTimesDesc(int index)
        {
            string s = "";
            switch (index)
            {
                case 0:
                    s = "1st time";
                    break;
                case 1:
                    s = "2nd time";
                    break;
                default:
                    s = string.Format("{0} times", index + 1);
                    break;
            }
            return s;
        }
        /// <summary>
        /// Read the contents of multiple holding registers.
        /// </summary>
        /// <param name="reg">The first register (0-65535) to read.</param>
        /// <param name="count">The number of registers (1-121) to read.</param>
        /// <returns>The register data.</returns>
        private static List<int> ReadBatchRegistersWithRetry(int reg, int count, int retry = 4)
        {
            List<int> regs;
            // Each failure prints a message and then waits at least one second. With the default
            // retry of 4 the fifth failure rethrows, so there are five attempts in all.
            int times = 0;
            while (true)
            {
                try
                {
                    if (_MBClient != null)
                    {
                        // Reopens the client's port if it is closed before the request is tried.
                        if (_MBClient.SerialPort == null || !_MBClient.SerialPort.IsOpen)
                            _MBClient.SerialPort.Open();
                    }
                    regs = _MBClient.ReadBatchRegisters(reg, count, false);
                }
                catch (Exception e)
                {
                    Console.WriteLine(string.Format("Error: {0}. ReadBatchRegisters Failed {1}.", e.Message, GetTimesDesc(times)));
                    if (++times > retry)
                        throw e;
                    int t = _MBClient.ReadTimeout;      // If ReadTimeout is adjustable and less than 1000, set it to 1 second.
                    if (t < 1000)
                        t = 1000;
                    Thread.Sleep(t);
                    continue;
                }
                break;
            }

            return regs;
        }

        /// <summary>
        /// Check Modbus Write Multiple Registers request against the remote device's reply to determine if the write registers is done successfully or not.
        /// An exception will be raised if it is not done successfully.
        /// </summary>
        /// <param name="request">The Modbus Write Multiple Registers (0x10) request.</param>
        /// <param name="reply">The Modbus Write Multiple Registers (0x10) reply from remote device.</param>
        /// <exception cref="ModbusProtocolException">Raised if the remote device's reply is different from and/or contradict to the request packet.</exception>
        private static void CheckModbusWriteReply(byte[] request, byte[] reply)
        {
            // Bytes 2-3 hold the starting address and bytes 4-5 the register count, big-endian, in
            // both the 0x10 request and its reply; for example, 0x01 0x00 and 0x00 0x40 mean
            // address 256 and 64 registers.
            int nWrittenRegisters = (request[4] << 8) | request[5];
            int nRepliedWrittenRegisters = (reply[4] << 8) | reply[5];
            int addrTarget = (request[2] << 8) | request[3];
            int addrReply = (reply[2] << 8) | reply[3];
            if (nRepliedWrittenRegisters != nWrittenRegisters)
                throw new ModbusProtocolException(string.Format("Write values failed. Number of values to write: {0}, Actually wrote values: {1}", nWrittenRegisters, nRepliedWrittenRegisters));
            if (addrReply != addrTarget)
                throw new ModbusProtocolException(string.Format("Write values failed. Address of registers to write: {0}, Actually wrote Address: {1}", addrTarget, addrReply));
        }

        private static void WriteBatchRegisterWithRetry(int reg, List<int> values, int retry = 5)
        {
            // With retry 5, times is compared before it is incremented, so the sixth failure
            // rethrows, giving six attempts in total.
            int times = 0;
            while (true)
            {
                try
                {
                    if (_MBClient != null)
                    {
                        if (_MBClient.SerialPort == null || !_MBClient.SerialPort.IsOpen)
                            _MBClient.SerialPort.Open();
                    }
                    _MBClient.WriteBatchRegister(reg, values, false);
                    // The reply is checked only in batch mode, where the request and reply follow
                    // the 0x10 layout that CheckModbusWriteReply reads.
                    if (_MBClient.BatchWriteSupport)
                        CheckModbusWriteReply(_MBClient.LastRequest, _MBClient.LastReply);
                }
                catch (Exception e)
                {
                    Console.WriteLine(string.Format("Error: {0}. WriteBatchRegister Failed {1}.", e.Message, GetTimesDesc(times)));
                    if (times++ >= retry)
                        throw e;
                    int t = _MBClient.ReadTimeout;      // If ReadTimeout is adjustable and less than 1000, set it to 1 second.
                    if (t < 1000)
                        t = 1000;
                    Thread.Sleep(t);
                    continue;
                }
                break;
            }
        }
        /// <summary>
        /// Insert a interpack delay by "doing something".
        /// </summary>
        private static void DoInterpacketDelay(CancellationToken ct)
        {
            // A delay of zero or less skips the wait entirely.
            if (InterpacketDelay_Serial <= 0)
                return;
            DateTime start = DateTime.Now;
            while (!ct.IsCancellationRequested)
            {
                // Below 10 ms it spins on arithmetic instead of sleeping. With the configured 10
                // ms, each pass sleeps 1 ms until more than 10 ms have passed or cancellation is
                // requested.
                if (InterpacketDelay_Serial < 10)
                {
                    int calc = 1;
                    for (int i = 1; i < 1000; i++)
                    {
                        calc *= i;
                    }
                }
                else
                {
                    Thread.Sleep(1);
                }
                TimeSpan exec = DateTime.Now - start;
                if (exec.TotalMilliseconds > InterpacketDelay_Serial)
                    break;
            }
        }
    }
}
