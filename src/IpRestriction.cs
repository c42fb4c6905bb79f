namespace Misadex.IpAccess;

/// <summary>
/// The part of an IP access list that decides which addresses one person may use an application from.
/// </summary>
/// <remarks>
/// <para>
/// This is the same information an <see cref="IpList"/> holds, and <see cref="IpListEditor"/>
/// checks it by the same rules. <see cref="IpRestriction"/> exists only because a list is a tree of
/// folders, each with its own list of addresses, while a person has one restriction whichever
/// groups they belong to, so serialising an <see cref="IpList"/> gave every user restriction an
/// object model that meant something else. Here that tree is flattened into the two things a
/// restriction actually is.
/// </para>
/// <para>
/// What is deliberately not here: a name and a default allow or deny, which only mean anything on
/// a folder of the tree; the applications the trees protect, which exist so that a user conflict
/// may be judged against one of them; whether a requirement applies, which belongs to the tree and
/// is counted there; and the file path.
/// </para>
/// </remarks>
public sealed class IpRestriction
{
    /// <summary>
    /// When set with an empty Entries list, the person can sign in from nowhere, as UserAddresses
    /// describes.
    /// </summary>
    public bool OnlyFromTheseAddresses { get; set; }

    public List<IpEntry> Entries { get; set; } = new();

    /// <summary>
    /// The restriction as the <see cref="UserAddresses"/> it reads as throughout this library.
    /// </summary>
    public UserAddresses ToUserAddresses()
    {
        // Only the patterns are carried over: descriptions, creation times and authors are dropped
        // because they play no part in deciding access. The list is copied into a new one, so
        // later edits to Entries do not change the returned value.
        return new UserAddresses(OnlyFromTheseAddresses, Entries.Select(e => e.Ip).ToList());
    }
}
