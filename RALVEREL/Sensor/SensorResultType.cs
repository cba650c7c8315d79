/*
 * Status codes for sensor operations; OK is 0.
 */
namespace RALVEREL.Sensor
{
    public enum SensorResultType
    {
        OK = 0,
        WRITE_FAIL,
        REPLY_TIMEOUT,
        BAD_COMMAND,
        BAD_REPLY,
        UNKNOWN
    }
}
