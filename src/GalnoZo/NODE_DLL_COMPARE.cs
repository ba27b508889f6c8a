/*
 * Result of a node library comparison; NotEqual is 0 and Equal is 1.
 */
namespace GalnoZo
{
    public enum NODE_DLL_COMPARE
    {
        NotEqual,
        Equal,
    }
}
