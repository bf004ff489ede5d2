using System;
using System.ComponentModel;
using System.IO;
using System.Text;

namespace SG_Flash_Updater
{
    /// <summary>
    /// The window's DataContext: holds the chosen files and COM port, and programs the slave, then
    /// the master, through an SGSerialPort. programFlash runs on the window's worker thread.
    /// </summary>
    public class FlashUpdater : INotifyPropertyChanged
    {
        private bool idle = true;
        private string master;
        private string slave;
        private string portName;
        private SGSerialPort serialPort;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Set by the window's Stop button on the UI thread, read by programFlash on the worker.
        /// </summary>
        public volatile bool cancelOperation;
        public bool programmingMaster { get; private set; }
        public bool programmingSlave { get; private set; }

        public FlashUpdater(string masterFile, string slaveFile, string comPortName)
        {
            master = masterFile;
            slave = slaveFile;
            portName = comPortName;
        }

        #region bound properties
        public bool Idle
        {
            get { return idle; }
            set { idle = value; notifyPropertyChanged("Idle"); }
        }

        public string masterFile
        {
            get { return master; }
            set { master = value; notifyPropertyChanged("masterFile"); }
        }

        public string slaveFile
        {
            get { return slave; }
            set { slave = value; notifyPropertyChanged("slaveFile"); }
        }

        public string comPortName
        {
            get { return portName; }
            set { portName = value; notifyPropertyChanged("comPortName"); }
        }

        private void notifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region checks before starting
        public bool okToStart()
        {
            return getErrorText().Length == 0;
        }

        /// <summary>
        /// One line for each fault that stops programming; empty when there is none.
        /// </summary>
        public string getErrorText()
        {
            StringBuilder errors = new StringBuilder();

            if (String.IsNullOrEmpty(comPortName))
                errors.AppendLine("No COM port is selected.");
            if (String.IsNullOrEmpty(masterFile) && String.IsNullOrEmpty(slaveFile))
                errors.AppendLine("Select a master file, a slave file or both.");
            if (!String.IsNullOrEmpty(masterFile) && !File.Exists(masterFile))
                errors.AppendLine("The master file does not exist.");
            if (!String.IsNullOrEmpty(slaveFile) && !File.Exists(slaveFile))
                errors.AppendLine("The slave file does not exist.");

            return errors.ToString();
        }
        #endregion

        #region programming
        /// <summary>
        /// Reads both files before the port is opened, then programs the slave records one by one
        /// and the master text byte by byte. Throws cancellationException, with the port closed,
        /// when cancelOperation is set before a slave record or before the master.
        /// </summary>
        public void programFlash()
        {
            cancelOperation = false;
            programmingSlave = !String.IsNullOrEmpty(slaveFile);
            programmingMaster = !String.IsNullOrEmpty(masterFile);

            string masterText = programmingMaster ? readMasterFile() : null;
            string[] slaveRecords = programmingSlave ? readSlaveFile() : null;

            serialPort = new SGSerialPort(comPortName);
            serialPort.Open();

            if (programmingSlave)
            {
                serialPort.sendAndWaitForAck("\rSYST01:SLAVEUPGRADE\r", "OK");
                foreach (string record in slaveRecords)
                {
                    stopIfCancelled();
                    serialPort.sendAndWaitForAck(record + "\r", "OK");
                }
            }

            if (programmingMaster)
            {
                stopIfCancelled();
                serialPort.sendAndWaitForAck("\rSYST01:UPGRADE\r", "OK");
                serialPort.sendMessageCharacterByCharacter(masterText);
            }

            serialPort.Close();
        }

        private void stopIfCancelled()
        {
            if (cancelOperation)
            {
                serialPort.Close();
                throw new cancellationException();
            }
        }

        private string readMasterFile()
        {
            try
            {
                return File.ReadAllText(masterFile);
            }
            catch (OutOfMemoryException)
            {
                throw new MasterFileRanOutOfReadMemory();
            }
            catch (IOException)
            {
                throw new MasterFileIOError();
            }
            catch (UnauthorizedAccessException)
            {
                throw new FileUnauthorizedAccess(FileType.Master);
            }
        }

        private string[] readSlaveFile()
        {
            try
            {
                return File.ReadAllLines(slaveFile);
            }
            catch (OutOfMemoryException)
            {
                throw new SlaveFileRanOutOfReadMemory();
            }
            catch (IOException)
            {
                throw new SlaveFileIOError();
            }
            catch (UnauthorizedAccessException)
            {
                throw new FileUnauthorizedAccess(FileType.Slave);
            }
        }

        /// <summary>
        /// Called by the window after an error: closes the port if it is still open. A failure to
        /// close is shown here rather than thrown into the window's completion handler.
        /// </summary>
        public void cleanUp()
        {
            try
            {
                if (serialPort != null && serialPort.IsOpen)
                    serialPort.Close();
            }
            catch (SerialPortFailedToClose exception)
            {
                exception.displayError();
            }
        }
        #endregion
    }
}
