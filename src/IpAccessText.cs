using System.Globalization;
using System.Net;

namespace Misadex.IpAccess;

/// <summary>
/// Explains IP access decisions, and mistakes in a list of addresses, in language a person can
/// act on.
/// </summary>
/// <remarks>
/// <para>
/// The rest of the library keeps no text at all: it returns a <see cref="Verdict"/> saying why,
/// a position in a filter, or the reason an entry was refused. Turning those into a sentence is
/// a user interface decision, and different programmes sit over the same library, so the
/// sentences are kept here, together and in two languages, rather than repeated everywhere the
/// library is used.
/// </para>
/// <para>
/// The sentences for a refused person avoid the word "IP". An address is what people call it, and
/// a person who has been refused admission does not want to be told that "your IP is not allowed".
/// </para>
/// </remarks>
public static class IpAccessText
{
    /// <summary>Whether the language to use is Danish, judged by the culture's two letter code.</summary>
    public static bool IsDanish(CultureInfo culture)
    {
        // A null culture falls back to the current UI culture, so every public method below that
        // takes an optional culture follows the thread's language unless told otherwise. Any other
        // language, including a Danish dialect with another two letter code, gets English.
        return (culture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName == "da";
    }

    /// <summary>
    /// The name of the application protected, defaulting to "This site" or "Dette websted".
    /// </summary>
    public static string Application(string name, CultureInfo culture = null)
    {
        if (!string.IsNullOrWhiteSpace(name))
        {
            // Trimmed so that a name padded in configuration reads cleanly in the middle of a
            // sentence.
            return name.Trim();
        }

        // The defaults must stay exactly "This site" and "Dette websted": Lower recognises them by
        // these literal strings to decide whether to lower-case the first letter.
        if (!IsDanish(culture))
        {
            return "This site";
        }

        return "Dette websted";
    }

    /// <summary>
    /// Why an address was admitted or refused, as a sentence for the person whose address it is.
    /// </summary>
    public static string Describe(Verdict verdict, string application = null, CultureInfo culture = null)
    {
        // Resolved once up front, so both languages share the same default name and trimming
        // rules.
        string name = Application(application, culture);

        if (IsDanish(culture))
        {
            // Each verdict has a sentence in both switches; a verdict missing from either yields
            // an empty string rather than an exception, which includes Admitted.
            return verdict switch
            {
                Verdict.NotAnApprovedAddress => "Din konto kan kun bruges fra godkendte adresser.",
                Verdict.CountryNotAllowed => name + " kan ikke åbnes fra dette land.",
                Verdict.CountryUnknown => "Vi kan ikke se, hvilket land din adresse hører til.",
                Verdict.VpnOrDataCentre => name + " kan ikke åbnes via VPN eller fra et datacenter.",
                Verdict.Tor => name + " kan ikke åbnes via Tor.",
                Verdict.CannotCheck => "Din adresse kan ikke kontrolleres lige nu.",
                Verdict.NotAnAddressForThisPath => "Denne side kan kun åbnes fra godkendte adresser.",
                _ => ""
            };
        }

        return verdict switch
        {
            Verdict.NotAnApprovedAddress => "Your account can only be used from approved addresses.",
            Verdict.CountryNotAllowed => name + " cannot be opened from this country.",
            Verdict.CountryUnknown => "The country of your address is not known.",
            Verdict.VpnOrDataCentre => name + " cannot be opened through a VPN or from a data centre.",
            Verdict.Tor => name + " cannot be opened through Tor.",
            Verdict.CannotCheck => "Your address cannot be checked right now.",
            Verdict.NotAnAddressForThisPath => "This page can only be opened from approved addresses.",
            _ => ""
        };
    }

    /// <summary>Why a pattern was not accepted, as a sentence naming what was wrong.</summary>
    public static string Describe(IpPatternProblem problem, CultureInfo culture = null)
    {
        // Read once so the sentences can quote the person's own input back to them, in quotation
        // marks, to show which entry is meant.
        string text = problem.Text;

        if (IsDanish(culture))
        {
            return problem.Kind switch
            {
                IpPatternProblemKind.Empty =>
                    "Skriv en adresse, f.eks. 85.191.12.40, 192.168.* eller 85.191.0.0/16.",
                IpPatternProblemKind.NotAnAddress =>
                    "\"" + text + "\" er ikke en IP-adresse. Skriv den som 85.191.12.40, 192.168.* eller 85.191.0.0/16.",
                IpPatternProblemKind.MisplacedWildcard =>
                    "\"" + text + "\" er ikke et gyldigt interval. En stjerne erstatter hele tal sidst i en IPv4-adresse, "
                    + "f.eks. 192.168.* eller 85.191.12.*. For IPv6 skrives et interval som 2a02:aa7::/48.",
                IpPatternProblemKind.WildcardAlone =>
                    "En stjerne alene ville lukke alle adresser ind. Skriv også de første tal, f.eks. 192.168.*.",
                IpPatternProblemKind.NotARange =>
                    "\"" + text + "\" er ikke et gyldigt interval. Skriv det som en adresse, en skråstreg og antallet af faste bit, f.eks. 85.191.0.0/16.",
                IpPatternProblemKind.PrefixTooLong =>
                    $"\"{text}\": tallet efter skråstregen må højst være {problem.MaxPrefix}.",
                IpPatternProblemKind.PrefixZero =>
                    "Et interval på /0 ville lukke alle adresser ind.",
                IpPatternProblemKind.BitsAfterPrefix =>
                    $"\"{text}\" har tal efter den faste del. Mente du {problem.Suggestion}?",
                _ => "\"" + text + "\" er ikke en IP-adresse."
            };
        }

        return problem.Kind switch
        {
            IpPatternProblemKind.Empty =>
                "Enter an address, e.g. 85.191.12.40, 192.168.* or 85.191.0.0/16.",
            IpPatternProblemKind.NotAnAddress =>
                "\"" + text + "\" is not an IP address. Write it as 85.191.12.40, 192.168.* or 85.191.0.0/16.",
            IpPatternProblemKind.MisplacedWildcard =>
                "\"" + text + "\" is not a valid range. A wildcard replaces whole numbers at the end of an IPv4 "
                + "address, e.g. 192.168.* or 85.191.12.*. For IPv6, write a range as 2a02:aa7::/48.",
            IpPatternProblemKind.WildcardAlone =>
                "A wildcard alone would let in every address. Write the first numbers too, e.g. 192.168.*.",
            IpPatternProblemKind.NotARange =>
                "\"" + text + "\" is not a valid range. Write it as an address, a slash and the number of fixed "
                + "bits, e.g. 85.191.0.0/16.",
            IpPatternProblemKind.PrefixTooLong =>
                $"\"{text}\": the number after the slash can be at most {problem.MaxPrefix}.",
            IpPatternProblemKind.PrefixZero =>
                "A range of /0 would let in every address.",
            IpPatternProblemKind.BitsAfterPrefix =>
                $"\"{text}\" has numbers after the fixed part. Did you mean {problem.Suggestion}?",
            _ => "\"" + text + "\" is not an IP address."
        };
    }

    /// <summary>Why an entry in a list was not accepted, as a sentence for the person filling it in.</summary>
    public static string Describe(EntryProblem problem, CultureInfo culture = null)
    {
        // A pattern problem is delegated whole to the pattern overload, so the wording for a bad
        // address is the same whether it came from a list entry or a single field.
        if (problem is not null && problem.Kind == EntryProblemKind.Pattern && problem.Pattern is not null)
        {
            return Describe(problem.Pattern, culture);
        }

        // From here problem must not be null: the check above only guards the delegation, and a
        // null problem throws on this line.
        string ip = problem.Ip;
        // Kept as a local so that both languages quote the same limit; it has to agree with
        // whatever limit the validation enforces.
        int maximum = 100;

        if (IsDanish(culture))
        {
            return problem.Kind switch
            {
                EntryProblemKind.NoDescription =>
                    "Beskriv " + ip + ": hvem eller hvad adressen hører til, f.eks. \"Anna hjemme\" eller \"Kontor 4G\".",
                EntryProblemKind.DescriptionTooLong =>
                    $"Beskrivelsen af {ip} er for lang. Den må højst være {maximum} tegn.",
                EntryProblemKind.Duplicate =>
                    ip + " står på listen to gange.",
                EntryProblemKind.NoAddresses =>
                    "Tilføj mindst én adresse, før brugeren begrænses til sine egne adresser.",
                EntryProblemKind.NotACountry =>
                    problem.SuggestedCountry is { } mistake
                        ? $"\"{ip}\" er ikke en landekode. Mente du {mistake.Code} ({mistake.Name})?"
                        : "\"" + ip + "\" er ikke en landekode. Brug landets ISO-kode, f.eks. DK.",
                EntryProblemKind.UnknownPath =>
                    problem.Path + " er ikke en begrænset sti i denne applikation.",
                EntryProblemKind.ChangedMeanwhile =>
                    (ip.Length > 0 ? ip : "Nogen") + " ændrede dette, mens du havde det åbent. "
                    + "Åbn det igen for at se ændringen, og lav så din egen.",
                _ => "\"" + ip + "\" er ikke en IP-adresse."
            };
        }

        return problem.Kind switch
        {
            EntryProblemKind.NoDescription =>
                "Describe " + ip + ": whose or what address it is, e.g. \"Anna home\" or \"Office 4G\".",
            EntryProblemKind.DescriptionTooLong =>
                $"The description of {ip} is too long. It can be at most {maximum} characters.",
            EntryProblemKind.Duplicate =>
                ip + " is on the list twice.",
            EntryProblemKind.NoAddresses =>
                "Add at least one address before limiting the user to their own addresses.",
            EntryProblemKind.NotACountry =>
                problem.SuggestedCountry is { } mistake
                    ? $"\"{ip}\" is not a country code. Did you mean {mistake.Code} ({mistake.Name})?"
                    : "\"" + ip + "\" is not a country code. Use the country's ISO code, e.g. DK (Denmark).",
            EntryProblemKind.UnknownPath =>
                problem.Path + " is not a restricted path of this application.",
            EntryProblemKind.ChangedMeanwhile =>
                (ip.Length > 0 ? ip : "Somebody") + " changed this while you had it open. "
                + "Open it again to see their change, then make yours.",
            _ => "\"" + ip + "\" is not an IP address."
        };
    }

    /// <summary>
    /// A single sentence for somebody who was about to lock their own address out.
    /// </summary>
    /// <param name="verdict">What the veto found.</param>
    /// <param name="actingAddress">The address they are acting from.</param>
    /// <param name="application">The name of the application, or null.</param>
    /// <param name="culture">The language; the current UI culture if null.</param>
    /// <returns>Empty when the verdict admits the address.</returns>
    public static string OwnAccess(Verdict verdict, IPAddress actingAddress,
        string application = null, CultureInfo culture = null)
    {
        // Admitted has no sentence, and returning empty lets a caller test for length instead of
        // comparing verdicts.
        if (verdict == Verdict.Admitted)
        {
            return "";
        }

        string name = Application(application, culture);
        bool danish = IsDanish(culture);

        // Normalised before it is shown so the person sees the address in the same form the rules
        // compared it in. A null result means there is no address to judge the change by, so the
        // message asks for another administrator rather than guessing.
        IPAddress normalised = IpPattern.Normalize(actingAddress);
        if (normalised is null)
        {
            return danish
                ? "Din nuværende adresse kendes ikke, så " + Lower(name) + " kan ikke se, om ændringen ville lukke dig ude. "
                  + "Bed en anden administrator om at foretage den."
                : "Your current address is not known, so " + Lower(name) + " cannot tell whether this would "
                  + "lock you out. Ask another administrator to make the change.";
        }

        // Reuses the visitor's sentence so an administrator reads the same reason a refused person
        // would.
        string reason = Describe(verdict, application, culture);
        return danish
            ? $"Ændringen ville lukke dig ude: din nuværende adresse, {normalised}, ville blive afvist. {reason} "
              + "Tilføj din adresse først, eller bed en anden administrator om at foretage ændringen."
            : $"This would lock you out: your current address, {normalised}, would be turned away. {reason} "
              + "Add your address first, or ask another administrator.";
    }

    private static string Lower(string app)
    {
        // A configured application name is left as written, since lower-casing a proper name would
        // spoil it; only the two built-in defaults become "this site" or "dette websted"
        // mid-sentence.
        if (app != "This site" && app != "Dette websted")
        {
            return app;
        }

        return char.ToLowerInvariant(app[0]) + app[1..];
    }
}
