namespace Misadex.IpAccess;

/// <summary>
/// One address in an <see cref="IpRestriction"/>, with the author's remark about whose address it is.
/// </summary>
/// <remarks>
/// The description is nothing the library ever uses to decide anything. What decides is
/// <see cref="IpRestriction.OnlyFromTheseAddresses"/> and the list of <see cref="Ip"/> values. It
/// is there so that the person reading the list a year later can tell "Anna at home" from
/// "the office Wi-Fi" instead of having to remember which number belonged to whom.
/// </remarks>
public sealed class IpEntry
{
    /// <summary>
    /// An address pattern as the person typed it, read by ToUserAddresses as one of the patterns.
    /// </summary>
    public string Ip { get; set; } = "";

    /// <summary>
    /// Shown to people only; nothing in the decision reads it.
    /// </summary>
    public string Description { get; set; } = "";

    public DateTime Created { get; set; }

    public string CreatedBy { get; set; } = "";
}
