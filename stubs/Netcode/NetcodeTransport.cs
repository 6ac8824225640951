// Stand-in for Unity Netcode's NetworkTransport and Unity Transport's UnityTransport (here: TCP on the given address and port).
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkTransport : MonoBehaviour { }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        public int MaxPacketQueueSize = 128;
        public int DisconnectTimeoutMS = 30000;
        internal string Address = "127.0.0.1", ListenAddress;
        internal ushort Port = 7777;
        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null) { Address = ipv4Address; Port = port; ListenAddress = listenAddress; }
    }
}
