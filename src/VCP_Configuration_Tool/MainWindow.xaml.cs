/*
 * Runs a one-button workflow that checks the EEPROM of a single connected FT232R device through
 * the FTDI D2XX wrapper. When the ProductID differs from NewPID, or RIsD2XX, InvertDTR or
 * InvertRTS is set, it rewrites those fields, cycles the port and reads the EEPROM again. The
 * start button launches a worker thread that scans, opens the device by serial number, logs its
 * properties and hands off to the read step, which either reports the configuration as correct or
 * calls the write step. The write step re-enumerates, rescans and re-enters the read step to
 * confirm. The controller, device list, last status and EEPROM data are fields that these steps
 * overwrite in turn, and all UI updates from the worker go through the Dispatcher helpers.
 */
using System.Windows;
using System.Threading;
using System;
using System.Windows.Media;
using System.Timers;
using System.Windows.Controls;
using FTD2XX_NET;


namespace USB_Reconfiguration_Tool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        //Constant
        public const string APP_NAME = "USB VCP Configuration Tool";
        public const string APP_VERSION = "1.1.1";
        /// <summary>
        /// ProductID written to the EEPROM and also the value the read step compares against, so a
        /// device already holding it (with the three flags cleared) is left untouched.
        /// </summary>
        private const UInt16 NewPID = 0X6001;

        //System
        private System.Timers.Timer ReconnectTimer;

        //Thread
        private volatile bool m_ThreadRunning = false;	// Is the thread running
        /// <summary>
        /// Runs Thread_Reconfigure; m_ThreadRunning is set and cleared only inside that method, and
        /// Button_Start_Click refuses to start another while it is true.
        /// </summary>
        private Thread m_Thread;                        // The secondary thread

        //FTDI driver
        private FTDI FTDIcontroller;
        /// <summary>
        /// Filled by GetNumberOfDevices in ScanFTDIDevices; the workflow continues only when it is
        /// exactly 1, and it sizes FTDIDeviceList.
        /// </summary>
        private uint FTDIDeviceCount = 0; //How many FTDI devices are connected to the host.
        /// <summary>
        /// Shared result of the most recent D2XX call; each step overwrites it and the next step
        /// branches on it, so the order of calls decides what a check sees.
        /// </summary>
        private FTDI.FT_STATUS FTStatus = FTDI.FT_STATUS.FT_OK; //Status defined in D2XX to indicate operation result
        /// <summary>
        /// Rebuilt on every scan; every use reads index 0, which is valid because a scan only
        /// returns FT_OK when exactly one device is present.
        /// </summary>
        private FTDI.FT_DEVICE_INFO_NODE[] FTDIDeviceList; //List of ALL connected FTDI devices.
        /// <summary>
        /// EEPROM contents from the last successful ReadFT232REEPROM; the write step copies from
        /// it, so it must be read before WriteFTEEPROM_ProductID runs.
        /// </summary>
        private FTDI.FT232R_EEPROM_STRUCTURE myEEData;
        /// <summary>
        /// Copy of myEEData with the ProductID and the three flags overwritten; it is what gets
        /// written to the device.
        /// </summary>
        private static FTDI.FT232R_EEPROM_STRUCTURE EEDataToWrite;



        /// <summary>
        /// App Initialize
        /// </summary>
        public MainWindow()
        {
            // The timer is created stopped with a 50000 ms interval and runs only while
            // ReconnectDevice polls for the re-enumerated device.
            InitializeComponent();

            ReconnectTimer = new System.Timers.Timer(50000);
            ReconnectTimer.Stop();
            ReconnectTimer.Elapsed += ReconnectTimer_Elapsed;

            // Raises the priority of the constructing (UI) thread; the worker thread is created
            // later with Normal priority.
            System.Threading.Thread.CurrentThread.Priority = ThreadPriority.Highest;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Initial prompt shown before any run; each run clears this text in
            // Button_Start_Click.
            this.TextBox_InfoLoging.Text = " Press 'Start VCP Configuration' to beginn...\r\n ";
            this.Button_Start.Focus();

            Console.WriteLine(" Window Loaded ");
        }

        /// <summary>
        /// Closes an open device handle when the window closes. Exceptions are swallowed so closing
        /// always proceeds.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {

            try
            {
                // FTDIcontroller is null until the first scan creates it, so closing before any
                // run skips the handle.
                if (FTDIcontroller != null)
                {
                    if (FTDIcontroller.IsOpen)
                        FTDIcontroller.Close();
                }
                Console.WriteLine(" FTDI class disposed , Window closed ");
            }
            catch { }
        }

        private void Button_Start_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks while a run is in progress, so the shared fields are never driven by
            // two workers at once.
            if (m_ThreadRunning)
                return;

            try
            {
                //Clean Log window
                this.TextBox_InfoLoging.Text = string.Empty;

                //Set progess bar
                progressionBar.Foreground = Brushes.LimeGreen;
                // Indeterminate mode marks the run as busy; every exit path of the worker turns it
                // off through SetProgressBarIndeterminate.
                progressionBar.IsIndeterminate = true;

                // Device I/O, sleeps and polling run off the UI thread so the window stays
                // responsive; results reach the UI only through the Dispatcher helpers.
                m_Thread = new Thread(() => Thread_Reconfigure());
                m_Thread.Priority = ThreadPriority.Normal;
                m_Thread.Start();

            }
            catch (Exception ex)
            {
                Console.WriteLine("Start scan Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Keeps the log scrolled to its newest line whenever text is appended.
        /// </summary>
        private void TextBox_InfoLoging_TextChanged(object sender, TextChangedEventArgs e)
        {

            // An empty log would make Text.Length - 1 equal -1, so the caret move is skipped in
            // that case.
            if (string.IsNullOrEmpty(TextBox_InfoLoging.Text))
                return;
            TextBox_InfoLoging.SelectionStart = TextBox_InfoLoging.Text.Length - 1;
            TextBox_InfoLoging.ScrollToEnd();

        }

        //Scan FTDI Devices and append in array list
        private FTDI.FT_STATUS ScanFTDIDevices()
        {
            // Each scan replaces the controller with a fresh, unopened instance, so callers must
            // open the device again after scanning.
            FTDIcontroller = new FTDI();
            FTStatus = FTDIcontroller.GetNumberOfDevices(ref FTDIDeviceCount);

            if (FTStatus == FTDI.FT_STATUS.FT_OK)
            {
                AddInfoToLog(string.Format(" <{0}> Device(s) founded : {1} - Information:",
                                    DateTime.Now.ToLongTimeString(),
                                    FTDIDeviceCount.ToString()));

                // Zero devices is reported as FT_DEVICE_NOT_FOUND, the same code as a failed
                // count, so the worker shows the 'check USB' message for both.
                if (FTDIDeviceCount == 0)
                {
                    return FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND;
                }

                // With two or more devices the user is warned and FT_OTHER_ERROR is returned; the
                // worker then only prompts for a restart, because the message was already shown
                // here.
                if (FTDIDeviceCount > 1)
                {
                    MessageBox.Show("There is more than 1 connected device.\r\n The Re-configuration process is only with one device connected", "Information", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                    AddInfoToLog(string.Format(" <{0}> Please you should disconnect one of these and try again...",
                                        DateTime.Now.ToLongTimeString()));
                    return FTDI.FT_STATUS.FT_OTHER_ERROR;
                }
            }

            else
            {
                AddInfoToLog(string.Format(" <{0}> FTDI Error : {1}",
                                    DateTime.Now.ToLongTimeString(),
                                    FTStatus.ToString()));
                return FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND;
            }

            // Reached only when exactly one device is counted, so the list has a single entry and
            // the method returns the status of GetDeviceList.
            FTDIDeviceList = new FTDI.FT_DEVICE_INFO_NODE[FTDIDeviceCount];
            FTStatus = FTDIcontroller.GetDeviceList(FTDIDeviceList);

            return FTStatus;
        }

        //Start Read EEPROM in Device
        private void StartReadFTEEPROM(ushort _Idx)
        {
            // When called from Thread_Reconfigure the device is already open and this block is
            // skipped; after a write cycle the rescanned controller is closed, so the device is
            // reopened and its properties are logged again.
            if (!FTDIcontroller.IsOpen)
            {
                FTStatus = FTDIcontroller.OpenBySerialNumber(FTDIDeviceList[0].SerialNumber);
                if (FTStatus != FTDI.FT_STATUS.FT_OK)
                {
                    AddInfoToLog(string.Format(" <{0}> Failed to open device, please try again!!", DateTime.Now.ToLongTimeString()));
                    SetProgressBarIndeterminate(false);
                    return;
                }

                InsertDeviceProperty(FTDIDeviceList[0], 0);
            }

            // Only FT232R devices are read; any other type leaves the method without logging or
            // resetting the progress bar.
            if (FTDIDeviceList[_Idx].Type == FTDI.FT_DEVICE.FT_DEVICE_232R)
            {
                myEEData = new FTDI.FT232R_EEPROM_STRUCTURE();
                try
                {
                    AddInfoToLog(string.Format(" <{0}> Reading EEPROM device ...",
                        DateTime.Now.ToLongTimeString()));

                    FTStatus = FTDIcontroller.ReadFT232REEPROM(myEEData);

                }
                catch (FTDI.FT_EXCEPTION)
                {
                    Console.WriteLine(" Exception thrown when calling ReadFT232REEPROM");
                }

                // A thrown FT_EXCEPTION is only written to the console, so this check still sees
                // the last FTStatus; that is the status of the open call if the read threw before
                // assigning one.
                if (FTStatus != FTDI.FT_STATUS.FT_OK)
                {
                    AddInfoToLog(string.Format(" <{0}> Reading EEPROM device ...", DateTime.Now.ToLongTimeString()));

                    SetProgressBarIndeterminate(false);
                    FTDIcontroller.Close();
                    return;
                }

                AddInfoToLog(string.Format(" <{0}> Read successfull", DateTime.Now.ToLongTimeString()));

                bool IdentifyForChanged;

                //Analize Configuration to Write, Compare with Original Value
                IdentifyForChanged = myEEData.ProductID != NewPID ||
                                     myEEData.RIsD2XX ||
                                     myEEData.InvertDTR ||
                                     myEEData.InvertRTS;

                if (IdentifyForChanged)
                {
                    AddInfoToLog(string.Format(" <{0}> START VCP Configuration ", DateTime.Now.ToLongTimeString()));
                    Console.WriteLine(string.Format("PID: {0:X4} found. Start to Write PID {1:X4}",
                    myEEData.ProductID,
                    NewPID));

                    // After writing, this path comes back into StartReadFTEEPROM through the
                    // rescan, so a successful write normally ends in the 'Configuration OK' branch
                    // below.
                    WriteFTEEPROM_ProductID(NewPID, 0);

                }
                else
                {
                    MessageBox.Show(" DEVICE CONFIGURATION OK!! \r\n This device contains the rigth Configuration", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                    AddInfoToLog(string.Format(" <{0}> Configuration OK! -> Don't need Re-Configuration. ", DateTime.Now.ToLongTimeString()));
                    SetProgressBarIndeterminate(false);
                    SetProgressBarMax();

                    // The success branch closes the handle itself; the write path relies on this
                    // when its verification read lands here.
                    FTDIcontroller.Close();

                    AddInfoToLog("\t<-------------------------- Complete ------------------------->");
                    AddInfoToLog(" Press 'Start VCP Configuration' to re-start...\r\n ");
                }
            }
        }

        //Write EEPROM in device
        private void WriteFTEEPROM_ProductID(UInt16 _ProductId, ushort _Idx)
        {
            //Prepare struct to write
            EEDataToWrite = GetPreviousValue(myEEData);
            // Starts from a field-by-field copy of the current EEPROM, so every other setting is
            // written back unchanged and only these four fields change.
            EEDataToWrite.ProductID = _ProductId;

            EEDataToWrite.RIsD2XX = false;
            EEDataToWrite.InvertDTR = false;
            EEDataToWrite.InvertRTS = false;

            try
            {
                AddInfoToLog(string.Format(" <{0}> Write process started...",
                            DateTime.Now.ToLongTimeString()));

                // The write goes ahead only when the serial number read from the EEPROM equals
                // this exact string. Any other value logs a message, closes the device and returns
                // without writing or resetting the progress bar.
                if (EEDataToWrite.SerialNumber!="00000001"){
                    AddInfoToLog(string.Format(" <{0}> Serial Nummer Invalid !!", DateTime.Now.ToLongTimeString()));
                    FTDIcontroller.Close();
                    return;
                }

                FTStatus = FTDIcontroller.WriteFT232REEPROM(EEDataToWrite);
            }
            catch (FTDI.FT_EXCEPTION)
            {
                Console.WriteLine(" Exception thrown when calling WriteFT232REEPROM");
                SetProgressBarIndeterminate(false);
            }

            // An FT_EXCEPTION leaves FTStatus at its value from the preceding read, so this check
            // sees that status rather than a write result.
            if (FTStatus != FTDI.FT_STATUS.FT_OK)
            {
                AddInfoToLog(" Failed process write EEPROM (" + FTStatus.ToString() + ")");
                SetProgressBarIndeterminate(false);
                FTDIcontroller.Close();
                return;
            }

            AddInfoToLog(string.Format(" <{0}> Write Config successfull.",
                        DateTime.Now.ToLongTimeString()));

            //Reconect device to apply new Configuration
            ReconnectDevice();

            //Start the REscan the emuerated device
            FTStatus = ScanFTDIDevices();

            //After reconfiguring read the read again the EEPROM to verify "Hard" the new configuration.
            if (FTStatus == FTDI.FT_STATUS.FT_OK)
                StartReadFTEEPROM(0);

            // Runs after the verification read, which may already have reset the bar; repeating it
            // is harmless.
            SetProgressBarIndeterminate(false);
            SetProgressBarMax();

        }

        //Insert the device properties (commom)
        private void InsertDeviceProperty(FTDI.FT_DEVICE_INFO_NODE _infoDevice, int _Idx)
        {
            // Builds one log entry of description, device ID in hex and serial number, using a
            // placeholder when the serial is empty. Any exception while formatting is only written
            // to the console.
            string deviceinfo = "";

            try
            {
                deviceinfo = string.Format("\tProduct Descp: {0} [{1:X8}]\r\n",
                                            _infoDevice.Description,
                                            _infoDevice.ID);

                // The emptiness test reads FTDIDeviceList[_Idx] while the text uses _infoDevice;
                // both refer to entry 0 in every current call.
                if (FTDIDeviceList[_Idx].SerialNumber.ToString() != string.Empty)
                {
                    deviceinfo = deviceinfo +
                                    "\tSerial Number: " + _infoDevice.SerialNumber.ToString();
                }
                else
                {
                    deviceinfo += "\tSerial Number: No Serial Number";
                }

                AddInfoToLog(deviceinfo);

            }
            catch
            {
                Console.WriteLine("No Device Property written");
            }
        }

        //Re configure descriptors to aply the new configuration
        private void ReconnectDevice()
        {
            try
            {
                AddInfoToLog(string.Format(" <{0}> The device will be re-enumerated...", DateTime.Now.ToLongTimeString()));

                FTStatus = FTDIcontroller.CyclePort();
                ReconnectTimer.Start();

                do
                {
                    // Reopens by USB location rather than serial number, using the location ID
                    // saved before the port cycle.
                    FTStatus = FTDIcontroller.OpenByLocation(FTDIDeviceList[0].LocId);
                    System.Threading.Thread.Sleep(700);
                } while (FTStatus != FTDI.FT_STATUS.FT_OK && ReconnectTimer.Enabled);

                // The handle opened only to detect the device is closed again, and any exception
                // in the sequence is swallowed, so the caller always proceeds to the rescan.
                FTDIcontroller.Close();
                Console.WriteLine("Close device port");

                ReconnectTimer.Stop();
            }
            catch
            {

            }
        }

        //Append info in loging window (thread safe)
        private void AddInfoToLog(string _info)
        {
            try
            {
                // Dispatcher.Invoke is synchronous, so the worker waits until the text is appended
                // and log lines keep their order. Dispatch errors are swallowed so logging cannot
                // abort the worker.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.TextBox_InfoLoging.UpdateLayout();
                    this.TextBox_InfoLoging.AppendText(string.Format("{0}\r\n", _info));
                }));
            }
            catch {; }
        }

        //Set Progress bar state
        private void SetProgressBarIndeterminate(bool _value)
        {
            try
            {
                // Same synchronous marshaling as AddInfoToLog, so this is callable from the worker
                // or timer thread.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.progressionBar.IsIndeterminate = _value;
                }));
            }
            catch {; }
        }

        //Set Progess bar in 100%
        private void SetProgressBarMax()
        {
            try
            {
                // Fills the bar to show completion; it is called on success paths, while failure
                // paths only stop the indeterminate animation.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.progressionBar.Value = progressionBar.Maximum;
                }));
            }
            catch { }
        }

        //Copy data structure
        private FTDI.FT232R_EEPROM_STRUCTURE GetPreviousValue(FTDI.FT232R_EEPROM_STRUCTURE _EEData)
        {
            // Builds a separate structure so edits to EEDataToWrite leave myEEData as read. A null
            // argument yields a default-constructed structure.
            FTDI.FT232R_EEPROM_STRUCTURE eeDataCopy = new FTDI.FT232R_EEPROM_STRUCTURE();
            if (_EEData != null)
            {
                eeDataCopy.Cbus0 = _EEData.Cbus0;
                eeDataCopy.Cbus1 = _EEData.Cbus1;
                eeDataCopy.Cbus2 = _EEData.Cbus2;
                eeDataCopy.Cbus3 = _EEData.Cbus3;
                eeDataCopy.Cbus4 = _EEData.Cbus4;
                eeDataCopy.Description = _EEData.Description;
                eeDataCopy.EndpointSize = _EEData.EndpointSize;
                eeDataCopy.HighDriveIOs = _EEData.HighDriveIOs;
                eeDataCopy.InvertCTS = _EEData.InvertCTS;
                eeDataCopy.InvertDCD = _EEData.InvertDCD;
                eeDataCopy.InvertDSR = _EEData.InvertDSR;
                eeDataCopy.InvertDTR = _EEData.InvertDTR;
                eeDataCopy.InvertRI = _EEData.InvertRI;
                eeDataCopy.InvertRTS = _EEData.InvertRTS;
                eeDataCopy.InvertRXD = _EEData.InvertRXD;
                eeDataCopy.InvertTXD = _EEData.InvertTXD;
                eeDataCopy.Manufacturer = _EEData.Manufacturer;
                eeDataCopy.ManufacturerID = _EEData.ManufacturerID;
                eeDataCopy.MaxPower = _EEData.MaxPower;
                eeDataCopy.ProductID = _EEData.ProductID;
                eeDataCopy.PullDownEnable = _EEData.PullDownEnable;
                eeDataCopy.RemoteWakeup = _EEData.RemoteWakeup;
                eeDataCopy.RIsD2XX = _EEData.RIsD2XX;
                eeDataCopy.SelfPowered = _EEData.SelfPowered;
                eeDataCopy.SerialNumber = _EEData.SerialNumber;
                eeDataCopy.SerNumEnable = _EEData.SerNumEnable;
                eeDataCopy.UseExtOsc = _EEData.UseExtOsc;
                eeDataCopy.VendorID = _EEData.VendorID;
            }
            return eeDataCopy;
        }

        /// <summary>
        /// System.Timers.Timer raises this on a thread-pool thread, so the log goes through the
        /// Dispatcher. Stopping the timer is what ends the polling loop in ReconnectDevice.
        /// </summary>
        private void ReconnectTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            ReconnectTimer.Stop();
            AddInfoToLog(string.Format(" <{0}> Time to Re-enumerating Elapsed. Please try again.", DateTime.Now.ToLongTimeString()));
            MessageBox.Show("The time to re-enumerated device have been elapsed\r\n. Try again", "Time Elapsed", MessageBoxButton.OK, MessageBoxImage.Information);
            FTDIcontroller.Close();
        }

        //thread to write and read the device informacion
        private void Thread_Reconfigure()
        {
            // Cleared again on every early return and at the end, including after a caught
            // exception, so a failed run never blocks the next click.
            m_ThreadRunning = true;

            try
            {
                AddInfoToLog(string.Format(" <{0}> SCANNING for connected devices... ", DateTime.Now.ToLongTimeString()));
                FTStatus = ScanFTDIDevices();

                // Each non-OK status from ScanFTDIDevices maps to its own branch:
                // FT_DEVICE_NOT_FOUND shows the USB message, FT_OTHER_ERROR only prompts for a
                // restart, and any other status logs its name.
                if (FTStatus == FTDI.FT_STATUS.FT_OK)
                {
                    // Opening here means StartReadFTEEPROM finds the device already open and skips
                    // its own open step.
                    FTStatus = FTDIcontroller.OpenBySerialNumber(FTDIDeviceList[0].SerialNumber);
                    if (FTStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        AddInfoToLog(string.Format(" <{0}> Failed to open device, please try again!!", DateTime.Now.ToLongTimeString()));
                        AddInfoToLog("\r\n");
                        AddInfoToLog(" Press 'Start VCP Configuration' to re-start...\r\n ");
                        SetProgressBarIndeterminate(false);
                        m_ThreadRunning = false;
                        return;
                    }

                    InsertDeviceProperty(FTDIDeviceList[0], 0);
                    Console.WriteLine("Start Read EEPROM Process");
                    StartReadFTEEPROM(0);

                }
                else if (FTStatus == FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND)
                {
                    AddInfoToLog(" No Devices connected, please check USB connection. ");
                    SetProgressBarIndeterminate(false);
                    MessageBox.Show("No devices founded.\r\n\r\n Please check USB and try again", "No Device found", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    AddInfoToLog("\r\n");
                    AddInfoToLog(" Press 'Start VCP Configuration' to re-start...\r\n ");
                    m_ThreadRunning = false;
                    return;
                }
                else if (FTStatus == FTDI.FT_STATUS.FT_OTHER_ERROR)
                {
                    AddInfoToLog("\r\n");
                    AddInfoToLog(" Press 'Start VCP Configuration' to re-start...\r\n ");
                    SetProgressBarIndeterminate(false);
                    m_ThreadRunning = false;
                    return;
                }
                else
                {
                    AddInfoToLog(string.Format(" <{0}> Failed Read Error: {1}\r\n", DateTime.Now.ToLongTimeString(), FTStatus.ToString()));
                    AddInfoToLog("\r\n");
                    AddInfoToLog(" Press 'Start VCP Configuration' to re-start...\r\n ");
                    SetProgressBarIndeterminate(false);
                    m_ThreadRunning = false;
                    return;
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Start scan Exception: " + ex.Message);
            }
            m_ThreadRunning = false;
        }

    }
}
