namespace TortaNex.Server;

/// <summary>
/// Node of client type <see cref="TortaNexNodeType"/> that contains additional attributes
/// </summary>
public class TortaNexNode
{
	/// <inheritdoc cref="TortaNexNodeType"/>
	public TortaNexNodeType Type { get; set; }
}
