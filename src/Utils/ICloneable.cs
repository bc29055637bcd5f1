/*
 * Deep-copy contract, implemented by BufferedPacket.
 */
using System;

namespace RTCP.Utils
{
    interface ICloneable<T>
    {
        T CloneDeep();
    }
}
