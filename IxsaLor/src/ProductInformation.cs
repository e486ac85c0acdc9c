/*
 * Defines product codes, the product property names, and two internal code sets for product status
 * and query kinds.
 */
using System.Runtime.CompilerServices;

namespace IxsaLor
{
    public enum ProductCode
    {
        Kinnex = 1,
        IronmanAnkle = 2,
        IronmanLeg = 3,
        Northstar = 4,

        Hermley = 100,
        HermesGen3 = 101,
        /// <summary>
        /// Unknown is 0, so it is the value of an uninitialized ProductCode.
        /// </summary>
        Unknown = 0
    }

    public enum ProductPropertyName
    {
        Product = 0,
        /// <summary>
        /// The following names number upward from 0 in order, Serial 1 through MaxAppStorageSize
        /// 20, so inserting a name shifts every later value.
        /// </summary>
        Serial,
        Part,
        Board,
        BoardSerial,
        Bootloader,
        Firmware,
        Build,
        BuildDate,
        Repo,
        Protocol,
        iWrap,
        BLE,
        GATT,
        Application,
        MaxBlock,
        TransferChunk,

        MaxRecordSignals,
        MaxStreamSignals,
        MaxSubscriptions,
        MaxAppStorageSize,
    }

    enum ProductStatusCode
    {
        Normal = 0,
        MaintenanceNeeded = 1,
        NotOperational = 2
    }

    enum QueryCode
    {
        ProductSummary = 0,
        Properties = 1,
        VariableDefinitions = 2,
        SignalDefinitions = 3,
        SignalRecordStatus = 4,
        SignalRecordInformation = 5,
    }
}
