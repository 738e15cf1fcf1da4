/*
 * Lists the power states a port can hold, with ON as zero.
 */
namespace Intel.GALDETRO.Services.PowerSplitter
{
    public enum POWER
    {
        ON = 0x0,
        OFF = 0x01,
        UNKNOWN = 0x02
    };
}
