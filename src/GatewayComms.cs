/*
 * Drives an AT-command conversation with the gateway over a serial port and exposes the replies as
 * bindable properties. Property getters that find their backing field null queue a query and
 * return what is cached. A background thread sends queued requests one at a time once the base
 * port reports Ready. OnReceive matches each reply to the single pending request, then either
 * parses it into protected setters that raise PropertyChanged or completes the caller's
 * CallbackHandler. OnError and a 10-second timeout release a stuck request, re-queuing plain
 * queries and failing callbacks. Static helpers list candidate serial ports and authentication
 * levels.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.IO.Ports;
using System.Management;
using Microsoft.Win32;

namespace NimbusConfigurator
{
    /// <summary>
    /// Handles all communication between PC and the Gateway.  Inherits from ATSerialPort.
    /// </summary>
    public class GatewayComms : ATSerialPort
    {
        /// <summary>
        /// Defines the Firmware/Gateway Authetication levels.
        /// </summary>
        public enum AuthLevel : int
        {
            /// <summary>
            /// Not Authenticated
            /// </summary>
            None = 0,

            /// <summary>
            /// Field Engineers
            /// </summary>
            Engineer = 1,

            /// <summary>
            /// Installation Engineers
            /// </summary>
            Distributor = 2,

            /// <summary>
            /// Internal/Factory Engineers
            /// </summary>
            Factory = 3
        };

        /// <summary>
        /// These values must match those in the AT.h file of the firmware!
        /// </summary>
        public enum DebugLevel : int
        {
            /// <summary>
            /// No Logging
            /// </summary>
            None = 0,

            /// <summary>
            /// Basic logging, minimal data
            /// </summary>
            Basic,

            /// <summary>
            /// Debug level logging.  Logs Events and some AT commands sent between Gateway and Server.
            /// </summary>
            Debug,

            /// <summary>
            /// Verbose logging.  Same as <see cref="Debug"/> but logs all AT commands sent between Gateway and Server.
            /// </summary>
            Verbose,

            /// <summary>
            /// Logs all serial data received from the processing unit.
            /// </summary>
            SerialLog
        };

        /// <summary>
        /// Defines the possible upload modes
        /// </summary>
        /// <remarks>
        /// These values must match those in the AT.h file of the
        /// firmware!
        /// </remarks>
        public enum UploadMode : int
        {
            /// <summary>
            /// Don't upload, stash data for local retrieval only.
            /// </summary>
            Local=0,
            /// <summary>
            /// Use GPRS
            /// </summary>
            GPRS,

            /// <summary>
            /// Use Ethernet
            /// </summary>
            Ethernet,

            /// <summary>
            /// Use Ethernet, falling back to GPRS
            /// </summary>
            AnyPath,

            /// <summary>
            /// Use Ethernet and GPRS together
            /// </summary>
            DualPath,

            /// <summary>
            /// Only use GPRS
            /// </summary>
            GPRSOnly,

            /// <summary>
            /// Only use Ethernet
            /// </summary>
            EthernetOnly
        }

        /// <summary>
        /// Defines the server request type
        /// </summary>
        public enum ServerRequest : int
        {
            /// <summary>
            /// Both server comms OK and device comms ok
            /// </summary>
            CommsCheck = 0,

            /// <summary>
            /// Download remote config and store locally
            /// </summary>
            Config = 1,

            /// <summary>
            /// Synchronise device clock
            /// </summary>
            Clock = 2
        };

        /// <summary>
        /// Defines the EthernetMode options
        /// </summary>
        public enum EthernetMode : int
        {
            /// <summary>
            /// Declaration order makes Static 0 and DHCP 1. OnReceive sets one of them from the
            /// configured-settings reply, and UpdateEthernetSettings sends its DHCP flag as the
            /// same 1 or 0.
            /// </summary>
            Static,
            DHCP
        }

        /// <summary>
        /// Callback prototype used for converting async communications to sync operations.
        /// </summary>
        /// <param name="bSuccessful">Indicates the request succeeded or failed</param>
        /// <param name="sError">Error message if bSuccessful == false</param>
        public delegate void CallbackHandler(bool bSuccessful, string sError);

        // Convert the ints into strings to display in the WPF property binding.
        AuthLevel m_AuthenticationLevel;

        /// <summary>
        /// Stored by Authenticate so ReAuthenticate can resend the same AT+PSAL line later without
        /// asking for the password again.
        /// </summary>
        string m_sPassword;
        /// <summary>
        /// Path given to FlashFirmware. It is only read later, inside OnReceive, once the gateway
        /// answers AT+WDWL with mode 0 and the file bytes are needed for the transfer.
        /// </summary>
        string m_sDWLFilename;

        /// <summary>
        /// Null means no +PCSQ reply has been parsed yet. SignalStrength and SignalPercent test
        /// these to decide whether to queue at+pcsq.
        /// </summary>
        int? m_SignalStrength, m_SignalQuality;
        string m_SignalPercent;
        /// <summary>
        /// Cached reply text for the lazy properties below. A null value tells a getter to queue
        /// its query, so clearing a field, as the Update methods do, makes the next read fetch
        /// fresh data. Several fields are filled by one reply; for example, the five panel-serial
        /// fields all come from a single +PSSP answer.
        /// </summary>
        string m_sCompany, m_sAppVersion, m_sSerialNo, m_sIMEINo, m_sFWVersion,
                m_sDeviceClock, m_sPanelProtocol, m_sPanelSerialUART, m_sPanelSerialBaud,
                m_sPanelSerialFraming, m_sPanelSerialFlow, m_sPanelStatus;
        /// <summary>
        /// Count parsed from free-text scan lines in OnReceive. It is reset to null after a scan or
        /// when the end-of-scan text arrives, so the getter asks again with AT+PASCAN?.
        /// </summary>
        int? m_AdamModules;
        string m_sTotalRunHours, m_sResets, m_sNumSerialEvents, m_sNumGPIOEvents,
                m_sSerialErrors, m_sLostEvents, m_sSuccessfulConnections, m_sFailedConnections, 
                m_sUnexpectedDisconnects, m_sSucessfulTransfers, m_sFailedTransfers;
        /// <summary>
        /// Unlike most caches, this flag is never lazily queried. It starts false and only changes
        /// when a +PCON reply without a callback is parsed.
        /// </summary>
        bool m_bConnected;
        string m_sNetworkStatus, m_sNetworkLastConnection, m_sNetworkOperator,  m_sNetworkAPN, m_sNetworkAPNUsername, m_sNetworkAPNPassword,
               m_sCCID, m_sSIMStatus, m_sSIMRegistered;
        /// <summary>
        /// Three states: null before any AT+PETHER status reply, false after the not-present reply,
        /// and true once a multi-line status reply is parsed. The MAC, IP and subnet getters return
        /// N/A only on an explicit false.
        /// </summary>
        bool? m_bHasEthernet;
        string m_sEthernetMAC, m_sEthernetIP, m_sEthernetSubnet, m_sEthernetGateway, m_sEthernetDNS1, m_sEthernetDNS2;
        /// <summary>
        /// Configured, not live, Ethernet mode, taken from the single-line AT+PETHER? reply. While
        /// it is null, EthernetSetDHCP queries again on every read.
        /// </summary>
        EthernetMode? m_EthernetSetDHCP;
        string m_sEthernetSetIP, m_sEthernetSetSubnet, m_sEthernetSetGateway, m_sEthernetSetDNS1, m_sEthernetSetDNS2;
        string m_sDebugLogLevel, m_sDebugUploadLevel;
        string m_sGatewayMode;
        string m_sServer1, m_sServer2, m_sServer3, m_sServer4;

        /// <summary>
        /// Loop condition of CommsThread. Only Stop sets it, and Stop then wakes the thread so the
        /// exit is not delayed by the one-second wait.
        /// </summary>
        bool m_bHalt;
        /// <summary>
        /// When true, OnReceive discards every incoming line and clears the pending request instead
        /// of parsing it.
        /// </summary>
        bool m_bDisableResponseProcessing;

        /// <summary>
        /// Background thread running CommsThread. The constructor starts it, and Stop joins it
        /// unless Stop is running on this same thread.
        /// </summary>
        Thread m_CommsThread;
        /// <summary>
        /// Requests waiting to be written. SendRequest, CommsThread and the
        /// DisableResponseProcessing setter lock on this object, because getters and public
        /// commands enqueue from other threads while CommsThread dequeues.
        /// </summary>
        Queue<ATRequest> m_RequestsQueue = new Queue<ATRequest>();
        /// <summary>
        /// The one request written to the port and still awaiting its reply. CommsThread sends
        /// nothing new while it is set. OnReceive clears it when a matching line arrives, and
        /// OnError and the timeout clear it on failure. The ping branch can put it back to wait for
        /// a second line.
        /// </summary>
        ATRequest m_PendingRequest;
        /// <summary>
        /// Auto-reset wake signal for CommsThread. SendRequest, OnConnect, OnReceive, OnError and
        /// Stop set it so the loop runs at once rather than after its one-second WaitOne timeout.
        /// </summary>
        AutoResetEvent m_ThreadSleep = new AutoResetEvent(false);

        /// <summary>
        /// Name-only change notification. Each protected property setter raises it with its own
        /// property name so bound views re-read that getter and pick up the new cached value.
        /// </summary>
        public delegate void PropertyChangedEventHandler(string sPropertyName);
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string sPropertyName)
        {
            // The null-conditional invoke means raising with no subscribers does nothing.
            PropertyChanged?.Invoke(sPropertyName);
        }

        /// <summary>
        /// Starts as None and only changes when a successful +PSAL reply is parsed.
        /// GetChangePasswordAuthLevels filters on it.
        /// </summary>
        public AuthLevel AuthenticationLevel
        {
            get { return m_AuthenticationLevel; }
        }

        /// <summary>
        /// Switch for suspending reply parsing. Turning it on also drops the pending request and
        /// empties the queue, so queued requests, including ones with callbacks, are discarded
        /// without their handlers being called.
        /// </summary>
        public bool DisableResponseProcessing
        {
            get { return m_bDisableResponseProcessing; }
            set 
            { 
                m_bDisableResponseProcessing = value;
                if (m_bDisableResponseProcessing)
                {
                    // Forgetting the in-flight request means no later reply or timeout is tied to
                    // it, and CommsThread is free to dequeue again.
                    m_PendingRequest = null;
                    lock (m_RequestsQueue)
                    {
                        m_RequestsQueue.Clear();
                    }
                }
            }
        }
        
        /// <summary>
        /// While no reading exists, this queues at+pcsq and returns 0 instead of a value. The +PCSQ
        /// branch in OnReceive clamps the number before storing it, so a bound view first sees 0
        /// and then the real value once PropertyChanged fires.
        /// </summary>
        public int SignalStrength
        {
            get { 
                // Valid values are 0-31.
                if (m_SignalStrength == null)
                {
                    SendRequest("at+pcsq");
                    return 0;
                }
                return m_SignalStrength.Value; 
            }
            protected set 
            {
                m_SignalStrength = value;
                OnPropertyChanged("SignalStrength");
            }
        }

        /// <summary>
        /// Kept as the raw second field of the +PCSQ reply, not computed from SignalStrength. Null
        /// is returned until that reply has been parsed.
        /// </summary>
        public string SignalPercent
        {
            get
            {
                if (m_SignalPercent == null)
                {
                    SendRequest("at+pcsq");
                    return null;
                }
                return m_SignalPercent;
            }
            protected set
            {
                m_SignalPercent = value;
                OnPropertyChanged("SignalPercent");
            }
        }

        /// <summary>
        /// SerialNo and AppVersion both come from one AT+PMFI reply. SendRequest drops an identical
        /// query while the first is still in the queue, so reading both before the reply normally
        /// queues a single command.
        /// </summary>
        public string SerialNo
        {
            get { 
                if(m_sSerialNo == null)
                {
                    SendRequest("AT+PMFI");
                }
                return m_sSerialNo;
            }
            protected set 
            {
                m_sSerialNo = value;
                OnPropertyChanged("SerialNo");
            }  
        }

        /// <summary>
        /// Filled from the +WIMEI reply as everything after the prefix.
        /// </summary>
        public string IMEI
        {
            get
            {
                if (m_sIMEINo == null)
                {
                    SendRequest("at+wimei?");
                }
                return m_sIMEINo;
            }
            protected set
            {
                m_sIMEINo = value;
                OnPropertyChanged("IMEI");
            }            
        }

        public string AppVersion
        {
            get
            {
                if (m_sAppVersion == null)
                {
                    SendRequest("AT+PMFI");
                }
                return m_sAppVersion;
            }
            protected set
            {
                m_sAppVersion = value;
                // Force a re-read of GatewayMode property of combobox if AppVersion changes.
                OnPropertyChanged("AppVersion");
                OnPropertyChanged("GatewayModes");
            }
        }

        /// <summary>
        /// Uses only the cached version and never queues a query, so it reports false until
        /// AppVersion has been read by something else.
        /// </summary>
        public bool SupportsDualPath
        {
            get
            {
                if(m_sAppVersion == null)
                    return false;
                // Drops the first character and parses the rest with Version.Parse, which throws
                // if the remainder is not a dotted version. If the text after the first character
                // is 1.40, Minor is 40 and the result is true. Only Minor is compared, so 2.05
                // gives Minor 5 and false.
                var v = Version.Parse(m_sAppVersion.Substring(1));
                return v.Minor >= 40;
            }
        }

        /// <summary>
        /// Answered by a line starting with R rather than a + prefix. ATRequest.IsResponse
        /// special-cases ati3 for that, and OnReceive stores the whole first line as the value.
        /// </summary>
        public string FWVersion
        {
            get { 
                if(m_sFWVersion == null)
                {
                    SendRequest("ati3");
                }
                return m_sFWVersion; 
            }
            protected set 
            {
                m_sFWVersion = value;
                OnPropertyChanged("FWVersion");
            }  
        }

        /// <summary>
        /// The +CCLK reply is stored with quotes and spaces trimmed, and the comma between its two
        /// parts is turned into a space.
        /// </summary>
        public string DeviceClock
        {
            get
            {
                if (m_sDeviceClock == null)
                {
                    SendRequest("at+cclk?");
                }
                return m_sDeviceClock;
            }
            protected set
            {
                m_sDeviceClock = value;
                OnPropertyChanged("DeviceClock");
            }
        }

        /// <summary>
        /// PanelProtocol and the four PanelSerial properties all come from one AT+PSSP reply. When
        /// that reply has no closing quote, the protocol is shown as Not set and the other four as
        /// N/A.
        /// </summary>
        public string PanelProtocol
        {
            get
            {
                if (m_sPanelProtocol == null)
                {
                    SendRequest("AT+PSSP");
                }
                return m_sPanelProtocol;
            }
            protected set
            {
                m_sPanelProtocol = value;
                OnPropertyChanged("PanelProtocol");
            }
        }

        public string PanelSerialUART
        {
            get
            {
                if (m_sPanelSerialUART == null)
                {
                    SendRequest("AT+PSSP");
                }
                return m_sPanelSerialUART;
            }
            protected set
            {
                m_sPanelSerialUART = value;
                OnPropertyChanged("PanelSerialUART");
            }
        }

        public string PanelSerialBaud
        {
            get
            {
                if (m_sPanelSerialBaud == null)
                {
                    SendRequest("AT+PSSP");
                }
                return m_sPanelSerialBaud;
            }
            protected set
            {
                m_sPanelSerialBaud = value;
                OnPropertyChanged("PanelSerialBaud");
            }
        }

        public string PanelSerialFraming
        {
            get
            {
                if (m_sPanelSerialFraming == null)
                {
                    SendRequest("AT+PSSP");
                }
                return m_sPanelSerialFraming;
            }
            protected set
            {
                m_sPanelSerialFraming = value;
                OnPropertyChanged("PanelSerialFraming");
            }
        }

        public string PanelSerialFlow
        {
            get
            {
                if (m_sPanelSerialFlow == null)
                {
                    SendRequest("AT+PSSP");
                }
                return m_sPanelSerialFlow;
            }
            protected set
            {
                m_sPanelSerialFlow = value;
                OnPropertyChanged("PanelSerialFlow");
            }
        }

        /// <summary>
        /// Shares AT+PSTATUS with SIMStatus. The first reply line feeds PanelStatus and the second
        /// feeds SIMStatus.
        /// </summary>
        public string PanelStatus
        {
            get
            {
                if (m_sPanelStatus == null)
                {
                    SendRequest("AT+PSTATUS");
                }
                return m_sPanelStatus;
            }
            protected set 
            {
                m_sPanelStatus = value;
                OnPropertyChanged("PanelStatus");
            }            
        }

        /// <summary>
        /// Returns null while unknown. The count usually arrives as free text that does not match
        /// the pending request; it is parsed near the end of OnReceive.
        /// </summary>
        public int? AdamModules
        {
            get
            {
                if(m_AdamModules == null)
                {
                    SendRequest("AT+PASCAN?");
                    return null;
                }
                return m_AdamModules;
            }
            protected set
            {
                m_AdamModules = value;
                OnPropertyChanged("AdamModules");
            }
        }

        /// <summary>
        /// Issues no query. It is updated only by the +PCON status reply, which NetworkStatus,
        /// NetworkLastConnection or Refresh cause to be requested.
        /// </summary>
        public bool NetworkConnected
        {
            get
            {
                return m_bConnected;
            }
            protected set
            {
                m_bConnected = value;
                OnPropertyChanged("NetworkConnected");
            }
        }

        /// <summary>
        /// NetworkStatus and NetworkLastConnection come from the first two lines of one AT+PCON?
        /// reply, and the same parse sets NetworkConnected.
        /// </summary>
        public string NetworkStatus
        {
            get { 
                if(m_sNetworkStatus == null)
                {
                    SendRequest("AT+PCON?");
                }
                return m_sNetworkStatus;
            }
            protected set
            {
                m_sNetworkStatus = value;
                OnPropertyChanged("NetworkStatus");
            }
        }

        /// <summary>
        /// The APN, username and password share AT+PGPRS?. After UpdateAPNSettings succeeds, the
        /// three values are taken from the command that was sent rather than from the reply.
        /// </summary>
        public string NetworkAPN
        {
            get
            {
                if (m_sNetworkAPN == null)
                {
                    SendRequest("AT+PGPRS?");
                }
                return m_sNetworkAPN;
            }
            protected set
            {
                m_sNetworkAPN = value;
                OnPropertyChanged("NetworkAPN");
            }
        }
        public string NetworkAPNUsername
        {
            get
            {
                if (m_sNetworkAPNUsername == null)
                {
                    SendRequest("AT+PGPRS?");
                }
                return m_sNetworkAPNUsername;
            }
            protected set
            {
                m_sNetworkAPNUsername = value;
                OnPropertyChanged("NetworkAPNUsername");
            }
        }

        public string NetworkAPNPassword
        {
            get
            {
                if (m_sNetworkAPNPassword == null)
                {
                    SendRequest("AT+PGPRS?");
                }
                return m_sNetworkAPNPassword;
            }
            protected set
            {
                m_sNetworkAPNPassword = value;
                OnPropertyChanged("NetworkAPNPassword");
            }
        }

        public string NetworkLastConnection
        {
            get
            {
                if (m_sNetworkLastConnection == null)
                {
                    SendRequest("AT+PCON?");
                }
                return m_sNetworkLastConnection;
            }
            protected set
            {
                m_sNetworkLastConnection = value;
                OnPropertyChanged("NetworkLastConnection");
            }
        }

        /// <summary>
        /// The +CCID value is stored with spaces and quotes trimmed from both ends.
        /// </summary>
        public string CCID
        {
            get
            {
                if (m_sCCID == null)
                {
                    SendRequest("at+ccid");
                }
                return m_sCCID;
            }
            protected set
            {
                m_sCCID = value;
                OnPropertyChanged("CCID");
            }
        }


        public string SIMStatus
        {
            get
            {
                if (m_sSIMStatus == null)
                {
                    SendRequest("AT+PSTATUS");
                }
                return m_sSIMStatus;
            }
            protected set
            {
                m_sSIMStatus = value;
                OnPropertyChanged("SIMStatus");
            }
        }

        /// <summary>
        /// Filled from the second comma field of the +CREG reply. Codes 0 to 5 map to fixed text;
        /// any other code leaves the previous value, so a null field keeps re-querying on each
        /// read.
        /// </summary>
        public string SIMRegistered
        {
            get
            {
                if (m_sSIMRegistered == null)
                {
                    SendRequest("at+creg?");
                }
                return m_sSIMRegistered;
            }
            protected set
            {
                m_sSIMRegistered = value;
                OnPropertyChanged("SIMRegistered");
            }
        }

        /// <summary>
        /// Stored as the whole text after the +PNWK prefix.
        /// </summary>
        public string NetworkOperator
        {
            get
            {
                if (m_sNetworkOperator == null)
                {
                    SendRequest("AT+PNWK");
                }
                return m_sNetworkOperator;
            }
            protected set
            {
                m_sNetworkOperator = value;
                OnPropertyChanged("NetworkOperator");
            }
        }

        /// <summary>
        /// Reports false both when the gateway said it has no Ethernet and while the answer is
        /// still unknown. Only the multi-line status parse sets it true.
        /// </summary>
        public bool HasEthernet
        {
            get
            {
                if (m_bHasEthernet == null)
                {
                    SendRequest("AT+PETHER");
                }
                return m_bHasEthernet??false;
            }
            protected set
            {
                m_bHasEthernet = value;
                OnPropertyChanged("HasEthernet");
            }
        }

        /// <summary>
        /// While Ethernet presence is unknown, this queues AT+PETHER like the others. The status
        /// parse stores N/A here itself when the reply has no MAC line.
        /// </summary>
        public string EthernetMAC
        {
            get { 
                if((m_bHasEthernet != null) && (m_bHasEthernet == false))
                {
                    return "N/A";
                }
                if (m_sEthernetMAC == null)
                {
                    SendRequest("AT+PETHER");
                }
                return m_sEthernetMAC;
            }
            protected set
            {
                m_sEthernetMAC = value;
                OnPropertyChanged("EthernetMAC");
            }
        }

        
        /// <summary>
        /// Filled from the Local line of the status reply. If that line has no netmask marker, the
        /// parse leaves this value unchanged and queues AT+PETHER again.
        /// </summary>
        public string EthernetIP
        {
            get { 
                if ((m_bHasEthernet != null) && (m_bHasEthernet == false))
                {
                    return "N/A";
                }
                if (m_sEthernetIP == null)
                {
                    SendRequest("AT+PETHER");
                }
                return m_sEthernetIP;
            }
            protected set
            {
                m_sEthernetIP = value;
                OnPropertyChanged("EthernetIP"); 
            }
        }


        public string EthernetSubnet
        {
            get { 
                if ((m_bHasEthernet != null) && (m_bHasEthernet == false))
                {
                    return "N/A";
                }
                if (m_sEthernetSubnet == null)
                {
                    SendRequest("AT+PETHER");
                }
                return m_sEthernetSubnet; 
            }
            protected set
            {
                m_sEthernetSubnet = value;
                OnPropertyChanged("EthernetSubnet");
            }
        }


        /// <summary>
        /// The gateway and DNS getters have no N/A shortcut; they return the cached value, or null
        /// after queueing AT+PETHER.
        /// </summary>
        public string EthernetGateway
        {
            get
            {
                if (m_sEthernetGateway == null)
                {
                    SendRequest("AT+PETHER");
                }
                return m_sEthernetGateway;
            }
            protected set
            {
                m_sEthernetGateway = value;
                OnPropertyChanged("EthernetGateway");
            }
        }

        public string EthernetDNS1
        {
            get
            {
                if (m_sEthernetDNS1 == null)
                {
                    SendRequest("AT+PETHER");
                }
                return m_sEthernetDNS1;
            }
            protected set
            {
                m_sEthernetDNS1 = value;
                OnPropertyChanged("EthernetDNS1");
            }
        }

        public string EthernetDNS2
        {
            get
            {
                if (m_sEthernetDNS2 == null)
                {
                    SendRequest("AT+PETHER");
                }
                return m_sEthernetDNS2;
            }
            protected set
            {
                m_sEthernetDNS2 = value;
                OnPropertyChanged("EthernetDNS2");
            }
        }

        /// <summary>
        /// Defaults to DHCP while unknown. The setter also raises a notification named
        /// EthernetSetStatic, so anything bound under that name re-reads along with this one.
        /// </summary>
        public EthernetMode EthernetSetDHCP
        {
            get 
            {
                if(m_EthernetSetDHCP == null)
                {
                    SendRequest("AT+PETHER?");
                }
                return m_EthernetSetDHCP??EthernetMode.DHCP; 
            }
            protected set
            {
                m_EthernetSetDHCP = value;
                OnPropertyChanged("EthernetSetDHCP");
                OnPropertyChanged("EthernetSetStatic");
            }
        }

        public string EthernetSetIP
        {
            get
            {
                if (m_sEthernetSetIP == null)
                {
                    SendRequest("AT+PETHER?");
                }
                return m_sEthernetSetIP;
            }
            protected set
            {
                m_sEthernetSetIP = value;
                OnPropertyChanged("EthernetSetIP");
            }
        }

        public string EthernetSetSubnet
        {
            get
            {
                if (m_sEthernetSetSubnet == null)
                {
                    SendRequest("AT+PETHER?");
                }
                return m_sEthernetSetSubnet;
            }
            protected set
            {
                m_sEthernetSetSubnet = value;
                OnPropertyChanged("EthernetSetSubnet");
            }
        }

        public string EthernetSetGateway
        {
            get
            {
                if (m_sEthernetSetGateway == null)
                {
                    SendRequest("AT+PETHER?");
                }
                return m_sEthernetSetGateway;
            }
            protected set
            {
                m_sEthernetSetGateway = value;
                OnPropertyChanged("EthernetSetGateway");
            }
        }

        public string EthernetSetDNS1
        {
            get
            {
                if (m_sEthernetSetDNS1 == null)
                {
                    SendRequest("AT+PETHER?");
                }
                return m_sEthernetSetDNS1;
            }
            protected set
            {
                m_sEthernetSetDNS1 = value;
                OnPropertyChanged("EthernetSetDNS1");
            }
        }

        public string EthernetSetDNS2
        {
            get
            {
                if (m_sEthernetSetDNS2 == null)
                {
                    SendRequest("AT+PETHER?");
                }
                return m_sEthernetSetDNS2;
            }
            protected set
            {
                m_sEthernetSetDNS2 = value;
                OnPropertyChanged("EthernetSetDNS2");
            }
        }

        /// <summary>
        /// Both levels come from one AT+PDBG? reply, with the numbers converted to DebugLevel
        /// names; for example, a reply of 2,1 gives Debug and Basic.
        /// </summary>
        public string DebugLogLevel
        {
            get
            {
                if (m_sDebugLogLevel == null)
                {
                    SendRequest("AT+PDBG?");
                }
                return m_sDebugLogLevel;
            }
            protected set
            {
                m_sDebugLogLevel = value;
                OnPropertyChanged("DebugLogLevel");
            }
        }
        public string DebugUploadLevel
        {
            get
            {
                if (m_sDebugUploadLevel == null)
                {
                    SendRequest("AT+PDBG?");
                }
                return m_sDebugUploadLevel;
            }
            protected set
            {
                m_sDebugUploadLevel = value;
                OnPropertyChanged("DebugUploadLevel");
            }
        }

        /// <summary>
        /// Holds an UploadMode name, not the gateway's own wording; OnReceive maps the reply text
        /// to that name. Restart checks this field for null to choose at+cfun=1.
        /// </summary>
        public string GatewayMode
        {
            get
            {
                if(m_sGatewayMode == null)
                {
                    SendRequest("AT+PMODE?");
                }
                return m_sGatewayMode;
            }
            protected set
            {
                m_sGatewayMode = value;
                OnPropertyChanged("GatewayMode");
            }
        }

        /// <summary>
        /// Server1 to Server4 come from the four lines of one AT+PSCL? reply, each with surrounding
        /// parentheses trimmed.
        /// </summary>
        public string Server1
        {
            get
            {
                if (m_sServer1 == null)
                {
                    SendRequest("AT+PSCL?");
                }
                return m_sServer1;
            }
            protected set
            {
                m_sServer1 = value;
                OnPropertyChanged("Server1");
            }
        }

        public string Server2
        {
            get
            {
                if (m_sServer2 == null)
                {
                    SendRequest("AT+PSCL?");
                }
                return m_sServer2;
            }
            protected set
            {
                m_sServer2 = value;
                OnPropertyChanged("Server2");
            }
        }

        public string Server3
        {
            get
            {
                if (m_sServer3 == null)
                {
                    SendRequest("AT+PSCL?");
                }
                return m_sServer3;
            }
            protected set
            {
                m_sServer3 = value;
                OnPropertyChanged("Server3");
            }
        }

        public string Server4
        {
            get
            {
                if (m_sServer4 == null)
                {
                    SendRequest("AT+PSCL?");
                }
                return m_sServer4;
            }
            protected set
            {
                m_sServer4 = value;
                OnPropertyChanged("Server4");
            }
        }


        /// <summary>
        /// All eleven Stats properties share AT+PSTATS?. OnReceive takes them from reply lines at
        /// indexes 2 to 12 in declaration order, so one query fills every one of them.
        /// </summary>
        public string Stats_TotalRunHours
        {
            get
            {
                if (m_sTotalRunHours == null)
                {
                    SendRequest("AT+PSTATS?");
                }
                return m_sTotalRunHours;
            }
            protected set
            {
                m_sTotalRunHours = value;
                OnPropertyChanged("Stats_TotalRunHours");
            }
        }

        public string Stats_Resets
        {
            get
            {
                if (m_sResets == null)
                {
                    SendRequest("AT+PSTATS?");
                }
                return m_sResets;
            }
            protected set
            {
                m_sResets = value;
                OnPropertyChanged("Stats_Resets");
            }
        }
        public string Stats_NumSerialEvents
        {
            get
            {
                if (m_sNumSerialEvents == null)
                {
                    SendRequest("AT+PSTATS?");
                }
                return m_sNumSerialEvents;
            }
            protected set
            {
                m_sNumSerialEvents = value;
                OnPropertyChanged("Stats_NumSerialEvents");
            }
        }

        public string Stats_NumGPIOEvents
        {
            get
            {
                if (m_sNumGPIOEvents == null)
                {
                    SendRequest("AT+PSTATS?");
                }
                return m_sNumGPIOEvents;
            }
            protected set
            {
                m_sNumGPIOEvents = value;
                OnPropertyChanged("Stats_NumGPIOEvents");
            }
        }

        public string Stats_SerialErrors
        {
            get
            {
                if (m_sSerialErrors == null)
                {
                    SendRequest("AT+PSTATS?");
                }
                return m_sSerialErrors;
            }
            protected set
            {
                m_sSerialErrors = value;
                OnPropertyChanged("Stats_SerialErrors");
            }
        }

        public string Stats_LostEvents
        {
            get
            {
                if (m_sLostEvents == null)
                {
                    SendRequest("AT+PSTATS?");
                }
                return m_sLostEvents;
            }
            protected set
            {
                m_sLostEvents = value;
                OnPropertyChanged("Stats_LostEvents");
            }
        }

        public string Stats_SuccessfulConnections
        {
            get
            {
                if (m_sSuccessfulConnections == null)
                {
                    SendRequest("AT+PSTATS?");
                }
                return m_sSuccessfulConnections;
            }
            protected set
            {
                m_sSuccessfulConnections = value;
                OnPropertyChanged("Stats_SuccessfulConnections");
            }
        }

        public string Stats_FailedConnections
        {
            get
            {
                if (m_sFailedConnections == null)
                {
                    SendRequest("AT+PSTATS?");
                }
                return m_sFailedConnections;
            }
            protected set
            {
                m_sFailedConnections = value;
                OnPropertyChanged("Stats_FailedConnections");
            }
        }

        public string Stats_UnexpectedDisconnects
        {
            get
            {
                if (m_sUnexpectedDisconnects == null)
                {
                    SendRequest("AT+PSTATS?");
                }
                return m_sUnexpectedDisconnects;
            }
            protected set
            {
                m_sUnexpectedDisconnects = value;
                OnPropertyChanged("Stats_UnexpectedDisconnects");
            }
        }

        public string Stats_SucessfulTransfers
        {
            get
            {
                if (m_sSucessfulTransfers == null)
                {
                    SendRequest("AT+PSTATS?");
                }
                return m_sSucessfulTransfers;
            }
            protected set
            {
                m_sSucessfulTransfers = value;
                OnPropertyChanged("Stats_SucessfulTransfers");
            }
        }

        public string Stats_FailedTransfers
        {
            get
            {
                if (m_sFailedTransfers == null)
                {
                    SendRequest("AT+PSTATS?");
                }
                return m_sFailedTransfers;
            }
            protected set
            {
                m_sFailedTransfers = value;
                OnPropertyChanged("Stats_FailedTransfers");
            }
        }


        /// <summary>
        /// GatewayComms constructor.  Creates a new serial port object for use by the AT protocol.
        /// </summary>
        /// <param name="portName">Serial port name like COM1,COM2 etc</param>
        public GatewayComms(string portName)
            : base(portName, 115200, Parity.None, 8, StopBits.One)
        {
            // The base receives the port name with 115200, Parity.None, 8 and StopBits.One, in the
            // order of the SerialPort constructor. Halt is cleared before the thread starts so its
            // loop condition holds from the first pass.
            m_bHalt = false;

            // Start main Comms thread
            m_CommsThread = new Thread(CommsThread);
            // The thread starts before the port, but it dequeues nothing until the base reports
            // Ready, so requests queued early simply wait.
            m_CommsThread.Start();

            // Start the serial port
            base.Start();
        }

        /// <summary>
        /// Stops the GatewayComms object.
        /// </summary>
        public override void Stop()
        {
            // Sets halt first, then wakes the thread so it leaves its WaitOne and sees the flag.
            m_bHalt = true;
            m_ThreadSleep.Set();
            // OnError can call Stop from inside CommsThread, through the timeout and not-ready
            // paths. Joining the current thread would never return, so the join is skipped there
            // and the loop ends by itself when control returns to it.
            if (m_CommsThread.ManagedThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                m_CommsThread.Join();
            }
            // Runs after the join, once the comms loop has ended, except when Stop was called from
            // that loop.
            base.Stop();
        }

        /// <summary>
        /// Elevate AT command access to what is specified in this method.  This will be needed before using commands 
        /// that have an [auth:n] required level.
        /// </summary>
        /// <param name="sPassword">The Unit password as defined in the .csv manufacturing file.</param>
        public void Authenticate(string sPassword, CallbackHandler Handler)
        {
            // The password goes into the command as plain text after AT+PSAL=. On a successful
            // +PSAL reply, OnReceive sets AuthenticationLevel from the number in it; for example,
            // +PSAL: 2 gives Distributor, and the handler receives that remainder text.
            m_sPassword = sPassword;
            SendRequest("AT+PSAL=" + sPassword, Handler);
        }

        public void ReAuthenticate(CallbackHandler Handler)
        {
            // Resends whatever password Authenticate last stored, reporting through the new
            // handler.
            SendRequest("AT+PSAL=" + m_sPassword, Handler);
        }

        /// <summary>
        /// Sets the GPRS parameters to use.
        /// </summary>
        /// <param name="sAPN">Access Point Name for the Mobile phone operator</param>
        /// <param name="sUsername">Username for the Mobile phone operator</param>
        /// <param name="sPassword">Password for the Mobile phone operator</param>
        public void UpdateAPNSettings(string sAPN, string sUsername, string sPassword, CallbackHandler Handler)
        {
            // Clearing the three caches makes the next getter read query again. On success, the
            // +PGPRS branch refills them from the command text itself.
            m_sNetworkAPN = null;
            m_sNetworkAPNUsername = null;
            m_sNetworkAPNPassword = null;

            // Each value is wrapped in double quotes with no escaping, in APN, username, password
            // order. The reply branch splits on the quote-comma-quote sequence to recover them.
            SendRequest("AT+PGPRS=\"" + sAPN + "\",\"" + sUsername + "\",\"" + sPassword + "\"", Handler);
        }

        public void UpdateEthernetSettings(bool bDHCP, string sIP, string sSubnet, string sGateway, string sDNS1, string sDNS2, CallbackHandler Handler)
        {
            // Both the live and the configured Ethernet caches are cleared, eleven fields in all.
            // The handler-carrying reply only reports the outcome, so fresh values come from later
            // queries. The presence flag and MAC are kept.
            m_sEthernetIP = null;
            m_sEthernetSubnet = null;
            m_sEthernetGateway = null;
            m_sEthernetDNS1 = null;
            m_sEthernetDNS2 = null;
            m_EthernetSetDHCP = null;
            m_sEthernetSetIP = null;
            m_sEthernetSetSubnet = null;
            m_sEthernetSetGateway = null;
            m_sEthernetSetDNS1 = null;
            m_sEthernetSetDNS2 = null;

            // DHCP is sent as 1 or 0, followed by five quoted strings. The strings are sent even
            // in DHCP mode.
            SendRequest(string.Format("AT+PETHER=\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\",\"{5}\"", 
                bDHCP?1:0, sIP, sSubnet, sGateway, sDNS1, sDNS2), Handler);
        }

        public void PingEthernet(string sIP, CallbackHandler Handler)
        {
            // The reply can come in two parts. An immediate +PPING: OK keeps the request pending,
            // and the next +PPING line completes the handler with its text. Both must arrive
            // within 10 seconds of sending, or the timeout fails the request.
            SendRequest(string.Format("AT+PPING=\"{0}\"", sIP), Handler);
        }

        public void ADAMScan(CallbackHandler Handler)
        {
            // When the +PASCAN reply to this command is matched, AdamModules is reset to null
            // before the handler runs, so the next read queries AT+PASCAN? for the new count.
            SendRequest("AT+PASCAN", Handler);
        }

        public void UpdateGatewayMode(string sMode, CallbackHandler Handler)
        {
            // Clearing the cached mode makes the next GatewayMode read query again. Until then,
            // Restart picks at+cfun=1.
            m_sGatewayMode = null;
            // sMode must be an UploadMode name, or Enum.Parse throws ArgumentException before
            // anything is queued. The number sent is the enum value; for example, DualPath becomes
            // AT+PMODE="4".
            UploadMode mode = (UploadMode)Enum.Parse(typeof(UploadMode), sMode);
            SendRequest("AT+PMODE=\"" + ((int)mode).ToString() + "\"", Handler);
        }

        /// <summary>
        /// Restarts the Gateway.
        /// </summary>
        /// <param name="force">Force gateway to fully restart.</param>
        /// <param name="Handler">Response to restart request.</param>
        public void Restart(bool force,CallbackHandler Handler)
        {
            // With no cached mode, or when forced, the at+cfun=1 restart is used; otherwise
            // AT+PRST. Both count as restarts in ATRequest.IsRestart, so CommsThread closes and
            // reopens the port after writing either.
            if ((m_sGatewayMode == null) || (force))
            {
                SendRequest("at+cfun=1",Handler);
                return;
            }
            SendRequest("AT+PRST",Handler);
        }

        public void ChangePassword(AuthLevel level, string sCurrentPassword, string sNewPassword, CallbackHandler Handler)
        {
            // Fields are joined with commas and no quoting, with the level first as its number;
            // for example, Distributor becomes AT+PPWD=2 followed by the two passwords.
            SendRequest("AT+PPWD=" + ((int)level).ToString() + "," + sCurrentPassword + "," + sNewPassword, Handler);
        }

        public void SendServerRequest(ServerRequest request, CallbackHandler Handler)
        {
            // Sends the enum's number; for example, ServerRequest.Clock gives AT+PSRQ=2. The +PSRQ
            // reply only completes the handler and changes no cached property.
            SendRequest("AT+PSRQ=" + ((int)request).ToString(), Handler);
        }

        public void SwitchPath(CallbackHandler Handler)
        {
            // The +PPATH reply only completes the handler, passing the text after the prefix.
            SendRequest("AT+PPATH", Handler);
        }

        /// <summary>
        /// Disconnects the Gateway from it's currently connected server (upload),
        /// this allows the user to connect to another server (upload) - which will
        /// reduce the amount of time it takes to upload changes.
        /// </summary>
        public void DisconnectFromServer(CallbackHandler Handler)
        {
            // Completed by the +PDIS reply, with the text after the prefix passed to the handler.
            SendRequest("AT+PDIS",Handler);
        }

        /// <summary>
        /// Starts server (upload) on the Gateway.  The Gateway will upload the stored AT commands
        /// when a connection is made to the server (upload).
        /// </summary>
        public void ConnectToServer(CallbackHandler Handler)
        {
            // Shares the +PCON reply prefix with the AT+PCON? status query. OnReceive tells them
            // apart by whether the matched request has a handler.
            SendRequest("AT+PCON",Handler);
        }

        /// <summary>
        /// Allows the user to disable the logging to the SD card and whether any stored AT commands should be uploaded (GPRS only)
        /// when a server (upload) is made.
        /// </summary>
        /// <param name="logLevel">None = No logging, no upload.
        /// <para>Basic = Basic logging, minimal data.</para>
        /// <para>Debug = Same as basic, logs Events and some AT commands sent between Gateway and Server.</para>
        /// <para>Verbose = Same as Debug, but logs all AT commands sent between Gateway and Server.</para>
        /// </param>
        public void SetDebugLevel(DebugLevel logLevel, CallbackHandler Handler)
        {
            // One-number form; for example, Verbose is sent as AT+PDBG=3. On a successful reply,
            // OnReceive updates only DebugLogLevel, parsed back from this command.
            SendRequest("AT+PDBG=" + ((int)logLevel).ToString(),Handler);
        }

        public void SetDebugLevel(DebugLevel logLevel, DebugLevel uploadLevel, CallbackHandler Handler)
        {
            // Two-number form; for example, Verbose logging with Basic upload gives AT+PDBG=3,1.
            // On success, both levels are parsed back from the sent command.
            SendRequest("AT+PDBG=" + ((int)logLevel).ToString() + "," + ((int)uploadLevel).ToString(),Handler);
        }

        /// <summary>
        /// Refreshes status of Network, SIM and Panel.
        /// </summary>
        public void Refresh()
        {
            // Skipped while the base is not Ready. Seven queries are queued in this order, and any
            // already waiting in the queue are not added again, so repeated Refresh calls do not
            // pile up.
            if (Ready)
            {
                SendRequest("AT+PSTATS?");
                SendRequest("AT+PSTATUS");
                SendRequest("AT+PCON?");
                SendRequest("AT+PNWK");
                SendRequest("at+creg?");
                SendRequest("at+pcsq");
                SendRequest("at+cclk?");
            }
        }

        // -------------------------- Now Static functions ----------------------------------
        public static string[] GetAuthenticationLevels()
        {
            // Every level except None, in declaration order.
            return new string[] {
                                    AuthLevel.Engineer.ToString(),
                                    AuthLevel.Distributor.ToString(),
                                    AuthLevel.Factory.ToString(),
                                };
        }

        /// <summary>
        /// Gets the available authentication levels for changing the passwords.
        /// This requires to be lower than the current AuthenticationLevel.
        /// For example if AuthenticationLevel is Engineer then all passwords
        /// can be changed.
        /// </summary>
        /// <returns>List of available authentication levels for change password</returns>
        public string[] GetChangePasswordAuthLevels()
        {
            // Lists every level up to and including the current AuthenticationLevel, skipping
            // None. At Distributor the result is Engineer and Distributor; at Engineer it is only
            // Engineer; at None it is empty.
            List<string> levels = new List<string>();
            foreach(AuthLevel level in Enum.GetValues(typeof(AuthLevel)))
            {
                if ((level <= AuthenticationLevel) && (AuthLevel.None != level))
                {
                    levels.Add(level.ToString());
                }
            }
            return levels.ToArray();
        }

        public static string[] GetSerialPorts()
        {
            // A log is written only when a file named debug.cfg exists in the current working
            // directory. Lines are appended to a fixed file name on the desktop.
            string sDesktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            StreamWriter log = null;
            if (File.Exists("debug.cfg"))
            {
                log = File.AppendText(sDesktop + "/GatewayConfigTool.log");
            }
            List<string> serialPorts = new List<string>();
            try
            {
                if (log != null)
                {
                    log.WriteLine("GetSerialPorts...");
                }
                // First source is the SERIALCOMM device map in the registry, where each value name
                // identifies a device and the value data is its port name. A missing key is
                // skipped.
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM"))
                {
                    if (registryKey != null)
                    {
                        string[] sPortNames = registryKey.GetValueNames();
                        foreach (string name in sPortNames)
                        {
                            string sPortName = registryKey.GetValue(name).ToString();
                            // Only value names containing this marker are considered. Each is
                            // probed by opening and closing it, and ports that fail to open, for
                            // example because another program holds them, are left out without
                            // logging.
                            if (name.Contains("WCM_USB_PORT"))
                            {
                                SerialPort testPort = new SerialPort(sPortName);
                                try
                                {
                                    testPort.Open();
                                    testPort.Close();
                                    serialPorts.Add(sPortName);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                // Second source is every Plug and Play device through WMI. Any exception in either
                // search is caught below, so the method still returns whatever ports were
                // collected before it.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2",
"SELECT * FROM Win32_PnPEntity");

                foreach (ManagementObject obj in searcher.Get())
                {
                    if(obj["Name"] != null)
                    {
                        string sPortString = obj["Name"].ToString();
                        string sPortName = "";
                        // Takes the text inside the last opening parenthesis as the port name. For
                        // X (COM7), the length is 8 and the parenthesis is at 2, so Substring(3,
                        // 4) gives COM7. A name without a closing parenthesis leaves an empty
                        // name, which fails the open probe.
                        if (sPortString.EndsWith(")")) {
                            int iBase = sPortString.LastIndexOf("(");
                            sPortName = sPortString.Substring(iBase + 1, sPortString.Length - iBase - 2);
                        }
                        if (log != null)
                        {
                            log.WriteLine(sPortString + " = " + sPortName);
                        }
                        // Only devices whose name contains this fixed AT-command-port text are
                        // probed. A failed open is logged with its message when logging is on.
                        if (sPortString.Contains("Sierra Wireless AT Command Port (UMTS)"))
                        {
                            SerialPort testPort = new SerialPort(sPortName);
                            try
                            {
                                testPort.Open();
                                testPort.Close();
                                serialPorts.Add(sPortName);
                            }
                            catch (Exception ex)
                            {
                                if (log != null)
                                {
                                    log.WriteLine(sPortName + " open failed: " + ex.Message);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.WriteLine("Error querying serial ports: " + ex);
                }
            }
            // Logging ends with a done line, and the file is closed whether or not the search
            // threw.
            if (log != null)
            {
                log.WriteLine("done");
            }
            if (log != null)
            {
                log.Close();
            }
            return serialPorts.ToArray();
        }

        /// <summary>
        /// Flashes the Gateway with firmware.
        /// </summary>
        /// <param name="sDWLFilename">Path to the firmware file</param>
        public void FlashFirmware(string sDWLFilename, CallbackHandler Handler)
        {
            // Checked up front so a bad path fails the call at once; the file itself is not read
            // until the gateway has switched to download mode.
            if(!File.Exists(sDWLFilename))
            {
                throw new FileNotFoundException(sDWLFilename + " not found!");
            }

            // The path is kept in a field because the bytes are read inside OnReceive when the
            // +WDWL: 0 reply arrives. There the port is closed, reopened after a ten-second pause
            // with up to ten one-second retries, and the file is sent with XModem while Ready is
            // false.
            m_sDWLFilename = sDWLFilename;
            SendRequest("AT+WDWL",Handler);
        }

        #region Threads

        /// <summary>
        /// Public entry for fire-and-forget queries, used by the lazy getters. Because it passes no
        /// handler, an identical command already in the queue is not added again.
        /// </summary>
        public void SendRequest(string sRequest)
        {
            SendRequest(sRequest, handler:null);
        }

        /// <summary>
        /// Used to send serial port requests to the Gateway.  Does not wait any response from Gateway.
        /// 
        /// This implementation uses a shared send queue and internal background thread to process requests. It 
        /// also discards a request when the same command is already queued (except for callback requests).
        /// </summary>
        /// <param name="sRequest">Serial Port request</param>
        void SendRequest(string sRequest, CallbackHandler handler)
        {
            // The same lock covers the duplicate scan and the enqueue, so two threads cannot both
            // add the same query between check and insert.
            lock (m_RequestsQueue)
            {
                // Only handler-less requests are deduplicated, by exact string match; a request
                // with a callback is always queued so every caller's handler is reached. The scan
                // covers the queue only, not the pending request, so a query just sent can be
                // queued again.
                if(handler == null)
                {
                    // Don't Queue any duplicate simple requests
                    foreach (ATRequest atReq in m_RequestsQueue)
                    {
                        if(atReq.Command == sRequest)
                        {
                            return;
                        }
                    }
                }
                m_RequestsQueue.Enqueue(new ATRequest(sRequest,handler));
                // Wakes CommsThread right away instead of leaving the request until the next
                // one-second poll.
                m_ThreadSleep.Set();
            }
        }

        /// <summary>
        /// Runs until Stop sets the halt flag. Each pass either sends the next queued request, when
        /// nothing is pending and the base is Ready, or checks the pending request against a
        /// 10-second timeout. It then waits up to one second or until woken.
        /// </summary>
        void CommsThread()
        {
            // Set once when the thread starts and never updated, so the 30-second check below
            // measures time since the thread began.
            DateTime dLastDequeue = DateTime.Now;
            // Becomes true the first time the port is Ready with nothing pending, and is never
            // reset. The recovery block below therefore runs only until that has happened.
            bool bFailed = false;

            while (m_bHalt == false)
            {

                // Only one request is in flight at a time; while one is pending, nothing else is
                // dequeued.
                if (m_PendingRequest == null && Ready)
                {
                    bFailed = true;
                    // Obtain a queued packet to send
                    lock (m_RequestsQueue)
                    {
                        if (m_RequestsQueue.Count > 0)
                        {
                            m_PendingRequest = m_RequestsQueue.Dequeue();
                        }
                    }

                    // The pattern match both checks for an empty queue and binds a local, so the
                    // rest of this block works on one reference even if another thread clears
                    // m_PendingRequest.
                    if (m_PendingRequest is ATRequest request)
                    {
                        // Tells the base whether the command about to be written is one of the
                        // restart commands.
                        Restarting = request.IsRestart;
                        // this serial port shouldn't block on writing
                        if (SendAsync(request.Command,false) == false)
                        {
                            // Add the request back onto the queue if there was a failure to write!
                            SendRequest(request.Command, request.Handler);
                            // The failed request goes to the back of the queue, so other waiting
                            // requests are tried first. A handler-less query is dropped if an
                            // identical one is already queued. Clearing the slot lets the next
                            // pass dequeue again.
                            m_PendingRequest = null;
                            // Sleep for small period to keep CPU usage low if there is a hardware issue
                            // NOTE: This commonly occurs when the Gateway has yet to finish boot using the send commmand method
                            Thread.Sleep(50);
                            // Setting the signal makes the following WaitOne return at once, so
                            // the retry comes after only the 50 ms sleep.
                            m_ThreadSleep.Set();
                        }
                        else
                        {
                            // Record when the message was sent for timeout handling later.
                            request.SentTime = DateTime.Now;
                        }
                        // Only a successfully written restart is still pending here, because a
                        // failed write cleared the slot. The port is closed for ten seconds and
                        // reopened with up to ten attempts one second apart. SentTime was stamped
                        // before this wait, so a request not yet answered is past its 10-second
                        // limit on the next pass and goes to OnError.
                        if (m_PendingRequest?.IsRestart == true)
                        {
                            // Close the port and then re-open it
                            m_SerialPort.Close();
                            Thread.Sleep(10 * 1000);
                            int iRetries = 10;
                            while (iRetries > 0)
                            {
                                try
                                {
                                    m_SerialPort.Open();
                                }
                                catch (Exception )
                                {
                                    Thread.Sleep(1 * 1000);
                                    iRetries--;
                                    continue;
                                }
                                break;
                            }
                        }

                    }
                }
                else if (m_PendingRequest != null)
                {
                    // Timeout pending commands
                    ATRequest cmd = m_PendingRequest;
                    if (cmd != null)
                    {
                        // After ten seconds since SentTime, OnError re-queues a plain query or
                        // fails a callback, and clears the slot so sending resumes.
                        if ((DateTime.Now - cmd.SentTime).TotalSeconds > 10)
                        {
                            // Force an error state to prevent the Comms thread from becoming stuck.
                            OnError(new TimeoutException("Command TimedOut!"));
                        }
                    }
                }
                // Recovery path, active only until the port has first been seen Ready and idle.
                if (bFailed == false)
                {
                    if ((DateTime.Now - dLastDequeue).TotalSeconds > 30)
                    {
                        // The PC application is started before the Gateway is Ready since when the gateway is connected
                        // via USB it enumerates as a USB device (so drivers can be installed and loaded), then it sends
                        // a series of AT commands to prepare it for use, so technically the user could click connect before 
                        // the Gateway has fully booted.
                        //
                        // This timeout prevents ready flag from never being set on initial connection.
                        // 
                        // Sometimes after flashing new firmware the Gateway ends up in a state where it can't be commanded
                        // (generally seen as AT+PMFI to receive a timeout), however if we send an AT+WDM=0 and then the
                        // AT+PRST to cause a soft hardware restart then the gateway comes back into a functional state, so
                        // try to put the Gateway back into a working state here.

                        SendAsync("AT+WDM=0",true);
                        SendAsync("AT+prst", true);
                        // Once past 30 seconds, this repeats on every pass until the port is first
                        // Ready and idle. With nothing pending, OnError fails an AT+PSAL at the
                        // head of the queue and calls Stop, which ends this loop.
                        OnError(new TimeoutException("Gateway not ready! Please try again."));
                    }
                }
                // Sleeps up to one second. Any Set call ends the wait early and, because the event
                // is auto-reset, is consumed by this one wait.
                m_ThreadSleep.WaitOne(1000);
            }
        }
        #endregion


        #region Serial Port Overridden code
        /// <summary>
        /// The Gateway sends a characted ~ followed by some info on connection, the baseclass returns this formatted correctly.
        /// </summary>
        protected override void OnConnect()
        {
            base.OnConnect();
            // Wakes CommsThread as soon as the connection is reported, so requests queued before
            // the gateway was ready go out without waiting for the next poll.
            m_ThreadSleep.Set();
        }

        /// <summary>
        /// Returns the text of a response after the given prefix, or null if the response is shorter than the prefix.
        /// </summary>
        string ParseError(string sResponse, string sCommand)
        {
            // Despite the name, this only strips a prefix. The result reaches callbacks as either
            // an error text or a result text. A response shorter than the prefix gives null.
            if(sResponse.Length < sCommand.Length)
            {
                return null;
            }
            return sResponse.Substring(sCommand.Length);
        }

        /// <summary>
        /// Processes all received serial data.
        /// </summary>
        /// <param name="sData">Array of lines received back from the serial port</param>
        /// <param name="bError">Indicates if the line received was an error</param>
        protected override void OnReceive(string[] sData, bool bError)
        {
            // Only the first line decides which request the reply belongs to; later lines are read
            // by position in the branches below.
            string sLine = sData[0];
            ATRequest cmdComplete;

            // Returns before any parsing and before the base OnReceive, so nothing is updated
            // while processing is disabled.
            if (m_bDisableResponseProcessing)
            {
                m_PendingRequest = null;
                return;
            }

            // For example, a first line of junk+PCSQ: 18,58 becomes +PCSQ: 18,58. A line with no +
            // at all is left as it is, which still lets ERROR and the R firmware line match.
            if(sLine[0] != '+')
            {
                // Force a search for the first response, often line 0 is missing the + at the start.
                int iFirstResp = sLine.IndexOf('+');
                if (iFirstResp != -1)
                {
                    sLine = sLine.Substring(iFirstResp);
                }
            }

            cmdComplete = null;
            // A reply counts only if it matches the one pending request. Unmatched lines fall
            // through to the module-count checks and the base OnReceive at the end.
            if ((m_PendingRequest != null) && m_PendingRequest.IsResponse(sLine))
            {
                cmdComplete = m_PendingRequest;
            }

            if (cmdComplete != null)
            {
                // The slot is freed before any handler runs, so a handler can queue new work that
                // CommsThread sends as soon as it is woken.
                m_PendingRequest = null;
                // A bare ERROR fails a callback request here. It matches none of the prefixes
                // below, so a plain query simply ends with its cache unchanged, and a null cache
                // makes the getter ask again on the next read.
                if ((sLine == "ERROR")&& (cmdComplete.Handler != null))
                {
                    cmdComplete.CallHandler(false,"ERROR");
                }
                if (sLine.StartsWith("+PMFI:"))
                {
                    m_sCompany = sData[0].Substring("+PMFI:".Length);
                    // The version line is at index 1 normally and at index 2 when the reply has
                    // more than four lines; the serial-number line follows it. With five lines,
                    // AppVersion comes from sData[2] and SerialNo from sData[3].
                    int iOffset = 1;
                    if (sData.Length > 4)
                    {
                        iOffset++;
                    }
                    AppVersion = sData[iOffset++].Substring("+PMFI: ".Length);
                    SerialNo = sData[iOffset++].Substring("+PMFI: Serial No: ".Length);
                }
                else if (sLine.StartsWith("+PSAL:"))
                {
                    if (bError == false)
                    {
                        // The number after +PSAL: is cast directly to AuthLevel; for example, 3
                        // gives Factory. On an error reply the level is left unchanged and the
                        // handler gets false with the reply remainder.
                        string sLevel = sData[0].Substring("+PSAL: ".Length);
                        m_AuthenticationLevel = (AuthLevel)Convert.ToInt32(sLevel);
                    }
                    cmdComplete.CallHandler(bError == false, ParseError(sData[0],"+PSAL: "));
                }
                else if (sLine.StartsWith("+PPWD:"))
                {
                    cmdComplete.CallHandler(bError == false, ParseError(sData[0], "+PPWD: "));
                }
                else if (sLine.StartsWith("+PSSP:"))
                {
                    // The protocol name sits between the quote that ends the fixed lead-in and the
                    // next quote. The UART name is everything after the first " on ". The second
                    // line is split on commas into baud, framing and flow parts, each with its
                    // fixed lead-in removed.
                    int iStart = "+PSSP: Serial protocol is \"".Length;
                    int iEnd = sData[0].IndexOf('"', iStart);
                    if (iEnd == -1)
                    {
                        PanelProtocol = "Not set";
                        PanelSerialUART = "N/A";
                        PanelSerialBaud = "N/A";
                        PanelSerialFraming = "N/A";
                        PanelSerialFlow = "N/A";
                    }
                    else
                    {

                        PanelProtocol = sData[0].Substring(iStart, iEnd - iStart);
                        int iIndex = sData[0].IndexOf(" on ");
                        PanelSerialUART = sData[0].Substring(iIndex + 4);
                        string[] sLines = sData[1].Split(new char[] { ',' });
                        string sBaud = sLines[0].Substring("+PSSP: Baud rate is ".Length);
                        string sFraming = sLines[1].Substring(" framing is ".Length);
                        string sFlow = sLines[2].Substring(" flow control is ".Length);
                        PanelSerialBaud = sBaud;
                        PanelSerialFraming = sFraming;
                        PanelSerialFlow = sFlow;
                    }
                }
                else if (sLine.StartsWith("+PSTATS:"))
                {
                    int iValue;
                    // Each stats line is read as the six characters right after the prefix and
                    // converted to an integer, which drops leading zeros; six characters 000123
                    // store 123. Lines at indexes 0 and 1 are not read.
                    iValue = Convert.ToInt32(sData[2].Substring("+PSTATS: ".Length, 6));
                    Stats_TotalRunHours = iValue.ToString();
                    iValue = Convert.ToInt32(sData[3].Substring("+PSTATS: ".Length, 6));
                    Stats_Resets = iValue.ToString();
                    iValue = Convert.ToInt32(sData[4].Substring("+PSTATS: ".Length, 6));
                    Stats_NumSerialEvents = iValue.ToString();
                    iValue = Convert.ToInt32(sData[5].Substring("+PSTATS: ".Length, 6));
                    Stats_NumGPIOEvents = iValue.ToString();
                    iValue = Convert.ToInt32(sData[6].Substring("+PSTATS: ".Length, 6));
                    Stats_SerialErrors = iValue.ToString();
                    iValue = Convert.ToInt32(sData[7].Substring("+PSTATS: ".Length, 6));
                    Stats_LostEvents = iValue.ToString();
                    iValue = Convert.ToInt32(sData[8].Substring("+PSTATS: ".Length, 6));
                    Stats_SuccessfulConnections = iValue.ToString();
                    iValue = Convert.ToInt32(sData[9].Substring("+PSTATS: ".Length, 6));
                    Stats_FailedConnections = iValue.ToString();
                    iValue = Convert.ToInt32(sData[10].Substring("+PSTATS: ".Length, 6));
                    Stats_UnexpectedDisconnects = iValue.ToString();
                    iValue = Convert.ToInt32(sData[11].Substring("+PSTATS: ".Length, 6));
                    Stats_SucessfulTransfers = iValue.ToString();
                    iValue = Convert.ToInt32(sData[12].Substring("+PSTATS: ".Length, 6));
                    Stats_FailedTransfers = iValue.ToString();
                }
                else if (sLine.StartsWith("+PSTATUS:"))
                {
                    PanelStatus = sData[0].Substring("+PSTATUS: Serial Status - ".Length);
                    SIMStatus = sData[1].Substring("+PSTATUS: SIM Status - ".Length);
                }
                else if (sLine.StartsWith("+PCON:"))
                {
                    // A handler here means the AT+PCON command from ConnectToServer was matched.
                    // Without one, it is the status query, whose first two lines give the status
                    // and last connection.
                    if (cmdComplete.Handler != null)
                    {
                        cmdComplete.CallHandler(bError == false, ParseError(sData[0], "+PSAL: "));
                    }
                    else
                    {
                        NetworkStatus = sData[0].Substring("+PCON: ".Length);
                        NetworkLastConnection = sData[1].Substring("+PCON: ".Length);
                        // A case-sensitive substring test on the status text.
                        NetworkConnected = NetworkStatus.Contains("Connected");
                    }
                }
                else if (sLine.StartsWith("+PSRQ:"))
                {
                    if (cmdComplete.Handler != null)
                    {
                        cmdComplete.CallHandler(bError == false, ParseError(sData[0], "+PSRQ: "));
                    }
                }
                else if (sLine.StartsWith("+PPATH:"))
                {
                    if (cmdComplete.Handler != null)
                    {
                        cmdComplete.CallHandler(bError == false, ParseError(sData[0], "+PPATH: "));
                    }
                }
                else if (sLine.StartsWith("+PDIS:"))
                {
                    if (cmdComplete.Handler != null)
                    {
                        cmdComplete.CallHandler(bError == false, ParseError(sData[0], "+PDIS: "));
                    }
                }
                else if (sLine.StartsWith("+PNWK:"))
                {
                    NetworkOperator = sData[0].Substring("+PNWK: ".Length);
                }
                else if (sLine.StartsWith("+PGPRS:"))
                {
                    if (cmdComplete.Handler != null)
                    {
                        // After a successful set, the values are recovered from the sent command.
                        // For AT+PGPRS="a","b","c", the text after the prefix splits on
                        // quote-comma-quote into three pieces, the first still starting with a
                        // quote and the last ending with one. Trimming commas, spaces and quotes
                        // leaves a, b and c.
                        if (bError == false)
                        {
                            // split the request command back into the APN settings.
                            string[] sAPN = cmdComplete.Command.Substring("AT+PGPRS=".Length).Split(new string[] { "\",\"" }, StringSplitOptions.None);
                            NetworkAPN = sAPN[0].Trim(new char[] {',' ,' ', '"'});
                            NetworkAPNUsername = sAPN[1].Trim(new char[] { ',', ' ', '"' });
                            NetworkAPNPassword = sAPN[2].Trim(new char[] { ',', ' ', '"' });
                        }
                        cmdComplete.CallHandler(bError == false, ParseError(sData[0], "+PGPRS: "));
                    }
                    else
                    {
                        // Query form applies the same split to the reply text. Username and
                        // password are set only when more than one field is present, so a reply
                        // with just an APN leaves them as they were.
                        string[] sAPN = sData[0].Substring("+PGPRS: ".Length).Split(new string[] { "\",\"" }, StringSplitOptions.None);
                        NetworkAPN = sAPN[0].Trim(new char[] { ',', ' ', '"' });
                        if (sAPN.Length > 1)
                        {
                            NetworkAPNUsername = sAPN[1].Trim(new char[] { ',', ' ', '"' });
                            NetworkAPNPassword = sAPN[2].Trim(new char[] { ',', ' ', '"' });
                        }
                    }
                }
                else if (sLine.StartsWith("+PDBG:"))
                {
                    if (cmdComplete.Handler != null)
                    {
                        cmdComplete.CallHandler(bError == false, ParseError(sData[0], "+PDBG: "));
                        if (bError == false)
                        {
                            // Levels are taken from the command that was sent; for example,
                            // AT+PDBG=3,1 gives Verbose and Basic, and a one-number command leaves
                            // DebugUploadLevel unchanged. The handler is called before these
                            // updates.
                            string[] sLevel = cmdComplete.Command.Substring("AT+PDBG=".Length).Trim().Split(new char[] { ',' });
                            DebugLogLevel = ((DebugLevel)Convert.ToInt32(sLevel[0])).ToString();
                            if (sLevel.Length > 1)
                            {
                                DebugUploadLevel = ((DebugLevel)Convert.ToInt32(sLevel[1])).ToString();
                            }
                        }
                    }
                    else
                    {
                        // Query form expects two comma-separated numbers; for example, +PDBG: 2,0
                        // gives Debug and None.
                        string[] sLevel = sData[0].Substring("+PDBG: ".Length).Split(new char[] { ',' });
                        DebugLogLevel = ((DebugLevel)Convert.ToInt32(sLevel[0])).ToString();
                        DebugUploadLevel = ((DebugLevel)Convert.ToInt32(sLevel[1])).ToString();
                    }
                }
                else if (sLine.StartsWith("+PMODE:"))
                {
                    if (cmdComplete.Handler != null)
                    {
                        cmdComplete.CallHandler(bError == false, ParseError(sData[0], "+PMODE: "));
                    }
                    else
                    {
                        // Skips ten characters, the length of +PMODE: 1 followed by a space, then
                        // trims parentheses. For example, +PMODE: 1 (Dual Path Transfer) yields
                        // Dual Path Transfer and so DualPath. Text not in the table leaves
                        // GatewayMode unchanged.
                        string mode = sData[0].Substring("+PMODE: 1 ".Length).Trim(new char[] { '(', ')' });
                        switch (mode)
                        {
                            case "Local":                   GatewayMode = UploadMode.Local.ToString(); break;
                            case "GPRS Transfer":           GatewayMode = UploadMode.GPRS.ToString(); break;
                            case "Ethernet Transfer":       GatewayMode = UploadMode.Ethernet.ToString(); break;
                            case "Any Path Transfer":       GatewayMode = UploadMode.AnyPath.ToString(); break;
                            case "Dual Path Transfer":      GatewayMode = UploadMode.DualPath.ToString(); break;
                            case "GPRS Path Transfer":      GatewayMode = UploadMode.GPRSOnly.ToString(); break;
                            case "Ethernet Path Transfer":  GatewayMode = UploadMode.EthernetOnly.ToString(); break;
                        }
                    }
                }
                else if (sLine.StartsWith("+PSCL:"))
                {
                    // Each of the four lines drops a fixed lead-in of the same length and has
                    // parentheses trimmed from both ends; for example, +PSCL: 1, (text) stores
                    // text.
                    Server1 = sData[0].Substring("+PSCL: 1, ".Length).Trim(new char[] { '(', ')' });
                    Server2 = sData[1].Substring("+PSCL: 2, ".Length).Trim(new char[] { '(', ')' });
                    Server3 = sData[2].Substring("+PSCL: 3, ".Length).Trim(new char[] { '(', ')' });
                    Server4 = sData[3].Substring("+PSCL: 4, ".Length).Trim(new char[] { '(', ')' });
                }               
                else if (sLine.StartsWith("+PCSQ:"))
                {
                    // The reply has two comma fields, strength then percent. For example, +PCSQ:
                    // 18,58 stores 18 and the string 58. A strength of 99 is stored as 0 and
                    // anything above 31 as 31. The percent is kept exactly as sent.
                    string[] sData2 = sData[0].Substring("+PCSQ: ".Length).Split(new char[] { ',' });
                    int iSignalStrength = Convert.ToInt32(sData2[0]);                 
                    if (iSignalStrength == 99) // There was a bad signal check from network, try again 
                        iSignalStrength = 0;
                    if (iSignalStrength > 31) // valid signal range is 0 to 31
                        iSignalStrength = 31;
                    if (iSignalStrength < 0) // less than this will be an error with networking conditions
                        iSignalStrength = 0;
                    SignalStrength = iSignalStrength;
                    SignalPercent = sData2[1];
                }
                else if (sLine.StartsWith("+WIMEI:"))
                {
                    IMEI = sData[0].Substring("+WIMEI: ".Length);
                }
                else if (sLine.StartsWith("+CCLK:"))
                {
                    DeviceClock = sData[0].Substring("+CCLK: ".Length).Trim(new char[] { ' ', '"'}).Replace(",", " ");
                }
                else if (sLine.StartsWith("+CCID:"))
                {
                    CCID = sData[0].Substring("+CCID: ".Length).Trim(new char[] { ' ', '"' });
                }
                else if (sLine.StartsWith("+CREG:"))
                {
                    // Takes the second comma field of the reply as the registration code; for
                    // example, +CREG: 0,5 gives ROAMING network.
                    int iCReg = Convert.ToInt32(sData[0].Substring("+CREG: ".Length).Split(new char[] { ',' })[1]);
                    switch (iCReg)
                    {
                        case 0:
                            SIMRegistered = "Not Registered";
                            break;
                        case 1:
                            SIMRegistered = "HOME network";
                            break;
                        case 2:
                            SIMRegistered = "Searching...";
                            break;
                        case 3:
                            SIMRegistered = "Denied";
                            break;
                        case 4:
                            SIMRegistered = "Unknown";
                            break;
                        case 5:
                            SIMRegistered = "ROAMING network";
                            break;
                    }
                }
                else if (sLine.StartsWith("R"))
                {
                    // IsResponse accepts an R line for the ati3 request, and the whole line is
                    // stored as the firmware version.
                    FWVersion = sData[0];
                }
                else if (sLine.StartsWith("+PPING:"))
                {
                    // There are three outcomes. An error reply fails the handler. Text other than
                    // OK completes it as success with that text. An immediate OK puts the request
                    // back as pending so a following line completes it. SentTime is not reset, so
                    // both lines share the one 10-second limit.
                    if(bError == true)
                    {
                        cmdComplete.CallHandler(bError == false,ParseError(sData[0],"+PPING: "));
                    }
                    else if(sData[0].Substring("+PPING: ".Length) != "OK")
                    {
                        cmdComplete.CallHandler(true, ParseError(sLine, "+PPING: "));
                    }
                    else
                    {
                        // Keep waiting for the final ping result.
                        m_PendingRequest = cmdComplete;
                    }
                }
                else if (sLine.StartsWith("+PETHER:"))
                {
                    // With a handler, this is the reply to UpdateEthernetSettings and only reports
                    // the outcome. Without one, more than two lines means the live-status reply to
                    // AT+PETHER. One or two lines means the configured-settings reply to
                    // AT+PETHER? or the not-present message.
                    if (cmdComplete.Handler != null)
                    {
                        cmdComplete.CallHandler(bError == false,ParseError(sData[0],"+PETHER: "));
                    }
                    else if(sData.Length > 2)
                    {
                        int iOffset = 0;
                        EthernetMAC = "N/A";
                        // An optional MAC line shifts the remaining lines down by one; without it,
                        // the MAC is stored as N/A.
                        if(sData[0].StartsWith("+PETHER: MAC address: "))
                        {
                            EthernetMAC = sData[iOffset].Substring("+PETHER: MAC address: ".Length).Replace("\n", "");
                            iOffset++;
                        }
                        HasEthernet = true;
                        int iIndex = "+PETHER: Local: ".Length;
                        // The IP runs from the end of the Local lead-in, 16 characters, up to the
                        // Netmask marker, and the subnet follows the marker. If the marker is
                        // missing, the query is queued again and IP and subnet keep their old
                        // values.
                        int iNetmask = sData[iOffset].IndexOf(" Netmask: ");
                        if (iNetmask != -1)
                        {
                            EthernetIP = sData[iOffset].Substring(iIndex, iNetmask - iIndex);
                            EthernetSubnet = sData[iOffset].Substring(iNetmask + " Netmask: ".Length);
                        }
                        else
                        {
                            SendRequest("AT+PETHER"); // Request again as size of line returned is not right due to local IP missing (no ethernet cable.)
                        }
                        // The gateway is taken only if that line exists and is longer than its
                        // lead-in, so an empty gateway keeps the previous value.
                        iIndex = "+PETHER: Default gateway: ".Length;
                        if ((sData.Length > (iOffset + 1)) && (sData[iOffset + 1].Length > iIndex))
                        {
                            EthernetGateway = sData[iOffset + 1].Substring(iIndex);
                        }
                        
                        iIndex = "+PETHER: DNS1: ".Length;
                        // DNS1 and DNS2 share one line, split at the DNS2 marker; both are left
                        // unchanged if the marker is absent.
                        if (sData.Length > (iOffset + 2))
                        {
                            int iDNS2 = sData[iOffset+2].IndexOf(" DNS2: ");
                            if (iDNS2 != -1)
                            {
                                EthernetDNS1 = sData[iOffset + 2].Substring(iIndex, iDNS2 - iIndex);
                                EthernetDNS2 = sData[iOffset + 2].Substring(iDNS2 + " DNS2: ".Length);
                            }
                        }
                    }
                    else
                    {
                        int iIndex = 0;
                        // The not-present message marks Ethernet as absent, which makes the MAC,
                        // IP and subnet getters return N/A.
                        if (sData[0].StartsWith("+PETHER: IESM not present!"))
                        {
                            HasEthernet = false;
                        }
                        else if (sData[0].StartsWith("+PETHER: Static"))
                        {
                            // Static settings are five comma-separated quoted values in IP,
                            // subnet, gateway, DNS1, DNS2 order, each trimmed of quotes and
                            // spaces.
                            iIndex = "+PETHER: Static ".Length;
                            EthernetSetDHCP = EthernetMode.Static;
                            string[] sValues = sData[0].Substring(iIndex).Split(new char[] { ',' });
                            EthernetSetIP = sValues[0].Trim(new char[] { '"', ' ' });
                            EthernetSetSubnet = sValues[1].Trim(new char[] { '"', ' ' });
                            EthernetSetGateway = sValues[2].Trim(new char[] { '"', ' ' });
                            EthernetSetDNS1 = sValues[3].Trim(new char[] { '"', ' ' });
                            EthernetSetDNS2 = sValues[4].Trim(new char[] { '"', ' ' });
                        }
                        else
                        {
                            // Any other single-line reply is treated as DHCP, and the five
                            // configured values are shown as 0.0.0.0.
                            iIndex = "+PETHER: DHCP ".Length;
                            EthernetSetDHCP = EthernetMode.DHCP;
                            EthernetSetIP = "0.0.0.0";
                            EthernetSetSubnet = "0.0.0.0";
                            EthernetSetGateway = "0.0.0.0";
                            EthernetSetDNS1 = "0.0.0.0";
                            EthernetSetDNS2 = "0.0.0.0";
                        }
                    }
                }
                else if (sLine.StartsWith("+PASCAN:"))
                {
                    // Only the scan command carries a handler. A handler-less +PASCAN reply is
                    // ignored here; the count is parsed only from the free-text line checked below
                    // when it arrives unmatched.
                    if (cmdComplete.Handler != null)
                    {
                        AdamModules = null;
                        cmdComplete.CallHandler(bError == false,ParseError(sData[0],"+PASCAN: "));
                    }
                }
                else if (sLine.StartsWith("+WDWL:"))
                {
                    if (bError == true)
                    {
                        cmdComplete.CallHandler(false,"Failed to switch to download mode");
                    }
                    else
                    {
                        // Mode 0 is the only value that starts the transfer; any other number
                        // fails the handler and reports that number.
                        int iMode = Convert.ToInt32(sData[0].Substring("+WDWL: ".Length));
                        if (iMode == 0)
                        {
                            // The whole file is read before the port is touched. Ready is lowered,
                            // and with the pending slot already cleared, CommsThread sends nothing
                            // while the port is closed and the transfer runs.
                            byte[] bytes = File.ReadAllBytes(m_sDWLFilename);

                            Ready = false;
                            // Same close, ten-second wait and up-to-ten reopen attempts as the
                            // restart path in CommsThread. The transfer is attempted after the
                            // loop either way, and an exception from it is reported through the
                            // handler.
                            m_SerialPort.Close();
                            Thread.Sleep(10 * 1000);
                            int iRetries = 10;
                            while (iRetries > 0)
                            {
                                try
                                {
                                    m_SerialPort.Open();
                                }
                                catch (Exception )
                                {
                                    Thread.Sleep(1 * 1000);
                                    iRetries--;
                                    continue;
                                }
                                break;
                            }

                            try
                            {
                                XModem.XModem xmodem = new XModem.XModem(m_SerialPort);
                                int iRet = xmodem.XmodemTransmit(bytes, bytes.Length, false);
                                Ready = true;
                                // A positive return from XmodemTransmit counts as success.
                                // AppVersion is cleared so the next read queries AT+PMFI for the
                                // new firmware's version, and its setter raises the notifications
                                // that prompt that read.
                                if (iRet > 0)
                                {
                                    // Need to re-read version to match with manu .csv file.
                                    AppVersion = null;
                                    cmdComplete.CallHandler(true, null);
                                }
                                else
                                {
                                    cmdComplete.CallHandler(false,"Failed to write firmware: " + iRet);
                                }
                            }
                            catch (Exception err)
                            {
                                cmdComplete.CallHandler(false, "Failed to download firmware: " + err);
                            }
                        }
                        else
                        {
                            cmdComplete.CallHandler(false, "Invalid response to WDWL: " + iMode);
                        }
                    }
                }
                // Wakes CommsThread so the next queued request is sent immediately. Matched
                // replies return here without reaching the base OnReceive.
                m_ThreadSleep.Set();
                return;
            }
            else if (sData[0].Contains("ADAMS Modules on the network"))
            {
                // For an unmatched line carrying the module-count phrase, the code walks back from
                // the phrase to the nearest colon and parses the text between. For Scan: 3
                // followed by the phrase, the colon is at 4, the text from index 5 is " 3 ", and
                // the count is 3. Without any colon, the text from the start is used.
                int iIndex = sData[0].IndexOf("ADAMS Modules on the network");
                int iLastSpace = iIndex;
                while (iLastSpace > 0)
                {
                    if (sData[0][iLastSpace] == ':')
                    {
                        iLastSpace++;
                        break;
                    }
                    iLastSpace--;
                }
                AdamModules = Convert.ToInt32(sData[0].Substring(iLastSpace, iIndex - iLastSpace).Trim());
            }
            else if (sData[0].Contains("assume no more modules!"))
            {
                // The end-of-scan text clears the count and asks again for the final total.
                AdamModules = null;
                SendRequest("AT+PASCAN?");
            }
            // Only lines not matched to the pending request reach the base handler.
            base.OnReceive(sData, bError);
        }

        /// <summary>
        /// Handles serial port errors by failing or re-queuing the pending request.
        /// </summary>
        /// <param name="exception">Exception to be handled</param>
        protected override void OnError(Exception exception)
        {
            // Everything below runs inside a catch-all, so an exception from a callback or from
            // Stop is swallowed rather than thrown back to the caller, which may be CommsThread.
            try
            {
                // Have to handle serial port errors in a few slightly different ways.
                if (m_PendingRequest != null)
                {
                    // A pending request with a callback is failed through it, with a fixed message
                    // when the port is held by another program. A plain query is queued again at
                    // the back so it is retried.
                    if (m_PendingRequest.Handler != null)
                    {
                        if (exception is UnauthorizedAccessException)
                        {
                            m_PendingRequest.CallHandler(false, "Serial Port is in use, please close any applications using this serial port!");
                        }
                        else
                        {
                            m_PendingRequest.CallHandler(false, exception.Message);
                        }
                    }
                    else
                    {
                        SendRequest(m_PendingRequest.Command);
                    }
                }
                else if (m_RequestsQueue.Count > 0)
                {
                    // Called before first request has been processed (so finish any callbacks)
                    ATRequest atRequest = m_RequestsQueue.Peek();
                    // With nothing pending, this branch reacts only to an AT+PSAL at the head of
                    // the queue: its handler gets a message chosen from the exception, and the
                    // whole object is stopped. The request is peeked, not removed, and other
                    // queued requests are left in place.
                    if ((atRequest != null) && (atRequest.Command.StartsWith("AT+PSAL")))
                    {
                        if (exception.Message.StartsWith("The handle is invalid."))
                        {
                            atRequest.CallHandler(false, "Unable to open the Serial Port, please check the Gateway is connected correctly!");
                        }
                        else if(exception is UnauthorizedAccessException)
                        {
                            atRequest.CallHandler(false, "Serial Port is in use, please close any applications using this serial port!");
                        }
                        else
                        {
                            atRequest.CallHandler(false, exception.Message);
                        }
                        Stop();
                    }   
                }

                // Cleared in every case that reaches here, so CommsThread can dequeue again; the
                // Set below makes that happen on its next pass at once.
                m_PendingRequest = null;
                m_ThreadSleep.Set();

            } catch
            {
            }
        }
        #endregion

        /// <summary>
        /// Internal class used keep track of the callback requirements of all outstanding requests.
        /// </summary>
        class ATRequest
        {
            /// <summary>
            /// Command text exactly as queued. It is used for the duplicate check and reply
            /// matching, and for AT+PGPRS= and AT+PDBG= to recover the values that were set.
            /// </summary>
            public string Command;
            public CallbackHandler Handler;
            /// <summary>
            /// Stamped by CommsThread after a successful write and compared against the 10-second
            /// timeout; it keeps its default until then.
            /// </summary>
            public DateTime SentTime;
            /// <summary>
            /// Case-insensitive match against three fixed commands. CommsThread closes and reopens
            /// the port after writing any of them.
            /// </summary>
            public bool IsRestart
            {
                get
                {
                    string sCommand = Command.ToLower();

                    return ((sCommand == "at+cfun=1") || (sCommand == "at+prst") || (sCommand == "at+wopen=1"));
                }
            }
            public ATRequest(string sCommand, CallbackHandler handler)
            {
                Command = sCommand;
                Handler = handler;
            }
            /// <summary>
            /// Does nothing when the request has no handler, so reply branches can call it without
            /// checking.
            /// </summary>
            public void CallHandler(bool bSuccessful,string sError)
            {
                if(Handler != null)
                {
                    Handler(bSuccessful,sError);
                }
            }
            /// <summary>
            /// Decides whether a line answers this request. ERROR answers any request. For ati3,
            /// any line starting with R does. Otherwise the text between the leading character and
            /// the first colon is compared case-insensitively with the command after AT+.
            /// </summary>
            public bool IsResponse(string sReponse)
            {
                if (sReponse == "ERROR")
                    return true;
                // Special case
                if (Command.ToLower() == "ati3")
                {
                    return sReponse.StartsWith("R");
                }
                int iColon = sReponse.IndexOf(":");
                if (iColon == -1)
                    return false;
                // Index 1 skips the leading +. For +PSTATS: and command AT+PSTATS?, the extract is
                // PSTATS and matches the six characters of the command after AT+. at+pcsq and
                // +PCSQ: also match because case is ignored. Only as many characters as the reply
                // name has are compared.
                string sCmdResp = sReponse.Substring(1,iColon-1);
                return (string.Compare(Command, "AT+".Length, sCmdResp, 0, sCmdResp.Length, true) == 0);
            }
        };
    }
}
