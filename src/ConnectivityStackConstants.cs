/*
 * Holds sizes and revision numbers that go with the native connectivity structures; the revision
 * constants fill the Revision field of a parameter header, as ConnectivityInfo does for connection
 * parameters.
 */
namespace Quavilor.SecondScreen.Usb
{
    public class ConnectivityStackConstants
    {
        public const int CALLTYPE = 1;

        public const int STACK_UNIQUE_ID_LEN = 64;

        public const int IPV4_ADDR_STR_LEN = 16;

        public const int MAX_LOCALNAME_LEN = 64;

        public const int MAX_ISERIALNUMBER_LEN = 64;

        public const int MAX_DEVICEPATH_LEN = 256;

        public const int TAG_MAX_LEN = 256;

        public const byte CONN_TYPE_DEFAULT = 1;

        public const byte CONN_DEVICE_INFO_REVISION_1 = 1;
        public const byte CONN_DEVICE_INFO_REVISION_2 = 2;
        public const byte CONN_DEVICE_INFO_REVISION_3 = 3;

        public const byte CONN_APP_ATTACHED_REVISION_1 = 1;
        public const byte CONN_CONNECTION_PARAM_REVISION_1 = 1;
        public const byte CONN_NOTIFICATION_PARAM_REVISION_1 = 1;
    }
}
