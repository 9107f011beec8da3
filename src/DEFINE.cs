using System.Windows;
using System.Resources;
using System;

namespace SLM
{
    // Result/Error code from SMbus
    public enum SMBUS_ERRCODE
    {
        /// <summary>
        /// Each error is one distinct bit up to 0x20, while UNKNOWN at 0xFF has every bit set and
        /// overlaps them all.
        /// </summary>
        SMBUS_ERROR_NORMAL = 0x00,
        SMBUS_ERROR_ADDRESS = 0x01,    // invalid address(0x00) or no response from device
        SMBUS_ERROR_NO_ACK = 0x02,            // no ACK on transfered bytes
        SMBUS_ERROR_ARBITRATION = 0x04,    // arbitration lost
        SMBUS_ERROR_COMMAND = 0x08,        // command not supported
        SMBUS_ERROR_TIMEOUT = 0x10,        // transaction timeout
        SMBUS_ERROR_BUSY = 0x20,        // system busy
        SMBUS_ERROR_UNKNOWN = 0xFF,
    };

    /// <summary>
    /// Members take implicit values from 0 in declaration order, so inserting or reordering one
    /// shifts every later id.
    /// </summary>
    public enum RESOURCE_ID
    {
        // alert or console info
        START_TO_VERIFICATION,
        WRITE_BLOCK,
        READ_BLOCK,
        VERIFY_BLOCK,
        VERIFY_BLOCK_DONE,

        INVALID_BUFFER,
        // Exception
        ERR_UNAVAILABLE_PORT,
        MSG_USB_HAS_BEEN_CONNECTED,
        MSG_USB_HAS_BEEN_REMOVED,
        ERR_INVALID_REPORT_ID,
        ERR_INVALID_USER_DEFINE_COMMAND,
        MSG_PORT_OPEN,
        MSG_INTIALIZE_CONNECT_PORT
    }
}
