#region Using References

using System.ComponentModel;
using System.IO.Ports;
using System.Collections.Generic;
using System.Drawing.Design;
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime;
using System.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using TORLANOR.ThermaDataLogger.Support;

#endregion

namespace TORLANOR.ThermaDataLogger
{
   /// <summary>
   /// A custom serial port class that supports USBXpress and regular serial port operation
   /// </summary>
   /// <remarks>Create as follows:
   /// <example><![CDATA[CustomPort port;
   ///port = new CustomPort("COM1");
   ///port.Open();]]></example>
   /// for the regular serial port.
   /// Or:
   /// <example><![CDATA[port = new CustomPort("Cradle 0001");
   ///port.Open();]]></example>
   /// for a USB connection through USBXpress, where the port name ends with the serial number of the device.
   /// </remarks>
   [DebuggerDisplay("{PortName} {IsOpen} at {BaudRate},{DataBits},{Parity},{StopBits}")]
   public class CustomPort:Component 
   {
      #region Public Events

      /// <summary>
      /// Event handler for serial port data received event
      /// </summary>
      [MonitoringDescription("SerialDataReceived")]
      public event SerialDataReceivedEventHandler DataReceived;
      /// <summary>
      /// Event handler for serial port error received event
      /// </summary>
      [MonitoringDescription("SerialErrorReceived")]
      public event SerialErrorReceivedEventHandler ErrorReceived;
      /// <summary>
      /// Event handler for serial port pin changed event
      /// </summary>
      [MonitoringDescription("SerialPinChanged")]
      public event SerialPinChangedEventHandler PinChanged;

      #endregion

      /// <summary>
      /// Constructor with no parameters defaults the port name to "COM1"
      /// </summary>
      public CustomPort():this("COM1")
      {
         portMode = PortMode.Unknown;
         USBHandle = (IntPtr)(-1);
         COMport = null;
      }

      /// <summary>
      /// Serial port constructor that takes a container (Usually a form component) as an arg and defaults others. Regardless of what the form component is set to, communication defaults to 19200 type data.
      /// </summary>
      /// <remarks>Create as follows:
      /// <example><![CDATA[System.ComponentModel.IContainer components;
      ///CustomPort port;
      ///port = new CustomPort(components);]]></example>
      /// </remarks>
      /// <param name="ct">a system-supplied container</param>
      public CustomPort(IContainer ct):this("COM1")
      {
         ct.Add(this);
      }

      /// <summary>
      /// Constructor with portname argument only defaults rest
      /// </summary>
      /// <param name="portName">The port name </param>
      public CustomPort(string portName):this(portName,19200)
      {
      }

      /// <summary>
      /// Constructor with portname, and baudrate defaults rest
      /// </summary>
      /// <param name="portName"></param>
      /// <param name="baudRate"></param>
      public CustomPort(string portName, int baudRate):this(portName, baudRate, Parity.None)
      {
      }

      /// <summary>
      /// Constructor with portname, baudrate and parity defaults rest
      /// </summary>
      /// <param name="portName"></param>
      /// <param name="baudRate"></param>
      /// <param name="parity"></param>
      public CustomPort(string portName, int baudRate, Parity parity):this(portName, baudRate , parity, 8)
      {
      }

      /// <summary>
      /// Constructor with portname, baudrate, parity and databits defaults rest
      /// </summary>
      /// <param name="portName"></param>
      /// <param name="baudRate"></param>
      /// <param name="parity"></param>
      /// <param name="dataBits"></param>
      public CustomPort(string portName, int baudRate, Parity parity, int dataBits):this(portName, baudRate, parity, dataBits,StopBits.One)
      {
      }
 
      /// <summary>
      /// Constructor with portname, baudrate, stopbits, parity and databits
      /// </summary>
      /// <param name="portName"></param>
      /// <param name="baudRate"></param>
      /// <param name="parity"></param>
      /// <param name="dataBits"></param>
     /// <param name="stopBits"></param>
      public CustomPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
      {
         // An infinite due time keeps the timer stopped until a USB Open succeeds and calls
         // Change(0, 10). The period is 10 ms, and the timer's state is this port, which
         // TimerMethod casts back.
         checkTimer = new Timer(new TimerCallback(TimerMethod),this,Timeout.Infinite,10);
         // Names starting with "com" or "\\.\com", compared in lower case, get a SerialPort. Every
         // other name is treated as a USBXpress cradle. For example, "COM3" is serial and "Cradle
         // 0001" is USB.
         if (portName.ToLower().StartsWith("com") || portName.ToLower().StartsWith(@"\\.\com"))
         {
            portMode = CustomPort.PortMode.Serial;
            COMport = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
            COMport.DataReceived += new SerialDataReceivedEventHandler(COMport_DataReceived);
            COMport.ErrorReceived += new SerialErrorReceivedEventHandler(COMport_ErrorReceived);
            COMport.PinChanged += new SerialPinChangedEventHandler(COMport_PinChanged);
            // Settings are also copied into the USB fields because Open brings the SerialPort's
            // name and format up to date from these fields.
            USBID = portName;
            USBparity = parity;
            USBbaudRate = baudRate;
            USBdataBits = dataBits;
            USBstopBits = stopBits;
            // A handle of -1 means no USB device is open. IsOpen, Close and DiscardInBuffer all
            // test against it.
            USBHandle = (IntPtr)(-1);
         }
         else
         {
            portMode = CustomPort.PortMode.USB;
            USBID = portName;
            USBparity = parity;
            USBbaudRate = baudRate;
            USBdataBits = dataBits;
            USBstopBits = stopBits;
            USBHandle = (IntPtr)(-1);
         }
         // All five control lines start held inactive, with XON/XOFF off. SetFlowControl always
         // sends them as one set, so each field must stay current.
         USBCTS = USBXpress.IOPinCharacteristics.SI_HELD_INACTIVE;
         USBRTS = USBXpress.IOPinCharacteristics.SI_HELD_INACTIVE;
         USBDTR = USBXpress.IOPinCharacteristics.SI_HELD_INACTIVE;
         USBDSR = USBXpress.IOPinCharacteristics.SI_HELD_INACTIVE;
         USBDCD = USBXpress.IOPinCharacteristics.SI_HELD_INACTIVE;
         USBXonXoff = false;
      }

      /// <summary>
      /// Re-raises the SerialPort event with its original sender, which is the inner SerialPort,
      /// not this object.
      /// </summary>
      private void COMport_PinChanged(object sender, SerialPinChangedEventArgs e)
      {
         if (PinChanged != null)
         {
            PinChanged(sender, e);
         }
      }

      private void COMport_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)  
      {
         if (ErrorReceived != null)
         {
            ErrorReceived(sender, e);
         }
      }

      private void COMport_DataReceived(object sender, SerialDataReceivedEventArgs e)    
      {
         if (DataReceived != null)
         {
            DataReceived(sender, e);
         }      
      }

      /// <summary>
      /// Timer to periodically poll the usbxpress port for data
      /// </summary>
      /// <param name="state"></param>
      public static void TimerMethod(Object state)
      {
         // The state object is the CustomPort passed in when the timer was created.
         CustomPort me = (CustomPort)state;
         // Polls only while someone is subscribed and the port is in USB mode. In serial mode the
         // SerialPort raises DataReceived itself.
         if (me.DataReceived != null && me.portMode == PortMode.USB)
         {
            // USB-mode handlers receive null event args, so they must not read e.
            SerialDataReceivedEventArgs e = null;
            int bytesInQueue=0;
            int queueStatus=0;
            USBXpress.ReturnCodes status = USBXpress.ReturnCodes.SI_SUCCESS;

            // The first ref parameter receives the count of bytes waiting to be read. The lock keeps
            // Close from closing the handle during the query, and a port closed meanwhile is no
            // longer in USB mode, so it is not queried.
            lock (me)
            {
               if (me.portMode == PortMode.USB)
               {
                  status = USBXpress.CheckRXQueue(me.USBHandle, ref bytesInQueue, ref queueStatus);
               }
            }

            if (status == USBXpress.ReturnCodes.SI_SUCCESS)
            {
               // The event fires on every 10 ms tick while any bytes remain, so a handler that
               // reads only part of the queue is called again on the next tick.
               if (bytesInQueue > 0)
               {
                  me.DataReceived(me, e);
               }
            }
         }
      }

      /// <summary>
      /// How many bytes are left in the queue to read
      /// </summary>
      /// <remarks>The property uses a try block to protect against exceptions. Ideally we should check to ensure the port is open before doing the check, but this is a little cruder, but effective.</remarks>
      [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
      public int BytesToRead
      {
         get
         {
            int b=0;
            if (portMode == PortMode.Serial)
            {
               try
               {
                  // This throws when the port is closed, and the catch turns that into a count of
                  // 0.
                  b = COMport.BytesToRead;
               }
               catch (Exception)                 
               {
                  b = 0; // if the port isn't open, just return 0;                  
               }
            }
            else
            {
               // The return status is ignored, so a failed call leaves bytesInQueue at 0.
               int queueStatus = 0;
               int bytesInQueue = 0;
               USBXpress.CheckRXQueue(USBHandle, ref bytesInQueue, ref queueStatus);
               return bytesInQueue;
            }
            return b;
         }
      }

      /// <summary>
      /// How many bytes are left in the queue to write
      /// </summary>
      [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
      public int BytesToWrite
      {
         get
         {
            if (portMode == PortMode.Serial)
            {
               return COMport.BytesToWrite;
            }
            else
            {
               // USB mode always reports nothing pending to write.
               return 0;
            }
         }
      }

      /// <summary>
      /// Get or set break state.
      /// </summary>
      [Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
      public bool BreakState
      {
         get
         {
            if (portMode == PortMode.Serial)
            {
               return COMport.BreakState;
            }
            else
            {
               return false;
            }
         }
         set
         {
            if (portMode == PortMode.Serial)
            {
               // Break is applied only to serial ports; USB mode throws instead.
               COMport.BreakState = value;
            }
            else
            {
               throw new NotSupportedException("The USB code doesn't support break state (yet!)");
            }
         }
      }

     /// <summary>
      /// Gets the carrier detect holding state
      /// </summary>
      [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
      public bool CDHolding
      {
         get
         {
            if (portMode == PortMode.Serial)
            {
               return this.COMport.CDHolding;
            }
            else
            {
               // Modem status is read fresh from the device on every get.
               USBXpress.ModemStatus status = new USBXpress.ModemStatus();
               USBXpress.GetModemStatus(USBHandle, ref status);
               return status.DCDstate;
            }
         }
      }

      /// <summary>
      /// The base stream (only supported for serial ports)
      /// </summary>
      [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
      public Stream BaseStream
      {
         get
         {
            if (portMode == PortMode.Serial)
            {
               return COMport.BaseStream;
            }
            else
            {
               throw new NotSupportedException("The USB port code doesn't support a BaseStream");
            }
         }
      }

      /// <summary>
      /// The baud rate of the connection
      /// </summary>
      [DefaultValue(19200)]
      [Browsable(true), MonitoringDescription("BaudRate")]
      public int BaudRate
      {
         get
         {
            if (portMode == PortMode.Serial)
            {
               return COMport.BaudRate;
            }
            else
            {
               return USBbaudRate;
            }
         }
         set
         {
            if (portMode == PortMode.Serial)
            {
               COMport.BaudRate = value;
               // Keeps USBbaudRate in step because Open sets the SerialPort's rate from USBbaudRate.
               USBbaudRate = value;
            }
            else
            {
               USBbaudRate = value;
            }
         }
      }

      /// <summary>
      /// Property serviced by either (1) the Serial port code (applicable your using a hardware serial port, or a usb-hardware-serial connector) or (2) by the USBXpress code if you're using a V25
      /// </summary>
      [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
      public bool CtsHolding
      {
         get
         {
            if (portMode == PortMode.Serial)
            {
               return COMport.CtsHolding;
            }
            else
            {
               USBXpress.ModemStatus status = new USBXpress.ModemStatus();
               USBXpress.GetModemStatus(USBHandle, ref status);
               return status.CTSstate;
            }
         }
      }

      /// <summary>
      /// Gets or sets the databits for the connection
      /// </summary>
      [DefaultValue(8)]
      [Browsable(true), MonitoringDescription("DataBits")]
      public int DataBits
      {
         set
         {
            if (portMode == PortMode.Serial)
            {
               COMport.DataBits = value;
               USBdataBits = value;
            }
            else
            {
               USBdataBits = value;
            }
         }
         get
         {
            if (portMode == PortMode.Serial)
            {
               return COMport.DataBits;
            }
            else
            {
               return USBdataBits;
            }
         }
      }

      public bool USBDiscardNull;

      /// <summary>
      /// Gets or sets the value that indicates whether null bytes are ignored when transmitted between the port and the receive buffer. (ignored for USB code)
      /// </summary>
      [DefaultValue(false)]
      [Browsable(true), MonitoringDescription("DiscardNull")]
      public bool DiscardNull
      {
         set
         {
            if ((portMode == PortMode.Serial))
            {
               COMport.DiscardNull = value;               
            }
            else
            {
               USBDiscardNull = value;
            }
         }
         get
         {
            if ((portMode == PortMode.Serial))
            {
               return COMport.DiscardNull;
            }
            else
            {
               return USBDiscardNull;
            }
         }
      }

      /// <summary>
      /// Indicates the state of the DSR serial port control line
      /// </summary>
      [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
      public bool DsrHolding
      {
         get
         {
            if (portMode == PortMode.Serial)
            {
               return COMport.DsrHolding;
            }
            else
            {
               USBXpress.ModemStatus status = new USBXpress.ModemStatus();
               USBXpress.GetModemStatus(USBHandle, ref status);
               return status.DSRstate;
            }
         }
      }

      /// <summary>
      /// Gets or sets the value indicating whether DTR is enabled for the port.
      /// </summary>
      [DefaultValue(false)]
      [Browsable(true), MonitoringDescription("DtrEnable")]
      public bool DtrEnable
      {
         set
         {
            if (portMode == PortMode.Serial)
            {
               COMport.DtrEnable = value;
            }
            else
            {
               if (value)
               {
                  this.USBDTR = USBXpress.IOPinCharacteristics.SI_HELD_ACTIVE;
               }
               else
               {
                  this.USBDTR = USBXpress.IOPinCharacteristics.SI_HELD_INACTIVE;
               }
               // SetFlowControl takes every pin setting plus XON/XOFF, so the unchanged lines are
               // re-sent with the new DTR value.
               USBXpress.SetFlowControl(USBHandle, USBCTS, USBRTS, USBDTR, USBDSR, USBDCD, USBXonXoff);
            }
         }
         get
         {
            if (portMode == PortMode.Serial)
            {
               return COMport.DtrEnable;
            }
            else
            {
               USBXpress.ModemStatus status = new USBXpress.ModemStatus();
               USBXpress.GetModemStatus(USBHandle, ref status);
               return status.DTRstate;
            }
         }
      }

      /// <summary>
      /// Gets or sets the byte encoding for pre- and post-transmission conversion of text. (Serial port code only)
      /// </summary>
      [MonitoringDescription("Encoding")]
      [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
      public Encoding Encoding
      {
         get
         {
            if (portMode == PortMode.Serial)
            {
               return COMport.Encoding;
            }
            else
            {
               // USB mode always reports ASCII, and the setter ignores the value in that mode.
               return new ASCIIEncoding();
            }
         }
         set
         {
            if (portMode == PortMode.Serial)
            {
               COMport.Encoding = value;
            }
         }
      }

      /// <summary>
      /// Gets or sets the handshaking protocol for serial port transmission of data (Serial port code only)
      /// </summary>
      [Browsable(true), MonitoringDescription("Handshake")]
      public Handshake Handshake
      {
         get
         {
            if (portMode == PortMode.Serial)
            {
               return COMport.Handshake;
            }
            else
            {
               // USB mode always reports no handshake, and the setter ignores the value in that
               // mode.
               return Handshake.None;
            }
         }
         set
         {
            if (portMode == PortMode.Serial)
            {               
               COMport.Handshake = value;
            }
         }
      }

      /// <summary>
      /// Gets a value indicating the open or closed status of the  object.
      /// </summary>
      [Browsable(false)]
      public bool IsOpen
      {
         get
         {
            if (portMode == PortMode.Serial)
            {
               return COMport.IsOpen;
            }
            else
            {
               // In USB mode the port counts as open whenever the handle is not -1.
               return USBHandle != (IntPtr)(-1);
            }
         }
      }

      /// <summary>
      /// Gets or sets the value used to interpret the end of a line.
      /// </summary>
      [Browsable(false)]
      [DefaultValue("\r\n")]
      [MonitoringDescription("NewLine")]
      public string NewLine
      {
         set
         {
            if  (portMode == PortMode.Serial) 
            {
               COMport.NewLine = value;
            }
            else
            {
               USBNewLine = value;
            }
         }
         get
         {
            if (portMode == PortMode.Serial)
            {
               return COMport.NewLine;
            }
            else
            {
               return USBNewLine;
            }
         }
      }

      /// <summary>
      /// Gets or sets the parity-checking protocol
      /// </summary>
      [Browsable(true), MonitoringDescription("Parity")]
      public Parity Parity
      {
         get
         {
            if (portMode == PortMode.Serial)
            {
               return COMport.Parity;
            } 
            else
            {
               return USBparity;
            }
         }
         set
         {
            if (portMode == PortMode.Serial)
            {
               COMport.Parity = value;
               USBparity = value;
            }
            else
            {
               USBparity = value;
            }
         }
      }

      /// <summary>
      /// Gets or sets the byte that replaces invalid bytes in a data stream when a parity error occurs. (Serial port code only)
      /// </summary>
      [DefaultValue(63)]
      [Browsable(true), MonitoringDescription("ParityReplace")]
      public byte ParityReplace
      {
         get
         {
            if (portMode == PortMode.Serial)
            {
               return COMport.ParityReplace;
            }
            else
            {
               // USB mode always reports '?' (63), matching the declared default.
               return (byte)'?';
            }
         }
         set
         {
            if (portMode == PortMode.Serial)
            {
               COMport.ParityReplace = value;
            }
         }        
      }

      /// <summary>
      /// Gets or sets the communications port, including USB cradle names.
      /// </summary>
      [DefaultValue("COM1")]
      [Browsable(true), MonitoringDescription("PortName")]
      public string PortName
      {
         get
         {
            if (portMode == PortMode.Serial)
            {
               return COMport.PortName;
            }
            else
            {
               return USBID;
            }
         }
         set
         {
            if (portMode == PortMode.Serial)
            {
               COMport.PortName = value;
               // Keeps USBID in step because Open chooses the mode and names the SerialPort from
               // USBID.
               USBID = value;
            }
            else
            {
               USBID = value;
            }
         }
      }

      /// <summary>
      /// Gets or sets the size of the suppied serial port's input buffer (serial port code only)
      /// </summary>
      [DefaultValue(4096)]
      [Browsable(true), MonitoringDescription("ReadBufferSize")]
      public int ReadBufferSize
      {
         get
         {
            if (portMode == PortMode.Serial)
            {
               return COMport.ReadBufferSize;
            }
            else
            {
               // In the designer this returns the default so that the property grid does not
               // throw.
               if (DesignMode)
               {
                  return 4096;
               }
               throw new NotSupportedException("USBXpress doesn't let you vary the buffer size");
            }
         }
         set
         {
            if (portMode == PortMode.Serial)
            {
               COMport.ReadBufferSize = value;
            }
            else
            {
               // The designer may set the value without error; at run time in USB mode it throws.
               if (!DesignMode)
               {
                  throw new NotSupportedException("USBXpress doesn't let you vary the buffer size");
               }
            }
         }
      }

      /// <summary>
      /// Gets or sets the number of milliseconds before a time-out occurs when a read operation does not finish.
      /// </summary>
      [DefaultValue(-1)]
      [Browsable(true), MonitoringDescription("ReadTimeout")]
      public int ReadTimeout
      {
         get
         {
            if (portMode == PortMode.Serial)
            {
               return COMport.ReadTimeout;
            }
            else
            {
               UInt32 tRead = 0, tWrite = 0;
               // GetTimeouts takes no handle, so USB timeouts apply library-wide rather than to
               // this port.
               USBXpress.GetTimeouts(ref tRead, ref tWrite);
               return (int)tRead;
            }
         }
         set
         {
            if (portMode == PortMode.Serial)
            {
               COMport.ReadTimeout = value;
            }
            else
            {
               UInt32 tRead = 0, tWrite = 0;
               // Reads both timeouts first so that SetTimeouts, which needs both, keeps the write
               // timeout unchanged. A value of -1 cast to UInt32 becomes 0xFFFFFFFF.
               USBXpress.GetTimeouts(ref tRead, ref tWrite);
               tRead = (UInt32)value;
               USBXpress.SetTimeouts(tRead, tWrite);
            }
         }
      }

      /// <summary>
      /// Gets or sets the number of bytes in the internal buffer before a DataReceived event occurs.
      /// </summary>
      [DefaultValue(1)]
      [Browsable(true), MonitoringDescription("ReceivedBytesThreshold")]
      public int ReceivedBytesThreshold
      {
         get
         {
            if (portMode == PortMode.Serial)
            {
               return COMport.ReceivedBytesThreshold;
            }
            else
            {
               // USB mode only stores the threshold; TimerMethod raises the event whenever at
               // least one byte is waiting.
               return USBReceivedBytesThreshold;
            }
         }
         set
         {
            if (portMode == PortMode.Serial)
            {
               COMport.ReceivedBytesThreshold = value;
            }
            else
            {
               USBReceivedBytesThreshold = value;
            }
         }
      }

      /// <summary>
      /// Gets or sets the value indicating whether the Request to Send (RTS) signal is enabled during serial communication.
      /// </summary>
      [DefaultValue(false)]
      [Browsable(true), MonitoringDescription("RtsEnable")]
      public bool RtsEnable
      {
         get
         {
            if (portMode == PortMode.Serial)
            {
               return COMport.RtsEnable;
            }
            else
            {
               USBXpress.ModemStatus status = new USBXpress.ModemStatus();
               USBXpress.GetModemStatus(USBHandle, ref status);
               return status.RTSstate;
            }
         }
         set
         {
            if (portMode == PortMode.Serial)
            {
               COMport.RtsEnable = value;
            }
            else
            {
               if (value)
               {
                  this.USBRTS = USBXpress.IOPinCharacteristics.SI_HELD_ACTIVE;
               }
               else
               {
                  this.USBRTS = USBXpress.IOPinCharacteristics.SI_HELD_INACTIVE;
               }
               // As with DTR, the whole pin set is re-sent along with the new RTS value.
               USBXpress.SetFlowControl(USBHandle, USBCTS, USBRTS, USBDTR, USBDSR, USBDCD, USBXonXoff);
            }
         }
      }

      /// <summary>
      /// Gets or sets the standard number of stopbits per byte.
      /// </summary>
      [MonitoringDescription("StopBits")]
      [Browsable(true)]
      public StopBits StopBits
      {
         get
         {
            if (portMode == PortMode.Serial)
            {
               return COMport.StopBits;
            }
            else
            {
               return USBstopBits;
            }
         }
         set
         {
            if (portMode == PortMode.Serial)
            {
               COMport.StopBits = value;
               USBstopBits = value;
            }
            else
            {
               USBstopBits = value;
            }
         }
      }

      /// <summary>
      /// Gets or sets the size of the suppied serial port's output buffer (serial port code only)
      /// </summary>
      [DefaultValue(2048)]
      [Browsable(true), MonitoringDescription("WriteBufferSize")]
      public int WriteBufferSize
      {
         get
         {
            if (portMode == PortMode.Serial)
            {
               return COMport.WriteBufferSize;
            }
            else
            {
               if (!DesignMode)
               {
                  throw new NotSupportedException("The USBXpress subsystem doesn't support this");
               }
               return 2048;
            }
         }
         set
         {
            if (portMode == PortMode.Serial)
            {
                COMport.WriteBufferSize = value;
            }
            else
            {
               if (!DesignMode)
               {
                  throw new NotSupportedException("The USBXpress subsystem doesn't support this");
               }
            }
         }
      }

      /// <summary>
      /// Gets or sets the number of milliseconds before a time-out occurs when a write operation does not finish.
      /// </summary>
      [DefaultValue(-1)]
      [Browsable(true), MonitoringDescription("WriteTimeout")]
      public int WriteTimeout
      {
         get
         {
            if (portMode == PortMode.Serial)
            {
               return COMport.WriteTimeout;
            }
            else
            {
               UInt32 tRead = 0, tWrite = 0;
               USBXpress.GetTimeouts(ref tRead, ref tWrite);
               // Without the clamp, 0xFFFFFFFF cast to int would give -1. With it, the result is
               // int.MaxValue.
               if (tWrite > int.MaxValue) tWrite = int.MaxValue; // hack to avoid exceptions....
               return (int)tWrite;
            }      
         }
         set
         {
            if (portMode == PortMode.Serial)
            {
               COMport.WriteTimeout = value;
            }
            else
            {
               UInt32 tRead = 0, tWrite = 0;
               USBXpress.GetTimeouts(ref tRead, ref tWrite);
               // The read timeout is preserved, in the same way as in the ReadTimeout setter.
               tWrite = (UInt32)value;
               USBXpress.SetTimeouts(tRead, tWrite);
            }
         }        
      }

      /// <summary>
      /// Closes the connection to the port
      /// </summary>
      public void Close()
      {
         if (portMode == PortMode.Serial)
         {
            if (COMport.IsOpen)
            {
               try
               {
                  // A port that is already disposed is treated as closed.
                  COMport.Close();
               }
               catch (ObjectDisposedException)
               {
               }
            }
            // Detaching the handlers stops a closed SerialPort from forwarding events into this
            // object. Open attaches the handlers again.
            COMport.DataReceived -= new SerialDataReceivedEventHandler(COMport_DataReceived);
            COMport.ErrorReceived -= new SerialErrorReceivedEventHandler(COMport_ErrorReceived);            
            COMport.PinChanged -= new SerialPinChangedEventHandler(COMport_PinChanged);
         }
         else
         {  // Thread safe this, since we were getting corrupted calls to the USB device when we closed it without locking
            lock (this)
            {
               // The -1 sentinel marks the handle as closed, so a repeated Close skips the native
               // call.
               IntPtr h = (IntPtr)(-1);
               if (USBHandle != h)
               {
                  try
                  {
                     // The handle is passed by ref, so the library may modify it. It is set to -1
                     // afterwards either way.
                     USBXpress.Close(ref USBHandle);
                  }
                  catch (SEHException)
                  {
                     // ignore exception that may be raised because we already closed the handle
                  }
                  USBHandle = h;
               }
               // Polling stops. A tick that is already running waits for this lock and then finds
               // the mode cleared, so it does not read from the closed handle.
               checkTimer.Change(Timeout.Infinite, 10);
               // After Close the mode is Unknown. Open derives the mode again from USBID.
               portMode = PortMode.Unknown;
            }
         }
      }

      /// <summary>
      /// Discards the USB or Serial Port  contents of the receive buffer
      /// </summary>
      public void DiscardInBuffer()
      {
         if (portMode == PortMode.Serial)
         {
            try
            {
               COMport.DiscardInBuffer();
            }
            catch (InvalidOperationException)
            {
            }
         }
         else
         {
            // In USB mode, discarding on a closed port throws, unlike the serial path, which
            // swallows the error.
            if (USBHandle == (IntPtr)(-1))
            {
               throw new InvalidOperationException();
            }
            else
            {
               // The flags are the reverse of DiscardOutBuffer's, so this flushes only the receive
               // side.
               USBXpress.FlushBuffers(USBHandle, false, true);
            }
         }
      }

      /// <summary>
      /// Discards the USB or Serial Port contents of the transmit buffer
      /// </summary>
      public void DiscardOutBuffer()
      {
         if (portMode == PortMode.Serial)
         {
            try
            {
               COMport.DiscardOutBuffer();
            }
            catch (InvalidOperationException)
            {
            }
         }
         else
         {
            // This flushes only the transmit side and does no open check.
            USBXpress.FlushBuffers(USBHandle, true, false);
         }
      }

      /// <summary>
      /// Dispose method for the port
      /// </summary>
      /// <param name="disposing"></param>
      protected override void Dispose(bool disposing)
      {
         try
         {
            // Stops polling. Any exception is swallowed so that Dispose can always continue.
            checkTimer.Change(Timeout.Infinite, 10);
         }
         catch (Exception)
         {
         }
         // The SerialPort is disposed here; an open USB handle is released through Close.
         if (portMode == PortMode.Serial)
         {
            COMport.Dispose();
            COMport = null;
            portMode = PortMode.Unknown;
         }
         else if (IsOpen)
         {
            Close();
         }
         // The timer is released on Dispose; from the finalizer it is left to its own.
         if (disposing) checkTimer.Dispose();
         base.Dispose(disposing);
      }

      /// <summary>
      /// Useful enum that tells us what mode our port is operating in
      /// </summary>
      internal enum PortMode
      {
         /// <summary>
         /// Port mode unknown, probably not open
         /// </summary>
         Unknown = 0,
         /// <summary>
         /// Actual serial port
         /// </summary>
         Serial = 1,
         /// <summary>
         /// USBXpress serial bridge port
         /// </summary>
         USB = 2
      };

      internal PortMode portMode;

      /// <summary>
      /// The underlying serial port
      /// </summary>
      /// <remarks>Only when open in Serial mode</remarks>
      public SerialPort COMport;
      /// <summary>
      /// USB handle for usbxpress connection
      /// </summary>
      /// <remarks>Only in USB mode</remarks>
      public IntPtr USBHandle;
      /// <summary>
      /// The ID string for either USB or COM port
      /// </summary>
      public string USBID;

      public int USBReceivedBytesThreshold;
      public Parity USBparity;
      public int USBbaudRate;
      public int USBdataBits;
      
      public StopBits USBstopBits;
      public string USBNewLine = "\r\n";

      // here we go for XONXOFF and Modem Control Line values
      // Effectively hardware flow control (Default, RTS, DTR)
      // Also includes, Data Carrier Detect, Clear to Send, Data set ready
      USBXpress.IOPinCharacteristics USBCTS;
      USBXpress.IOPinCharacteristics USBRTS;
      USBXpress.IOPinCharacteristics USBDTR;
      USBXpress.IOPinCharacteristics USBDSR;
      USBXpress.IOPinCharacteristics USBDCD;

      bool USBXonXoff;

      private Timer checkTimer;

      /// <summary>
      /// Gets a string array of the available communications port names
      /// </summary>
      public string[] PortNames
      {
         get
         {
            return GetPortNames();
         }
      }

      /// <summary>
      /// Gets a string array of the available communications port names, including USB cradles
      /// </summary>
      public static string[] GetPortNames()
      {
         // Serial port names come first, followed by the cradles found.
         List<string> names = new List<string>();
         names.AddRange(SerialPort.GetPortNames());
         int n = 0;
         USBXpress.GetNumberOfDevices(ref n);
         for (int i = 0; i < n; i++)
         {
            StringBuilder SB = new StringBuilder(256);
            // Setting Length to 256 sizes the buffer that the native call fills. It is reset
            // before each call because each call shortens it.
            SB.Length = 256;
            int prodID=0;
            int vendorID=0;
            USBXpress.ReturnCodes status = USBXpress.GetProductString(i, ref SB, USBXpress.WhatToReturn.SI_RETURN_PID);
            if (status == USBXpress.ReturnCodes.SI_SUCCESS)
            {
               // PID and VID come back as hex text. A string that does not parse throws
               // FormatException out of this method.
               prodID = int.Parse(SB.ToString(), NumberStyles.HexNumber);
               SB.Length = 256;
               status = USBXpress.GetProductString(i, ref SB, USBXpress.WhatToReturn.SI_RETURN_VID);
               if (status == USBXpress.ReturnCodes.SI_SUCCESS)
               {
                  vendorID = int.Parse(SB.ToString(), NumberStyles.HexNumber);
                  SB.Length = 256;
                  status = USBXpress.GetProductString(i, ref SB, USBXpress.WhatToReturn.SI_RETURN_SERIAL_NUMBER);
                  // Only devices with this exact vendor and product pair are listed, as "Cradle "
                  // followed by the device serial number. Open matches on that serial-number
                  // suffix.
                  if ((status == USBXpress.ReturnCodes.SI_SUCCESS) && (vendorID == 0x10C4) && (prodID == 0x8213))
                  {
                     StringBuilder sb2 = new StringBuilder();
                     sb2.Append("Cradle ");
                     sb2.Append(SB.ToString());
                     names.Add(sb2.ToString());
                  }
               }
            }            
         }
         return names.ToArray();
      }


      /// <summary>
      /// Opens a port as defined in the creation parameters of the port.
      /// </summary>
      public void Open()
      {
         // here's where we check to see if we are openning a serial port or the port for a usbxpress cradle
         if (USBID.ToLower().StartsWith("com") || USBID.ToLower().StartsWith(@"\\.\com")) portMode = PortMode.Serial;
         else if (USBID.ToLower().StartsWith("cradle")) portMode = PortMode.USB;
         else if (USBID.ToLower().StartsWith("therma")) portMode = PortMode.USB;
         else portMode = PortMode.Unknown;

         // The mode is re-derived from USBID on every Open. Names starting with "com" or "\\.\com"
         // mean serial, as in the constructor, and names starting with "cradle" or "therma" mean
         // USB. Any other unmatched name is Unknown, falls into the USB search, and ends in "port
         // not found".
         if (portMode == PortMode.Serial)
         {
            // The SerialPort made before is kept, so the settings made on it before Open stay. The
            // stored fields bring its name and format up to date, since a port used as a cradle
            // keeps them only there. A new one is built when there is none or it is still open.
            if (COMport == null || COMport.IsOpen)
            {
               COMport = new SerialPort(USBID, USBbaudRate, USBparity, USBdataBits, USBstopBits);
            }
            else
            {
               // Only a changed name is set, since the PortName setter refuses the "\\.\" form,
               // which the SerialPort constructor takes under Mono.
               if (COMport.PortName != USBID) COMport.PortName = USBID;
               COMport.BaudRate = USBbaudRate;
               COMport.Parity = USBparity;
               COMport.DataBits = USBdataBits;
               COMport.StopBits = USBstopBits;
            }
            // The forwarding handlers are detached first, so that each is attached once.
            COMport.DataReceived -= new SerialDataReceivedEventHandler(COMport_DataReceived);
            COMport.ErrorReceived -= new SerialErrorReceivedEventHandler(COMport_ErrorReceived);
            COMport.PinChanged -= new SerialPinChangedEventHandler(COMport_PinChanged);
            COMport.DataReceived += new SerialDataReceivedEventHandler(COMport_DataReceived);
            COMport.ErrorReceived += new SerialErrorReceivedEventHandler(COMport_ErrorReceived);            
            COMport.PinChanged += new SerialPinChangedEventHandler(COMport_PinChanged);
            try
            {
               // Every failure to open is reported as IOException "Port busy", whatever the cause.
               COMport.Open();
            }
            catch (UnauthorizedAccessException)
            {
               throw new IOException("Port busy");
            }
            catch (Exception)
            {
               throw new IOException("Port busy");
            }
         }
         else
         {
            StringBuilder usbserial=new StringBuilder(256);
            int numDevices=0;
            bool deviceFound=false;
            int deviceNum=-1;
            USBXpress.GetNumberOfDevices(ref numDevices);
            for (int i = 0; i < numDevices; i++)
            {
               // The length is reset because each GetProductString call shortens the buffer.
               usbserial.Length = 256;
               USBXpress.ReturnCodes status = USBXpress.GetProductString(i, ref usbserial, USBXpress.WhatToReturn.SI_RETURN_SERIAL_NUMBER);
               if (status == USBXpress.ReturnCodes.SI_SUCCESS)
               {
                  // The match is on a case-insensitive suffix. For example, "Cradle 0001" matches
                  // a device whose serial number is "0001". The first matching device is used.
                  if (USBID.ToLowerInvariant().EndsWith(usbserial.ToString().ToLowerInvariant()))
                  {
                     deviceFound = true;
                     deviceNum = i;
                     break;
                  }
               }
            }
            if (deviceFound)
            {
               bool status = false;

               // Each step runs only if the previous one returned 0. Open, baud rate, or line
               // control failing all give "Port busy".
               if (USBXpress.Open(deviceNum, ref this.USBHandle) == USBXpress.ReturnCodes.SI_SUCCESS)
               {
                  if (USBXpress.SetBaudRate(this.USBHandle, this.USBbaudRate) == USBXpress.ReturnCodes.SI_SUCCESS)
                  {
                     if (USBXpress.SetLineControl(this.USBHandle, this.USBstopBits, this.USBparity, (byte)this.USBdataBits) == USBXpress.ReturnCodes.SI_SUCCESS)
                     {
                        status = true;
                     }
                  }
                  // A device that opened but refused the settings is closed again.
                  if (!status) Close();
               }
               if (!status)
               {
                  throw new IOException("Port busy");
               }
               else
               {
                  // Polling starts only after the device is open and configured.
                  checkTimer.Change(0, 10);
               }
            }
            else
            {
               // A missing device raises ArgumentException, so callers can tell it apart from a
               // busy device.
               throw new ArgumentException("port not found: " + USBID);
            }

         }
      }
      /// <summary>
      /// Synchronously reads the specified number of bytes from the input buffer
      /// </summary>
      /// <param name="buffer">The buffer filled in by the read</param>
      /// <param name="offset">The offset in the buffer to start placing chars</param>
      /// <param name="count">The number of chars to fetch</param>
      public int Read(byte[] buffer, int offset, int count)
      {
         if (portMode == PortMode.Serial)
         {
            int iRead = COMport.Read(buffer, offset, count);
            // The trace covers count bytes from offset, not only the iRead bytes actually read.
            Trace.WriteLine(BitConverter.ToString(buffer, offset, count));
            return iRead;
         }
         else
         {
            byte[] tmpBuffer = new byte[count];
            int pBytesRead = 0;
            // The native read supplies its own array through the out parameter. Only the
            // pBytesRead bytes are copied into the caller's buffer at offset.
            USBXpress.Read(USBHandle, out tmpBuffer, count, ref pBytesRead);
            // copy values from tmpBuffer
            Array.Copy(tmpBuffer, 0, buffer, offset, pBytesRead);
            tmpBuffer = null;
            return pBytesRead;
         }
      }

      /// <summary>
      /// Reads a number of characters from the internal buffer from the underlying stream and writes the data into the supplied buffer
      /// </summary>
      /// <param name="buffer">The buffer filled in by the read</param>
      /// <param name="offset">The offset in the buffer to start placing chars</param>
      /// <param name="count">The number of chars to fetch</param>
      public int Read(char[] buffer, int offset, int count)
      {
         if (portMode == PortMode.Serial)
         {
            return COMport.Read(buffer, offset, count );
         }
         else
         {
            byte[] tmpBuffer = new byte[count];
            int pBytesRead=0;
            USBXpress.Read(USBHandle, out tmpBuffer, count, ref pBytesRead);
            for (int i = 0; i < pBytesRead; i++)
            {
               // Each byte becomes a char directly by widening, with no text decoding.
               buffer[offset + i] = (char)tmpBuffer[i];
            }
            tmpBuffer = null;
            return pBytesRead;
         }
      }


      /// <summary>
      /// Synchronously reads one byte from the port.
      /// </summary>
      public int ReadByte()
      {
         if (portMode == PortMode.Serial)
         {
            // Opens the serial port on demand before reading a single byte.
            if (!COMport.IsOpen) COMport.Open();
            return COMport.ReadByte();
         }

         byte[] b = new byte[1];
         int pBytesRead=0;
         USBXpress.Read(USBHandle, out b, 1, ref pBytesRead);
         if (b.Length > 0)
            return b[0];
         else
            throw new InvalidOperationException("No Data to return");
      }

      /// <summary>
      /// Synchronously reads one character from the port.
      /// </summary>
      public int ReadChar()
      {
         if (portMode == PortMode.Serial)
         {
            return COMport.ReadChar();
         }

         byte[] b = new byte[1];
         int pBytesRead=0;
         USBXpress.Read(USBHandle, out b, 1, ref pBytesRead);
         if (pBytesRead > 0)
            return b[0];
         else
            throw new InvalidOperationException("No Data to return");
      }

      /// <summary>
      /// Reads all characters in the port in their current state
      /// </summary>
      /// <returns>A string containing characters read from the port</returns>
      public string ReadExisting()
      {
         if (portMode == PortMode.Serial)
         {
            return COMport.ReadExisting();
         }
         else
         {
            int bytesInQueue = 0, queueStatus = 0;
            USBXpress.CheckRXQueue(USBHandle, ref bytesInQueue, ref queueStatus);
            if (bytesInQueue == 0)
            {
               // Returns an empty string without calling Read when nothing is queued.
               return "";
            }
            byte[] buffer = new byte[bytesInQueue];
            int bytesRead = 0;
            USBXpress.Read(USBHandle, out buffer, bytesInQueue, ref bytesRead);
            // Only the bytesRead bytes are decoded, as ASCII.
            return System.Text.Encoding.ASCII.GetString(buffer, 0, bytesRead);
         }
      }

      /// <summary>
      /// Synchronously read to the first NewLine character in the input buffer
      /// </summary>
      /// <returns>the string containing everything up to the first newline</returns>
      public string ReadLine()
      {
         if (portMode == PortMode.Serial)
         {
            return COMport.ReadLine();
         }
         else
         {
            return ReadTo(NewLine);
         }
      }

      public string ReadTo(string value)
      {
         if (portMode == PortMode.Serial)
         {
            return COMport.ReadTo(value);
         }
         else
         {
            // Reads one byte at a time, decoded as ASCII as in ReadExisting, so nothing after
            // value is taken from the cradle. ReadByte throws when nothing more is waiting.
            string text = "";
            while (!text.EndsWith(value, StringComparison.Ordinal))
            {
               text += System.Text.Encoding.ASCII.GetString(new byte[] { (byte)ReadByte() });
            }
            return text.Substring(0, text.Length - value.Length);
         }
      }

      public void Write(string text)
      {
         if (portMode == PortMode.Serial)
         {
            COMport.Write(text);
            Trace.WriteLine("W_" + text);
         }
         else
         {
            int pBytesWritten=0;
            // Text is sent as ASCII bytes.
            USBXpress.Write(USBHandle, System.Text.Encoding.ASCII.GetBytes(text),  ref pBytesWritten);
         }
      }

      public void Write(byte[] buffer, int offset, int count)
      {
         if (portMode == PortMode.Serial)
         {
            COMport.Write(buffer, offset, count);
            Trace.WriteLine(BitConverter.ToString(buffer));
         }
         else
         {
            byte[] smallBuffer = new byte[count];
            // The native write sends a whole array, so the requested slice is copied into an array
            // of exactly count bytes.
            Array.Copy(buffer, offset, smallBuffer, 0, count);
            int pBytesWritten=0;
            USBXpress.Write(USBHandle, smallBuffer, ref pBytesWritten);
         }
      }

      public void Write(char[] buffer, int offset, int count)
      {
         if (portMode == PortMode.Serial)
         {
            COMport.Write(buffer, offset, count);
            StringBuilder SB = new StringBuilder();
            // The trace lists the whole buffer, not just the written slice.
            foreach (char c in buffer)
            {
               SB.Append(((byte)c).ToString("X2"));
            }
            Trace.WriteLine("WC" + SB.ToString());
         }
         else
         {
            byte[] smallBuffer = new byte[count];
            for (int i = 0; i < count; i++)
            {
               // Each char is cut down to its low byte.
               smallBuffer[i] = (byte)buffer[offset + i];
            }
            int pBytesWritten=0;
            USBXpress.Write(USBHandle, smallBuffer, ref pBytesWritten);
         }
      }

      public void WriteLine(string text)
      {
         if (portMode == PortMode.Serial)
         {
            COMport.WriteLine(text);
            Trace.WriteLine("WL" + text);
         }
         else
         {
            // The text and NewLine go out as ASCII, as Write(string) sends them.
            Write(text + NewLine);
         }
      }

   }
}
