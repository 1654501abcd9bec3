/*
 * Parameter read/write result codes 0 to 3; Success is 0.
 */
using PelsaRix;

namespace PelsaRix
{
    public enum ReadWriteParameterErrorCode
    {
        Success = 0,
        NotSupported = 1,
        InvalidLength = 2,
        InvalidPermissions = 3
    }

}
