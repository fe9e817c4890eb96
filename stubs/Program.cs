/*
 * Starts one of the stand-ins of this folder (see each file's top):
 *   gateway [PORT] [--engineer PW] [--distributor PW] [--factory PW] [--app-version V1.41] [--no-ethernet]
 *     serves PORT, or with no PORT a new pseudo-terminal, and prints the port name to log in with;
 *   remote-support [PORT]
 *     listens on 127.0.0.1:PORT (54536 by default); each line typed is sent as an AT command.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace StandIns
{
    static class Program
    {
        static int Main(string[] args)
        {
            List<string> rest = new List<string>(args);
            string sWhich = rest.Count > 0 ? rest[0] : "";
            if (rest.Count > 0)
            {
                rest.RemoveAt(0);
            }
            if (sWhich == "gateway")
            {
                return RunGateway(rest);
            }
            if (sWhich == "remote-support")
            {
                RemoteSupportStandIn server = new RemoteSupportStandIn(rest.Count > 0 ? int.Parse(rest[0]) : 54536, Console.Out);
                server.Start();
                Console.WriteLine("Remote support stand-in on 127.0.0.1:" + server.Port);
                for (string sLine; (sLine = Console.ReadLine()) != null;)
                {
                    server.SendATCommand(sLine.Trim());
                }
                server.Stop();
                return 0;
            }
            Console.Error.WriteLine("usage: gateway [PORT] [--engineer PW] [--distributor PW] [--factory PW] [--app-version V1.41] [--no-ethernet]");
            Console.Error.WriteLine("       remote-support [PORT]");
            return 2;
        }

        static int RunGateway(List<string> args)
        {
            GatewayStandIn gateway = new GatewayStandIn();
            string sPort = null;
            for (int i = 0; i < args.Count; i++)
            {
                switch (args[i])
                {
                    case "--engineer": gateway.Passwords[1] = args[++i]; break;
                    case "--distributor": gateway.Passwords[2] = args[++i]; break;
                    case "--factory": gateway.Passwords[3] = args[++i]; break;
                    case "--app-version": gateway.AppVersion = args[++i]; break;
                    case "--no-ethernet": gateway.HasEthernet = false; break;
                    default: sPort = args[i]; break;
                }
            }
            Console.WriteLine("Gateway stand-in on " + gateway.Start(sPort));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
