/*
 * Lists bit values for data types and operation modes. Only OperationMode is marked [Flags], so
 * its members are meant to be combined, for example Text | Bin gives 0x14.
 */
using System;

namespace Norvatro.Acces.Managers
{
    public enum DataType
    {
        Request = 0x02,
        GateStatus = 0x04,
        DebugMessage = 0x10,
        TextMessage = 0x20,
        BinMessage = 0x80,
        SetConnection = 0x100000,
        CloseConnection = 0x200000,
        SelectGate = 0x400000
    }

    [Flags]
    public enum OperationMode
    {
        None = 0x00,
        Debug = 0x02,
        Text = 0x04,
        Bin = 0x10,
        FeatureOEM = 0x20
    }
}
