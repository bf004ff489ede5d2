/*
 * Defines the updater's error types. UpdaterException carries a message and can show it in a modal
 * error box. Each subclass fixes its own text, so callers such as SGSerialPort only choose which
 * type to throw. FileUnauthorizedAccess builds its text from a FileType. cancellationException
 * sits outside that hierarchy, so a stop request is not handled as an error.
 */
using System;
using System.Windows;
namespace SG_Flash_Updater
{
    public enum FileType {Master, Slave};

    public class UpdaterException : Exception
    {
        string windowCaption = "Programming Error";

        public UpdaterException(string message) : base(message) { }

        /// <summary>
        /// Shows Message under the fixed caption and blocks the calling thread until the box is
        /// dismissed.
        /// </summary>
        public void displayError()
        {
                MessageBox.Show(Message, windowCaption,
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Error);
        }
    }
    public class SerialPortOpenException : UpdaterException
    {
        const string errorMessage = "The COM port does not exist or could not be opened.";
        public SerialPortOpenException() : base(errorMessage) { }
    }
    public class SerialPortUnauthorizedAccessException : UpdaterException
    {
        const string errorMessage = "Access to the serial port is denied.\nCheck to make sure another application isn't using the serial port.";
        public SerialPortUnauthorizedAccessException() : base(errorMessage) { }
    }
    public class SerialPortInvalidOperationException : UpdaterException
    {
        /// <summary>
        /// Matches the InvalidOperationException that SerialPort.Open throws when the port is
        /// already open.
        /// </summary>
        const string errorMessage = "Attempting to open an already open serial port.";
        public SerialPortInvalidOperationException() : base(errorMessage) { }
    }
    public class SerialPortFailedToClose : UpdaterException
    {
        const string errorMessage = "Error while closing the serial port.";
        public SerialPortFailedToClose() : base(errorMessage) { }
    }
    public class SerialReadingFromClosedPort : UpdaterException
    {
        const string errorMessage = "Attempting to read from a closed serial port.";
        public SerialReadingFromClosedPort() : base(errorMessage) { }
    }
    public class SerialTimeoutForAcknowledgement : UpdaterException
    {
        const string errorMessage = "Timed out waiting for message acknowledgement from the serial port.";
        /// <summary>
        /// Thrown by SGSerialPort.ReadTo on a read timeout and caught by its send loops as the
        /// signal to retry.
        /// </summary>
        public SerialTimeoutForAcknowledgement() : base(errorMessage) { }
    }
    public class SerialWriteToClosedPort : UpdaterException
    {
        const string errorMessage = "Attempting to write to a close serial port.";
        public SerialWriteToClosedPort() : base(errorMessage) { }
    }
    public class SerialWriteTimeoutException : UpdaterException
    {
        const string errorMessage = "Serial port timed out during a write operation.";
        public SerialWriteTimeoutException() : base(errorMessage) { }
    }
    public class SerialPortMaxRetriesException : UpdaterException
    {
        const string errorMessage = "Failed to communicate with serial port after maximum retry attempts.";
        public SerialPortMaxRetriesException() : base(errorMessage) { }
    }
    public class MasterFileRanOutOfReadMemory : UpdaterException
    {
        const string errorMessage = "Ran out of memory while reading the master flash file.";
        public MasterFileRanOutOfReadMemory() : base(errorMessage) { }
    }
    public class MasterFileIOError : UpdaterException
    {
        const string errorMessage = "An error occurred while reading the master flash file.";
        public MasterFileIOError() : base(errorMessage) { }
    }
    public class SlaveFileRanOutOfReadMemory : UpdaterException
    {
        const string errorMessage = "Ran out of memory while reading the slave flash file.";
        public SlaveFileRanOutOfReadMemory() : base(errorMessage) { }
    }
    public class SlaveFileIOError : UpdaterException
    {
        const string errorMessage = "An error occurred while reading the slave flash file.";
        public SlaveFileIOError() : base(errorMessage) { }
    }
    public class FileUnauthorizedAccess : UpdaterException
    { 
        const string errorMessage = "Don't have the required permission to open the {0} flash file.";
        public FileUnauthorizedAccess(FileType type) : base(getErrorString(type)) { }
        /// <summary>
        /// Static because it runs inside the base constructor call, before the instance exists;
        /// FileType.Slave, or any value other than Master, gives "Don't have the required
        /// permission to open the slave flash file."
        /// </summary>
        private static string getErrorString(FileType type)
        {
            string fileType = (type == FileType.Master) ? "master" : "slave";
            return string.Format(errorMessage, fileType);
        }
    }
    /// <summary>
    /// Derives from Exception rather than UpdaterException, so handlers for UpdaterException or
    /// SystemException do not catch it, and it carries only the default message.
    /// </summary>
    public class cancellationException : Exception
    {
        public cancellationException() { }
    }
}
