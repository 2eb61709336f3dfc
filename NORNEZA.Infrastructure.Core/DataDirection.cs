/*
 * Enumerates data direction: None as 0, Push 1, Upload 2.
 */
namespace NORNEZA.Infrastructure.Core
{
    public enum DataDirection
    {
        None = 0,
        Push = 1,
        Upload=2,
    }
}
