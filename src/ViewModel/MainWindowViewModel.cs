/*
 * Presents a gateway's status and settings to a WPF window by binding to a GatewayComms object,
 * and turns button commands into requests on that same object. Most read-only properties pass
 * GatewayComms values straight through. GatewayComms_PropertyChanged forwards each notification
 * unchanged, then raises the derived properties and copies incoming Ethernet settings into the
 * edit fields. A one-second DispatcherTimer started by OnShown asks GatewayComms to refresh, and
 * fresh values return as property notifications. A restart sets Restarting, which blocks most
 * commands. The first notification more than five seconds later re-authenticates, clears the flag
 * and re-raises the mode and Ethernet properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Controls;

namespace NimbusConfigurator.ViewModel
{
    public class MainWindowViewModel : ViewModelBase
    {
        #region Constructor
        /// <summary>
        /// The comms object is shared rather than owned here, but OnDispose stops it, so after
        /// disposal it should not be reused.
        /// </summary>
        public MainWindowViewModel(GatewayComms comms)
        {
            // The window title comes from a resource string, so it can be localised without
            // changing this class.
            DisplayName = NimbusConfigurator.Properties.Resources.MainWindowViewModel_DisplayName;

            // set essential properties from the gateway comms
            m_GatewayComms = comms;
            // This subscription is what drives every binding refresh. It stays in place until
            // OnDispose removes it.
            m_GatewayComms.PropertyChanged += GatewayComms_PropertyChanged;
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Raised only by PerformSignOutCommand, after the user answers Yes. The host decides what
        /// signing out actually does.
        /// </summary>
        public event EventHandler SignOut;

        /// <summary>
        /// Must be called once the window is shown. The refresh timer is created only here, and the
        /// debug-log and firmware commands call Stop and Start on it without a null check.
        /// </summary>
        public void OnShown()
        {
            // set up the refresh timer  
            m_RefreshTimer = new DispatcherTimer();
            // Each tick calls GatewayComms.Refresh on the UI thread, so one refresh request is
            // issued per second while the timer runs.
            m_RefreshTimer.Interval = TimeSpan.FromSeconds(1.0f);
            m_RefreshTimer.Tick += RefreshTimer_Tick;
            m_RefreshTimer.Start();
        }

        // Called by the refresh timer, gets a refresh update on all the data displayed in the GUI
        void RefreshTimer_Tick(object sender, EventArgs e)
        {
            // tell the gateway comms to start a refresh, as they retrieve the data we notified of it and update the relevant strings
            m_GatewayComms.Refresh();
        }

        /// <summary>
        /// Passes straight through to GatewayComms. The handler is invoked by the comms layer with
        /// the outcome, not by this class.
        /// </summary>
        public void Authenticate(string sPassword, GatewayComms.CallbackHandler Handler)
        {
            // gets the comms object to set login so that this can be successfully passed onto the authentication window
            m_GatewayComms.Authenticate(sPassword, Handler);
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Read on each binding access with no notification of its own. It updates only if
        /// GatewayComms raises "AuthenticationLevel", which the changed-event handler forwards.
        /// </summary>
        public GatewayComms.AuthLevel AuthenticationLevel { get { return m_GatewayComms.AuthenticationLevel; } }
        /// <summary>
        /// Used only as the owner of the remote support window, so that dialog stays on top of this
        /// window. It can be null if the host never sets it.
        /// </summary>
        public Window Owner { get { return m_Owner; } set { m_Owner = value; } }

        /// <summary>
        /// Toggled by PerformEditAPNCommand and cleared by a successful UpdateAPNCallback. It
        /// raises its own notification so the view can swap between display and edit panels.
        /// </summary>
        public bool ShowEditAPN
        {
            get
            {
                return m_bShowEditAPN;
            }
            set
            {
                m_bShowEditAPN = value;
                OnPropertyChanged("ShowEditAPN");
            }
        }

        public bool ShowEditEthernet
        {
            get
            {

                return m_bShowEditEthernet;
            }
            set
            {
                m_bShowEditEthernet = value;
                OnPropertyChanged("ShowEditEthernet");
            }
        }

        public bool ShowEditMode
        {
            get
            {
                return m_bShowEditMode;
            }
            set
            {
                m_bShowEditMode = value;
                OnPropertyChanged("ShowEditMode");
            }
        }

        /// <summary>
        /// Set true by PerformRestartCommand and FirmwareUpdateCallback. Set false by
        /// GatewayComms_PropertyChanged once a notification arrives more than five seconds after
        /// m_RestartedTime. Many Perform methods return early while it is true.
        /// </summary>
        public bool Restarting
        {
            get
            {
                return m_bRestarting;
            }
            set
            {
                m_bRestarting = value;
                OnPropertyChanged("Restarting");

                // Only the transition to false re-raises these names, because values read during
                // the restart may be stale. GatewayMode and the Ethernet display fields are the
                // ones a mode or Ethernet change plus restart affects.
                if (!value)
                {
                    // restart done so update based on all the new valuess
                    OnPropertyChanged("GatewayMode");

                    OnPropertyChanged("EthernetIP");
                    OnPropertyChanged("EthernetSetDHCP");
                    OnPropertyChanged("EthernetGateway");
                    OnPropertyChanged("EthernetSubnet");
                    OnPropertyChanged("EthernetDNS1");
                    OnPropertyChanged("EthernetDNS2");

                }
            }
        }

        /// <summary>
        /// Built fresh on each read from the UploadMode enum names. For example, when
        /// SupportsDualPath is false the result is {Local, GPRS, Ethernet}, and when true all five
        /// names are returned in this order.
        /// </summary>
        public string[] GatewayModes
        {
            get
            {
                List<string> GatewayModesList = new List<string>() { GatewayComms.UploadMode.Local.ToString(), GatewayComms.UploadMode.GPRS.ToString(), 
                                                                    GatewayComms.UploadMode.Ethernet.ToString(), GatewayComms.UploadMode.AnyPath.ToString(),
                                                                    GatewayComms.UploadMode.DualPath.ToString()};
                // Removal is by the same ToString text used to build the list, so the two name
                // sets must stay identical.
                if (!m_GatewayComms.SupportsDualPath)
                {
                    GatewayModesList.Remove(GatewayComms.UploadMode.AnyPath.ToString());
                    GatewayModesList.Remove(GatewayComms.UploadMode.DualPath.ToString());
                }
                return GatewayModesList.ToArray();
            }
        }

        public string SerialNo { get { return m_GatewayComms.SerialNo; } }
        public string IMEI { get { return m_GatewayComms.IMEI; } }
        public string AppVersion { get { return m_GatewayComms.AppVersion; } }
        public string FWVersion { get { return m_GatewayComms.FWVersion; } }
        public string DeviceClock { get { return m_GatewayComms.DeviceClock; } }

        // Peripheral
        public string PanelProtocol { get { return m_GatewayComms.PanelProtocol; } }
        public string PanelSerialUART { get { return m_GatewayComms.PanelSerialUART; } }
        public string PanelSerialBaud { get { return m_GatewayComms.PanelSerialBaud; } }
        public string PanelSerialFraming { get { return m_GatewayComms.PanelSerialFraming; } }
        public string PanelSerialFlow { get { return m_GatewayComms.PanelSerialFlow; } }
        public string PanelStatus { get { return m_GatewayComms.PanelStatus; } }
        public int? AdamModules { get { return m_GatewayComms.AdamModules; } }

        // Statistics
        public string Stats_NumSerialEvents { get { return m_GatewayComms.Stats_NumSerialEvents; } }
        public string Stats_NumGPIOEvents { get { return m_GatewayComms.Stats_NumGPIOEvents; } }
        public string Stats_SerialErrors { get { return m_GatewayComms.Stats_SerialErrors; } }
        public string Stats_SuccessfulConnections { get { return m_GatewayComms.Stats_SuccessfulConnections; } }
        public string Stats_FailedConnections { get { return m_GatewayComms.Stats_FailedConnections; } }
        public string Stats_UnexpectedDisconnects { get { return m_GatewayComms.Stats_UnexpectedDisconnects; } }
        public string Stats_SucessfulTransfers { get { return m_GatewayComms.Stats_SucessfulTransfers; } }
        public string Stats_FailedTransfers { get { return m_GatewayComms.Stats_FailedTransfers; } }

        // Network
        public bool NetworkConnected { get { return m_GatewayComms.NetworkConnected; } }
        public string NetworkStatus { get { return m_GatewayComms.NetworkStatus; } }
        public string NetworkLastConnection { get { return m_GatewayComms.NetworkLastConnection; } }
        public string NetworkAPN { get { return m_GatewayComms.NetworkAPN; } }
        /// <summary>
        /// Combines two counters into one line. For example, "3" and "1" give "3 successful, 1
        /// failed". Null is returned while the success count has not arrived yet, so the view shows
        /// nothing rather than a half-filled string.
        /// </summary>
        public string NetworkConnections 
        { 
            get
            {
                // Only the success count is checked. If the failed count is still null,
                // String.Format renders it as empty text.
                if (m_GatewayComms.Stats_SuccessfulConnections == null) { return null; }             
                return String.Format("{0} successful, {1} failed", m_GatewayComms.Stats_SuccessfulConnections, m_GatewayComms.Stats_FailedConnections); 
            }
        }
        /// <summary>
        /// Same pattern as NetworkConnections, using the transfer counters.
        /// GatewayComms_PropertyChanged re-raises it when either counter changes.
        /// </summary>
        public string NetworkTransfers 
        { 
            get 
            { 
                if(m_GatewayComms.Stats_SucessfulTransfers == null) { return null; }
                return String.Format("{0} successful, {1} failed", m_GatewayComms.Stats_SucessfulTransfers, m_GatewayComms.Stats_FailedTransfers); 
            } 
        }

        // Telstra
        public int SignalStrength { get { return m_GatewayComms.SignalStrength; } }
        public string SignalPercent { get { return m_GatewayComms.SignalPercent; } }
        public string CCID { get { return m_GatewayComms.CCID; } }
        public string SIMStatus { get { return m_GatewayComms.SIMStatus; } }
        public string SIMRegistered { get { return m_GatewayComms.SIMRegistered; } }
        public string NetworkOperator { get { return m_GatewayComms.NetworkOperator; } }

        public bool HasEthernet { get { return m_GatewayComms.HasEthernet; } }
        public string EthernetMAC { get { return m_GatewayComms.EthernetMAC; } }
        public string EthernetIP { get { return m_GatewayComms.EthernetIP; } }
        public string EthernetSubnet { get { return m_GatewayComms.EthernetSubnet; } }
        public string EthernetGateway { get { return m_GatewayComms.EthernetGateway; } }
        public string EthernetDNS1 { get { return m_GatewayComms.EthernetDNS1; } }
        public string EthernetDNS2 { get { return m_GatewayComms.EthernetDNS2; } }
        /// <summary>
        /// Shows the configured DHCP setting as text via ToString. The same text seeds EditDHCP,
        /// which PerformSaveEthernetCommand compares against "DHCP".
        /// </summary>
        public string EthernetSetDHCP { get { return m_GatewayComms.EthernetSetDHCP.ToString(); } }

        /// <summary>
        /// The names of the EthernetMode enum, offered as choices for EditDHCP in the view.
        /// </summary>
        public string[] EthernetModes { get { return Enum.GetNames(typeof(GatewayComms.EthernetMode)); } }

        // Settings
        public string EditDHCP { get; set; }
        // Ethernet
        public string EditIP { get { return m_sIP; } set { m_sIP = value; } }
        public string EditSubnet { get { return m_sSubnet; } set { m_sSubnet = value; } }
        public string EditGateway { get { return m_sGateway; } set { m_sGateway = value; } }
        public string EditDNS1 { get { return m_sDNS1; } set { m_sDNS1 = value; } }
        public string EditDNS2 { get { return m_sDNS2; } set { m_sDNS2 = value; } }

        /// <summary>
        /// The setter rejects a value that fails validateIP, leaving the previous address in place
        /// and showing an error box from inside the binding update.
        /// </summary>
        public string PingIP
        {
            get
            {
                return m_sPingIP;
            }
            set
            {
                if (validateIP(value, true, "Ping, needs a valid value"))
                {
                    m_sPingIP = value;
                }
            }
        }

        /// <summary>
        /// Enum names of DebugLevel, for display alongside DebugLogLevel and DebugUploadLevel.
        /// </summary>
        public string[] DebugLevels { get { return Enum.GetNames(typeof(GatewayComms.DebugLevel)); } }
        public string DebugLogLevel { get { return m_GatewayComms.DebugLogLevel; } }
        public string DebugUploadLevel { get { return m_GatewayComms.DebugUploadLevel; } }

        public string GatewayMode { get { return m_GatewayComms.GatewayMode; } } 
        public string Server1 { get { return m_GatewayComms.Server1; } } 
        public string Server2 { get { return m_GatewayComms.Server2; } } 
        public string Server3 { get { return m_GatewayComms.Server3; } } 
        public string Server4 { get { return m_GatewayComms.Server4; } } 

        // ICommands
        public string ConnectCommandString { get { return m_GatewayComms.NetworkConnected ? "Disconnect" : "Connect"; } }
        /// <summary>
        /// Each command is created on first access and cached in its field. Every command's
        /// can-execute predicate returns true, so any blocking, such as during a restart, happens
        /// inside the Perform method instead of disabling the button.
        /// </summary>
        public ICommand ConnectCommand { get { return m_ConnectCommand ?? (m_ConnectCommand = new RelayCommand(param => this.PerformConnectCommand(), param => true)); } }

        public ICommand EditAPNCommand { get { return m_EditAPNCommand ?? (m_EditAPNCommand = new RelayCommand(param => this.PerformEditAPNCommand(), param => true)); } }
        public ICommand SaveAPNCommand { get { return m_SaveAPNCommand ?? (m_SaveAPNCommand = new RelayCommand(param => this.PerformSaveAPNCommand(), param => true)); } }

        public ICommand EditEthernetCommand { get { return m_EditEthernetCommand ?? (m_EditEthernetCommand = new RelayCommand(param => this.PerformEditEthernetCommand(), param => true)); } }
        public ICommand SaveEthernetCommand { get { return m_SaveEthernetCommand ?? (m_SaveEthernetCommand = new RelayCommand(param => this.PerformSaveEthernetCommand(), param => true)); } }
        public ICommand PingEthernetCommand { get { return m_PingEthernetCommand ?? (m_PingEthernetCommand = new RelayCommand(param => this.PerformPingEthernetCommand(), param => true)); } }

        public ICommand ADAMScanCommand { get { return m_ADAMScanCommand ?? (m_ADAMScanCommand = new RelayCommand(param => this.PerformADAMScanCommand(), param => true)); } }

        public ICommand EditModeCommand { get { return m_EditModeCommand ?? (m_EditModeCommand = new RelayCommand(param => this.PerformEditModeCommand(), param => true)); } }
        public ICommand SaveModeCommand { get { return m_SaveModeCommand ?? (m_SaveModeCommand = new RelayCommand(param => this.PerformSaveModeCommand(), param => true)); } }

        public ICommand RestartCommand { get { return m_RestartCommand ?? (m_RestartCommand = new RelayCommand(param => this.PerformRestartCommand(), param => true)); } }

        public ICommand DebugLogCommand { get { return m_DebugLogCommand ?? (m_DebugLogCommand = new RelayCommand(param => this.PerformDebugLogCommand(), param => true)); } }

        public ICommand FirmwareUpdateCommand { get { return m_FirmwareUpdateCommand ?? (m_FirmwareUpdateCommand = new RelayCommand(param => this.PerformFirmwareUpdateCommand(), param => true)); } }

        public ICommand ChangePasswordCommand { get { return m_ChangePasswordCommand ?? (m_ChangePasswordCommand = new RelayCommand(param => this.PerformChangePasswordCommand(), param => true)); } }
        public ICommand RegisterCommand { get { return m_RegisterCommand ?? (m_RegisterCommand = new RelayCommand(param => this.PerformRegisterCommand(), param => true)); } }
        public ICommand SignoutCommand { get { return m_SignoutCommand ?? (m_SignoutCommand = new RelayCommand(param => this.PerformSignOutCommand(), param => true)); } }

        public ICommand UpdateClockCommand { get { return m_UpdateClockCommand ?? (m_UpdateClockCommand = new RelayCommand(param => this.PerformUpdateClockCommand(), param => true)); } }
        public ICommand UpdateConfigCommand { get { return m_UpdateConfigCommand ?? (m_UpdateConfigCommand = new RelayCommand(param => this.PerformUpdateConfigCommand(), param => true)); } }
        public ICommand SwitchPathCommand { get { return m_SwitchPathCommand ?? (m_SwitchPathCommand = new RelayCommand(param => this.PerformSwitchPathCommand(), param => true)); } }
        public ICommand ChangeDbgLevelCommand { get { return m_ChangeDbgLevelCommand ?? (m_ChangeDbgLevelCommand = new RelayCommand(param => this.PerformChangeDbgLevelCommand(), param => true)); } }
        #endregion

        #region Edit Access properties
        /// <summary>
        /// These auto-properties raise no notification themselves. PerformEditAPNCommand and
        /// PerformEditModeCommand raise it explicitly after copying values in.
        /// </summary>
        public string EditAPN { get; set; }  
        public string EditAPNUsername { get; set; }  
        public string EditAPNPassword { get; set; }  
        public string EditMode { get; set; }
        #endregion

        #region Callbacks/Events
        /// <summary>
        /// Every name from GatewayComms is forwarded first, so a view-model property with the same
        /// name updates. The switch then raises names derived from it, or copies the new value into
        /// an edit field.
        /// </summary>
        private void GatewayComms_PropertyChanged(string sPropertyName)
        {
            OnPropertyChanged(sPropertyName);

            switch (sPropertyName)
            {
                // Either counter changing alters the combined NetworkConnections text, so both
                // cases share one notification.
                case "Stats_SuccessfulConnections":
                case "Stats_FailedConnections":
                {
                    OnPropertyChanged("NetworkConnections");
                    break;
                }

                case "Stats_SucessfulTransfers":
                case "Stats_FailedTransfers":
                {

                    OnPropertyChanged("NetworkTransfers");
                    break;
                }

                // The connect button label depends on NetworkConnected, and this is the only place
                // its notification is raised.
                case "NetworkConnected":
                {
                    OnPropertyChanged("ConnectCommandString");
                    break;
                }

                // Incoming DHCP, IP, subnet, gateway and DNS values overwrite the matching Edit
                // fields whenever they arrive, including while the Ethernet edit panel is open.
                case "EthernetSetDHCP":
                    EditDHCP = m_GatewayComms.EthernetSetDHCP.ToString();
                    OnPropertyChanged("EditDHCP");
                    break;


                // HasEthernet gates what the Ethernet display shows, so the IP and MAC bindings
                // are re-read when it changes.
                case "HasEthernet":
                    OnPropertyChanged("EthernetIP");
                    OnPropertyChanged("EthernetMAC");
                    break;

                case "EthernetSetIP":
                    EditIP = m_GatewayComms.EthernetSetIP;
                    OnPropertyChanged("EditIP");
                    break;

                case "EthernetSetSubnet":
                    EditSubnet = m_GatewayComms.EthernetSetSubnet;
                    OnPropertyChanged("EditSubnet");
                    break;

                case "EthernetSetGateway":
                    EditGateway = m_GatewayComms.EthernetSetGateway;
                    OnPropertyChanged("EditGateway");
                    break;

                case "EthernetSetDNS1":
                    EditDNS1 = m_GatewayComms.EthernetSetDNS1;
                    OnPropertyChanged("EditDNS1");
                    break;

                case "EthernetSetDNS2":
                    EditDNS2 = m_GatewayComms.EthernetSetDNS2;
                    OnPropertyChanged("EditDNS2");
                    break;




            }

            // sort out when restart finished
            if (Restarting && ((DateTime.Now - m_RestartedTime) > TimeSpan.FromSeconds(5.0)))
            {
                // send authenticate if we get a property change notification && long enough after restarting
                m_GatewayComms.ReAuthenticate(ReAuthenticateCallback);
                // Restart completion is detected here, not in RestartCallback. The first
                // notification of any name after the five-second window re-authenticates, and
                // clearing Restarting then re-raises the mode and Ethernet properties.
                Restarting = false;
            }
        }

        private bool validateIP(string sIP, bool bNotEmpty, string sField)
        {
            IPAddress IP;
            // For an optional field, both null and "" pass without parsing. For a required field
            // they reach TryParse and fail there.
            if ((bNotEmpty == false) && string.IsNullOrEmpty(sIP))
            {
                return true;
            }
            // IPv6 text parses but is rejected by the family check. For example, "::1" shows the
            // format error just as "abc" does.
            if(!IPAddress.TryParse(sIP, out IP) || IP.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                MessageBox.Show("Invalid IP address, it must be in the format x.x.x.x where x must be 0-255", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            if ((bNotEmpty == true) && (IP.Address == 0))
            {
                MessageBox.Show("0 is not valid for this IP address " + sField, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
            return true;
        }
        #endregion

        #region Dispose Code
       /// <summary>
       /// Stops the timer first so no further Refresh is issued, then detaches the handler before
       /// stopping the comms so late notifications are not forwarded. The null-conditional covers
       /// the case where OnShown never ran.
       /// </summary>
       protected override void OnDispose()
        {
            m_RefreshTimer?.Stop();
            m_GatewayComms.PropertyChanged -= GatewayComms_PropertyChanged;
            m_GatewayComms.Stop();
            base.OnDispose();
        }
#endregion

        #region Private Commands
        /// <summary>
        /// Chooses connect or disconnect from the live NetworkConnected value at the time of the
        /// click, not from the button label.
        /// </summary>
        private void PerformConnectCommand()
        {
            if (Restarting)
            {
                return;
            }
            if (m_GatewayComms.NetworkConnected == false)
            {
                // connect command as currently disconnected
                m_GatewayComms.ConnectToServer(ConnectCallback);

            }
            else
            {
                // disconnect command as currently connected
                m_GatewayComms.DisconnectFromServer(DisconnectCallback);
            }
        }

        /// <summary>
        /// Only failures are reported. A successful connect shows up through the NetworkConnected
        /// notification, which relabels the button.
        /// </summary>
        private void ConnectCallback(bool bSuccessful, string sError)
        {
            if (!bSuccessful)
            {
                MessageBox.Show(sError, "Connect Failed", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void DisconnectCallback(bool bSuccessful, string sError)
        {
            if (!bSuccessful)
            {
                MessageBox.Show(sError, "Disconnect Failed", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// The same command both opens and closes the APN editor. Values are copied from
        /// GatewayComms only when it opens, so closing discards unsaved edits.
        /// </summary>
        private void PerformEditAPNCommand()
        {
            //flip edit mode, if now editing then copy current values to edit strings
            ShowEditAPN = !ShowEditAPN;
            if(ShowEditAPN)
            {
                EditAPN = m_GatewayComms.NetworkAPN;
                EditAPNUsername = m_GatewayComms.NetworkAPNUsername;
                EditAPNPassword = m_GatewayComms.NetworkAPNPassword;
                OnPropertyChanged("EditAPN");
                OnPropertyChanged("EditAPNUsername");
                OnPropertyChanged("EditAPNPassword");
            }
        }

        /// <summary>
        /// Sends the edit values as they stand, without validation. The editor stays open until
        /// UpdateAPNCallback reports success.
        /// </summary>
        private void PerformSaveAPNCommand()
        {
            if (Restarting)
            {
                return;
            }

            // changes to the APN so save to gateway
            m_GatewayComms.UpdateAPNSettings(EditAPN, EditAPNUsername, EditAPNPassword, UpdateAPNCallback);
        }

        /// <summary>
        /// On failure the editor stays open with the user's values, so they can be corrected and
        /// saved again.
        /// </summary>
        private void UpdateAPNCallback(bool bSuccessful, string sError)
        {
            if(!bSuccessful)
            {
                MessageBox.Show(sError, "Failed to Update APN Settings", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else
            {
                // Successfully saved.
                ShowEditAPN = false;
            }
        }

        /// <summary>
        /// Toggles the Ethernet editor. On opening, the current configured values are copied into
        /// the edit fields.
        /// </summary>
        private void PerformEditEthernetCommand()
        {
            //flip edit mode, if now editing then copy current values to edit strings
            ShowEditEthernet = !ShowEditEthernet;
            if (ShowEditEthernet)
            {
                // EditDHCP is set from the configured value each time the editor opens, whatever
                // was chosen before.
                EditDHCP = m_GatewayComms.EthernetSetDHCP.ToString();

                // Ethernet
                if (m_GatewayComms.EthernetSetIP != null) { m_sIP = m_GatewayComms.EthernetSetIP; }
                // Null comms values are skipped. The backing fields then keep whatever they held
                // before, such as a value typed in an earlier edit session.
                if (m_GatewayComms.EthernetSetSubnet != null) { m_sSubnet = m_GatewayComms.EthernetSetSubnet; }
                if (m_GatewayComms.EthernetSetGateway != null) { m_sGateway = m_GatewayComms.EthernetSetGateway; }
                if (m_GatewayComms.EthernetSetDNS1 != null) { m_sDNS1 = m_GatewayComms.EthernetSetDNS1; }
                if (m_GatewayComms.EthernetSetDNS2 != null) { m_sDNS2 = m_GatewayComms.EthernetSetDNS2; }

                OnPropertyChanged("EditDHCP");
                OnPropertyChanged("EditIP");
                OnPropertyChanged("EditSubnet");
                OnPropertyChanged("EditGateway");
                OnPropertyChanged("EditDNS1");
                OnPropertyChanged("EditDNS2");
            }
        }

        /// <summary>
        /// IP and subnet must be non-zero IPv4 addresses, while gateway and both DNS entries may be
        /// left empty. Checks run in order and stop at the first failure, so only one error box
        /// appears.
        /// </summary>
        private void PerformSaveEthernetCommand()
        {
            if (Restarting)
            {
                return;
            }

            if (validateIP(EditIP, true, "Local IP, this identifies the Gateway on the network") == false) { return; }
            if (validateIP(EditSubnet, true, "Subnet Mask, this identifies the network the gateway operates on") == false) { return; }
            if (validateIP(EditGateway, false, "Gateway, this identifies the router IP to get to the Internet") == false) { return; }
            if (validateIP(EditDNS1, false, "DNS1, this identifies the primary DNS server to resolve domain names") == false) { return; }
            // The DHCP flag sent next is true only when EditDHCP equals exactly "DHCP". Any other
            // text, including null, sends false, and the static address fields are passed either
            // way.
            if (validateIP(EditDNS2, false, "") == false) { return; }

            // changes to the Ethernet settings so save to gateway
            m_GatewayComms.UpdateEthernetSettings((EditDHCP == "DHCP"), 
                EditIP, EditSubnet, EditGateway, EditDNS1, EditDNS2, 
                UpdateEthernetCallback);
        }

        /// <summary>
        /// A successful save asks the user to restart. The new settings are not shown as applied
        /// until a restart, after which the Restarting setter re-raises the Ethernet properties.
        /// </summary>
        private void UpdateEthernetCallback(bool bSuccessful, string sError)
        {
            if (!bSuccessful)
            {
                MessageBox.Show(sError, "Failed to Update Ethernet Settings", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else
            {
                // Successfully saved, now show message to restart gateway
                MessageBox.Show("Ethernet Settings updated, please restart the gateway", "Restart required", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                ShowEditEthernet = false;
            }
        }


        /// <summary>
        /// PingIP is checked again here, since it may never have been set, and the setter cannot
        /// catch a null that was never assigned.
        /// </summary>
        private void PerformPingEthernetCommand()
        {
            if (Restarting)
            {
                return;
            }

            if (validateIP(PingIP, true, "Ping, needs a valid value") == false) { return; }

            // send ping to gateway
            m_GatewayComms.PingEthernet(PingIP, PingEthernetCallback);
        }

        /// <summary>
        /// sError carries text in both outcomes. On success it holds the ping result shown to the
        /// user, and on failure it is matched against two known strings before falling back to
        /// showing it as-is.
        /// </summary>
        private void PingEthernetCallback(bool bSuccessful, string sError)
        {
            if (!bSuccessful)
            {
                // "ERROR" is mapped to an unsupported-feature message, and "Command TimedOut!" to
                // advice to restart. These comparisons are exact and case-sensitive.
                if(sError == "ERROR")
                {
                    MessageBox.Show("Ping not supported by this Gateway version!", "Ping Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else if (sError == "Command TimedOut!")
                {
                    MessageBox.Show("Ping did not return, please restart Gateway!", "Ping Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else
                {
                    MessageBox.Show(sError, "Ping Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            else
            {
                // Sucessful Ping
                MessageBox.Show(sError, "Ping result", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }


        /// <summary>
        /// Same toggle pattern as the APN editor. EditMode is seeded from the current GatewayMode
        /// each time the editor opens.
        /// </summary>
        private void PerformEditModeCommand()
        {
            //flip edit mode, if now editing then copy current values to edit strings
            ShowEditMode = !ShowEditMode;
            if (ShowEditMode)
            {
                EditMode = m_GatewayComms.GatewayMode;
                OnPropertyChanged("EditMode");
            }
        }

        /// <summary>
        /// EditMode is sent as text. It is expected to be one of the GatewayModes names offered to
        /// the view.
        /// </summary>
        private void PerformSaveModeCommand()
        {
            if (Restarting)
            {
                return;
            }

            // changes to the mode so save to gateway
            m_GatewayComms.UpdateGatewayMode(EditMode, UpdateModeCallback);
        }

        /// <summary>
        /// A mode change only takes effect after a restart, so success shows a restart prompt and
        /// closes the editor.
        /// </summary>
        private void UpdateModeCallback(bool bSuccessful, string sError)
        {
            if (!bSuccessful)
            {
                MessageBox.Show(sError, "Failed to Update Gateway Mode", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else
            {
                // Successfully saved, now show message to restart gateway
                MessageBox.Show("Gateway Mode changed, please restart the gateway", "Restart required", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                ShowEditMode = false;
            }
        }

        /// <summary>
        /// Only a Yes answer restarts. Restarting and m_RestartedTime are set before the request
        /// goes out, so the five-second wait in GatewayComms_PropertyChanged is measured from this
        /// moment.
        /// </summary>
        private void PerformRestartCommand()
        {
            if (Restarting)
            {
                return;
            }


            if (MessageBox.Show("Are you sure you want to restart the Gateway?", "Confirm Restart", MessageBoxButton.YesNoCancel, MessageBoxImage.Question)
                        == MessageBoxResult.Yes)
            {

                // block until restart command is complete
                Restarting = true;

                // capture time
                m_RestartedTime = DateTime.Now;

                // The first argument is false here and true after a firmware flash. Its meaning is
                // defined by GatewayComms.
                m_GatewayComms.Restart(false, RestartCallback);
            }
        }

        /// <summary>
        /// A null IMEI is taken to mean the device has not been identified yet, so the remote
        /// support window is not opened.
        /// </summary>
        private void PerformDebugLogCommand()
        {
            // only active if device identified
            if (m_GatewayComms.IMEI == null)
            {
                MessageBox.Show("Please wait until initialised connection", "Please wait", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            if (MessageBox.Show("Are you sure you want to allow remote support, only click this if requested by ELROLIA", "Confirm Remote Support", MessageBoxButton.YesNoCancel, MessageBoxImage.Question)
                        == MessageBoxResult.Yes)
            {
                // The window gets the same comms object, so its activity and this view model's
                // bindings share one connection.
                RemoteSupportWindow RemoteSupport = new RemoteSupportWindow(m_GatewayComms);

                RemoteSupport.Owner = m_Owner;
                // ShowDialog still pumps the dispatcher, so the DispatcherTimer would keep
                // ticking. Stopping it keeps Refresh calls out of the way while the support window
                // is open, and it restarts once the dialog closes.
                m_RefreshTimer.Stop();
                RemoteSupport.ShowDialog();
                m_RefreshTimer.Start();
            }
        }

        // Firmware update
        private void FirmwareUpdateCallback(bool bSuccessful, string sError)
        {
            // restart command whether or not successful
            {
                // block until restart command is complete
                Restarting = true;

                // capture time
                m_RestartedTime = DateTime.Now;

                // The gateway is restarted after every flash attempt, successful or not, with
                // Restarting set first so commands stay blocked until the restart is detected.
                m_GatewayComms.Restart(true, RestartCallback);
            }

            // The result box is modal, so it appears only after the restart request has been
            // issued.
            if(!bSuccessful)
            {
                MessageBox.Show(sError, "Failed to Update Firmware, please try again", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else
            {
                MessageBox.Show("Firmware updated successfully", "Firmware Updated", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            
            // This restarts the refresh timer that PerformFirmwareUpdateCommand stopped before
            // flashing.
            m_RefreshTimer.Start();

            string AppVersion = m_GatewayComms.AppVersion;
        }

        /// <summary>
        /// Same identification check as the debug log command. A flash starts only after Yes and a
        /// file chosen with OK.
        /// </summary>
        private void PerformFirmwareUpdateCommand()
        {
            // only active if device identified
            if (m_GatewayComms.IMEI == null)
            {
                MessageBox.Show("Please wait until initialised connection", "Please wait", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            if (MessageBox.Show("Are you sure you want to update the firmware on this gateway? \nFirmware update files are provided by ELROLIA on request.", "Firmware Update", MessageBoxButton.YesNoCancel, MessageBoxImage.Question)
                        == MessageBoxResult.Yes)
            {
                // A WinForms file dialog is used here. The filter shows only files ending in .dwl.
                System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
                dlg.DefaultExt = ".dwl";
                dlg.Filter = "Firmware Update (.dwl)|*.dwl";
                System.Windows.Forms.DialogResult result = dlg.ShowDialog();

                // Cancelling the file dialog returns before the timer is stopped, so refreshing
                // carries on as before.
                if (result != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                // The timer stays stopped for the whole flash and is started again only in
                // FirmwareUpdateCallback.
                m_RefreshTimer.Stop();
                m_GatewayComms.FlashFirmware(dlg.FileName, FirmwareUpdateCallback);
            }

        }

        /// <summary>
        /// Restart outcomes are not handled here. Completion is inferred from later property
        /// notifications in GatewayComms_PropertyChanged.
        /// </summary>
        private void RestartCallback(bool bSuccessful, string sError)
        {
        }

        /// <summary>
        /// No and Cancel both leave the session unchanged.
        /// </summary>
        private void PerformSignOutCommand()
        {

            if (MessageBox.Show("Are you sure you want to sign out?", "Confirm", MessageBoxButton.YesNoCancel, MessageBoxImage.Question)
                        == MessageBoxResult.Yes)
            {
                // With no subscriber attached, a confirmed sign-out does nothing.
                if (SignOut != null) { SignOut.Invoke(this, EventArgs.Empty); }
            }
        }

        private void PerformRegisterCommand()
        {

        }

        /// <summary>
        /// The dialog is modal and the refresh timer keeps running, unlike the remote support
        /// window.
        /// </summary>
        private void PerformChangePasswordCommand()
        {
            if (Restarting)
            {
                return;
            }

            ChangePasswordWindow changePasswordWindow = new ChangePasswordWindow(m_GatewayComms);

            changePasswordWindow.ShowDialog();
        }

        /// <summary>
        /// The clock and config requests share one failure callback. Success is silent, and new
        /// values arrive through property notifications.
        /// </summary>
        private void PerformUpdateClockCommand()
        {
            if (Restarting)
            {
                return;
            }

            m_GatewayComms.SendServerRequest(GatewayComms.ServerRequest.Clock, ServerRequestCallback);
        }

        private void PerformUpdateConfigCommand()
        {
            if (Restarting)
            {
                return;
            }

            m_GatewayComms.SendServerRequest(GatewayComms.ServerRequest.Config, ServerRequestCallback);
        }

        /// <summary>
        /// Any failure text from GatewayComms is shown in SwitchPathCallback. Success shows
        /// nothing.
        /// </summary>
        private void PerformSwitchPathCommand()
        {
            if (Restarting)
            {
                return;
            }
            m_GatewayComms.SwitchPath(SwitchPathCallback);
        }
        /// <summary>
        /// This always requests the Debug level, whatever is in DebugLevels. It is not blocked
        /// while restarting.
        /// </summary>
        private void PerformChangeDbgLevelCommand()
        {
            m_GatewayComms.SetDebugLevel(GatewayComms.DebugLevel.Debug, DebugLevelCallback);
        }
        private void PerformADAMScanCommand()
        {
            if (Restarting)
            {
                return;
            }
            m_GatewayComms.ADAMScan(ADAMScanCallback);
        }

        /// <summary>
        /// sError is not shown on failure. The number of modules found appears in AdamModules,
        /// which updates through the forwarded property notification.
        /// </summary>
        private void ADAMScanCallback(bool bSuccessful, string sError)
        {
            if (bSuccessful == false)
            {
                MessageBox.Show("Failed to discover any ADAM modules!", "ADAM discover", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else
            {
                MessageBox.Show("Discovery complete, see Adam Modules field for how many found. If none please check your wiring.", 
                    "ADAM discover", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        private void ServerRequestCallback(bool bSuccessful, string sError)
        {
            if (!bSuccessful)
            {
                MessageBox.Show(sError, "Failed to send request to server", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void SwitchPathCallback(bool bSuccessful, string sError)
        {
            if (!bSuccessful)
            {
                MessageBox.Show(sError, "Failed to switch paths", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Called after the post-restart re-authentication. By then Restarting has already been
        /// cleared, whatever the result.
        /// </summary>
        private void ReAuthenticateCallback(bool bSuccessful, string sError)
        {
            if (!bSuccessful)
            {
                MessageBox.Show(sError, "Failed to re authenticate after Restart", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void DebugLevelCallback(bool bSuccessful, string sError)
        {
            if (!bSuccessful)
            {
                MessageBox.Show(sError, "Failed to set debug level", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
#endregion

        #region Private Members
        /// <summary>
        /// Protected, so derived view models can reach the same comms object. Every read-only
        /// property reads through it on each access, and nothing is cached here.
        /// </summary>
        protected GatewayComms m_GatewayComms;
        Window m_Owner;

        /// <summary>
        /// Null until OnShown runs.
        /// </summary>
        DispatcherTimer m_RefreshTimer;

        private RelayCommand m_SignoutCommand;
        private RelayCommand m_RestartCommand;
        private RelayCommand m_DebugLogCommand;
        private RelayCommand m_FirmwareUpdateCommand;
        private RelayCommand m_ChangePasswordCommand;
        private RelayCommand m_RegisterCommand;
        

        private RelayCommand m_ConnectCommand;
        private RelayCommand m_EditAPNCommand;
        private RelayCommand m_SaveAPNCommand;
        private RelayCommand m_EditEthernetCommand;
        private RelayCommand m_SaveEthernetCommand;
        private RelayCommand m_PingEthernetCommand;
        private RelayCommand m_ADAMScanCommand;
        private RelayCommand m_EditModeCommand;
        private RelayCommand m_SaveModeCommand;

        private RelayCommand m_UpdateClockCommand;
        private RelayCommand m_UpdateConfigCommand;
        private RelayCommand m_SwitchPathCommand;
        private RelayCommand m_ChangeDbgLevelCommand;

        /// <summary>
        /// Backing fields for the three editor-visibility flags. They are changed only through
        /// their properties, so each change raises a notification.
        /// </summary>
        bool m_bShowEditAPN;
        bool m_bShowEditEthernet;
        bool m_bShowEditMode;
        /// <summary>
        /// Backing field for Restarting. Setting it directly would skip the notification and the
        /// re-raise of stale properties when it clears.
        /// </summary>
        bool m_bRestarting;
        bool m_bChangePassword;      // next password entered is the new one, to replace existing
        /// <summary>
        /// Start time of the latest restart request, compared with DateTime.Now to decide when to
        /// re-authenticate after five seconds.
        /// </summary>
        DateTime m_RestartedTime;

        // Ethernet
        string m_sIP;
        /// <summary>
        /// Backing fields for EditIP through EditDNS2. PerformEditEthernetCommand writes them
        /// directly and then raises the matching Edit names by hand.
        /// </summary>
        string m_sSubnet;
        string m_sGateway;
        string m_sDNS1;
        string m_sDNS2;

        // Ping IP
        string m_sPingIP;

        #endregion
    }
}
