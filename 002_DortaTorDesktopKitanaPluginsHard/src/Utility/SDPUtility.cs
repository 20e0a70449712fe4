using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Utility
{
    /// <summary>
    /// Static wrapper over the native SDP driver. It handles device discovery, per-device info
    /// strings, and short command and reply exchanges over the bulk endpoints.
    /// </summary>
    internal static class SDPUtility
    {
        #region VARIABLES

        /// <summary>
        /// Selectors passed to the native GetDevInfo. Values count up from 0 by position, so their
        /// order must match the driver's numbering: inserting a member shifts every later value.
        /// </summary>
        private enum CsaDevInfo
        {
            DevicePath = 0,
            SystemUQID    ,
            VendorID      ,
            ProductID     ,
            VendorDesc    ,
            ProductDesc   ,
            SerialNum     ,
            IsBlacklisted ,
            IsAttached    ,
            NumEndpoints  ,
            NumInterfaces ,
            InterfaceIndex,
            MinPacketBytes,
            MaxTransferBytes,
            TransferTimeout ,
            RequestCount    ,
            BulkEndpointSize,
            IsPrimary       ,
            ParentPath      ,
        }

        /// <summary>
        /// Native status codes. The numbers are fixed by the driver, so members must not be
        /// renumbered.
        /// </summary>
        [ComVisible(true)]
        private enum SdpErr
        {
            Success = 0,
            [Obsolete("A memory allocation failed")]
            AllocFailed = 1,
            DeviceNotFound = 2,
            IllegalDeviceInstancePath = 3,
            InvalidArgument = 4,
            WaitTimeout = 5,
            IndexNotInRange = 101,
            GeneralError = 102,
            UnexpectedError = 103,
            BuffSizeTooSmall = 104,
            GetClassDevsFailed = 1001,
            EnumDevicesFailed = 1002,
            GetDeviceDetailsFailed = 1003,
            ExpectedPrimaryDevice = 1101,
            MaxGuidsExceeded = 1102,
            IllegalDriverClassGuid = 1103,
            MoreDevsInList = 1104,
            AlreadyConnectedToDevice = 2001,
            DeviceInUse = 2002,
            [Obsolete]
            DeviceQEmpty = 2003,
            FailedToGetReadHandle = 2004,
            FailedToGetWriteHandle = 2005,
            MaxConnectionsExceeded = 2006,
            AppSyncError = 2007,
            MaxAsocDevsExceeded = 2008,
            FailedToGetDevFileHandle = 2009,
            WinUsbInitializeFailed = 2010,
            WinUsbError = 2012,
            UnexpectedEndpointConfig=2013,
            FailedToMapSMemory = 2101,
            InvalidEndpointNumber = 2102,
            XferTimeout = 3001,
            XferIncomplete = 3002,
            StreamNotStarted = 3003,
            NoXferPending = 3004,
            XferQueueFull = 3005,
            DeviceNotResponding = 4001,
            DeviceIsBlackListed = 4101,
            DeviceNotAvailable = 4102,
            DeviceNotLocked = 4103,
            InfoNotInitialised = 4104,
            FunctionNotImplemented = 5001,
            ErrX = 99999,
        }

        #endregion //variables

        #region IMPORTS

        //Locks device for use by calling application.
        [DllImport("csaDriverInterface.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?DevLock@CSANative@@YAHHH@Z")]
        static extern SdpErr DevLock(int devNum, int milliTimeout);


        //Unlocks a device locked by the call DevLock.Must be called once for every DevLock call.
        [DllImport("csaDriverInterface.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?DevUnlock@CSANative@@YAXH@Z")]
        static extern void DevUnlock(int devNum);

        // Begin a non-blocking write transfer to a device. This function passes the request to the kernel driver and returns immediately. There is only one qeue for host to device transfers for a device so this function returns an error if there is a transfer pending.After calling this function use WaitXferOut to wait for transfer to complete. 
        [DllImport("csaDriverInterface.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?StartXferOut@CSANative@@YAHHHQAEH@Z")]
        static extern SdpErr StartXferOut(int devNum, int endpt, nint byteData, int numBytes);

         // Wait for a host to device transfer to complete.
        [DllImport("csaDriverInterface.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?WaitXferOut@CSANative@@YAHHHHAAH@Z")]
        static extern SdpErr WaitXferOut(int devNum, int endpt, int milliTimeout, out int bytesXfered);

        // Start a non - blocking read from a device.This function passes the request to the kernel driver and returns immediately.There is a qeue for device to host transfers and so multiple transfers can run at the same time.Use WaitXferIn or GetWaitedXfer to once the transfer has completed.
        [DllImport("csaDriverInterface.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?StartXferIn@CSANative@@YAHHHH@Z")]
        static extern SdpErr StartXferIn(int devNum, int endpt, int numBytes);

        // Wait for completion of a device to host transfer of the device read qeue is currently empty.
        [DllImport("csaDriverInterface.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?WaitXferIn@CSANative@@YAHHHH@Z")]
        static extern SdpErr WaitXferIn(int devNum, int endpt, int milliTimeout);

        // Recover the results of a completed read from a device to host. bytesRead may not be the same as the number of bytes actually read if the transfer failed. There is no indication of error from bytesRead.
        [DllImport("csaDriverInterface.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?GetWaitedXferIn@CSANative@@YAHHHQAEHAAH@Z")]
        static extern SdpErr GetWaitedXferIn(int devNum, int endpt, nint byteData, int numBytes, out int bytesXfered);

        // Cancel any pending input transfers. Does nothing if there is no pending request.
        [DllImport("csaDriverInterface.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?CancelXferIn@CSANative@@YAHHH@Z")]
        static extern SdpErr CancelXferIn(int devNum, int endpt);

        // Cancel any pending output transfers. Does nothing if there are no pending request.
        [DllImport("csaDriverInterface.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?CancelXferOut@CSANative@@YAHHH@Z")]
        static extern SdpErr CancelXferOut(int devNum, int endpt);

        // Adds an additional device type to discover.
        [DllImport("csaDriverInterface.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?AddDeviceGuid@CSANative@@YAHQAE@Z")]
        static extern SdpErr AddDeviceGuid(byte[] guidBytes);

        // List all visible devices.The returned indexes can be passed to the other functions in this interface to finish the initializion of a controller.
        [DllImport("csaDriverInterface.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?ListAllDevices@CSANative@@YAHQAHHAAH@Z")]
        static extern SdpErr ListAllDevices(int[] devList, int listSize, out int numDevs);

        // Converts and enumerated SDP error into a human readable string.
        [DllImport("csaDriverInterface.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?GetErrorString@CSANative@@YAHHQADH@Z")]
        static extern SdpErr GetErrorString(SdpErr error, nint strBuff, int buffSize);

        // Returns information about a device.The information is in the byte array and can be converted into a string or a number using the previous provided functions.
        [DllImport("csaDriverInterface.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?GetDevInfo@CSANative@@YAHHHQADH@Z")]
        static extern SdpErr GetDevInfo(int devNum,CsaDevInfo infoType,byte[] infoBuff,int buffSize);
        
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]

        static extern IntPtr LoadLibrary(string libname);

        [DllImport("kernel32.dll", SetLastError = true)]

        static extern bool FreeLibrary(IntPtr hModule);

        #endregion


        /// <summary>
        /// Maps a USB product id to a controller type. Several ids share one type, for example
        /// 0xB651 and 0xB663 both give ADS8V1. An id missing here makes GetSdpInfo throw for that
        /// board.
        /// </summary>
        private static Dictionary<int, SdpInfo.ControllerType> SDPTypeLookup = new Dictionary<int,SdpInfo.ControllerType>() {
            { 0xB625 , SdpInfo.ControllerType.SDPB},
            { 0xB630 , SdpInfo.ControllerType.SDPB},
            { 0xB650 , SdpInfo.ControllerType.SDPB64},
            { 0xB651 , SdpInfo.ControllerType.ADS8V1},
            { 0xB660 , SdpInfo.ControllerType.SDPS},
            { 0xB661 , SdpInfo.ControllerType.PSMSDP},
            { 0xB629 , SdpInfo.ControllerType.HADv6},
            { 0xB62A , SdpInfo.ControllerType.HADv6FMC},
            { 0xB62B , SdpInfo.ControllerType.SDPH1},
            { 0xB62C , SdpInfo.ControllerType.ADS7V1},
            { 0xB62D , SdpInfo.ControllerType.ADS7V2},
            { 0xB663 , SdpInfo.ControllerType.ADS8V1},
            { 0xB62E , SdpInfo.ControllerType.ADS8V2},
            { 0xB62F , SdpInfo.ControllerType.ADS9V1},
            { 0xB664 , SdpInfo.ControllerType.CABLE2Z},
            { 0xB666 , SdpInfo.ControllerType.ADS9V2},
            { 0xB668 , SdpInfo.ControllerType.SDPK1},
            { 0xB669 , SdpInfo.ControllerType.ADS10V1},
            { 0xB66B , SdpInfo.ControllerType.ADS8V3},
            { 0xB626 , SdpInfo.ControllerType.CustomSDP},
            { 0x7032 , SdpInfo.ControllerType.DPG3},
            { 0x7024 , SdpInfo.ControllerType.HsdacEvalBoard},
            { 0x7029 , SdpInfo.ControllerType.HsdacEvalBoard },
        };

        // The default GUID value specified by the SDP driver for identifying the SDP device.
        private static readonly Guid DEFAULTGUID = new Guid(0x7ee362c2, 0xa453, 0x4976, 0xA1, 0x4a, 0xC, 0x6a, 0x80, 0x1a, 0xd2, 0x1c);

        /// <summary>
        /// Serialises enumeration so that device listing and the per-device command exchanges in
        /// RefreshDevices don't interleave across threads.
        /// </summary>
        private static readonly object syncObj = new object();
        private static IntPtr imageBase = IntPtr.Zero;

        /// <summary>
        /// Runs once, before the class is first used. Devices are searched by registered GUID, so
        /// the default GUID is added before any ListAllDevices call. If this throws, every later
        /// access to the class fails with TypeInitializationException.
        /// </summary>
        static SDPUtility()
        {
            // Register the default SDP GUID
            SdpErr errx = AddDeviceGuid(DEFAULTGUID.ToByteArray());

            if (errx != SdpErr.Success)
            {
                throw new InvalidOperationException($"Could not add default GUID for SDP search. {GetErrorString(errx) }");
            }
        }

        /// <summary>
        /// Lazily yields info for each primary device. Because this is an iterator, the lock is
        /// taken on the first MoveNext and held until enumeration ends or the enumerator is
        /// disposed.
        /// </summary>
        internal static IEnumerable<SdpInfo> RefreshDevices()
        {
            // The driver fills at most 256 device numbers, and numDevs says how many entries are
            // valid.
            int[] devsAvailable = new int[256];
            int numDevs = 0;

            lock(syncObj)
            {
                var err = ListAllDevices(devsAvailable, devsAvailable.Length, out numDevs);

                // DeviceNotAvailable and DeviceIsBlackListed still leave a usable list, so only
                // other errors abort the refresh.
                if (err != SdpErr.Success && err != SdpErr.DeviceNotAvailable && err != SdpErr.DeviceIsBlackListed)
                {
                    throw new InvalidOperationException($"{GetErrorString(err)}");
                }

                for(int i = 0; i < numDevs; i++)
                {
                    var devNum = devsAvailable[i];
                    // Only primary interfaces are reported, so a board with several interfaces
                    // appears once. bool.Parse accepts only "True" or "False" text and throws
                    // FormatException on anything else.
                    err = GetDevInfo(devNum, CsaDevInfo.IsPrimary, out string isPrimary);

                    if (err == SdpErr.Success && bool.Parse(isPrimary))
                    {
                        SdpInfo info = GetSdpInfo(devNum);
                        yield return info;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the info for one device and throws for an unrecognised product id. The lock and
        /// unlock pair brackets the two command exchanges with the board.
        /// </summary>
        private static SdpInfo GetSdpInfo(int iDevNum)
        {
            var Type =  SdpInfo.ControllerType.None;
            int PID;
            string temp;

            var err = GetDevInfo(iDevNum, CsaDevInfo.ProductID, out temp);
            // The id arrives as decimal text, so 0xB625 is read as "46629".
            PID = int.Parse(temp);

            // A lookup hit that maps to None is rejected the same way as a miss.
            if (!SDPTypeLookup.TryGetValue(PID, out Type) || Type == SdpInfo.ControllerType.None)
            {
                throw new InvalidOperationException(string.Format("Device with PID = 0x{0:X} is not recognized!", PID));
            }

            var deviceInfo = new SdpInfo();

            deviceInfo.DeviceNumber = iDevNum;
            deviceInfo.Pid = PID;
            deviceInfo.Type = Type;
            
            err = GetDevInfo(iDevNum, CsaDevInfo.VendorID, out temp);
            deviceInfo.Vid = int.Parse(temp);

            err = GetDevInfo(iDevNum, CsaDevInfo.DevicePath, out temp);
            err = GetDevInfo(iDevNum, CsaDevInfo.DevicePath, out temp);
            
            temp = new String(
                temp.SkipWhile(c => !char.IsLetterOrDigit(c))
                    .ToArray()
                )
                .Replace('#', '\\');

            deviceInfo.DeviceInstancePath = temp;
            
            // A lock that is not taken throws before any command is sent. The finally block issues
            // one DevUnlock for the DevLock, even when a transfer throws.
            var lockErr = DevLock(iDevNum, DEFAULT_REWAIT_TIME);
            if (lockErr != SdpErr.Success)
            {
                throw new InvalidOperationException(GetErrorString(lockErr));
            }

            try
            {
                deviceInfo.SapCode = GetEEPROMSAPCode(iDevNum, out int numEeproms, out byte[] eepromBuffer);
                deviceInfo.MacAddress = GetMACAddress(iDevNum);
            }
            finally
            {
                DevUnlock(iDevNum);
            }

            return deviceInfo;
        }


        /// <summary>
        /// Asks the board for its identification EEPROM descriptors and returns the product code
        /// found in them, or null if there is none. Any failure is rethrown as
        /// InvalidOperationException carrying the inner message.
        /// </summary>
        internal  static string GetEEPROMSAPCode(int deviceNumber, out int numEeproms, out byte[] eepromDescs)
        {
            uint[] command = new uint[128];
            numEeproms = 0;
            eepromDescs = null;

            try
            {
                command[0] = RALDAREN_SDP_CMD_READ_ID_EEPROMS;
                command[1] = 0;
                command[2] = 0xFFFFFFFF;
                command[3] = 0x0;

                xferTo(deviceNumber, command, 0);

                uint[] replyPacket;
                string[] desc;

                int xferedCnt;
                // The first reply is 128 words, the same size as the command. Word 1 gives the
                // byte count of the descriptor data and word 2 the number of EEPROMs.
                xferFrom(deviceNumber, command.Length, 0, out replyPacket, out xferedCnt);

                numEeproms = (int)replyPacket[2];

                // The second read fetches exactly that many descriptor bytes.
                xferFrom(deviceNumber, (int)replyPacket[1], 0, out eepromDescs, out xferedCnt);
                return GetSAPCode(eepromDescs, out desc);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Error while trying to getEepromDescriptors: \n" + e.Message);
            }
        }

        // Note that we don't need the num eeproms since we can infer it by simply parsing the buffer.
        // PIDs can't be 0 so that will indicate end of descriptor buffer.
        private static string GetSAPCode(byte[] des, out string[] parsedDescriptors)
        {
            // Records start 6 bytes in, and bytes 4-5 hold the end offset of the record area. Each
            // record is a 1-byte id, then a 2-byte length that includes this 3-byte header, then
            // ASCII text. For example, a record at offset 6 with length 10 carries 7 characters,
            // and the next record starts at 16.
            const int PROP_IDX_OFFSET_8900 = 6;

            int idx = PROP_IDX_OFFSET_8900;
            List<string> descStr = new List<string>();
            string sapCode = null;

            var descPropsLen = BitConverter.ToUInt16(des, 4);

            // A record length of 3 yields an empty string. A length below 3 gives a negative array
            // size, which throws.
            while(idx < descPropsLen)
            {
                var propId = des[idx];
                var propLen = BitConverter.ToUInt16(des, idx+1);
                var strLen = propLen - 3;
                byte[] buffer = new byte[strLen];

                Array.Copy(des, idx + 3, buffer, 0, buffer.Length);
                var desc = System.Text.Encoding.ASCII.GetString(buffer);
                descStr.Add(desc);

                // Property 0x0E holds the product code. If it appears more than once, the last one
                // wins.
                if (propId == 0x0E)
                {
                    sapCode = desc;
                }
                idx += propLen;
            }

            parsedDescriptors = descStr.ToArray();

            return sapCode;
        }

        /// <summary>
        /// Reads two 32-bit words, low word first. For example, 0x00001234 followed by 0x0000000A
        /// gives 0x0A00001234.
        /// </summary>
        private static ulong GetMACAddress(int deviceNumber)
        {
            uint[] command = new uint[128];
            
            try
            {
                command[0] = RALDAREN_SDP_CMD_READ_MAC_ADDRESS;
                command[1] = 0;
                command[2] = 0x8;
                command[3] = 0x0;

                xferTo(deviceNumber, command, 0);

                uint[] replyPacket;
                int xferedCnt;
                xferFrom(deviceNumber, 2, 0, out replyPacket, out xferedCnt);
                return replyPacket[0] + ((ulong)(replyPacket[1]) << 32);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Error while trying to refreshMacAddress():" + e.Message);
            }
        }

        private const uint RALDAREN_SDP_CMD_READ_ID_EEPROMS = 0xCA000004;
        private const uint RALDAREN_SDP_CMD_READ_MAC_ADDRESS = 0xCA000006;
        private const int DEFAULT_REWAIT_TIME = 1000;
        private const int DEFAULTENDPOINT = 1;

        /// <summary>
        /// Writes the array from indexOffset elements in, on endpoint 1, blocking up to
        /// DEFAULT_REWAIT_TIME ms. Pinning keeps the address fixed while the driver reads from it.
        /// </summary>
        private static void xferTo<T>(int deviceNumber, T[] data, int indexOffset) where T : struct
        {
            // write given data to SDP
            int dataItemSize = Marshal.SizeOf(typeof(T));
            SdpErr err = SdpErr.Success;

            int numBytes = (data.Length * dataItemSize);

            int bytesWritten ;
            GCHandle pinnedData = new GCHandle();
            IntPtr dataPtr = IntPtr.Zero;

            try
            {
                //Offset the index x times the data length
                indexOffset *= dataItemSize;

                //pin the data in memory
                pinnedData = GCHandle.Alloc(data, GCHandleType.Pinned);

                //parse pinned data to a structure
                dataPtr = new IntPtr(pinnedData.AddrOfPinnedObject().ToInt64() + indexOffset);

                try
                {
                    //check if the end is accessable
                    Marshal.ReadByte(dataPtr, numBytes);
                }
                catch{
                    throw new ArgumentOutOfRangeException("indexOffset", "Could not access end of Array! Index out of range");
                }

                //request data out transfer
                err = StartXferOut(deviceNumber, DEFAULTENDPOINT, dataPtr, numBytes);
                // NoXferPending is accepted alongside Success.
                if (err != SdpErr.NoXferPending && err != SdpErr.Success)
                {
                    throw new InvalidOperationException(GetErrorString(err));
                }

                //wait for data transfer to be complete
                err = WaitXferOut(deviceNumber, DEFAULTENDPOINT, DEFAULT_REWAIT_TIME, out bytesWritten);

                if (err == SdpErr.XferTimeout)
                {
                    // The pending transfer is cancelled, so the next write is not refused.
                    CancelXferOut(deviceNumber, DEFAULTENDPOINT);
                    throw new TimeoutException("Timeout waiting for SDP transfer to complete");
                }
                else if(err != SdpErr.Success)
                {
                    throw new InvalidOperationException(GetErrorString(err));
                }
            }
            finally
            {
                pinnedData.Free();
            }
        }        

        /// <summary>
        /// Reads numElements items into a new array. With zero elements it returns an empty array
        /// without contacting the device. On any failure, pending input is cancelled so that a
        /// later read does not pick up a stale reply.
        /// </summary>
        private static void xferFrom<T>(int deviceNumber, int numElements, int indexOffset, out T[] dataOut, out int xferedCnt) where T : struct
        {
            dataOut = new T[numElements];

            // read selected number of elements from SDP
            int dataItemSize = Marshal.SizeOf(typeof(T));
            SdpErr err;

            int numBytes = (dataOut.Length * dataItemSize);

            GCHandle pinnedData = new GCHandle();
            IntPtr dataPtr = IntPtr.Zero;
            xferedCnt = 0;
            
            if(numBytes == 0)
            {
                return;
            }

            try
            {
                //Offset the index x times the data length
                indexOffset *= dataItemSize;

                //pin the data in memory
                pinnedData = GCHandle.Alloc(dataOut, GCHandleType.Pinned);

                //parse pinned data to a structure

                dataPtr = new IntPtr(pinnedData.AddrOfPinnedObject().ToInt64() + indexOffset);

                try
                {
                    //check if the end is accessable
                    Marshal.ReadByte(dataPtr, numBytes);
                }
                catch{
                    throw new ArgumentOutOfRangeException("indexOffset", "Could not access end of Array! Index out of range");
                }

                //request data in transfer
                StartXferIn(deviceNumber, DEFAULTENDPOINT, numBytes);

                // The wait for input is 100 ms, much shorter than the 1000 ms used for writes.
                err = WaitXferIn(deviceNumber, DEFAULTENDPOINT, 100);

                if (err == SdpErr.XferTimeout)
                {
                    throw new TimeoutException("Timeout waiting for SDP transfer to complete");
                }
                else if(err != SdpErr.Success)
                {
                    throw new InvalidOperationException(GetErrorString(err));
                }

                err = GetWaitedXferIn(deviceNumber, DEFAULTENDPOINT, dataPtr, numBytes, out xferedCnt);

                if (err != SdpErr.Success)
                {
                    throw new InvalidOperationException(GetErrorString(err));
                }
            }
            catch
            {
                CancelXferIn(deviceNumber, DEFAULTENDPOINT);
                throw;
            }
            finally
            {
                // Converts bytes to elements, so 512 bytes read as uint gives 128.
                xferedCnt = xferedCnt / dataItemSize;
                pinnedData.Free();
            }
        }

        /// <summary>
        /// Returns the driver's text for an error, read up to the first NUL of a 260-byte buffer.
        /// If the lookup throws, it returns an empty string.
        /// </summary>
        private static string GetErrorString(SdpErr error)
        {
            byte[] buffer = new byte[260];
            string errorStr = string.Empty;
            GCHandle handle = default(GCHandle);

            try
            {
                handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                GetErrorString(error, handle.AddrOfPinnedObject(), buffer.Length);
                errorStr = Marshal.PtrToStringAnsi(handle.AddrOfPinnedObject());
            }
            catch { }
            finally
            {
                handle.Free();
            }

            return errorStr;
        }

        /// <summary>
        /// Fetches one info item as ASCII text up to the first NUL. It throws on any non-success
        /// code, so callers only ever see Success returned. infoStr is set before that throw.
        /// </summary>
        private static SdpErr GetDevInfo(int devNum, CsaDevInfo infoType,out string infoStr)
        {
            byte[] infoBuff = new byte[260];
            var err = SdpErr.Success ;
            int i = 0;
            Array.Clear(infoBuff, 0, infoBuff.Length);

            err = GetDevInfo(devNum, infoType, infoBuff, infoBuff.Length);

            for (i = 0; i < infoBuff.Length; i++)
            {
                if (infoBuff[i] == 0)
                {
                    break;
                }
            }

            Array.Resize(ref infoBuff, i);

            infoStr = System.Text.Encoding.ASCII.GetString(infoBuff);
            
            if(err != SdpErr.Success)
            {
                throw new InvalidOperationException("SDPERR: " + GetErrorString(err));
            }

            return err;
        }
    }

    #region SDP class

    /// <summary>
    /// Snapshot of one discovered controller, filled in by GetSdpInfo.
    /// </summary>
    internal class SdpInfo
    {
        /// <summary>
        /// One bit per type, so types can be combined into a set. Any has every bit set.
        /// </summary>
        [Flags]
        internal enum ControllerType : uint
        {
            None = 0,
            SDPB   = 1 << 0,
            SDPB64 = 1 << 2,
            SDPS   = 1 << 3,
            HADv6  = 1 << 4,
            DPG3   = 1 << 5,
            PSMSDP = 1 << 6,
            CustomSDP = 1 << 7,
            HADv6FMC  = 1 << 8,
            SDPH1   = 1 << 9,
            ADS7V1  =1 << 10,
            MSeriesArm = 1 << 11,
            ADS7V2  = 1 << 12,
            ADS8V1  = 1 << 13,
            CABLE2Z = 1 << 14,
            ADS8V2  = 1 << 15,
            ADS9V1  = 1 << 16,
            ADS9V2  = 1 << 17,
            ADS10V1 = 1 << 18,
            SDPK1   = 1 << 19,
            HsdacEvalBoard = 1 << 20,
            ADS8V3 = 1 << 21,
            Any = 0xFFFFFFFF,
        }

        public SdpInfo()
        {
        }

        public int DeviceNumber { get; internal set; }
        public string DeviceInstancePath { get; internal set; } = string.Empty;
        public int Pid { get; internal set; }
        public int Vid { get; internal set; }

        public SdpInfo.ControllerType Type { get; internal set; }

        public string SapCode { get; internal set; }
        public ulong MacAddress { get; internal set; }
    }

    #endregion //SDP class
}
