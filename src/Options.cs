/*
 * Declares the command-line options for the three verbs read, write and upload, which the
 * CommandLine parser fills from the arguments. Each verb class inherits the shared serial port and
 * RTU settings from the base class. The two helper methods turn the text parity and the numeric
 * stop bits into System.IO.Ports enum values, which are then used to open the serial port.
 */
namespace Uploadfile
{
    using CommandLine;
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;

    public class OptionsBase
    {
        [Option('r', "RTU", Required = false, Default = 1, HelpText = "RTU address of Modbus device")]
        public int Rtu { get; set; }
        [Option('p', "Port", Required = false, Default = "COM1", HelpText = "Name of serial port to communicate")]
        public string ComPort { get; set; }
        [Option('b', "Baudrate", Required = false, Default = 115200, HelpText = "Baudrate of serial port")]
        public int Baudrate { get; set; }
        [Option('d', "DataBits", Required = false, Default = 8, HelpText = "Data bits of serial port")]
        public int DataBits { get; set; }
        [Option('i', "Parity", Required = false, Default = "None", HelpText = "Parity of serial port")]
        public string Parity { get; set; }
        [Option('s', "StopBits", Required = false, Default = 1, HelpText = "Stop bits of serial port")]
        public int StopBits { get; set; }
        /// <summary>
        /// Matching is case-insensitive through ToLower. "odd" and "even" map to their enum values,
        /// and any other text, including the default "None", falls through to Parity.None.
        /// </summary>
        internal Parity GetParityValue()
        {
            Parity parity = System.IO.Ports.Parity.None;
            switch(Parity.ToLower())
            {
                case "odd":
                    parity = System.IO.Ports.Parity.Odd; break;
                case "even":
                    parity = System.IO.Ports.Parity.Even; break;
            }
            return parity;
        }
        /// <summary>
        /// Only a value of exactly 1 gives StopBits.One; every other number, for example 2 or 0,
        /// yields StopBits.Two.
        /// </summary>
        internal StopBits GetSTopBitValue()
        {
            StopBits stopbit = System.IO.Ports.StopBits.Two;
            if(StopBits==1)
            {
                stopbit = System.IO.Ports.StopBits.One;
            }
            return stopbit;
        }
    }

    [Verb("read", HelpText = "Read Modbus registers")]
    public class ReadOptions : OptionsBase
    {
        /// <summary>
        /// The default 40001 is the first holding register in the conventional numbering, and it is
        /// handed unchanged to the register read as the starting register.
        /// </summary>
        [Option('a', "Address", Required = false, Default = 40001, HelpText = "Address of Modbus register")]
        public int Address { get; set; }
        [Option('n', "Number", Required = false, Default = 1, HelpText = "Number of registers to read")]
        public int Number { get; set; }
    }

    [Verb("write", HelpText = "Write Modbus registers")]
    public class WriteOptions : OptionsBase
    {
        [Option('a', "Address", Required = false, Default = 40001, HelpText = "Address of Modbus register")]
        public int Address { get; set; }
        /// <summary>
        /// Several values are given as a list separated by spaces, and they are sent together in
        /// one batch write starting at Address.
        /// </summary>
        [Option('v', "Values", Required = false, Default = new int[] { 1 }, HelpText = "List of values to write (decimal numbers)")]
        public IEnumerable<int> Values { get; set; }
    }

    [Verb("upload", HelpText = "Upload a file to CalleDor 2.0 File Server through conventional Modbus")]
    public class UploadOptions : OptionsBase
    {
        /// <summary>
        /// The file must exist before any serial port is opened; otherwise the upload verb exits
        /// with code 1.
        /// </summary>
        [Option('f', "Filename", Required = false, Default = "firmware.bin", HelpText = "Filename to upload")]
        public string Filename { get; set; }
    }
}
