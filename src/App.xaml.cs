/*
 * The start of the program: App.xaml opens the login window. Every line the gateway sends reaches
 * GatewayComms_ReceiveDebugEvent, which appends it to the same debug log that
 * GatewayComms.GetSerialPorts keeps, on the desktop and only while debug.cfg exists.
 */
using System;
using System.IO;
using System.Windows;

namespace NimbusConfigurator
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        static readonly object m_LogLock = new object();

        public static void GatewayComms_ReceiveDebugEvent(string sReceived)
        {
            if (!File.Exists("debug.cfg"))
            {
                return;
            }
            string sDesktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            lock (m_LogLock)
            {
                File.AppendAllText(sDesktop + "/GatewayConfigTool.log", sReceived + Environment.NewLine);
            }
        }
    }
}
