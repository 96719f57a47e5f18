/*
 * Two int-backed values: Universal is 0 and Extended is 1.
 */
namespace ObdaVel.Models
{
    public enum SP_DeviceCompat_Enum : int
    {
        Universal = 0,
        Extended = 1,
    }
}
