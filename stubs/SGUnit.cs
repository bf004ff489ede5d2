// Stand-in for the SG unit, the device on the far end of the COM port: not its firmware, only the
// serial protocol the updater speaks. socat makes a pseudo-terminal pair; the updater opens one end
// (comPortName) as its COM port and this opens the other. It keeps what it received, so that a
// test can compare it with the files.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace SG_Flash_Updater.Stubs
{
    public class SGUnit : IDisposable
    {
        private const string upgradeCommand = "\rSYST01:UPGRADE\r";
        private enum Mode { Menu, Slave, Master }

        private readonly Process socat;
        private readonly SerialPort port;
        private readonly Thread reader;
        private volatile bool running = true;
        private Mode mode = Mode.Menu;
        private readonly StringBuilder line = new StringBuilder();

        public string comPortName { get; private set; }
        public readonly StringBuilder masterText = new StringBuilder();
        public readonly List<string> slaveRecords = new List<string>();
        /// <summary>Each SYST01:UPGRADE received, the master loader's restarts included.</summary>
        public int upgradeCommands;
        /// <summary>False: a unit that never answers.</summary>
        public bool answers = true;
        /// <summary>The index in the master text of the byte whose echo is dropped, once.</summary>
        public int dropEchoAt = -1;
        /// <summary>Called with each slave record before it is answered.</summary>
        public Action<string> slaveRecordReceived = record => { };

        public SGUnit()
        {
            socat = Process.Start(new ProcessStartInfo("socat", "-d -d pty,raw,echo=0 pty,raw,echo=0")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
            comPortName = nextPseudoTerminal();
            port = new SerialPort(nextPseudoTerminal()) { ReadTimeout = 100 };
            port.Open();
            reader = new Thread(read) { IsBackground = true };
            reader.Start();
        }

        private string nextPseudoTerminal()
        {
            const string marker = "PTY is ";
            string logLine;
            while (!(logLine = socat.StandardError.ReadLine()).Contains(marker)) { }
            return logLine.Substring(logLine.IndexOf(marker) + marker.Length);
        }

        private void read()
        {
            while (running)
            {
                try
                {
                    receive((char)port.ReadByte());
                }
                catch (TimeoutException)
                {
                }
            }
        }

        private void answer(string text)
        {
            if (answers)
                port.Write(text);
        }

        private void receive(char received)
        {
            if (mode == Mode.Master)
            {
                receiveMaster(received);
                return;
            }
            if (received != '\r')
            {
                line.Append(received);
                return;
            }
            string command = line.ToString();
            line.Clear();

            if (mode == Mode.Slave)
            {
                slaveRecords.Add(command);
                slaveRecordReceived(command);
                if (command == ":00000001FF")
                    mode = Mode.Menu;
                answer("OK");
            }
            else if (command == "SYST01:SLAVEUPGRADE")
            {
                mode = Mode.Slave;
                answer("OK");
            }
            else if (command == "SYST01:UPGRADE")
            {
                startMaster();
            }
        }

        private void startMaster()
        {
            ++upgradeCommands;
            masterText.Clear();
            line.Clear();
            mode = Mode.Master;
            answer("OK");
        }

        /// <summary>
        /// The master loader echoes each byte and keeps it; the upgrade command starts the text
        /// afresh, and the line of an S7, S8 or S9 record ends it.
        /// </summary>
        private void receiveMaster(char received)
        {
            if (masterText.Length == dropEchoAt)
                dropEchoAt = -1;
            else
                answer(received.ToString());
            masterText.Append(received);
            line.Append(received);

            if (received == '\r' && masterText.ToString().EndsWith(upgradeCommand))
            {
                startMaster();
            }
            else if (received == '\n')
            {
                string record = line.ToString();
                line.Clear();
                if (record.StartsWith("S7") || record.StartsWith("S8") || record.StartsWith("S9"))
                    mode = Mode.Menu;
            }
        }

        public void Dispose()
        {
            running = false;
            reader.Join();
            port.Close();
            socat.Kill();
            socat.WaitForExit();
        }
    }
}
