/*
 * Declares two enumerations; the error type serializes to JSON by member name, while the device
 * type carries fixed integer codes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace IxteLin.Models
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TGnErrorType
    {
        ErrWarning,
        ErrError,
        ErrSuccs,
        ErrSqlError
    }

    public enum DeviceType
    {
        web = 85,
        windows = 86,
        android = 141
    }
}
