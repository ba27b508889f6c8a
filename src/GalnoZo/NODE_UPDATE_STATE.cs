/*
 * Node update modes: no update, forced update, or selectable update.
 */
namespace GalnoZo
{
    public enum NODE_UPDATE_STATE
    {
        NO_UPDATE,
        FORCE_UPDATE,
        SELECT_UPDATE,
    }
}
