/*
 * Runs a tray app that links a local secure WebSocket server speaking JSON-RPC 2.0 to a serial
 * device, which it finds by probing COM ports. A background thread keeps scanning COM1 to COM254
 * until a port echoes a fixed probe frame, then attaches onDataReceived. That handler splits
 * incoming bytes into length-prefixed packets and, once notifications are started, forwards each
 * one as a "characteristicDidChange" request over the single active WebSocket. Socket messages
 * pass through OnMessage, DidReceiveMessage, DidReceiveRequest and DidReceiveCall, whose handlers
 * write frames to the port and reply through completion callbacks. The serial thread, the serial
 * event thread and the socket callbacks share mSP, mConnectedWEBSocket, mStartNotification,
 * mConnectMessageRecv and mGroupIdx.
 */
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using PingPongScratchLinkDongle.Properties;
using System.Timers;
using System.Media;

namespace PingPongScratchLinkDongle
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Tray icon whose tooltip UpdateIconText refreshes when a session opens or closes;
        /// PrepareToClose hides it.
        /// </summary>
        private readonly NotifyIcon _icon;
        /// <summary>
        /// The one port object used by the scan thread, the receive handler and the JSON-RPC
        /// handlers; the scan loop reconfigures and reopens it whenever it is closed.
        /// </summary>
        SerialPort mSP = new System.IO.Ports.SerialPort();
        /// <summary>
        /// Restarted whenever a packet with byte 5 equal to 0xC8 and byte 6 equal to 0xB8 arrives;
        /// its elapsed handler only stops it and logs.
        /// </summary>
        private static System.Timers.Timer aTimer;
        /// <summary>
        /// Set by Discover from the first filter's GroupId; when greater than zero it overwrites
        /// byte 2 of solo connect frames and of rewritten multirole frames.
        /// </summary>
        private int mGroupIdx = 0;
        /// <summary>
        /// States stored in nUARTStatus by runManagerUART; CONNECTED tells the loop that a session
        /// existed, so the socket is closed when the port drops.
        /// </summary>
        private int STATUS_UART_NONE = 0;
        private int STATUS_UART_CONNECTING = 1;
        private int STATUS_UART_CONNECTED = 2;
        private int STATUS_UART_DISCONNECTED = 3;
        private int nUARTStatus = 0;
        /// <summary>
        /// Tracks whether onDataReceived is subscribed, so it is removed exactly once before a
        /// rescan and not added twice.
        /// </summary>
        bool isSetRecvHandle = false;
        /// <summary>
        /// Gates forwarding of serial packets; startNotifications sets it, and stopNotifications,
        /// connect, socket open and socket close clear it.
        /// </summary>
        bool mStartNotification = false;
        /// <summary>
        /// Parse offset within the current work array; it is reset to zero whenever a handler call
        /// returns, so the next read lands at the start of mSPRecvBuffer.
        /// </summary>
        int mSPRecvBufferCurPos = 0;
        /// <summary>
        /// Source of ids for outgoing requests that expect a reply; GetNextId post-increments it,
        /// so the first id is 0.
        /// </summary>
        private uint _nextId;
        /// <summary>
        /// Created and started in the constructor and loops forever; the process ends through
        /// Environment.Exit.
        /// </summary>
        System.Threading.Thread threadRunManager;
        /// <summary>
        /// Raw read buffer; a single read takes at most 4096 bytes minus the current offset.
        /// </summary>
        byte[] mSPRecvBuffer = new byte[4096];
        /// <summary>
        /// Sent as serviceId and characteristicId in every forwarded packet notification.
        /// </summary>
        string mServiceUUID = "6e400001-b5a3-f393-e0a9-e50e24dcca9e";
        string mNotificationCharacteristicUUID = "6e400003-b5a3-f393-e0a9-e50e24dcca9e";
        /// <summary>
        /// Callbacks for outgoing requests keyed by their id; SendRemoteRequest adds them and
        /// DidReceiveResponse looks them up.
        /// </summary>
        private readonly Dictionary<uint, Func<JToken, JsonRpcException, Task>> _completionHandlers = new Dictionary<uint, Func<JToken, JsonRpcException, Task>>();
        /// <summary>
        /// The single active session; null when none. Several loops poll it until OnClose sets it
        /// back to null.
        /// </summary>
        private Fleck.IWebSocketConnection mConnectedWEBSocket = null;
        /// <summary>
        /// Count-one semaphore that serializes socket open handling and message processing, so a
        /// session swap never interleaves with a request.
        /// </summary>
        private readonly SemaphoreSlim _socketLock = new SemaphoreSlim(1);
        /// <summary>
        /// Bytes held back between receive calls: reads shorter than 9 bytes, or the tail of a
        /// packet that is not complete yet.
        /// </summary>
        List<byte> tempBuffer = new List<byte>();
        private WebSocketServer _server = null;
        /// <summary>
        /// Set by the receive handler when a connect acknowledgement packet arrives; the "connect"
        /// call polls it.
        /// </summary>
        bool mConnectMessageRecv = false;

        /// <summary>
        /// Builds the tray icon and menu, starts the serial scan thread, creates the timer without
        /// starting it, and starts the WebSocket server. The icon must exist before UpdateIconText
        /// runs.
        /// </summary>
        private App()
        {
            var version = typeof(App).Assembly.GetName().Version;
            // Title plus assembly version; this text is what OnAppVersionClicked copies.
            var menuTitle = string.Format("{0} {1}", PingPongScratchLinkDongle.Properties.Resources.AppTitle, version);

            // Create context menu
            _icon = new NotifyIcon
            {
                Icon = PingPongScratchLinkDongle.Properties.Resources.NotifyIcon,
                Text = PingPongScratchLinkDongle.Properties.Resources.AppTitle,
                Visible = true,
                ContextMenuStrip = new ContextMenuStrip
                {
                    Items =
                    {
                        new ToolStripMenuItem(menuTitle, null, OnAppVersionClicked)
                        {
                            ToolTipText = "Copy version to clipboard"
                          },
                        new ToolStripSeparator(),
                        new ToolStripMenuItem("E&xit", null, OnExitClicked)
                    },
                    ShowItemToolTips = true
                }
                
            };
            // No session exists yet, so this sets the plain title.
            UpdateIconText();

            threadRunManager = new System.Threading.Thread(new System.Threading.ThreadStart(runManagerUART));
            threadRunManager.Start();

            // 5000 ms interval; onDataReceived starts it, not the constructor.
            aTimer = new System.Timers.Timer(5000);
            aTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);

            // Runs last; if the port is taken it may show a message and end the process.
            runWCS();
        }

        /// <summary>
        /// Hides the icon so it does not linger in the tray after exit, and disposes the server so
        /// it stops listening.
        /// </summary>
        private void PrepareToClose()
        {
            _icon.Visible = false;

            if(_server != null)
            {
                _server.Dispose();
            }
        }

        private void OnExitClicked(object sender, EventArgs e)
        {
            PrepareToClose();
            // Ends the process, including the foreground scan thread that would otherwise keep it
            // alive.
            Environment.Exit(0);
        }

       

        private void OnAppVersionClicked(object sender, EventArgs e)
        {
            // The sender is the title menu item, so its text is the title with the version.
            System.Windows.Forms.Clipboard.SetText(((ToolStripItem)sender).Text);
        }

        internal void UpdateIconText()
        {
            var text = PingPongScratchLinkDongle.Properties.Resources.AppTitle;
            // Only one session can exist, so the count is fixed at one.
            if (mConnectedWEBSocket != null) { text += Environment.NewLine + " 1 active session"; }            
            _icon.Text = text;
        }

       

        /// <summary>
        /// Same cleanup as the Exit menu item when the application shuts down normally.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            PrepareToClose();
        }

        /// <summary>
        /// Configures 115200 baud, 8 data bits and DTR, then opens the named port. Any exception,
        /// such as a missing or busy port, gives false.
        /// </summary>
        private bool canOpenThenOpenIt(string strPortName)
        {
            try
            {
                mSP.BaudRate = 115200;
                mSP.DataBits = 8;
                mSP.PortName = strPortName;
                mSP.DtrEnable = true;
                mSP.Open();
            }
            catch
            {
                return false;
            }

            if (mSP.IsOpen)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Polls every 200 ms and does nothing while the port is open. When it finds the port
        /// closed, it closes any session left from a previous connection, unsubscribes the handler
        /// and probes ports in order until one passes.
        /// </summary>
        private void runManagerUART()
        {
            nUARTStatus = STATUS_UART_NONE;

            while (true)
            {
                System.Threading.Thread.Sleep(200);

                try
                {
                    //port open check
                    if (mSP.IsOpen == false)
                    {
                        if (nUARTStatus == STATUS_UART_CONNECTED)
                        {
                            if(mConnectedWEBSocket != null)
                            {
                                mConnectedWEBSocket.Close();

                                // Waits until OnClose clears the field, so a new session cannot
                                // start against the old port state.
                                while (mConnectedWEBSocket != null)
                                {
                                    System.Threading.Thread.Sleep(300);
                                }
                            }
                        }

                        nUARTStatus = STATUS_UART_CONNECTING;

                        if (isSetRecvHandle == true)
                        {
                            isSetRecvHandle = false;
                            mSP.DataReceived -= onDataReceived;
                        }

                        // Tries COM1 through COM254. The && runs the probe only on a port that
                        // opened, and a failed probe closes the port so mSP can try the next name.
                        for (int i = 1; i < 255; i++)
                        {
                            if (canOpenThenOpenIt("COM" + i) && CheckIsPingPong())
                            {
                                // Clears the 800 ms timeouts set by the probe, so later reads and
                                // writes block without limit.
                                mSP.ReadTimeout = -1;
                                mSP.WriteTimeout = -1;

                                // Subscribed only after the probe, so the handler does not take
                                // the probe's echo bytes.
                                mSP.DataReceived += onDataReceived;

                                isSetRecvHandle = true;
                                nUARTStatus = STATUS_UART_CONNECTED;
                                SystemSounds.Beep.Play();
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged and the loop goes on to the next poll.
                    Console.WriteLine(e.ToString());
                }
            }
        }

        /// <summary>
        /// Matches only 11-byte frames with fixed bytes at indexes 0, 1, 2, 3 and 6; byte 2 must be
        /// 0xFF, so frames already rewritten with a group do not match again.
        /// </summary>
        private bool isSetMultiroleInAction(byte[] bData)
        {
            if (bData.Length != 11)
                return false;

            if (bData[0] != 0xFF ||
                bData[1] != 0xFF ||
                bData[2] != 0xFF ||
                bData[3] != 0xAA ||
                bData[6] != 0xAD)
            {
                return false;
            }
            return true;
        }
        private byte[] ChangeMultiroleInAction(byte[] bData, int nFirst, int nSecond)
        {
            // Packs nFirst into the high nibble and nSecond into the low nibble; Write passes 0
            // and 0, giving 0x00. The caller's array is changed in place.
            bData[2] = (byte)((nFirst << 4) | (nSecond));
            return bData;
        }
        private byte[] getPingPongEchoDriverData()
        {
            // Probe frame; CheckIsPingPong requires the device to send back these 11 bytes
            // exactly.
            byte[] bData = new byte[11];

            bData[0] = 0xDD;
            bData[1] = 0xDD;
            bData[2] = 0xDD;
            bData[3] = 0xDD;
            bData[4] = 0x00;
            bData[5] = 0x01;
            bData[6] = 0xDA;
            bData[7] = 0x00;
            bData[8] = 0x0B;
            bData[9] = 0x00;
            bData[10] = 0x0D;

            return bData;
        }
        private byte[] getShutDown()
        {
            // Ten-byte frame written when a session closes while the port is open.
            byte[] bData = new byte[10];

            bData[0] = 0xFF;
            bData[1] = 0xFF;
            bData[2] = 0xFF;
            bData[3] = 0xFF;
            bData[4] = 0x00;
            bData[5] = 0x00;
            bData[6] = 0xA8;
            bData[7] = 0x00;
            bData[8] = 0x0A;
            bData[9] = 0x01;

            return bData;
        }

        /// <summary>
        ///  핑퐁 Solo버전
        /// </summary>
        /// <returns></returns>
        private byte[] getConnectDataForSolo()
        {
            // Bytes 7 and 8 give the length 11, matching how onDataReceived reads sizes. With a
            // group of 18 (from GroupId "12"), byte 2 becomes 0x12.
            byte[] bData = new byte[11];

            bData[0] = 0xDD;
            bData[1] = 0xDD;
            bData[2] = 0x00;
            bData[3] = 0x00;
            bData[4] = 0x00;
            bData[5] = 0x00;
            bData[6] = 0xDA;
            bData[7] = 0x00;
            bData[8] = 0x0B;
            bData[9] = 0x00;
            bData[10] = 0x00;
            if (mGroupIdx > 0)
            {
                bData[2] = (byte)mGroupIdx;
            }
            return bData;
        }

        private byte[] getPauseDataForSolo()
        {
            // Ten-byte frame whose bytes 7 and 8 give its length of 10.
            byte[] bPauseData = new byte[10];

            bPauseData[0] = 0xFF;
            bPauseData[1] = 0xFF;
            bPauseData[2] = 0x00;
            bPauseData[3] = 0xFF;
            bPauseData[4] = 0x00;
            bPauseData[5] = 0x00;
            bPauseData[6] = 0xC0;
            bPauseData[7] = 0x00;
            bPauseData[8] = 0x0A;
            bPauseData[9] = 0x01;

            return bPauseData;
        }
        private byte[] getPingPongSetMultiroleInAction(int nFirst, int nEnd, int nCount)
        {
            byte[] bData = new byte[11];

            bData[0] = 0xFF;
            bData[1] = 0xFF;
            // For example, (1, 3, 2) gives 0x13 here and 0x20 in byte 4.
            bData[2] = (byte)((nFirst << 4) | (nEnd));
            bData[3] = 0xAA;
            bData[4] = (byte)((nCount << 4));
            bData[5] = 0x00;
            bData[6] = 0xAD;
            bData[7] = 0x00;
            bData[8] = 0x0B;
            bData[9] = 0x0a;
            bData[10] = 0x0D;

            return bData;
        }

        private byte[] disconnectDongleData()
        {
            // Written by disconnect after the session socket has closed.
            byte[] bData = new byte[11];

            bData[0] = 0xDD;
            bData[1] = 0xDD;
            bData[2] = 0xDD;
            bData[3] = 0xDD;
            bData[4] = 0x00;
            bData[5] = 0x00;
            bData[6] = 0xDA;
            bData[7] = 0x00;
            bData[8] = 0x0B;
            bData[9] = 0x00;
            bData[10] = 0xcd;

            return bData;
        }

        /// <summary>
        /// Writes the probe with 800 ms timeouts, reads 11 bytes back one at a time and compares
        /// them. A write error, read timeout or mismatch closes the port and returns false, so the
        /// port stays open only when the check passes.
        /// </summary>
        private bool CheckIsPingPong()
        {
            int nRepeat = 11;
            int nResult = 0;
            byte[] bData;
            byte[] bReadData = new byte[11];

            bData = getPingPongEchoDriverData();
            try
            {
                mSP.ReadTimeout = 800;
                mSP.WriteTimeout = 800;
                System.Console.WriteLine(" mSP.write():" + BitConverter.ToString(bData).Replace("-", ",") + "/" + bData.Length);
                mSP.Write(bData, 0, bData.Length);
            }
            catch (Exception e)
            {
                System.Console.WriteLine("mSP.Error():" + e.ToString());
                mSP.Close();
                return false;
            }

            while (nRepeat != 0)
            {
                try
                {
                    // The offset 11 - nRepeat fills indexes 0 to 10 in order; a zero-byte read
                    // leaves nRepeat unchanged and the loop retries.
                    nResult = mSP.Read(bReadData, 11 - nRepeat, 1);

                    if (nResult != 0)
                    {
                        nRepeat -= nResult;
                    }
                }
                catch (Exception)
                {
                    mSP.Close();
                    return false;
                }
            }

            for (int i = 0; i < 11; i++)
            {
                if (bData[i] != bReadData[i])
                {
                    mSP.Close();
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// True only for an 11-byte packet with 0xDA at index 6 and 0xC0 at index 9; the receive
        /// handler then tears the session down.
        /// </summary>
        private bool checkDisconnectMessage(byte[] ReadData)
        {
            if (ReadData.Length != 11)
            {
                return false;
            }
            if (ReadData[6] == 0xda && ReadData[9] == 0xc0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same shape as the disconnect check but with 0xC1 at index 9; the handler sets
        /// mConnectMessageRecv, which the "connect" call waits for.
        /// </summary>
        private bool checkConnectMessage(byte[] ReadData)
        {
            if (ReadData.Length != 11)
            {
                return false;
            }
            if (ReadData[6] == 0xda && ReadData[9] == 0xc1)
            {
                return true;
            }

            return false;
        }

        private void NotificationDataMakeAndSend(byte[] bReadData)
        {
            var data = new JObject();
            data.Add(new JProperty("serviceId", mServiceUUID));
            data.Add(new JProperty("characteristicId", mNotificationCharacteristicUUID));
            // EncodingHelpers.EncodeBuffer is given the packet and "base64" to fill in the payload
            // fields of data.
            EncodingHelpers.EncodeBuffer(bReadData, "base64", data);
            // No completion is passed, so the request goes out without an id and no reply is
            // tracked.
            SendRemoteRequest("characteristicDidChange", data);
        }

        /// <summary>
        /// Runs on the serial event thread. Prepends held-back bytes, needs at least 9 bytes, then
        /// walks packets whose length is bytes 7 and 8 read big-endian, counted from the packet
        /// start.
        /// </summary>
        private void onDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int nCount = 0;
            int nSize = 0;
            try
            {
                nCount = mSP.Read(mSPRecvBuffer, mSPRecvBufferCurPos, mSPRecvBuffer.Length - mSPRecvBufferCurPos);
            }
            catch
            {
                System.Console.WriteLine("Serial port read error");
                mSPRecvBufferCurPos = 0;
                return;
            }

            byte[] bReadWorkData = new byte[nCount];


            for (int k = 0; k < nCount; k++)
            {
                bReadWorkData[k] = mSPRecvBuffer[mSPRecvBufferCurPos + k];
            }

            // Earlier leftovers go first so a packet split across two events is rebuilt in order.
            if (tempBuffer.Count > 0)
            {
                Console.WriteLine("add buffer==================");
                tempBuffer.AddRange(bReadWorkData);
                bReadWorkData = tempBuffer.ToArray();
                nCount = bReadWorkData.Length;
                tempBuffer.Clear();
                mSPRecvBufferCurPos -= tempBuffer.Count;
            }

            // Fewer than 9 bytes cannot yet expose the size bytes at indexes 7 and 8, so
            // everything is held for the next event.
            if (nCount < 9)
            {
                tempBuffer.AddRange(bReadWorkData);
                return;
            }

            System.Console.WriteLine("Cpos," + mSPRecvBufferCurPos.ToString("D2")
                     + ",Read," + nCount.ToString("D2")
                     + ",Orig," + BitConverter.ToString(bReadWorkData).Replace("-", ","));


            // Continues while the next packet's size bytes lie inside the data: offset + 8 must be
            // below nCount.
            while (mSPRecvBufferCurPos + 8 < nCount)
            {
                // For example, 0x00 and 0x0B give 0 * 256 + 11 = 11.
                nSize = bReadWorkData[7 + mSPRecvBufferCurPos] * 256 + bReadWorkData[8 + mSPRecvBufferCurPos];
                // A size outside 9 to 100 makes the stream unusable; this read is dropped and
                // nothing is held back.
                if (nSize < 9 || 100 < nSize)
                {
                    System.Console.WriteLine("Err : Invalid packet size");
                    mSPRecvBufferCurPos = 0;
                    return;
                }
                // Packet not fully arrived; the code after the loop holds it back.
                if (mSPRecvBufferCurPos + nSize > nCount)
                {
                    break;
                }


                //241221 헤더정보가 없는 SIZE가 17인경우 무시하도록함.
                //DATA[0] = 0xDD
                //DATA[1] = 0xDD
                //DATA[2] = 0x00
                //DATA[3] = 0xFF
                //DATA[4] = 0x00
                //DATA[5] = 0x00
                //DATA[6] = 0xDA
                //DATA[7] = 0x00
                //DATA[8] = 0x11
                //DATA[9] = 0xCA
                //#29		OK
                //DATA[10] = 0x00
                //DATA[11] = 0x00
                //DATA[12] = 0x00
                //DATA[13] = 0x00
                //DATA[14] = 0x00
                //DATA[15] = 0x00
                //DATA[16] = 0x00
                //DATA[17] = 0x0D
                if (mSPRecvBufferCurPos<nSize && mSPRecvBufferCurPos == 15 && nSize == 17 &&  bReadWorkData[9 + mSPRecvBufferCurPos]==0xca)
                {
                    mSPRecvBufferCurPos = 0;
                    return;
                }
                byte[] bReadData = new byte[nSize];
                Array.Copy(bReadWorkData, mSPRecvBufferCurPos, bReadData, 0, nSize);

                System.Console.WriteLine("Cpos," + mSPRecvBufferCurPos.ToString("D2")
                     + ",Size," + nSize.ToString("D2")
                     + ",Send," + BitConverter.ToString(bReadData).Replace("-", ","));

                // Advanced before the checks below, so a packet that returns early still counts as
                // consumed.
                mSPRecvBufferCurPos += nSize;

                if (bReadData[5] == 0xc8 && bReadData[6] == 0xB8)
                {
                    // Stop then Start restarts the 5 s countdown from this packet.
                    aTimer.Stop();
                    aTimer.Start();
                }

                if (checkConnectMessage(bReadData))
                {
                    mConnectMessageRecv = true;
                }

                if (checkDisconnectMessage(bReadData))
                {
                    // Closes the session and sends the disconnect frame; the rest of this read is
                    // discarded.
                    disconnect();
                    mSPRecvBufferCurPos = 0;
                    return;
                }


                // Packets are parsed and consumed even when notifications are off; they are only
                // not forwarded.
                if (mStartNotification)
                {
                    NotificationDataMakeAndSend(bReadData);
                }
            }

            // For example, 20 bytes holding an 11-byte packet and a second packet whose size bytes
            // say 11: the second does not fit, so 9 bytes are held back.
            if (mSPRecvBufferCurPos < nCount)
            {
                tempBuffer.AddRange(bReadWorkData.Skip(mSPRecvBufferCurPos).Take((nCount - mSPRecvBufferCurPos)));
            }
            mSPRecvBufferCurPos = 0;
        }

        #region WCS
        /// <summary>
        /// Serves wss on the loopback address, port 20110, using a certificate from the resources,
        /// and restarts listening after errors.
        /// </summary>
        private void runWCS()
        {
            FleckLog.Level = LogLevel.Debug;

            X509Certificate2 websocketsCert = new X509Certificate2(PingPongScratchLinkDongle.Properties.Resources.WssCertificate, "CERTIFICATE_PASSWORD");
            _server = new WebSocketServer("wss://127.0.0.1:20110")
            {
                RestartAfterListenError = true,
                Certificate = websocketsCert
            };
            try
            {
                _server.Start(socket =>
                {
                    // Runs under _socketLock. Turns notifications off, closes any existing session
                    // and waits for its OnClose, pauses 3 s, then makes this socket the active
                    // one.
                    socket.OnOpen = () =>
                    {
                        try
                        {
                            _socketLock.Wait();
                            mStartNotification = false;
                            if (mConnectedWEBSocket != null)
                            {
                                mConnectedWEBSocket.Close();

                                while(mConnectedWEBSocket != null)
                                {
                                    System.Threading.Thread.Sleep(300);
                                }
                                Thread.Sleep(3000);
                            }
                            this.mConnectedWEBSocket = socket;                            
                            UpdateIconText();
                        }
                        finally
                        {
                            _socketLock.Release();
                        }
                    };
                    // Does not take _socketLock, so OnOpen's wait loop, which holds the lock, can
                    // see the field cleared. Errors, including failed shutdown writes, are
                    // ignored.
                    socket.OnClose = () =>
                    {
                        try
                        {
                            mStartNotification = false;
                            this.mConnectedWEBSocket = null;
                            UpdateIconText();
                            if (mSP != null && mSP.IsOpen)
                            {
                                mSP.Write(getShutDown(), 0, 10);
                            }
                        }catch
                        {
                        }
                    };
                    // Each message goes through OnMessage, which serializes it with socket opens.
                    socket.OnMessage = async message => await OnMessage(message);
                });
            }
            catch (SocketException ex)
            {
                // AccessDenied and AddressAlreadyInUse are treated as a second instance: show a
                // message and exit. Other socket errors are rethrown.
                switch (ex.SocketErrorCode)
                {
                    case SocketError.AccessDenied:
                        OnAddressInUse();
                        break;
                    case SocketError.AddressAlreadyInUse:
                        OnAddressInUse();
                        break;
                    default:
                        throw;
                }
            }
        }

        /// <summary>
        /// Holds the lock for the whole request. Replies go to whichever socket is active when they
        /// are sent, and send failures are ignored.
        /// </summary>
        public async Task OnMessage(string message)
        {
            try
            {
                _socketLock.Wait();
                await DidReceiveMessage(message, async response =>
                {
                    try
                    {
                        await mConnectedWEBSocket.Send(response);
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            finally
            {
                _socketLock.Release();
            }
        }

        #endregion WCS

        #region Json-RpcReceive
        /// <summary>
        /// The ternary adds result or error, never both; for example
        /// {"jsonrpc":"2.0","id":5,"result":null}.
        /// </summary>
        private JObject MakeResponse(JToken responseId, JToken result, JsonRpcException error)
        {
            return new JObject
            {
                new JProperty("jsonrpc", "2.0"),
                new JProperty("id", responseId),
                error == null
                    ? new JProperty("result", result)
                    : new JProperty("error", JObject.FromObject(error))
            };
        }
        /// <summary>
        /// Parses one message, sends requests to DidReceiveRequest and replies to
        /// DidReceiveResponse, and turns every failure into a JSON-RPC error reply carrying the
        /// request id.
        /// </summary>
        private async Task DidReceiveMessage(string message, Func<string, Task> sendResponseText)
        {
            JToken responseId = null;

            async Task SendResponseInternal(JToken result, JsonRpcException error)
            {
                var response = MakeResponse(responseId, result, error);
                var responseText = JsonConvert.SerializeObject(response);
                await sendResponseText(responseText);
            }

            // Use this to report errors encountered while processing the response if
            // the ID value is present and valid.
            async Task SendJsonResult(JToken result, JsonRpcException error)
            {
                try
                {
                    await SendResponseInternal(result, error);
                }
                catch (Exception)
                {
                    // If we encounter an error during serialization that may be due to values
                    // supplied by the ScratchLink portion that were invalid (such as embedded
                    // invalid UTF-16 surrogates), report an InternalError back instead.
                    try
                    {
                        await SendResponseInternal(null, JsonRpcException.ApplicationError(
                            "Could not encode response"));
                    }
                    catch (Exception)
                    {
                        // Ignore errors to try to send the error in the try-catch above.
                    }
                }
            }

            // Use this utility function to push JSON results in both success and error cases.
            async Task SendJsonSuccessResponse(JToken result) =>
                await SendJsonResult(result, null);

            try
            {
                JObject request = JObject.Parse(message);
                // Captured before validation, so even a version error reply carries the caller's
                // id.
                responseId = request["id"];
                if ((string)request["jsonrpc"] != "2.0")
                {
                    throw JsonRpcException.InvalidRequest("unrecognized JSON-RPC version string");
                }
                // A "method" field marks an incoming request; a "result" or "error" field marks a
                // reply to one of this side's requests.
                if (request["method"] != null)
                {
                    await DidReceiveRequest(request, SendJsonSuccessResponse);
                }
                else if (request["result"] != null || request["error"] != null)
                {
                    await DidReceiveResponse(request);
                }
                else
                {
                    throw JsonRpcException.InvalidRequest(
                        "message is neither request nor response");
                }
            }
            catch (JsonRpcException ex)
            {
                // Covers errors thrown by handlers, including the error that the completion in
                // DidReceiveRequest rethrows.
                await SendJsonResult(null, ex);
            }
            catch (Exception ex)
            {
                // Any other exception becomes an application error whose text includes the
                // exception.
                JsonRpcException exception = JsonRpcException.ApplicationError(
                    string.Format("Unhandled error encountered during call: {0}", ex));
                await SendJsonResult(null, exception);
            }
        }

        private uint GetNextId()
        {
            return _nextId++;
        }
        /// <summary>
        /// Requires a non-blank string method. Missing params become an empty object. The
        /// completion throws any error, so it reaches DidReceiveMessage's catch as an error reply.
        /// </summary>
        private async Task DidReceiveRequest(
            JObject request, Func<JToken, Task> sendResult)
        {
            string method = request["method"]?.ToObject<string>();
            if (string.IsNullOrWhiteSpace(method))
            {
                throw JsonRpcException.InvalidRequest("method value missing or not a string");
            }

            JObject parms = request["params"]?.ToObject<JObject>() ?? new JObject();

            await DidReceiveCall(method, parms, async (result, error) =>
            {
                if (error != null)
                {
                    throw error;
                }
                await sendResult(result);
            });
        }
        /// <summary>
        /// Fire-and-forget async void. With a completion, it assigns an id and registers the
        /// handler; without one, no id is sent. Send failures, including when no socket is active,
        /// are swallowed.
        /// </summary>
        private async void SendRemoteRequest(
            string method, JObject parameters,
            Func<JToken, JsonRpcException, Task> completion = null)
        {
            var message = new JObject(
                new JProperty("jsonrpc", "2.0"),
                new JProperty("method", method)
            );

            if (parameters != null)
            {
                message.Add("params", parameters);
            }

            if (completion != null)
            {
                var id = GetNextId();
                message.Add("id", id);
                _completionHandlers.Add(id, completion);
            }

            try
            {
                string text = JsonConvert.SerializeObject(message);
                await mConnectedWEBSocket.Send(text);
            }
            catch (Exception)
            {
            }
        }
        #endregion Json-RpcReceive

        #region Json-RpcCall
        /// <summary>
        /// Decodes the payload through EncodingHelpers.DecodeBuffer. A matching multirole frame
        /// gets byte 2 zeroed, then set to the group index if one exists, before writing. The byte
        /// count written is the result.
        /// </summary>
        private async Task<JToken> Write(JObject parameters)
        {
            byte[] bData = EncodingHelpers.DecodeBuffer(parameters);
            if (isSetMultiroleInAction(bData) == true)
            {
                bData = ChangeMultiroleInAction(bData, 0, 0);
                if (mGroupIdx > 0)
                {
                    bData[2] = (byte)mGroupIdx;
                }
            }
            mSP.Write(bData, 0, bData.Length);

            return bData.Length;
        }

        /// <summary>
        /// Requires at least one filter. The first filter's GroupId gives the group index, its
        /// first digit times 16 plus the remaining digits: "12" gives 16 + 2 = 18 and "05" gives 5.
        /// Parse errors leave 0.
        /// </summary>
        private void Discover(JObject parameters)
        {
            JArray filters = parameters["filters"]?.ToObject<JArray>();

            if (filters == null || filters.Count < 1)
            {
                throw JsonRpcException.InvalidParams("discovery request must include filters");
            }

            List<BLEScanFilter> scanFilter = filters.Select(filter =>
                new BLEScanFilter(filter)).ToList();


            int nGroupIdx = 0;
            try
            {
                if (scanFilter[0].GroupId != "")
                {
                    int nMain = int.Parse(scanFilter[0].GroupId.Substring(0, 1));
                    int nSub = int.Parse(scanFilter[0].GroupId.Substring(1));

                    if (nMain > 0)
                    {
                        nMain = nMain * 16;
                    }
                    nGroupIdx = nMain + nSub;
                }
            }
            catch
            {

            }

            // Assigned before the name checks below, so a request that is then rejected still
            // changes the group index.
            mGroupIdx = nGroupIdx;

            // Every filter must be non-empty, and the first filter's NamePrefix must contain
            // "PINGPONG".
            if (scanFilter.Any(filter => filter.IsEmpty))
            {
                throw JsonRpcException.InvalidParams("NamePrefix must be Exist!! in this pingpongdongle");
            }
            if (scanFilter[0].NamePrefix.Contains("PINGPONG") == false)
            {
                throw JsonRpcException.InvalidParams("NamePrefix must be PINGPONG!! in this pingpongdongle");
            }

        }
        /// <summary>
        /// Dispatches the supported methods; the completion replies to the caller, and unknown
        /// names raise MethodNotFound.
        /// </summary>
        private async Task DidReceiveCall(
            string method, JObject parameters, Func<JToken, JsonRpcException, Task> completion)
        {
            switch (method)
            {
                case "discover":
                    {
                        Discover(parameters);
                        // The discover reply goes out before didDiscoverPeripheral, which
                        // announces a fixed name, RSSI and peripheral id.
                        await completion(null, null);
                        var parametersDid = new JObject
                        {
                            new JProperty("name", new JValue("PINGPONGDONGLE")),
                            new JProperty("rssi", new JValue(120)),
                            new JProperty("peripheralId", new JValue(1234567890)),
                        };
                        SendRemoteRequest("didDiscoverPeripheral", parametersDid);
                        break;
                    }
                case "connect":
                    {
                        mStartNotification = false;
                        // Only a request with a "Solo" parameter sends the connect frame and
                        // waits; otherwise connect succeeds at once.
                        var dataSolo = parameters["Solo"];
                        if (dataSolo != null)
                        {
                            mConnectMessageRecv = false;
                            mSP.Write(getConnectDataForSolo(), 0, 11);
                            int nTimeout = 0;
                            // Polls up to 100 times at 300 ms, about 30 s, for the receive handler
                            // to see the acknowledgement; nTimeout reaches 100 only if none came.
                            for (nTimeout = 0; nTimeout < 100; nTimeout++)
                            {
                                if (mConnectMessageRecv == true)
                                {
                                    mConnectMessageRecv = false;
                                    break;
                                }
                                Thread.Sleep(300);
                            }
                            if (nTimeout == 100)
                            {
                                throw JsonRpcException.ApplicationError("failed to Connect");
                            }
                        }
                        await completion(null, null);
                        break;
                    }
                case "write":
                    {
                        // Replies with the number of bytes written.
                        var result = await Write(parameters);
                        await completion(result, null);
                    }
                    break;
                case "startNotifications":
                    {
                        mStartNotification = true;
                        await completion(null, null);
                        break;
                    }
                case "stopNotifications":
                    {
                        mStartNotification = false;
                        await completion(null, null);
                        break;
                    }
                default:
                    throw JsonRpcException.MethodNotFound(method);
            }
        }
        /// <summary>
        /// The reply id must convert to uint and match a registered handler. An error field is
        /// converted and passed to the handler, otherwise the result is. An exception from the
        /// handler becomes an application error.
        /// </summary>
        private async Task DidReceiveResponse(JObject response)
        {
            uint? requestId = response["id"]?.ToObject<uint?>();
            if (requestId == null)
            {
                throw JsonRpcException.InvalidRequest("response ID value missing or wrong type");
            }

            Func<JToken, JsonRpcException, Task> completion;
            if (!_completionHandlers.TryGetValue((uint)requestId, out completion))
            {
                throw JsonRpcException.InvalidRequest(
                    "response ID does not correspond to any open request");
            }

            JsonRpcException convertedError = response["error"]?.ToObject<JsonRpcException>();
            try
            {
                if (convertedError != null)
                {
                    await completion(null, convertedError);
                    return;
                }

                JToken result = response["result"];
                await completion(result, null);
            }
            catch (Exception)
            {
                string message = string.Format(
                    "exception encountered while handling response {0}", requestId);
                throw JsonRpcException.ApplicationError(message);
            }
        }
        #endregion Json-RpcCall

        #region ExternFunction

        /// <summary>
        /// Cleans up first so the icon goes away, shows a blocking error box, then exits with code
        /// 1.
        /// </summary>
        private void OnAddressInUse()
        {
            PrepareToClose();
            string caption = "ScratchDongle";
            string message = "Scratch Dongle Link is already running.\nScratch Dongle Link가 이미 실행중입니다.";
            System.Windows.Forms.MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error); Environment.Exit(1);
        }

        /// <summary>
        /// Does nothing without a session. Otherwise it closes the socket, waits for OnClose to
        /// clear it, pauses 1 s, then sends the disconnect frame.
        /// </summary>
        private void disconnect()
        {
            if (mConnectedWEBSocket != null)
            {
                mConnectedWEBSocket.Close();
                while (mConnectedWEBSocket != null)
                {
                    System.Threading.Thread.Sleep(300);
                }

                System.Threading.Thread.Sleep(1000);
                mSP.Write(disconnectDongleData(), 0, 11);
                System.Console.WriteLine("Disconnecting");
            }
        }

        /// <summary>
        /// Stopping inside the handler makes it fire at most once per restart, 5 s after the last
        /// matching packet.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            aTimer.Stop();
            System.Console.WriteLine("OnTimedEvent");
        }

        #endregion ExternFunction
    }
}
