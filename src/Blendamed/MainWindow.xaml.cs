/*
 * Lets a user read and change the settings of a Bluetooth adapter attached to a serial port.
 * Reading runs on a BackgroundWorker: readWorkerJob sends "set" at one or more baud rates and
 * parses the reply lines into a ReadWorkerResult. readCompleted then fills the form on the UI
 * thread. Writing goes the same way: bWrite_Click builds SET commands, writerWorkerJob sends them,
 * and writeCompleted starts a fresh read through ReadFields to confirm the change. The shared
 * m_worker field is non-null while any job runs, and updateVisuals locks the controls based on it
 * and on m_searchingFlag.
 */
using System;
using System.IO.Ports;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;

namespace Blendamed
{
    /// <summary>
    /// Окно настроек микросхемы блютуз
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Public types

        /// <summary>
        /// Input for readWorkerJob: speeds are tried in list order until a reply yields a name
        /// line; onSuccess is run by readCompleted on the UI thread after the form is filled.
        /// </summary>
        public class ReadWorkerTask
        {
            public string PortName = "";
            public List<int> Speeds = new List<int>();
            public Action onSuccess;
        }

        /// <summary>
        /// Parsed adapter reply; readTask carries the task back so readCompleted can reach its
        /// onSuccess callback.
        /// </summary>
        public class ReadWorkerResult
        {
            public string Serial = "";
            public string Pin = "";
            public int BtSpeed = 0;
            public ReadWorkerTask readTask;
        }

        /// <summary>
        /// Input for writerWorkerJob; commands are sent in list order, and a positive NewBtSpeed is
        /// copied into the COM speed box by writeCompleted.
        /// </summary>
        public class WriteWorkerTask
        {
            public string PortName = "";
            public int Speed;
            public List<string> commands = new List<string>();
            public int NewBtSpeed = 0;
        }

        public class WriteWorkerResult
        {
            public bool Success = false;
            public WriteWorkerTask writeTask;
        }

        /// <summary>
        /// Thrown by readWorkerJob when no tried speed produced a name line; readCompleted turns it
        /// into the "adapter not found" message.
        /// </summary>
        public class AdapterNotFoundException : Exception
        {
        }

        #endregion

        #region Private fields

        /// <summary>
        /// Set when a job starts and cleared in readCompleted or writeCompleted, so non-null means
        /// a job is running and the controls must stay locked.
        /// </summary>
        private BackgroundWorker m_worker = null;
        /// <summary>
        /// True only during a search started by bFindSpeed_Click, so that button stays enabled and
        /// acts as a stop button.
        /// </summary>
        private bool m_searchingFlag = false;
        /// <summary>
        /// Applied to reply lines; group 1 holds the name, the PIN, or the baud digits before the
        /// comma respectively.
        /// </summary>
        private Regex m_RegExpSerial = new Regex("SET BT NAME (.+)", RegexOptions.Singleline);
        private Regex m_RegExpPin = new Regex("SET BT AUTH \\* ([\\w]+)", RegexOptions.Singleline);
        private Regex m_RegExpSpeed = new Regex("SET CONTROL BAUD ([\\d]+),[\\w]+", RegexOptions.Singleline);
        /// <summary>
        /// A "SYNTAX ERROR" reply makes readWorkerJob resend "set" once per speed.
        /// </summary>
        private Regex m_RegExpError = new Regex("SYNTAX ERROR", RegexOptions.Singleline);
        private Regex m_RegExpCheckSerial = new Regex(@"^\d{1,7}$", RegexOptions.Singleline);
        /// <summary>
        /// Search order used by bFindSpeed_Click, which moves the currently chosen speed to the
        /// front of a copy.
        /// </summary>
        private readonly List<int> m_availableSpeeds = new List<int> { 19200, 9600, 4800, 115200, 14400, 38400, 57600 };
        /// <summary>
        /// The same values in ascending order, used as the combo box items.
        /// </summary>
        private List<int> m_availableSpeedsSorted = new List<int>();
        /// <summary>
        /// Stripped from the reported name by BtInfoToForm before display.
        /// </summary>
        private string m_serialPrefix = "Galleza_";

        #endregion

        #region Constructor

        /// <summary>
        /// Конструктор
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // A sorted copy keeps the search order in m_availableSpeeds unchanged.
            m_availableSpeedsSorted.AddRange(m_availableSpeeds);
            m_availableSpeedsSorted.Sort();
        }

        #endregion

        #region Events

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Title = "Настройка Bluetooth-адаптера";
            tbSerial.IsEnabled = false;
            loadSettings();
            updateVisuals();
        }

        void loadSettings()
        {
            // Settings.Upgrade pulls in values stored by a previous application version; clearing
            // the flag and saving makes this run only once.
            if (Properties.Settings.Default.UpgradeRequired)
            {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.UpgradeRequired = false;
                Properties.Settings.Default.Save();
            }

            // The port list is taken once at load, so ports attached later are not listed.
            cbPort.ItemsSource = SerialPort.GetPortNames();

            // Restores the saved port if it is still present, otherwise picks the first one; with
            // no ports nothing is selected.
            if (Properties.Settings.Default.Port != "" && cbPort.Items.IndexOf(Properties.Settings.Default.Port) != -1)
                cbPort.SelectedItem = Properties.Settings.Default.Port;
            else if (cbPort.Items.Count > 0)
                cbPort.SelectedIndex = 0;

            cbSpeed.ItemsSource = m_availableSpeedsSorted;
            cbBtSpeed.ItemsSource = m_availableSpeedsSorted;

            // The items are ints, so Contains compares them directly with the saved int speed.
            if (cbSpeed.Items.Contains(Properties.Settings.Default.Speed))
                cbSpeed.SelectedItem = Properties.Settings.Default.Speed;
            else if (cbSpeed.Items.Count > 0)
                cbSpeed.SelectedItem = cbSpeed.Items[0];
        }

        void saveSettings()
        {
            // Any failure, such as a null SelectedItem when no port exists, is ignored, and this
            // call then saves nothing.
            try
            {
                Properties.Settings.Default.Port = cbPort.SelectedItem.ToString();
                int speed = 19200;
                int.TryParse(cbSpeed.SelectedItem.ToString(), out speed);
                Properties.Settings.Default.Speed = speed;
                Properties.Settings.Default.DataBitsSettings = Properties.Settings.Default.DataBitsSettings;
                Properties.Settings.Default.Save();
            }
            catch (Exception)
            {
            }
        }

        void updateVisuals()
        {
            bool workerRunning = m_worker != null;
            cbPort.IsEnabled = !workerRunning;
            cbSpeed.IsEnabled = !workerRunning;
            // During a search the find button is the only one left enabled, and clicking it
            // cancels.
            bFindSpeed.IsEnabled = !workerRunning || m_searchingFlag;
            bFindSpeed.Content = m_searchingFlag ? "Остановить" : "Определить";
            bRead.IsEnabled = !workerRunning;
            bWrite.IsEnabled = !workerRunning;
        }

        private void bFindSpeed_Click(object sender, RoutedEventArgs e)
        {
            if (m_worker == null)
            {
                clearFields();
                saveSettings();

                // Example: with "9600" typed, the order becomes 9600, 19200, 4800, 115200, 14400,
                // 38400, 57600; non-numeric text keeps the default order.
                var speeds = new List<int>(m_availableSpeeds);
                int speed = -1;
                if (int.TryParse(cbSpeed.Text, out speed))
                {
                    speeds.Remove(speed);
                    speeds.Insert(0, speed);
                }

                if (speeds.Count > 0)
                {
                    m_worker = new BackgroundWorker();
                    // Only the search worker supports cancellation; the worker built in ReadFields
                    // does not.
                    m_worker.WorkerSupportsCancellation = true;
                    m_worker.DoWork += readWorkerJob;
                    m_worker.RunWorkerCompleted += readCompleted;
                    var t = new ReadWorkerTask();
                    t.PortName = cbPort.Text;
                    t.Speeds = speeds;
                    m_searchingFlag = true;
                    m_worker.RunWorkerAsync(t);
                }
            }
            else
            {
                // readWorkerJob checks for cancellation between line reads, and readCompleted then
                // shows nothing and resets the state.
                m_worker.CancelAsync();
            }
            updateVisuals();
        }

        private void BtInfoToForm(ReadWorkerResult result)
        {
            // Example: "Galleza_12345" is shown as "12345"; other names are shown whole.
            if (result.Serial.StartsWith(m_serialPrefix))
                tbSerial.Text = result.Serial.Remove(0, m_serialPrefix.Length);
            else
                tbSerial.Text = result.Serial;

            tbPin.Text = result.Pin;
            // Both boxes get the reported baud, so the next read or write uses the speed the
            // adapter reports.
            cbBtSpeed.Text = result.BtSpeed.ToString();
            cbSpeed.Text = result.BtSpeed.ToString();
        }

        private void readWorkerJob(object sender, DoWorkEventArgs e)
        {
            var worker = (BackgroundWorker)sender;
            var task = (ReadWorkerTask)e.Argument;

            string line;
            bool resent;
            Match match;

            // The port is opened once for all speeds and only BaudRate changes per attempt;
            // ReadTimeout limits how long each ReadLine waits.
            using (var port = new SerialPort(task.PortName))
            {
                port.ReadTimeout = Properties.Settings.Default.ReadTimeout;
                port.RtsEnable = true;
                port.Open();

                var lines = new List<string>();
                var result = new ReadWorkerResult();
                result.readTask = task;

                foreach (var s in task.Speeds)
                {
                    // Drops bytes left over from the previous speed so they are not parsed as this
                    // attempt's reply.
                    port.DiscardOutBuffer();
                    port.DiscardInBuffer();
                    lines.Clear();
                    port.BaudRate = s;
                    resent = false;

                    writeToPort(port, "set");

                    // Collects at most 100 reply lines per speed; a ReadLine timeout or any other
                    // read error ends collection for this speed.
                    int linesLeft = 100;
                    while (linesLeft-- > 0)
                    {
                        if (worker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }
                        try
                        {
                            line = port.ReadLine().Trim();
                            // Only the first SYNTAX ERROR causes a resend; any later error line is
                            // kept like any other line.
                            if (!resent)
                            {
                                match = m_RegExpError.Match(line);
                                if (match.Success)
                                {
                                    resent = true;
                                    writeToPort(port, "set");
                                    continue;
                                }
                            }
                            lines.Add(line);
                        }
                        catch
                        {
                            break;
                        }
                    }

                    // Each line is tested against the name, PIN and speed patterns in that order,
                    // and a later match overwrites an earlier one; only a name line publishes the
                    // result.
                    foreach (var l in lines)
                    {
                        match = m_RegExpSerial.Match(l);
                        if (match.Success)
                        {
                            result.Serial = match.Groups[1].Value;
                            e.Result = result;
                        }
                        else
                        {
                            match = m_RegExpPin.Match(l);
                            if (match.Success)
                                result.Pin = match.Groups[1].Value;
                            else
                            {
                                match = m_RegExpSpeed.Match(l);
                                if (match.Success)
                                    int.TryParse(match.Groups[1].Value, out result.BtSpeed);
                            }
                        }
                    }

                    // Stops at the first speed whose reply contained a name line.
                    if (e.Result != null)
                        break;
                }
            }
            // The exception reaches readCompleted through e.Error.
            if (e.Result == null)
                throw new AdapterNotFoundException();
        }

        private void bRead_Click(object sender, RoutedEventArgs e)
        {
            ReadFields();
        }

        /// <summary>
        /// onSuccess travels in the task and is called by readCompleted only after a successful
        /// read.
        /// </summary>
        void ReadFields(Action onSuccess = null)
        {
            clearFields();
            m_worker = new BackgroundWorker();
            m_worker.DoWork += readWorkerJob;
            m_worker.RunWorkerCompleted += readCompleted;
            var t = new ReadWorkerTask();
            t.PortName = cbPort.Text;
            int s;
            // The worker is dropped before it starts, so m_worker stays null and the controls stay
            // unlocked.
            if (!int.TryParse(cbSpeed.Text, out s))
            {
                m_worker = null;
                MessageBox.Show("Выберите скорость COM-порта");
                return;
            }
            t.Speeds = new List<int> { s };
            t.onSuccess = onSuccess;
            m_worker.RunWorkerAsync(t);
            updateVisuals();
        }

        private void readCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A cancelled job shows nothing; in every case the worker slot and the search flag are
            // reset.
            if (!e.Cancelled)
            {
                if (e.Error != null)
                {
                    if (e.Error is UnauthorizedAccessException)
                        MessageBox.Show("COM-порт занят");
                    else if (e.Error is AdapterNotFoundException)
                        MessageBox.Show("Адаптер не найден");
                    else
                        MessageBox.Show("Ошибка связи с адаптером");
                }
                else if (e.Result != null)
                {
                    var r = (ReadWorkerResult)e.Result;
                    BtInfoToForm(r);
                    // Saves the port and the speed now in the form, which is the adapter's
                    // reported speed.
                    saveSettings();
                    if (r.readTask.onSuccess != null)
                        r.readTask.onSuccess();
                }
            }
            m_worker = null;
            m_searchingFlag = false;
            updateVisuals();
        }

        private void writeCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!e.Cancelled)
            {
                if (e.Error != null)
                {
                    if (e.Error is UnauthorizedAccessException)
                        MessageBox.Show("COM-порт занят");
                    else
                        MessageBox.Show("Ошибка связи с адаптером");
                }
                else
                {
                    var r = (WriteWorkerResult)e.Result;
                    // After a baud change the adapter answers at the new speed, so the COM speed
                    // box follows it.
                    if (r.Success && r.writeTask.NewBtSpeed > 0)
                        cbSpeed.Text = r.writeTask.NewBtSpeed.ToString();
                }
            }
            m_worker = null;
            updateVisuals();

            // Runs after the reset above; the re-read uses the new speed, and the success message
            // appears only if that read succeeds.
            if (!e.Cancelled && e.Error == null && ((WriteWorkerResult)e.Result).Success)
            {
                ReadFields(() => { MessageBox.Show("Запись прошла успешно"); });
            }
        }

        void clearFields()
        {
            cbBtSpeed.SelectedIndex = -1;
            tbPin.Clear();
            tbSerial.Clear();
        }
        #endregion

        private void bWrite_Click(object sender, RoutedEventArgs e)
        {
            // The PIN is only checked to be non-blank.
            if (tbPin.Text.Trim() == "")
            {
                MessageBox.Show("Введите корректный PIN-код");
                return;
            }

            int speed;
            // Accepts 1200 to 115200 inclusive; for example, 230400 is rejected.
            if (!int.TryParse(cbBtSpeed.Text, out speed) || speed < 1200 || speed > 115200)
            {
                MessageBox.Show("Введите корректную скорость адаптера");
                return;
            }

            m_worker = new BackgroundWorker();
            m_worker.DoWork += writerWorkerJob;
            m_worker.RunWorkerCompleted += writeCompleted;
            int comSpeed;
            if (!int.TryParse(cbSpeed.Text, out comSpeed))
            {
                m_worker = null;
                MessageBox.Show("Выберите скорость COM-порта");
                return;
            }

            var task = new WriteWorkerTask();
            task.PortName = cbPort.Text;
            task.Speed = comSpeed;
            task.commands.Add("SET BT AUTH * " + tbPin.Text);
            // The data bits part comes from settings, matching the "BAUD n,x" form that
            // m_RegExpSpeed parses.
            task.commands.Add("SET CONTROL BAUD " + speed.ToString() + "," + Properties.Settings.Default.DataBitsSettings);
            task.NewBtSpeed = speed;
            m_worker.RunWorkerAsync(task);
            updateVisuals();
        }

        private void writerWorkerJob(object sender, DoWorkEventArgs e)
        {
            var task = (WriteWorkerTask)e.Argument;
            var result = new WriteWorkerResult();
            result.writeTask = task;
            // Success stays false unless every command was written.
            e.Result = result;

            using (var port = new SerialPort(task.PortName))
            {
                port.Open();
                port.BaudRate = task.Speed;
                foreach (var command in task.commands)
                    writeToPort(port, command);
                result.Success = true;
            }

            // Adds a short pause after a baud change before writeCompleted starts the confirming
            // read.
            if (task.NewBtSpeed > 0)
                Thread.Sleep(500);
        }

        /// <summary>
        /// Sends one byte at a time with 30 ms gaps and then the port's NewLine; for example, "set"
        /// takes about 4 × 30 = 120 ms.
        /// </summary>
        private static void writeToPort(SerialPort port, string command)
        {
            var bytes = System.Text.Encoding.ASCII.GetBytes(command);
            for (int i = 0; i < bytes.Length; i++)
            {
                port.Write(bytes, i, 1);
                Thread.Sleep(30);
            }
            port.WriteLine("");
            Thread.Sleep(30);
        }
    }
}
