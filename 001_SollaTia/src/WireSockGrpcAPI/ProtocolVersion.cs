using Google.Protobuf;
using Google.Protobuf.Collections;
using Grpc.Core;


namespace WireSockGrpcAPI
{
    /// <summary>
    /// Protocol version
    /// </summary>
    public enum ProtocolVersion
    {

        [Google.Protobuf.Reflection.OriginalName("PROTOCOL_CURRENT")]
        ProtocolCurrent = 0,

        /// <summary>
        /// ProtocolV0 shares value 0 with ProtocolCurrent, so both names stand for the same wire
        /// value.
        /// </summary>
        [Google.Protobuf.Reflection.OriginalName("PROTOCOL_V0", PreferredAlias = false)]
        ProtocolV0 = 0,

    }

}
