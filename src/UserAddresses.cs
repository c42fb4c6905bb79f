namespace Misadex.IpAccess;

/// <summary>
/// The addresses a person may sign in from, stored on the person rather than on any list.
/// </summary>
/// <remarks>
/// <para>
/// The addresses are kept on the account itself, whose values the host application persists
/// however it keeps its accounts; this library decides nothing about where those values are kept,
/// only about what they mean.
/// </para>
/// <para>
/// What this says, in the same words the groups use: with
/// <see cref="OnlyFromTheseAddresses"/> set the person may sign in from those addresses and no
/// other, and if <see cref="Patterns"/> is empty they may sign in from nowhere at all.
/// </para>
/// </remarks>
public sealed record UserAddresses(bool OnlyFromTheseAddresses, IReadOnlyCollection<string> Patterns)
{
    /// <summary>No restriction at all, which is what every account has until it is edited.</summary>
    public static UserAddresses None { get; } = new(false, Array.Empty<string>());
}
