using System.Net;
using MaxMind.Db;

namespace Misadex.IpAccess.Internal;

/// <summary>DB-IP Lite country data, presented through the same interface as a list of ranges.</summary>
/// <remarks>
/// Only the country of an address is read from the file.
/// </remarks>
internal sealed class CountryDatabase : IIpList
{
    /// <summary>An address whose country the database must know.</summary>
    private static readonly IPAddress KnownAddress = IPAddress.Parse("8.8.8.8");

    private readonly Reader _reader;

    private CountryDatabase(Reader reader) => this._reader = reader;

    /// <summary>The database holds no list of ranges to count.</summary>
    public int Count => 0;

    /// <exception cref="IpListException">The file is not a country database.</exception>
    public static CountryDatabase Open(byte[] content)
    {
        Reader reader;
        try
        {
            // A file that is not a database fails here, and the failure is raised as a list error.
            reader = new Reader(new MemoryStream(content));
        }
        catch (Exception ex) when (ex is InvalidDatabaseException or InvalidOperationException or IOException)
        {
            throw new IpListException("The country list is not an MMDB database. It was not used.", ex);
        }

        // A valid MMDB of another type, e.g. a city or ASN database, is rejected here.
        if (!reader.Metadata.DatabaseType.Contains("Country", StringComparison.OrdinalIgnoreCase))
        {
            throw new IpListException(
                $"The country list is a \"{reader.Metadata.DatabaseType}\" database, not a country database. It was not used.");
        }

        var database = new CountryDatabase(reader);
        if (database.Find(KnownAddress) is not { Country.Length: 2 })
        {
            throw new IpListException($"The country list does not know the country of {KnownAddress}. It was not used.");
        }

        return database;
    }

    /// <summary>The country of the address, upper-cased.</summary>
    public IpListHit? Find(IPAddress address)
    {
        // As found in a country database: {"country":{"iso_code":"DK"}}.
        Dictionary<string, object?>? record = _reader.Find<Dictionary<string, object?>>(IpPattern.Normalize(address));

        // Only a string iso_code counts; a record without one gives null, just as a missing record
        // does.
        return record?.GetValueOrDefault("country") is Dictionary<string, object?> country
            && country.GetValueOrDefault("iso_code") is string code
                ? new IpListHit(code.ToUpperInvariant())
                : null;
    }
}
