/*
 * Lists the help cards; each value's number indexes its demo and its card.
 */
namespace FenneFen;

/// <summary>
/// One help card per way of making FenneFen move, and one for leaving
/// it alone. Order is the card list's order.
/// </summary>
public enum HelpTopic
{
    Boop, Pat, Drag, Hold, Spam, Chat, Spin, Idle
}
