using System.Linq;

namespace NimbusConfigurator
{
	//The following lists all possible commands
	public enum COMMAND
	{
		UNKNOWN = 0,

		//constant for user authetication, maximum of 16 users supported, can be overwritten
		AUTHENTICATE = 100,

		//confirmation 100ms ping send to all clients if any data is sent within 100ms interval 
		//then heartbeat is not send along with next data block
		HEARTBEAT = 101,

		//get text file as bytes
		GET_CONFIG = 110,

		//get date as UTC time stamp value
		GET_DATE = 120,

		//data to be transmitted from server side manager to hardware - GPS or TSIP 
		//use transmit block to optimize the performance
		SERVER_MANAGER_TRANSMIT_DATA = 130,

		//block data for TSIP or binary data 
		//combine multiple binary data of upto 1K and send as a block 
		TRANSMIT_BLOCK_DATA = 131,

		//special constant with prefix AT for transmitting AT hayes modem commands to devices 
		AT_CMD = 132,

		//upload log file for further diagnostics 
		DEBUG_LOG_UPLOAD = 133,

		//update firmware on hardware 
		UPGRADE = 134,

		//change the GPIO state on external hardware 
		CHANGE_GPIO_STATE = 140,

		//statistics from hardware device 
		STATISTICS = 160,

		//for server manager only - transmit command pre-packaged with NimbusGateway Command 
		COMMAND_TRANSMIT = 170,

		//for server manager only - acknowledge command received 
		COMMAND_ACK = 171,

		//for server manager only - response for transmit command 
		COMMAND_RESPONSE = 172,

		//server manager sends data to client for Hayes modem interface 
		SERVER_MANAGER_SEND_RAW_DATA_TO_CLIENT = 199,

		//server manager sends a AT command to client for transmission 
		SERVER_MANAGER_SEND_AT_CMD_TO_CLIENT = 200,

		//server manager sends a command to client that to connect to another client 
		SERVER_MANAGER_CONNECT_TO_CLIENT = 201,

		//server manager sends a command to client that to disconnect from the to another client 
		SERVER_MANAGER_DISCONNECT_FROM_CLIENT = 202,

		//server manager requests to create a simulation modem 
		SERVER_MANAGER_CREATE_SIMULATION_MODEM = 220,

		//server manager requests to drop a previously created simulation modem 
		SERVER_MANAGER_DROP_SIMULATION_MODEM = 221,

		//server manager instructs the client to ignore the request 
		DUMMY_COMMAND_IGNORE = 240,

		//server manager instructs the client to return active connections 
		SERVER_MANAGER_GET_ACTIVE_CONNECTIONS = 250,

		//reserved command 
		SERVER_MANAGER_GET_SYSTEM_PERFORMANCE = 251,

		//server manager instructs the client to disconnect the remote client 
		SERVER_MANAGER_DISCONNECT_CLIENT = 252,

		//server manager instructs the client to return number of Telnet clients 
		SERVER_MANAGER_GET_TELNET_CLIENTS = 253,

		//server manager and client instructs the remote to shutdown 
		SHUTDOWN = 253,

		//ping a device, used in binding keys 
		PING_DEVICE = 254,

		//disconnect a device 
		DISCONNECT = 255,
	}
}
