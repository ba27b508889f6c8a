/*
 * Error codes for a node version update check; NO_ERROR is 0.
 */
namespace GalnoZo
{
    public enum NODE_VERSION_UPDATE_ERROR
    {
        NO_ERROR,
        HTTP_FAILED,
        JSON_PARSING_ERROR,
    }
}
