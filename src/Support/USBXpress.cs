using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;

namespace TORLANOR.ThermaDataLogger.Support
{
    internal class USBXpress
    {
        /// <summary>
        /// P/Invoke entry points into SiUSBXp.dll; a missing export throws
        /// EntryPointNotFoundException on first call.
        /// </summary>
        private static class NativeMethods
        {
            #region Library Methods
            [DllImport("SiUSBXp.dll", CharSet = CharSet.Ansi, SetLastError = true)]
            //Gets the number of devices attached
            public static extern int SI_GetNumDevices(ref Int32 NumDevices);
            [DllImport("SiUSBXp.dll", CharSet = CharSet.Ansi, SetLastError = true)]
            //returns the given info for a specific device. Flags passed defines type of return
            public static extern int SI_GetProductString(Int32 DeviceNumber, StringBuilder DeviceString, Int32 flags);
            [DllImport("SiUSBXp.dll", CharSet = CharSet.Ansi, SetLastError = true)]
            //Opens the device in question
            public static extern int SI_Open(Int32 dwDevice, ref IntPtr cyHandle);
            /// <summary>
            /// SI_Close is bound twice under one entry point: 3.x takes the handle by value, 2.x by
            /// reference.
            /// </summary>
            [DllImport("SiUSBXp.dll", CharSet = CharSet.Ansi, SetLastError = true, EntryPoint = "SI_Close")]
            //Closes the device (3.x.x)
            public static extern int SI_Close_3(IntPtr cyHandle);
            [DllImport("SiUSBXp.dll", CharSet = CharSet.Ansi, SetLastError = true, EntryPoint = "SI_Close")]
            //Closes the device (2.x.x)
            public static extern int SI_Close_2(ref IntPtr cyHandle);
            [DllImport("SiUSBXp.dll", CharSet = CharSet.Ansi, SetLastError = true)]
            //Gets the DLL version
            public static extern int SI_GetDLLVersion(ref Int32 HighVersion, ref Int32 LowVersion);
            [DllImport("SiUSBXp.dll", CharSet = CharSet.Ansi, SetLastError = true)]
            //Gets the device driver version
            public static extern int SI_GetDriverVersion(ref Int32 HighVersion, ref Int32 LowVersion);
            /// <summary>
            /// SI_Read and SI_Write are bound twice as well; the 3.x form adds an overlapped
            /// pointer that callers here pass as IntPtr.Zero.
            /// </summary>
            [DllImport("SiUSBXp.dll", CharSet = CharSet.Ansi, SetLastError = true, EntryPoint = "SI_Read")]
            //reading from the device (2.x.x)
            public static extern int SI_Read_2(IntPtr cyHandle, byte[] lpBuffer, Int32 dwBytesToRead, ref int lpdwBytesReturned);
            [DllImport("SiUSBXp.dll", CharSet = CharSet.Ansi, SetLastError = true, EntryPoint = "SI_Read")]
            //reading from the device (SiXv3)
            public static extern int SI_Read_3(IntPtr cyHandle, byte[] lpBuffer, Int32 dwBytesToRead, ref int lpdwBytesReturned, IntPtr overlapped);
            [DllImport("SiUSBXp.dll", CharSet = CharSet.Ansi, SetLastError = true, EntryPoint = "SI_Write")]
            //writing to the device (2.x.x)
            public static extern int SI_Write_2(IntPtr cyHandle, byte[] lpBuffer, Int32 dwBytesToWrite, ref int lpdwBytesWritten);
            [DllImport("SiUSBXp.dll", CharSet = CharSet.Ansi, SetLastError = true, EntryPoint = "SI_Write")]
            //writing to the device (3.x.x)
            public static extern int SI_Write_3(IntPtr cyHandle, byte[] lpBuffer, Int32 dwBytesToWrite, ref int lpdwBytesWritten, IntPtr overlapped);
            [DllImport("SiUSBXp.dll", CharSet = CharSet.Ansi, SetLastError = true)]
            //Talking to the device, must be volatile
            public static extern int SI_DeviceIOControl(IntPtr cyHandle, Int32 dwIoControlCode, byte[] lpInBuffer, Int32 dwBytesToRead, byte[] lpOutBuffer, Int32 dwBytesToWrite, ref Int32 lpdwBytesSucceeded);
            [DllImport("SiUSBXp.dll", CharSet = CharSet.Ansi, SetLastError = true)]
            //empty the transmit or receive buffers
            public static extern int SI_FlushBuffers(IntPtr cyHandle, byte FlushTransmit, byte FlushReceive);
            [DllImport("SiUSBXp.dll", CharSet = CharSet.Ansi, SetLastError = true)]
            //set read and write timeouts
            public static extern int SI_SetTimeouts(UInt32 dwReadTimeout, UInt32 dwWriteTimeout);
            [DllImport("SiUSBXp.dll", CharSet = CharSet.Ansi, SetLastError = true)]
            //get read and write timeouts
            public static extern int SI_GetTimeouts(ref UInt32 lpdwReadTimeout, ref UInt32	lpdwWriteTimeout);
            [DllImport("SiUSBXp.dll", CharSet = CharSet.Ansi, SetLastError = true)]
            //check rx queue
            public static extern int SI_CheckRXQueue(IntPtr cyHandle, ref Int32 lpdwNumBytesInQueue, ref Int32 lpdwQueueStatus);
            [DllImport("SiUSBXp.dll", CharSet = CharSet.Ansi, SetLastError = true)]
            //set the baud rate now. Usage of SI_SetBaudRate is preferred except Win CE 4.1 where SI_SetBaudDivisor is used
            public static extern int SI_SetBaudRate(IntPtr cyHandle, Int32 dwBaudRate);
            [DllImport("SiUSBXp.dll", CharSet = CharSet.Ansi, SetLastError = true), Obsolete("use SI_SetBaudRate instead", true)]
            //Set the baud rate now (Win CE 4.1)
            public static extern int SI_SetBaudDivisor(IntPtr cyHandle, Int16 wBaudDivisor);
            [DllImport("SiUSBXp.dll", CharSet = CharSet.Ansi, SetLastError = true)]
            //Sets the start bits, stop bits and parity
            public static extern int SI_SetLineControl(IntPtr cyHandle, Int16 wLineControl);
            [DllImport("SiUSBXp.dll", CharSet = CharSet.Ansi, SetLastError = true)]
            //Sets the flow control characterics and behaviour
            public static extern int SI_SetFlowControl(IntPtr cyHandle, byte bCTS_MaskCode, byte bRTS_MaskCode, byte bDTR_MaskCode, byte bDSR_MaskCode, byte bDCD_MaskCode, bool bFlowXonXoff);
            [DllImport("SiUSBXp.dll", CharSet = CharSet.Ansi, SetLastError = true)]
            //Gets the modem status
            public static extern int SI_GetModemStatus(IntPtr cyHandle, ref byte ModemStatus);
            [DllImport("SiUSBXp.dll", CharSet = CharSet.Ansi, SetLastError = true)]
            //Reads the latched values for the 4 pins on the chip
            public static extern int SI_ReadLatch(IntPtr cyHandle, ref byte lpbLatch);
            [DllImport("SiUSBXp.dll", CharSet = CharSet.Ansi, SetLastError = true)]
            //Will write theese 4 pins (bMask values [1,2,4,8])
            public static extern int SI_WriteLatch(IntPtr cyHandle, byte bMask, byte bLatch);
            [DllImport("SiUSBXp.dll", CharSet = CharSet.Ansi, SetLastError = true)]
            //Gets the part number (v3.x only)
            public static extern int SI_GetPartNumber(IntPtr cyHandle, ref byte lpbPartNum);
            #endregion
        }

        #region structures
        /// <summary>
        /// Wraps the modem status byte; each property tests one bit (1, 2, 16, 32, 64, 128), and
        /// bits 4 and 8 are not exposed.
        /// </summary>
        public class ModemStatus
        {
            private byte value;
            public ModemStatus(byte valuein = 0)
            {
                value = valuein;
            }
            /// <summary>
            /// Implicit conversion from byte to modemstatus
            /// </summary>
            /// <param name="valuein">Byte to convert</param>
            /// <returns>Instance of modemStatus with the initial value being the byte passed in</returns>
            static public implicit operator ModemStatus(byte valuein)
            {
                return new ModemStatus(valuein);
            }
            /// <summary>
            /// Implicit conversion that returns the value of the status when converting into a byte
            /// </summary>
            /// <param name="other">The ModemStatus object we are implicitly converting</param>
            /// <returns>Byte value of the status</returns>
            static public implicit operator byte(ModemStatus other)
            {
                return other.value;
            }
            /// <summary>
            /// For example, a value of 0x11 gives DTRstate and CTSstate true and all others false.
            /// </summary>
            public bool DTRstate
            {
                get
                {
                    return ((this.value & 1) > 0);
                }
            }
            public bool RTSstate
            {
                get
                {
                    return ((this.value & 2) > 0);
                }
            }
            public bool CTSstate
            {
                get
                {
                    return ((this.value & 16) > 0);
                }
            }
            public bool DSRstate
            {
                get
                {
                    return ((this.value & 32) > 0);
                }
            }
            public bool RIstate
            {
                get
                {
                    return ((this.value & 64) > 0);
                }
            }
            public bool DCDstate
            {
                get
                {
                    return ((this.value & 128) > 0);
                }
            }
        }
        #endregion

        #region ENUMS
        /// <summary>
        /// Only SI_DEVICE_NOT_FOUND is set apart at 0xFF; the members after SI_INVALID_HANDLE count
        /// up from 1, so reordering them changes the codes returned.
        /// </summary>
        public enum ReturnCodes
        {
            SI_SUCCESS,				//0
            SI_DEVICE_NOT_FOUND = 0xFF,	//255
            SI_INVALID_HANDLE = 0x01,
            SI_READ_ERROR,
            SI_RX_QUEUE_NOT_READY,
            SI_WRITE_ERROR,
            SI_RESET_ERROR,
            SI_INVALID_PARAMETER,
            SI_INVALID_REQUEST_LENGTH,
            SI_DEVICE_IO_FAILED,
            SI_INVALID_BAUDRATE,
            SI_FUNCTION_NOT_SUPPORTED,
            SI_GLOBAL_DATA_ERROR,
            SI_SYSTEM_ERROR_CODE,
            SI_READ_TIMED_OUT,
            SI_WRITE_TIMED_OUT
        }

        /// <summary>
        /// Several names share a value (NO_OVERRUN and EMPTY are both 0), so converting a status
        /// back to a name cannot tell them apart.
        /// </summary>
        public enum RXQueueStatus
        {
            SI_RX_NO_OVERRUN = 0x00,
            SI_RX_EMPTY = 0x00,
            SI_RX_OVERRUN = 0x01,
            SI_RX_READY = 0x02
        }

        public enum WhatToReturn
        {
            SI_RETURN_SERIAL_NUMBER,//0
            SI_RETURN_DESCRIPTION,	//1
            SI_RETURN_LINK_NAME,	//2
            SI_RETURN_VID,			//3
            SI_RETURN_PID			//4
        }

        /// <summary>
        /// Values overlap by pin type: 0x02 means firmware controlled on RTS and DTR but receive
        /// flow control on CTS and DSR, so the meaning depends on which argument it is passed as.
        /// </summary>
        public enum IOPinCharacteristics
        {
            SI_HELD_INACTIVE = 0x00, // For pins used as output.
            SI_HELD_ACTIVE = 0x01, // For pins used as input.
            SI_FIRMWARE_CONTROLLED = 0x02, // For RTS and DTR pins only.
            SI_RECEIVE_FLOW_CONTROL = 0x02, // For CTS and DSR pins only.
            SI_TRANSMIT_ACTIVE_SIGNAL = 0x03, // For RTS and DTR pins only.
            SI_STATUS_INPUT = 0x00, // For DCD and RI pins only.
            SI_HANDSHAKE_LINE = 0x01 // For DCD and RI pins only.
        }

        public enum Versions
        {
            CP2101 = 1,
            CP2102,
            CP2103
        }

        public enum GPIOPinValues
        {
            SI_GPIO_0 = 0x01, // For using pin as general purpose IO
            SI_GPIO_1 = 0x02, // For using pin as general purpose IO
            SI_GPIO_2 = 0x04, // For using pin as general purpose IO
            SI_GPIO_3 = 0x08 // For using pin as general purpose IO
        }
        #endregion
        /// <summary>
        /// Cached version that picks the 2.x or 3.x call forms; it is filled lazily on the first
        /// Open, Close, Read or Write.
        /// </summary>
        public static Version dllVersion = null;
        // Gets the number of devices available
        public static ReturnCodes GetNumberOfDevices(ref Int32 noDevices)
        {
            return (ReturnCodes)NativeMethods.SI_GetNumDevices(ref noDevices);
        }

        /// <summary>
        /// Gets the requested string of the device. 
        /// WhatToReturn can be serial number, product description, link name(serial string for no manu serial),
        /// vendor ID or product ID.
        /// </summary>
        /// <param name="deviceNo">The device number (0-indexed)</param>
        /// <param name="deviceBuff">StringBuilder reference to return the value</param>
        /// <param name="wtr">What part of the device string we want to return</param>
        /// <returns></returns>
        public static ReturnCodes GetProductString(int deviceNo, ref StringBuilder deviceBuff, WhatToReturn wtr)
        {         
            return (ReturnCodes)NativeMethods.SI_GetProductString(deviceNo, deviceBuff, (int)wtr);
        }

        /// <summary>
        /// Opens the specified device
        /// All other methods in this class are dependant on this method being called, and are unlikely
        /// to work if it fails.
        /// </summary>
        /// <param name="deviceNo"></param>
        /// <param name="Handle"></param>
        /// <returns></returns>
        public static ReturnCodes Open(int deviceNo, ref IntPtr Handle)
        {
            // Resolve the version before the first handle exists so Close, Read and Write can
            // choose the matching signature.
            if (dllVersion == null)
            {
                dllVersion = GetSupportVersion();
            }
            return (ReturnCodes)NativeMethods.SI_Open(deviceNo, ref Handle);
        }

        /// <summary>
        /// Splits two packed 32-bit words into four 16-bit parts: hv 0x00030001 and lv 0x00020005
        /// give 3.1.2.5.
        /// </summary>
        public static Version ConvertRawVersionInfo(Int32 hv, Int32 lv)
        {
            int hv1 = (int)((hv & 0xFFFF0000) >> 16);
            int hv2 = (int)(hv & 0x0000FFFF);
            int lv1 = (int)((lv & 0xFFFF0000) >> 16);
            int lv2 = (int)(lv & 0x0000FFFF);
            return new Version(hv1, hv2, lv1, lv2);
        }
        /// <summary>
        /// Returns the DLL version, not the driver version, and warns the user when the two major
        /// numbers differ.
        /// </summary>
        public static Version GetSupportVersion()
        {
            try
            {
                Int32 hv = 0, lv = 0;
                NativeMethods.SI_GetDLLVersion(ref hv, ref lv);
                Version dllVer = ConvertRawVersionInfo(hv, lv);
                Version drvVer;
                if (NativeMethods.SI_GetDriverVersion(ref hv, ref lv) == 12)
                {
                    drvVer = new Version(3, 0, 0, 1);
                }
                else
                {
                    drvVer = ConvertRawVersionInfo(hv, lv);
                }
                // Only the major numbers are compared, so minor differences pass without a
                // warning.
                if (drvVer.Major != dllVer.Major)
                {
                    MessageBox.Show("WARNING: The ThermaData Logger device drivers do not match those installed with this application.\r\n" +
                        "This application will be unable to communicate with ThermaData loggers until this is fixed.\r\n" +
                        "To do this:\r\n\r\n" +
                        "1)\tRemove all ThermaData Logger cradles from the machine\r\n" +
                        "2)\tClose ThermaData logger\r\n" +
                        "3)\tUninstall \"ThermaData Logger Cradle Drivers\"\r\n" +
                        "4)\tUninstall the ThermaData Logger software\r\n" +
                        "5)\tReinstall the ThermaData Logger software.\r\n" + "Driver Version: " + drvVer.ToString() + "\r\nDLL Version :" + dllVer.ToString(), "ThermaData Logger", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return dllVer;
            }
            catch (EntryPointNotFoundException)
            {
                return new Version(2, 0, 0, 0);
            }
        }
        /// <summary>
        /// Closes the device - specify the device to close with Handle
        /// </summary>
        /// <param name="Handle">IntPtr containing the device handle we're closing</param>
        /// <returns>Return code if it worked, or invalid parameter exception if it didnt</returns>
        public static ReturnCodes Close(ref IntPtr Handle)
        {
            try
            {
                ReturnCodes result = ReturnCodes.SI_FUNCTION_NOT_SUPPORTED;
                if (dllVersion == null)
                {
                    dllVersion = GetSupportVersion();
                }
                if (dllVersion.Major == 3)
                {
                    result = (ReturnCodes)NativeMethods.SI_Close_3(Handle);
                    // The handle is cleared after the call whatever code it returned, so the
                    // caller cannot close it a second time.
                    Handle = IntPtr.Zero;
                }
                if (dllVersion.Major == 2)
                {
                    result = (ReturnCodes)NativeMethods.SI_Close_2(ref Handle);
                    Handle = IntPtr.Zero;
                }
                return result;
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
            }
            return ReturnCodes.SI_INVALID_PARAMETER;
        }
        private static ReturnCodes SiV3Close(IntPtr value)
        {
            try
            {
                return (ReturnCodes)NativeMethods.SI_Close_3(value);
            }
            catch (Exception)
            {
                return ReturnCodes.SI_SUCCESS;
            }
        }
        /// <summary>
        /// Reads data from the device. 
        /// Excess data in the buffer will not be read, use Flushbuffer for clearing the buffer and recieving
        /// </summary>
        /// <param name="Handle">IntPtr holding the device handle</param>
        /// <param name="buffer">The buffer to read into</param>
        /// <param name="count">The most we will read into the buffer</param>
        /// <param name="ActualRead">The buffer we actually read</param>
        /// <returns>Return code from the SiUSBXp library</returns>
        public static ReturnCodes Read(IntPtr Handle, out Byte[] buffer, int count, ref int ActualRead)
        {
            ReturnCodes result=ReturnCodes.SI_FUNCTION_NOT_SUPPORTED;
            byte[] tmp = new byte[count];
            if (dllVersion == null)
            {
                dllVersion = GetSupportVersion();
            }
            if (dllVersion.Major == 3)
            {
                result = (ReturnCodes)NativeMethods.SI_Read_3(Handle, tmp, count, ref ActualRead, IntPtr.Zero);
            }
            if (dllVersion.Major == 2)
            {
                result = (ReturnCodes)NativeMethods.SI_Read_2(Handle, tmp, count, ref ActualRead);
            }
            // ActualRead keeps its incoming value if no read runs (major not 2 or 3), so a caller
            // should pass 0.
            buffer = new byte[ActualRead];
            Array.Copy(tmp, buffer, ActualRead);
            return result;
        }
        /// <summary>
        /// Writes the data provided in bytesToWrite to the USB device specified by Handle
        /// </summary>
        /// <param name="Handle">The device to write to</param>
        /// <param name="bytesToWrite">Byte array of bytes we want to send</param>
        /// <param name="bytesWritten">Reference to int specifying number of bytes written</param>
        /// <returns>Result of the operation, SI_SUCCESS being correct, others indicating some kind of failure</returns>
        public static ReturnCodes Write(IntPtr Handle, byte[] bytesToWrite, ref int bytesWritten)
        {
            ReturnCodes result = ReturnCodes.SI_FUNCTION_NOT_SUPPORTED;
            if (dllVersion == null)
            {
                dllVersion = GetSupportVersion();
            }
            if (dllVersion.Major == 3)
            {
                result = (ReturnCodes)NativeMethods.SI_Write_3(Handle, bytesToWrite, bytesToWrite.Length, ref bytesWritten, IntPtr.Zero);
            }
            if (dllVersion.Major == 2)
            {
                result = (ReturnCodes)NativeMethods.SI_Write_2(Handle, bytesToWrite, bytesToWrite.Length, ref bytesWritten);
            }
            return result;
        }

        // Performs volatile I/O to the device
        public static ReturnCodes DeviceIOControl(IntPtr Handle, Int32 ControlCode, byte[] inputBuffer, byte[] outputBuffer, ref Int32 bytesSucceeded)
        {
            return (ReturnCodes)NativeMethods.SI_DeviceIOControl(Handle, ControlCode, inputBuffer, inputBuffer.Length, outputBuffer, outputBuffer.Length, ref bytesSucceeded);
        }

        // Flushes the receive or transmit buffers
        public static ReturnCodes FlushBuffers(IntPtr Handle, bool Transmit, bool Receive)
        {
            byte convTrans, convRec;
            convTrans = Transmit ? (byte)1 : (byte)0;
            convRec = Receive ? (byte)1 : (byte)0;
            return (ReturnCodes)NativeMethods.SI_FlushBuffers(Handle, convTrans, convRec);
        }

        // Sets the read and write timeout	in ms
        public static ReturnCodes SetTimeouts(UInt32 Read, UInt32 Write)
        {
            return (ReturnCodes)NativeMethods.SI_SetTimeouts(Read, Write);
        }

        // Gets the read and write timeouts
        public static ReturnCodes GetTimeouts(ref UInt32 Read, ref UInt32 Write)
        {
            return (ReturnCodes)NativeMethods.SI_GetTimeouts(ref Read, ref Write);
        }

        /// <summary>
        /// Checks the RX queue and returns the number of bytes in the queue and any overrun
        /// </summary>
        /// <remarks>
        /// The number of bytes in the queue does not include any byte lost due to overrun. 
        /// Convert ModemStatus to Int32 to see the overrun status.
        /// </remarks>
        /// <param name="Handle">The device with which to check the queue</param>
        /// <param name="NumBytesInQueue">The value returned for how many bytes are in the queue <b>after</b> the call</param>
        /// <param name="QueueStatus">Will be SI_RX_OVERRUN if an overrun occurs, SI_RX_READY or SI_RX_EMPTY otherwise</param>
        /// <returns>SI_SUCCESS, SI_INVALID_HANDLE or SI_DEVICE_IO_FAILED</returns>
        /// <seealso cref="RXQueueStatus"/>
        public static ReturnCodes CheckRXQueue(IntPtr Handle, ref int NumBytesInQueue, ref int QueueStatus)
        {
            return (ReturnCodes)NativeMethods.SI_CheckRXQueue(Handle, ref NumBytesInQueue, ref QueueStatus);
        }

        // Sets the baudrate at the given value
        public static ReturnCodes SetBaudRate(IntPtr Handle, int baudRate)
        {
            return (ReturnCodes)NativeMethods.SI_SetBaudRate(Handle, baudRate);
        }

        /// <summary>
        /// Sets the line control for the device
        /// </summary>
        /// <param name="Handle">the device handle to modify</param>
        /// <param name="stopBits">The number of stop bits you desire</param>
        /// <param name="parity">The type of parity bit desired</param>
        /// <param name="bits">8 is the logical value</param>
        /// <returns>SI_FUNCTION_NOT_SUPPORTED, SI_FUNCTION_NOT_SUPPORTED, SI_INVALID_PARAMETER</returns>
        public static ReturnCodes SetLineControl(IntPtr Handle, StopBits stopBits, Parity parity, byte bits)
        {
            Int16 lineControl = 0;
            switch (stopBits)
            {
                // StopBits.None falls through to the one-stop-bit code 0.
                case StopBits.None: //none 
                case StopBits.One:
                    break;               //1
                case StopBits.OnePointFive: //1.5
                    lineControl += 1;
                    break;
                case StopBits.Two:
                    lineControl += 2;   //2
                    break;
            }
            switch (parity)
            {
                case Parity.Even:
                    lineControl += 0x20;
                    break;
                case Parity.Mark:
                    lineControl += 0x30;
                    break;
                case Parity.None:
                    break;
                case Parity.Odd:
                    lineControl += 0x10;
                    break;
                case Parity.Space:
                    lineControl += 0x40;
                    break;
            }
            // bits * 256 fits in Int16 only up to 127 data bits; real values of 5 to 8 are well
            // inside that.
            lineControl += (Int16)(bits * 256);
            return (ReturnCodes)NativeMethods.SI_SetLineControl(Handle, lineControl);
        }

        /// <summary>
        /// Sets the flow control of the device
        /// </summary>
        /// <param name="Handle">The device which is requiring a flow control change</param>
        /// <param name="CTS">the CTS pin characteristic</param>
        /// <param name="RTS">The RTS pin characteristic</param>
        /// <param name="DTR">the DTR pin characteristic</param>
        /// <param name="DSR">the DSR pin characteristic</param>
        /// <param name="DCD">The DCD pin characteristic</param>
        /// <param name="XonXoff">Whether or not the device should use flow control</param>
        /// <returns>SI_SUCCESS if the change works, SI_FUNCTION_NOT_SUPPORTED or SI_INVALID_PARAMETER otherwise</returns>
        public static ReturnCodes SetFlowControl(IntPtr Handle, IOPinCharacteristics CTS, IOPinCharacteristics RTS, IOPinCharacteristics DTR, IOPinCharacteristics DSR, IOPinCharacteristics DCD, bool XonXoff)
        {
            return (ReturnCodes)NativeMethods.SI_SetFlowControl(Handle, (byte)CTS, (byte)RTS, (byte)DTR, (byte)DSR, (byte)DCD, XonXoff);
        }

        /// <summary>
        /// Reports the status of various device pins
        /// </summary>
        /// <param name="Handle">The device to query</param>
        /// <param name="status">ModemStatus object that we want to write the return to</param>
        /// <returns>SI_SUCCESS if ok, SI_INVALID_PARAMETER, SI_INVALID_HANDLE or SI_DEVICE_IO_FAILED otherwise</returns>
        public static ReturnCodes GetModemStatus(IntPtr Handle, ref ModemStatus status)
        {
            // Converts through the implicit byte operator; status is overwritten even when the
            // call fails.
            byte ret = new byte();
            int result = NativeMethods.SI_GetModemStatus(Handle, ref ret);
            status = (ModemStatus)ret;
            return (ReturnCodes)result;
        }

        /// <summary>
        /// Gets the part number of the device (CP2101/2/3)
        /// </summary>
        /// <param name="Handle">The device in question</param>
        /// <param name="chipVersion">The version of the chip found</param>
        /// <returns>ReturnCodes.SUCCESS or relevant errorcode depending on the error</returns>
        public static ReturnCodes GetPartNumber(IntPtr Handle, ref Versions chipVersion)
        {
            byte ret = new byte();
            int result = NativeMethods.SI_GetPartNumber(Handle, ref ret);
            // Any byte is cast, so a part number outside 1 to 3 gives an unnamed Versions value.
            chipVersion = (Versions)ret;
            return (ReturnCodes)result;
        }

        /// <summary>
        /// Reads the latch value of the device - 4 bit value
        /// </summary>
        /// <param name="Handle">The device to use</param>
        /// <param name="LatchValue">The read value as a byte, with the 4 bits LSB showing the pin values</param>
        /// <returns>SI_INVALID_PARAMETER, SI_FUNCTION_NOT_SUPPORTED, SI_INVALID_HANDLE or SI_SUCCESS</returns>
        public static ReturnCodes ReadLatch(IntPtr Handle, ref byte LatchValue)
        {
            return (ReturnCodes)NativeMethods.SI_ReadLatch(Handle, ref LatchValue);
        }

        /// <summary>
        /// Writes the latch values for the devices - the 4 pins
        /// </summary>
        /// <param name="Handle">The device in question</param>
        /// <param name="mask">A mask of which pins to modify - 4 bit mask, pin0 on LSB</param>
        /// <param name="LatchValue">The value to write to the pin, LSB is pin0</param>
        /// <returns>SI_SUCCESS if the change works, relevant failure otherwise</returns>
        public static ReturnCodes WriteLatch(IntPtr Handle, byte mask, byte LatchValue)
        {
            return (ReturnCodes)NativeMethods.SI_WriteLatch(Handle, mask, LatchValue);
        }
    }
}
