/*
 * Hosts the updater window. A FlashUpdater is bound as the data context. Start checks it and runs
 * its programFlash on a BackgroundWorker, while Stop only raises its cancel flag. The worker's
 * handler turns each failure into a message box and records it in the Errors or Cancel flag. The
 * completion handler reads those flags to pick the final message or call cleanUp, then marks the
 * updater Idle again. The browse buttons write the chosen S-record and Intel hex paths back into
 * the updater, and the logo link opens home_page through the shell.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace SG_Flash_Updater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created in the constructor and also set as the DataContext, so the view's bindings and
        /// these handlers work on the same object.
        /// </summary>
        private FlashUpdater flashUpdater { get; set; }
        /// <summary>
        /// Each Start replaces it with a fresh worker, and it stays null until the first Start,
        /// which stopButtonClick checks.
        /// </summary>
        private BackgroundWorker programmingTask { get; set; }
        /// <summary>
        /// Errors and Cancel are written by the DoWork handler and read by RunWorkerCompleted;
        /// Start resets both so one run's outcome does not carry into the next.
        /// </summary>
        private bool Errors {get; set;}
        private bool Cancel { get; set; }

        public MainWindow()
        {
            // Must run before getComPortName, since that reads comPortComboBox, which is created
            // here.
            InitializeComponent();

            //create a new updater object
            flashUpdater = new FlashUpdater(String.Empty, String.Empty, getComPortName());

            //set the datacontext to the firmware updater so the view can observe updates
            DataContext = flashUpdater;

            Errors = false;
        }

        #region handle comboBox

        //Sets the default com port that will show up in the combobox
        private string getComPortName()
        {
            string defaultPortName;
            // An empty combo box gives an empty port name; otherwise the first item is used, and
            // it must be a string for the cast to succeed.
            if (comPortComboBox.Items.IsEmpty)
                defaultPortName = String.Empty;
            else
                defaultPortName = (string)comPortComboBox.Items[0];

            return defaultPortName;
        }
        #endregion

        #region event handlers

        private void startButtonClick(object sender, RoutedEventArgs routedEventArgs)
        {
            //Check to see if the program is good to go
            if (flashUpdater.okToStart())
            {
                // Clearing Idle before the worker starts marks the updater busy; only the
                // completion handler, or Stop when no task is busy, sets it back.
                flashUpdater.Idle = false;
                Errors = false;
                Cancel = false; 
                //Start a background worker to handle the flash programming
                programmingTask = new BackgroundWorker();
                programmingTask.DoWork += (s, args) =>
                {
                    // Runs on a worker thread, so each message box here is shown from that thread;
                    // the flags set here are what the completion handler inspects.
                    try
                    {
                        flashUpdater.programFlash();
                    }
                    catch (System.IO.IOException)
                    {
                        // IOException is caught ahead of the broader SystemException clause, so a
                        // missing port gets its own text.
                        MessageBox.Show("The COM port could not be found", "Programming error",
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Error);
                        Errors = true;
                    }
                    catch (UpdaterException exception)
                    {
                        exception.displayError();
                        Errors = true;
                    }
                    catch (cancellationException)
                    {
                        // cancellationException is not an UpdaterException, so it reaches this
                        // clause; it only sets Cancel, so neither an error box nor the completion
                        // box follows.
                        Cancel = true;
                    }
                    catch (SystemException exception)
                    {
                        MessageBox.Show(exception.Message, "Programming error", 
                                        MessageBoxButton.OK, 
                                        MessageBoxImage.Error);
                        Errors = true;
                    }
                };
                //Callback to notify when the task is complete
                programmingTask.RunWorkerCompleted += (s, args) =>
                {
                    if (!Errors)
                    {
                        // Errors is false here, so a non-null args.Error is an exception that none
                        // of the DoWork clauses matched, one deriving from Exception outside those
                        // types.
                        if (args.Error != null)
                        {
                            MessageBox.Show(args.Error.Message, "Programming Error",
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Error);
                        }
                        else
                        {
                            if (!Cancel)
                            {
                                string bootMaster = "Please wait for SG to boot back into the main menu. Update Complete.";
                                // Any run that programs the slave, with or without the master,
                                // asks for a power cycle; otherwise the default wait-for-boot text
                                // is kept.
                                if (flashUpdater.programmingSlave && flashUpdater.programmingMaster)
                                    bootMaster = "Update Complete.  Please cycle power on the unit.";
                                else if (flashUpdater.programmingSlave)
                                    bootMaster = "Update Complete.  Please cycle power on the unit.";
                                MessageBox.Show(bootMaster, "Update Complete", MessageBoxButton.OK, 
                                                        MessageBoxImage.None);
                            }

                        }
                    }
                    else
                        flashUpdater.cleanUp();

                    // Reached on every outcome, so the updater leaves the busy state after
                    // success, error or cancellation; cleanUp above runs only when Errors was set.
                    flashUpdater.Idle = true;
                };
                //Task
                programmingTask.RunWorkerAsync();
            }
            else
            {
                // okToStart failed, so the updater's own error text is shown and no worker is
                // created.
                MessageBox.Show(flashUpdater.getErrorText(), "Programmer Errors",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only flags the updater; the worker stops when programFlash next checks the flag, and
        /// its completion handler sets Idle back, so Start stays disabled while the task runs.
        /// </summary>
        private void stopButtonClick(object sender, RoutedEventArgs e)
        {
            flashUpdater.cancelOperation = true; 
            // Before any Start, or after a run has ended, no completion handler is pending to
            // restore Idle, so it is restored here at once.
            if (programmingTask == null || !programmingTask.IsBusy)
                flashUpdater.Idle = true;
        }

        private void masterBrowseButtonClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileSelector = new OpenFileDialog();
            fileSelector.DefaultExt = ".s19";
            fileSelector.Filter = "S-Record File (.s19)|*.s19";
            // Starts in the folder of the current file, if there is one.
            fileSelector.InitialDirectory = File.Exists(flashUpdater.masterFile)
                                            ? Path.GetDirectoryName(flashUpdater.masterFile) : flashUpdater.masterFile;

            // Only true means a file was picked; cancelling the dialog leaves masterFile as it
            // was.
            Nullable<bool> result = fileSelector.ShowDialog();

            if (result == true)
            {
                flashUpdater.masterFile = fileSelector.FileName; 
            }
        }

        private void slaveBrowseButtonClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileSelector = new OpenFileDialog();
            fileSelector.DefaultExt = ".hex";
            fileSelector.Filter = "Intel Hex File (.hex)|*.hex";
            // As with the master file, an existing file opens the dialog in its folder; otherwise
            // the stored path is used as it is.
            fileSelector.InitialDirectory = File.Exists(flashUpdater.slaveFile)
                                            ? Path.GetDirectoryName(flashUpdater.slaveFile) : flashUpdater.slaveFile;

            Nullable<bool> result = fileSelector.ShowDialog();

            if (result == true)
            {
                flashUpdater.slaveFile = fileSelector.FileName;
            }
        }
        #endregion

        #region Logo navigation
        const String home_page = "www.vendor.example";
        private void NavigateWebSite(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // The link's own target in e is not used; the fixed home_page is opened and the
            // success result is dropped.
            LaunchWebPage(home_page);
        }
        /// <summary>
        /// Hands the string to Process.Start as its FileName, leaving the shell to open it; any
        /// exception from starting the process is swallowed and reported as false.
        /// </summary>
        public bool LaunchWebPage(String url)
        {
            try
            {
                Process proc = new Process();
                proc.StartInfo.FileName = url;
                proc.Start();
                return true;
            }
            catch
            {
                return false;
            }
        }
        #endregion
    }
}
