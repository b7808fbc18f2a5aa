/*
 * Shows a window that waits until exactly one matching serial device answers, then returns that
 * device's port name. CreateDeviceConnectionForm runs the form's message loop on its own STA
 * thread, while the caller runs Search on another thread. Each Search pass calls GetVerifiedPorts,
 * which narrows the system COM port names using Plug and Play entries queried through WMI. It then
 * probes each candidate with Enquire and Verify and keeps only the ports whose first reply byte is
 * 0x06 both times. UI changes are marshalled through Invoke, and the volatile fields are read and
 * written by both threads.
 */
namespace ECGProInterface
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Drawing;
  using System.IO.Ports;
  using System.Linq;
  using System.Management;
  using System.Threading;
  using System.Windows.Forms;

  using global::ECGProInterface.Properties;

  public class DeviceConnectionForm : Form
  {
    public static readonly string W11WarningMessage = "A Windows 11 Update has installed the wrong driver for the ABPM Device. Please contact VALRARIX Support.\n\nMore information for technicians:";

    public static readonly string W11WarningLink = "https://wiki.valrarix.example/en/support/technical-support/amedtec-abpm-windows-11-driver";

    /// <summary>
    /// Set by the Skip click on the UI thread and read by the Search loop on the caller's thread;
    /// volatile lets the loop see the change.
    /// </summary>
    public volatile bool skipped = false;

    public volatile string[] ports = new string[] { };

    /// <summary>
    /// Replaced as a whole on every GetVerifiedPorts pass; Search reads its length and first
    /// element.
    /// </summary>
    public volatile string[] verifiedPorts = new string[] { };

    /// <summary>
    /// Set inside the Invoke delegate and never cleared here, so each form shows this warning at
    /// most once.
    /// </summary>
    public volatile bool isW11UnsupportedWarningShowing;

    public volatile bool isPortNumberWarningShowing;

    public volatile string portNumberWarningMessage;

    private readonly SerialPort serialPort;

    private readonly char[] delimiterChars = { '(', ')' };

    /// <summary>
    /// Verify writes these in the order STX, OE, 21 zero bytes, OE, ETX; Enquire sends ENQ on its
    /// own.
    /// </summary>
    private readonly byte[] STX = { 0x2 };
    private readonly byte[] ETX = { (byte)0x3 };
    private readonly byte[] ENQ = { (byte)0x5 };
    private readonly byte[] OE = { (byte)0x9C };

    /// <summary>
    /// The form is constructed on the calling thread, but Application.Run on the new thread gives
    /// that thread the message loop. The method returns immediately, and the thread is kept in the
    /// static field for Join.
    /// </summary>
    public static DeviceConnectionForm CreateDeviceConnectionForm()
    {
      var form = new DeviceConnectionForm();
      var thread = new Thread(() =>
      {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(form);
      });

      // Windows Forms needs a single-threaded apartment on the thread that runs the message loop.
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
      deviceConnectionThread = thread;
      return form;
    }

    /// <summary>
    /// Blocks until the message loop ends, which happens when the form closes; it waits on
    /// whichever thread CreateDeviceConnectionForm stored last.
    /// </summary>
    public void Join()
    {
      deviceConnectionThread?.Join();
    }

    /// <summary>
    /// Runs action on the thread that owns obj; Invoke blocks the caller until the action has
    /// finished there.
    /// </summary>
    internal static void InvokeIfRequired(
      ISynchronizeInvoke obj,
      MethodInvoker action
    )
    {
      if (obj.InvokeRequired)
      {
        object[] args = { };
        obj.Invoke(action, args);
      }
      else
      {
        action();
      }
    }

    public void CloseDeviceConnectionForm()
    {
      try
      {
        // BeginInvoke queues Close without blocking, so this works from the search thread and from
        // the Skip handler alike.
        BeginInvoke(new System.Action(() =>
        {
          try
          {
            Close();
          }
          catch (ObjectDisposedException)
          {
            // ignore errors if window no longer exists, this means we're 
            // done searching anyway
          }
          catch (Exception e)
          {
            Diagnostic.Log("CloseDeviceConnectionForm: " + e.Message);
          }
        }));
      }
      catch (InvalidOperationException)
      {
        // ignore calls to BeginInvoke() on disposed forms
      }
    }

    public DeviceConnectionForm()
    {
      this.InitializeComponent();

      // setup serial port
      this.serialPort = new SerialPort();
      // With nothing received, Read throws TimeoutException after 500 ms, and Enquire and Verify
      // turn that into false.
      this.serialPort.ReadTimeout = 500;
      this.serialPort.WriteTimeout = 500;
    }

    /// <summary>
    /// status is -1 while searching, 1 for one device and 0 for several; prevStatus holds the
    /// status whose image was last applied.
    /// </summary>
    private int status = -1;
    private int prevStatus = -1;

    /// <summary>
    /// For example, {"COM3"} gives status 1, the tick image and "Device found on: COM3";
    /// {"COM3","COM5"} gives status 0 and the cross.
    /// </summary>
    public void UpdateStatus(string[] ports)
    {
      int portCount = ports.Length;

      string message;
      Bitmap image;

      if (portCount == 0)
      {
        this.status = -1; // searching...
        image = Resources.LoadingEclipse128px;
        message = "Searching for device...";
      }
      else if (portCount == 1)
      {
        this.status = 1; // one valid device, OK to connect
        image = Resources.tick_50;
        message = "Device found on: " + ports[0];
      }
      else
      {
        this.status = 0; // multiple valid devices, wait...
        image = Resources.cross_50;
        message = "Multiple devices where found.\r\n" +
                  " Please disconnect other devices.";
      }

      this.UpdateStatus(message, image);
    }

    public void UpdateStatus(string message, Bitmap image)
    {
      try
      {
        this.UpdateStatusText(message);
        this.UpdateStatusImage(image);
      }
      catch (InvalidAsynchronousStateException)
      {
        // ignore
        Diagnostic.Log("Caught an InvalidAsynchronousStateException");
      }
    }

    private delegate void UpdateStatusDelegate(string[] ports);

    public void UpdateStatusText(string message)
    {
      InvokeIfRequired(this.statusText, () =>
      {
        // Search calls this every 500 ms, and the comparison avoids rewriting unchanged text.
        if (this.statusText.Text != message)
        {
          this.statusText.Text = message;
        }
      });
    }

    public void UpdateStatusImage(Bitmap image)
    {
      InvokeIfRequired(this.statusPictureBox, () =>
      {
        // status is written on the search thread just before this runs; the image is only swapped
        // when the status changes between passes.
        if (this.prevStatus != this.status)
        {
          this.statusPictureBox.Image = image;
          this.prevStatus = this.status;
        }
      });
    }

    /// <summary>
    /// For each caption, counts the passes in which a matching entry had no bracketed port; Search
    /// resets it.
    /// </summary>
    public Dictionary<string, int> portWarningCounter;

    WarningForm w11UnsupportedWarningForm;

    WarningForm portNumberMissingWarningForm;

    /// <summary>
    /// Blocks with sleeps and Invoke calls, so it must run off the form's thread. It loops until
    /// exactly one verified port exists and returns null if the form is disposed or skipped.
    /// </summary>
    public string Search()
    {
      this.portWarningCounter = new Dictionary<string, int>();

      while (true)
      {
        this.GetVerifiedPorts();
        // Probing can take up to about a second per port, so a skip made during probing is
        // honoured only after it finishes.
        if (this.IsDisposed || this.skipped)
        {
          return null;
        }

        this.UpdateStatus(this.verifiedPorts);
        if (this.verifiedPorts.Length == 1)
          break;

        Thread.Sleep(500);
      }

      // Keeps the tick and message visible before the form closes.
      Thread.Sleep(700); // shows message and checkmark for a bit before closing

      this.CloseDeviceConnectionForm();
      return this.verifiedPorts[0];
    }

    /// <summary>
    /// "USB Serial Port (COM4)" splits on ')' into ["USB Serial Port (COM4", ""], and the
    /// second-last part split on '(' yields "COM4". A caption without ')' gives a single segment
    /// and returns null.
    /// </summary>
    private string GetContentsOfLastBrackets(
      string caption
    )
    {
      if (caption == null)
      {
        return null;
      }

      string[] segs = caption.Split(')');
      if (segs.Length >= 2)
      {
        string[] moreSegs = segs[segs.Length - 2].Split('(');
        if (moreSegs.Length >= 2)
        {
          return moreSegs[moreSegs.Length - 1];
        }
      }
      return null;
    }

    public string[] GetPorts()
    {
      string[] comports = SerialPort.GetPortNames();
      // With no system ports, the WMI query is skipped and an empty array is stored and returned.
      if (comports.Length != 0)
      {
        // look to see if the device manager recognizes this port as a valid
        // ABPM device

        var scope = new ManagementScope(
          @"\\" + Environment.MachineName + @"\root\CIMV2"
        );

        // In WQL, % is a wildcard, so an entity matches when its DeviceID contains either pattern
        // anywhere.
        var query =
          new SelectQuery(
            "SELECT * FROM Win32_PnPEntity WHERE " +
            "DeviceID LIKE '%VID_067B&PID_2303%' " +
            "OR " +
            @"DeviceID LIKE '%FTDIBUS\\VID_0403+PID_6015%'"
            // see the following: https://forum.digital-loggers.com/t/ftdi-driver-apc-and-serial-number/146/9
          );

        List<string> valids = new List<string>();
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
        using (ManagementObjectCollection moc = searcher.Get())
        {

        foreach (ManagementObject mo in moc)
        {
          PropertyDataCollection pc = mo.Properties;
          string caption;
          try
          {
            // A null Caption value makes ToString throw NullReferenceException, which is caught
            // and the entity skipped.
            caption = pc["Caption"].Value.ToString();
            if (caption == null)
            {
              continue;
            }
          }
          catch (NullReferenceException)
          {
            continue;
          }

          // A bracketed token such as "COM4" is kept for the intersection with the system port
          // names below.
          string token = this.GetContentsOfLastBrackets(caption);
          if (token != null)
          {
            valids.Add(token);
          }
          else if (caption.Contains("PL2303TA DO NOT SUPPORT WINDOWS 11"))
          {
            // The warning form is created through Invoke so it belongs to the UI thread; the flag
            // stops it from being created again.
            if (!this.isW11UnsupportedWarningShowing)
            {
              this.Invoke(
                (MethodInvoker)delegate ()
                {
                  this.w11UnsupportedWarningForm = new WarningForm(
                    W11WarningMessage,
                    W11WarningLink
                  );
                  this.w11UnsupportedWarningForm.Show();
                  this.isW11UnsupportedWarningShowing = true;
                }
              );
            }
          }
          else if (!this.isPortNumberWarningShowing)
          {
            if (!this.portWarningCounter.ContainsKey(caption))
            {
              this.portWarningCounter[caption] = 0;
            }
            Diagnostic.Log($"portWarningCounter[{caption}] = {this.portWarningCounter[caption]}");
            // The post-increment compares the old value: counts 0 to 6 pass, and the warning
            // appears on the eighth time the caption is seen.
            if (this.portWarningCounter[caption]++ > 6)
            {
              this.Invoke(
               (MethodInvoker)delegate ()
               {
                 this.portNumberWarningMessage =
                    "An ABPM cable with a valid hardware ID was found, though no COM port " +
                    "number can be located for it.\n\n" +
                    $"Description: '{caption}'\n\n" +
                   "Please contact VALRARIX Support for assistance.";
                 this.portNumberMissingWarningForm = new WarningForm(this.portNumberWarningMessage);
                 this.portNumberMissingWarningForm.Show();
                 this.isPortNumberWarningShowing = true;
               }
             );
            }
          }
        }
        }
        // Keeps system port names that also appear as tokens, without duplicates; {COM1, COM4}
        // with tokens {COM4} becomes {COM4}.
        comports = comports.Intersect(valids.ToArray()).ToArray();
      }
      this.ports = comports;
      return comports;
    }

    /// <summary>
    /// Each candidate is enquired first and verified only if that succeeded. The port is closed
    /// after each one so the next port or pass starts from a closed state.
    /// </summary>
    public string[] GetVerifiedPorts()
    {
      List<string> vports = new List<string>();
      foreach (string p in this.GetPorts())
      {
        bool ver = false;
        bool enq = this.Enquire(p);

        if (enq)
        {
          ver = this.Verify(p);
        }

        if (enq & ver)
        {
          vports.Add(p);
        }
        this.ClosePort();
      }

      this.verifiedPorts = vports.ToArray();
      return this.verifiedPorts;
    }

    public void SetPort(string port)
    {
      // SerialPort rejects a PortName change while open, so any open port is closed first.
      if (this.serialPort.IsOpen)
      {
        this.serialPort.Close();
      }
      this.serialPort.PortName = port;
    }

    /// <summary>
    /// Opens the port if needed, writes ENQ and judges the reply by its first byte alone. Open,
    /// write and read failures, including the 500 ms timeout, all return false.
    /// </summary>
    public bool Enquire()
    {
      Diagnostic.Log("Enquire port set to " + this.serialPort.PortName);

      try
      {
        if (!this.serialPort.IsOpen)
        {
          this.serialPort.Open();
        }

        this.serialPort.Write(this.ENQ, 0, this.ENQ.Length);

        // Sized to ReadBufferSize so a single Read can take everything buffered.
        var resp = new byte[this.serialPort.ReadBufferSize];

        // We check that the port is still open because the Read fn will throw an exception if the port is closed by 
        // an external/ specialized program that is running.
        do
        {
          // wait for an ACK to be prepared on the serial port
        } while (this.serialPort.IsOpen && this.serialPort.Read(resp, 0, this.serialPort.ReadBufferSize) == 0);

        Diagnostic.Log($"  ACK as hex = {resp[0]:x}");

        if (resp[0] == (byte)0x06) // ACK
        {
          return true;
        }
        else
        {
          return false;
        }
      }
      catch (Exception e)
      {
        Diagnostic.Log("  Enquire Error: " + e.Message);
        return false;
      }
    }

    public bool Enquire(string port)
    {
      this.SetPort(port);
      return this.Enquire();
    }

    /// <summary>
    /// Sends a 25-byte frame and accepts the same single-byte reply as Enquire. After a successful
    /// Enquire the port is still open, so it is not reopened.
    /// </summary>
    public bool Verify()
    {
      Diagnostic.Log("Verify port set to " + this.serialPort.PortName);

      try
      {
        if (!this.serialPort.IsOpen)
        {
          this.serialPort.Open();
        }

        // A new byte array is zero-filled, so the frame body is 21 zero bytes.
        var buffer = new byte[21];

        this.serialPort.Write(this.STX, 0, this.STX.Length);
        this.serialPort.Write(this.OE, 0, this.OE.Length);
        this.serialPort.Write(buffer, 0, buffer.Length);
        this.serialPort.Write(this.OE, 0, this.OE.Length);
        this.serialPort.Write(this.ETX, 0, this.ETX.Length);

        var resp = new byte[this.serialPort.ReadBufferSize];
        do
        {
          // wait for an ACK to be prepared on the serial port
        } while (this.serialPort.IsOpen && this.serialPort.Read(resp, 0, this.serialPort.ReadBufferSize) == 0);

        Diagnostic.Log($"  ACK as hex = {resp[0]:x}");

        if (resp[0] == (byte)0x06) // ACK
        {
          return true;
        }
        else
        {
          return false;
        }
      }
      catch (Exception e)
      {
        Diagnostic.Log("  Verify Error: " + e.Message);
        return false;
      }
    }

    public bool Verify(string port)
    {
      this.SetPort(port);
      return this.Verify();
    }

    /// <summary>
    /// Open a port.
    /// </summary>
    /// <returns>true if the port is open, false otherwise</returns>
    public bool OpenPort()
    {
      // Unlike Enquire and Verify, this lets any exception from Open reach the caller.
      if (!this.serialPort.IsOpen)
      {
        this.serialPort.Open();
      }

      return this.serialPort.IsOpen;
    }

    /// <summary>
    /// Close the port.
    /// </summary>
    public void ClosePort()
    {
      this.serialPort?.Close();
    }

    private void SkipLabel_Click(object sender, EventArgs e)
    {
      // The flag is set before closing so Search returns null rather than continuing the search.
      this.skipped = true;
      this.CloseDeviceConnectionForm();
    }

    private void SkipLabel_Hover_Enter(object sender, EventArgs e)
    {
      InvokeIfRequired(this.skipLabel, () =>
      {
        this.skipLabel.ForeColor = ColorTranslator.FromHtml("#04a3da");
      });
    }

    private void SkipLabel_Hover_Leave(object sender, EventArgs e)
    {
      InvokeIfRequired(this.skipLabel, () =>
      {
        this.skipLabel.ForeColor = SystemColors.ControlDark;
      });
    }

    #region designer
    protected override void Dispose(
      bool disposing
    )
    {
      if (disposing && (components != null))
      {
        this.components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Static, so it is shared by every instance, and each CreateDeviceConnectionForm call
    /// overwrites it.
    /// </summary>
    private static Thread deviceConnectionThread = null;

    private IContainer components = null;

    private System.Windows.Forms.Label title;
    private System.Windows.Forms.Label subtitle;
    private System.Windows.Forms.Panel warn;
    private System.Windows.Forms.Label warningContent;
    private System.Windows.Forms.Label warningLabel;
    private System.Windows.Forms.Panel panel1;
    private System.Windows.Forms.Panel panel2;
    private System.Windows.Forms.PictureBox statusPictureBox;
    private System.Windows.Forms.Label infoMessage1;
    private System.Windows.Forms.Label infoMessage2;
    private System.Windows.Forms.Label statusText;
    private System.Windows.Forms.PictureBox infoPicture1;
    private System.Windows.Forms.PictureBox infoPicture2;
    private System.Windows.Forms.PictureBox warningPicture;
    private System.Windows.Forms.Label skipLabel;

    /// <summary>
    /// Builds the fixed layout and wires the Skip label's click and hover handlers; the status text
    /// and image start in the searching state that matches status -1.
    /// </summary>
    private void InitializeComponent()
    {
      ComponentResourceManager resources = new ComponentResourceManager(
        typeof(DeviceConnectionForm)
      );
      this.title = new System.Windows.Forms.Label();
      this.subtitle = new System.Windows.Forms.Label();
      this.warn = new System.Windows.Forms.Panel();
      this.warningPicture = new System.Windows.Forms.PictureBox();
      this.warningContent = new System.Windows.Forms.Label();
      this.warningLabel = new System.Windows.Forms.Label();
      this.panel1 = new System.Windows.Forms.Panel();
      this.infoPicture1 = new System.Windows.Forms.PictureBox();
      this.infoMessage1 = new System.Windows.Forms.Label();
      this.panel2 = new System.Windows.Forms.Panel();
      this.infoPicture2 = new System.Windows.Forms.PictureBox();
      this.infoMessage2 = new System.Windows.Forms.Label();
      this.statusPictureBox = new System.Windows.Forms.PictureBox();
      this.statusText = new System.Windows.Forms.Label();
      this.skipLabel = new System.Windows.Forms.Label();
      this.warn.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.warningPicture)).BeginInit();
      this.panel1.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.infoPicture1)).BeginInit();
      this.panel2.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.infoPicture2)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.statusPictureBox)).BeginInit();
      this.SuspendLayout();
      // 
      // title
      // 
      this.title.AutoSize = true;
      this.title.Font = new System.Drawing.Font("Arial", 24F);
      this.title.Location = new System.Drawing.Point(35, 40);
      this.title.Name = "title";
      this.title.Size = new System.Drawing.Size(360, 36);
      this.title.TabIndex = 0;
      this.title.Text = "Connecting to the ABPM";
      // 
      // subtitle
      // 
      this.subtitle.AutoSize = true;
      this.subtitle.ForeColor = System.Drawing.Color.Gray;
      this.subtitle.Location = new System.Drawing.Point(38, 105);
      this.subtitle.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
      this.subtitle.MaximumSize = new System.Drawing.Size(419, 0);
      this.subtitle.Name = "subtitle";
      this.subtitle.Size = new System.Drawing.Size(224, 13);
      this.subtitle.TabIndex = 1;
      this.subtitle.Text = "Please plug the ABPM into the computer now.";
      this.subtitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // warn
      // 
      this.warn.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(247)))), ((int)(((byte)(206)))), ((int)(((byte)(204)))));
      this.warn.CausesValidation = false;
      this.warn.Controls.Add(this.warningPicture);
      this.warn.Controls.Add(this.warningContent);
      this.warn.Controls.Add(this.warningLabel);
      this.warn.Location = new System.Drawing.Point(41, 140);
      this.warn.Name = "warn";
      this.warn.Size = new System.Drawing.Size(486, 86);
      this.warn.TabIndex = 2;
      // 
      // warningPicture
      // 
      this.warningPicture.Image = global::ECGProInterface.Properties.Resources.amedtec_abpm_plug;
      this.warningPicture.Location = new System.Drawing.Point(398, 3);
      this.warningPicture.Name = "warningPicture";
      this.warningPicture.Size = new System.Drawing.Size(85, 80);
      this.warningPicture.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
      this.warningPicture.TabIndex = 2;
      this.warningPicture.TabStop = false;
      // 
      // warningContent
      // 
      this.warningContent.AutoSize = true;
      this.warningContent.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F);
      this.warningContent.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
      this.warningContent.Location = new System.Drawing.Point(19, 40);
      this.warningContent.MaximumSize = new System.Drawing.Size(320, 0);
      this.warningContent.Name = "warningContent";
      this.warningContent.Size = new System.Drawing.Size(319, 30);
      this.warningContent.TabIndex = 1;
      this.warningContent.Text = global::ECGProInterface.Properties.Resources.WarningMessage;
      // 
      // warningLabel
      // 
      this.warningLabel.AutoSize = true;
      this.warningLabel.Font = new System.Drawing.Font("Arial", 11.25F, System.Drawing.FontStyle.Bold);
      this.warningLabel.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
      this.warningLabel.Location = new System.Drawing.Point(19, 13);
      this.warningLabel.Name = "warningLabel";
      this.warningLabel.Size = new System.Drawing.Size(65, 18);
      this.warningLabel.TabIndex = 0;
      this.warningLabel.Text = "Warning";
      // 
      // panel1
      // 
      this.panel1.BackColor = System.Drawing.Color.White;
      this.panel1.Controls.Add(this.infoPicture1);
      this.panel1.Controls.Add(this.infoMessage1);
      this.panel1.Location = new System.Drawing.Point(41, 251);
      this.panel1.Name = "panel1";
      this.panel1.Size = new System.Drawing.Size(486, 140);
      this.panel1.TabIndex = 3;
      // 
      // infoPicture1
      // 
      this.infoPicture1.Image = global::ECGProInterface.Properties.Resources.amedtec_abpm_connection_2;
      this.infoPicture1.Location = new System.Drawing.Point(247, 0);
      this.infoPicture1.Name = "infoPicture1";
      this.infoPicture1.Size = new System.Drawing.Size(239, 140);
      this.infoPicture1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
      this.infoPicture1.TabIndex = 2;
      this.infoPicture1.TabStop = false;
      // 
      // infoMessage1
      // 
      this.infoMessage1.AutoSize = true;
      this.infoMessage1.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
      this.infoMessage1.Location = new System.Drawing.Point(19, 17);
      this.infoMessage1.MaximumSize = new System.Drawing.Size(200, 0);
      this.infoMessage1.Name = "infoMessage1";
      this.infoMessage1.Size = new System.Drawing.Size(193, 78);
      this.infoMessage1.TabIndex = 0;
      this.infoMessage1.Text = global::ECGProInterface.Properties.Resources.InfoMessage1;
      // 
      // panel2
      // 
      this.panel2.BackColor = System.Drawing.Color.White;
      this.panel2.Controls.Add(this.infoPicture2);
      this.panel2.Controls.Add(this.infoMessage2);
      this.panel2.Location = new System.Drawing.Point(41, 414);
      this.panel2.Name = "panel2";
      this.panel2.Size = new System.Drawing.Size(486, 140);
      this.panel2.TabIndex = 4;
      // 
      // infoPicture2
      // 
      this.infoPicture2.Image = global::ECGProInterface.Properties.Resources.amedtec_abpm_connection_1;
      this.infoPicture2.Location = new System.Drawing.Point(247, 0);
      this.infoPicture2.Name = "infoPicture2";
      this.infoPicture2.Size = new System.Drawing.Size(239, 140);
      this.infoPicture2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
      this.infoPicture2.TabIndex = 1;
      this.infoPicture2.TabStop = false;
      // 
      // infoMessage2
      // 
      this.infoMessage2.AutoSize = true;
      this.infoMessage2.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
      this.infoMessage2.Location = new System.Drawing.Point(22, 18);
      this.infoMessage2.MaximumSize = new System.Drawing.Size(200, 0);
      this.infoMessage2.Name = "infoMessage2";
      this.infoMessage2.Size = new System.Drawing.Size(200, 65);
      this.infoMessage2.TabIndex = 0;
      this.infoMessage2.Text = global::ECGProInterface.Properties.Resources.InfoMessage2;
      // 
      // statusPictureBox
      // 
      this.statusPictureBox.Image = global::ECGProInterface.Properties.Resources.LoadingEclipse128px;
      this.statusPictureBox.Location = new System.Drawing.Point(41, 570);
      this.statusPictureBox.Name = "statusPictureBox";
      this.statusPictureBox.Size = new System.Drawing.Size(80, 80);
      this.statusPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
      this.statusPictureBox.TabIndex = 5;
      this.statusPictureBox.TabStop = false;
      // 
      // statusText
      // 
      this.statusText.AutoSize = true;
      this.statusText.Location = new System.Drawing.Point(127, 607);
      this.statusText.Name = "statusText";
      this.statusText.Size = new System.Drawing.Size(114, 13);
      this.statusText.TabIndex = 6;
      this.statusText.Text = "Searching for device...";
      // 
      // skipLabel
      // 
      this.skipLabel.AutoSize = true;
      this.skipLabel.BackColor = System.Drawing.SystemColors.Control;
      this.skipLabel.Cursor = System.Windows.Forms.Cursors.Hand;
      this.skipLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
      this.skipLabel.ForeColor = System.Drawing.SystemColors.ControlDark;
      this.skipLabel.Location = new System.Drawing.Point(480, 607);
      this.skipLabel.Name = "skipLabel";
      this.skipLabel.Size = new System.Drawing.Size(44, 16);
      this.skipLabel.TabIndex = 7;
      this.skipLabel.Text = "Skip >";
      this.skipLabel.Click += new System.EventHandler(this.SkipLabel_Click);
      this.skipLabel.MouseEnter += new System.EventHandler(this.SkipLabel_Hover_Enter);
      this.skipLabel.MouseLeave += new System.EventHandler(this.SkipLabel_Hover_Leave);
      // 
      // DeviceConnectionForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(574, 682);
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Controls.Add(this.skipLabel);
      this.Controls.Add(this.statusText);
      this.Controls.Add(this.statusPictureBox);
      this.Controls.Add(this.panel2);
      this.Controls.Add(this.panel1);
      this.Controls.Add(this.warn);
      this.Controls.Add(this.subtitle);
      this.Controls.Add(this.title);
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.Name = "DeviceConnectionForm";
      this.Text = "Connecting to the ABPM";
      this.warn.ResumeLayout(false);
      this.warn.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.warningPicture)).EndInit();
      this.panel1.ResumeLayout(false);
      this.panel1.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.infoPicture1)).EndInit();
      this.panel2.ResumeLayout(false);
      this.panel2.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.infoPicture2)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.statusPictureBox)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();

    }
    #endregion
  }
}
