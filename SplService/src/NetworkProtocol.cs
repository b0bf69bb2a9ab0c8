/*
 * Protocol names compared with the configured setting when choosing a service.
 */
using System;

namespace SplService
{
    public class NetworkProtocol
    {
        public static String Ftp { get { return "ftp"; } }
        public static String Http { get { return "http"; } }
    }
}
