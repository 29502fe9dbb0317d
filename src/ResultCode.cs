/*
 * Integer outcomes of profile creation, also used as process exit codes.
 */
namespace ProfileGenerator
{
    public enum ResultCode
    {
        GENERAL_ERROR,
        NetDataException,
        PFiltersException,
        OtherException,
        FileParsingError
    }
}
