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
            // an empty string rather than an exception, which includes Allowed.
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
        if (problem is not null && problem.Kind == EntryProblemKind.NotAPattern && problem.Pattern is not null)
        {
            return Describe(problem.Pattern, culture);
        }

        // From here problem must not be null: the check above only guards the delegation, and a
        // null problem throws on this line.
        string ip = problem.Ip;

        if (IsDanish(culture))
        {
            return problem.Kind switch
            {
                EntryProblemKind.NoDescription =>
                    "Beskriv " + ip + ": hvem eller hvad adressen hører til, f.eks. \"Anna hjemme\" eller \"Kontor 4G\".",
                EntryProblemKind.DescriptionTooLong =>
                    $"Beskrivelsen af {ip} er for lang. Den må højst være {IpAccessRules.MaxDescriptionLength} tegn.",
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
                $"The description of {ip} is too long. It can be at most {IpAccessRules.MaxDescriptionLength} characters.",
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
        // Allowed has no sentence, and returning empty lets a caller test for length instead of
        // comparing verdicts.
        if (verdict == Verdict.Allowed)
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

/// <summary>
/// A country, identified by its ISO 3166-1 alpha 2 code, together with its English name.
/// </summary>
public sealed record IpCountry(string Code, string Name);

/// <summary>
/// The countries a list is allowed to limit an address to, with their English names.
/// </summary>
/// <remarks>
/// The table is embedded rather than read from the MaxMind database, so that there is something
/// to check a code against on a machine that has no database at all.
/// </remarks>
public static class IpCountries
{
    /// <summary>
    /// Kept in order of English name, since All returns this array as it stands and promises that
    /// order. Each code must appear once: ToDictionary below throws at type initialisation on a
    /// duplicate.
    /// </summary>
    private static readonly IpCountry[] Data =
    {
        new("AF", "Afghanistan"), new("AX", "Åland Islands"), new("AL", "Albania"), new("DZ", "Algeria"),
        new("AS", "American Samoa"), new("AD", "Andorra"), new("AO", "Angola"), new("AI", "Anguilla"),
        new("AQ", "Antarctica"), new("AG", "Antigua and Barbuda"), new("AR", "Argentina"), new("AM", "Armenia"),
        new("AW", "Aruba"), new("AU", "Australia"), new("AT", "Austria"), new("AZ", "Azerbaijan"),
        new("BS", "Bahamas"), new("BH", "Bahrain"), new("BD", "Bangladesh"), new("BB", "Barbados"),
        new("BY", "Belarus"), new("BE", "Belgium"), new("BZ", "Belize"), new("BJ", "Benin"),
        new("BM", "Bermuda"), new("BT", "Bhutan"), new("BO", "Bolivia"), new("BQ", "Bonaire, Sint Eustatius and Saba"),
        new("BA", "Bosnia and Herzegovina"), new("BW", "Botswana"), new("BV", "Bouvet Island"), new("BR", "Brazil"),
        new("IO", "British Indian Ocean Territory"), new("VG", "British Virgin Islands"), new("BN", "Brunei"),
        new("BG", "Bulgaria"), new("BF", "Burkina Faso"), new("BI", "Burundi"), new("CV", "Cabo Verde"),
        new("KH", "Cambodia"), new("CM", "Cameroon"), new("CA", "Canada"), new("KY", "Cayman Islands"),
        new("CF", "Central African Republic"), new("TD", "Chad"), new("CL", "Chile"), new("CN", "China"),
        new("CX", "Christmas Island"), new("CC", "Cocos (Keeling) Islands"), new("CO", "Colombia"),
        new("KM", "Comoros"), new("CG", "Congo"), new("CD", "Congo (DRC)"), new("CK", "Cook Islands"),
        new("CR", "Costa Rica"), new("CI", "Côte d'Ivoire"), new("HR", "Croatia"), new("CU", "Cuba"),
        new("CW", "Curaçao"), new("CY", "Cyprus"), new("CZ", "Czechia"), new("DK", "Denmark"),
        new("DJ", "Djibouti"), new("DM", "Dominica"), new("DO", "Dominican Republic"), new("EC", "Ecuador"),
        new("EG", "Egypt"), new("SV", "El Salvador"), new("GQ", "Equatorial Guinea"), new("ER", "Eritrea"),
        new("EE", "Estonia"), new("SZ", "Eswatini"), new("ET", "Ethiopia"), new("FK", "Falkland Islands"),
        new("FO", "Faroe Islands"), new("FJ", "Fiji"), new("FI", "Finland"), new("FR", "France"),
        new("GF", "French Guiana"), new("PF", "French Polynesia"), new("TF", "French Southern Territories"),
        new("GA", "Gabon"), new("GM", "Gambia"), new("GE", "Georgia"), new("DE", "Germany"),
        new("GH", "Ghana"), new("GI", "Gibraltar"), new("GR", "Greece"), new("GL", "Greenland"),
        new("GD", "Grenada"), new("GP", "Guadeloupe"), new("GU", "Guam"), new("GT", "Guatemala"),
        new("GG", "Guernsey"), new("GN", "Guinea"), new("GW", "Guinea-Bissau"), new("GY", "Guyana"),
        new("HT", "Haiti"), new("HM", "Heard and McDonald Islands"), new("HN", "Honduras"),
        new("HK", "Hong Kong"), new("HU", "Hungary"), new("IS", "Iceland"), new("IN", "India"),
        new("ID", "Indonesia"), new("IR", "Iran"), new("IQ", "Iraq"), new("IE", "Ireland"),
        new("IM", "Isle of Man"), new("IL", "Israel"), new("IT", "Italy"), new("JM", "Jamaica"),
        new("JP", "Japan"), new("JE", "Jersey"), new("JO", "Jordan"), new("KZ", "Kazakhstan"),
        new("KE", "Kenya"), new("KI", "Kiribati"), new("XK", "Kosovo"), new("KW", "Kuwait"),
        new("KG", "Kyrgyzstan"), new("LA", "Laos"), new("LV", "Latvia"), new("LB", "Lebanon"),
        new("LS", "Lesotho"), new("LR", "Liberia"), new("LY", "Libya"), new("LI", "Liechtenstein"),
        new("LT", "Lithuania"), new("LU", "Luxembourg"), new("MO", "Macao"), new("MG", "Madagascar"),
        new("MW", "Malawi"), new("MY", "Malaysia"), new("MV", "Maldives"), new("ML", "Mali"),
        new("MT", "Malta"), new("MH", "Marshall Islands"), new("MQ", "Martinique"), new("MR", "Mauritania"),
        new("MU", "Mauritius"), new("YT", "Mayotte"), new("MX", "Mexico"), new("FM", "Micronesia"),
        new("MD", "Moldova"), new("MC", "Monaco"), new("MN", "Mongolia"), new("ME", "Montenegro"),
        new("MS", "Montserrat"), new("MA", "Morocco"), new("MZ", "Mozambique"), new("MM", "Myanmar"),
        new("NA", "Namibia"), new("NR", "Nauru"), new("NP", "Nepal"), new("NL", "Netherlands"),
        new("NC", "New Caledonia"), new("NZ", "New Zealand"), new("NI", "Nicaragua"), new("NE", "Niger"),
        new("NG", "Nigeria"), new("NU", "Niue"), new("NF", "Norfolk Island"), new("KP", "North Korea"),
        new("MK", "North Macedonia"), new("MP", "Northern Mariana Islands"), new("NO", "Norway"),
        new("OM", "Oman"), new("PK", "Pakistan"), new("PW", "Palau"), new("PS", "Palestine"),
        new("PA", "Panama"), new("PG", "Papua New Guinea"), new("PY", "Paraguay"), new("PE", "Peru"),
        new("PH", "Philippines"), new("PN", "Pitcairn Islands"), new("PL", "Poland"), new("PT", "Portugal"),
        new("PR", "Puerto Rico"), new("QA", "Qatar"), new("RE", "Réunion"), new("RO", "Romania"),
        new("RU", "Russia"), new("RW", "Rwanda"), new("BL", "Saint Barthélemy"),
        new("SH", "Saint Helena, Ascension, Tristan da Cunha"), new("KN", "Saint Kitts and Nevis"),
        new("LC", "Saint Lucia"), new("MF", "Saint Martin"), new("PM", "Saint Pierre and Miquelon"),
        new("VC", "Saint Vincent and Grenadines"), new("WS", "Samoa"), new("SM", "San Marino"),
        new("ST", "São Tomé and Príncipe"), new("SA", "Saudi Arabia"), new("SN", "Senegal"),
        new("RS", "Serbia"), new("SC", "Seychelles"), new("SL", "Sierra Leone"), new("SG", "Singapore"),
        new("SX", "Sint Maarten"), new("SK", "Slovakia"), new("SI", "Slovenia"), new("SB", "Solomon Islands"),
        new("SO", "Somalia"), new("ZA", "South Africa"), new("GS", "South Georgia and South Sandwich Islands"),
        new("KR", "South Korea"), new("SS", "South Sudan"), new("ES", "Spain"), new("LK", "Sri Lanka"),
        new("SD", "Sudan"), new("SR", "Suriname"), new("SJ", "Svalbard and Jan Mayen"), new("SE", "Sweden"),
        new("CH", "Switzerland"), new("SY", "Syria"), new("TW", "Taiwan"), new("TJ", "Tajikistan"),
        new("TZ", "Tanzania"), new("TH", "Thailand"), new("TL", "Timor-Leste"), new("TG", "Togo"),
        new("TK", "Tokelau"), new("TO", "Tonga"), new("TT", "Trinidad and Tobago"), new("TN", "Tunisia"),
        new("TR", "Türkiye"), new("TM", "Turkmenistan"), new("TC", "Turks and Caicos Islands"), new("TV", "Tuvalu"),
        new("VI", "U.S. Virgin Islands"), new("UG", "Uganda"), new("UA", "Ukraine"),
        new("AE", "United Arab Emirates"), new("GB", "United Kingdom"), new("US", "United States"),
        new("UM", "United States Minor Outlying Islands"), new("UY", "Uruguay"), new("UZ", "Uzbekistan"),
        new("VU", "Vanuatu"), new("VA", "Vatican City"), new("VE", "Venezuela"), new("VN", "Vietnam"),
        new("WF", "Wallis and Futuna"), new("EH", "Western Sahara"), new("YE", "Yemen"), new("ZM", "Zambia"),
        new("ZW", "Zimbabwe")
    };

    /// <summary>
    /// Codes somebody types when they mean another: UK for the United Kingdom's GB,
    /// EL for Greece's GR.
    /// </summary>
    private static readonly Dictionary<string, string> Mistakes =
        new(StringComparer.OrdinalIgnoreCase) { ["UK"] = "GB", ["EL"] = "GR" };

    /// <summary>
    /// Case-insensitive so that "dk", "Dk" and "DK" all find Denmark.
    /// </summary>
    private static readonly Dictionary<string, IpCountry> ByCode =
        Data.ToDictionary(c => c.Code, c => c, StringComparer.OrdinalIgnoreCase);

    /// <summary>Every country in the table, in order of name.</summary>
    public static IReadOnlyList<IpCountry> All { get; } = Array.AsReadOnly(Data);

    /// <summary>Whether a code names a country in the table. The comparison is case-insensitive.</summary>
    public static bool IsKnown(string code) => Find(code) is not null;

    /// <summary>
    /// The English name of the country a code names, or null when the code is not a country.
    /// </summary>
    /// <remarks>
    /// Case-insensitive, since a post, a form field and a configuration file all arrive in different
    /// cases.
    /// </remarks>
    public static string? NameOf(string? code) => Find(code)?.Name;

    /// <summary>The country a code names, or null when the code is not a country.</summary>
    public static IpCountry? Find(string? code)
    {
        // Trimmed before lookup so a code copied with surrounding spaces is still found; null and
        // unknown codes both give null.
        if (code is null || !ByCode.TryGetValue(code.Trim(), out var country))
        {
            return null;
        }

        return country;
    }

    /// <summary>
    /// The country a recognisable mistake names, or null when there is none.
    /// </summary>
    public static IpCountry? SuggestionFor(string? code)
    {
        if (code is null || !Mistakes.TryGetValue(code.Trim(), out var right))
        {
            return null;
        }

        // Indexed directly because every target in Mistakes is a code in the table; a target added
        // there without a matching entry in Data would throw here.
        return ByCode[right];
    }
}
