using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using SG_Flash_Updater.Stubs;
using Xunit;

namespace SG_Flash_Updater.Tests
{
    /// <summary>
    /// Drives FlashUpdater as the window does, against the SG unit stand-in on a pseudo-terminal.
    /// </summary>
    public class FlashUpdaterTests : IDisposable
    {
        /// <summary>
        /// The text ends with an S9 line, which returns the unit to its menu. WriteAllText keeps
        /// the "\r\n" endings, so the unit's copy must match this string exactly.
        /// </summary>
        private const string masterText =
            "S00F000068656C6C6F202020202000003C\r\n" +
            "S11F00007C0802A6900100049421FFF07C6C1B787C8C23783C6000003863000026\r\n" +
            "S9030000FC\r\n";
        /// <summary>
        /// The last record is the one that returns the unit from slave mode. WriteAllLines followed
        /// by ReadAllLines gives back these same four strings.
        /// </summary>
        private static readonly string[] slaveRecords =
        {
            ":10010000214601360121470136007EFE09D2190140",
            ":100110002146017E17C20001FF5F16002148011928",
            ":10012000194E79234623965778239EDA3F01B2CAA7",
            ":00000001FF"
        };

        /// <summary>
        /// The random name gives every test class instance its own folder, so the file changes a
        /// test makes stay out of other tests.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string masterFile;
        private readonly string slaveFile;

        public FlashUpdaterTests()
        {
            Directory.CreateDirectory(folder);
            masterFile = Path.Combine(folder, "master.s19");
            slaveFile = Path.Combine(folder, "slave.hex");
            File.WriteAllText(masterFile, masterText);
            File.WriteAllLines(slaveFile, slaveRecords);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void programsTheSlaveRecordsThenTheMasterText()
        {
            using (SGUnit unit = new SGUnit())
            {
                FlashUpdater updater = new FlashUpdater(masterFile, slaveFile, unit.comPortName);

                Assert.True(updater.okToStart());
                updater.programFlash();

                Assert.Equal(slaveRecords, unit.slaveRecords);
                Assert.Equal(masterText, unit.masterText.ToString());
                Assert.True(updater.programmingSlave && updater.programmingMaster);
            }
        }

        [Fact]
        public void okToStartNeedsAPortAndOnlyExistingFiles()
        {
            // The empty port and the two empty files give exactly two lines: no port, and no file
            // selected.
            FlashUpdater updater = new FlashUpdater(String.Empty, String.Empty, String.Empty);
            Assert.False(updater.okToStart());
            Assert.Equal(2, lineCount(updater.getErrorText()));

            updater.comPortName = "COM1";
            updater.slaveFile = slaveFile;
            Assert.True(updater.okToStart());

            // With a port and an existing slave file set, only the missing master file remains as
            // an error.
            updater.masterFile = Path.Combine(folder, "missing.s19");
            Assert.False(updater.okToStart());
            Assert.Equal(1, lineCount(updater.getErrorText()));
        }

        [Fact]
        public void filesAreReadBeforeThePortIsOpened()
        {
            // The master file is missing, so the read fails before any port is opened and the
            // missing port is never reached.
            FlashUpdater updater = new FlashUpdater(Path.Combine(folder, "missing.s19"), String.Empty,
                                                    Path.Combine(folder, "COM9"));
            Assert.Throws<MasterFileIOError>(() => updater.programFlash());

            updater.masterFile = masterFile;
            Assert.Throws<SerialPortOpenException>(() => updater.programFlash());
        }

        [Fact]
        public void stopBetweenSlaveRecordsClosesThePort()
        {
            using (SGUnit unit = new SGUnit())
            {
                FlashUpdater updater = new FlashUpdater(masterFile, slaveFile, unit.comPortName);
                // This runs on the unit's reader thread before record 2 is answered. The updater's
                // check before record 3 then sees the flag.
                unit.slaveRecordReceived = record => updater.cancelOperation = unit.slaveRecords.Count == 2;

                Assert.Throws<cancellationException>(() => updater.programFlash());

                Assert.Equal(slaveRecords.Take(2), unit.slaveRecords);
                // No upgrade commands means that the master was never started, and stopIfCancelled
                // has closed the port.
                Assert.Equal(0, unit.upgradeCommands);
                Assert.False(openInThisProcess(unit.comPortName));
            }
        }

        [Fact]
        public void aSilentUnitGetsTheCommandMaxRetryAttemptsPlusOneTimes()
        {
            using (SGUnit unit = new SGUnit())
            {
                unit.answers = false;
                FlashUpdater updater = new FlashUpdater(masterFile, String.Empty, unit.comPortName);

                Assert.Throws<SerialPortMaxRetriesException>(() => updater.programFlash());

                // The unit counts each SYST01:UPGRADE it receives. This test expects five of them
                // before the updater throws.
                Assert.Equal(5, unit.upgradeCommands);
            }
        }

        [Fact]
        public void aMissedEchoRestartsTheMasterText()
        {
            using (SGUnit unit = new SGUnit())
            {
                // Index 40 lies in the S1 line, after the 36-byte S0 line. The test expects the
                // updater to send the upgrade command again, which makes the unit clear its text
                // and start over.
                unit.dropEchoAt = 40;
                FlashUpdater updater = new FlashUpdater(masterFile, String.Empty, unit.comPortName);

                updater.programFlash();

                Assert.Equal(2, unit.upgradeCommands);
                Assert.Equal(masterText, unit.masterText.ToString());
            }
        }

        [Fact]
        public void aMasterTextOfMoreThan65535BytesIsSentWhole()
        {
            using (SGUnit unit = new SGUnit())
            {
                // The S1 record 1000 times, then the S9 record: 68012 bytes.
                string longText = String.Concat(Enumerable.Repeat(masterText.Split('\n')[1] + "\n", 1000)) + "S9030000FC\r\n";
                File.WriteAllText(masterFile, longText);
                FlashUpdater updater = new FlashUpdater(masterFile, String.Empty, unit.comPortName);

                // The one-minute bound makes a hang fail the test instead of blocking it.
                Assert.True(Task.Run(() => updater.programFlash()).Wait(TimeSpan.FromMinutes(1)));

                Assert.Equal(longText, unit.masterText.ToString());
            }
        }

        private static int lineCount(string text)
        {
            // AppendLine ends every line with Environment.NewLine, and RemoveEmptyEntries drops
            // the empty piece after the last one.
            return text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        [DllImport("libc")]
        private static extern int readlink(string path, byte[] buffer, int size);

        /// <summary>
        /// Whether any descriptor of this process still refers to the device.
        /// </summary>
        private static bool openInThisProcess(string device)
        {
            byte[] target = new byte[256];
            return Directory.GetFiles("/proc/self/fd").Any(descriptor =>
            {
                int length = readlink(descriptor, target, target.Length);
                // readlink returns the target's length without a terminator, or -1 on failure.
                // This is why only the first length bytes are compared.
                return length > 0 && Encoding.ASCII.GetString(target, 0, length) == device;
            });
        }
    }
}
