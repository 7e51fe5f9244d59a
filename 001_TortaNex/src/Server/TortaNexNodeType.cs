/*
 * Kinds of node, with None as the zero default.
 */
namespace TortaNex.Server
{
    public enum TortaNexNodeType
    {
        None,
        SwingViewer,
        SwingCatalyst
    }
}
