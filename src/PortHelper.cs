/*
 * Lists the serial port names the system reports, via SerialPort.GetPortNames.
 */
using System.Collections.Generic;
using System.IO.Ports;

namespace SG_Flash_Updater
{
    public static class PortHelper
    {
        public static IEnumerable<string> GetPortNames() 
        {
            return SerialPort.GetPortNames();
        }
    }
}
