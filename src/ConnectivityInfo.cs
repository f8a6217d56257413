/*
 * Builds the parameter block for opening one connection, filling its header and setting IPv4, the
 * requested operation, protocol and port, with DynamicPort off and ClientPort zero.
 */
using System.Runtime.InteropServices;

namespace Quavilor.SecondScreen.Usb
{
    public class ConnectivityInfo
    {
        public CONN_CONNECTION_PARAM Param;

        public nint Handle { get; set; }

        public ConnectivityInfo(CONN_TYPE connectionType, CONN_PROTO protocol, int requestPort)
        {
            Param.Header.Type = 1;
            Param.Header.Revision = ConnectivityStackConstants.CONN_CONNECTION_PARAM_REVISION_1;
            // Size is the marshaled byte size of the whole struct, not its managed size.
            Param.Header.Size = (ushort)Marshal.SizeOf<CONN_CONNECTION_PARAM>();

            Param.Operation = connectionType;
            Param.IpFamily = CONN_FAMILY.CONN_FAMILY_IPv4;
            Param.Protocol = protocol;
            Param.Port = requestPort;
            Param.DynamicPort = false;

            Param.ClientPort = 0;
        }
    }
}
