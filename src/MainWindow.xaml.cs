/*
 * Runs a tray-resident WPF window that drives an LED controller through CUSB, keeping six combo
 * boxes, the user settings and the device in step. Startup claims a named mutex, enumerates device
 * links, hooks window messages for power events, then restores the saved selections and writes
 * them to the device. Every push to the device is two frames in a fixed order. SyncLEDPart builds
 * the zone mask into the shared send buffers and SendDataBufToHID writes it; SyncLEDMode then
 * builds the mode frame, reading the mask left in sendData1Buf, and it is written again. Device
 * reads go the other way: they set combo boxes whose SelectionChanged handlers keep the three
 * modes mutually exclusive, start or stop storyboards and mark unsaved changes.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Configuration;
using Microsoft.Win32;
using System.Security.Principal;
using System.IO;
using System.Threading;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using SLM.Properties;
using System.Windows.Interop;

namespace SLM
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Length of every command frame sent to or read from the device. Only bytes 0 to 4 are
        /// ever set explicitly, so byte 5 of a sent frame stays zero.
        /// </summary>
        private const int __MAX_CMD_FRAME__ = 6;
        /// <summary>
        /// Power-broadcast wParam values that WndProc checks: resume after suspend, and entering
        /// suspend.
        /// </summary>
        private const int PBT_APMRESUMESUSPEND = 0x0007;
        private const int PBT_APMSUSPEND = 0x0004;

        private MediaPlayer player = new MediaPlayer();
        /// <summary>
        /// Tray icon created with the window. It is disposed on Exit and before a settings restart.
        /// </summary>
        private NotifyIcon notifyIcon = new NotifyIcon();

        /// <summary>
        /// Replaced by a new CUSB on every device call. Each call opens link 0, does one transfer
        /// and closes it.
        /// </summary>
        private CUSB m_usb;
        /// <summary>
        /// Filled once in the constructor. Every device call uses element 0, so with no links
        /// enumerated each call throws and ends in HandleException.
        /// </summary>
        private string[] m_strUSBSymbolicLinks = new string[] { };
        /// <summary>
        /// Two-digit hex text for bytes 0 to 2 of the next frame SendDataBufToHID writes.
        /// SyncLEDPart and SyncLEDMode fill these, and SyncLEDMode reads the mask that SyncLEDPart
        /// left in sendData1Buf.
        /// </summary>
        private string sendCmdBuf;
        private string sendData1Buf;
        private string sendData2Buf;
        /// <summary>
        /// Last mode report as two-digit uppercase hex, either from ReadDataBufFromHID or derived
        /// in Window_Loaded. SyncLEDMode starts from readData1Buf and readData2Buf before applying
        /// the combo boxes.
        /// </summary>
        private string readCmdBuf;
        private string readData1Buf;
        private string readData2Buf;

        /// <summary>
        /// Dirty flags set by every SelectionChanged handler. Apply and Cancel act only when their
        /// flag is set and clear it afterwards, so each runs once per batch of changes.
        /// </summary>
        private bool confirmApplyExeOnce = false;
        private bool confirmCancelExeOnce = false;

        /// <summary>
        /// In-memory copies of the combo box indices. SyncLEDPart and SyncLEDMode write them to
        /// Settings, and the restore code reads them back; those methods only ever store 0 or 1.
        /// </summary>
        private int comboBox1SelectedIndex, comboBox2SelectedIndex, comboBox3SelectedIndex, allLEDComboBoxSelectedIndex, audioComboBoxSelectedIndex, breathComboBoxSelectedIndex;
        /// <summary>
        /// Mode byte that the last SyncLEDMode saved as readData1BufRec. Window_Loaded reads it to
        /// rebuild readData1Buf and readData2Buf.
        /// </summary>
        private string readData1BufLEDMode;

        /// <summary>
        /// Let the first change of each zone box to index 0 skip hiding its zone graphics. Every
        /// later change to 0 hides them.
        /// </summary>
        private bool comboBox1Flag = true;
        private bool comboBox2Flag = true;
        private bool comboBox3Flag = true;

        /// <summary>
        /// Static so the handle stays referenced for the whole process. IsAlreadyRunning creates it
        /// and UpgradeSettings closes it.
        /// </summary>
        static Mutex mutex = null;
        private bool bIsAlreadyRun = false;

        private string userConfigPath;

        /// <summary>
        /// Checks for another instance first and closes this window if one exists. The device links
        /// are enumerated in either case and kept for every later HID call.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            bIsAlreadyRun = IsAlreadyRunning();

            if (bIsAlreadyRun)
            {
                Close();
            }

            m_strUSBSymbolicLinks = CUSB._EnumPorts_();
        }

        /// <summary>
        /// The window handle exists only once the source is initialized, so the hook is added here.
        /// WndProc then receives raw messages such as power broadcasts.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            source.AddHook(this.WndProc);
        }

        private bool bLEDHotkeyMask = false;
        /// <summary>
        /// Handles only power broadcasts and returns zero without setting handled, so every message
        /// still reaches normal WPF processing. On resume it rechecks the config, restores the
        /// selections and writes the part and mode frames. On suspend it rechecks the config and
        /// reads the device state back.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_POWERBROADCAST = 0x0218;
            if (msg == WM_POWERBROADCAST)
            {
                if (wParam.ToInt32() == PBT_APMRESUMESUSPEND)
                {
                    //if SLM.exe abnormal end, user.config will build up for every-booting-system.
                    try
                    {
                        // OpenExeConfiguration throws ConfigurationErrorsException when the
                        // per-user config cannot be read. The handler deletes the named file and
                        // restarts through UpgradeSettings.
                        System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
                        this.userConfigPath = config.FilePath;
                    }
                    catch (System.Configuration.ConfigurationErrorsException ce)
                    {
                        string filename = "";
                        // The file name comes from the exception or, failing that, from an inner
                        // ConfigurationErrorsException. If neither has one, nothing is deleted but
                        // the restart still happens.
                        if (!string.IsNullOrEmpty(ce.Filename))
                        {
                            filename = ce.Filename;
                        }
                        else
                        {
                            ConfigurationErrorsException ie = ce.InnerException as ConfigurationErrorsException;
                            if (ie != null && !string.IsNullOrEmpty(ie.Filename))
                            {
                                filename = ie.Filename;
                            }
                        }
                        if (System.IO.File.Exists(filename))
                            System.IO.File.Delete(filename);
                        UpgradeSettings();
                    }

                    // Only the three zone indices are reloaded from Settings. The mode boxes below
                    // take the in-memory fields as they stand, so they keep whatever SyncLEDMode
                    // or the last device read left.
                    comboBox1SelectedIndex = Settings.Default.comboBox1PreSelectedIndex;
                    comboBox2SelectedIndex = Settings.Default.comboBox2PreSelectedIndex;
                    comboBox3SelectedIndex = Settings.Default.comboBox3PreSelectedIndex;

                    // Assigning SelectedIndex runs the SelectionChanged handlers. A mode box set
                    // to 1 resets the other two, so among the mode boxes the last one assigned at
                    // 1 wins.
                    ComboBox1.SelectedIndex = comboBox1SelectedIndex;
                    ComboBox2.SelectedIndex = comboBox2SelectedIndex;
                    ComboBox3.SelectedIndex = comboBox3SelectedIndex;
                    allLEDComboBox.SelectedIndex = allLEDComboBoxSelectedIndex;
                    audioComboBox.SelectedIndex = audioComboBoxSelectedIndex;
                    breathComboBox.SelectedIndex = breathComboBoxSelectedIndex;

                    // Order matters here. SyncLEDMode reads the zone mask that SyncLEDPart leaves
                    // in sendData1Buf, and each frame must be written before the next build
                    // overwrites the shared buffers.
                    SyncLEDPart();
                    SendDataBufToHID();

                    SyncLEDMode();
                    SendDataBufToHID();
                }
                if (wParam.ToInt32() == PBT_APMSUSPEND)
                {
                    //if SLM.exe abnormal end, user.config will build up for every-sleeping-system.
                    try
                    {
                        // Same config check as on resume, so a broken user config is dealt with
                        // before the device is read.
                        System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
                        this.userConfigPath = config.FilePath;
                    }
                    catch (System.Configuration.ConfigurationErrorsException ce)
                    {
                        string filename = "";
                        if (!string.IsNullOrEmpty(ce.Filename))
                        {
                            filename = ce.Filename;
                        }
                        else
                        {
                            ConfigurationErrorsException ie = ce.InnerException as ConfigurationErrorsException;
                            if (ie != null && !string.IsNullOrEmpty(ie.Filename))
                            {
                                filename = ie.Filename;
                            }
                        }
                        if (System.IO.File.Exists(filename))
                            System.IO.File.Delete(filename);
                        UpgradeSettings();
                    }

                    // Before sleep the device state is read back. This also updates the mode boxes
                    // and writes both frames again.
                    ReadDataBufFromHID();
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Called only after a failed config read. The restarted process starts without the file
        /// that failed to load.
        /// </summary>
        private void UpgradeSettings()
        {
            // The new process must not find this instance's mutex, and this WPF process must end,
            // as Windows Forms' Restart starts the new one but does not stop this one.
            mutex.Close();
            notifyIcon.Dispose();
            System.Windows.Forms.Application.Restart();
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Clears the hotkey mask on the device and hides the window instead of closing it, so the
        /// app stays in the tray. The tray handlers do the opposite: they set the mask before
        /// showing the window.
        /// </summary>
        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            bLEDHotkeyMask = false;
            SendLEDBtnMaskToHID();

            Hide();
        }

        //========================================================================
        //Setting pelravel LED MANAGER Properties into Sytem Tray
        //========================================================================
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //only Main UI in Window_loaded() method
            Hide();

            // Sets up the tray icon. Double-click and the Setting item open the window, and Exit
            // closes it; the icon image is loaded from the application's resources.
            notifyIcon.BalloonTipTitle = "pelravel LED Manager";
            notifyIcon.BalloonTipIcon = ToolTipIcon.None;
            notifyIcon.Text = "pelravel LED Manager";
            System.IO.Stream iconStream = System.Windows.Application.GetResourceStream(new Uri("pelravel_logo.ico", UriKind.RelativeOrAbsolute)).Stream;
            notifyIcon.Icon = new System.Drawing.Icon(iconStream);
            notifyIcon.DoubleClick += new EventHandler(notifyIcon_DoubleClick);
            notifyIcon.Visible = true;

            System.Windows.Forms.ContextMenu contextMenu = new System.Windows.Forms.ContextMenu();
            System.Windows.Forms.MenuItem menuItem;
            menuItem = new System.Windows.Forms.MenuItem();
            menuItem.Index = 1;
            menuItem.Text = "Setting";
            menuItem.Click += new EventHandler(miTrayIconItem_Setting_Click);
            contextMenu.MenuItems.Add(menuItem);
            menuItem = new System.Windows.Forms.MenuItem();
            menuItem.Index = 0;
            menuItem.Text = "Exit";
            menuItem.Click += new EventHandler(miTrayIconItem_Exit_Click);
            contextMenu.MenuItems.Add(menuItem);
            notifyIcon.ContextMenu = contextMenu;
            //========================================================================

            //========================================================================
            //Upgrade the application Settings
            //========================================================================
            try
            {
                // The config is checked before Settings.Default is read below, so a user config
                // that fails to load is removed and the app restarted.
                System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
                this.userConfigPath = config.FilePath;
            }
            catch (System.Configuration.ConfigurationErrorsException ce)
            {
                string filename = "";
                if (!string.IsNullOrEmpty(ce.Filename))
                {
                    filename = ce.Filename;
                }
                else
                {
                    ConfigurationErrorsException ie = ce.InnerException as ConfigurationErrorsException;
                    if (ie != null && !string.IsNullOrEmpty(ie.Filename))
                    {
                        filename = ie.Filename;
                    }
                }
                if (System.IO.File.Exists(filename))
                    System.IO.File.Delete(filename);
                UpgradeSettings();
            }
            //========================================================================

            //========================================================================
            //Sync the UI-Part LED and Sytem-Tray-Part LED
            //========================================================================
            comboBox1SelectedIndex = Settings.Default.comboBox1PreSelectedIndex;
            // Loads all six indices plus the saved mode byte; Settings.Default supplies what
            // SyncLEDPart and SyncLEDMode saved on the last run.
            comboBox2SelectedIndex = Settings.Default.comboBox2PreSelectedIndex;
            comboBox3SelectedIndex = Settings.Default.comboBox3PreSelectedIndex;
            audioComboBoxSelectedIndex = Settings.Default.audioComboBoxPreSelectedIndex;
            allLEDComboBoxSelectedIndex = Settings.Default.allLEDComboBoxPreSelectedIndex;
            breathComboBoxSelectedIndex = Settings.Default.breathComboBoxPreSelectedIndex;
            readData1BufLEDMode = Settings.Default.readData1BufRec;

            // Assigning these raises the SelectionChanged handlers, which reset the other mode
            // boxes. With allLED, audio and breath set in that order, a later 1 wins: saved allLED
            // 1 and audio 1 end as audio 1 and allLED 0.
            ComboBox1.SelectedIndex = comboBox1SelectedIndex;
            ComboBox2.SelectedIndex = comboBox2SelectedIndex;
            ComboBox3.SelectedIndex = comboBox3SelectedIndex;
            allLEDComboBox.SelectedIndex = allLEDComboBoxSelectedIndex;
            audioComboBox.SelectedIndex = audioComboBoxSelectedIndex;
            breathComboBox.SelectedIndex = breathComboBoxSelectedIndex;


            // Rebuilds the base mode bytes that SyncLEDMode starts from. A saved mode of 00 gives
            // 00 00. Otherwise each mode box at 1 gives its code with 01, later checks overriding
            // earlier ones. A box at 0 gives its code with 00 only if it was the saved mode.
            // Example: saved 03 with all boxes at 0 gives 03 00; saved 02 with breath at 1 gives
            // 03 01.
            if (readData1BufLEDMode != "00")
            {
                if (audioComboBox.SelectedIndex == 1)
                { readData1Buf = "02"; readData2Buf = "01"; }
                else
                {
                    if (readData1BufLEDMode == "02")
                    { readData1Buf = "02"; readData2Buf = "00"; }
                }

                if (breathComboBox.SelectedIndex == 1)
                { readData1Buf = "03"; readData2Buf = "01"; }
                else
                {
                    if (readData1BufLEDMode == "03")
                    { readData1Buf = "03"; readData2Buf = "00"; }
                }

                if (allLEDComboBox.SelectedIndex == 1)
                { readData1Buf = "05"; readData2Buf = "01"; }

                else
                {
                    if (readData1BufLEDMode == "05")
                    { readData1Buf = "05"; readData2Buf = "00"; }
                }
            }
            else
            {
                readData1Buf = "00"; readData2Buf = "00";
            }

            // Writes the restored state to the device at startup, zone frame first and mode frame
            // second.
            SyncLEDPart();
            SendDataBufToHID();

            SyncLEDMode();
            SendDataBufToHID();
            //========================================================================

        }

        /// <summary>
        /// Creates a mutex in the Global namespace named after the executable's file name and asks
        /// for initial ownership. createdNew is false when another process already holds that name.
        /// Ownership is released at once, but the handle kept in the static field keeps the name in
        /// existence for this process. Returns true when another instance exists.
        /// </summary>
        private static Boolean IsAlreadyRunning()
        {
            string strLoc = Assembly.GetExecutingAssembly().Location;
            FileSystemInfo fileInfo = new FileInfo(strLoc);
            // Only the file name is used, so two copies with the same file name in different
            // folders count as the same app.
            string processName = "Global\\" + fileInfo.Name;
            bool createdNew;
            mutex = new Mutex(true, processName, out createdNew);
            if (createdNew)
            { mutex.ReleaseMutex(); }
            return !createdNew;
        }

        /// <summary>
        /// Removes the tray icon first, then closes this window.
        /// </summary>
        private void miTrayIconItem_Exit_Click(object sender, EventArgs e)
        {
            notifyIcon.Dispose();
            Close();
        }

        /// <summary>
        /// Opens the settings window from the tray. It sets the device hotkey mask, rechecks the
        /// user config, refreshes the boxes from a device read (which also rewrites both frames)
        /// and then shows the window. notifyIcon_DoubleClick follows the same sequence.
        /// </summary>
        private void miTrayIconItem_Setting_Click(object sender, EventArgs e)
        {
            bLEDHotkeyMask = true;
            SendLEDBtnMaskToHID();

            //if SLM.exe abnormal end, user.config will build up for every-startup-system.
            try
            {
                System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
                this.userConfigPath = config.FilePath;
            }
            catch (System.Configuration.ConfigurationErrorsException ce)
            {
                string filename = "";
                if (!string.IsNullOrEmpty(ce.Filename))
                {
                    filename = ce.Filename;
                }
                else
                {
                    ConfigurationErrorsException ie = ce.InnerException as ConfigurationErrorsException;
                    if (ie != null && !string.IsNullOrEmpty(ie.Filename))
                    {
                        filename = ie.Filename;
                    }
                }
                if (System.IO.File.Exists(filename))
                    System.IO.File.Delete(filename);
                UpgradeSettings();
            }

            // Reading before Show means the window opens with boxes that match the device rather
            // than only the last saved selection.
            ReadDataBufFromHID();

            //只有在這裡設定setting,因hotkey在sleep/suspend時,會對LED part的設定因source的改變導致
            //跳警告訊息視窗
            Show();

        }

        /// <summary>
        /// Same sequence as the Setting menu item, started by double-clicking the tray icon.
        /// </summary>
        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            bLEDHotkeyMask = true;
            SendLEDBtnMaskToHID();

            //if SLM.exe abnormal end, user.config will build up for every-startup-system.
            try
            {
                System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
                this.userConfigPath = config.FilePath;
            }
            catch (System.Configuration.ConfigurationErrorsException ce)
            {
                string filename = "";
                if (!string.IsNullOrEmpty(ce.Filename))
                {
                    filename = ce.Filename;
                }
                else
                {
                    ConfigurationErrorsException ie = ce.InnerException as ConfigurationErrorsException;
                    if (ie != null && !string.IsNullOrEmpty(ie.Filename))
                    {
                        filename = ie.Filename;
                    }
                }
                if (System.IO.File.Exists(filename))
                    System.IO.File.Delete(filename);
                UpgradeSettings();
            }

            // Same read-and-rewrite as the Setting item, done before the window is shown.
            ReadDataBufFromHID();

            //只有在這裡設定setting,因hotkey在sleep/suspend時,會對LED part的設定因source的改變導致
            //跳警告訊息視窗
            Show();
        }

        /// <summary>
        /// Sends a frame with command byte 31 hex, byte 1 set to 01 when bLEDHotkeyMask is true and
        /// 00 otherwise, and the remaining bytes zero. Any failure, including having no enumerated
        /// link, ends in HandleException.
        /// </summary>
        private void SendLEDBtnMaskToHID()
        {
            try
            {
                byte retLength = 0;
                byte[] sendBuf = new byte[__MAX_CMD_FRAME__];

                // These locals shadow the fields of the same names, so this frame leaves the
                // shared buffers used by SendDataBufToHID unchanged.
                string sendCmdBuf = "31";
                string sendData1Buf;
                if (bLEDHotkeyMask == true)
                { sendData1Buf = "01"; }
                else
                {
                    if (bLEDHotkeyMask == false)
                    { sendData1Buf = "00"; }
                    else
                    { sendData1Buf = "00"; }
                }

                // AllowHexSpecifier parses the text as hex without a prefix, so 31 becomes 0x31.
                sendBuf[0] = byte.Parse(sendCmdBuf, System.Globalization.NumberStyles.AllowHexSpecifier);
                sendBuf[1] = byte.Parse(sendData1Buf, System.Globalization.NumberStyles.AllowHexSpecifier);
                sendBuf[2] = byte.Parse("00", System.Globalization.NumberStyles.AllowHexSpecifier);
                sendBuf[3] = byte.Parse("00", System.Globalization.NumberStyles.AllowHexSpecifier);
                sendBuf[4] = byte.Parse("00", System.Globalization.NumberStyles.AllowHexSpecifier);

                m_usb = new CUSB();
                m_usb.Open(m_strUSBSymbolicLinks[0]);
                m_usb.CmdWrite(sendBuf, ref retLength);
                m_usb.Close();
            }
            catch (Exception ex)
            {
                HandleException(ex.Message);
            }
        }

        /// <summary>
        /// Sends a read request with 10 hex in byte 0, and CmdRead fills the same buffer. Byte 1
        /// picks the mode, byte 2 says whether it is on, and the matching box is set. The resulting
        /// boxes are then written back to the device as part and mode frames.
        /// </summary>
        private void ReadDataBufFromHID()
        {
            try
            {
                byte[] readBuf = new byte[__MAX_CMD_FRAME__];
                readBuf[0] = byte.Parse("10", System.Globalization.NumberStyles.AllowHexSpecifier);
                m_usb = new CUSB();
                m_usb.Open(m_strUSBSymbolicLinks[0]);
                m_usb.CmdRead(ref readBuf);
                m_usb.Close();

                // X2 gives two uppercase hex digits, so the byte 0x05 becomes 05 and matches the
                // case labels.
                readCmdBuf = String.Format("{0:X2}", readBuf[0]);
                readData1Buf = String.Format("{0:X2}", readBuf[1]);
                readData2Buf = String.Format("{0:X2}", readBuf[2]);

                // Example: bytes 03 and 01 set breath to 1, and its handler resets audio and
                // all-LED to 0. Mode 00 with a non-zero byte 2 assigns all three boxes in turn,
                // and the handlers leave only all-LED at 1. Any mode not listed selects all-LED.
                switch (readData1Buf)
                {
                    case "00":
                        if (readData2Buf == "00")
                        { audioComboBox.SelectedIndex = 0; breathComboBox.SelectedIndex = 0; allLEDComboBox.SelectedIndex = 0; }
                        else
                        { audioComboBox.SelectedIndex = 1; breathComboBox.SelectedIndex = 1; allLEDComboBox.SelectedIndex = 1; }
                        break;
                    case "02":
                        if (readData2Buf == "01")
                        { audioComboBox.SelectedIndex = 1; }
                        else
                        { audioComboBox.SelectedIndex = 0; }
                        break;
                    case "03":
                        if (readData2Buf == "01")
                        { breathComboBox.SelectedIndex = 1; }
                        else
                        { breathComboBox.SelectedIndex = 0; }
                        break;
                    case "05":
                        if (readData2Buf == "01")
                        { allLEDComboBox.SelectedIndex = 1; }
                        else
                        { allLEDComboBox.SelectedIndex = 0; }
                        break;
                    default:
                        allLEDComboBox.SelectedIndex = 1;
                        break;
                }

                // The read state is pushed straight back, which also saves it to Settings through
                // the two Sync methods.
                SyncLEDPart();
                SendDataBufToHID();

                SyncLEDMode();
                SendDataBufToHID();
            }
            catch (Exception ex)
            {
                HandleException(ex.Message);
            }
        }

        /// <summary>
        /// Turning audio mode on shows its indicator, sets the breath and all-LED boxes to 0 and
        /// starts the audio storyboards of each zone whose box is 1. Turning it off stops all eight
        /// audio storyboards. The storyboards are looked up by resource key on every call.
        /// </summary>
        private void audioComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Storyboard lAF1_Storyboard_Audio = (Storyboard)this.Resources["lAF1_SB_Audio"];
            Storyboard lAR2_Storyboard_Audio = (Storyboard)this.Resources["lAR2_SB_Audio"];
            Storyboard rAL2_Storyboard_Audio = (Storyboard)this.Resources["rAL2_SB_Audio"];
            Storyboard rAR2_Storyboard_Audio = (Storyboard)this.Resources["rAR2_SB_Audio"];
            Storyboard rCL3_Storyboard_Audio = (Storyboard)this.Resources["rCL3_SB_Audio"];
            Storyboard rCR3_Storyboard_Audio = (Storyboard)this.Resources["rCR3_SB_Audio"];
            Storyboard rCFL3_Storyboard_Audio = (Storyboard)this.Resources["rCFL3_SB_Audio"];
            Storyboard rCFR3_Storyboard_Audio = (Storyboard)this.Resources["rCFR3_SB_Audio"];

            if (audioComboBox.SelectedIndex == 0)
            {
                gLight4.Visibility = System.Windows.Visibility.Hidden;
                rLight4.Visibility = System.Windows.Visibility.Visible;

                lAF1_Storyboard_Audio.Stop();
                lAR2_Storyboard_Audio.Stop();
                rAL2_Storyboard_Audio.Stop();
                rAR2_Storyboard_Audio.Stop();
                rCFL3_Storyboard_Audio.Stop();
                rCFR3_Storyboard_Audio.Stop();
                rCL3_Storyboard_Audio.Stop();
                rCR3_Storyboard_Audio.Stop();
            }
            else
            {
                gLight4.Visibility = System.Windows.Visibility.Visible;
                rLight4.Visibility = System.Windows.Visibility.Hidden;

                // Keeps the three modes mutually exclusive. These assignments run the other
                // handlers, which stop their own storyboards when their index changes to 0.
                breathComboBox.SelectedIndex = 0; allLEDComboBox.SelectedIndex = 0;

                // Only zones that are switched on get an animation; a zone switched on later
                // starts it from its own handler.
                if (ComboBox1.SelectedIndex == 1)
                    lAF1_Storyboard_Audio.Begin();
                if (ComboBox2.SelectedIndex == 1)
                {
                    lAR2_Storyboard_Audio.Begin();
                    rAL2_Storyboard_Audio.Begin();
                    rAR2_Storyboard_Audio.Begin();
                }
                if (ComboBox3.SelectedIndex == 1)
                {
                    rCFL3_Storyboard_Audio.Begin();
                    rCFR3_Storyboard_Audio.Begin();
                    rCL3_Storyboard_Audio.Begin();
                    rCR3_Storyboard_Audio.Begin();
                }
            }

            confirmApplyExeOnce = true;
            confirmCancelExeOnce = true;
        }

        /// <summary>
        /// Breath counterpart of the audio handler, with the same exclusivity and per-zone
        /// storyboard rules.
        /// </summary>
        private void breathComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Storyboard lAF1_Storyboard_Breath = (Storyboard)this.Resources["lAF1_SB_Breath"];
            Storyboard lAR2_Storyboard_Breath = (Storyboard)this.Resources["lAR2_SB_Breath"];
            Storyboard rAL2_Storyboard_Breath = (Storyboard)this.Resources["rAL2_SB_Breath"];
            Storyboard rAR2_Storyboard_Breath = (Storyboard)this.Resources["rAR2_SB_Breath"];
            Storyboard rCL3_Storyboard_Breath = (Storyboard)this.Resources["rCL3_SB_Breath"];
            Storyboard rCR3_Storyboard_Breath = (Storyboard)this.Resources["rCR3_SB_Breath"];
            Storyboard rCFL3_Storyboard_Breath = (Storyboard)this.Resources["rCFL3_SB_Breath"];
            Storyboard rCFR3_Storyboard_Breath = (Storyboard)this.Resources["rCFR3_SB_Breath"];

            if (breathComboBox.SelectedIndex == 0)
            {
                gLight5.Visibility = System.Windows.Visibility.Hidden;
                rLight5.Visibility = System.Windows.Visibility.Visible;

                lAF1_Storyboard_Breath.Stop();
                lAR2_Storyboard_Breath.Stop();
                rAL2_Storyboard_Breath.Stop();
                rAR2_Storyboard_Breath.Stop();
                rCFL3_Storyboard_Breath.Stop();
                rCFR3_Storyboard_Breath.Stop();
                rCL3_Storyboard_Breath.Stop();
                rCR3_Storyboard_Breath.Stop();
            }
            else
            {
                gLight5.Visibility = System.Windows.Visibility.Visible;
                rLight5.Visibility = System.Windows.Visibility.Hidden;

                // Mutual exclusion as in the audio handler, reset through the other two boxes'
                // handlers.
                audioComboBox.SelectedIndex = 0; allLEDComboBox.SelectedIndex = 0;

                if (ComboBox1.SelectedIndex == 1)
                    lAF1_Storyboard_Breath.Begin();
                if (ComboBox2.SelectedIndex == 1)
                {
                    lAR2_Storyboard_Breath.Begin();
                    rAL2_Storyboard_Breath.Begin();
                    rAR2_Storyboard_Breath.Begin();
                }

                if (ComboBox3.SelectedIndex == 1)
                {
                    rCFL3_Storyboard_Breath.Begin();
                    rCFR3_Storyboard_Breath.Begin();
                    rCL3_Storyboard_Breath.Begin();
                    rCR3_Storyboard_Breath.Begin();
                }
            }

            confirmApplyExeOnce = true;
            confirmCancelExeOnce = true;
        }

        /// <summary>
        /// All-LED mode has no storyboards. Selecting it only flips its indicator and sets the
        /// audio and breath boxes to 0, whose handlers stop their animations.
        /// </summary>
        private void allLEDComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (allLEDComboBox.SelectedIndex == 0)
            {
                gLight6.Visibility = System.Windows.Visibility.Hidden;
                rLight6.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                gLight6.Visibility = System.Windows.Visibility.Visible;
                rLight6.Visibility = System.Windows.Visibility.Hidden;

                audioComboBox.SelectedIndex = 0; breathComboBox.SelectedIndex = 0;
            }

            confirmApplyExeOnce = true;
            confirmCancelExeOnce = true;
        }

        /// <summary>
        /// At index 1 the zone graphic is shown and whichever mode storyboard is active for it
        /// starts. At index 0 those storyboards stop and the graphic is hidden, except on the first
        /// such change, when comboBox1Flag is cleared instead.
        /// </summary>
        private void ComboBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Storyboard lAF1_Storyboard_Audio = (Storyboard)this.Resources["lAF1_SB_Audio"];
            Storyboard lAF1_Storyboard_Breath = (Storyboard)this.Resources["lAF1_SB_Breath"];
            Storyboard lAF1_Storyboard_Default = (Storyboard)this.Resources["lAF1_SB_Default"];

            if (ComboBox1.SelectedIndex == 0)
            {
                gLight1.Visibility = System.Windows.Visibility.Hidden;
                rLight1.Visibility = System.Windows.Visibility.Visible;

                if (comboBox1Flag == true)
                { comboBox1Flag = false; }
                else
                {
                    l_AF1.Visibility = System.Windows.Visibility.Hidden;
                }

                lAF1_Storyboard_Audio.Stop();
                lAF1_Storyboard_Breath.Stop();
            }
            else
            {
                gLight1.Visibility = System.Windows.Visibility.Visible;
                rLight1.Visibility = System.Windows.Visibility.Hidden;
                l_AF1.Visibility = System.Windows.Visibility.Visible;

                // At most one of these is 1 when the mode handlers keep exclusivity, so normally
                // only one storyboard starts.
                if (audioComboBox.SelectedIndex == 1)
                    lAF1_Storyboard_Audio.Begin();
                if (breathComboBox.SelectedIndex == 1)
                    lAF1_Storyboard_Breath.Begin();
            }

            confirmApplyExeOnce = true;
            confirmCancelExeOnce = true;
        }

        /// <summary>
        /// Same rules as ComboBox1_SelectionChanged, applied to the three graphics of zone 2.
        /// </summary>
        private void ComboBox2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Storyboard lAR2_Storyboard_Audio = (Storyboard)this.Resources["lAR2_SB_Audio"];
            Storyboard rAL2_Storyboard_Audio = (Storyboard)this.Resources["rAL2_SB_Audio"];
            Storyboard rAR2_Storyboard_Audio = (Storyboard)this.Resources["rAR2_SB_Audio"];

            Storyboard lAR2_Storyboard_Breath = (Storyboard)this.Resources["lAR2_SB_Breath"];
            Storyboard rAL2_Storyboard_Breath = (Storyboard)this.Resources["rAL2_SB_Breath"];
            Storyboard rAR2_Storyboard_Breath = (Storyboard)this.Resources["rAR2_SB_Breath"];

            if (ComboBox2.SelectedIndex == 0)
            {
                gLight2.Visibility = System.Windows.Visibility.Hidden;
                rLight2.Visibility = System.Windows.Visibility.Visible;

                // The first change to 0 only clears the flag; ComboBox2_Loaded hides the graphics
                // in that case.
                if (comboBox2Flag == true)
                { comboBox2Flag = false; }
                else
                {
                    l_AR2.Visibility = System.Windows.Visibility.Hidden;
                    r_AL2.Visibility = System.Windows.Visibility.Hidden;
                    r_AR2.Visibility = System.Windows.Visibility.Hidden;
                }

                lAR2_Storyboard_Audio.Stop();
                rAL2_Storyboard_Audio.Stop();
                rAR2_Storyboard_Audio.Stop();
                lAR2_Storyboard_Breath.Stop();
                rAL2_Storyboard_Breath.Stop();
                rAR2_Storyboard_Breath.Stop();
            }
            else
            {
                gLight2.Visibility = System.Windows.Visibility.Visible;
                rLight2.Visibility = System.Windows.Visibility.Hidden;
                l_AR2.Visibility = System.Windows.Visibility.Visible;
                r_AL2.Visibility = System.Windows.Visibility.Visible;
                r_AR2.Visibility = System.Windows.Visibility.Visible;

                if (audioComboBox.SelectedIndex == 1)
                {
                    lAR2_Storyboard_Audio.Begin();
                    rAL2_Storyboard_Audio.Begin();
                    rAR2_Storyboard_Audio.Begin();
                }
                if (breathComboBox.SelectedIndex == 1)
                {
                    lAR2_Storyboard_Breath.Begin();
                    rAL2_Storyboard_Breath.Begin();
                    rAR2_Storyboard_Breath.Begin();
                }
            }

            confirmApplyExeOnce = true;
            confirmCancelExeOnce = true;
        }

        /// <summary>
        /// Same rules again, applied to the four graphics of zone 3.
        /// </summary>
        private void ComboBox3_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Storyboard rCL3_Storyboard_Audio = (Storyboard)this.Resources["rCL3_SB_Audio"];
            Storyboard rCR3_Storyboard_Audio = (Storyboard)this.Resources["rCR3_SB_Audio"];
            Storyboard rCFL3_Storyboard_Audio = (Storyboard)this.Resources["rCFL3_SB_Audio"];
            Storyboard rCFR3_Storyboard_Audio = (Storyboard)this.Resources["rCFR3_SB_Audio"];

            Storyboard rCL3_Storyboard_Breath = (Storyboard)this.Resources["rCL3_SB_Breath"];
            Storyboard rCR3_Storyboard_Breath = (Storyboard)this.Resources["rCR3_SB_Breath"];
            Storyboard rCFL3_Storyboard_Breath = (Storyboard)this.Resources["rCFL3_SB_Breath"];
            Storyboard rCFR3_Storyboard_Breath = (Storyboard)this.Resources["rCFR3_SB_Breath"];

            if (ComboBox3.SelectedIndex == 0)
            {
                gLight3.Visibility = System.Windows.Visibility.Hidden;
                rLight3.Visibility = System.Windows.Visibility.Visible;

                if (comboBox3Flag == true)
                { comboBox3Flag = false; }
                else
                {
                    r_CFL3.Visibility = System.Windows.Visibility.Hidden;
                    r_CFR3.Visibility = System.Windows.Visibility.Hidden;
                    r_CL3.Visibility = System.Windows.Visibility.Hidden;
                    r_CR3.Visibility = System.Windows.Visibility.Hidden;
                }

                rCFL3_Storyboard_Audio.Stop();
                rCFR3_Storyboard_Audio.Stop();
                rCL3_Storyboard_Audio.Stop();
                rCR3_Storyboard_Audio.Stop();
                rCFL3_Storyboard_Breath.Stop();
                rCFR3_Storyboard_Breath.Stop();
                rCL3_Storyboard_Breath.Stop();
                rCR3_Storyboard_Breath.Stop();
            }
            else
            {
                gLight3.Visibility = System.Windows.Visibility.Visible;
                rLight3.Visibility = System.Windows.Visibility.Hidden;
                r_CFL3.Visibility = System.Windows.Visibility.Visible;
                r_CFR3.Visibility = System.Windows.Visibility.Visible;
                r_CL3.Visibility = System.Windows.Visibility.Visible;
                r_CR3.Visibility = System.Windows.Visibility.Visible;

                if (audioComboBox.SelectedIndex == 1)
                {
                    rCFL3_Storyboard_Audio.Begin();
                    rCFR3_Storyboard_Audio.Begin();
                    rCL3_Storyboard_Audio.Begin();
                    rCR3_Storyboard_Audio.Begin();
                }
                if (breathComboBox.SelectedIndex == 1)
                {
                    rCFL3_Storyboard_Breath.Begin();
                    rCFR3_Storyboard_Breath.Begin();
                    rCL3_Storyboard_Breath.Begin();
                    rCR3_Storyboard_Breath.Begin();
                }
            }

            confirmApplyExeOnce = true;
            confirmCancelExeOnce = true;
        }

        /// <summary>
        /// Does nothing unless a box changed since the last apply. The part frame must go first
        /// because SyncLEDMode checks the mask SyncLEDPart stores in sendData1Buf. For example, all
        /// zones off gives mask 00 and a mode frame of 20 00 00.
        /// </summary>
        private void applyButton_Click(object sender, RoutedEventArgs e)
        {
            if (confirmApplyExeOnce == true)
            {
                SyncLEDPart();
                SendDataBufToHID();

                SyncLEDMode();
                SendDataBufToHID();

                confirmApplyExeOnce = false;
            }
        }

        /// <summary>
        /// Builds the zone frame: command 30 hex, byte 1 a bit mask of the zones whose box is 1
        /// (zone 1 = 1, zone 2 = 2, zone 3 = 4), byte 2 zero. Example: zones 1 and 3 on give 1 | 4
        /// = 5, sent as 05. The three zone indices are saved to Settings along the way.
        /// </summary>
        private void SyncLEDPart()
        {
            sendCmdBuf = "30";
            byte checkLED1Data, checkLED2Data, checkLED3Data;
            if (ComboBox1.SelectedIndex == 1)
            { checkLED1Data = 1; comboBox1SelectedIndex = 1; }
            else
            { checkLED1Data = 0; comboBox1SelectedIndex = 0; }

            if (ComboBox2.SelectedIndex == 1)
            { checkLED2Data = 2; comboBox2SelectedIndex = 1; }
            else
            { checkLED2Data = 0; comboBox2SelectedIndex = 0; }

            if (ComboBox3.SelectedIndex == 1)
            { checkLED3Data = 4; comboBox3SelectedIndex = 1; }
            else
            { checkLED3Data = 0; comboBox3SelectedIndex = 0; }

            // Each part is 0 or a distinct bit, so the OR stays between 0 and 7, and the switch
            // writes the same value as two-digit hex.
            byte checkLEDData = Convert.ToByte(checkLED1Data | checkLED2Data | checkLED3Data);

            switch (checkLEDData)
            {
                case 0x00:
                    sendData1Buf = "00";
                    break;
                case 0x01:
                    sendData1Buf = "01";
                    break;
                case 0x02:
                    sendData1Buf = "02";
                    break;
                case 0x03:
                    sendData1Buf = "03";
                    break;
                case 0x04:
                    sendData1Buf = "04";
                    break;
                case 0x05:
                    sendData1Buf = "05";
                    break;
                case 0x06:
                    sendData1Buf = "06";
                    break;
                case 0x07:
                    sendData1Buf = "07";
                    break;
                default:
                    sendData1Buf = "07";
                    break;
            }

            sendData2Buf = "00";

            Settings.Default.comboBox1PreSelectedIndex = comboBox1SelectedIndex;
            Settings.Default.comboBox2PreSelectedIndex = comboBox2SelectedIndex;
            Settings.Default.comboBox3PreSelectedIndex = comboBox3SelectedIndex;
            // Save writes the per-user config file that the config checks open.
            Settings.Default.Save();
        }

        /// <summary>
        /// Builds the mode frame with command 20 hex. With no zone on, the mode byte stays 00 and
        /// all three mode indices are recorded as 0. Otherwise it starts from readData1Buf and
        /// readData2Buf, and each of the audio, breath and all-LED boxes at 1 overrides with 02, 03
        /// or 05 plus 01, the last one checked winning. Example: mask 03 with only breath at 1
        /// gives 03 01.
        /// </summary>
        private void SyncLEDMode()
        {
            sendCmdBuf = "20";
            // When no zone is on only the saved indices are zeroed; the boxes on screen keep their
            // selection.
            if (sendData1Buf == "00")
            {
                audioComboBoxSelectedIndex = 0; breathComboBoxSelectedIndex = 0; allLEDComboBoxSelectedIndex = 0;
                sendData2Buf = "00";
            }
            else
            {
                sendData1Buf = readData1Buf;
                sendData2Buf = readData2Buf;

                if (audioComboBox.SelectedIndex == 1)
                { sendData1Buf = "02"; sendData2Buf = "01"; audioComboBoxSelectedIndex = 1; }
                else
                { audioComboBoxSelectedIndex = 0; }

                if (breathComboBox.SelectedIndex == 1)
                { sendData1Buf = "03"; sendData2Buf = "01"; breathComboBoxSelectedIndex = 1; }
                else
                { breathComboBoxSelectedIndex = 0; }

                if (allLEDComboBox.SelectedIndex == 1)
                { sendData1Buf = "05"; sendData2Buf = "01"; allLEDComboBoxSelectedIndex = 1; }
                else
                { allLEDComboBoxSelectedIndex = 0; }
            }

            // With every mode box at 0 the on byte is forced to 00, while the mode byte keeps the
            // value read from the device. For example, a read of 05 01 with all boxes at 0 sends
            // 05 00.
            if (audioComboBox.SelectedIndex == 0 && breathComboBox.SelectedIndex == 0 && allLEDComboBox.SelectedIndex == 0)
            { sendData2Buf = "00"; }

            Settings.Default.audioComboBoxPreSelectedIndex = audioComboBoxSelectedIndex;
            Settings.Default.allLEDComboBoxPreSelectedIndex = allLEDComboBoxSelectedIndex;
            Settings.Default.breathComboBoxPreSelectedIndex = breathComboBoxSelectedIndex;

            //for reocrding ReadData
            Settings.Default.readData1BufRec = sendData1Buf;

            // Saves the mode indices and the mode byte together. Window_Loaded reads the mode byte
            // back as readData1BufLEDMode on the next start.
            Settings.Default.Save();
        }

        /// <summary>
        /// Writes one frame built from sendCmdBuf, sendData1Buf and sendData2Buf to link 0 through
        /// a fresh CUSB, with bytes 3 to 5 zero. A buffer that is null or not hex makes byte.Parse
        /// throw; that ends in HandleException, like any device failure.
        /// </summary>
        private void SendDataBufToHID()
        {
            try
            {
                byte retLength = 0;
                byte[] sendBuf = new byte[__MAX_CMD_FRAME__];

                sendBuf[0] = byte.Parse(sendCmdBuf, System.Globalization.NumberStyles.AllowHexSpecifier);
                sendBuf[1] = byte.Parse(sendData1Buf, System.Globalization.NumberStyles.AllowHexSpecifier);
                sendBuf[2] = byte.Parse(sendData2Buf, System.Globalization.NumberStyles.AllowHexSpecifier);
                sendBuf[3] = byte.Parse("00", System.Globalization.NumberStyles.AllowHexSpecifier);
                sendBuf[4] = byte.Parse("00", System.Globalization.NumberStyles.AllowHexSpecifier);

                m_usb = new CUSB();
                m_usb.Open(m_strUSBSymbolicLinks[0]);
                m_usb.CmdWrite(sendBuf, ref retLength);
                m_usb.Close();
            }

            catch (Exception ex)
            {
                HandleException(ex.Message);
            }
        }

        /// <summary>
        /// Every failure in the device helpers ends here and shows the same fixed message box,
        /// whatever the cause.
        /// </summary>
        private void HandleException(string strMsgException)
        {
            System.Windows.MessageBox.Show("Don't support the LED controller. Please uninstall the pelravel LED Manager!!");
        }

        /// <summary>
        /// Acts only after a change. It reloads all six indices from Settings and assigns them,
        /// which reruns the SelectionChanged handlers and their storyboards. Nothing is sent to the
        /// device.
        /// </summary>
        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (confirmCancelExeOnce == true)
            {
                comboBox1SelectedIndex = Settings.Default.comboBox1PreSelectedIndex;
                comboBox2SelectedIndex = Settings.Default.comboBox2PreSelectedIndex;
                comboBox3SelectedIndex = Settings.Default.comboBox3PreSelectedIndex;
                audioComboBoxSelectedIndex = Settings.Default.audioComboBoxPreSelectedIndex;
                allLEDComboBoxSelectedIndex = Settings.Default.allLEDComboBoxPreSelectedIndex;
                breathComboBoxSelectedIndex = Settings.Default.breathComboBoxPreSelectedIndex;

                ComboBox1.SelectedIndex = comboBox1SelectedIndex;
                ComboBox2.SelectedIndex = comboBox2SelectedIndex;
                ComboBox3.SelectedIndex = comboBox3SelectedIndex;
                allLEDComboBox.SelectedIndex = allLEDComboBoxSelectedIndex;
                audioComboBox.SelectedIndex = audioComboBoxSelectedIndex;
                breathComboBox.SelectedIndex = breathComboBoxSelectedIndex;

                // Cleared last because the handlers run by the assignments above set the flag
                // again.
                confirmCancelExeOnce = false;
            }
        }

        /// <summary>
        /// Hides zone 1's graphic when the box loads at index 0, which matches the first-change
        /// skip in its SelectionChanged handler.
        /// </summary>
        private void ComboBox1_Loaded(object sender, RoutedEventArgs e)
        {
            if (ComboBox1.SelectedIndex == 0)
            {
                l_AF1.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Same load-time hiding for the three graphics of zone 2.
        /// </summary>
        private void ComboBox2_Loaded(object sender, RoutedEventArgs e)
        {
            if (ComboBox2.SelectedIndex == 0)
            {
                l_AR2.Visibility = System.Windows.Visibility.Hidden;
                r_AL2.Visibility = System.Windows.Visibility.Hidden;
                r_AR2.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Same load-time hiding for the four graphics of zone 3.
        /// </summary>
        private void ComboBox3_Loaded(object sender, RoutedEventArgs e)
        {
            if (ComboBox3.SelectedIndex == 0)
            {
                r_CFL3.Visibility = System.Windows.Visibility.Hidden;
                r_CFR3.Visibility = System.Windows.Visibility.Hidden;
                r_CL3.Visibility = System.Windows.Visibility.Hidden;
                r_CR3.Visibility = System.Windows.Visibility.Hidden;
            }
        }
    }
}
