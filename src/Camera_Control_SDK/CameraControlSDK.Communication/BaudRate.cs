/*
 * Lists the supported serial line speeds; each member's value is its bits per second.
 */
namespace ValleZa.Communication
{
    public enum BaudRate
    {
        BR2400 = 2400,
        BR4800 = 4800,
        BR9600 = 9600,
        BR19200 = 19200,
        BR38400 = 38400,
        BR57600 = 57600,
        BR115200 = 115200,
    }
}
